/*
 * Tests recovery: the status for a port where nothing listens, reconnection after the stub camera
 * is killed and restarted on the same port, reinitialization of the players when the H.265 video
 * source is dropped, and the TEARDOWN sent on Dispose. Results are read from sStatus, the debug
 * log and VideoInfo, polled with Camera.WaitFor.
 */
using ClassLibraryUnoUWP;
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class RecoveryTests
    {
        [Fact]
        public void ReportsAnUnreachableCamera()
        {
            // FreePort hands back a port it has just released, so nothing is listening there.
            int iPort = Camera.FreePort();
            using var decoder = Camera.Start("rtsp://127.0.0.1:" + iPort + "/h264");
            Assert.True(Camera.WaitFor(() => decoder.sStatus.StartsWith("Unable to connect to: 127.0.0.1 port: " + iPort)), decoder.sStatus);
        }

        [Fact]
        public void ReconnectsAfterTheCameraRestarts()
        {
            // Not a using declaration, so the camera can be disposed partway through the test.
            var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/h264"));
            // The watch timer reconnects only a stream that had brought over 100 packets.
            Assert.True(Camera.WaitFor(() => int.Parse(Regex.Match(decoder.VideoInfo(), @"RTP/RTCP packets: (\d+)").Groups[1].Value) > 150), decoder.debugLogger.GetLog());
            camera.Dispose();
            // The same port lets the decoder's unchanged URL reach the new process.
            using var cameraAgain = new Camera(iPort: camera.iPort);
            Assert.True(Camera.WaitFor(() => decoder.debugLogger.GetLog().Contains("Status: Connection timed out. Trying to reconnect..."), 25000), decoder.debugLogger.GetLog());
            // Socket ID 2 shows a second connection was made. New rendered samples show it plays
            // again.
            Assert.True(Camera.WaitFor(() => decoder.debugLogger.GetLog().Contains("Connecting with socket ID 2") && decoder.sStatus == "Playing." &&
                Camera.Summary(decoder, "Rendered samples:") > 10), decoder.debugLogger.GetLog());
        }

        [Fact]
        public void ReinitializesThePlayersAfterAnAbnormalCloseOfAnH265Stream()
        {
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/h265"));
            Camera.AssertRenders(decoder, 10);

            // The pipeline drops the video source: the players are reinitialized and the HEVC message is shown once.
            Assert.False(Utility.GetOrSetDefaultSettingValue("HAS_SHOWN_HEVC_WARNING_KEY", false));
            // Clearing the player's source stands for the pipeline dropping the video source.
            decoder.MpeVideo.MediaPlayer.Source = null;
            Assert.True(Camera.WaitFor(() => Utility.GetOrSetDefaultSettingValue("HAS_SHOWN_HEVC_WARNING_KEY", false)));
            // The new source must be set before the next drop, and its own samples rendered.
            Assert.True(Camera.WaitFor(() => Regex.Matches(decoder.debugLogger.GetLog(), "Reinitializing MPE upon OnAbnormalMediaStreamClose").Count == 1 &&
                Regex.Matches(decoder.debugLogger.GetLog(), "mpeVideo source has been set.").Count == 2 &&
                Camera.Summary(decoder, "Rendered samples:") > 10), decoder.debugLogger.GetLog());
            // On the first drop the status text is not used.
            Assert.DoesNotContain("HEVC Extensions may help.", decoder.debugLogger.GetLog());

            // The next time, the status strings instead of the message.
            decoder.MpeVideo.MediaPlayer.Source = null;
            Assert.True(Camera.WaitFor(() => decoder.debugLogger.GetLog().Contains("HEVC Extensions may help.")), decoder.debugLogger.GetLog());
            Assert.Contains("The video codec keeps shutting down this H.265 video stream.  Microsoft HEVC Video Extensions may help.  Please feel free to send us the debugging log for diagnosis.", decoder.sStatus);
            // Rendering must resume after the second drop as well.
            Camera.AssertRenders(decoder, 10);
        }

        [Fact]
        public void DisposeSendsTeardownAndClosesTheSocket()
        {
            using var server = new LoopbackServer(LoopbackServer.AnswerRTSP("v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=control:track1\r\n"));
            // Not a using declaration, because the test disposes the decoder itself to watch the
            // effect.
            var decoder = Camera.Start("rtsp://127.0.0.1:" + server.iPort + "/cam");
            // The one open connection is the RTSP control connection.
            Assert.True(Camera.WaitFor(() => decoder.sStatus == "Playing." && server.iOpenConnections == 1), server.Requests);
            decoder.Dispose();
            Assert.True(Camera.WaitFor(() => server.iOpenConnections == 0), server.Requests);
            // TEARDOWN must be the last request, carry the session from SETUP's answer, and end
            // with a blank line. The $ anchor means nothing follows it.
            Assert.Matches(@"TEARDOWN rtsp://127.0.0.1:\d+/cam RTSP/1.0\r\nCSeq: 3\r\nSession: 12345\r\n\r\n$", server.Requests);
        }
    }
}
