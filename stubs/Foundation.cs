// Stand-in for Windows.Foundation, Windows.System.Threading and the Uno helpers (Uno.Threading.AsyncLock,
// Uno.Extensions.Specialized): awaitable async actions over Tasks, a thread pool, an async lock.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncAction
    {
        Task Task { get; }
        TaskAwaiter GetAwaiter();
    }

    public interface IAsyncOperation<T>
    {
        Task<T> Task { get; }
        TaskAwaiter<T> GetAwaiter();
    }

    public sealed class AsyncAction : IAsyncAction
    {
        public AsyncAction(Task task) { Task = task; }
        public Task Task { get; }
        public TaskAwaiter GetAwaiter() => Task.GetAwaiter();
    }

    public sealed class AsyncOperation<T> : IAsyncOperation<T>
    {
        public AsyncOperation(Task<T> task) { Task = task; }
        public Task<T> Task { get; }
        public TaskAwaiter<T> GetAwaiter() => Task.GetAwaiter();
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// The WinRT AsTask cancels the async action when the token fires. This stub only stops
        /// waiting, and the work keeps running.
        /// </summary>
        public static Task AsTask(this global::Windows.Foundation.IAsyncAction action, CancellationToken cancellationToken)
        {
            return action.Task.WaitAsync(cancellationToken);
        }
    }
}

namespace Windows.System.Threading
{
    public delegate void WorkItemHandler(Windows.Foundation.IAsyncAction operation);

    public enum WorkItemPriority { Low = -1, Normal = 0, High = 1 }

    public static class ThreadPool
    {
        /// <summary>
        /// The priority argument is ignored here. Windows schedules the work item at the given
        /// priority.
        /// </summary>
        public static Windows.Foundation.IAsyncAction RunAsync(WorkItemHandler handler, WorkItemPriority priority)
        {
            var tcs = new TaskCompletionSource();
            var action = new Windows.Foundation.AsyncAction(tcs.Task);
            Task.Run(() => { handler(action); tcs.SetResult(); });
            return action;
        }
    }
}

namespace Uno.Threading
{
    public sealed class AsyncLock
    {
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> LockAsync()
        {
            await semaphore.WaitAsync();
            return new Releaser(semaphore);
        }

        sealed class Releaser : IDisposable
        {
            SemaphoreSlim semaphore;
            public Releaser(SemaphoreSlim s) { semaphore = s; }
            public void Dispose() { Interlocked.Exchange(ref semaphore, null)?.Release(); }
        }
    }
}

namespace Uno.Extensions.Specialized
{
    public static class EnumerableExtensions
    {
        public static bool Any(this IEnumerable items)
        {
            return items.GetEnumerator().MoveNext();
        }

        public static object ElementAt(this IEnumerable items, int index)
        {
            foreach (object item in items)
            {
                if (index-- == 0) return item;
            }
            throw new ArgumentOutOfRangeException(nameof(index));
        }
    }
}

// Namespaces that the project's files import and do not use: a type makes each one exist.
namespace Uno.Extensions { internal static class NamespaceMarker { } }
namespace Uno.Foundation.Logging { internal static class NamespaceMarker { } }
namespace Windows.Storage.Pickers { internal static class NamespaceMarker { } }
namespace Windows.Media { internal static class NamespaceMarker { } }
