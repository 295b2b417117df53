/*
 * Tests of the audio path. Two live decodes run through the Camera helper, and one SDP parse puts
 * a=control before a=rtpmap. Unit checks cover RTPAudio's access-unit splitting, mu-law and A-law
 * decoding, and AudioSpecificConfig reading.
 */
using ClassLibraryUno.NVT;
using Xunit;

namespace Tests
{
    public class AudioTests
    {
        [Theory]
        [InlineData("/h264", "Audio encoding: mpeg4-generic 16000 Hz")]
        [InlineData("/pcma", "Audio encoding: G.711 PCMA 8000 Hz")]
        public void PlaysAudio(string sPath, string sAudioEncoding)
        {
            // Both objects are disposed in reverse order when the test ends, so the decoder goes
            // first.
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url(sPath));
            // The audio part of LogSummary() writes "Reported samples: " with a space, the video part without.
            Assert.True(Camera.WaitFor(() => Camera.Summary(decoder, "Reported samples: ") > 10), decoder.debugLogger.GetLog());
            Assert.Contains(sAudioEncoding, decoder.VideoInfo());
        }

        [Fact]
        public void TakesTheAudioControlThatPrecedesItsRtpmap()
        {
            // The order of a media section's attributes is not fixed: a=control before a=rtpmap of a dynamic payload type.
            var decoder = H264Tests.DecoderFor("m=audio 0 RTP/AVP 97\r\na=control:rtsp://127.0.0.1/cam/track2\r\na=rtpmap:97 MPEG4-GENERIC/16000/1\r\n");
            Assert.Equal("mpeg4-generic", decoder.AudioEncodingName);
        }

        [Fact]
        public void SplitsAccessUnitsByTheirHeaders()
        {
            // AU-headers-length 32 bits: two headers of sizelength 13 and index(delta)length 3 (sizes 3 and 2), then the AUs.
            byte[] abPayload = { 0x00, 0x20, 0x00, 0x18, 0x00, 0x10, 0xAA, 0xBB, 0xCC, 0xDD, 0xEE };
            // Two access units are expected, taken in header order from the bytes after the header
            // section.
            var listAUs = RTPAudio.SplitAccessUnits(abPayload, 13, 3, 3);
            Assert.Equal(2, listAUs.Count);
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, listAUs[0]);
            Assert.Equal(new byte[] { 0xDD, 0xEE }, listAUs[1]);
        }

        [Theory]
        [InlineData(0xFF, 0)]
        [InlineData(0x80, 32124)]
        public void DecodesMuLaw(byte byteCode, short sLinear)
        {
            // Each case pins one code byte to the exact 16-bit sample expected.
            Assert.Equal(sLinear, RTPAudio.MuLawToLinear(byteCode));
        }

        [Theory]
        [InlineData(0xD5, 8)]
        [InlineData(0x2A, -32256)]
        public void DecodesALaw(byte byteCode, short sLinear)
        {
            // The negative expected value also checks the sign handling.
            Assert.Equal(sLinear, RTPAudio.ALawToLinear(byteCode));
        }

        [Theory]
        [InlineData("1210", 44100, 2)]
        public void ReadsTheAudioSpecificConfig(string sConfig, int iSamplesPerSec, int iChannels)
        {
            // The config arrives as text, and the checks read the nested wave format fields of the
            // result.
            var heaacwf = RTPAudio.ReadAudioSpecificConfig(sConfig);
            Assert.Equal(iSamplesPerSec, heaacwf.wfInfo.wfx.SamplesPerSec);
            Assert.Equal(iChannels, heaacwf.wfInfo.wfx.Channels);
        }
    }
}
