/*
 * Provides test fixtures. Camera runs the stub RTSP camera script as a child process on a loopback
 * port, starts decoders set up as the app sets them up, and gives polling helpers that read a
 * decoder's status and log. LoopbackServer accepts TCP connections, records every request it
 * receives, and answers each request ending in a blank line with whatever its handler returns. The
 * Camera constructor blocks until the script prints its first line, and Dispose kills the process.
 * Tests poll with WaitFor, so a check either holds within its timeout or fails with the log or
 * requests as its message.
 */
using ClassLibraryUno;
using ClassLibraryUnoUWP.NVT;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;

namespace Tests
{
    /// <summary>stubs/rtsp_camera.py on a free port, for one test.</summary>
    sealed class Camera : IDisposable
    {
        /// <summary>
        /// The child process belongs to this Camera and is killed in Dispose.
        /// </summary>
        readonly Process process;
        public readonly int iPort;

        /// <summary>
        /// A port of 0 means a free one is picked. Passing a port lets a test restart a camera on
        /// the same address that a decoder keeps reconnecting to.
        /// </summary>
        public Camera(string sArguments = "", int iPort = 0)
        {
            this.iPort = iPort > 0 ? iPort : FreePort();
            string sRoot = AppContext.BaseDirectory;
            // Walks up from the build output directory, stopping at the first ancestor that holds
            // stubs/rtsp_camera.py.
            while (!File.Exists(Path.Combine(sRoot, "stubs", "rtsp_camera.py")))
            {
                sRoot = Path.GetDirectoryName(sRoot);
            }
            // The script gets its own path, the port, then any extra arguments such as "admin
            // secret digest". Standard output is redirected so the constructor can read the
            // readiness line.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", Path.Combine(sRoot, "stubs", "rtsp_camera.py") + " " + this.iPort + " " + sArguments)
            {
                RedirectStandardOutput = true
            });
            // Waits up to 10 seconds for the first line of output, which is taken as the sign that
            // the camera is listening. The text of that line is not checked.
            if (!process.StandardOutput.ReadLineAsync().Wait(10000))
            {
                throw new TimeoutException("The camera did not start.");
            }
        }

        public string Url(string sPath) => "rtsp://127.0.0.1:" + iPort + sPath;

        /// <summary>
        /// Binding to port 0 lets the system choose a port. The listener is stopped so the port is
        /// free again when the caller binds it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>
        /// WaitForExit makes sure the process has ended before Dispose returns. The reconnect test
        /// relies on this before it starts a new camera on the same port.
        /// </summary>
        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        /// <summary>A decoder as the app sets it up, started on the URL.</summary>
        public static RTSPDecoderWin Start(string sUrl, TransportProtocol transportProtocol = TransportProtocol.eTCP, string sUserName = null, string sPassword = null)
        {
            // Both media players and both images are set, as the app sets them. Credentials left
            // null mean no login is attempted.
            var decoder = new RTSPDecoderWin
            {
                MpeVideo = new MediaPlayerElement(),
                MpeAudio = new MediaPlayerElement(),
                img = new Image(),
                imgEx = new Image(),
                StreamingUri = new Uri(sUrl),
                transportProtocol = transportProtocol,
                sUserName = sUserName,
                sPassword = sPassword
            };
            decoder.StartDecoding();
            return decoder;
        }

        /// <summary>Waits until the condition holds; false after the timeout.</summary>
        public static bool WaitFor(Func<bool> fCondition, int iTimeoutMS = 15000)
        {
            // Checks the condition every 100 ms until the timeout has passed.
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < iTimeoutMS; Thread.Sleep(100))
            {
                if (fCondition())
                {
                    return true;
                }
            }
            // One last check after the timeout, so a condition that became true during the final
            // sleep still counts.
            return fCondition();
        }

        /// <summary>Waits until the video player has rendered more than the given number of samples; fails with the log.</summary>
        public static void AssertRenders(RTSPDecoderWin decoder, int iSamples)
        {
            // Summary returns -1 until the label has been logged, so the comparison fails until
            // rendering is reported.
            Xunit.Assert.True(WaitFor(() => Summary(decoder, "Rendered samples:") > iSamples), decoder.debugLogger.GetLog());
        }

        /// <summary>A number that LogSummary() wrote after the label, the last time.</summary>
        public static int Summary(RTSPDecoderWin decoder, string sLabel, int iOccurrence = 0)
        {
            // LogSummary is called first so the log holds a fresh line for the label before it is
            // searched.
            decoder.LogSummary();
            var matches = Regex.Matches(decoder.debugLogger.GetLog(), Regex.Escape(sLabel) + @"\s*(\d+)");
            // iOccurrence counts back from the last match: 0 is the latest, 1 the one before it.
            // For example, with 3 matches and iOccurrence 1, matches[1] is read. If there are no
            // more matches than iOccurrence, the result is -1.
            return matches.Count > iOccurrence ? int.Parse(matches[matches.Count - 1 - iOccurrence].Groups[1].Value) : -1;
        }
    }

    /// <summary>A peer on a loopback port that answers each request (up to its blank line) with what the handler returns.</summary>
    sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose the port, which is read back through iPort.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Holds the requests from all connections in the order they were handled. It is locked on
        /// itself because each connection appends from its own task.
        /// </summary>
        public readonly StringBuilder sbRequests = new StringBuilder();
        /// <summary>
        /// Goes up when a connection is accepted and down when that connection's read loop ends.
        /// Interlocked is used because connections run on separate tasks.
        /// </summary>
        public int iOpenConnections;
        public int iPort => ((IPEndPoint)listener.LocalEndpoint).Port;

        public LoopbackServer(Func<string, string> fAnswer)
        {
            listener.Start();
            // The accept loop runs in the background. When the listener is stopped,
            // AcceptTcpClientAsync throws and the loop ends.
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    Interlocked.Increment(ref iOpenConnections);
                    // Each connection runs on its own task, so a blocking Read on one client does
                    // not hold up the others.
                    _ = Task.Run(() =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var sbRequest = new StringBuilder();
                            byte[] ab = new byte[4096];
                            int iRead;
                            // Read returns 0 when the peer closes its end. That ends the loop,
                            // disposes the client and lowers the connection count.
                            while ((iRead = stream.Read(ab, 0, ab.Length)) > 0)
                            {
                                sbRequest.Append(Encoding.UTF8.GetString(ab, 0, iRead));
                                int iEnd;
                                // One read may hold several requests or only part of one. Each
                                // complete block up to and including the blank line is cut off and
                                // handled, and the rest waits for more data. A body after the
                                // blank line is not awaited; it becomes the start of the next
                                // request.
                                while ((iEnd = sbRequest.ToString().IndexOf("\r\n\r\n")) >= 0)
                                {
                                    string sRequest = sbRequest.ToString(0, iEnd + 4);
                                    sbRequest.Remove(0, iEnd + 4);
                                    lock (sbRequests)
                                    {
                                        sbRequests.Append(sRequest);
                                    }
                                    // A null answer writes nothing and leaves the connection open.
                                    string sAnswer = fAnswer(sRequest);
                                    if (sAnswer != null)
                                    {
                                        byte[] abAnswer = Encoding.UTF8.GetBytes(sAnswer);
                                        stream.Write(abAnswer, 0, abAnswer.Length);
                                    }
                                }
                            }
                        }
                        Interlocked.Decrement(ref iOpenConnections);
                    });
                }
            });
        }

        /// <summary>Answers every RTSP request with 200, its CSeq, a session and, for DESCRIBE, the SDP.</summary>
        public static Func<string, string> AnswerRTSP(string sSDP) => sRequest =>
        {
            // The CSeq is echoed back so the decoder can match this response to its command. If
            // the request has no CSeq, the value is empty.
            string sCSeq = Regex.Match(sRequest, @"CSeq: (\d+)").Groups[1].Value;
            string sBody = sRequest.StartsWith("DESCRIBE") ? sSDP : string.Empty;
            // Content-Length uses the string length, which equals the byte count only for
            // single-byte UTF-8 text such as an ASCII SDP.
            return "RTSP/1.0 200 OK\r\nCSeq: " + sCSeq + "\r\nSession: 12345;timeout=60\r\nContent-Length: " + sBody.Length + "\r\n\r\n" + sBody;
        };

        public string Requests
        {
            // Returns a copy of the text taken under the lock, so callers can read it while
            // connections keep appending.
            get { lock (sbRequests) { return sbRequests.ToString(); } }
        }

        public void Dispose()
        {
            // Stops accepting new connections. Connections already accepted keep running until
            // their peers close.
            listener.Stop();
        }
    }
}
