/*
 * Connects to an RTSP video source and plays what it receives on Windows. RTSP commands can travel
 * over an HTTP GET/POST tunnel, over one TCP socket, or over TCP with media on UDP ports. Decoded
 * H.264/H.265 and audio samples are queued into two HMediaStreamSource objects, which two
 * MediaPlayerElements play, and JPEG frames alternate between two Image controls. StartDecoding
 * derives the endpoint from StreamingUri, starts InstantiateDataReceivingSocketAsync, a
 * socket-watch timer and the WatchDog loop. Every socket goes into listSockets so CloseAsync can
 * send TEARDOWN and dispose them, and iCurrentSocketID marks which connection's read loop is
 * current. UI work is marshalled through coreDispatcher.
 */
using ClassLibraryUno;
using ClassLibraryUno.NVT;
using ClassLibraryUno.NVT.H264;
using ClassLibraryUno.NVT.H265;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Uno.Extensions;
using Uno.Extensions.Specialized;
using Uno.Foundation.Logging;
using Uno.Threading;
using Windows.ApplicationModel.Core;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System.Threading;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace ClassLibraryUnoUWP.NVT
{
    /// <summary>
    /// Windows-side RTSPDecoder. The base class parses RTSP replies and RTP payloads, and this
    /// class supplies sockets, UI dispatching, media sources and playback control through its
    /// sealed overrides.
    /// </summary>
    public sealed class RTSPDecoderWin : RTSPDecoder
    {
        /// <summary>
        /// Port override for the RTSP connection. A negative value means unset. Any value of zero
        /// or more replaces the port taken from StreamingUri in StartDecoding and is also reported
        /// through ShowStatus.
        /// </summary>
        public int iRTSP_OverwritePort = -1;

        /// <summary>
        /// Every StreamSocket and DatagramSocket opened for the current connection, including
        /// failed UDP binding attempts and the separate HTTP POST socket. CloseAsync disposes and
        /// clears it, and InstantiateDataReceivingSocketAsync waits for it to be empty before
        /// connecting again.
        /// </summary>
        readonly List<IDisposable> listSockets = new List<IDisposable>();
        /// <summary>
        /// Cleared together with listDataAudio by CloseAsync when a connection is torn down.
        /// </summary>
        readonly List<byte> listData = new List<byte>();
        readonly List<byte> listDataAudio = new List<byte>();

        /// <summary>
        /// Written in the finally block of InstantiateDataReceivingSocketAsync. A later call within
        /// 3 seconds of that time is skipped. Starting at MinValue lets the first call always
        /// proceed.
        /// </summary>
        DateTime dtLastInitTime = DateTime.MinValue;
        /// <summary>
        /// Serializes CloseAsync, so two overlapping reconnects cannot send TEARDOWN and dispose
        /// the same socket list at once.
        /// </summary>
        readonly AsyncLock alClose = new AsyncLock();

        /// <summary>
        /// The base constructor gets null here; the player elements and images are assigned later
        /// through the public properties.
        /// </summary>
        public RTSPDecoderWin() : base(null)
        {
        }

        /// <summary>
        /// Set once Dispose has run, so a repeated Dispose call skips the UI-thread cleanup.
        /// </summary>
        private bool bDisposed;

        /// <summary>
        /// Recreated by InitializeMediaElementsAsync on each reconnect or reinitialization. Its
        /// video sample queue and lock are shared with the base class through queueH26xVideoSamples
        /// and aLockQueueH26xVideoSamples.
        /// </summary>
        private HMediaStreamSource _mediaSourceVideo;
        /// <summary>
        /// Audio counterpart of _mediaSourceVideo. Its sample queue is handed to the base class
        /// through SetQAudioSamples.
        /// </summary>
        private HMediaStreamSource _mediaSourceAudio;

        /// <summary>
        /// Fires every 6 seconds after StartDecoding to detect a connection that went silent. The
        /// tick handler stops it when decoding stops or when too few packets ever arrived.
        /// </summary>
        private DispatcherTimer dtimerSocketWatch;


        /// <summary>
        /// Remote host and port built in StartDecoding. The GET socket and, for HTTP tunnelling,
        /// the POST socket both connect to this endpoint.
        /// </summary>
        Windows.Networking.EndpointPair ep;

        /// <summary>
        /// RTP sockets are bound to an even local port, and each paired RTCP socket to the next odd
        /// port. The UDP*Port properties read these bindings.
        /// </summary>
        DatagramSocket dsRTPVideo;
        DatagramSocket dsRTCPVideo;
        DatagramSocket dsRTPAudio;
        DatagramSocket dsRTCPAudio;

        /// <summary>
        /// The socket RTSP commands are written to. For TCP and UDP transport it is the same socket
        /// as the data-receiving one. For HTTP tunnelling it is a separate socket that sends a POST
        /// header.
        /// </summary>
        StreamSocket _streamSocketPOST;
        /// <summary>
        /// Output stream back to the sender of the first video RTCP datagram. ReceiveUDPData
        /// creates it and SendRTCPReport writes receiver reports to it; until then no report is
        /// sent.
        /// </summary>
        IOutputStream iosVideoRTCP;



        /// <summary>
        /// The base class is disposed first; then the timer and media sources are released on the
        /// UI thread. Because this is async void, the caller returns at the await. bDisposed
        /// becomes true only after the dispatcher work has completed, or after its exception was
        /// logged.
        /// </summary>
        protected sealed override async void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);

            // Cleanup here only when we are disposing, otherwise we may access unamaged memory which is undefned
            if (!bDisposed)
            {
                if (bDisposing)
                {
                    // Dispose managed resources.
                    try
                    {
                        // DispatcherTimer and the players behind the media sources belong to the
                        // UI thread, so stopping and disposing them is marshalled there.
                        await coreDispatcher.RunAsync(CoreDispatcherPriority.Normal, new DispatchedHandler(() =>
                        {
                            dtimerSocketWatch?.Stop();
                            dtimerSocketWatch = null;

                            if (_mediaSourceVideo != null)
                            {
                                // Unhooking before disposal keeps the closing video source from
                                // triggering ReinitializeMediaPlayerElements through its
                                // abnormal-close event.
                                _mediaSourceVideo.OnAbnormalMediaStreamClose -= MediaSourceVideo_OnAbnormalMediaStreamClose;
                            }

                            DisposeMediaSources();
                        }));
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception from Dispose():", ex);
                    }
                }
            }

            // Indicate that all of the resources have been disposed properly
            bDisposed = true;
        }

        /// <summary>
        /// Resolved lazily and cached. It takes the dispatcher of the parent of img, then MpeAudio,
        /// then MpeVideo, whichever first has a parent. Failing all three, it uses the CoreWindow
        /// of the calling thread. If resolution throws, the error is logged, null is returned and
        /// the next access tries again.
        /// </summary>
        public sealed override CoreDispatcher coreDispatcher
        {
            get
            {
                if (_coreDispatcher == null)
                {
                    try
                    {
                        if (img?.Parent != null)
                        {
                            _coreDispatcher = img.Parent.Dispatcher;
                        }
                        else if (MpeAudio?.Parent != null)
                        {
                            _coreDispatcher = MpeAudio.Parent.Dispatcher;
                        }
                        else if (MpeVideo?.Parent != null)
                        {
                            _coreDispatcher = MpeVideo.Parent.Dispatcher;
                        }
                        else
                        {
                            // Only works when called on a thread that owns a CoreWindow. On any
                            // other thread the exception is caught below and the field stays null.
                            _coreDispatcher = Windows.UI.Core.CoreWindow.GetForCurrentThread().Dispatcher;
                        }
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception from coreDispatcher():", ex);
                    }
                }
                return _coreDispatcher;
            }
        }


        /// <summary>
        /// Plays the audio-only stream from _mediaSourceAudio. Its parent also serves as a
        /// dispatcher source.
        /// </summary>
        public MediaPlayerElement MpeAudio { get; set; }
        public MediaPlayerElement MpeVideo { get; set; }
        /// <summary>
        /// imgEx and img are the two Image controls RenderJPEGAsync alternates between for double
        /// buffering.
        /// </summary>
        public Image imgEx { get; set; }
        public Image img { get; set; }



        /// <summary>
        /// Simple wrapper of Utility.LogMessage() for no other specific reasons other than allowing more detailed debugging information in the future.
        /// </summary>
        /// <param name="sMessage"></param>
        protected sealed override void LogMessage(string sMessage)
        {
            // Every message logged through this override is tagged "Uno".
            Utility.LogMessageJsonAsync(sMessage, "Uno");
        }


        protected sealed override void LogException(string sMessage, Exception ex)
        {
            Utility.LogMessageJsonExAsynch(sMessage, ex);
        }

        /// <summary>
        /// Builds the Digest Authorization header value through Utility. The base class supplies
        /// the nonce count nc, which callers increment for each request.
        /// </summary>
        protected sealed override string DigestAuthHeader(string sUserName, string sPassword, DigestAuthenticationHeader digestAuthenticationHeader, uint nc, Uri uri, string sMethod)
        {
            return Utility.DigestAuthHeader(sUserName, sPassword, digestAuthenticationHeader, nc, uri, sMethod);
        }

        /// <summary>
        /// Sends an RTCP packet to the camera over the UDP return stream. Nothing is sent until
        /// iosVideoRTCP has been created from the first incoming video RTCP datagram. The method is
        /// async void, so failures are handled here rather than by the caller.
        /// </summary>
        protected sealed override async void SendRTCPReport(List<byte> listData)
        {
            try
            {
                if (iosVideoRTCP != null && listData?.ToArray()?.AsBuffer() != null)
                {
                    await iosVideoRTCP.WriteAsync(listData.ToArray().AsBuffer());
                }
            }
            catch (ObjectDisposedException ex)
            {
                // CloseAsync disposes iosVideoRTCP during teardown, so a report that races with
                // closing only reaches the debug log.
                debugLogger.AddLogEx(ex);
            }
            catch (Exception ex)
            {
                // These two socket errors, one matched by its English text and one by its Spanish
                // text, go only to the local debug log. Any other failure is reported with the
                // calling method's name.
                if (ex.Message.Contains("An operation on a socket could not be performed because the system lacked sufficient buffer space or because a queue was full") == true ||
                    ex.Message.Contains("Se ha intentado una operación de socket en una red no accesible") == true)
                {
                    debugLogger.AddLogEx(ex);
                }
                else
                {
                    Utility.LogMessageJsonExAsynch("Exception from SendRTCPReport(). iosVideoRTCP: " + iosVideoRTCP + Environment.NewLine + "Caller: " + PCLUtility.GetCallingMethodName(), ex);
                }
            }
        }

        /// <summary>
        /// Decodes a JPEG frame into a BitmapImage on the UI thread and shows it unless playback is
        /// paused. The dispatcher lambda is async, and RunAsync takes a non-awaitable handler. The
        /// outer await therefore ends when the lambda reaches its first await, not when the frame
        /// is displayed.
        /// </summary>
        protected sealed override async void RenderJPEGAsync(byte[] abJPEG)
        {
            try
            {
                await coreDispatcher?.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    try
                    {
                        BitmapImage bi;

                        // The MemoryStream wraps the whole byte array. It is disposed after
                        // SetSourceAsync has finished reading it, and the bitmap keeps the decoded
                        // image.
                        using (MemoryStream msImage = new MemoryStream(abJPEG, 0, abJPEG.Length))
                        {
                            bi = new BitmapImage();
                            try
                            {
                                await bi.SetSourceAsync(msImage.AsRandomAccessStream());
                                // A successful decode clears bShowStatus, so status text stops
                                // being shown once frames arrive.
                                bShowStatus = false;
                            }
                            catch (OutOfMemoryException ex)
                            {
                                PCLUtility.AddLogEx(ex);
                            }
                            catch (Exception ex)
                            {
                                // These listed decoder error codes are shown to the user as status
                                // instead of being reported to the remote log. Other decode errors
                                // are logged.
                                if (ex.Message.Contains("0x88982F50") == true ||
                                    ex.Message.Contains("0x88982F07") == true ||
                                    ex.Message.Contains("0x88982F60") == true ||
                                    ex.Message.Contains("0x88982F61") == true)
                                {
                                    bShowStatus = true;
                                    ShowStatus(ex.Message, false);
                                }
                                else
                                {
                                    Utility.LogMessageJsonExAsynch("Exception from await bi.SetSourceAsync(msImage.AsRandomAccessStream()): ", ex);
                                }
                            }
                        }

                        // A null bPause counts as not paused.
                        if (bPause == null || !bPause.bValue)
                        {
                            // On UWP, it appears images flicker more than alternative technologies, even on Image.  Let us do a double-buffering work-around in this case.
                            if (img.Visibility == Visibility.Visible)
                            {
                                imgEx.Visibility = Visibility.Visible;
                                img.Visibility = Visibility.Collapsed;
                                img.Source = bi;
                            }
                            else
                            {
                                img.Visibility = Visibility.Visible;
                                imgEx.Visibility = Visibility.Collapsed;
                                imgEx.Source = bi;
                            }
                        }

                        bi = null;
                    }
                    catch (OutOfMemoryException)
                    {
                        // Any failure while building or swapping the bitmap clears img, so a
                        // half-updated frame is not left on screen.
                        img.Source = null;
                    }
                    catch (Exception)
                    {
                        img.Source = null;
                    }
                });
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from RenderJPEGAsync():", ex);
            }
        }

        #region Start and stop

        /// <summary>
        /// Prepares the endpoint and starts the connection machinery. iLastWorkingLine records how
        /// far the method got, so the exception log below can say which step failed. The base class
        /// starts first, because it resets shared state that the rest of this method fills in.
        /// </summary>
        public sealed override void StartDecoding()
        {
            int iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            try
            {
                base.StartDecoding();

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                // 2024-02-21: Following URIBuilder.Scheme has to be done here in RTSPDecoderWin because RTSPDecoder.Close() sets StreamingUri to null
                debugLogger.AddLog("Provided streaming URL: " + StreamingUri?.ToString());
                // Whatever scheme the caller gave is replaced with rtsp, keeping host, port, path
                // and query. The result is written back to StreamingUri.
                UriBuilder ubuilder = new UriBuilder(StreamingUri);
                ubuilder.Scheme = "rtsp:";
                StreamingUri = ubuilder.Uri;
                if (StreamingUri == null)
                {
                    ShowStatus("Empty streaming URL", true);
                    return;
                }

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // Path plus query is what the HTTP POST tunnel header puts after "POST".
                sVideoStreamPath = StreamingUri.PathAndQuery;

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                sHost = StreamingUri.Host;
                iPort = 80;
                if (iRTSP_OverwritePort >= 0)
                {
                    iPort = iRTSP_OverwritePort;
                    ShowStatus("Overwriting Port:" + iRTSP_OverwritePort.ToString() + "  Original RTSP port:" + StreamingUri.Port.ToString(), true);
                }
                else if (StreamingUri.Port >= 0)
                {
                    iPort = StreamingUri.Port;
                }
                else if (this.transportProtocol == TransportProtocol.eHTTP)
                {
                    iPort = 80;
                }
                else
                {
                    iPort = 554;
                }

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // The local host is null and the local service empty, so the system picks the
                // local address and port for each connect.
                ep = new Windows.Networking.EndpointPair(null, String.Empty, new HostName(sHost), iPort.ToString());

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                sBasePath = StreamingUri.ToString();

                debugLogger.AddLog("Used base URL: " + StreamingUri?.ToString());
                debugLogger.AddLog("Transport protocol: " + transportProtocol.ToString());
                debugLogger.AddLog("DetaEndPoint port: " + iPort.ToString());

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // Not awaited, because it is async void: StartDecoding continues while the socket
                // connects. The call is also skipped when a previous attempt finished less than 3
                // seconds ago.
                InstantiateDataReceivingSocketAsync();

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                //Due to UWP's asynchronous processes, connections will sometimes fail without any notifications, to our surprise. 
                //We use ConnectionSocketWatchTimer to detect any such failures for restarting. The timer is cancelled when RTSPChannel is called successfully.
                dtimerSocketWatch = new DispatcherTimer();
                // Six seconds between checks. The tick handler treats more than 10 seconds without
                // socket activity as a lost connection.
                dtimerSocketWatch.Interval = TimeSpan.FromSeconds(6);

                dtimerSocketWatch.Tick += ConnectionSocketWatchTimer_Tick;
                dtimerSocketWatch.Start();

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // Started without awaiting. It polls until bStop is set, independent of the timer.
                WatchDog();
                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            }
            catch (FormatException ex)
            {
                // Building the URI or endpoint from a malformed streaming URL lands here and is
                // shown as a URL error.
                PCLUtility.AddLogEx(ex);
                ShowStatus("Error: the URL for streaming appears to be wrong:" + StreamingUri?.ToString(), true);
            }
            catch (ArgumentException ex)
            {
                ShowStatus("Error in starting decoding:" + ex.Message, true);
            }
            catch (Exception ex)
            {
                ShowStatus("Error: " + ex.Message, true);
                // With a null StreamingUri the failure is only shown as status, not sent to the
                // remote log.
                if (StreamingUri != null)
                {
                    Utility.LogMessageJsonExAsynch("Exception in StartDecoding().  iLastWorkingLine: " + iLastWorkingLine.ToString(), ex);
                }
                bVideoPlayStarted = false;
                sVideoFailureInformation = "Error in starting RTSP decoding: " + ex.Message;
            }

            // Reached after success and after each caught error, but not after the early return
            // for an empty URL. Status text stays visible until a JPEG frame decodes successfully.
            bShowStatus = true;
        }

        /// <summary>
        /// Reruns the whole connect sequence: close the old sockets, recreate the media sources and
        /// reconnect. The same 3-second throttle applies.
        /// </summary>
        public sealed override void Restart()
        {
            InstantiateDataReceivingSocketAsync();
        }

        public sealed override string VideoInfo()
        {
            // The buffered-sample count is blank when no video source has been created yet.
            return base.VideoInfo() + Environment.NewLine + string.Format("Initial buffered frame #: {0}", _mediaSourceVideo?.iInitialBufferedSampleCount);
        }


        /// <summary>
        /// Runs every 300 ms until bStop is set. If the queued video samples span more than 8
        /// seconds of timestamps while not paused, or the audio samples more than 4 seconds, the
        /// players are rebuilt. Otherwise audio playback speed is raised to drain a small backlog.
        /// The break below leaves the whole loop, so once the audio player has no source both
        /// checks stop.
        /// </summary>
        async void WatchDog()
        {
            try
            {
                while (!bStop.bValue)
                {
                    await Task.Delay(300);

                    if ((queueH26xVideoSamples != null) && (queueH26xVideoSamples.Count > 1))
                    {
                        try
                        {
                            // The queue is read without taking aLockQueueH26xVideoSamples. If it
                            // changes during ElementAt, the resulting exception is caught and only
                            // logged locally.
                            var sdLast = (SliceData)queueH26xVideoSamples.ElementAt(queueH26xVideoSamples.Count - 1);
                            var sdFirst = (SliceData)queueH26xVideoSamples.ElementAt(0);
                            if ((sdLast != null) && (sdFirst != null))
                            {
                                // Timestamps are in ticks (10,000,000 per second). For a first
                                // sample at 10,000,000 and a last at 100,000,000 the span is 9 s,
                                // which exceeds 8 and triggers a rebuild.
                                var dQueueTimeSecond = (sdLast.uTimeStampTick - sdFirst.uTimeStampTick) / (double)TimeSpan.TicksPerSecond;
                                if (dQueueTimeSecond > 8 && !bPause.bValue)
                                {
                                    debugLogger.AddLog("Large video gap (s): " + dQueueTimeSecond + "  qH26xVideoSamples size: " + queueH26xVideoSamples.Count);
                                    await ReinitializeMediaPlayerElements();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            PCLUtility.AddLogEx(ex);
                        }

                    }

                    if (GetQAudioSamples()?.Count > 1)
                    {
                        try
                        {
                            var queueTimeLast = GetQAudioSamples().Last().uTimeStampTick;
                            var queueTimeFirst = GetQAudioSamples().First().uTimeStampTick;
                            // The span between the oldest and newest queued audio samples, in
                            // seconds.
                            double fQueueTimeSecond = (queueTimeLast - queueTimeFirst) / (double)TimeSpan.TicksPerSecond;

                            if (fQueueTimeSecond > 4)
                            {
                                debugLogger.AddLog(StreamingUri?.ToString() + "  4-second audio gap");
                                await ReinitializeMediaPlayerElements();
                            }
                            else
                            {
                                if (MpeAudio?.MediaPlayer?.Source == null)
                                {
                                    // No audio source means there is nothing to speed up. This
                                    // break exits the while loop, not just this branch.
                                    break;
                                }

                                await coreDispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                                {
                                    try
                                    {
                                        if (MpeAudio?.MediaPlayer?.PlaybackSession != null)
                                        {
                                            // Rate is the span plus 0.3, clamped to 1..3. A 1.2 s
                                            // backlog plays at 1.5x. A 0.2 s backlog gives 0.5,
                                            // which is raised to 1. A 3 s backlog gives 3.3, which
                                            // is capped at 3.
                                            MpeAudio.MediaPlayer.PlaybackSession.PlaybackRate = Math.Min(3, Math.Max(1, fQueueTimeSecond + 0.3));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (!ex.Message.Contains("0x80004004"))
                                        {
                                            Utility.LogMessageJsonExAsynch("Exception from WatchDog():", ex);
                                        }
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            PCLUtility.AddLogEx(ex);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from WatchDog():", ex);
            }
        }

        /// <summary>
        /// Rebuilds both players without reconnecting. The timestamp of the oldest queued video
        /// sample is read under the queue lock, and new media sources are created. Then VPS, SPS,
        /// PPS and the last IDR slice are queued, stamped with that timestamp, so the new decoder
        /// can start from a keyframe. Finally the players are configured again. Parameter sets are
        /// queued before the IDR because a decoder cannot use the slice without them.
        /// </summary>
        public async Task ReinitializeMediaPlayerElements()
        {
            int iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            try
            {
                debugLogger.AddLog(StreamingUri?.ToString() + "  Reinitializing MediaPlayerElements...");

                SliceDataVideo sdFirst = null;

                // The lock keeps another writer from changing the queue while its head is peeked.
                using (await aLockQueueH26xVideoSamples.LockAsync())
                {
                    if (queueH26xVideoSamples.Any())
                    {
                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                        try
                        {
                            // Queue.Peek throws InvalidOperationException on an empty queue.
                            // sdFirst then stays null, and the parameter sets keep their own
                            // timestamps.
                            sdFirst = (SliceDataVideo)queueH26xVideoSamples.Peek();
                        }
                        catch (InvalidOperationException ex)
                        {
                            PCLUtility.AddLogEx(ex);
                        }
                    }
                }

                // The following will use new SPS and PPS values
                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // After this call, queueH26xVideoSamples refers to the queue of the newly created
                // video source, so the enqueues below go into the new player, not the old one.
                await InitializeMediaElementsAsync();

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                // A null parameter set is skipped, so a stream without a VPS simply queues SPS and
                // PPS.
                AddParamSliceData(sdFirst, ParamVPSSliceDataVideo);
                AddParamSliceData(sdFirst, ParamSPSSliceDataVideo);
                AddParamSliceData(sdFirst, ParamPPSSliceDataVideo);

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                if (IDRSliceDataVideo != null)
                {
                    if (sdFirst != null)
                    {
                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        IDRSliceDataVideo.uTimeStampTick = sdFirst.uTimeStampTick;
                    }

                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    try
                    {
                        queueH26xVideoSamples.Enqueue(IDRSliceDataVideo);
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception from queueH26xVideoSamples.Enqueue(IDRSliceDataVideo).   " +
                            Environment.NewLine +
                            "queueH26xVideoSamples.Any() " + queueH26xVideoSamples?.Any() +
                            Environment.NewLine +
                            "queueH26xVideoSamples count: " + queueH26xVideoSamples?.Count +
                            Environment.NewLine +
                            "iLastWorkingLine: " + iLastWorkingLine, ex);
                    }
                }
                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // The players are configured from the current SPS, so width and height follow the
                // latest parameter set.
                await SetupMediaElement(GetSPS());
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from ReinitializeMediaPlayerElements().   " +
                    Environment.NewLine +
                    "queueH26xVideoSamples.Any() " + queueH26xVideoSamples?.Any() +
                    Environment.NewLine +
                    "queueH26xVideoSamples count: " + queueH26xVideoSamples?.Count +
                    Environment.NewLine +
                    "iLastWorkingLine: " + iLastWorkingLine, ex);
            }
        }

        /// <summary>
        /// Video is paused before audio; each pause is marshalled to the main view's dispatcher.
        /// </summary>
        async Task PauseMediaPlayerElements()
        {
            await PauseMediaPlayerElement(MpeVideo);
            await PauseMediaPlayerElement(MpeAudio);
        }

        /// <summary>
        /// Stamps a stored parameter-set sample with the given sample's timestamp when one is
        /// given, then appends it to the shared video queue. A null parameter set does nothing, and
        /// enqueue errors are only logged.
        /// </summary>
        void AddParamSliceData(SliceData sdFirst, SliceDataVideo sdvParam)
        {
            try
            {
                if (sdvParam != null)
                {
                    if (sdFirst != null)
                    {
                        sdvParam.uTimeStampTick = sdFirst.uTimeStampTick;
                    }
                    queueH26xVideoSamples.Enqueue(sdvParam);
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from AddParamSliceData():", ex);
            }
        }


        /// <summary>
        /// Uses the main view's dispatcher rather than coreDispatcher, so it needs no instance
        /// state. Pause is called only when the playback session exists and reports CanPause.
        /// </summary>
        static async Task PauseMediaPlayerElement(MediaPlayerElement mpe)
        {
            try
            {
                await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    try
                    {
                        // MediaPlayerElement.MediaPlayer can be null before a source is set, hence
                        // the null-conditional chain.
                        if (mpe?.MediaPlayer?.PlaybackSession != null && mpe.MediaPlayer.PlaybackSession.CanPause)
                        {
                            mpe.MediaPlayer.Pause();
                        }
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        // 0x80004005 is known.  Not sure about others.
                        PCLUtility.AddLogEx(ex);
                    }
                    catch (Exception ex)
                    {
                        // 0x80004005 is known.  Not sure about others.
                        if (ex == null || ex.Message == null)
                        {
                            Utility.LogMessageJsonExAsynch("Exception from PauseMediaPlayerElement() with null ex?.Message:", ex);
                        }
                        else if (ex.Message.Contains("0x80004005") == true || ex.Message.Contains("0x80004004") == true)
                        {
                            PCLUtility.AddLogEx(ex);
                        }
                        else
                        {
                            Utility.LogMessageJsonExAsynch("Exception from PauseMediaPlayerElement():", ex);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                PCLUtility.AddLogEx(ex);
            }
        }

        /// <summary>
        /// Called every 6 seconds. When more than 10 seconds have passed since the last socket
        /// activity, the outcome depends on how many RTP/RTCP packets were ever counted. Over 100
        /// means streaming had worked, so the handler reconnects and keeps watching. Otherwise it
        /// stops the timer and leaves a diagnostic message instead of retrying.
        /// </summary>
        void ConnectionSocketWatchTimer_Tick(object sender, object e)
        {
            try
            {
                if (dtimerSocketWatch != null)
                {
                    if (bStop.bValue == true)
                    {
                        dtimerSocketWatch.Stop();
                    }
                    else
                    {
                        if ((DateTime.Now - dtLastSocketActivity).TotalSeconds > 10)
                        {
                            if (uiRTPRTCPPacketCount > 100)
                            {
                                ShowStatus("Connection timed out. Trying to reconnect...", true);
                                InstantiateDataReceivingSocketAsync();
                                // Resetting the activity time gives the new connection a full 10
                                // seconds before the next tick can start another reconnect.
                                dtLastSocketActivity = DateTime.Now;
                            }
                            else
                            {
                                dtimerSocketWatch.Stop();
                                // More than one ShowStatus call can run here. The first depends on
                                // whether any TCP data was counted; the second on whether any
                                // RTP/RTCP packet arrived.
                                if (iTCPDataCount == 0)
                                {
                                    ShowStatus("No data have been received.  Please ensure the video device is accessible.", true);
                                }
                                if (uiRTPRTCPPacketCount == 0)
                                {
                                    ShowStatus("Connection timed out. Only a few packets of video data have been received.", true);
                                }
                                else
                                {
                                    ShowStatus("Connection timed out. No video data have been received. Please ensure the device is accessible.", true);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                PCLUtility.AddLogEx(ex);
            }
        }

        #endregion

        #region Establish RTSP streaming

        /// <summary>
        /// Create a StreamSocket that connect to the media server. Client uses this TCP socket 
        /// to send RTSP command to and receive status feedback from the media server.
        /// </summary>
        protected sealed override async void EstablishPOSTChannel()
        {
            int iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            try
            {
                bool bOk = true;
                switch (transportProtocol)
                {
                    case TransportProtocol.eHTTP:
                        {
                            iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                            _streamSocketPOST = new StreamSocket();
                            // Registered before connecting, so CloseAsync disposes it even when
                            // the connection never completes.
                            listSockets.Add(_streamSocketPOST);
                            // Retries the connect when the failure message contains one of these
                            // texts or codes, or is one of the listed exception types. A false
                            // result means every attempt failed, and DESCRIBE is then skipped.
                            if (!await Utility.RepeatTryActionAsync(async () =>
                            {
                                await _streamSocketPOST.ConnectAsync(ep);
                            },
                            "_streamSocketPOST.ConnectAsync(ep)",
                            new string[]
                            {
                                "0x8000000E",       // "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond."
                                "0x80072AF9",       // "No such host is known or An operation on a socket could not be performed because the system lacked sufficient buffer space or because a queue was full"
                                "An attempt was made to access a socket in a way forbidden by its access permissions",
                                "An operation on a socket could not be performed because the system lacked sufficient buffer space or because a queue was full",
                                "A socket operation was attempted to an unreachable host",
                                "A socket operation was attempted to an unreachable network",
                                "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond",
                                "Der angegebene Host ist unbekannt",
                                "Der Zugriff auf einen Socket war aufgrund der Zugriffsrechte des Sockets unzulässig",
                                "No connection could be made because the target machine actively refused it",    
                                "Er is geprobeerd toegang te verkrijgen tot een socket op een volgens de toegangsmachtigingen niet toegestane manier",
                                "Tentativo di accesso al socket con modalità non consentite dalle rispettive autorizzazioni di accesso",    
                                "Została podjęta próba uzyskania dostępu do gniazda w sposób zabroniony przez"
                            },
                            new Type[] { typeof(ObjectDisposedException), typeof(System.Threading.Tasks.TaskCanceledException)}
                            ))
                            {
                                bOk = false;
                                PCLUtility.AddLog("_streamSocketPOST.ConnectAsync(ep) failed for transport protocol HTTP.");
                                break;
                            }

                            ShowStatus("POST Channel established.", true);

                            // The POST request opens the client-to-server half of the tunnel.
                            // x-sessioncookie must equal the cookie sent on the GET socket so the
                            // server pairs the two connections. Content-Length is set large
                            // because the body is an open-ended stream of RTSP commands.
                            string tmpCommand = "POST " + sVideoStreamPath + " HTTP/1.0\r\n";

                            // icSeq++ uses the current sequence number in the header and advances
                            // it for the next command.
                            tmpCommand += "CSeq: " + icSeq++ + "\r\n";
                            tmpCommand += "User-Agent:RtspViewer\r\n";
                            tmpCommand += "x-sessioncookie: " + sguidRTSPxsessioncookie + "\r\n";
                            tmpCommand += "Content-Type: application/x-rtsp-tunnelled\r\n";
                            tmpCommand += "Pragma: no-cache\r\n";
                            tmpCommand += "Cache-Control: no-cache\r\n";
                            tmpCommand += "Content-Length: 32767\r\n";
                            tmpCommand += "Expires: Thurs, 08 Sept 1994 16:00:00 GMT\r\n";

                            // Authorization is added only when a user name is set. Basic encodes
                            // "user:password" as UTF-8 and then Base64. Digest needs the challenge
                            // header stored from an earlier reply.
                            if (!string.IsNullOrEmpty(sUserName))
                            {
                                switch (HTTPAuthenticationMethod)
                                {
                                    case AuthenticationMethod.eAuthenticationNone:
                                        break;
                                    case AuthenticationMethod.eAuthenticationBasic:
                                        {
                                            string toEncode = this.sUserName + ":" + this.sPassword;
                                            tmpCommand += "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(toEncode)) + "\r\n";
                                            break;
                                        }
                                    case AuthenticationMethod.eAuthenticationDigest:
                                        {
                                            if (digestAuthenticationHeaderHTTP != null)
                                            {
                                                // nc++ advances the nonce count, so each
                                                // Digest-authenticated request carries a new count.
                                                tmpCommand += Utility.DigestAuthHeader(this.sUserName, this.sPassword, digestAuthenticationHeaderHTTP, nc++, StreamingUri, "POST") + "\r\n";
                                            }
                                            else
                                            {
                                                Utility.LogMessageJsonAsync("Digest authentication without the proper header.  This should never happen.", "Uno");
                                            }
                                            break;
                                        }
                                    default:
                                        {
                                            Utility.LogMessageJsonAsync("Unhandled HTTPAuthenticationMethod: " + HTTPAuthenticationMethod, "Uno");
                                            break;
                                        }
                                }
                            }

                            tmpCommand += "\r\n";
                            // Disposing a DataWriter also closes the stream it wraps, so
                            // DetachStream is required to keep the socket's output stream usable
                            // for later commands.
                            using (DataWriter writer = new DataWriter(_streamSocketPOST.OutputStream))
                            {
                                writer.MeasureString(tmpCommand);
                                writer.WriteString(tmpCommand);  // writer.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8; is default; necessary
                                await writer.StoreAsync();
                                await writer.FlushAsync();        // has to be between StoreAsync and DetachStream or missing items
                                writer.DetachStream();
                            }

                            break;  // case TransportProtocol.eHTTP:
                        }
                    case TransportProtocol.eTCP:
                    case TransportProtocol.eUDP:
                        break;
                    default:
                        {
                            Utility.LogMessageJsonAsync("Unhandled transportProtocol in EstablishPOSTChannel():" + transportProtocol.ToString(), "Uno");
                            break;
                        }
                }

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // Reached for HTTP after a successful POST and always for TCP and UDP. A failed
                // HTTP connect has left bOk false, so no DESCRIBE is sent.
                if (bOk == true)
                {
                    // DESCRIBE asks for the SDP description, which tells the base class which
                    // media and encodings the stream contains.
                    string tmpCommand = "DESCRIBE " + StreamingUri?.ToString() + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nAccept: application/sdp\r\nBandwidth: 512000";

                    ShowStatus("Requesting media stream information....", true);

                    await SendRTSPCommand(tmpCommand, "DESCRIBE");
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException ex)
            {
                debugLogger.AddLogEx(ex);
            }
            catch (TaskCanceledException)
            {
            }

            catch (Exception ex)
            {
                debugLogger.AddLogEx(ex);
                debugLogger.AddLog($"Exception in EstablishPOSTChannel(). iLastWorkingLine: {iLastWorkingLine}");
            }
        }

#endregion


        // Establish UDP channel 
        protected sealed override string UDPVideoRTPPort
        {
            // Each of these returns the local port string bound by the UDP branch of
            // InstantiateDataReceivingSocketAsync. The matching socket must already exist when the
            // property is read.
            get { return dsRTPVideo.Information.LocalPort; }
        }
        protected sealed override string UDPVideoRTCPPort
        {
            get { return dsRTCPVideo.Information.LocalPort; }
        }
        protected sealed override string UDPAudioRTPPort
        {
            get { return dsRTPAudio.Information.LocalPort; }
        }
        protected sealed override string UDPAudioRTCPPort
        {
            get { return dsRTCPAudio.Information.LocalPort; }
        }


        /// <summary>
        /// Builds one connection from scratch: it closes the old one, recreates media sources and
        /// connects the receiving socket. It then sets up the protocol-specific command channel and
        /// stays in a read loop until decoding stops or a newer call supersedes it. dtLastInitTime
        /// is written in finally, which for a working connection happens only when that loop ends.
        /// The 3-second throttle therefore counts from the end of the previous call.
        /// </summary>
        protected sealed override async void InstantiateDataReceivingSocketAsync()
        {
            try
            {
                TimeSpan ts = DateTime.Now - dtLastInitTime;
                if (ts.TotalSeconds > 3)
                {
                    base.InstantiateDataReceivingSocketAsync();
                    // Bumping the generation number makes any earlier read loop exit. A loop that
                    // captured 4 sees the field become 5 and stops at its next check.
                    iCurrentSocketID++;
                    TimeStamp = UInt64.MaxValue; // This enables adjusting timestamp by the time difference in case of restart.

                    // Teardown happens before the media sources are rebuilt, so the old read loop
                    // cannot push samples into the new queues.
                    await CloseAsync();  // Close previous socket if any

                    await InitializeMediaElementsAsync();

                    // Null marks the play state as undecided for this attempt; the failure branch
                    // below retries only when it is true.
                    bVideoPlayStarted = null;
                    // Start again after a delay here.
                    await InitializeParamsAsync().ConfigureAwait(false);

                    // Polls every 100 ms until CloseAsync has cleared the list, so new sockets are
                    // never added to a list that a close is still disposing.
                    while (listSockets.Count > 0)
                    {
                        await Task.Delay(100);
                    }
                    
                    var streamSocketGet = new StreamSocket();

                    // Low-latency QoS and disabling Nagle's algorithm make short RTSP commands go
                    // out immediately. Keep-alive lets the system detect a dead peer on an idle
                    // control connection.
                    streamSocketGet.Control.QualityOfService = SocketQualityOfService.LowLatency;
                    streamSocketGet.Control.NoDelay = true;
                    streamSocketGet.Control.KeepAlive = true;

                    listSockets.Add(streamSocketGet);

                    ShowStatus("Connecting with socket ID " + iCurrentSocketID + " ...", true);

                    bool bGetChannelEstablished = false;
                    try
                    {
                        using (var cts = new System.Threading.CancellationTokenSource())
                        {
                            // The connect is cancelled after 6 seconds, which surfaces as
                            // TaskCanceledException. Any other connect exception also just marks
                            // the attempt as failed. The socket stays in listSockets either way,
                            // for the next CloseAsync.
                            cts.CancelAfter(6000);
                            await streamSocketGet.ConnectAsync(ep).AsTask(cts.Token);
                            bGetChannelEstablished = true;
                        }
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        streamSocketGet.Dispose();
                        bGetChannelEstablished = false;
                    }
                    catch // Exception can be non-fatal.   2019-02-16
                    {
                        bGetChannelEstablished = false;
                    }

                    if (bGetChannelEstablished)
                    {
                        sIPAddress = streamSocketGet.Information.RemoteAddress.CanonicalName;
                        ShowStatus("Data receiving socket established.", true);

                        // RTSP sequence numbers restart at 0 for each new connection.
                        icSeq = 0;

                        string tmpCommand;
                        switch (this.transportProtocol)
                        {
                            case TransportProtocol.eHTTP:

                                // For HTTP tunnelling only the GET request goes out on this
                                // socket, and the server answers on it with the tunnelled data.
                                // Commands travel on the POST socket opened by
                                // EstablishPOSTChannel.
                                tmpCommand = GetHTTPGetRequest();

                                using (DataWriter writer = new DataWriter(streamSocketGet.OutputStream))
                                {
                                    writer.MeasureString(tmpCommand);
                                    writer.WriteString(tmpCommand);
                                    await writer.StoreAsync();
                                    await writer.FlushAsync();
                                    writer.DetachStream();
                                }
                                break;

                            case TransportProtocol.eTCP:

                                // With RTSP over TCP, commands and interleaved media share this
                                // one socket, so it doubles as the command channel.
                                _streamSocketPOST = streamSocketGet;
                                this.bGetChannelEstablished = true;
                                EstablishPOSTChannel();
                                break;

                            case TransportProtocol.eUDP:

                                // Datagram sockets left from a previous connection are disposed
                                // before new ports are searched.
                                CloseUDPSocket(dsRTPVideo);
                                CloseUDPSocket(dsRTCPVideo);
                                CloseUDPSocket(dsRTPAudio);
                                CloseUDPSocket(dsRTCPAudio);

                                // Create a DatagramSocket to continuously receive RTP packets for video.
                                ShowStatus("Creating video data UDP channels...", true);

                                // Up to 100 attempts to get a port pair: the system binds RTP to
                                // any free port, and if that port is even, RTCP takes the next
                                // one. For example, 50001 is odd, so another socket is tried;
                                // 50002 is even, so RTCP binds 50003 and the loop ends. An odd
                                // port or a failed RTCP bind moves on to the next attempt, and
                                // each socket created stays in listSockets.
                                for (int i = 0; i < 100; i++)
                                {
                                    dsRTPVideo = new DatagramSocket();

                                    listSockets.Add(dsRTPVideo);
                                    // The handler is attached before binding, so no datagram that
                                    // arrives right after the bind is missed.
                                    ReceiveUDPData(dsRTPVideo, PackeType.RTPVideo);
                                    await dsRTPVideo.BindServiceNameAsync(string.Empty);
                                    // Starts at an odd value, so a missing or unparsable port
                                    // fails the even test and leads to another attempt.
                                    int iLocalPort = 1;

                                    // Get an even port for RTP and the next odd port for RTCP for this stream.
                                    if (string.IsNullOrEmpty(dsRTPVideo.Information.LocalPort))
                                    {
                                        debugLogger.AddLog("dsRTPVideo.Information.LocalPort is empty or null");
                                    }
                                    else
                                    {
                                        try
                                        {
                                            iLocalPort = int.Parse(dsRTPVideo.Information.LocalPort);
                                        }
                                        catch (Exception ex)
                                        {
                                            Utility.LogMessageJsonExAsynch("Parse port number failed. dsRTPVideo.Information.LocalPort:" + dsRTPVideo.Information.LocalPort, ex);
                                        }
                                    }


                                    if (iLocalPort % 2 == 0)  // It is even
                                    {
                                        try
                                        {
                                            // Create a DatagramSocket to continuously receive RTCP packets for video.
                                            dsRTCPVideo = new DatagramSocket();

                                            listSockets.Add(dsRTCPVideo);
                                            ReceiveUDPData(dsRTCPVideo, PackeType.RTCPVideo);
                                            await dsRTCPVideo.BindServiceNameAsync((iLocalPort + 1).ToString());
                                            break;

                                        }
                                        catch (Exception)
                                        {
                                            // continue
                                        }
                                    }
                                }

                                ShowStatus("Creating audio data UDP channels...", true);
                                // Same even/odd pairing as for video. Here the port is parsed
                                // without a local try, so a parse failure ends the whole method in
                                // its outer catch.
                                for (int i = 0; i < 100; i++)
                                {
                                    // Create a DatagramSocket to continuously receive RTP packets for audio.
                                    dsRTPAudio = new DatagramSocket();

                                    listSockets.Add(dsRTPAudio);
                                    ReceiveUDPData(dsRTPAudio, PackeType.RTPAudio);
                                    await dsRTPAudio.BindServiceNameAsync(string.Empty);

                                    // Get an even port for RTP and the next odd port for RTCP for this stream.
                                    Int32 iLocalPort = Int32.Parse(dsRTPAudio.Information.LocalPort);
                                    if (iLocalPort % 2 == 0)  // It is even
                                    {
                                        try
                                        {
                                            // Create a DatagramSocket to continuously receive RTCP packets for audio.
                                            dsRTCPAudio = new DatagramSocket();

                                            listSockets.Add(dsRTCPAudio);
                                            ReceiveUDPData(dsRTCPAudio, PackeType.RTCPAudio);
                                            await dsRTCPAudio.BindServiceNameAsync((iLocalPort + 1).ToString());
                                            break;

                                        }
                                        catch (Exception)
                                        {
                                            // continue
                                        }
                                    }
                                }

                                // After 100 failed attempts for either stream, the user is told,
                                // but the RTSP exchange still goes ahead on the TCP socket.
                                if (dsRTCPVideo == null || dsRTCPAudio == null)
                                {
                                    Utility.LogMessageJsonAsync("Unable to find the needed free ports for all UDP channels.", "Uno");
                                    ShowStatus("Unable to find the needed free ports for all UDP channels.", true);
                                }

                                // With UDP transport, RTSP commands still go over this TCP socket;
                                // only media arrives on the datagram sockets.
                                _streamSocketPOST = streamSocketGet;
                                this.bGetChannelEstablished = true;
                                EstablishPOSTChannel();


                                break;
                            default:
                                {
                                    Utility.LogMessageJsonAsync("Unhandled transportProtocol in EstablishGETChannel():" + transportProtocol.ToString(), "Uno");
                                    break;
                                }
                        }


                        // 262,144 bytes (256 KiB) of buffer between the socket reader and
                        // ProcessData.
                        int iInputBufferSize = 262144;

                        CircularByteBuffer cbbData = new CircularByteBuffer(iInputBufferSize);
                        // This local copy is the generation this loop belongs to. The loop below
                        // compares it with the field to notice a newer connection.
                        int iCurrentSocketID = this.iCurrentSocketID;
                        // Not awaited. A high-priority thread-pool work item copies the socket's
                        // input into cbbData while this method consumes it, so reading and
                        // processing run concurrently.
                        ThreadPool.RunAsync(async (IAsyncAction workItem) =>
                        {
                            Stream streamIn = streamSocketGet.InputStream.AsStreamForRead();
                            await ReadDataAsync(cbbData, iCurrentSocketID, streamIn);
                        }, WorkItemPriority.High);

                        // This local list is separate from the listData field and is passed to
                        // every ProcessData call for this connection.
                        List<byte> listData = new List<byte>();
                        // Processes whenever the reader has flagged new data, otherwise sleeps 100
                        // ms. It ends when decoding stops or when a newer call has bumped
                        // iCurrentSocketID.
                        while (!bStop.bValue && iCurrentSocketID == this.iCurrentSocketID)
                        {
                            if (cbbData.bNewDataAvailable)
                            {
                                await ProcessData(cbbData, listData);
                            }
                            else
                            {
                                await Task.Delay(100);
                            }
                        }

                        // Only a real stop closes here. A superseded loop leaves closing to the
                        // newer call, which already ran CloseAsync.
                        if (bStop.bValue == true)
                        {
                            await CloseAsync();
                        }
                        listData = null;
                    }
                    else
                    {
                        // A retry after 3 seconds happens only when bVideoPlayStarted is true.
                        // With null or false the user is asked to check the server and no retry
                        // follows.
                        if (bVideoPlayStarted == true)
                        {
                            ShowStatus("Lost connection to: " + ep?.RemoteHostName + " port: " + ep.RemoteServiceName + Environment.NewLine + "Trying to reconnect...", true);

                            await Task.Delay(3000);
                            InstantiateDataReceivingSocketAsync();
                        }
                        else
                        {
                            ShowStatus("Unable to connect to: " + ep?.RemoteHostName + " port: " + ep.RemoteServiceName + Environment.NewLine + "Please ensure the RTSP server is accessible", true);
                        }
                    }
                }
                else
                {
                    string sMessage = "InstantiateDataReceivingSocketAsync: no need. An initiation finished only {0} seconds ago.";
                    TimeSpan tsDelta = (DateTime.Now - dtLastInitTime);
                    PCLUtility.AddLog(string.Format(sMessage, tsDelta.TotalSeconds));
                }
            }
            catch (OutOfMemoryException ex)
            {
                PCLUtility.AddLogEx(ex);
            }
            catch (Exception ex)
            {
                // Every unexpected failure marks playback as failed and shows the message to the
                // user before it is classified for logging.
                bVideoPlayStarted = false;
                sVideoFailureInformation = "Error in communication with the device: " + ex.Message;

                ShowStatus(sVideoFailureInformation, true);

                // Connection-loss errors, matched by message text in several languages or by error
                // code, and these exception types are expected when a camera drops or a socket is
                // closed. They go only to the local log; anything else is reported remotely.
                if (ex.Message.Contains("An established connection was aborted by the software in your host machine") == true ||
                    ex.Message.Contains("A felépített kapcsolatot az állomás szoftvere megszakította") == true ||
                    ex.Message.Contains("An attempt was made to access a socket in a way forbidden by its access permissions") == true ||
                    ex.Message.Contains("host has failed to respond") == true ||
                    ex.Message.Contains("Connessione in corso interrotta forzatamente dall'host remoto") == true ||
                    ex.Message.Contains("De externe host heeft een verbinding verbroken.") == true ||       // in Dutch
                    ex.Message.Contains("Eine vorhandene Verbindung wurde vom Remotehost geschlossen") == true ||
                    ex.Message.Contains("Er is geprobeerd toegang te verkrijgen tot een socket op een volgens de toegangsmachtigingen niet toegestane manier") == true ||
                    ex.Message.Contains("En etablert tilkobling ble avbrutt av programvaren på vertsmaskinen") == true ||
                    ex.Message.Contains("En eksisterende tilkobling ble tvangslukket av den eksterne verten") == true ||
                    ex.Message.Contains("Etäpalvelin sulki aiemmin luodun yhteyden") == true ||
                    ex.Message.Contains("Foi forçado o cancelamento de uma conexão existente pelo host remoto") == true ||
                    ex.Message.Contains("the target machine actively refused it") == true ||
                    ex.Message.Contains("Nawiązane połączenie zostało przerwane przez oprogramowanie zainstalowane w komputerze-hoście") == true ||
                    ex.Message.Contains("No such host is known") == true ||
                    ex.Message.Contains("An existing connection was forcibly closed by the remote host") == true ||
                    ex.Message.Contains("The I/O operation has been aborted because of either a thread exit or an application request") == true ||
                    ex.Message.Contains("The object has been closed") == true ||
                    ex.Message.Contains("Intento de acceso a un socket no permitido por sus permisos de acceso") == true ||
                    ex.Message.Contains("Istniejące połączenie zostało gwałtownie zamknięte przez zdalnego hosta") == true ||
                    ex.Message.Contains("Uma ligação existente foi forçada a fechar pelo anfitrião remoto") == true ||
                    ex.Message.Contains("Se ha forzado la interrupción de una conexión existente por el host remoto") == true ||
                    ex.Message.Contains("Eine bestehende Verbindung wurde softwaregesteuert") == true ||    // (0x80072746) in German
                    ex.Message.Contains("De software op uw hostcomputer heeft een verbinding verbroken") == true ||
                    ex.Message.Contains("Connessione interrotta dal software del computer host") == true ||
                    ex.Message.Contains("Se ha anulado una conexión establecida por el software en su equipo host") == true ||
                    ex.Message.Contains("Software v hostitelském počítači ukončil vytvořené připojení") == true ||
                    ex.Message.Contains("Stávající připojení bylo vynuceně ukončeno vzdáleným hostitelem") == true ||
                    ex.Message.Contains("System.Exception: Uma conexão estabelecida foi anulada pelo software no computador host") == true ||
                    ex.Message.Contains("Uma conexão estabelecida foi anulada pelo software no computador host") == true ||
                    ex.Message.Contains("The requested address is not valid in its context") == true ||
                    ex.Message.Contains("Une connexion existante a dû être fermée par l’hôte distant") == true ||
                    ex.Message.Contains("0x8007274C") == true ||
                    ex.Message.Contains("0x80072746") == true ||
                    ex.Message.Contains("0x8000000E") == true ||
                    ex.Message.Contains("0x8000FFFF") == true ||
                    ex is ArgumentOutOfRangeException ||
                    ex is IndexOutOfRangeException ||
                    ex is TaskCanceledException ||
                    ex is ObjectDisposedException
                    )
                {
                    PCLUtility.AddLogEx(ex);
                }
                else
                {
                    Utility.LogMessageJsonExAsynch("Error in communication with the device: ", ex);
                }
            }
            finally
            {
                // Runs on every exit, including the throttled branch. That call also moves the
                // 3-second window forward.
                dtLastInitTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Pauses both players, disposes the old sources, and creates new ones bound to MpeVideo
        /// and MpeAudio. It then points the shared video queue, its lock and the audio queue at the
        /// new sources. Until that repointing, samples still go to the old queues.
        /// </summary>
        async Task InitializeMediaElementsAsync()
        {
            try
            {
                await PauseMediaPlayerElements();
                DisposeMediaSources();

                _mediaSourceVideo = new HMediaStreamSource(MpeVideo, this, StreamingUri);
                _mediaSourceAudio = new HMediaStreamSource(MpeAudio, this, StreamingUri);

                queueH26xVideoSamples = _mediaSourceVideo.qVideoSamples;
                aLockQueueH26xVideoSamples = _mediaSourceVideo.alqVideoSamples;
                SetQAudioSamples(_mediaSourceAudio.qAudioSamples);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from InitializeMediaElements():", ex);
            }
        }

        void DisposeMediaSources()
        {
            _mediaSourceVideo?.Dispose();
            _mediaSourceAudio?.Dispose();
        }


        /// <summary>
        /// Attaches a receive handler to one datagram socket. Each datagram is read whole and
        /// passed to ProcessRTPandRTCPPacket tagged with pt. Packets that arrive after bStop is set
        /// are ignored, and empty datagrams neither refresh the activity time nor reach the parser.
        /// </summary>
        void ReceiveUDPData(DatagramSocket datagramSocket, PackeType pt)
        {
            try
            {
                datagramSocket.MessageReceived += async (sender, args) =>
                {
                    if (bStop.bValue == false)
                    {
                        try
                        {
                            // The first video RTCP datagram sets the return path: replies go to
                            // that sender's address and port. Later datagrams reuse the same
                            // stream until CloseAsync resets it.
                            if (pt == PackeType.RTCPVideo && iosVideoRTCP == null)
                            {
                                iosVideoRTCP = await datagramSocket.GetOutputStreamAsync(args.RemoteAddress, args.RemotePort);

                                ShowStatus("Remote address: " + args.RemoteAddress + " UDP Port: " + args.RemotePort, true);
                            }

                            using (var reader = args.GetDataReader())
                            {
                                uint ui = reader.UnconsumedBufferLength;

                                if (ui > 0)
                                {
                                    // Datagram traffic feeds the socket-watch timer, so a UDP
                                    // stream that is still flowing is not treated as timed out.
                                    dtLastSocketActivity = DateTime.Now;
                                    var buff = reader.ReadBuffer(ui);
                                    await ProcessRTPandRTCPPacket(pt, buff.ToArray());
                                }
                            }
                        }
                        catch (OutOfMemoryException ex)
                        {
                            PCLUtility.AddLogEx(ex);
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.Contains("An existing connection was forcibly closed by the remote host") == true ||
                                ex.Message.Contains("An operation on a socket could not be performed because the system lacked sufficient buffer space or because a queue was full") == true ||
                                ex.Message.Contains("En befintlig anslutning tvingades att stänga av fjärrvärddatorn") == true ||
                                ex.Message.Contains("Foi forçado o cancelamento de uma conexão existente pelo host remoto") == true ||
                                ex.Message.Contains("Stávající připojení bylo vynuceně ukončeno vzdáleným hostitelem") == true)
                            {
                                PCLUtility.AddLogEx(ex);
                            }
                            else
                            {
                                Utility.LogMessageJsonExAsynch("Exception in reading UDP data:", ex);
                            }
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in receiveUDPData():", ex);
            }
        }

        /// <summary>
        /// Disposes the socket if present. The field keeps its reference until the binding loops
        /// assign a new socket.
        /// </summary>
        void CloseUDPSocket(DatagramSocket dsUDP)
        {
            try
            {
                if (dsUDP != null)
                {
                    dsUDP.Dispose();
                }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in closing DatagramSocket:", ex);
            }
        }
        /// <summary>
        /// Under alClose, it drops the RTCP return stream. If sockets exist, it sends TEARDOWN on
        /// the command socket and waits 100 ms for it to go out. It then disposes every listed
        /// socket and clears the lists. With an empty socket list only the RTCP stream is released.
        /// The final 1-second wait runs while the lock is still held, so a queued close or
        /// reconnect starts only after it.
        /// </summary>
        public async Task CloseAsync()
        {
            int iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            try
            {
                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                using (await alClose.LockAsync())
                {
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                    if (iosVideoRTCP != null)
                    {
                        iosVideoRTCP.Dispose();
                        iosVideoRTCP = null;
                    }

                    // Clean and close everything
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    if (listSockets.Count > 0)
                    {
                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                        // icSeq++ gives TEARDOWN the next sequence number. sPlayPath and sSession
                        // come from earlier RTSP replies.
                        var sCommand = "TEARDOWN " + sPlayPath + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nSession: " + sSession;
                        await SendRTSPCommand(sCommand, "TEARDOWN");
                        await Task.Delay(100);

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        // The socket list is copied first, so disposing sockets does not iterate
                        // the live list while it can change.
                        var items = listSockets.ToArray();
                        for (int i = 0; i < items.Length; i++)
                        {
                            var item = items[i];
                            try
                            {
                                if (item != null)
                                {
                                    item.Dispose();
                                }
                            }
                            catch (Exception ex)
                            {
                                Utility.LogMessageJsonExAsynch("Exception in disposing a " + item.GetType()?.ToString(), ex);
                            }
                        }

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        // Clearing the socket list releases InstantiateDataReceivingSocketAsync
                        // from its wait before it connects again.
                        listSockets.Clear();
                        listData.Clear();
                        listDataAudio.Clear();

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        debugLogger.AddLog("CloseAsync() finished normally");

                        // Let's wait a while to avoid the camera being busy for the CloseSessionAsync()
                        await Task.Delay(1000);
                    }
                }

            }
            catch (IndexOutOfRangeException)
            {

            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch($"Exception in Close(). iLastWorkingLine: {iLastWorkingLine}", ex);
            }
        }



        /// <summary>
        /// Writes one diagnostic block to the debug log: NAL unit counts, then video and audio
        /// source state, recent timestamps, playback state and two histograms. Without a video
        /// source only the counts and a note are written.
        /// </summary>
        public sealed override void LogSummary()
        {
            string sTemp = ((StreamingUri?.ToString()) + Environment.NewLine + "H.264 NAL type counts:");

            try
            {
                foreach (int i in DictNALTypeCount.Keys)
                {
                    sTemp += Environment.NewLine + i.ToString() + ":" + DictNALTypeCount[i].ToString();
                }

                if (_mediaSourceVideo == null)
                {
                    sTemp += "_mediaSource has not been initialized.";
                }
                else
                {
                    sTemp += Environment.NewLine + "uiSocketStreamReadingElaspeMS: " + SocketStreamReadingElapsedMS;

                    sTemp += Environment.NewLine + Environment.NewLine;
                    sTemp += "Video:";
                    sTemp += _mediaSourceVideo.GetDebugInfo();
                    sTemp += Environment.NewLine + "Last video time stamps (s): ";
                    foreach (ulong ul in VideoTimeStampQueue)
                    {
                        // Timestamps are ticks. For example, 25,000,000 ticks divided by
                        // 10,000,000 ticks per second prints as 2.5 seconds.
                        uint ui = (uint)ul;
                        sTemp += Math.Round(ui / (float)TimeSpan.TicksPerSecond, 2).ToString() + " ";
                    }

                    sTemp += Environment.NewLine + "Video MediaPlayer PlaybackSession state:" + MpeVideo?.MediaPlayer?.PlaybackSession?.PlaybackState;
                    sTemp += Environment.NewLine + "Frame Rate (fps):" + fFrameRate.ToString("0.#");
                    sTemp += Environment.NewLine + "Video playback rate:" + MpeVideo?.MediaPlayer?.PlaybackSession?.PlaybackRate;

                    sTemp += Environment.NewLine + Environment.NewLine;
                    sTemp += "Audio: " + _mediaSourceAudio.GetDebugInfo();
                    sTemp += Environment.NewLine + "Audio Clock Rate:" + ClockRateAudioHZ;
                    sTemp += Environment.NewLine + "Dropped audio packets: " + DroppedAudioPacketsCount;

                    sTemp += Environment.NewLine +  "Last audio time stamps (S): ";

                    foreach (ulong ul in AudioTimeStampQueue)
                    {
                        uint ut = (uint)ul;
                        sTemp += Math.Round(ut / (float)TimeSpan.TicksPerSecond, 2).ToString() + " ";
                    }

                    sTemp += Environment.NewLine + "Completed video frame interval (ms) histogram:";
                    // Bucket i covers i×100 to (i+1)×100 ms; index 2 is printed as "200 - 300".
                    for (int iHisto = 0; iHisto < GetCompletedFrameIntervals100MS().Length; iHisto++)
                    {
                        sTemp += Environment.NewLine + $"{iHisto * 100} - {(iHisto + 1) * 100}: {GetCompletedFrameIntervals100MS()[iHisto]}";
                    }

                    sTemp += Environment.NewLine + "Stream reading duration (ms) histogram:";
                    for (int iHisto = 0; iHisto < GetStreamReadDurations100MS().Length; iHisto++)
                    {
                        sTemp += Environment.NewLine + $"{iHisto * 100} - {(iHisto + 1) * 100}: {GetStreamReadDurations100MS()[iHisto]}";
                    }

                    sTemp += Environment.NewLine + "Audio MediaElement state:" + MpeAudio?.MediaPlayer?.PlaybackSession?.PlaybackState;
                    sTemp += Environment.NewLine + "Recording audio sample queue:" + Environment.NewLine + GetAudioSampleSummary();
                }
            }
            catch (Exception e)
            {
                sTemp += Environment.NewLine + "Exception in generating log summary:" + e.Message;
                Utility.LogMessageJsonExAsynch("Exception from LogSummary():", e);
            }

            debugLogger.AddLog(sTemp);
        }

        /// <summary>
        /// Writes one RTSP command on the command socket, and does nothing when that socket has no
        /// output stream. Over HTTP the command is sent as Base64 of its UTF-8 bytes, as the tunnel
        /// requires; over TCP and UDP it is written as plain text. It records which method each
        /// sequence number belongs to and keeps the last command text.
        /// </summary>
        protected sealed override async Task SendRTSPCommand(string sCommand, string sMethod)
        {
            if (_streamSocketPOST?.OutputStream != null)
            {
                try
                {
                    debugLogger.AddLog("Sending RTSP command: " + sMethod + "...");

                    // When RemoveAlphabetsInURL is set and the host has any letter, every
                    // occurrence of the host name in the command becomes a fixed numeric address.
                    if (RemoveAlphabetsInURL && Regex.Match(StreamingUri.Host, "[a-zA-Z]").Success)
                    {
                        sCommand = sCommand.Replace(StreamingUri.Host, "123.123.123.123");
                    }

                    sCommand = CreateCommandString(sCommand, sMethod);
                    string sCommandBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sCommand));

                    using (DataWriter writer = new DataWriter(_streamSocketPOST.OutputStream))
                    {
                        switch (transportProtocol)
                        {
                            case TransportProtocol.eHTTP:
                                writer.WriteString(sCommandBase64);
                                break;
                            case TransportProtocol.eTCP:
                            case TransportProtocol.eUDP:
                                writer.WriteString(sCommand);
                                break;
                            default:
                                Utility.LogMessageJsonAsync("Unhandled transportProtocol in SendRTSPCommand():" + transportProtocol.ToString(), "Uno");
                                break;
                        }

                        debugLogger.AddLog(string.Format("Finished sending RTSP command: {0}, icSeq: {1} + ", sMethod, icSeq));
                        Utility.WriteLine(sCommand);
                        // Callers build the command with icSeq++, so icSeq - 1 is the CSeq inside
                        // it. A DESCRIBE sent with CSeq 0 leaves icSeq at 1 and is stored under
                        // key 0. This lets a reply be matched to its request.
                        DictRTSPCommands[icSeq - 1] = sMethod;

                        try
                        {
                            // Write failures here are dropped, and DetachStream still runs, so the
                            // socket's output stream stays open for later commands.
                            await writer.StoreAsync();
                            await writer.FlushAsync();
                        }
                        catch (Exception)
                        {
                        }

                        writer.DetachStream();
                    }

                    SRTSPCommandLast = sCommand;
                }
                catch (InvalidOperationException)
                {
                }
                catch (Exception ex)
                {
                    // Connection-abort codes and texts are expected while a connection is closing,
                    // so only other failures are reported.
                    if (!ex.Message.Contains("0x80072746") &&
                        !ex.Message.Contains("0x80072745") &&
                        !ex.Message.Contains("was aborted") &&
                        !ex.Message.Contains("was forcibly closed"))
                    {
                        Utility.LogMessageJsonExAsynch("Exception in SendRTSPCommand():", ex);
                    }
                }
            }
        }


        /// <summary>
        /// Raised by the video source when its stream closes abnormally; the players are rebuilt.
        /// For H.265 streams the user also sees localized advice from the resource strings, since
        /// rebuilding alone may not keep the decoder running.
        /// </summary>
        private async void MediaSourceVideo_OnAbnormalMediaStreamClose(object sender, EventArgs e)
        {
             try
            {
                 debugLogger.AddLog(StreamingUri?.ToString() + " Reinitializing MPE upon OnAbnormalMediaStreamClose.");
                 await ReinitializeMediaPlayerElements();

                 if (videoEncoding == VideoEncoding.eH265)
                 {
                     ShowStatus(XResourceUtils.XRUtils.GetString("video_codec_keeps_shutting_down_this_h_265_video_stream_") + "  " + XResourceUtils.XRUtils.GetString("microsoft_hevc_extensions_may_help_") + "  " + XResourceUtils.XRUtils.GetString("please_feel_free_to_send_us_the_debugging_log_for_diagnosis_"), true);
                 }
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from MediaSourceVideo_OnAbnormalMediaStreamClose():", ex);
            }
        }





        /// <summary>
        /// Chooses an audio format from the SDP encoding name. "mpeg4-generic" becomes AAC built
        /// from HEAACwf's sample rate, channel count and average byte rate, and G.711 becomes PCM
        /// built from Wfx's sample rate, channels and bit depth. It returns null when the format
        /// data is missing, creation fails or the encoding is not handled. A null result makes
        /// SetupMediaElementAudioOnlyAsync skip audio.
        /// </summary>
        async Task<AudioStreamDescriptor> GetAudioDescriptor()
        {
            AudioStreamDescriptor audioDescriptor = null;

            switch (AudioEncodingName.ToLower())
            {
                case "mpeg4-generic":
                    {
                        if (HEAACwf == null)
                        {
                            Utility.LogMessageJsonAsync("heaacwf is null when there are audio data for AAC", "Uno");
                            return audioDescriptor;
                        }

#pragma warning disable CS0618 // Type or member is obsolete
                        // Creation is retried through Utility.RepeatTryAsync, with COMException
                        // listed as the exception type for that helper. A null result counts as
                        // failure below.
                        AudioEncodingProperties aePropertiesAacADTS = await Utility.RepeatTryAsync(() =>
                        {
                            return AudioEncodingProperties.CreateAac((uint)HEAACwf.wfInfo.wfx.SamplesPerSec, (uint)HEAACwf.wfInfo.wfx.Channels, (uint)HEAACwf.wfInfo.wfx.AvgBytesPerSec);
                        },
                            "AudioEncodingProperties.CreateAac()", null, new Type[] { typeof(COMException) });
#pragma warning restore CS0618 // Type or member is obsolete

                        if (aePropertiesAacADTS == null)
                        {
                            debugLogger.AddLog("Failed to create AudioEncodingProperties by AudioEncodingProperties.CreateAac()");
                            return audioDescriptor;
                        }

                        audioDescriptor = new AudioStreamDescriptor(aePropertiesAacADTS) { Name = "audio" };
                        PCLUtility.AddLog("AudioStreamDescriptor has been created for AAC.");
                        return audioDescriptor;
                    }
                case "G.711 PCMU":
                case "G.711 PCMA":
                case "g.711 pcmu":
                case "g.711 pcma":
                    {
                        if (Wfx == null)
                        {
                            Utility.LogMessageJsonAsync("wfx is null when there are audio data for " + AudioEncodingName, "Uno");
                            return audioDescriptor;
                        }

                        try
                        {
                            // Same retry pattern, with a class-not-registered code listed among
                            // the retried messages and ArithmeticException among the exception
                            // types.
                            AudioEncodingProperties aePropertiesPCM = await Utility.RepeatTryAsync(() =>
                            {
                                return AudioEncodingProperties.CreatePcm((uint)Wfx.SamplesPerSec, (uint)Wfx.Channels, (uint)Wfx.BitsPerSample);
                            },
                            "AudioEncodingProperties.CreatePcm()", new string[] { "0x80040154" },  // REGDB_E_CLASSNOTREG - Class not registered
                            new Type[] { typeof(ArithmeticException) });
                            
                            if (aePropertiesPCM == null)
                            {
                                debugLogger.AddLog("AudioEncodingProperties is null in GetAudioDescriptor(). " + string.Format(" Wfx.SamplesPerSec: {0}, Wfx.Channels: {1}, Wfx.BitsPerSample: {2} ", Wfx.SamplesPerSec, Wfx.Channels, Wfx.BitsPerSample));
                                return audioDescriptor;
                            }
                            audioDescriptor = new AudioStreamDescriptor(aePropertiesPCM) { Name = "audio" };
                            PCLUtility.AddLog("AudioStreamDescriptor has been created for " + AudioEncodingName);

                        }
                        catch (OutOfMemoryException ex)
                        {
                            PCLUtility.AddLogEx(ex);
                        }
                        catch (ArgumentException ex)
                        {
                            PCLUtility.AddLogEx(ex);
                        }
                        catch (Exception ex)
                        {

                            Utility.LogMessageJsonExAsynch("Exception from GetAudioDescriptor(). " +
                                string.Format("SamplesPerSec: {0} ", Wfx.SamplesPerSec) +
                                string.Format("Channels: {0} ", Wfx.Channels) +
                                string.Format("BitsPerSample: {0}", Wfx.BitsPerSample),
                                ex);
                        }
                        return audioDescriptor;

                    }
                case "Unknown":
                    {
                        return audioDescriptor;
                    }
                default:
                    {
                        debugLogger.AddLog("Unhandled audio type: " + AudioEncodingName + ".  Likely no audio for this stream.");
                        return audioDescriptor;
                    }
            }
        }

        #region Initialize HMediaStreamSource

        /// <summary>
        /// Configures video first, then audio; a failure in the video step skips the audio step.
        /// ArgumentException is logged locally, and any other error is shown to the user and
        /// reported.
        /// </summary>
        protected sealed override async Task SetupMediaElement(byte[] abSPS)
        {
            try
            {
                await SetupMediaElementVideoOnlyAsync(abSPS);
                await SetupMediaElementAudioOnlyAsync();
            }
            catch (ArgumentException ex)
            {
                PCLUtility.AddLogEx(ex);
            }
            catch (Exception ex)
            {
                ShowStatus("Error in setting up streaming decoder:" + ex.Message, true);
                Utility.LogMessageJsonExAsynch("Exception in SetupMediaElement():", ex);
            }
        }


        /// <summary>
        /// Works out the frame size from the current SPS, creates H.264 or HEVC encoding
        /// properties, and initializes the video source with them. It then attaches that source to
        /// MpeVideo on the UI thread and starts real-time playback. With no SPS or an unknown
        /// encoding, the size is left as it was.
        /// </summary>
        protected sealed override async Task SetupMediaElementVideoOnlyAsync(byte[] _abSPS)
        {
            try
            {
                switch (videoEncoding)
                {
                    case VideoEncoding.eH264:
                        if (GetSPS() != null)
                        {
                            List<byte> sps = new List<byte>();
                            sps.AddRange(GetSPS());
                            ClassLibraryUno.NVT.H264.SPS sps_seq = new ClassLibraryUno.NVT.H264.SPS(sps);

                            // H.264 sizes are in 16-pixel macroblocks, less crop offsets counted
                            // in 2-pixel units. Width: pic_width_in_mbs_minus1 = 119 gives 120×16
                            // = 1920. Height: pic_height_in_map_units_minus1 = 67 with
                            // frame_mbs_only_flag set gives 68×16 = 1088, and crop_bottom 4
                            // removes 8, leaving 1080. With the flag clear, map units are field
                            // pairs and the height doubles.
                            iWidth = (int)((sps_seq.pic_width_in_mbs_minus1 + 1) * 16 - sps_seq.frame_crop_right_offset * 2 - sps_seq.frame_crop_left_offset * 2);
                            iHeight = (int)((2 - (sps_seq.frame_mbs_only_flag ? 1 : 0)) * (sps_seq.pic_height_in_map_units_minus1 + 1) * 16 - sps_seq.frame_crop_bottom_offset * 2 - sps_seq.frame_crop_top_offset * 2);

                            _mediaSourceVideo.VideoEncoding = VideoEncodingProperties.CreateH264();
                            _mediaSourceVideo.VideoEncoding.Width = (uint)iWidth;
                            _mediaSourceVideo.VideoEncoding.Height = (uint)iHeight;

                            VideoStreamDescriptor videoStreamDescriptor = new VideoStreamDescriptor(_mediaSourceVideo.VideoEncoding) { Name = "video" };

                            _mediaSourceVideo.InitializeVideo(videoStreamDescriptor);
                        }
                        break;

                    case VideoEncoding.eH265:
                        if (GetSPS() != null)
                        {
                            List<byte> sps = new List<byte>();
                            sps.AddRange(GetSPS());

                            ClassLibraryUno.NVT.H265.H265.SPS sps_seq = new ClassLibraryUno.NVT.H265.H265.SPS(sps);

                            // The H.265 SPS parser supplies width, height and profile directly;
                            // the profile is passed on to HEVC encoding properties.
                            iWidth = (int)sps_seq.uiImageWidth;
                            iHeight = (int)sps_seq.uiImageHeight;

                            _mediaSourceVideo.VideoEncoding = VideoEncodingProperties.CreateHevc();
                            _mediaSourceVideo.VideoEncoding.ProfileId = (int)sps_seq.ProfileID;
                            _mediaSourceVideo.VideoEncoding.Width = (uint)iWidth;
                            _mediaSourceVideo.VideoEncoding.Height = (uint)iHeight;

                            VideoStreamDescriptor videoStreamDescriptor = new VideoStreamDescriptor(_mediaSourceVideo.VideoEncoding) { Name = "video" };

                            _mediaSourceVideo.InitializeVideo(videoStreamDescriptor);
                        }
                        break;

                    case VideoEncoding.eVideoUnknown:
                        {
                            break;
                        }
                }

                debugLogger.AddLog(string.Format("Resolution: {0}x{1}", iWidth, iHeight));

                // Uno does not handle InitializeMediaElementsAsync() subsequent call properly.
                if (coreDispatcher != null && _mediaSourceVideo?.mediaStreamSourceVideo != null && MpeVideo != null)
                {
                    await coreDispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                    {
                        try
                        {
                            MpeVideo.Source = MediaSource.CreateFromMediaStreamSource(_mediaSourceVideo.mediaStreamSourceVideo);

                            debugLogger.AddLog(StreamingUri?.ToString() + " mpeVideo source has been set.");

                            // Each reinitialization creates a new video source object, so the
                            // handler is attached to that new source.
                            _mediaSourceVideo.OnAbnormalMediaStreamClose += MediaSourceVideo_OnAbnormalMediaStreamClose;

                            VideoStartDateTime = DateTime.Now;

                            // Real-time playback makes the player render live samples as they
                            // arrive instead of buffering for smooth playback.
                            MpeVideo.MediaPlayer.RealTimePlayback = true;
                            MpeVideo.MediaPlayer.Play();
                            bVideoPlayStarted = true;
                            debugLogger.AddLog("mpeVideo has started to play. MediaPlayer PlaybackSession PlaybackState: " + MpeVideo?.MediaPlayer?.PlaybackSession?.PlaybackState + Environment.NewLine + StreamingUri?.ToString());
                        }
                        catch (ArgumentException ex)
                        {
                            ShowStatus("Error in setting up the video player:" + ex.Message, true);
                        }
                        catch (Exception ex)
                        {
                            ShowStatus("Error in setting up the video player:" + ex.Message, true);

                            if (ex.Message.Contains("0x80004004") == true ||
                                ex.Message.Contains("0x80070008") == true ||
                                ex.Message.Contains("0x800706BE") == true
                                )
                            {
                                PCLUtility.AddLogEx(ex);
                            }
                            else
                            {
                                Utility.LogMessageJsonExAsynch("Exception in SetMediaStreamSource():", ex);
                            }
                        }
                    }
                    );
                }
            }
            catch (Exception ex)
            {
                ShowStatus("Error in setting up streaming decoder:" + ex.Message, true);
                debugLogger.AddLogEx(ex);
            }
        }

        /// <summary>
        /// Sets up the audio player on the UI thread. Setup is skipped when muted, when no audio
        /// descriptor can be built or when MpeAudio is unset. The async lambda returns to RunAsync
        /// at its first await, so this method can finish before audio playback has started.
        /// </summary>
        protected sealed override async Task SetupMediaElementAudioOnlyAsync()
        {
            try
            {
                await coreDispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    try
                    {
                        if (bMuted)
                        {
                            PCLUtility.AddLog("Muted. No need to set up audio.");
                            return;
                        }
                        AudioStreamDescriptor audioStreamDescriptor = await GetAudioDescriptor();

                        if (audioStreamDescriptor == null || MpeAudio == null)
                        {
                            PCLUtility.AddLog("Null AudioStreamDescriptor. No audio. This is normal.");
                            return;
                        }

                        try
                        {
                            _mediaSourceAudio.InitializeAudio(audioStreamDescriptor);

                            if (_mediaSourceAudio.mediaStreamSourceAudio == null)
                            {
                                debugLogger.AddLog("_mediaSourceAudio initialization failed.");
                                return;
                            }

                            MpeAudio.Source = MediaSource.CreateFromMediaStreamSource(_mediaSourceAudio.mediaStreamSourceAudio);
                            MpeAudio.MediaPlayer.RealTimePlayback = true;
                            if (AudioEncodingName.Contains("G.711") == true)
                            {
                                // Only for G.711 encodings, the audio source gets a
                                // presentation-time divider of 2; other encodings keep the
                                // source's own setting.
                                _mediaSourceAudio.iPresentationTimeDivider = 2;
                            }

                            // The GameChat audio category is applied to the audio player before
                            // playback starts.
                            MpeAudio.MediaPlayer.AudioCategory = MediaPlayerAudioCategory.GameChat;

                            MpeAudio.MediaPlayer.Play();
                            debugLogger.AddLog("MediaPlayerElement for audio has started.");

                        }
                        catch (ArgumentException ex)
                        {
                            PCLUtility.AddLogEx(ex);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("0x80004004") == true ||    // 0x80004004 is the E_Abort when terminating running threads.
                            ex.Message.Contains("0x80070008") == true ||
                            ex.Message.Contains("0x800705AF") == true)
                        {
                            PCLUtility.AddLogEx(ex);
                        }
                        else
                        {
                            Utility.LogMessageJsonExAsynch("Exception in coreDispatcher.RunAsync from SetupMediaElementAudioOnly():", ex);
                        }
                    }
                });
            }
            catch (OutOfMemoryException ex)
            {
                PCLUtility.AddLogEx(ex);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from SetupMediaElementAudioOnlyAsync():", ex);
            }
        }
         
        #endregion
    }
}
