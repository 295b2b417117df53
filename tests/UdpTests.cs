/*
 * Tests RTP over UDP in two ways. One is playback from the stub camera. The other uses a loopback
 * RTSP peer that records the client ports asked for in SETUP. The test then sends RTP packets and
 * a sender report from one UDP socket and reads the receiver report the decoder sends back to that
 * socket.
 */
using ClassLibraryUno;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class UdpTests
    {
        [Fact]
        public void PlaysH264OverUDP()
        {
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/h264"), TransportProtocol.eUDP);
            Camera.AssertRenders(decoder, 20);
            Assert.Contains("Resolution: 320x240", decoder.VideoInfo());
        }

        /// <summary>
        /// Builds a 14-byte packet: payload type 96, no marker, and the sequence number as the low
        /// byte of both sequence and time stamp. The SSRC is AA BB CC DD, followed by a NAL header
        /// byte of type 1 (0x41) and one data byte.
        /// </summary>
        static byte[] RTP(ushort usSeq) => new byte[] { 0x80, 96, 0, (byte)usSeq, 0, 0, 0, (byte)usSeq, 0xAA, 0xBB, 0xCC, 0xDD, 0x41, 0x9A };

        [Fact]
        public async Task AnswersASenderReportWithAReceiverReport()
        {
            // A camera that sets up UDP, sends RTP packets 1, 2 and 4 (3 is lost), then a sender report.
            string sClientPorts = null;
            string sSDP = "v=0\r\nm=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=control:track1\r\n";
            using var server = new LoopbackServer(sRequest =>
            {
                // The ports are taken from SETUP's Transport header. The handler runs on the
                // server's connection task and writes the captured local.
                Match mPorts = Regex.Match(sRequest, @"client_port=(\d+-\d+)");
                if (mPorts.Success)
                {
                    sClientPorts = mPorts.Groups[1].Value;
                }
                return LoopbackServer.AnswerRTSP(sSDP)(sRequest);
            });
            using var decoder = Camera.Start("rtsp://127.0.0.1:" + server.iPort + "/cam", TransportProtocol.eUDP);
            Assert.True(Camera.WaitFor(() => decoder.sStatus == "Playing."), decoder.sStatus);
            // SETUP must have asked for unicast on exactly those ports.
            Assert.Contains("Transport: RTP/AVP;unicast;client_port=" + sClientPorts, server.Requests);

            // The first port receives RTP and the second receives RTCP.
            int[] aiPorts = sClientPorts.Split('-').Select(int.Parse).ToArray();
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            foreach (ushort usSeq in new ushort[] { 1, 2, 4 })
            {
                await udp.SendAsync(RTP(usSeq), 14, new IPEndPoint(IPAddress.Loopback, aiPorts[0]));
                // The pauses keep the packets arriving in the order they were sent.
                await Task.Delay(50);
            }
            // Sender report: version 2, payload type 200, length 6 (7 words, 28 bytes), SSRC AA BB
            // CC DD, NTP time 11223344 55667788, RTP time stamp 9, packet count 3, octet count 99.
            byte[] abSR = { 0x80, 200, 0, 6, 0xAA, 0xBB, 0xCC, 0xDD, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0, 0, 0, 9, 0, 0, 0, 3, 0, 0, 0, 99 };
            await udp.SendAsync(abSR, abSR.Length, new IPEndPoint(IPAddress.Loopback, aiPorts[1]));

            var receiveTask = udp.ReceiveAsync();
            // The report is expected at the address the sender report came from, which is this
            // socket.
            Assert.True(await Task.WhenAny(receiveTask, Task.Delay(5000)) == receiveTask, "No receiver report");
            byte[] abRR = (await receiveTask).Buffer;
            // 0x81 is version 2 with one report block. Payload type 201 with length 7 means 8
            // words, or 32 bytes.
            Assert.Equal(new byte[] { 0x81, 201, 0, 7 }, abRR[0..4]);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD }, abRR[8..12]);     // the source's SSRC
            Assert.Equal(new byte[] { 64, 0, 0, 1 }, abRR[12..16]);               // 1 of 4 lost: fraction 64/256, cumulative 1
            Assert.Equal(new byte[] { 0, 0, 0, 4 }, abRR[16..20]);                // extended highest sequence number
            Assert.Equal(new byte[] { 0x33, 0x44, 0x55, 0x66 }, abRR[24..28]);    // LSR: middle 32 bits of the NTP time stamp
        }
    }
}
