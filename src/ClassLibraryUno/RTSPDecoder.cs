/*
 * Runs the protocol side of an RTSP camera client, while an abstract platform subclass supplies
 * sockets, sending, authentication hashing and rendering. ReadDataAsync copies socket bytes into a
 * circular buffer. ProcessData drains that buffer and splits the bytes into RTSP/HTTP responses
 * and interleaved RTP/RTCP packets. Responses move a session forward from DESCRIBE (parsed with
 * ParseSDP) through SETUP, an optional audio SETUP, and PLAY, routed by the method recorded for
 * each CSeq. RTP packets update per-source statistics, then become H.264/H.265 NAL units on a
 * video queue, JPEG frames for rendering, or audio samples on a queue. InitializeParamsAsync must
 * run before a reconnect so no session, authentication or depacketizer state carries over.
 */
using ClassLibraryUno.NVT;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Uno.Threading;
using Windows.UI.Core;

namespace ClassLibraryUno
{
    /// <summary>
    /// The platform-independent part of the RTSP client: the RTSP session, the SDP, the interleaved and UDP RTP/RTCP packets,
    /// and the depacketization of H.264, H.265, RTP/JPEG, AAC and G.711. The platform part (RTSPDecoderWin) opens the sockets and plays the media.
    /// </summary>
    public abstract class RTSPDecoder : IDisposable
    {
        /// <summary>
        /// Prefixed to every NAL unit and parameter set placed on the video queue; GetSPS removes
        /// it again.
        /// </summary>
        static readonly byte[] abStartCode = { 0, 0, 0, 1 };

        public Uri StreamingUri;
        public TransportProtocol transportProtocol = TransportProtocol.eTCP;
        public string sUserName;
        public string sPassword;
        public bool bMuted;
        /// <summary>
        /// Shared flags: Close and a failed authentication set bStop, and the read loop ends on it.
        /// </summary>
        public BoolClass bPause;
        public BoolClass bStop = new BoolClass();
        public readonly DebugLogger debugLogger = new DebugLogger();

        /// <summary>The latest status shown by ShowStatus().</summary>
        public string sStatus = string.Empty;
        protected bool bShowStatus;

        protected CoreDispatcher _coreDispatcher;

        protected string sVideoStreamPath;
        protected string sHost;
        protected int iPort;
        protected string sBasePath;
        protected string sIPAddress;
        protected string sPlayPath;
        protected string sSession;
        protected string sVideoControl;
        protected string sAudioControl;
        protected string sVideoFailureInformation;
        protected string SRTSPCommandLast;
        protected bool? bVideoPlayStarted;
        protected bool bGetChannelEstablished;
        protected int iCurrentSocketID;
        /// <summary>
        /// UInt64.MaxValue marks the base tick as not yet chosen; the first RTP packet sets it and
        /// it is passed to the statistics as the base for new sources.
        /// </summary>
        protected ulong TimeStamp = UInt64.MaxValue;
        protected bool RemoveAlphabetsInURL;

        /// <summary>
        /// CSeq counter, post-incremented for each command built here, including authentication
        /// retries.
        /// </summary>
        protected int icSeq;
        /// <summary>
        /// Digest nonce count, post-incremented for each digest Authorization line and reset to 1
        /// for a new session.
        /// </summary>
        protected uint nc = 1;
        protected string sguidRTSPxsessioncookie = Guid.NewGuid().ToString("N");
        /// <summary>
        /// CSeq to method name; ProcessResponseAsync looks up a response's method here to decide
        /// the next step.
        /// </summary>
        protected readonly Dictionary<int, string> DictRTSPCommands = new Dictionary<int, string>();
        protected AuthenticationMethod HTTPAuthenticationMethod = AuthenticationMethod.eAuthenticationNone;
        protected DigestAuthenticationHeader digestAuthenticationHeaderHTTP;
        protected AuthenticationMethod RTSPAuthenticationMethod = AuthenticationMethod.eAuthenticationNone;
        protected DigestAuthenticationHeader digestAuthenticationHeaderRTSP;
        /// <summary>
        /// One authentication retry is allowed per channel; ChooseAuthentication stops the session
        /// on the second 401.
        /// </summary>
        int iHTTPAuthenticationTries;
        int iRTSPAuthenticationTries;

        /// <summary>
        /// Synchronized queue of video NAL units with start codes, filled from the first IDR on,
        /// parameter sets first.
        /// </summary>
        protected internal System.Collections.Queue queueH26xVideoSamples = System.Collections.Queue.Synchronized(new System.Collections.Queue());
        protected AsyncLock aLockQueueH26xVideoSamples = new AsyncLock();
        /// <summary>
        /// Decoded audio samples; ProcessAudioPayload drops new payloads while more than 100 are
        /// waiting.
        /// </summary>
        ConcurrentQueue<SliceData> qAudioSamples = new ConcurrentQueue<SliceData>();

        protected SliceDataVideo ParamVPSSliceDataVideo;
        protected SliceDataVideo ParamSPSSliceDataVideo;
        protected SliceDataVideo ParamPPSSliceDataVideo;
        protected SliceDataVideo IDRSliceDataVideo;
        public readonly Dictionary<int, int> DictNALTypeCount = new Dictionary<int, int>();

        protected DateTime dtLastSocketActivity = DateTime.Now;
        protected uint uiRTPRTCPPacketCount;
        protected int iTCPDataCount;
        public long SocketStreamReadingElapsedMS;

        public VideoEncoding videoEncoding = VideoEncoding.eVideoUnknown;
        public int ClockRateVideoHZ = 90000;
        public float fFrameRate;
        protected int iWidth;
        protected int iHeight;
        protected DateTime VideoStartDateTime;

        public string AudioEncodingName = "Unknown";
        public HEAACwf HEAACwf;
        public Wfx Wfx;
        public int ClockRateAudioHZ;
        public int DroppedAudioPacketsCount;
        /// <summary>
        /// Default AU-header field widths for AAC, replaced by sizelength, indexlength and
        /// indexdeltalength from the SDP.
        /// </summary>
        int iAACSizeLength = 13;
        int iAACIndexLength = 3;
        int iAACIndexDeltaLength = 3;

        public readonly QueueLimitSize<ulong> VideoTimeStampQueue = new QueueLimitSize<ulong>(20);
        public readonly QueueLimitSize<ulong> AudioTimeStampQueue = new QueueLimitSize<ulong>(20);
        /// <summary>
        /// Histograms of 10 buckets of 100 ms; the last bucket also takes every duration of 900 ms
        /// or more.
        /// </summary>
        readonly int[] aiCompletedFrameIntervals100MS = new int[10];
        readonly int[] aiStreamReadDurations100MS = new int[10];
        DateTime dtLastFrameCompleted = DateTime.MinValue;

        bool bPlayAnswered;
        bool bMediaElementSetUp;
        bool bFirstIDRReceived;
        /// <summary>
        /// Only a tick different from the previous one is added to VideoTimeStampQueue, so a frame
        /// split into several NAL units is counted once.
        /// </summary>
        ulong ulLastVideoTick = UInt64.MaxValue;
        /// <summary>
        /// Latest media tick and when it was reached, used to continue ticks across a restart.
        /// </summary>
        ulong ulLastTick;
        DateTime dtLastTick = DateTime.Now;
        /// <summary>
        /// Reassembly state for FU packets: the NAL unit so far, whether it is still intact, and
        /// the sequence number of its last fragment.
        /// </summary>
        readonly List<byte> listFragmentedNAL = new List<byte>();
        bool bFragmentValid;
        ushort usFragmentSeq;
        RTPJPEG rtpJPEG = new RTPJPEG();
        RTPStatistics rtpStatisticsVideo = new RTPStatistics();
        RTPStatistics rtpStatisticsAudio = new RTPStatistics();
        /// <summary>
        /// Random SSRC written as the sender of this client's receiver reports.
        /// </summary>
        readonly uint uiOwnSSRC = (uint)new Random().Next();

        public RTSPDecoder(BoolClass bPause)
        {
            // A null pause flag is replaced, so bPause is never null.
            this.bPause = bPause ?? new BoolClass();
        }

        #region Members of the platform

        public abstract CoreDispatcher coreDispatcher { get; }
        protected abstract void LogMessage(string sMessage);
        protected abstract void LogException(string sMessage, Exception ex);
        protected abstract string DigestAuthHeader(string sUserName, string sPassword, DigestAuthenticationHeader digestAuthenticationHeader, uint nc, Uri uri, string sMethod);
        protected abstract void SendRTCPReport(List<byte> listData);
        protected abstract void RenderJPEGAsync(byte[] abJPEG);
        protected abstract void EstablishPOSTChannel();
        protected abstract Task SendRTSPCommand(string sCommand, string sMethod);
        protected abstract Task SetupMediaElement(byte[] abSPS);
        protected abstract Task SetupMediaElementVideoOnlyAsync(byte[] abSPS);
        protected abstract Task SetupMediaElementAudioOnlyAsync();
        protected abstract string UDPVideoRTPPort { get; }
        protected abstract string UDPVideoRTCPPort { get; }
        protected abstract string UDPAudioRTPPort { get; }
        protected abstract string UDPAudioRTCPPort { get; }
        public abstract void Restart();
        public abstract void LogSummary();

        #endregion

        public void AddLog(string sMessage)
        {
            debugLogger.AddLog(sMessage);
        }

        public void ShowStatus(string sStatusMessage, bool bAddToLog)
        {
            sStatus = sStatusMessage;
            if (bAddToLog)
            {
                debugLogger.AddLog("Status: " + sStatusMessage);
            }
        }

        public virtual void StartDecoding()
        {
            // Clears bStop so the socket loop runs again after a Close.
            bStop.bValue = false;
            ShowStatus("Starting...", true);
        }

        /// <summary>Stops the decoding; the socket loop then sends TEARDOWN and closes the sockets.</summary>
        public void Close()
        {
            bStop.bValue = true;
            StreamingUri = null;
            debugLogger.AddLog("Close() called.");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only explicit disposal closes; the finalizer path does nothing.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                Close();
            }
        }

        protected virtual void InstantiateDataReceivingSocketAsync()
        {
            // The base only resets the activity time; ProcessHTTPResponse calls this to reconnect
            // with credentials after a 401.
            dtLastSocketActivity = DateTime.Now;
        }

        /// <summary>Forgets the previous session before connecting again.</summary>
        protected async Task InitializeParamsAsync()
        {
            sSession = null;
            DictRTSPCommands.Clear();
            RTSPAuthenticationMethod = AuthenticationMethod.eAuthenticationNone;
            digestAuthenticationHeaderRTSP = null;
            iRTSPAuthenticationTries = 0;
            nc = 1;
            sguidRTSPxsessioncookie = Guid.NewGuid().ToString("N");
            bPlayAnswered = false;
            bMediaElementSetUp = false;
            bFirstIDRReceived = false;
            bFragmentValid = false;
            // New depacketizer and statistics objects, so sequence numbers, jitter and half-built
            // JPEG frames of the old session do not leak into the new one.
            rtpJPEG = new RTPJPEG();
            rtpStatisticsVideo = new RTPStatistics();
            rtpStatisticsAudio = new RTPStatistics();
            dtLastSocketActivity = DateTime.Now;
            await Task.Delay(100);
        }

        public ConcurrentQueue<SliceData> GetQAudioSamples()
        {
            return qAudioSamples;
        }

        protected void SetQAudioSamples(ConcurrentQueue<SliceData> qAudioSamples)
        {
            this.qAudioSamples = qAudioSamples;
        }

        /// <summary>The SPS NAL unit (with its header, without start code), or null before it is known.</summary>
        public byte[] GetSPS()
        {
            // Skips the 4 start code bytes.
            return ParamSPSSliceDataVideo?.getData().Skip(abStartCode.Length).ToArray();
        }

        #region Socket data

        /// <summary>
        /// Reads until stopped or until iCurrentSocketID names another socket, so a replaced
        /// socket's loop ends by itself. Each read's duration lands in a 100 ms histogram bucket,
        /// e.g. 250 ms in bucket 2. A read of 0 bytes means the peer closed the stream. A disposed
        /// stream ends the loop silently, while I/O errors are only logged.
        /// </summary>
        protected async Task ReadDataAsync(CircularByteBuffer cbbData, int iSocketID, Stream streamIn)
        {
            byte[] abRead = new byte[65536];
            try
            {
                while (!bStop.bValue && iSocketID == iCurrentSocketID)
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    int iRead = await streamIn.ReadAsync(abRead, 0, abRead.Length);
                    SocketStreamReadingElapsedMS += sw.ElapsedMilliseconds;
                    aiStreamReadDurations100MS[Math.Min(aiStreamReadDurations100MS.Length - 1, sw.ElapsedMilliseconds / 100)]++;
                    if (iRead <= 0)
                    {
                        debugLogger.AddLog("The camera closed the connection of socket ID " + iSocketID);
                        break;
                    }
                    dtLastSocketActivity = DateTime.Now;
                    iTCPDataCount += iRead;
                    // The circular buffer may accept fewer bytes than offered; when it accepts
                    // none the loop waits 10 ms for ProcessData to drain it, and gives up only on
                    // stop.
                    for (int iWritten = 0; iWritten < iRead && !bStop.bValue;)
                    {
                        int i = cbbData.Write(abRead, iWritten, iRead - iWritten);
                        iWritten += i;
                        if (i == 0)
                        {
                            await Task.Delay(10);
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (IOException ex)
            {
                debugLogger.AddLogEx(ex);
            }
            catch (Exception ex)
            {
                LogException("Exception in ReadDataAsync():", ex);
            }
        }

        /// <summary>Splits the received bytes into RTSP/HTTP responses and interleaved ($) RTP/RTCP packets.</summary>
        protected async Task ProcessData(CircularByteBuffer cbbData, List<byte> listData)
        {
            // listData keeps incomplete bytes from earlier calls; iPos marks how much has been
            // consumed in this call.
            int iPos = 0;
            try
            {
                listData.AddRange(cbbData.ReadAll());
                while (listData.Count - iPos >= 4)
                {
                    // Interleaved frame: '$', channel byte, 16-bit length, payload; e.g. 24 00 05
                    // DC needs 4 + 1500 bytes before it is taken.
                    if (listData[iPos] == '$')
                    {
                        int iLength = (listData[iPos + 2] << 8) | listData[iPos + 3];
                        if (listData.Count - iPos < 4 + iLength)
                        {
                            break;
                        }
                        int iChannel = listData[iPos + 1];
                        byte[] abPacket = listData.GetRange(iPos + 4, iLength).ToArray();
                        iPos += 4 + iLength;
                        // The channel number is cast directly to PackeType; SendSetupAsync asks
                        // for channels 0-1 for video and 2-3 for audio. Frames on other channels
                        // are consumed and dropped.
                        if (iChannel <= (int)PackeType.RTCPAudio)
                        {
                            await ProcessRTPandRTCPPacket((PackeType)iChannel, abPacket);
                        }
                    }
                    else if (listData.Count - iPos < 5)
                    {
                        break;
                    }
                    else if (IsAt(listData, iPos, "RTSP/") || IsAt(listData, iPos, "HTTP/"))
                    {
                        int iHeaderEnd = iPos;
                        // Searches for the blank line ending the header; if none has arrived yet,
                        // the loop stops and waits for more data.
                        while (iHeaderEnd + 4 <= listData.Count && !IsAt(listData, iHeaderEnd, "\r\n\r\n"))
                        {
                            iHeaderEnd++;
                        }
                        if (iHeaderEnd + 4 > listData.Count)
                        {
                            break;
                        }
                        string sHeader = Encoding.UTF8.GetString(listData.GetRange(iPos, iHeaderEnd - iPos).ToArray());
                        Match mLength = Regex.Match(sHeader, @"\r\nContent-Length:\s*(\d+)", RegexOptions.IgnoreCase);
                        // Without Content-Length the body is empty; the whole body must be
                        // buffered before the response is handled.
                        int iContentLength = mLength.Success ? int.Parse(mLength.Groups[1].Value) : 0;
                        if (listData.Count < iHeaderEnd + 4 + iContentLength)
                        {
                            break;
                        }
                        string sBody = Encoding.UTF8.GetString(listData.GetRange(iHeaderEnd + 4, iContentLength).ToArray());
                        iPos = iHeaderEnd + 4 + iContentLength;
                        await ProcessResponseAsync(sHeader, sBody);
                    }
                    else
                    {
                        iPos++;     // Not the start of a message: resynchronize.
                    }
                }
            }
            catch (Exception ex)
            {
                LogException("Exception in ProcessData():", ex);
            }
            finally
            {
                listData.RemoveRange(0, iPos);     // What was handed on, also when handling it threw.
            }
        }

        /// <summary>
        /// Compares each byte with the char code; running past the end counts as no match.
        /// </summary>
        static bool IsAt(List<byte> listData, int iPos, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (iPos + i >= listData.Count || listData[iPos + i] != s[i])
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region RTSP session

        /// <summary>The request for the GET channel of RTSP over HTTP.</summary>
        protected string GetHTTPGetRequest()
        {
            // HTTP GET half of RTSP over HTTP; the session cookie ties it to the POST channel.
            string sRequest = "GET " + sVideoStreamPath + " HTTP/1.0\r\n";
            sRequest += "User-Agent: RtspViewer\r\n";
            sRequest += "x-sessioncookie: " + sguidRTSPxsessioncookie + "\r\n";
            sRequest += "Accept: application/x-rtsp-tunnelled\r\n";
            sRequest += "Pragma: no-cache\r\n";
            sRequest += "Cache-Control: no-cache\r\n";
            sRequest += GetAuthorizationLine(HTTPAuthenticationMethod, digestAuthenticationHeaderHTTP, StreamingUri, "GET");
            return sRequest + "\r\n";
        }

        string GetAuthorizationLine(AuthenticationMethod authenticationMethod, DigestAuthenticationHeader digestHeader, Uri uri, string sMethod)
        {
            // Without a user name no Authorization line is sent, whatever method the camera asked
            // for.
            if (string.IsNullOrEmpty(sUserName))
            {
                return string.Empty;
            }
            switch (authenticationMethod)
            {
                case AuthenticationMethod.eAuthenticationBasic:
                    // Basic sends base64 of "user:password".
                    return "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(sUserName + ":" + sPassword)) + "\r\n";
                case AuthenticationMethod.eAuthenticationDigest:
                    return DigestAuthHeader(sUserName, sPassword, digestHeader, nc++, uri, sMethod) + "\r\n";
                default:
                    return string.Empty;
            }
        }

        /// <summary>Completes a command (without its final line break) with Session, Authorization and the blank line.</summary>
        protected string CreateCommandString(string sCommand, string sMethod)
        {
            string sResult = sCommand + "\r\n";
            // A Session header is added once the camera has assigned one, unless the command
            // already carries it.
            if (!string.IsNullOrEmpty(sSession) && !sCommand.Contains("\r\nSession:"))
            {
                sResult += "Session: " + sSession + "\r\n";
            }
            string[] asRequestLine = sCommand.Split(new[] { ' ', '\r' }, 3);
            Uri uriRequest = asRequestLine.Length > 1 && Uri.TryCreate(asRequestLine[1], UriKind.Absolute, out Uri uri) ? uri : StreamingUri;
            sResult += GetAuthorizationLine(RTSPAuthenticationMethod, digestAuthenticationHeaderRTSP, uriRequest, asRequestLine[0]);
            return sResult + "\r\n";
        }

        async Task ProcessResponseAsync(string sHeader, string sBody)
        {
            // Parses the status code and headers. A later header with the same name replaces an
            // earlier one, but every WWW-Authenticate value is kept, since a camera may offer both
            // Digest and Basic. HTTP responses belong to the tunnel's GET channel. An RTSP
            // response is routed by the method stored for its CSeq: 401 triggers one authenticated
            // retry, any other non-200 only shows the status, and 200 moves the session forward.
            string[] asLines = sHeader.Split("\r\n");
            string[] asStatusLine = asLines[0].Split(' ', 3);
            int iStatus = int.Parse(asStatusLine[1]);
            Dictionary<string, string> dictHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> listWWWAuthenticate = new List<string>();
            foreach (string sLine in asLines.Skip(1))
            {
                int iColon = sLine.IndexOf(':');
                if (iColon > 0)
                {
                    string sName = sLine.Substring(0, iColon).Trim();
                    dictHeaders[sName] = sLine.Substring(iColon + 1).Trim();
                    if (sName.Equals("WWW-Authenticate", StringComparison.OrdinalIgnoreCase))
                    {
                        listWWWAuthenticate.Add(dictHeaders[sName]);
                    }
                }
            }

            if (asStatusLine[0].StartsWith("HTTP/"))
            {
                ProcessHTTPResponse(iStatus, asLines[0], listWWWAuthenticate);
                return;
            }

            dictHeaders.TryGetValue("CSeq", out string sCSeq);
            string sMethod = null;
            if (int.TryParse(sCSeq, out int iCSeq))
            {
                DictRTSPCommands.TryGetValue(iCSeq, out sMethod);
            }
            debugLogger.AddLog("RTSP response to " + sMethod + " (CSeq " + sCSeq + "): " + asLines[0]);

            if (iStatus == 401)
            {
                await AnswerAuthenticationAsync(listWWWAuthenticate, sMethod);
                return;
            }
            if (iStatus != 200)
            {
                ShowStatus("The camera refused " + sMethod + ": " + asLines[0], true);
                return;
            }
            iRTSPAuthenticationTries = 0;
            if (dictHeaders.TryGetValue("Session", out string sSessionHeader))
            {
                // Drops parameters after the ID, e.g. "1234ABCD;timeout=60" becomes "1234ABCD".
                sSession = sSessionHeader.Split(';')[0].Trim();
            }

            switch (sMethod)
            {
                // DESCRIBE leads to SETUP of video if the SDP has a video control, else of audio.
                case "DESCRIBE":
                    if (dictHeaders.TryGetValue("Content-Base", out string sContentBase))
                    {
                        sBasePath = sContentBase;
                    }
                    ParseSDP(sBody);
                    if (sVideoControl != null)
                    {
                        ShowStatus("Setting up the video stream...", true);
                        await SendSetupAsync(false);
                    }
                    else if (sAudioControl != null)
                    {
                        await SendSetupAsync(true);
                    }
                    else
                    {
                        ShowStatus("The camera describes no video or audio stream.", true);
                    }
                    break;
                case "SETUP":
                    // After the video SETUP, audio is set up only when it has a control URL and
                    // sound is not muted; otherwise PLAY follows at once.
                    if (sAudioControl != null && !bMuted)
                    {
                        ShowStatus("Setting up the audio stream...", true);
                        await SendSetupAsync(true);
                    }
                    else
                    {
                        await SendPlayAsync();
                    }
                    break;
                case "SETUP AUDIO":
                    await SendPlayAsync();
                    break;
                case "PLAY":
                    ShowStatus("Playing.", true);
                    bPlayAnswered = true;
                    // For H.264 and H.265 the media element needs the SPS; if it is not known yet,
                    // ProcessNALAsync does the setup when the first in-band SPS arrives.
                    if (GetSPS() != null || (videoEncoding != VideoEncoding.eH264 && videoEncoding != VideoEncoding.eH265))
                    {
                        await SetupMediaElementOnceAsync();
                    }
                    break;
            }
        }

        void ProcessHTTPResponse(int iStatus, string sStatusLine, List<string> listWWWAuthenticate)
        {
            // A 200 on the GET channel opens the POST channel that carries the RTSP commands.
            if (iStatus == 200)
            {
                iHTTPAuthenticationTries = 0;
                bGetChannelEstablished = true;
                ShowStatus("GET channel established.", true);
                EstablishPOSTChannel();
            }
            else if (iStatus == 401 && ChooseAuthentication(listWWWAuthenticate, ref iHTTPAuthenticationTries, out HTTPAuthenticationMethod, out digestAuthenticationHeaderHTTP))
            {
                ShowStatus("The camera asks for HTTP authentication. Connecting again with the user name and password...", true);
                InstantiateDataReceivingSocketAsync();
            }
            else if (iStatus != 401)
            {
                ShowStatus("The camera refused the HTTP GET channel: " + sStatusLine, true);
            }
        }

        /// <summary>Takes Digest where offered, else Basic; false (and the session stopped) when no or refused credentials.</summary>
        bool ChooseAuthentication(List<string> listWWWAuthenticate, ref int iTries, out AuthenticationMethod authenticationMethod, out DigestAuthenticationHeader digestHeader)
        {
            string sDigest = listWWWAuthenticate.FirstOrDefault(s => s.StartsWith("Digest", StringComparison.OrdinalIgnoreCase));
            authenticationMethod = sDigest != null ? AuthenticationMethod.eAuthenticationDigest : AuthenticationMethod.eAuthenticationBasic;
            digestHeader = sDigest != null ? new DigestAuthenticationHeader(sDigest) : null;
            // The post-increment lets the first 401 through (0 becomes 1) and fails on the second,
            // so wrong credentials are not retried endlessly.
            if (string.IsNullOrEmpty(sUserName) || iTries++ > 0)
            {
                ShowStatus(string.IsNullOrEmpty(sUserName) ?
                    "Authentication failed: the camera asks for a user name and password." :
                    "Authentication failed: the camera refused the user name or password.", true);
                bStop.bValue = true;
                return false;
            }
            return true;
        }

        async Task AnswerAuthenticationAsync(List<string> listWWWAuthenticate, string sMethod)
        {
            // Without a previous command there is nothing to repeat.
            if (SRTSPCommandLast == null || !ChooseAuthentication(listWWWAuthenticate, ref iRTSPAuthenticationTries, out RTSPAuthenticationMethod, out digestAuthenticationHeaderRTSP))
            {
                return;
            }
            // The same command again, with a new CSeq and the Authorization that CreateCommandString adds.
            string sCommand = Regex.Replace(SRTSPCommandLast.TrimEnd('\r', '\n'), @"\r\nAuthorization:[^\r]*", string.Empty);
            // Any stale Authorization line has been removed, and the CSeq is replaced with a fresh
            // one so the response maps to the retried method.
            sCommand = Regex.Replace(sCommand, @"CSeq: \d+", "CSeq: " + icSeq++);
            await SendRTSPCommand(sCommand, sMethod);
        }

        string ResolveControl(string sControl)
        {
            if (sControl.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase))
            {
                return sControl;
            }
            return sControl == "*" ? sBasePath : sBasePath.TrimEnd('/') + "/" + sControl;
        }

        /// <summary>Reads the tracks, encodings, parameter sets and control URLs from the SDP of DESCRIBE.</summary>
        internal void ParseSDP(string sSDP)
        {
            // Tracks the current m= section so a=control, a=rtpmap and a=fmtp lines are assigned
            // to the session, video or audio. Static payload types on the m= line set JPEG or
            // G.711 even without an rtpmap, and a later rtpmap line overrides them. The play URL
            // defaults to the base path unless the session level has its own control.
            string sSection = "session";
            sPlayPath = sBasePath;
            sVideoControl = null;
            sAudioControl = null;
            AudioEncodingName = "Unknown";
            int iAudioChannels = 1;
            foreach (string sLineRaw in sSDP.Split('\n'))
            {
                string sLine = sLineRaw.Trim();
                if (sLine.StartsWith("m="))
                {
                    string[] asMedia = sLine.Substring(2).Split(' ');
                    sSection = asMedia[0];
                    string sPayloadType = asMedia.Length > 3 ? asMedia[3] : string.Empty;
                    if (sSection == "video" && sPayloadType == "26")
                    {
                        videoEncoding = VideoEncoding.eMJPEG;
                    }
                    else if (sSection == "audio" && (sPayloadType == "0" || sPayloadType == "8"))
                    {
                        AudioEncodingName = sPayloadType == "0" ? "G.711 PCMU" : "G.711 PCMA";
                        ClockRateAudioHZ = 8000;
                    }
                }
                else if (sLine.StartsWith("a=control:"))
                {
                    string sControl = ResolveControl(sLine.Substring(10));
                    if (sSection == "session")
                    {
                        sPlayPath = sControl;
                    }
                    else if (sSection == "video")
                    {
                        sVideoControl = sControl;
                    }
                    else if (sSection == "audio")
                    {
                        sAudioControl = sControl;
                    }
                }
                else if (sLine.StartsWith("a=rtpmap:"))
                {
                    // "a=rtpmap:96 H264/90000" gives ["H264", "90000"]; a third part, as in
                    // "MPEG4-GENERIC/48000/2", is the audio channel count.
                    string[] asEncoding = sLine.Substring(sLine.IndexOf(' ') + 1).Split('/');
                    string sEncoding = asEncoding[0].ToUpperInvariant();
                    int iClockRate = asEncoding.Length > 1 ? int.Parse(asEncoding[1]) : 0;
                    if (sSection == "video")
                    {
                        videoEncoding = sEncoding == "H264" ? VideoEncoding.eH264 : sEncoding == "H265" ? VideoEncoding.eH265 : sEncoding == "JPEG" ? VideoEncoding.eMJPEG : VideoEncoding.eVideoUnknown;
                        ClockRateVideoHZ = iClockRate;
                    }
                    else if (sSection == "audio")
                    {
                        AudioEncodingName = sEncoding == "MPEG4-GENERIC" ? "mpeg4-generic" : sEncoding == "PCMU" ? "G.711 PCMU" : sEncoding == "PCMA" ? "G.711 PCMA" : "Unknown";
                        ClockRateAudioHZ = iClockRate;
                        iAudioChannels = asEncoding.Length > 2 ? int.Parse(asEncoding[2]) : 1;
                    }
                }
                else if (sLine.StartsWith("a=fmtp:"))
                {
                    foreach (string sParameter in sLine.Substring(sLine.IndexOf(' ') + 1).Split(';'))
                    {
                        int iEqual = sParameter.IndexOf('=');
                        if (iEqual > 0)
                        {
                            ParseFormatParameter(sSection, sParameter.Substring(0, iEqual).Trim().ToLowerInvariant(), sParameter.Substring(iEqual + 1).Trim());
                        }
                    }
                }
                else if (sLine.StartsWith("a=framerate:") && sSection == "video")
                {
                    // Invariant culture, so "29.97" parses the same under any locale.
                    fFrameRate = float.Parse(sLine.Substring(12), CultureInfo.InvariantCulture);
                }
            }

            if (AudioEncodingName.StartsWith("G.711"))
            {
                // G.711 is decoded to 16-bit PCM, e.g. 8000 Hz mono gives 16000 bytes per second.
                Wfx = new Wfx { SamplesPerSec = ClockRateAudioHZ, Channels = iAudioChannels, BitsPerSample = 16, AvgBytesPerSec = ClockRateAudioHZ * iAudioChannels * 2 };
            }
            // Audio without a control URL or with an unsupported encoding is dropped entirely, so
            // SETUP AUDIO is never sent for it.
            if (sAudioControl == null || AudioEncodingName == "Unknown")
            {
                AudioEncodingName = "Unknown";
                sAudioControl = null;
            }
            debugLogger.AddLog("SDP: video " + videoEncoding + " " + sVideoControl + ", audio " + AudioEncodingName + " " + sAudioControl + ", play " + sPlayPath);
        }

        void ParseFormatParameter(string sSection, string sName, string sValue)
        {
            switch (sName)
            {
                case "sprop-parameter-sets":
                    // H.264 sends "SPS,PPS" as base64 in one parameter; NAL types 7 and 8 are
                    // H.264, and 32, 33 and 34 are the H.265 VPS, SPS and PPS.
                    string[] asSets = sValue.Split(',');
                    ParamSPSSliceDataVideo = CreateParamSliceData(asSets[0], 7);
                    if (asSets.Length > 1)
                    {
                        ParamPPSSliceDataVideo = CreateParamSliceData(asSets[1], 8);
                    }
                    break;
                case "sprop-vps":
                    ParamVPSSliceDataVideo = CreateParamSliceData(sValue, 32);
                    break;
                case "sprop-sps":
                    ParamSPSSliceDataVideo = CreateParamSliceData(sValue, 33);
                    break;
                case "sprop-pps":
                    ParamPPSSliceDataVideo = CreateParamSliceData(sValue, 34);
                    break;
                case "config":
                    if (sSection == "audio")
                    {
                        // AAC format comes from the hexadecimal AudioSpecificConfig, and only in
                        // the audio section.
                        HEAACwf = RTPAudio.ReadAudioSpecificConfig(sValue);
                    }
                    break;
                case "sizelength":
                    iAACSizeLength = int.Parse(sValue);
                    break;
                case "indexlength":
                    iAACIndexLength = int.Parse(sValue);
                    break;
                case "indexdeltalength":
                    iAACIndexDeltaLength = int.Parse(sValue);
                    break;
            }
        }

        static SliceDataVideo CreateParamSliceData(string sBase64, byte byteNALType)
        {
            return new SliceDataVideo(abStartCode.Concat(Convert.FromBase64String(sBase64)).ToArray()) { byteNALType = byteNALType };
        }

        async Task SendSetupAsync(bool bAudio)
        {
            string sTransport;
            if (transportProtocol == TransportProtocol.eUDP)
            {
                // UDP gives the local RTP and RTCP ports; TCP asks for interleaved channels 0-1
                // for video and 2-3 for audio, which ProcessData maps to packet types.
                sTransport = "RTP/AVP;unicast;client_port=" + (bAudio ? UDPAudioRTPPort + "-" + UDPAudioRTCPPort : UDPVideoRTPPort + "-" + UDPVideoRTCPPort);
            }
            else
            {
                sTransport = "RTP/AVP/TCP;unicast;interleaved=" + (bAudio ? "2-3" : "0-1");
            }
            string sCommand = "SETUP " + (bAudio ? sAudioControl : sVideoControl) + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nTransport: " + sTransport;
            // The method names "SETUP" and "SETUP AUDIO" decide in ProcessResponseAsync whether
            // audio or PLAY comes next.
            await SendRTSPCommand(sCommand, bAudio ? "SETUP AUDIO" : "SETUP");
        }

        async Task SendPlayAsync()
        {
            ShowStatus("Requesting to play...", true);
            // npt=0.000- asks to play from the start with no end.
            await SendRTSPCommand("PLAY " + sPlayPath + " RTSP/1.0\r\nCSeq: " + icSeq++ + "\r\nRange: npt=0.000-", "PLAY");
        }

        async Task SetupMediaElementOnceAsync()
        {
            if (!bMediaElementSetUp)
            {
                // The flag is set before the await, so a second caller arriving during setup does
                // not set up again.
                bMediaElementSetUp = true;
                await SetupMediaElement(GetSPS());
            }
        }

        #endregion

        #region RTP and RTCP

        protected internal async Task ProcessRTPandRTCPPacket(PackeType packeType, byte[] abPacket)
        {
            try
            {
                // Reads the RTP header: version 2 in the top two bits, CSRC count in the low four
                // bits (4 bytes each), an optional extension whose length is in 32-bit words, and
                // padding whose byte count is in the last byte. E.g. a first byte of 0x90 means
                // version 2 with an extension and no CSRC, so the payload starts at 12 + 4 + 4 ×
                // extension length. Packets that are too short or empty after padding are ignored.
                uiRTPRTCPPacketCount++;
                if (packeType == PackeType.RTCPVideo || packeType == PackeType.RTCPAudio)
                {
                    ProcessRTCPPacket(packeType, abPacket);
                    return;
                }
                if (abPacket.Length < 12 || (abPacket[0] >> 6) != 2)
                {
                    return;
                }
                int iOffset = 12 + 4 * (abPacket[0] & 0x0F);
                if ((abPacket[0] & 0x10) != 0 && iOffset + 4 <= abPacket.Length)
                {
                    iOffset += 4 + 4 * ((abPacket[iOffset + 2] << 8) | abPacket[iOffset + 3]);
                }
                int iEnd = abPacket.Length - ((abPacket[0] & 0x20) != 0 ? abPacket[abPacket.Length - 1] : 0);
                if (iOffset >= iEnd)
                {
                    return;
                }
                bool bMarker = (abPacket[1] & 0x80) != 0;
                ushort usSeq = (ushort)((abPacket[2] << 8) | abPacket[3]);
                uint uiTimeStamp = (uint)((abPacket[4] << 24) | (abPacket[5] << 16) | (abPacket[6] << 8) | abPacket[7]);
                uint uiSSRC = (uint)((abPacket[8] << 24) | (abPacket[9] << 16) | (abPacket[10] << 8) | abPacket[11]);
                byte[] abPayload = abPacket[iOffset..iEnd];

                // ulLastTick is still 0 on the first packet ever, so ticks start at 0; after a
                // restart they continue from the last tick plus the wall time that has passed.
                if (TimeStamp == UInt64.MaxValue)
                {
                    // After a restart, the time stamps go on from the last ones by the time that has passed.
                    TimeStamp = ulLastTick == 0 ? 0 : ulLastTick + (ulong)(DateTime.Now - dtLastTick).Ticks;
                }
                bool bVideo = packeType == PackeType.RTPVideo;
                ulong ulTick = (bVideo ? rtpStatisticsVideo : rtpStatisticsAudio).Update(usSeq, uiTimeStamp, uiSSRC, bVideo ? ClockRateVideoHZ : ClockRateAudioHZ, DateTime.Now, TimeStamp);
                // The largest tick so far, so mixing audio and video never moves it backwards.
                ulLastTick = Math.Max(ulLastTick, ulTick);
                dtLastTick = DateTime.Now;

                if (!bVideo)
                {
                    ProcessAudioPayload(abPayload, ulTick);
                    return;
                }
                // The marker closes a video frame, so intervals between markers fill the frame
                // interval histogram.
                if (bMarker)
                {
                    if (dtLastFrameCompleted != DateTime.MinValue)
                    {
                        aiCompletedFrameIntervals100MS[Math.Min(aiCompletedFrameIntervals100MS.Length - 1, (int)(DateTime.Now - dtLastFrameCompleted).TotalMilliseconds / 100)]++;
                    }
                    dtLastFrameCompleted = DateTime.Now;
                }
                switch (videoEncoding)
                {
                    case VideoEncoding.eH264:
                    case VideoEncoding.eH265:
                        await ProcessH26xPayloadAsync(abPayload, ulTick, usSeq);
                        break;
                    case VideoEncoding.eMJPEG:
                        // AddPacket returns a file only when a complete frame ends on this packet.
                        byte[] abJPEG = rtpJPEG.AddPacket(abPayload, bMarker);
                        if (abJPEG != null)
                        {
                            RenderJPEGAsync(abJPEG);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                LogException("Exception in ProcessRTPandRTCPPacket():", ex);
            }
        }

        /// <summary>Single NAL units, aggregation (STAP-A / AP) and fragmentation (FU-A / FU) packets of RFC 6184 and RFC 7798.</summary>
        async Task ProcessH26xPayloadAsync(byte[] abPayload, ulong ulTick, ushort usSeq)
        {
            // Reads the NAL type from the payload header: bits 1-6 of the first byte for H.265,
            // the low 5 bits for H.264. Type 48 or 24 aggregates NAL units, each prefixed by a
            // 16-bit size; a size of 0 or one past the end stops the loop. Type 49 or 28 is a
            // fragment whose FU header holds start bit 0x80, end bit 0x40 and the real type. Other
            // in-range types are single NAL units, and anything else is ignored.
            bool bH265 = videoEncoding == VideoEncoding.eH265;
            int iHeaderSize = bH265 ? 2 : 1;
            int iType = bH265 ? (abPayload[0] >> 1) & 0x3F : abPayload[0] & 0x1F;
            if (iType == (bH265 ? 48 : 24))
            {
                for (int i = iHeaderSize; i + 2 <= abPayload.Length;)
                {
                    int iSize = (abPayload[i] << 8) | abPayload[i + 1];
                    i += 2;
                    if (iSize == 0 || i + iSize > abPayload.Length)
                    {
                        break;
                    }
                    await ProcessNALAsync(abPayload[i..(i + iSize)], ulTick);
                    i += iSize;
                }
            }
            else if (iType == (bH265 ? 49 : 28))
            {
                byte byteFUHeader = abPayload[iHeaderSize];
                if ((byteFUHeader & 0x80) != 0)
                {
                    listFragmentedNAL.Clear();
                    if (bH265)
                    {
                        // Rebuilds the original header. H.264 keeps the F and NRI bits, e.g.
                        // indicator 0x7C with FU header 0x85 gives 0x60 | 0x05 = 0x65. H.265 keeps
                        // the F bit and the layer ID's high bit, inserts the type shifted left by
                        // one, and copies the second header byte.
                        listFragmentedNAL.Add((byte)((abPayload[0] & 0x81) | ((byteFUHeader & 0x3F) << 1)));
                        listFragmentedNAL.Add(abPayload[1]);
                    }
                    else
                    {
                        listFragmentedNAL.Add((byte)((abPayload[0] & 0xE0) | (byteFUHeader & 0x1F)));
                    }
                    bFragmentValid = true;
                }
                else if (!bFragmentValid || usSeq != (ushort)(usFragmentSeq + 1))
                {
                    // A fragment is missing: the NAL unit is dropped.
                    bFragmentValid = false;
                    return;
                }
                usFragmentSeq = usSeq;
                listFragmentedNAL.AddRange(new ArraySegment<byte>(abPayload, iHeaderSize + 1, abPayload.Length - iHeaderSize - 1));
                // The end bit hands the finished NAL unit on and clears the flag, so further
                // middle fragments are rejected.
                if ((byteFUHeader & 0x40) != 0)
                {
                    bFragmentValid = false;
                    await ProcessNALAsync(listFragmentedNAL.ToArray(), ulTick);
                }
            }
            else if (bH265 ? iType < 48 : iType >= 1 && iType <= 23)
            {
                await ProcessNALAsync(abPayload, ulTick);
            }
        }

        async Task ProcessNALAsync(byte[] abNAL, ulong ulTick)
        {
            bool bH265 = videoEncoding == VideoEncoding.eH265;
            // Counts each NAL type and wraps the unit with a start code. IDR means types 19 and 20
            // for H.265 and type 5 for H.264. In-band parameter sets replace the SDP ones. Nothing
            // is queued before the first IDR. At that point the stored VPS (H.265 only), SPS and
            // PPS are queued ahead of it with its tick, so the decoder can start.
            byte byteType = (byte)(bH265 ? (abNAL[0] >> 1) & 0x3F : abNAL[0] & 0x1F);
            DictNALTypeCount[byteType] = DictNALTypeCount.GetValueOrDefault(byteType) + 1;

            SliceDataVideo sdv = new SliceDataVideo(abStartCode.Concat(abNAL).ToArray())
            {
                byteNALType = byteType,
                bIDR = bH265 ? byteType == 19 || byteType == 20 : byteType == 5,
                uTimeStampTick = ulTick
            };
            bool bSPS = byteType == (bH265 ? 33 : 7);
            if (bSPS)
            {
                ParamSPSSliceDataVideo = sdv;
            }
            else if (byteType == (bH265 ? 34 : 8))
            {
                ParamPPSSliceDataVideo = sdv;
            }
            else if (bH265 && byteType == 32)
            {
                ParamVPSSliceDataVideo = sdv;
            }
            if (sdv.bIDR)
            {
                IDRSliceDataVideo = sdv;
            }
            if (ulTick != ulLastVideoTick)
            {
                ulLastVideoTick = ulTick;
                VideoTimeStampQueue.Enqueue(ulTick);
            }

            if (!bFirstIDRReceived && sdv.bIDR)
            {
                // The decoder starts at the first IDR, after the parameter sets.
                bFirstIDRReceived = true;
                foreach (SliceDataVideo sdvParam in new[] { ParamVPSSliceDataVideo, ParamSPSSliceDataVideo, ParamPPSSliceDataVideo })
                {
                    if (sdvParam != null && (bH265 || sdvParam != ParamVPSSliceDataVideo))
                    {
                        sdvParam.uTimeStampTick = ulTick;
                        queueH26xVideoSamples.Enqueue(sdvParam);
                    }
                }
            }
            if (bFirstIDRReceived)
            {
                queueH26xVideoSamples.Enqueue(sdv);
            }
            // An SPS after PLAY sets up the media element when PLAY found no SPS yet.
            if (bSPS && bPlayAnswered)
            {
                await SetupMediaElementOnceAsync();
            }
        }

        void ProcessAudioPayload(byte[] abPayload, ulong ulTick)
        {
            // Muted audio is dropped without counting as dropped.
            if (bMuted)
            {
                return;
            }
            if (qAudioSamples.Count > 100)
            {
                // Nothing plays the audio: it is dropped rather than kept.
                DroppedAudioPacketsCount++;
                return;
            }
            AudioTimeStampQueue.Enqueue(ulTick);
            switch (AudioEncodingName)
            {
                case "mpeg4-generic":
                    List<byte[]> listAUs = RTPAudio.SplitAccessUnits(abPayload, iAACSizeLength, iAACIndexLength, iAACIndexDeltaLength);
                    // Access units after the first are spaced 1024 samples apart, e.g. at 48000 Hz
                    // the second one is 1024 × 10,000,000 / 48000 = 213,333 ticks (about 21 ms)
                    // later.
                    for (int i = 0; i < listAUs.Count; i++)
                    {
                        // Each AAC access unit holds 1024 samples.
                        qAudioSamples.Enqueue(new SliceData(listAUs[i]) { uTimeStampTick = ulTick + (ulong)(i * 1024L * TimeSpan.TicksPerSecond / ClockRateAudioHZ) });
                    }
                    break;
                case "G.711 PCMU":
                case "G.711 PCMA":
                    qAudioSamples.Enqueue(new SliceData(RTPAudio.DecodeG711(abPayload, AudioEncodingName == "G.711 PCMU")) { uTimeStampTick = ulTick });
                    break;
            }
        }

        /// <summary>Answers a sender report on the video RTCP channel with a receiver report.</summary>
        void ProcessRTCPPacket(PackeType packeType, byte[] abPacket)
        {
            // Walks a compound RTCP packet by each header's length, in 32-bit words minus one,
            // e.g. 12 gives 52 bytes. Only sender reports (type 200) on the video channel get an
            // answer, and only when the 20 bytes up to the LSR field are present.
            for (int iOffset = 0; iOffset + 8 <= abPacket.Length;)
            {
                int iLength = (((abPacket[iOffset + 2] << 8) | abPacket[iOffset + 3]) + 1) * 4;
                if (abPacket[iOffset + 1] == 200 && iOffset + 20 <= abPacket.Length && packeType == PackeType.RTCPVideo)
                {
                    // LSR: the middle 32 bits of the NTP time stamp of the sender report; DLSR: 0, as it is answered at once.
                    uint uiLSR = (uint)((abPacket[iOffset + 10] << 24) | (abPacket[iOffset + 11] << 16) | (abPacket[iOffset + 12] << 8) | abPacket[iOffset + 13]);
                    SendRTCPReport(rtpStatisticsVideo.CreateReceiverReport(uiOwnSSRC, uiLSR, 0));
                }
                iOffset += iLength;
            }
        }

        #endregion

        #region Diagnostics

        public int[] GetCompletedFrameIntervals100MS()
        {
            // Returns the live array, so a caller sees the counts keep changing.
            return aiCompletedFrameIntervals100MS;
        }

        public int[] GetStreamReadDurations100MS()
        {
            return aiStreamReadDurations100MS;
        }

        public string GetAudioSampleSummary()
        {
            // A snapshot of the queue, so the count, byte sum and time span come from the same
            // moment; the span runs from the oldest to the newest sample.
            SliceData[] asd = qAudioSamples.ToArray();
            string sSummary = "Queued audio samples: " + asd.Length + ", bytes: " + asd.Sum(sd => sd.getDataSizeTotal());
            if (asd.Length > 0)
            {
                sSummary += ", time span (s): " + ((asd[asd.Length - 1].uTimeStampTick - asd[0].uTimeStampTick) / (double)TimeSpan.TicksPerSecond).ToString("0.##");
            }
            return sSummary;
        }

        public virtual string VideoInfo()
        {
            return "Video encoding: " + videoEncoding +
                Environment.NewLine + string.Format("Resolution: {0}x{1}", iWidth, iHeight) +
                Environment.NewLine + "Frame rate (fps): " + fFrameRate.ToString("0.#") +
                Environment.NewLine + "Audio encoding: " + AudioEncodingName + (ClockRateAudioHZ > 0 ? " " + ClockRateAudioHZ + " Hz" : string.Empty) +
                Environment.NewLine + "Transport protocol: " + transportProtocol +
                Environment.NewLine + "Camera address: " + sIPAddress +
                Environment.NewLine + "Received bytes: " + iTCPDataCount + ", RTP/RTCP packets: " + uiRTPRTCPPacketCount +
                Environment.NewLine + "Playing since: " + (bVideoPlayStarted == true ? VideoStartDateTime.ToString() : "not playing");
        }

        #endregion
    }
}
