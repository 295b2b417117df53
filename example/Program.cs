// Plays an RTSP camera with RTSPDecoderWin in stand-in players and images, then prints what it got.
// Usage: dotnet run --project example -- <rtsp url> [tcp|udp|http] [seconds] [user password] [muted]
using ClassLibraryUno;
using ClassLibraryUnoUWP.NVT;
using System;
using System.Threading;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: dotnet run --project example -- <rtsp url> [tcp|udp|http] [seconds] [user password] [muted]");
                return 1;
            }
            var decoder = new RTSPDecoderWin
            {
                MpeVideo = new MediaPlayerElement(),
                MpeAudio = new MediaPlayerElement(),
                img = new Image(),
                imgEx = new Image()
            };
            decoder.StreamingUri = new Uri(args[0]);
            // The comparisons are exact and case-sensitive, so only "udp" and "http" change the
            // transport. "UDP", any other word or a missing argument all give TCP.
            decoder.transportProtocol = args.Length > 1 && args[1] == "udp" ? TransportProtocol.eUDP : args.Length > 1 && args[1] == "http" ? TransportProtocol.eHTTP : TransportProtocol.eTCP;
            // Defaults to 10 seconds. A value that is not a number makes int.Parse throw before
            // decoding starts.
            int iSeconds = args.Length > 2 ? int.Parse(args[2]) : 10;
            // Sets the user and password only when both are given. A lone fifth-position user is
            // ignored.
            if (args.Length > 4)
            {
                decoder.sUserName = args[3];
                decoder.sPassword = args[4];
            }
            // Scans every argument, so "muted" in any position mutes playback, even when it was
            // meant as the password.
            decoder.bMuted = Array.IndexOf(args, "muted") >= 0;

            decoder.StartDecoding();
            string sLastStatus = null;
            // Polls every 100 ms until the deadline, about 100 polls for 10 s. A status is printed
            // only when it differs from the previous one, so statuses that come and go between
            // polls are never printed.
            for (DateTime dtEnd = DateTime.Now.AddSeconds(iSeconds); DateTime.Now < dtEnd; Thread.Sleep(100))
            {
                if (decoder.sStatus != sLastStatus)
                {
                    sLastStatus = decoder.sStatus;
                    Console.WriteLine("Status: " + sLastStatus);
                }
            }

            decoder.LogSummary();
            Console.WriteLine("== Log ==");
            Console.WriteLine(decoder.debugLogger.GetLog());
            Console.WriteLine("== VideoInfo ==");
            Console.WriteLine(decoder.VideoInfo());
            // Checks both images. A Source that is not a BitmapImage, or none at all, prints "no
            // picture".
            foreach (var image in new[] { decoder.img, decoder.imgEx })
            {
                var bi = image.Source as BitmapImage;
                Console.WriteLine("Image: " + image.Visibility + (bi != null ? string.Format(" {0}x{1}", bi.PixelWidth, bi.PixelHeight) : " no picture"));
            }
            decoder.Close();
            decoder.Dispose();
            // Waits 1.5 s after Close and Dispose before it reads sStatus once more. The last line
            // shows the status after that pause.
            Thread.Sleep(1500);
            Console.WriteLine("Closed. Status: " + decoder.sStatus);
            return 0;
        }
    }
}
