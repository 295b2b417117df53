// Stand-in for Windows.Networking and Windows.Networking.Sockets: StreamSocket over a TCP client,
// DatagramSocket over a UDP client.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName) { CanonicalName = hostName; }
        public string CanonicalName { get; }
        public override string ToString() => CanonicalName;
    }

    public sealed class EndpointPair
    {
        /// <summary>
        /// The local host name and service name are dropped here, whereas the Windows class keeps
        /// them in its LocalHostName and LocalServiceName properties.
        /// </summary>
        public EndpointPair(HostName localHostName, string localServiceName, HostName remoteHostName, string remoteServiceName)
        {
            RemoteHostName = remoteHostName;
            RemoteServiceName = remoteServiceName;
        }
        public HostName RemoteHostName { get; set; }
        public string RemoteServiceName { get; set; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketQualityOfService { Normal, LowLatency }

    public sealed class StreamSocketControl
    {
        public bool NoDelay { get; set; }
        public bool KeepAlive { get; set; }
        public SocketQualityOfService QualityOfService { get; set; }
    }

    public sealed class StreamSocketInformation
    {
        public HostName RemoteAddress { get; internal set; }
    }

    public sealed class StreamSocket : IDisposable
    {
        readonly TcpClient tcpClient = new TcpClient();

        public StreamSocketControl Control { get; } = new StreamSocketControl();
        public StreamSocketInformation Information { get; } = new StreamSocketInformation();
        public IInputStream InputStream { get; private set; }
        public IOutputStream OutputStream { get; private set; }

        public IAsyncAction ConnectAsync(EndpointPair endpointPair)
        {
            // The remote service name must be a decimal port, since int.Parse throws on anything
            // else; the Windows socket also accepts a named service such as http.
            return new AsyncAction(ConnectAsync(endpointPair.RemoteHostName.CanonicalName, int.Parse(endpointPair.RemoteServiceName)));
        }

        async Task ConnectAsync(string sHost, int iPort)
        {
            tcpClient.NoDelay = Control.NoDelay;
            await tcpClient.ConnectAsync(sHost, iPort);
            Information.RemoteAddress = new HostName(((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.MapToIPv4().ToString());
            var stream = tcpClient.GetStream();
            InputStream = new StreamWrapper(stream);
            OutputStream = new StreamWrapper(stream);
        }

        public void Dispose() { tcpClient.Dispose(); }
    }

    public sealed class DatagramSocketInformation
    {
        public string LocalPort { get; internal set; }
    }

    public sealed class DatagramSocketMessageReceivedEventArgs
    {
        readonly byte[] abData;
        internal DatagramSocketMessageReceivedEventArgs(UdpReceiveResult result)
        {
            abData = result.Buffer;
            RemoteAddress = new HostName(result.RemoteEndPoint.Address.ToString());
            RemotePort = result.RemoteEndPoint.Port.ToString();
        }
        public HostName RemoteAddress { get; }
        public string RemotePort { get; }
        public DataReader GetDataReader() => new DataReader(abData);
    }

    public sealed class DatagramSocket : IDisposable
    {
        UdpClient udpClient;

        public DatagramSocketInformation Information { get; } = new DatagramSocketInformation();
        public event TypedEventHandler<DatagramSocket, DatagramSocketMessageReceivedEventArgs> MessageReceived;

        public IAsyncAction BindServiceNameAsync(string localServiceName)
        {
            udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, string.IsNullOrEmpty(localServiceName) ? 0 : int.Parse(localServiceName)));
            Information.LocalPort = ((IPEndPoint)udpClient.Client.LocalEndPoint).Port.ToString();
            _ = ReceiveLoopAsync(udpClient);
            return new AsyncAction(Task.CompletedTask);
        }

        async Task ReceiveLoopAsync(UdpClient client)
        {
            try
            {
                while (true)
                {
                    var result = await client.ReceiveAsync();
                    MessageReceived?.Invoke(this, new DatagramSocketMessageReceivedEventArgs(result));
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        public IAsyncOperation<IOutputStream> GetOutputStreamAsync(HostName remoteHostName, string remoteServiceName)
        {
            // Only a literal IP address works here, because IPAddress.Parse throws on a host name
            // that the Windows socket would resolve by name.
            var endPoint = new IPEndPoint(IPAddress.Parse(remoteHostName.CanonicalName), int.Parse(remoteServiceName));
            return new AsyncOperation<IOutputStream>(Task.FromResult<IOutputStream>(new DatagramOutputStream(udpClient, endPoint)));
        }

        public void Dispose() { udpClient?.Dispose(); }

        sealed class DatagramOutputStream : StreamWrapper
        {
            readonly UdpClient client;
            readonly IPEndPoint endPoint;
            public DatagramOutputStream(UdpClient c, IPEndPoint ep) : base(Stream.Null) { client = c; endPoint = ep; }
            protected override async Task<uint> WriteAsync(byte[] data) => (uint)await client.SendAsync(data, data.Length, endPoint);
            public override void Dispose() { }
        }
    }
}
