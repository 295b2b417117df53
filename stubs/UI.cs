// Stand-in for the XAML host (Windows.UI.Core, Windows.UI.Xaml, Windows.ApplicationModel.Core, Windows.UI.Popups):
// one UI thread of its own that runs dispatched handlers in order, a DispatcherTimer, elements with a Parent,
// Image and BitmapImage (decoded by StbImageSharp). It renders nothing.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Core;

namespace Windows.UI.Core
{
    public delegate void DispatchedHandler();

    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }

    public sealed class CoreDispatcher : SynchronizationContext
    {
        readonly BlockingCollection<Action> queueWork = new BlockingCollection<Action>();

        public CoreDispatcher()
        {
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var work in queueWork.GetConsumingEnumerable())
                {
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("Unhandled exception on the UI thread: " + ex);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Name = "UI thread";
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) { queueWork.Add(() => d(state)); }

        /// <summary>
        /// The priority is ignored and handlers run strictly in the order queued, whereas the
        /// Windows dispatcher runs higher-priority work first.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            queueWork.Add(() =>
            {
                try
                {
                    agileCallback();
                }
                finally
                {
                    tcs.SetResult();
                }
            });
            return new AsyncAction(tcs.Task);
        }
    }

    public sealed class CoreWindow
    {
        internal static readonly CoreWindow Main = new CoreWindow();
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
        /// <summary>
        /// Every thread gets the same window, while the Windows method returns null on a thread
        /// that has no window of its own.
        /// </summary>
        public static CoreWindow GetForCurrentThread() => Main;
    }
}

namespace Windows.ApplicationModel.Core
{
    public sealed class CoreApplicationView
    {
        public CoreWindow CoreWindow => CoreWindow.GetForCurrentThread();
    }

    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }
}

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible, Collapsed }

    public class DependencyObject
    {
        public CoreDispatcher Dispatcher => CoreWindow.GetForCurrentThread().Dispatcher;
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public DependencyObject Parent { get; set; }
    }

    public sealed class DispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler<object> Tick;

        public void Start()
        {
            timer?.Dispose();
            timer = new Timer(state => _ = CoreWindow.GetForCurrentThread().Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Tick?.Invoke(this, null)), null, Interval, Interval);
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace Windows.UI.Xaml.Media
{
    public class ImageSource : DependencyObject { }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public sealed class BitmapImage : Windows.UI.Xaml.Media.ImageSource
    {
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        public IAsyncAction SetSourceAsync(IRandomAccessStream streamSource)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromStream(streamSource.Stream, StbImageSharp.ColorComponents.RedGreenBlue);
                PixelWidth = image.Width;
                PixelHeight = image.Height;
            }
            catch (Exception ex)
            {
                throw new Exception("The component cannot be found. (Exception from HRESULT: 0x88982F50) " + ex.Message, ex);
            }
            return new AsyncAction(Task.CompletedTask);
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public sealed class Image : UIElement
    {
        public Windows.UI.Xaml.Media.ImageSource Source { get; set; }
    }

    public sealed class MediaPlayerElement : UIElement
    {
        public Windows.Media.Playback.MediaPlayer MediaPlayer { get; set; } = new Windows.Media.Playback.MediaPlayer();

        public Windows.Media.Playback.IMediaPlaybackSource Source
        {
            get => MediaPlayer.Source;
            set => MediaPlayer.Source = value;
        }
    }
}

namespace Windows.UI.Popups
{
    public sealed class MessageDialog
    {
        readonly string sContent;
        public MessageDialog(string content) { sContent = content; }

        /// <summary>
        /// Prints the text and completes at once, whereas the Windows dialog is shown on screen and
        /// completes only when the user closes it.
        /// </summary>
        public IAsyncAction ShowAsync()
        {
            Console.WriteLine("[Message dialog] " + sContent);
            return new AsyncAction(Task.CompletedTask);
        }
    }
}
