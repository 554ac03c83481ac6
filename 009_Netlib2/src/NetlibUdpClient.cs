/*
 * Carries tagged byte buffers over UDP. SendPlainTo puts the 16 bytes of a Guid before the data
 * and sends one datagram. A background thread per socket strips the tag and raises OnDataIncome
 * with the sender's "ip:port". The socket is created lazily by the first send or by setting
 * LocalEndPoint, and _lock guards creating, replacing and closing it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Netlib2.Interfaces;

namespace Netlib2
{
    /// <summary>
    /// UDP transport under NetlibClient: each datagram is a 16-byte buffer type Guid followed by
    /// the data. One socket both sends and receives, so a peer can reply to the source endpoint.
    /// </summary>
    public class NetlibUdpClient : INetlibLowLevelClient
    {
        /// <summary>
        /// The length of Guid.ToByteArray, so the tag fills bytes 0 to 15 of every datagram.
        /// </summary>
        private const int GuidLength = 16;
        private readonly object _lock = new object();
        private UdpClient _socket;
        private string _localEndPoint;

        public event DelegateOnDataIncome OnDataIncome;

        public string LocalEndPoint
        {
            get { return _localEndPoint; }
            set
            {
                lock (_lock)
                {
                    // Closing the old socket makes its receive thread leave its loop, and a new
                    // socket is bound at once to the new address.
                    _socket?.Close();
                    _socket = null;
                    _localEndPoint = value;
                    EnsureSocket();
                }
            }
        }

        public string RemoteEndPoint { get; set; }

        /// <summary>
        /// Parses "host:port"; the host is an IP address or a name.
        /// </summary>
        public static IPEndPoint ParseEndPoint(string endPoint)
        {
            // The last colon splits host from port: "cam1:5000" gives host "cam1" and port 5000.
            // No colon throws NetlibException, and a non-numeric port throws from int.Parse.
            int colon = endPoint.LastIndexOf(':');
            if (colon < 0)
            {
                throw new NetlibException($"E NET0001 Endpoint without port: {endPoint}");
            }
            string host = endPoint.Substring(0, colon);
            IPAddress address;
            if (!IPAddress.TryParse(host, out address))
            {
                // A name is resolved through DNS and its first IPv4 address is used; First throws
                // if there is none.
                address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
            return new IPEndPoint(address, int.Parse(endPoint.Substring(colon + 1)));
        }

        private UdpClient EnsureSocket()
        {
            lock (_lock)
            {
                if (_socket == null)
                {
                    // Without a local endpoint, the socket binds to any address with port 0, so
                    // the system picks a free port.
                    var local = string.IsNullOrEmpty(_localEndPoint)
                        ? new IPEndPoint(IPAddress.Any, 0)
                        : ParseEndPoint(_localEndPoint);
                    var socket = new UdpClient();
                    socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Client.Bind(local);
                    _socket = socket;
                    // The thread gets this socket as its argument. After a rebind, the old thread
                    // keeps reading its own closed socket and exits instead of sharing the new
                    // one.
                    new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "NetlibUdpClient" }.Start();
                }
                return _socket;
            }
        }

        private void ReceiveLoop(UdpClient socket)
        {
            while (true)
            {
                IPEndPoint source = null;
                byte[] datagram;
                try
                {
                    datagram = socket.Receive(ref source);
                }
                catch (SocketException) when (socket.Client != null)
                {
                    // Windows reports an unreachable earlier target on the next receive; the
                    // socket stays usable.
                    continue;
                }
                catch (Exception)
                {
                    // Closed (Mono may throw NullReferenceException from a socket closed under
                    // the receive).
                    return;
                }
                // Datagrams too short to hold a tag are dropped.
                if (datagram.Length < GuidLength)
                {
                    continue;
                }
                var tag = new byte[GuidLength];
                Array.Copy(datagram, tag, GuidLength);
                var guid = new Guid(tag);
                var data = new byte[datagram.Length - GuidLength];
                Array.Copy(datagram, GuidLength, data, 0, data.Length);
                // Handler exceptions are swallowed so one bad message cannot end the loop.
                // source.ToString gives "ip:port", the form ParseEndPoint reads, so the peer can
                // be answered.
                NetlibException.ExecuteNoException(() => OnDataIncome?.Invoke(this, source.ToString(), guid, data));
            }
        }

        public void SendPlain(string data)
        {
            SendPlainTo(RemoteEndPoint, data);
        }

        public void SendPlain(Guid bufferTypeGuid, byte[] data, int offset, int length)
        {
            SendPlainTo(RemoteEndPoint, bufferTypeGuid, data, offset, length);
        }

        public void SendPlainTo(string targetEndPoint, string data)
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            // UTF-8 text goes out under the Guid.Empty tag rather than a type's tag.
            SendPlainTo(targetEndPoint, Guid.Empty, bytes, 0, bytes.Length);
        }

        public void SendPlainTo(string targetEndPoint, Guid bufferTypeGuid, byte[] data, int offset, int length)
        {
            if (string.IsNullOrEmpty(targetEndPoint))
            {
                throw new NetlibException("E NET0002 No endpoint to send to");
            }
            // Five data bytes give a 21-byte datagram, with the tag in bytes 0 to 15 and the data
            // from byte 16.
            var datagram = new byte[GuidLength + length];
            Array.Copy(bufferTypeGuid.ToByteArray(), datagram, GuidLength);
            Array.Copy(data, offset, datagram, GuidLength, length);
            // EnsureSocket binds a socket on first use, so sending alone also starts the receive
            // thread.
            EnsureSocket().Send(datagram, datagram.Length, ParseEndPoint(targetEndPoint));
        }

        public bool IsValid()
        {
            // False until a first send or a LocalEndPoint assignment creates a socket, and false
            // again after Dispose.
            return _socket != null;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _socket?.Close();
                _socket = null;
            }
        }
    }
}
