/*
 * Feeds live RTSP video and audio packets to two Windows MediaStreamSource objects that a
 * MediaPlayerElement plays. Packets arrive through the public qVideoSamples and qAudioSamples
 * queues. Each SampleRequested handler takes a deferral and waits until its queue has data or the
 * instance is disposed. It then builds a MediaStreamSample with a timestamp derived from the
 * packet tick stamps and assigns it under a static mutex. SampleRendered handlers count rendered
 * samples, set the playback rate to 1.0 once on the UI dispatcher, and, for audio, step forward
 * when a backlog builds. The constructor and InitializeVideo/InitializeAudio must run before the
 * sources start; Dispose only sets a flag that ends the waiting loops.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using ClassLibraryUno;
using Uno.Extensions.Specialized;

namespace ClassLibraryUnoUWP.NVT
{
    public sealed partial class HMediaStreamSource : IDisposable
    {
        /// <summary>
        /// Appended to by the Starting and Paused handlers, overwritten by ReportVideoSample, and
        /// shown by GetDebugInfo under "Video debug message".
        /// </summary>
        public string sDebug = "";
        public MediaStreamSource mediaStreamSourceVideo;
        public MediaStreamSource mediaStreamSourceAudio;
        public VideoEncodingProperties VideoEncoding { get; set; }

        /// <summary>
        /// Set once, when the first sample whose bIDR flag is true is reported;
        /// iNonIDRCountBeforeFirstIDR is filled in at that moment.
        /// </summary>
        bool bIDRSampleReported;
        public int iNonIDRCountBeforeFirstIDR;
        public int iDroppedNonIDRFrameCount;

        /// <summary>
        /// Static, so every instance shares it; set to the wall-clock time whenever an instance
        /// reports its first video sample.
        /// </summary>
        static DateTime dtStart = new DateTime();
        public int iPresentationTimeDivider = 2;

        /// <summary>
        /// Tick stamp of the previous video packet; ReportVideoSample uses it to compute the gap to
        /// the next packet.
        /// </summary>
        private ulong ulTimeStampPreVideo;
        /// <summary>
        /// Tick stamp of the previous audio packet; used to detect an out-of-order packet before a
        /// backlog drop.
        /// </summary>
        private ulong ulTimeStampPreAudio;

        /// <summary>
        /// Running presentation time of the video stream. Each reported sample adds its capped
        /// interval, so timestamps only grow, whatever the source tick stamps do.
        /// </summary>
        private TimeSpan tsPreVideo = TimeSpan.Zero;
        /// <summary>
        /// Counts ReportVideoSample calls that reach the end of the method; incremented unchecked,
        /// so it wraps instead of throwing.
        /// </summary>
        int _iVideoSampleRequestCount;
        int _iAudioSampleRequestCount;

        /// <summary>
        /// Counts reported video packets. The increment from zero marks the first packet, whose
        /// tick stamp becomes _lStartTickVideo.
        /// </summary>
        int iVideoSampleCount;
        int iAudioSampleCount;

        /// <summary>
        /// Wall-clock time since InitializeVideo or InitializeAudio, refreshed by whichever Report
        /// method ran last.
        /// </summary>
        public TimeSpan tsActual;
        public byte[] abSPS { get; set; }
        public byte[] abPPS { get; set; }

        int iAudioSampleTotalBytes;

        MediaPlayerElement _mediaPlayElement;

        ClassLibraryUno.RTSPDecoder _rtspDecoder;

        /// <summary>
        /// Wall-clock time of the last video report; the gap since then is pushed into
        /// qlsVideoIntervalMS on each report.
        /// </summary>
        public DateTime dtLastVideoSampleReport = DateTime.Now;
        public DateTime dtLastAudioSampleReport = DateTime.Now;

        /// <summary>
        /// Wall-clock gaps in milliseconds between successive video reports; GetDebugInfo derives
        /// the share of gaps under 15 ms from it.
        /// </summary>
        public QueueLimitSize<int> qlsVideoIntervalMS = new QueueLimitSize<int>(100);

        /// <summary>
        /// Static, so it serializes the sample assignment and reported-count increment across both
        /// streams and across every instance.
        /// </summary>
        static Mutex mut = new Mutex();
        private Uri _uri;
        static Uno.Threading.AsyncLock al;

        /// <summary>
        /// Taken from the static counter in the constructor; it only appears in log lines to tell
        /// instances apart.
        /// </summary>
        readonly int iHMediaStreamSourceID;
        static int iHMediaStreamSourceCount = 0;


        /// <summary>
        /// Counts audio packets discarded by the backlog check in ReportAudioSample; reset by the
        /// video Starting handler.
        /// </summary>
        public int iSkippedAudioPacketsCount;

        /// <summary>
        /// Set when the video source closes with an HEVC subtype while not disposed; cleared again
        /// on every rendered video sample.
        /// </summary>
        public bool bHEVCFailure;

        /// <summary>
        /// Polled by every wait loop; once true they stop waiting and hand back whatever they have,
        /// possibly a null sample.
        /// </summary>
        bool bDisposed;
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only sets the flag; the media sources and queues are left as they are.
        /// </summary>
        void Dispose(bool bDisposing)
        {
            // Waiting sample requests end once bDisposed is set.
            bDisposed = true;
        }

        /// <summary>
        /// _currentTimeVideo is in 100 ns ticks; 25,000,000 ticks divided by 10,000 gives 2500 ms.
        /// </summary>
        public int iCurrentVideoPresentationTimeMS
        {
            get
            {
                return (int)(_currentTimeVideo / TimeSpan.TicksPerMillisecond);
            }
        }

        public int iCurrentAudioPresentationTimeMS
        {
            get
            {
                return (int)(_currentTimeAudio / TimeSpan.TicksPerMillisecond);
            }
        }

        /// <summary>
        /// Environment.TickCount at InitializeAudio; the base for tsActual during audio reports and
        /// for the audio rendering delay in GetDebugInfo.
        /// </summary>
        public int _iAudioStartTickMS;

        bool bRenderingAudioStarted;
        int iReportedAudioSampleCount;


        private byte[] _audioBuffer = new byte[256];
        /// <summary>
        /// Environment.TickCount when the audio source raised Starting.
        /// </summary>
        public ulong ulAudioRenderingStartTickMS;

        public long lAudioRenderingDelay;
        /// <summary>
        /// Environment.TickCount at InitializeVideo; the base for tsActual and for
        /// lVideoRenderingDelay.
        /// </summary>
        public int _iVideoStartTickMS;

        public ulong ulVideoRenderingStartTickMS;
        /// <summary>
        /// Milliseconds between InitializeVideo and the video Starting event; ReportVideoSample
        /// subtracts it when computing _currentTimeVideo.
        /// </summary>
        public long lVideoRenderingDelay;

        /// <summary>
        /// False until the first video sample renders; it makes the playback-rate reset run once
        /// per instance.
        /// </summary>
        bool bRenderingVideoStarted;
        int iReportedVideoSampleCount;
        /// <summary>
        /// Together with iReportedVideoSampleCount this gives UnrenderedSampleCount; both are reset
        /// by the video Starting handler.
        /// </summary>
        int iRenderedVideoSampleCount;
        int iRenderedAudioSampleCount = 0;

        /// <summary>
        /// Reset to tick zero by the video Starting handler and set to now when the first sample of
        /// either stream renders.
        /// </summary>
        public DateTime dtRenderingStart = new DateTime(0);


        public int iInitialBufferedSampleCount;

        /// <summary>
        /// Tick stamps of the first video and audio packets; later timestamps are measured from
        /// them.
        /// </summary>
        long _lStartTickVideo;
        long _lStartTickAudio;

        /// <summary>
        /// Synchronized wrapper created in the constructor around _qVideoSamples. Single calls are
        /// thread-safe; check-then-dequeue sequences also hold alqVideoSamples.
        /// </summary>
        public System.Collections.Queue qVideoSamples;


        public TimeSpan tsVideoTimeStampAdjustment = TimeSpan.Zero;


        /// <summary>
        /// The raw queue behind qVideoSamples; both names reach the same items.
        /// </summary>
        public System.Collections.Queue _qVideoSamples = new System.Collections.Queue();

        /// <summary>
        /// Async lock held while the video queue is inspected and dequeued, so ElementAt and
        /// Any-then-Dequeue sequences see a stable queue.
        /// </summary>
        public Uno.Threading.AsyncLock alqVideoSamples = new Uno.Threading.AsyncLock();

        /// <summary>
        /// Audio packets waiting to be reported; ReportAudioSample dequeues them in order and may
        /// drop one when the backlog grows.
        /// </summary>
        public ConcurrentQueue<SliceData> qAudioSamples = new ConcurrentQueue<SliceData>();

        public HMediaStreamSource(MediaPlayerElement mpe, ClassLibraryUno.RTSPDecoder rtspDecoder, Uri uri)
        {
            _mediaPlayElement = mpe;
            _uri = uri;
            _rtspDecoder = rtspDecoder;
            // Post-increment, so the first instance gets ID 0.
            iHMediaStreamSourceID = iHMediaStreamSourceCount++;
            // Every video queue access in this class goes through this wrapper.
            qVideoSamples = System.Collections.Queue.Synchronized(_qVideoSamples);
        }

        /// <summary>
        /// Ticks since the first packet of each stream; exposed in milliseconds by the
        /// iCurrent...PresentationTimeMS properties.
        /// </summary>
        private long _currentTimeVideo;
        private long _currentTimeAudio;


        /// <summary>
        /// Video samples handed to the player but not yet reported as rendered; for example, 40
        /// reported and 37 rendered gives 3.
        /// </summary>
        public int UnrenderedSampleCount
        {
            get
            {
                return iReportedVideoSampleCount - iRenderedVideoSampleCount;
            }
        }

        /// <summary>
        /// Creates the video source from the descriptor and attaches all five handlers. Exceptions
        /// are logged and not rethrown, so mediaStreamSourceVideo can stay null after a failure.
        /// </summary>
        public void InitializeVideo(IMediaStreamDescriptor msd)
        {
            try
            {
                mediaStreamSourceVideo = new MediaStreamSource(msd);
                mediaStreamSourceVideo.Starting += mediaStreamSourceVideo_Starting;
                mediaStreamSourceVideo.Paused += mediaStreamSourceVideo_Paused;
                mediaStreamSourceVideo.Closed += MediaStreamSourceVideo_Closed;
                mediaStreamSourceVideo.SampleRequested += mediaStreamSourceVideo_SampleRequested;
                mediaStreamSourceVideo.SampleRendered += MediaStreamSourceVideo_SampleRendered;

                // A zero BufferTime makes the player ask for samples without building up a lead,
                // which keeps live latency low.
                mediaStreamSourceVideo.BufferTime = TimeSpan.Zero;
                mediaStreamSourceVideo.Duration = TimeSpan.Zero;

                // Taken after the source is wired so the Starting handler can measure
                // lVideoRenderingDelay from it.
                _iVideoStartTickMS = Environment.TickCount;
                _rtspDecoder.AddLog("HMediaStreamSource has been initialized for video");
            }
            catch (System.OutOfMemoryException exmem)
            {
                PCLUtility.AddLogEx(exmem);
            }
            catch (IndexOutOfRangeException exi)
            {
                PCLUtility.AddLogEx(exi);
            }
            catch (System.Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from InitializeVideo():", ex);
            }
        }

        /// <summary>
        /// Builds a multi-line status report. Each stream's section has its own try block, so a
        /// failure in one still returns the other. The local sDebug shadows the field; the field is
        /// read through this.sDebug.
        /// </summary>
        public string GetDebugInfo()
        {
            string sDebug = string.Empty;
            if (mediaStreamSourceVideo != null)
                try
                {
                    // Subtracts the InitializeVideo tick from the Starting tick, giving the
                    // milliseconds the player took to start the video source.
                    sDebug = sDebug + System.Environment.NewLine + "Rendering delay (ms):" + (this.ulVideoRenderingStartTickMS - (ulong)this._iVideoStartTickMS).ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Time adjustment (s):" + this.tsVideoTimeStampAdjustment.TotalSeconds.ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Non-IDR sample count before the first IDr:" + iNonIDRCountBeforeFirstIDR;
                    sDebug = sDebug + System.Environment.NewLine + "Actual Elapsed Time (ms):" + this.tsActual.TotalMilliseconds.ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Presentation Time (ms):" + this.iCurrentVideoPresentationTimeMS.ToString();

                    sDebug = sDebug + System.Environment.NewLine + "Reported samples:" + this.iReportedVideoSampleCount;
                    sDebug = sDebug + System.Environment.NewLine + "Rendered samples:" + this.iRenderedVideoSampleCount;
                    if (qlsVideoIntervalMS != null)
                        if (qlsVideoIntervalMS.Count() > 0)
                        {
                            // Multiplies before the integer division to keep precision: 7 fast
                            // gaps out of 40 gives 700 / 40 = 17%.
                            int iRapidFrameRatio = qlsVideoIntervalMS.Count(r => r < 15) * 100 / qlsVideoIntervalMS.Count();
                            sDebug = sDebug + System.Environment.NewLine + string.Format("Rapid video frame rendering ratio: {0}%", iRapidFrameRatio);
                        }

                    sDebug = sDebug + System.Environment.NewLine + "Last Video Sample Report Time:" + this.dtLastVideoSampleReport.ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Video Sample Queue Length:" + this.qVideoSamples?.Count;
                    sDebug = sDebug + System.Environment.NewLine + "Video debug message:" + this.sDebug;
                    sDebug = sDebug + System.Environment.NewLine + "Dropped non IDR frame count:" + iDroppedNonIDRFrameCount;
                }
                catch (System.Exception)
                {

                }

            // The audio section is built only when InitializeAudio created a source.
            if (mediaStreamSourceAudio != null)
                try
                {
                    sDebug = sDebug + System.Environment.NewLine + "Rendering delay (ms):" + (this.ulAudioRenderingStartTickMS - (ulong)this._iAudioStartTickMS).ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Audio Presentation Time (ms):" + this.iCurrentAudioPresentationTimeMS.ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Last Audio Sample Report Time:" + this.dtLastAudioSampleReport.ToString();
                    sDebug = sDebug + System.Environment.NewLine + "Audio Sample Queue Length:" + this.qAudioSamples?.Count;
                    sDebug = sDebug + System.Environment.NewLine + "Skipped audio packets: " + this.iSkippedAudioPacketsCount;
                    sDebug = sDebug + System.Environment.NewLine + "Reported samples: " + this.iReportedAudioSampleCount;
                    // The difference between reported and rendered counts is the audio backlog
                    // that the audio SampleRendered handler trims.
                    sDebug = sDebug + System.Environment.NewLine + "Pending rendering audio packets: " + (this.iReportedAudioSampleCount - this.iRenderedAudioSampleCount);
                }
                catch (System.Exception)
                {

                }


            return sDebug;
        }

        /// <summary>
        /// Same setup as InitializeVideo, but only Starting, SampleRequested and SampleRendered
        /// handlers are attached to the audio source.
        /// </summary>
        public void InitializeAudio(IMediaStreamDescriptor msd)
        {
            try
            {
                mediaStreamSourceAudio = new MediaStreamSource(msd);
                mediaStreamSourceAudio.Starting += MediaStreamSourceAudio_Starting;
                mediaStreamSourceAudio.SampleRequested += mediaStreamSourceAudio_SampleRequested;
                mediaStreamSourceAudio.SampleRendered +=
                    MediaStreamSourceAudio_SampleRendered;
                mediaStreamSourceAudio.BufferTime = TimeSpan.Zero;
                mediaStreamSourceAudio.Duration = TimeSpan.Zero;

                _iAudioStartTickMS = Environment.TickCount;
            }
            catch (System.OutOfMemoryException exmem)
            {
                PCLUtility.AddLogEx(exmem);
            }
            catch (System.Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from InitializeVideo():", ex);
            }
        }


        /// <summary>
        /// Starts the audio stream at position zero, records the start tick and clears the rendered
        /// flag and reported count for a new session.
        /// </summary>
        private void MediaStreamSourceAudio_Starting(MediaStreamSource sender, MediaStreamSourceStartingEventArgs args)
        {
            args.Request.SetActualStartPosition(TimeSpan.Zero);
            this.ulAudioRenderingStartTickMS = (ulong)Environment.TickCount;
            bRenderingAudioStarted = false;
            this.iReportedAudioSampleCount = 0;
            _rtspDecoder.AddLog("MediaStreamSourceAudio has started");
        }

        /// <summary>
        /// Counts every rendered audio sample. On the first render it queues a UI-thread call that
        /// sets the playback rate to 1.0. Each render also queues a backlog check. RunAsync is not
        /// awaited, so the handler returns before that UI work runs.
        /// </summary>
        private void MediaStreamSourceAudio_SampleRendered(MediaStreamSource sender, MediaStreamSourceSampleRenderedEventArgs args)
        {
            iRenderedAudioSampleCount++;
            if (bRenderingAudioStarted == false)
            {
                _rtspDecoder.AddLog("Audio rendering started. Reported sample count: " + this.iReportedVideoSampleCount);
                dtRenderingStart = System.DateTime.Now;
                bRenderingAudioStarted = true;
                var dlgt = new DispatchedHandler(() =>
                {

                    try
                    {
                        _mediaPlayElement.MediaPlayer.PlaybackSession.PlaybackRate = 1.0;
                    }
                    catch (Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception from _meVideo.MediaPlayer.PlaybackSession.PlaybackRate = 1.0:", ex);
                    }
                });

                Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, dlgt);
            }


            Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                try
                {
                    // Trims latency: with 20 reported and 13 rendered the gap is 7, more than 6,
                    // so the player steps one frame. The step is counted as rendered so the next
                    // check sees the smaller gap.
                    if (iReportedAudioSampleCount - iRenderedAudioSampleCount > 6 || qAudioSamples.Count > 6)
                    {
                        _mediaPlayElement.MediaPlayer.StepForwardOneFrame();
                        iRenderedAudioSampleCount++;
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception from audio _mediaPlayElement.MediaPlayer.StepForwardOneFrame():", ex);
                }
            });

        }

        /// <summary>
        /// Takes a deferral so the async wait can outlast the handler. Every path, including early
        /// returns and exceptions, ends in the finally block. It assigns mss there, which is null
        /// when no sample was produced; the media pipeline treats a null sample as end of stream.
        /// </summary>
        async private void mediaStreamSourceAudio_SampleRequested(
          Windows.Media.Core.MediaStreamSource sender, 
          Windows.Media.Core.MediaStreamSourceSampleRequestedEventArgs args)
        {
            Windows.Media.Core.MediaStreamSourceSampleRequestDeferral msssrd = args.Request.GetDeferral();
            Windows.Media.Core.MediaStreamSample mss = null;

            try
            {
                IMediaStreamDescriptor mediaStreamDescriptor = null;
                try
                {
                    mediaStreamDescriptor = args.Request.StreamDescriptor;
                }
                catch (Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception frommediaStreamDescriptor = args.Request.StreamDescriptor:", ex);
                }
                if (mediaStreamDescriptor == null)
                {
                    _rtspDecoder.AddLog("mediaStreamDescriptor is null in mediaStreamSourceAudio_SampleRequested()");

                    return;
                }


                // The audio source should only ask for audio; a video descriptor gets a null
                // sample.
                if (mediaStreamDescriptor is VideoStreamDescriptor)
                {
                    Utility.LogMessageJsonAsync("Video sample request by mediaStreamSourceAudio_SampleRequested()");

                    return;
                }

                {
                    // With an empty queue it polls every 50 ms, reporting growing progress. If
                    // disposal ends the wait first, mss stays null.
                    if (qAudioSamples.Count() == 0)
                    {
                        uint uiProgress = 0;
                        while (qAudioSamples.Count() == 0 && bDisposed == false)
                        {
                            args.Request.ReportSampleProgress(++uiProgress);
                            await Task.Delay(50);
                        }
                        if (qAudioSamples.Count() > 0)
                            mss = ReportAudioSample();
                    }
                    else
                        mss = ReportAudioSample();
                }
                // The return still runs the finally block, which hands mss to the request.
                return;
            }
            catch (OutOfMemoryException exmem)
            {
                PCLUtility.AddLogEx(exmem);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in mediaStreamSource_SampleRequested():", ex);
            }
            finally
            {
                try
                {
                    // Holding the static mutex keeps the assignment and the counter increment
                    // together with the video handler's matching step.
                    mut.WaitOne();
                    args.Request.Sample = mss;
                    iReportedAudioSampleCount++;
                }
                catch (System.Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception from set args.Request.Sample:", ex);
                }
                finally
                {
                    try
                    {
                        mut.ReleaseMutex();
                    }
                    catch (System.Exception ex)
                    {
                        Utility.LogMessageJsonExAsynch("Exception from mut.ReleaseMutex()", ex);
                    }
                    // Completed in the innermost finally so the request is released even when the
                    // assignment or the mutex release throws.
                    msssrd.Complete();
                }
            }

        }

        /// <summary>
        /// Dequeues one audio packet, skipping empty ones, and may drop a packet when the queue is
        /// far ahead. It stamps the sample with its time since the first audio packet. It blocks
        /// the calling thread while waiting and returns null when disposed or when no non-empty
        /// packet remains.
        /// </summary>
        private MediaStreamSample ReportAudioSample()
        {
            MediaStreamSample mss = null;
            // Updated before each step so the exception logs show how far the method got.
            int iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            try
            {

                tsActual = TimeSpan.FromMilliseconds((Environment.TickCount - _iAudioStartTickMS));

                SliceData sd = null;
                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                // Polls every 100 ms on the calling thread until a packet arrives or the instance
                // is disposed.
                while (qAudioSamples.TryDequeue(out sd) == false && bDisposed == false)
                    Task.Delay(100).Wait();


                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                if (sd != null)
                {
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();

                    // Replaces empty packets with the next queued one while any remain; an empty
                    // packet with nothing behind it falls through to the null return below.
                    while (sd.getDataSizeTotal() <= 0 && qAudioSamples.Any() == true)
                    {
                        while (qAudioSamples.TryDequeue(out sd) == false && bDisposed == false)
                            Task.Delay(100).Wait();

                        Utility.LogMessageJsonAsync("sd.getDataSizeTotal() <= 0");
                    }

                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    // This early return skips the request counter increment at the end of the
                    // method.
                    if (sd.getDataSizeTotal() <= 0)
                        return null;

                    //limit the latency caused by pandding buffer. But it may broke the timestamp sequence emitted by packet cache
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    // With more than 10 packets queued and the newest at least 3 whole seconds
                    // ahead, the current packet is discarded for the next one. Example: current
                    // tick 100,000,000 and newest 130,000,000 gives 30,000,000 / 10,000,000 = 3,
                    // which is more than 2, so it skips. A gap of 2.9 s truncates to 2 and keeps
                    // the packet. A packet stamped earlier than the previous one is kept and only
                    // logged.
                    if (qAudioSamples.Count() > 10)
                    {
                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        ulong ulTimeDiffer = (qAudioSamples.Last().uTimeStampTick - sd.uTimeStampTick) / TimeSpan.TicksPerSecond;

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        if (ulTimeDiffer > 2)
                        {
                            if (sd.uTimeStampTick < ulTimeStampPreAudio)
                                Utility.LogMessageJsonAsync("Wrong time stamp sequence");
                            else
                            {
                                qAudioSamples.TryDequeue(out sd);
                                iSkippedAudioPacketsCount++;
                            }
                        }
                    }

                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    ulTimeStampPreAudio = sd.uTimeStampTick;

                    int dataSizeTotal = sd.getDataSizeTotal();
                    if (dataSizeTotal > 0)
                    {
                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        unchecked //ignore overflow
                        {
                            // The first packet with data defines time zero for the audio stream.
                            if (iAudioSampleCount++ == 0)
                                _lStartTickAudio = (long)sd.uTimeStampTick;
                        }

                        // Example: start tick 50,000,000 and current 50,200,000 gives 200,000
                        // ticks, which becomes a 20 ms timestamp below.
                        long TimeDiffer = (long)sd.uTimeStampTick - _lStartTickAudio;
                        _currentTimeAudio = TimeDiffer;


                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        iAudioSampleTotalBytes += dataSizeTotal;

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        TimeSpan tsTimeStamp = TimeSpan.FromMilliseconds((_currentTimeAudio / (double)TimeSpan.TicksPerMillisecond));

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        mss = MediaStreamSample.CreateFromBuffer(sd.getData().AsBuffer(), tsTimeStamp);

                        iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                        dtLastAudioSampleReport = DateTime.Now;
                    }
                }
            }
            catch (System.IndexOutOfRangeException exidxoor)
            {
                PCLUtility.AddLogEx(exidxoor);
            }
            catch (System.OverflowException exo)
            {
                PCLUtility.AddLogEx(exo);
            }
            catch (System.InvalidOperationException ex)
            {
                Utility.LogMessageJsonExAsynch(
                    string.Format("Exception in ReportAudioSample iLastWorkingLine: {0}, qAudioSamples.Count(): {1}",
                    iLastWorkingLine, qAudioSamples.Count()), ex);
            }

            catch (System.Exception ex)
            {
                Utility.LogMessageJsonExAsynch(
                    string.Format("Exception in ReportAudioSample iLastWorkingLine: {0}",
                    iLastWorkingLine), ex);
            }

            unchecked //ignore overflow
            {
                _iAudioSampleRequestCount++;
            }
            return mss;
        }

        /// <summary>
        /// Starts the video stream at position zero and measures how long the player took to start
        /// it. It resets the per-session counters, including the audio skip count.
        /// </summary>
        private void mediaStreamSourceVideo_Starting(
            MediaStreamSource sender,
            MediaStreamSourceStartingEventArgs args)
        {
            args.Request.SetActualStartPosition(TimeSpan.Zero);

            sDebug += System.Environment.NewLine + _uri?.ToString() + " Streaming started";

            this.ulVideoRenderingStartTickMS = (ulong)Environment.TickCount;
            // Example: InitializeVideo at tick 1,000,000 and Starting at 1,000,350 gives a 350 ms
            // delay.
            this.lVideoRenderingDelay = (long)this.ulVideoRenderingStartTickMS - this._iVideoStartTickMS;
            
            _rtspDecoder.AddLog("MediaStreamSource is ready to start requesting MediaStreamSample objects. " + _uri?.ToString());
            iReportedVideoSampleCount = 0;
            dtRenderingStart = new DateTime(0);
            iRenderedVideoSampleCount = 0;
            this.iInitialBufferedSampleCount = 0;
            this.iSkippedAudioPacketsCount = 0;

        }

        /// <summary>
        /// Clears the HEVC failure flag, because a rendered frame shows the decoder works, and
        /// counts the frame. On the first render it sets the playback rate to 1.0 on the UI thread.
        /// </summary>
        private void MediaStreamSourceVideo_SampleRendered(MediaStreamSource sender,
                                               MediaStreamSourceSampleRenderedEventArgs args)
        {
            try
            {
                bHEVCFailure = false;

                iRenderedVideoSampleCount++;
                if (bRenderingVideoStarted == false)
                {
                    _rtspDecoder.AddLog("Video rendering started. Reported sample count: " + this.iReportedVideoSampleCount);
                    dtRenderingStart = System.DateTime.Now;
                    bRenderingVideoStarted = true;
                    var dlgt = new DispatchedHandler(
                        async () =>
                        {
                            try
                            {
                                // The rate is set through Utility.RepeatTryActionAsync with the
                                // arguments shown. The null checks skip the assignment when there
                                // is no playback session yet.
                                await Utility.RepeatTryActionAsync(async () =>
                                {
                                    if (_mediaPlayElement?.MediaPlayer?.PlaybackSession != null)
                                    {
                                        _mediaPlayElement.MediaPlayer.PlaybackSession.PlaybackRate = 1.0d;
                                        await Task.Delay(1);
                                    }
                                    return;
                                }, "_mediaPlayElement.MediaPlayer.PlaybackSession.PlaybackRate = 1.0d",
                                    new string[] { "0x80004004" },
                                    null,
                                    null,
                                    3,
                                    10,
                                    "MediaStreamSourceVideo_SampleRendered");
                            }
                            catch (Exception ex)
                            {
                                Utility.LogMessageJsonExAsynch("Exception from _meVideo.MediaPlayer.PlaybackSession.PlaybackRate = 1.0:", ex);
                            }
                        });

                    Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, dlgt);
                }
            }
            catch (IndexOutOfRangeException exi)
            {
                PCLUtility.AddLogEx(exi);

            }
            catch (System.Exception ex)
            {
                // The same busy-application message is matched in English, Italian and Spanish,
                // plus one error code text, so these cases go to the lighter PCLUtility log
                // instead of the JSON logger.
                if (ex.Message.Contains("The message filter indicated that the application is busy") == true ||
                   ex.Message.Contains("Il filtro messaggi ha indicato che l'applicazione è impegnata") == true ||
                   ex.Message.Contains("El filtro de mensaje indicó que la aplicación está ocupada") == true ||
                   ex.Message.Contains("0x8000000e") == true)
                    PCLUtility.AddLogEx(ex);
                else
                    Utility.LogMessageJsonExAsynch("Exception from MediaStreamSourceVideo_SampleRendered():", ex);
            }
        }

        /// <summary>
        /// Raised by MediaStreamSourceVideo_Closed when the source closes while the instance is not
        /// disposed.
        /// </summary>
        public event EventHandler OnAbnormalMediaStreamClose;

        /// <summary>
        /// Handles the video source closing. For an HEVC subtype on a live instance, the first
        /// occurrence shows a one-time message and stores a setting; later occurrences log and show
        /// a status line. The method then sets bHEVCFailure. Unless already disposed, it raises
        /// OnAbnormalMediaStreamClose and disposes.
        /// </summary>
        private void MediaStreamSourceVideo_Closed(MediaStreamSource sender, MediaStreamSourceClosedEventArgs args)
        {
            try
            {
                if (VideoEncoding?.Subtype == null || args?.Request == null)
                {
                    _rtspDecoder.AddLog("VideoEncoding?.Subtype or args?.Request is null.");
                    return;
                }
                if (VideoEncoding.Subtype.StartsWith("HEVC") && !bDisposed)
                {
                    // The stored setting makes the long message appear once; every later HEVC
                    // close shows only the shorter status text.
                    if (Utility.GetOrSetDefaultSettingValue<bool>("HAS_SHOWN_HEVC_WARNING_KEY", false) == true)
                    {
                        _rtspDecoder.AddLog("The MediaStreamSource is shutting down. Reason: "
                            + args?.Request?.Reason +
                            " bDisposed:" + bDisposed +
                            System.Environment.NewLine +
                            "HEVC Extensions may help." + System.Environment.NewLine + _uri?.ToString());
                        _rtspDecoder.ShowStatus(XResourceUtils.XRUtils.GetString("video_codec_keeps_shutting_down_this_h_265_video_stream_") +
                            "  " +
                            XResourceUtils.XRUtils.GetString("microsoft_hevc_extensions_may_help_") +
                            "  " +
                            XResourceUtils.XRUtils.GetString("please_feel_free_to_send_us_the_debugging_log_for_diagnosis_")
                            , true);
                    }
                    else
                    {
                        Utility.SetSettingValue<bool>("HAS_SHOWN_HEVC_WARNING_KEY", true);
                        Utility.ShowMessageAsync(
                        Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher,
                        "IP CENTCOM relies on hardware/OS codec to maximize performance and minimize resource usage. Some PCs, especially older ones, may not have the hardware capability or the latest "
                        + "video driver to decode H.265. Many users have addressed this issue by using Microsoft HEVC Video Extensions."
                        + " Please do not be disturbed by the low ratings of Microsoft HEVC Video Extensions that are largely due to complaints about Microsoft charging $0.99 for this extension.", 1000, true);
                    }

                    bHEVCFailure = true;
                }
                else
                {
                    _rtspDecoder.AddLog("The MediaStreamSource is shutting down. Reason: "
                            + args?.Request?.Reason + " bDisposed:" + bDisposed +
                            System.Environment.NewLine + _uri?.ToString());

                }
                if (!bDisposed)
                {
                    OnAbnormalMediaStreamClose(this, new EventArgs());
                    _rtspDecoder.AddLog(_uri?.ToString() + "  OnAbnormalMediaStreamClose is called. iHMediaStreamSourceID: " + iHMediaStreamSourceID);
                    // Disposing after raising the event stops pending sample waits. A later Closed
                    // on this instance then skips the event.
                    Dispose();
                }
            }
            catch (System.NullReferenceException)
            {
                _rtspDecoder.AddLog("Strange NullReferenceException from " + " OnAbnormalMediaStreamClose.");
                return;
            }
            catch (System.Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception from MediaStreamSourceVideo_Closed():", ex);
            }
        }

        private void mediaStreamSourceVideo_Paused(
         Windows.Media.Core.MediaStreamSource sender, object args)
        {
            sDebug += System.Environment.NewLine + "Video stream paused";
            _rtspDecoder.AddLog("Video stream paused");
        }

        /// <summary>
        /// Names the requested descriptor and serves only video. It waits for a queued packet,
        /// blocking the thread in 50 ms steps, then awaits ReportVideoSample. Like the audio
        /// handler, it assigns the result, possibly null, under the static mutex in finally.
        /// </summary>
        async private void mediaStreamSourceVideo_SampleRequested(
           MediaStreamSource sender,
           MediaStreamSourceSampleRequestedEventArgs args)
        {
            Windows.Media.Core.MediaStreamSourceSampleRequestDeferral msssrd = args.Request.GetDeferral();
            Windows.Media.Core.MediaStreamSample mss = null;

            try
            {
                string sStreamDescriptorName = string.Empty;
                if (args.Request.StreamDescriptor is Windows.Media.Core.VideoStreamDescriptor)
                {
                    args.Request.StreamDescriptor.Name = sStreamDescriptorName = "video";
                    if (string.IsNullOrEmpty(args.Request.StreamDescriptor.Name))
                    {
                    }
                }
                else
                {
                    args.Request.StreamDescriptor.Name = sStreamDescriptorName = "audio";
                    if (string.IsNullOrEmpty(args.Request.StreamDescriptor.Name))
                    {
                        Utility.LogMessageJsonAsync(
                    "Exception: args.Request.StreamDescriptor.Name is null after args.Request.StreamDescriptor.Name = \"audio\"");
                    }
                }

                if (sStreamDescriptorName == "video")
                {
                    uint uiProgress = 0;
                    args.Request.ReportSampleProgress(uiProgress);
                    if (qVideoSamples.Count < 1)
                    {
                        while (qVideoSamples.Count < 1 && bDisposed == false)
                        {
                            Task.Delay(50).Wait();

                            // Progress is reported every 10 polls, about 500 ms, as the count
                            // modulo 100; poll 110 reports 10.
                            if (++uiProgress % 10 == 0)
                                args.Request.ReportSampleProgress(uiProgress % 100);
                        }
                        if (qVideoSamples.Count > 0)
                            mss = await ReportVideoSample();
                        else
                            _rtspDecoder.AddLog("qVideoSamples.Count < 1");
                    }
                    else
                    {
                        mss = await ReportVideoSample();
                    }


                    if (mss == null && qVideoSamples.Count > 0 && bDisposed == false)
                    {
                        _rtspDecoder.AddLog("Debug: null args.Request.Sample");
                    }
                    // Signals full progress before the finally block hands over the sample.
                    args.Request.ReportSampleProgress(100);
                    return;
                }
                else
                {
                    Utility.LogMessageJsonAsync("Unhandled StreamDescriptor name:" + args.Request.StreamDescriptor.Name);
                }
                return;
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in mediaStreamSource_SampleRequested():", ex);
            }
            finally
            {
                try
                {
                    // Uses the same static mutex as the audio handler.
                    mut.WaitOne();
                    args.Request.Sample = mss;
                    iReportedVideoSampleCount++;
                }
                catch (System.Exception ex)
                {
                    Utility.LogMessageJsonExAsynch("Exception from set args.Request.Sample:", ex);
                }
                finally
                {
                    mut.ReleaseMutex();
                    msssrd.Complete();
                }
            }
        }


        /// <summary>
        /// Builds the next video sample. Its timestamp is the running tsPreVideo advanced by the
        /// gap between packet tick stamps, capped at 300 ms and halved under backlog, not the raw
        /// tick stamp. Gaps in the source therefore never make the player wait long.
        /// </summary>
        private async Task<MediaStreamSample> ReportVideoSample()
        {
            MediaStreamSample mss = null;
            int iLastWorkingLine = PCLUtility.GetCallerLineNumber();
            try
            {

                tsActual = TimeSpan.FromMilliseconds((Environment.TickCount - _iVideoStartTickMS));

                iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                SliceDataVideo sd = await RetrieveSliceDataVideoAsync();
                if (_rtspDecoder != null && sd != null)
                {
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    // Example: previous 1,000,000,000 and current 1,000,400,000 ticks gives 40 ms,
                    // while a 5 s gap is capped to 300. The first packet, with a previous stamp of
                    // 0, also gets 300. A stamp lower than the previous one wraps the unsigned
                    // difference to a large value, which the cap also turns into 300.
                    ulong ulInterval = Math.Min(300, (sd.uTimeStampTick - ulTimeStampPreVideo) / TimeSpan.TicksPerMillisecond);

                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    using (await alqVideoSamples.LockAsync())
                    {
                        // When more than one packet is queued and the newest is over 1.5 s ahead,
                        // the interval is halved, say 40 to 20 ms. Closer timestamps let the
                        // player catch up. The lock keeps the queue stable while ElementAt walks
                        // it.
                        if (qVideoSamples.Count > 1 && (((SliceDataVideo)qVideoSamples.ElementAt(qVideoSamples.Count - 1)).uTimeStampTick - sd.uTimeStampTick) / TimeSpan.TicksPerMillisecond > 1500)
                            ulInterval /= 2;
                    }
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    ulTimeStampPreVideo = sd.uTimeStampTick;
                    unchecked //Overflow discarded
                    {
                        if (iVideoSampleCount++ == 0)
                        {
                            _lStartTickVideo = (long)sd.uTimeStampTick;

                            dtStart = DateTime.Now;
                        }
                    }
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    // Only feeds iCurrentVideoPresentationTimeMS and debug output; the sample
                    // timestamp comes from tsPreVideo.
                    this._currentTimeVideo = Math.Max(0, (long)sd.uTimeStampTick - this._lStartTickVideo - this.lVideoRenderingDelay);
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    if (this._currentTimeVideo < 0)
                    {
                        this._currentTimeVideo = 0;
                        this.sDebug = "_currentTimeVideo: " + this._currentTimeVideo + " sd.uTimeStampTick:" + sd.uTimeStampTick + " _lStartTickVideo" + _lStartTickVideo;
                    }
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    qlsVideoIntervalMS.Enqueue((int)(DateTime.Now - this.dtLastVideoSampleReport).TotalMilliseconds);

                    this.dtLastVideoSampleReport = DateTime.Now;

                    tsPreVideo = tsPreVideo + TimeSpan.FromMilliseconds(ulInterval);
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    mss = MediaStreamSample.CreateFromBuffer(sd.getData().AsBuffer(), this.tsPreVideo);
                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    if (mss == null)
                        Utility.LogMessageJsonAsync("returned MediaStreamSample is null");

                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                    if (bIDRSampleReported == false && sd.bIDR)
                    {
                        bIDRSampleReported = true;
                        // iVideoSampleCount was already incremented for this packet, so minus one
                        // gives the packets before it; an IDR arriving fourth gives 3.
                        iNonIDRCountBeforeFirstIDR = iVideoSampleCount - 1;
                    }

                    iLastWorkingLine = PCLUtility.GetCallerLineNumber();
                }
            }
            catch (System.OutOfMemoryException exmem)
            {
                PCLUtility.AddLogEx(exmem);
            }
            catch (IndexOutOfRangeException exi)
            {
                PCLUtility.AddLogEx(exi);
            }
            catch (System.OverflowException exo)
            {
                Utility.LogMessageJsonExAsynch(
                    "Exception in ReportVideoSample. " +
                    string.Format("(ulong)Environment.TickCount({0}) - ulVideoStartTickMS({1}): {2}  ",
                    Environment.TickCount, _iVideoStartTickMS, Environment.TickCount - _iVideoStartTickMS) +
                    string.Format("_currentTimeVideo / 10000: {0}", _currentTimeVideo / TimeSpan.TicksPerMillisecond), exo);
                // Restarts the elapsed-time base after an overflow in the tick arithmetic.
                this._iVideoStartTickMS = Environment.TickCount;
            }
            catch (System.Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in ReportVideoSample. " + "_rtspDecoder: " + this._rtspDecoder + System.Environment.NewLine + "iLastWorkingLine: " + iLastWorkingLine, ex);
                mss = null;
            }

            unchecked //ignore overflow
            {
                _iVideoSampleRequestCount++;
            }
            return mss;
        }


        /// <summary>
        /// Dequeues the next video packet under the async lock, polling every 100 ms on the calling
        /// thread. It returns null only when disposal ends the wait with an empty queue.
        /// </summary>
        async Task<SliceDataVideo> RetrieveSliceDataVideoAsync()
        {
            SliceDataVideo sdv = null;
            using (await alqVideoSamples.LockAsync())
            {
                while (bDisposed == false)
                {
                    if (qVideoSamples.Any() == true)
                    {
                        sdv = (SliceDataVideo)qVideoSamples.Dequeue();
                        break;
                    }
                    else
                    {
                        Task.Delay(100).Wait();
                    }
                }
            }
            if (sdv != null)
            {
                // HEVC prefix SEI (39) and suffix SEI (40) NAL units are skipped
                if (sdv.byteNALType == 39
                    || sdv.byteNALType == 40)
                {
                    // The wait and the recursive call run after the using block has released the
                    // lock, so the nested call can take it again. Each consecutive skipped unit
                    // adds one recursion level.
                    while (qVideoSamples.Count < 1 && bDisposed == false)
                        await Task.Delay(100);
                    sdv = await RetrieveSliceDataVideoAsync();
                }
            }
            return sdv;
        }
    }
}
