/*
 * Tests H.264 handling in two ways: end to end against the stub camera, and piece by piece. The
 * pieces are SPS parsing of fixed bytes, depacketization by feeding hand-built RTP packets
 * straight into ProcessRTPandRTCPPacket, and command order against a LoopbackServer that echoes
 * CSeq. DecoderFor only parses an SDP, so the packet tests give the decoder its media description
 * without opening any socket.
 */
using ClassLibraryUno;
using ClassLibraryUno.NVT.H264;
using ClassLibraryUnoUWP.NVT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class H264Tests
    {
        [Fact]
        public void PlaysH264OverTCP()
        {
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/h264"));
            Camera.AssertRenders(decoder, 20);
            Assert.Contains("Resolution: 320x240", decoder.VideoInfo());
            Assert.Equal("Playing.", decoder.sStatus);
        }

        [Fact]
        public void ParsesHighProfileSPSWithCropping()
        {
            // x264, High profile, 1920x1080: 1088 coded lines cropped by 8, with emulation-prevention bytes.
            var sps = new SPS(new List<byte>(Convert.FromBase64String("Z2QAKKzZQHgCJ+XAWoCAgKAAAAMAIAAAB5HjBjLA")));
            // Width is (119 + 1) × 16 = 1920. Because frame_mbs_only is set, height is (67 + 1) ×
            // 16 = 1088 coded lines. A bottom crop of 4 units of 2 lines each removes 8, which
            // gives 1080.
            Assert.Equal(100u, sps.profile_idc);
            Assert.Equal(119u, sps.pic_width_in_mbs_minus1);
            Assert.Equal(67u, sps.pic_height_in_map_units_minus1);
            Assert.True(sps.frame_mbs_only_flag);
            Assert.Equal(4u, sps.frame_crop_bottom_offset);
            Assert.Equal(0u, sps.frame_crop_right_offset);
        }

        /// <summary>
        /// Builds a 12-byte RTP header: version 2 (0x80), payload type 96 with the marker in the
        /// high bit, sequence number and time stamp big-endian, and SSRC 1. The payload follows the
        /// header.
        /// </summary>
        internal static byte[] RTP(ushort usSeq, uint uiTimeStamp, bool bMarker, params byte[] abPayload)
        {
            return new byte[] { 0x80, (byte)(96 | (bMarker ? 0x80 : 0)), (byte)(usSeq >> 8), (byte)usSeq,
                (byte)(uiTimeStamp >> 24), (byte)(uiTimeStamp >> 16), (byte)(uiTimeStamp >> 8), (byte)uiTimeStamp, 0, 0, 0, 1 }.Concat(abPayload).ToArray();
        }

        internal static RTSPDecoderWin DecoderFor(string sSDP)
        {
            var decoder = new RTSPDecoderWin();
            decoder.ParseSDP(sSDP);
            return decoder;
        }

        [Fact]
        public async Task ReassemblesSTAPAAndFUA()
        {
            var decoder = DecoderFor("m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\n");
            // STAP-A: an SPS and a PPS; then an IDR in three FU-A fragments; then a fragment of a NAL whose start was lost.
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, RTP(1, 0, false, 24, 0, 2, 0x67, 0x42, 0, 2, 0x68, 0xCE));
            // FU-A indicator 0x7C has NRI 3 and type 28. The header 0x85 is the start bit plus
            // type 5 (IDR), 0x05 marks a middle fragment, and 0x45 is the end bit plus type 5.
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, RTP(2, 9000, false, 0x7C, 0x85, 1, 2));
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, RTP(3, 9000, false, 0x7C, 0x05, 3));
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, RTP(4, 9000, true, 0x7C, 0x45, 4, 5));
            // Sequence 5 is skipped and this fragment has no start bit, so no sample comes from
            // it. That is why only three items are expected.
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, RTP(6, 18000, true, 0x5C, 0x41, 9));

            var items = decoder.queueH26xVideoSamples.Cast<SliceDataVideo>().ToArray();
            Assert.Equal(new byte[] { 7, 8, 5 }, items.Select(s => s.byteNALType));
            // After the start code comes the rebuilt header 0x65, which is the indicator's NRI
            // bits (0x60) plus type 5. Then come the payloads of the three fragments in order.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 1, 2, 3, 4, 5 }, items[2].getData());
            Assert.True(items[2].bIDR);
            // 9000 ticks at 90 kHz is 0.1 s, which is 1,000,000 in 100-nanosecond units.
            Assert.Equal(1000000ul, items[2].uTimeStampTick);   // 9000 at 90 kHz
            // The SPS is returned without a start code, exactly as it came in the STAP-A.
            Assert.Equal(new byte[] { 0x67, 0x42 }, decoder.GetSPS());
        }

        [Fact]
        public void MatchesResponsesToTheirCommandsByCSeq()
        {
            // A camera that answers each command by its CSeq: SETUP must follow DESCRIBE's answer and PLAY SETUP's.
            string sSDP = "v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=control:track1\r\n";
            using var server = new LoopbackServer(LoopbackServer.AnswerRTSP(sSDP));
            using var decoder = Camera.Start("rtsp://127.0.0.1:" + server.iPort + "/cam");
            // These requests have no bodies, so splitting on the blank line gives one entry per
            // request.
            Assert.True(Camera.WaitFor(() => server.Requests.Contains("PLAY ")), server.Requests);
            string[] asRequests = server.Requests.Split("\r\n\r\n", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "DESCRIBE /cam", "SETUP /cam/track1", "PLAY /cam" },
                asRequests.Select(s => Regex.Replace(s, @" rtsp://127.0.0.1:\d+(\S*) .*", " $1", RegexOptions.Singleline)));
            // PLAY must carry the session id from SETUP's answer.
            Assert.Contains("\r\nSession: 12345", asRequests[2]);
            Assert.True(Camera.WaitFor(() => decoder.sStatus == "Playing."), decoder.sStatus);
        }

        [Fact]
        public void GoesOnAfterAResponseThatCannotBeParsed()
        {
            // A status line without its code after the answer to DESCRIBE: neither is handled again when SETUP's answer comes.
            var fAnswer = LoopbackServer.AnswerRTSP("v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=control:track1\r\n");
            // After DESCRIBE's proper answer, a response with no status code is sent in the same
            // write.
            using var server = new LoopbackServer(s => fAnswer(s) + (s.StartsWith("DESCRIBE") ? "RTSP/1.0 OK\r\n\r\n" : string.Empty));
            using var decoder = Camera.Start("rtsp://127.0.0.1:" + server.iPort + "/cam");
            Assert.True(Camera.WaitFor(() => decoder.sStatus == "Playing."), server.Requests);
            // Exactly one SETUP means the malformed response did not count as a second answer that
            // would trigger the command again.
            Assert.Single(Regex.Matches(server.Requests, "SETUP "));
        }
    }
}
