// Stand-in for Windows.Storage: streams and buffers over System.IO, DataReader/DataWriter, and the app's local settings.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        byte[] Data { get; }
        uint Length { get; }
    }

    public sealed class Buffer : IBuffer
    {
        public Buffer(byte[] data) { Data = data; }
        public byte[] Data { get; }
        public uint Length => (uint)Data.Length;
    }

    public interface IInputStream : IDisposable
    {
        Stream Stream { get; }
    }

    public interface IOutputStream : IDisposable
    {
        IAsyncOperation<uint> WriteAsync(IBuffer buffer);
        IAsyncOperation<bool> FlushAsync();
    }

    public interface IRandomAccessStream : IInputStream, IOutputStream { }

    /// <summary>Input, output or random-access stream over a System.IO stream.</summary>
    public class StreamWrapper : IRandomAccessStream
    {
        public StreamWrapper(Stream stream) { Stream = stream; }
        public Stream Stream { get; }

        public IAsyncOperation<uint> WriteAsync(IBuffer buffer)
        {
            return new AsyncOperation<uint>(WriteAsync(buffer.Data));
        }

        protected virtual async Task<uint> WriteAsync(byte[] data)
        {
            await Stream.WriteAsync(data, 0, data.Length);
            return (uint)data.Length;
        }

        public IAsyncOperation<bool> FlushAsync()
        {
            return new AsyncOperation<bool>(Stream.FlushAsync().ContinueWith(t => { t.Wait(); return true; }));
        }

        public virtual void Dispose() { Stream.Dispose(); }
    }

    public sealed class DataWriter : IDisposable
    {
        IOutputStream outputStream;
        readonly MemoryStream msPending = new MemoryStream();

        public DataWriter(IOutputStream stream) { outputStream = stream; }

        public uint MeasureString(string value) => (uint)Encoding.UTF8.GetByteCount(value);

        public uint WriteString(string value)
        {
            byte[] ab = Encoding.UTF8.GetBytes(value);
            msPending.Write(ab, 0, ab.Length);
            return (uint)ab.Length;
        }

        public IAsyncOperation<uint> StoreAsync()
        {
            byte[] ab = msPending.ToArray();
            msPending.SetLength(0);
            return outputStream.WriteAsync(new Buffer(ab));
        }

        public IAsyncOperation<bool> FlushAsync() => outputStream.FlushAsync();

        public IOutputStream DetachStream()
        {
            var stream = outputStream;
            outputStream = null;
            return stream;
        }

        public void Dispose() { outputStream?.Dispose(); }
    }

    public sealed class DataReader : IDisposable
    {
        readonly byte[] abData;
        int iPosition;

        public DataReader(byte[] data) { abData = data; }

        public uint UnconsumedBufferLength => (uint)(abData.Length - iPosition);

        public IBuffer ReadBuffer(uint length)
        {
            byte[] ab = new byte[length];
            Array.Copy(abData, iPosition, ab, 0, length);
            iPosition += (int)length;
            return new Buffer(ab);
        }

        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.Buffer(source);
        /// <summary>
        /// Hands back the buffer's own array, so writes to the result change the buffer; the
        /// library's ToArray returns a new copy.
        /// </summary>
        public static byte[] ToArray(this IBuffer source) => source.Data;
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStreamForRead(this IInputStream stream) => stream.Stream;
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new StreamWrapper(stream);
    }
}

namespace Windows.Storage
{
    public sealed class ApplicationDataContainer
    {
        /// <summary>
        /// Settings live only in memory and are lost when the process ends, unlike Windows local
        /// settings, which persist between runs of the app.
        /// </summary>
        public IDictionary<string, object> Values { get; } = new ConcurrentDictionary<string, object>();
    }

    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }
}
