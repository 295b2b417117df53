/*
 * Tests Motion JPEG: camera frames reaching the Image controls, RTPJPEG rebuilding a whole JPEG
 * from scan data plus the RTP/JPEG headers, and the status shown when the image decoder refuses a
 * frame. Quantization tables are either derived from Q or sent in band. Rebuilt frames are
 * compared with the original by decoding both to RGB pixels, so only the decoded picture has to
 * match.
 */
using ClassLibraryUno;
using ClassLibraryUno.NVT;
using ClassLibraryUnoUWP.NVT;
using StbImageSharp;
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Xunit;

namespace Tests
{
    public class MjpegTests
    {
        /// <summary>
        /// Gives 0 when the control has no source or its source is not a BitmapImage.
        /// </summary>
        static int PictureWidth(Image image) => (image.Source as BitmapImage)?.PixelWidth ?? 0;

        [Fact]
        public void ShowsMJPEGFramesInTheImages()
        {
            using var camera = new Camera();
            using var decoder = Camera.Start(camera.Url("/mjpeg"));
            // The frame may land in either image, so either one reaching width 320 counts.
            Assert.True(Camera.WaitFor(() => PictureWidth(decoder.img) == 320 || PictureWidth(decoder.imgEx) == 320), decoder.debugLogger.GetLog());
            var bi = (BitmapImage)(PictureWidth(decoder.img) == 320 ? decoder.img : decoder.imgEx).Source;
            Assert.Equal(240, bi.PixelHeight);
        }

        // cjpeg -quality 50 -restart 1B -sample 2x2 of a 32x16 gradient: standard tables, a restart marker after each MCU.
        const string sJPEG = "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/2wBDARESEhgVGC8aGi9jQjhCY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2P/wAARCAAQACADASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/90ABAAB/9oADAMBAAIRAxEAPwDlIrD2q3Fp/tW5DYe1X4dP9q5aU/aHHQx9up//0MuLTf8AZq3Fpn+zW+tmE425PpViOydvb6VzzqUYPl3fkehh8e+5/9k=";

        [Fact]
        public void RebuildsAFrameFromQWithRestartMarkers()
        {
            byte[] abOriginal = Convert.FromBase64String(sJPEG);
            // Finds the start-of-scan marker. Skipping 14 bytes (2 for the marker plus a 12-byte
            // segment for three components) lands on the first byte of entropy-coded data.
            int iScan = abOriginal.Select((b, i) => (b, i)).First(t => t.b == 0xFF && abOriginal[t.i + 1] == 0xDA).i + 14;
            byte[] abScan = abOriginal[iScan..];
            int iHalf = abScan.Length / 2;

            // RTP/JPEG type 65 (4:2:0 with restart markers), Q 50, 32x16; restart interval 1; in two fragments.
            var rtpJPEG = new RTPJPEG();
            // The main header is type-specific 0, a 24-bit fragment offset, type 65, Q 50, and
            // width 4 and height 2 in 8-pixel units (32×16). The restart header follows: interval
            // 1, then 0xFFFF, which sets both F and L with a count of 0x3FFF.
            byte[] Header(int iOffset) => new byte[] { 0, 0, (byte)(iOffset >> 8), (byte)iOffset, 65, 50, 4, 2, 0, 1, 0xFF, 0xFF };
            // The first fragment has no marker, so no frame is returned yet.
            Assert.Null(rtpJPEG.AddPacket(Header(0).Concat(abScan[..iHalf]).ToArray(), false));
            byte[] abRebuilt = rtpJPEG.AddPacket(Header(iHalf).Concat(abScan[iHalf..]).ToArray(), true);

            var original = ImageResult.FromMemory(abOriginal, ColorComponents.RedGreenBlue);
            var rebuilt = ImageResult.FromMemory(abRebuilt, ColorComponents.RedGreenBlue);
            Assert.Equal(32, rebuilt.Width);
            Assert.Equal(16, rebuilt.Height);
            Assert.Equal(original.Data, rebuilt.Data);
        }

        [Fact]
        public void KeepsTheTablesOfAQThatSentThemBefore()
        {
            // Q 128: the tables come in band with the first frame; the next frame sends a table length of 0.
            byte[] abOriginal = Convert.FromBase64String(sJPEG);
            int iScan = abOriginal.Select((b, i) => (b, i)).First(t => t.b == 0xFF && abOriginal[t.i + 1] == 0xDA).i + 14;
            // Takes the 64 table bytes of each quantization-table segment, skipping the marker,
            // the length and the precision/id byte (5 bytes), and joins them in order.
            byte[] abTables = abOriginal.Select((b, i) => (b, i)).Where(t => t.b == 0xFF && abOriginal[t.i + 1] == 0xDB)
                .SelectMany(t => abOriginal[(t.i + 5)..(t.i + 69)]).ToArray();
            // Q 128 means the tables are sent in band. After the restart header comes the table
            // header: zero, precision 0, and a 16-bit length of which only the low byte is set. A
            // length of 0 asks for the tables kept from an earlier frame with the same Q.
            byte[] Frame(byte[] abTablesSent) => new byte[] { 0, 0, 0, 0, 65, 128, 4, 2, 0, 1, 0xFF, 0xFF, 0, 0, 0, (byte)abTablesSent.Length }
                .Concat(abTablesSent).Concat(abOriginal[iScan..]).ToArray();

            var rtpJPEG = new RTPJPEG();
            // The first frame brings the tables, so it already gives a picture.
            Assert.NotNull(rtpJPEG.AddPacket(Frame(abTables), true));
            byte[] abRebuilt = rtpJPEG.AddPacket(Frame(Array.Empty<byte>()), true);
            Assert.Equal(ImageResult.FromMemory(abOriginal, ColorComponents.RedGreenBlue).Data, ImageResult.FromMemory(abRebuilt, ColorComponents.RedGreenBlue).Data);
        }

        [Fact]
        public async Task ShowsTheStatusForABrokenFrame()
        {
            // Only the images are set, because a JPEG frame never reaches the media players.
            var decoder = new RTSPDecoderWin { img = new Image(), imgEx = new Image() };
            // Payload type 26 is the static RTP type for JPEG.
            decoder.ParseSDP("m=video 0 RTP/AVP 26\r\n");
            // A whole frame (marker bit) whose size is 0x0: the image decoder refuses it.
            byte[] abPacket = { 0x80, 0x80 | 26, 0, 1, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 50, 0, 0, 0x12, 0x34 };
            await decoder.ProcessRTPandRTCPPacket(PackeType.RTPVideo, abPacket);
            // The status must show the error code the image decoder reported. The wait is shorter
            // because no network is involved.
            Assert.True(Camera.WaitFor(() => decoder.sStatus.Contains("0x88982F50"), 5000), decoder.sStatus);
            // Neither image may end up with a picture.
            Assert.Equal(0, PictureWidth(decoder.img) + PictureWidth(decoder.imgEx));
        }
    }
}
