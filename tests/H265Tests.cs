/*
 * Tests H.265 in three ways: playback from the stub camera, SPS parsing of two fixed encodings
 * including the size after the conformance window, and reassembly of a fragmentation unit fed
 * directly to the decoder with the packet helpers from H264Tests.
 */
using ClassLibraryUno;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    public class H265Tests
    {
        [Fact]
        public void PlaysH265()
        {
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/h265"));
            Camera.AssertRenders(decoder, 20);
            Assert.Contains("Video encoding: eH265", decoder.VideoInfo());
            Assert.Contains("Resolution: 320x240", decoder.VideoInfo());
        }

        [Theory]
        // x265 1920x1080: 1088 coded lines and a conformance window of 8.
        [InlineData("QgEBBAgAAAMAmAgAAAMAAHiQAHgQAhyKUsrNJJlf/gACAALUBAQEEAAAAwAQAAADAeCA", 1920u, 1080u)]
        // x265 320x240 with two temporal sub-layers.
        [InlineData("QgECBAgAAAMAmAgAAAMAAD8AAJABQQHiKUsrKVlkkyv/wABAAFqDAwMCAAADAAIAAAMAPBA=", 320u, 240u)]
        public void ParsesSPS(string sBase64, uint uiWidth, uint uiHeight)
        {
            var sps = new ClassLibraryUno.NVT.H265.H265.SPS(new List<byte>(Convert.FromBase64String(sBase64)));
            // The expected sizes are after cropping: 1080 rather than the 1088 coded lines.
            Assert.Equal(uiWidth, sps.uiImageWidth);
            Assert.Equal(uiHeight, sps.uiImageHeight);
            Assert.Equal(4u, sps.ProfileID);   // x265 took range extensions for the 4:4:4 input
        }

        [Fact]
        public async Task ReassemblesFragmentationUnitsWithTheTwoByteHeader()
        {
            var decoder = H264Tests.DecoderFor("m=video 0 RTP/AVP 96\r\na=rtpmap:96 H265/90000\r\n");
            // FU (type 49, layer 0, TID 1) of an IDR_N_LP (20) in two fragments.
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, H264Tests.RTP(1, 0, false, 0x62, 0x01, 0x80 | 20, 0xAA));
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, H264Tests.RTP(2, 0, false, 0x62, 0x01, 0x40 | 20, 0xBB));

            // One sample comes from the two packets even though neither has the marker bit.
            var sdv = Assert.Single(decoder.queueH26xVideoSamples.Cast<SliceDataVideo>());
            // The rebuilt two-byte NAL header is type 20 shifted left by one (0x28) followed by
            // the original layer/TID byte 0x01. The payloads of both fragments come after it.
            Assert.Equal(new byte[] { 0, 0, 0, 1, 20 << 1, 0x01, 0xAA, 0xBB }, sdv.getData());
            Assert.Equal(20, sdv.byteNALType);
            Assert.True(sdv.bIDR);
        }
    }
}
