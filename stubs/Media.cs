// Stand-in for the UWP media pipeline (Windows.Media.Core, Windows.Media.MediaProperties, Windows.Media.Playback).
// It decodes nothing: MediaPlayer.Play() pulls the samples of a MediaStreamSource one after another on a
// thread-pool thread, as the pipeline does, and raises SampleRendered for each one it got.
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;

namespace Windows.Media.MediaProperties
{
    public sealed class VideoEncodingProperties
    {
        public string Subtype { get; set; }
        public uint Width { get; set; }
        public uint Height { get; set; }
        public int ProfileId { get; set; }
        public static VideoEncodingProperties CreateH264() => new VideoEncodingProperties { Subtype = "H264" };
        public static VideoEncodingProperties CreateHevc() => new VideoEncodingProperties { Subtype = "HEVC" };
    }

    public sealed class AudioEncodingProperties
    {
        public string Subtype { get; set; }
        public uint SampleRate { get; set; }
        public uint ChannelCount { get; set; }
        public uint BitsPerSample { get; set; }
        /// <summary>
        /// The bitrate argument is ignored. The platform's CreateAac stores it in the encoding
        /// properties.
        /// </summary>
        public static AudioEncodingProperties CreateAac(uint sampleRate, uint channelCount, uint bitrate) =>
            new AudioEncodingProperties { Subtype = "AAC", SampleRate = sampleRate, ChannelCount = channelCount };
        public static AudioEncodingProperties CreatePcm(uint sampleRate, uint channelCount, uint bitsPerSample) =>
            new AudioEncodingProperties { Subtype = "PCM", SampleRate = sampleRate, ChannelCount = channelCount, BitsPerSample = bitsPerSample };
    }
}

namespace Windows.Media.Core
{
    public interface IMediaStreamDescriptor
    {
        string Name { get; set; }
    }

    public sealed class VideoStreamDescriptor : IMediaStreamDescriptor
    {
        public VideoStreamDescriptor(VideoEncodingProperties encodingProperties) { EncodingProperties = encodingProperties; }
        public VideoEncodingProperties EncodingProperties { get; }
        public string Name { get; set; }
    }

    public sealed class AudioStreamDescriptor : IMediaStreamDescriptor
    {
        public AudioStreamDescriptor(AudioEncodingProperties encodingProperties) { EncodingProperties = encodingProperties; }
        public AudioEncodingProperties EncodingProperties { get; }
        public string Name { get; set; }
    }

    public sealed class MediaStreamSample
    {
        public IBuffer Buffer { get; private set; }
        public TimeSpan Timestamp { get; private set; }
        public static MediaStreamSample CreateFromBuffer(IBuffer buffer, TimeSpan timestamp) =>
            new MediaStreamSample { Buffer = buffer, Timestamp = timestamp };
    }

    public sealed class MediaStreamSourceSampleRequestDeferral
    {
        internal readonly TaskCompletionSource tcsCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        public void Complete() { tcsCompleted.TrySetResult(); }
    }

    public sealed class MediaStreamSourceSampleRequest
    {
        internal MediaStreamSourceSampleRequestDeferral deferral;
        public IMediaStreamDescriptor StreamDescriptor { get; internal set; }
        public MediaStreamSample Sample { get; set; }
        public MediaStreamSourceSampleRequestDeferral GetDeferral() => deferral = new MediaStreamSourceSampleRequestDeferral();
        /// <summary>
        /// Does nothing in this stub. The platform uses it to report buffering progress.
        /// </summary>
        public void ReportSampleProgress(uint progress) { }
    }

    public sealed class MediaStreamSourceSampleRequestedEventArgs
    {
        public MediaStreamSourceSampleRequest Request { get; } = new MediaStreamSourceSampleRequest();
    }

    public sealed class MediaStreamSourceSampleRenderedEventArgs { }

    public sealed class MediaStreamSourceStartingRequest
    {
        /// <summary>
        /// Ignored here. On the platform it sets where playback starts.
        /// </summary>
        public void SetActualStartPosition(TimeSpan position) { }
    }

    public sealed class MediaStreamSourceStartingEventArgs
    {
        public MediaStreamSourceStartingRequest Request { get; } = new MediaStreamSourceStartingRequest();
    }

    public enum MediaStreamSourceClosedReason { Done, UnknownError, AppReportedError }

    public sealed class MediaStreamSourceClosedRequest
    {
        public MediaStreamSourceClosedReason Reason { get; internal set; }
    }

    public sealed class MediaStreamSourceClosedEventArgs
    {
        public MediaStreamSourceClosedRequest Request { get; } = new MediaStreamSourceClosedRequest();
    }

    public sealed class MediaStreamSource
    {
        readonly IMediaStreamDescriptor descriptor;
        int iClosed;

        public MediaStreamSource(IMediaStreamDescriptor descriptor) { this.descriptor = descriptor; }

        /// <summary>
        /// Stored but never read by this stub. The platform pipeline buffers according to
        /// BufferTime.
        /// </summary>
        public TimeSpan BufferTime { get; set; }
        public TimeSpan Duration { get; set; }

        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceStartingEventArgs> Starting;
        public event TypedEventHandler<MediaStreamSource, object> Paused;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceClosedEventArgs> Closed;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRequestedEventArgs> SampleRequested;
        public event TypedEventHandler<MediaStreamSource, MediaStreamSourceSampleRenderedEventArgs> SampleRendered;

        /// <summary>The pipeline's pull loop: one request after another until a null sample, a pause or a close.</summary>
        internal async Task RunAsync(Func<bool> fPlaying, bool bStarting)
        {
            if (bStarting)
            {
                Starting?.Invoke(this, new MediaStreamSourceStartingEventArgs());
            }
            while (fPlaying() && iClosed == 0)
            {
                var args = new MediaStreamSourceSampleRequestedEventArgs();
                args.Request.StreamDescriptor = descriptor;
                SampleRequested?.Invoke(this, args);
                if (args.Request.deferral != null)
                {
                    await args.Request.deferral.tcsCompleted.Task;
                }
                if (args.Request.Sample == null)
                {
                    Close();
                    return;
                }
                SampleRendered?.Invoke(this, new MediaStreamSourceSampleRenderedEventArgs());
            }
            if (iClosed == 0)
            {
                Paused?.Invoke(this, null);
            }
        }

        internal void Close()
        {
            if (Interlocked.Exchange(ref iClosed, 1) == 0)
            {
                var args = new MediaStreamSourceClosedEventArgs();
                // The reason is always Done in this stub. The platform reports errors through
                // other reasons, such as UnknownError.
                args.Request.Reason = MediaStreamSourceClosedReason.Done;
                Closed?.Invoke(this, args);
            }
        }
    }

    public sealed class MediaSource : Windows.Media.Playback.IMediaPlaybackSource
    {
        internal MediaStreamSource mediaStreamSource;
        public static MediaSource CreateFromMediaStreamSource(MediaStreamSource mediaSource) =>
            new MediaSource { mediaStreamSource = mediaSource };
    }
}

namespace Windows.Media.Playback
{
    public interface IMediaPlaybackSource { }

    public enum MediaPlaybackState { None, Opening, Buffering, Playing, Paused }

    public enum MediaPlayerAudioCategory { Other, GameChat }

    public sealed class MediaPlaybackSession
    {
        public double PlaybackRate { get; set; } = 1.0;
        public MediaPlaybackState PlaybackState { get; internal set; }
        public bool CanPause => PlaybackState == MediaPlaybackState.Playing;
    }

    public sealed class MediaPlayer
    {
        IMediaPlaybackSource source;
        bool bStarted;

        public MediaPlaybackSession PlaybackSession { get; } = new MediaPlaybackSession();
        public bool RealTimePlayback { get; set; }
        public MediaPlayerAudioCategory AudioCategory { get; set; }

        public IMediaPlaybackSource Source
        {
            get => source;
            set
            {
                var old = source as MediaSource;
                source = value;
                bStarted = false;
                PlaybackSession.PlaybackState = value == null ? MediaPlaybackState.None : MediaPlaybackState.Opening;
                if (old != null && old != value)
                {
                    Task.Run(() => old.mediaStreamSource.Close());
                }
            }
        }

        public void Play()
        {
            if (source is MediaSource mediaSource && PlaybackSession.PlaybackState != MediaPlaybackState.Playing)
            {
                PlaybackSession.PlaybackState = MediaPlaybackState.Playing;
                bool bStarting = !bStarted;
                bStarted = true;
                Task.Run(() => mediaSource.mediaStreamSource.RunAsync(
                    () => source == mediaSource && PlaybackSession.PlaybackState == MediaPlaybackState.Playing, bStarting));
            }
        }

        public void Pause()
        {
            if (PlaybackSession.PlaybackState == MediaPlaybackState.Playing)
            {
                PlaybackSession.PlaybackState = MediaPlaybackState.Paused;
            }
        }

        /// <summary>
        /// An empty body. The platform advances playback by one frame.
        /// </summary>
        public void StepForwardOneFrame() { }
    }
}
