#!/usr/bin/python3
# Stand-in for the IP camera (a device, not rebuilt): a GStreamer RTSP server with live test patterns.
# Mounts: /h264 (H.264 + AAC), /h265 (H.265 + PCMU), /pcma (H.264 + PCMA), /mjpeg (JPEG), each 320x240 at 10 fps.
# It serves RTSP over TCP, UDP and RTSP-over-HTTP tunnelling on the same port.
# Usage: /usr/bin/python3 stubs/rtsp_camera.py [port] [user password [basic|digest]]
import sys
import gi
gi.require_version('Gst', '1.0')
gi.require_version('GstRtspServer', '1.0')
from gi.repository import Gst, GstRtspServer, GstRtsp, GLib

VIDEO = 'videotestsrc is-live=true ! video/x-raw,format=I420,width=320,height=240,framerate=10/1 ! '
H264 = VIDEO + 'x264enc tune=zerolatency speed-preset=ultrafast key-int-max=10 ! rtph264pay name=pay0 pt=96 config-interval=1 '
H265 = VIDEO + 'x265enc tune=zerolatency speed-preset=ultrafast key-int-max=10 ! rtph265pay name=pay0 pt=96 config-interval=1 '
AUDIO = 'audiotestsrc is-live=true wave=sine ! audioconvert ! audioresample ! audio/x-raw,rate=8000,channels=1 ! '
MOUNTS = {
    '/h264': H264 + 'audiotestsrc is-live=true wave=sine ! audioconvert ! audioresample ! audio/x-raw,rate=16000,channels=1 ! voaacenc ! rtpmp4gpay name=pay1 pt=97',
    '/h265': H265 + AUDIO + 'mulawenc ! rtppcmupay name=pay1 pt=0',
    '/pcma': H264 + AUDIO + 'alawenc ! rtppcmapay name=pay1 pt=8',
    '/mjpeg': VIDEO + 'videoconvert ! video/x-raw,format=I420 ! jpegenc ! rtpjpegpay name=pay0 pt=26',
}


def main(args):
    Gst.init(None)
    server = GstRtspServer.RTSPServer()
    server.set_service(args[0] if args else '8554')
    user = args[1] if len(args) > 2 else None
    if user:
        auth = GstRtspServer.RTSPAuth()
        method = GstRtsp.RTSPAuthMethod.DIGEST if len(args) > 3 and args[3] == 'digest' else GstRtsp.RTSPAuthMethod.BASIC
        auth.set_supported_methods(method)
        token = GstRtspServer.RTSPToken()
        token.set_string(GstRtspServer.RTSP_TOKEN_MEDIA_FACTORY_ROLE, 'user')
        if method == GstRtsp.RTSPAuthMethod.DIGEST:
            auth.add_digest(user, args[2], token)
        else:
            auth.add_basic(GstRtspServer.RTSPAuth.make_basic(user, args[2]), token)
        server.set_auth(auth)
    for path, launch in MOUNTS.items():
        factory = GstRtspServer.RTSPMediaFactory()
        factory.set_launch('( ' + launch + ' )')
        factory.set_shared(True)
        if user:
            factory.add_role_from_structure(Gst.Structure.from_string(
                'user, media.factory.access=(boolean)true, media.factory.construct=(boolean)true')[0])
        server.get_mount_points().add_factory(path, factory)
    server.attach(None)
    print('rtsp camera on port ' + server.get_service(), flush=True)
    GLib.MainLoop().run()


if __name__ == '__main__':
    main(sys.argv[1:])
