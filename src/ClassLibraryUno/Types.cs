/*
 * Shared types for the streaming code. Enums name the transports, video encodings, authentication
 * methods and packet kinds. Containers hold audio frames and video NAL units with 100 ns
 * timestamps. A size-capped concurrent queue and a locked ring buffer carry data between threads,
 * the buffer passing bytes from the socket reader to processing. A Digest challenge is parsed into
 * its fields, and PCM audio is described by a WAVEFORMATEX-like class. Logging goes through one
 * static DebugLogger reached via PCLUtility, which keeps the latest 5000 timestamped lines.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace ClassLibraryUno
{
    public enum TransportProtocol { eHTTP, eTCP, eUDP }

    public enum VideoEncoding { eH264, eH265, eMJPEG, eVideoUnknown }

    public enum AuthenticationMethod { eAuthenticationNone, eAuthenticationBasic, eAuthenticationDigest }

    public enum PackeType { RTPVideo, RTCPVideo, RTPAudio, RTCPAudio }

    /// <summary>
    /// Wraps a bool in a reference type, so code holding the same instance sees one shared flag.
    /// </summary>
    public class BoolClass
    {
        public bool bValue;
    }

    /// <summary>One audio frame, or (as SliceDataVideo) one NAL unit with its Annex-B start code.</summary>
    public class SliceData
    {
        readonly byte[] abData;
        public ulong uTimeStampTick;   // 100 ns ticks

        public SliceData(byte[] abData)
        {
            this.abData = abData;
        }

        public byte[] getData()
        {
            return abData;
        }

        public int getDataSizeTotal()
        {
            // Null data counts as size 0.
            return abData?.Length ?? 0;
        }
    }

    public class SliceDataVideo : SliceData
    {
        /// <summary>
        /// The NAL type and IDR flag are set by whoever creates the slice. Nothing here derives
        /// them from the data.
        /// </summary>
        public byte byteNALType;
        public bool bIDR;

        public SliceDataVideo(byte[] abData) : base(abData)
        {
        }
    }

    /// <summary>A queue that drops its oldest items past its limit.</summary>
    public class QueueLimitSize<T> : IEnumerable<T>
    {
        readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        readonly int iLimit;

        public QueueLimitSize(int iLimit)
        {
            this.iLimit = iLimit;
        }

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
            // Drops the oldest items until the count is back at the limit. Example: limit 2 after
            // a, b, c keeps b, c. Concurrent enqueues can leave the count briefly above the limit.
            while (queue.Count > iLimit && queue.TryDequeue(out _))
            {
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // A ConcurrentQueue enumerator is a snapshot, so items added or dropped during
            // enumeration do not affect it.
            return queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The socket reader writes into it, ProcessData reads from it.</summary>
    public class CircularByteBuffer
    {
        readonly byte[] abBuffer;
        int iRead;
        int iCount;

        public CircularByteBuffer(int iSize)
        {
            abBuffer = new byte[iSize];
        }

        public bool bNewDataAvailable
        {
            // Every member locks on the same array, so the writer and the reader never interleave.
            get { lock (abBuffer) { return iCount > 0; } }
        }

        /// <summary>Writes what fits and returns the number of bytes written.</summary>
        public int Write(byte[] abData, int iOffset, int iLength)
        {
            lock (abBuffer)
            {
                // Writes only as much as fits, and the rest is dropped. Example: size 8 with 6
                // bytes queued accepts 2 of 5, and the caller sees 2.
                int iWrite = Math.Min(iLength, abBuffer.Length - iCount);
                for (int i = 0; i < iWrite; i++)
                {
                    // The write position is the read index plus the queued count, wrapped by the
                    // buffer size.
                    abBuffer[(iRead + iCount + i) % abBuffer.Length] = abData[iOffset + i];
                }
                iCount += iWrite;
                return iWrite;
            }
        }

        public byte[] ReadAll()
        {
            lock (abBuffer)
            {
                byte[] ab = new byte[iCount];
                for (int i = 0; i < iCount; i++)
                {
                    // Example: size 8, iRead 6, count 4 reads indices 6, 7, 0, 1.
                    ab[i] = abBuffer[(iRead + i) % abBuffer.Length];
                }
                // Reading always takes everything, so the buffer is empty afterwards.
                iRead = (iRead + iCount) % abBuffer.Length;
                iCount = 0;
                return ab;
            }
        }
    }

    /// <summary>The parameters of a WWW-Authenticate: Digest challenge.</summary>
    public class DigestAuthenticationHeader
    {
        public string realm;
        public string nonce;
        public string qop;
        public string opaque;
        public string algorithm;

        public DigestAuthenticationHeader(string sWWWAuthenticate)
        {
            // Each key=value pair may be quoted or bare. Example: Digest realm="cam", nonce=abc
            // gives realm "cam" and nonce "abc". Keys match case-insensitively and unknown keys
            // are ignored. Missing parameters stay null, and a repeated key keeps its last value.
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(sWWWAuthenticate, "(\\w+)\\s*=\\s*(?:\"([^\"]*)\"|([^,\\s]+))"))
            {
                string sValue = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "realm": realm = sValue; break;
                    case "nonce": nonce = sValue; break;
                    case "qop": qop = sValue; break;
                    case "opaque": opaque = sValue; break;
                    case "algorithm": algorithm = sValue; break;
                }
            }
        }
    }

    /// <summary>WAVEFORMATEX-like description of PCM audio.</summary>
    public class Wfx
    {
        public int SamplesPerSec;
        public int Channels;
        public int BitsPerSample;
        public int AvgBytesPerSec;
    }

    public class HEAACwf
    {
        public class WfInfo
        {
            /// <summary>
            /// Created together with its parent, so callers can set format fields without a null
            /// check.
            /// </summary>
            public Wfx wfx = new Wfx();
        }

        public WfInfo wfInfo = new WfInfo();
    }

    /// <summary>Timestamped log lines that a caller can read.</summary>
    public class DebugLogger
    {
        readonly QueueLimitSize<string> qlsLines = new QueueLimitSize<string>(5000);

        public void AddLog(string sMessage)
        {
            // The timestamp is local time of day to the millisecond, with no date.
            qlsLines.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff") + " " + sMessage);
        }

        public void AddLogEx(Exception ex, [CallerMemberName] string sCaller = "")
        {
            // A null exception still logs a line, with empty type and message.
            AddLog("Exception in " + sCaller + ": " + ex?.GetType().Name + ": " + ex?.Message);
        }

        public string GetLog()
        {
            // Lines come out oldest first, one per line.
            return string.Join(Environment.NewLine, qlsLines);
        }
    }

    public static class PCLUtility
    {
        /// <summary>
        /// One logger is shared by every caller of PCLUtility in the process.
        /// </summary>
        public static readonly DebugLogger debugLogger = new DebugLogger();

        public static void AddLog(string sMessage)
        {
            debugLogger.AddLog(sMessage);
        }

        public static void AddLogEx(Exception ex, [CallerMemberName] string sCaller = "")
        {
            debugLogger.AddLogEx(ex, sCaller);
        }

        public static int GetCallerLineNumber([CallerLineNumber] int iLineNumber = 0)
        {
            return iLineNumber;
        }

        public static string GetCallingMethodName()
        {
            // Frame 0 is this method, frame 1 its caller, frame 2 the method that called the caller.
            return new System.Diagnostics.StackTrace().GetFrame(2)?.GetMethod()?.Name;
        }
    }
}
