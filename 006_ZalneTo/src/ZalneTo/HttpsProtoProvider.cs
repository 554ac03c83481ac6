/*
 * Connects over TLS, upgrades the connection with an HTTP GET that carries a token, and then sends
 * one framed protobuf control tag whose JSON body asks for a channel from a start time or live;
 * after that, Feed reads raw bytes from the TLS stream. The token and uid come from the URI's user
 * info or from an explicit "token:uid" string that Init splits. Open resolves the host, starts a
 * SecureTcpClient and blocks until ConnectionResultsCallback signals _isConnectedHandle, which it
 * does only after the upgrade request and control message are written, or until 5 s pass. Close
 * closes the stream and the client.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using ProtoBuf;
using spif;

namespace ZalneTo
{
    public class HttpsProtoProvider : BaseProvider
    {
        public const int TcpProvBuffSize = 512 * 1024;
        /// <summary>
        /// Limit for Open to get the connected signal, and for Feed to see the stream appear.
        /// </summary>
        public const int TcpProviderUrlopenTimeoutMs = 5000;
        /// <summary>
        /// Longest wait for any single read in Feed.
        /// </summary>
        public const int TcpProviderReadTimeoutMs = 5000;
        private SecureTcpClient _tcpClient;
        private SslStream _stream;
        private Timestamps _hrTimer;
        private ulong _startupTime;
        private ulong _readTimeConsumedMs;
        private string _token;
        private string _uid;
        private double _tsFrom;
        /// <summary>
        /// Manual reset: Open resets it each time, and it is set only at the end of a successful
        /// ConnectionResultsCallback.
        /// </summary>
        private readonly EventWaitHandle _isConnectedHandle = new EventWaitHandle(false, EventResetMode.ManualReset);

        public HttpsProtoProvider(string uri, System.Threading.EventWaitHandle terminateEvent)
        : base(uri, terminateEvent)
        {
            System.Uri oUri = new Uri(uri);
            if (!string.IsNullOrEmpty(oUri.UserInfo))
            {
                Init(string.Format("https://{0}:{1}{2}{3}", oUri.Host, oUri.Port, oUri.AbsolutePath, oUri.Query), oUri.UserInfo);
            }
            else
            {
                // Without user info the token and uid are empty, as in a clone of such a provider.
                Init(uri, ":");
            }
        }

        /// <summary>
        /// cameraInfo must contain a colon, because Init reads the second part of the split.
        /// </summary>
        public HttpsProtoProvider(string uri, string cameraInfo, System.Threading.EventWaitHandle terminateEvent)
        : base(uri, terminateEvent)
        {
            Init(uri, cameraInfo);
        }


        private void Init(string uri, string cameraInfo)
        {
            // Replaces the URI set by the base constructor with the one without user info.
            Uri = uri;
            LogSender._Log("HTTPS I CameraInfo string received");

            // Splits on every colon: "a:b:c" gives token "a" and uid "b", and the rest is ignored;
            // with no colon, reading token[1] throws IndexOutOfRangeException.
            string[] token = cameraInfo.Split(':');

            _token = token[0];
            _uid = token[1];

            LogSender._Log("HTTPS I CameraInfo uid: {0}", _uid);

            _hrTimer = Timestamps.Instance();
            _startupTime = _hrTimer.GetMillisecondsUint();
            _readTimeConsumedMs = 0;
        }

        /// <summary>
        /// Close already closes the client; here it is closed again and cleared so that it is
        /// released once.
        /// </summary>
        public override void Dispose()
        {
            LogSender._Log("I HTTP2902 HttpsProtoProvider::~dtor() called for instance {0}", GetHashCode());
            Close();

            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient = null;
            }
        }

        public override void Open(double tsFrom)
        {
            // Reset first, so a signal left over from an earlier connection cannot make this Open
            // return at once.
            _isConnectedHandle.Reset();
            _tsFrom = tsFrom;

            var oUri = new Uri(Uri);
            var client = new SecureTcpClient(ConnectionResultsCallback);
            // Dns.GetHostEntry throws when the host cannot be resolved; only the first address is
            // tried.
            var ipHostEntry = Dns.GetHostEntry(oUri.Host);
            LogSender._Log("HTTPS Connecting to IP {0}", ipHostEntry.AddressList.First());
            client.StartConnecting(oUri.Host, new IPEndPoint(ipHostEntry.AddressList.First(), oUri.Port));

            // The 5 s cover TCP connect, TLS, the upgrade response and the control message. A
            // callback that fails never sets the handle, so Open throws when the time runs out.
            if (!_isConnectedHandle.WaitOne(TcpProviderUrlopenTimeoutMs))
            {
                throw new CoreException("HTTPS Unable to connect host - timeout");
            }

            _startupTime = _hrTimer.GetMillisecondsUint();
        }

        /// <summary>
        /// Called by SecureTcpClient once connecting ends; on success it does the whole handshake
        /// before signaling Open.
        /// </summary>
        public void ConnectionResultsCallback(object sender, SecureConnectionResults args)
        {
            LogSender._Log("Connected.");

            if (args.AsyncException != null)
            {
                LogSender._Log(string.Format("HTTPS Exception: {0}{1}", args.AsyncException.Message,
                        args.AsyncException.StackTrace));
                return;
            }
            // Keeping sender and stream lets Close and Feed use them; Feed waits for _stream to
            // become non-null.
            _tcpClient = (SecureTcpClient)sender;
            _stream = args.SecureStream;

            // The token is one more query parameter, after any that the stored URI has.
            var uri = new Uri(string.Format("{0}{1}token={2}", Uri, Uri.Contains("?") ? "&" : "?", _token));
            var stb = new StringBuilder();
            //Build secondary GET request
            stb.AppendLine(string.Format("GET {0}{1} HTTP/1.1", uri.AbsolutePath, uri.Query));
            stb.AppendLine("User-Agent: Viewhome desktop client");
            stb.AppendLine(string.Format("Host: {0}", uri.Host));
            stb.AppendLine("Accept: */*");
            stb.AppendLine("Connection: Upgrade");
            stb.AppendLine("Upgrade: spif2-proto");
            // The empty line ends the header block.
            stb.AppendLine("");


            var message = stb.ToString();
            if (_stream != null)
            {
                _stream.Write(Encoding.UTF8.GetBytes(message));

                var httpResponse = new StringBuilder();
                // Counts consecutive CR and LF bytes. For "OK\r\n\r\n" the count goes 1, 2, 3, 4,
                // and the loop stops on the fourth byte without appending it, so the collected
                // text ends in "\r\n\r".
                int httpEndCounter = 0;
                while (true)
                {
                    // A connection closed before the blank line ends the attempt; Open then times out.
                    int bt = _stream.ReadByte();
                    if (bt < 0)
                        throw new CoreException("E HTTPS0103 Connection closed before the end of the response headers");
                    if(bt == '\n' || bt == '\r')
                    {
                        httpEndCounter++;
                    } else
                    {
                        httpEndCounter = 0;
                    }

                    if (httpEndCounter > 3)
                    {
                        break;
                    }

                    httpResponse.Append((char)bt);
                }

                // The control tag names the "get" command and tells the peer how many JSON bytes
                // follow it.
                var tag = new Tag();
                var control = new Control();
                control.cname = "get";
                control.cobject = true;
                // "start" is the string "live" for a negative start, otherwise the number;
                // "channel" carries the uid.
                var json = new JObject
                {
                    ["start"] = _tsFrom < 0 ? (JToken) "live" : _tsFrom,
                    ["token"] = _token,
                    ["channel"] = _uid
                }.ToString();
                var myBytes = Encoding.UTF8.GetBytes(json);
                // Length is the byte count of the UTF-8 JSON sent.
                control.length = (uint)myBytes.Length;
                // Control is sent as tag type CONTROL.
                tag.control = control;
                tag.type = TagType.CONTROL;

                // The frame is 4 fixed bytes, the tag length and the body length as 4-byte
                // big-endian values, then the serialized tag and the JSON. For a 10-byte tag and
                // 50 bytes of JSON, the message is 72 bytes with length fields 10 and 50.
                using (var outputStream = new MemoryStream())
                {
                    Serializer.Serialize(outputStream, tag);
                    outputStream.Flush();
                    int headerLength = (int)outputStream.Length;
                    //first tag
                    outputStream.Write(myBytes, 0, myBytes.Length);
                    outputStream.Flush();
                    // GetBuffer returns the underlying array, which can be longer than the data,
                    // so only outputStream.Length bytes are copied below.
                    byte[] output = outputStream.GetBuffer();

                    byte[] headerMagicNumber = { 0xFE, 0xED, 0x5E, 0xED }; // creating array
                    // HostToNetworkOrder, followed by BitConverter.GetBytes in host order, puts
                    // the bytes in network order.
                    int tagHeaderLength = IPAddress.HostToNetworkOrder(headerLength);
                    int bodyHeaderLength = IPAddress.HostToNetworkOrder(myBytes.Length);
                    byte[] message2 = new byte[12 + outputStream.Length];//12 + length of data
                    Array.Copy(headerMagicNumber, 0, message2, 0, 4);
                    Array.Copy(BitConverter.GetBytes(tagHeaderLength), 0, message2, 4, 4);
                    Array.Copy(BitConverter.GetBytes(bodyHeaderLength), 0, message2, 8, 4);
                    Array.Copy(output, 0, message2, 12, (int)outputStream.Length);//arraycopy
                    _stream.Write(message2);
                    // Reached only when every write succeeded, so Open returns only for a fully
                    // negotiated connection.
                    _isConnectedHandle.Set();
                }
            }
        }

        /// <summary>
        /// Fields keep their references after closing; Dispose clears the client.
        /// </summary>
        public override void Close()
        {
            if (_stream != null)
            {
                _stream.Close();
            }

            if (_tcpClient != null) //maybe null, if no connection had been opened
            {
                _tcpClient.Close();
            }
        }

        public override bool IsValid()
        {
            return (_stream != null && _stream.CanRead && !TerminateEvent.WaitOne(0));
        }

        /// <summary>
        /// First waits, in 10 ms steps for up to 5 s, for the callback to set _stream, then fills
        /// the buffer with timed reads.
        /// </summary>
        public int Feed(byte[] buff, int size)
        {
            DateTime t = System.DateTime.Now;
            while (_stream == null)
            {
                Thread.Sleep(10);
                if (System.DateTime.Now - t > TimeSpan.FromMilliseconds(TcpProviderUrlopenTimeoutMs))
                {
                    throw new CoreException("E HTTPS01071 Connection timeout - unable to feed data");
                }
            }
            int retryCounter = 0;
            int retSize = 0;
            ulong debugStart = _hrTimer.GetMillisecondsUint();
            while (retSize < size && IsValid())
            {
                var result = (IAsyncResult)_stream.BeginRead(buff, retSize, size - retSize, null, null);
                if (WaitHandle.WaitAny(new[] { result.AsyncWaitHandle, TerminateEvent }, TcpProviderReadTimeoutMs) == 258)//index of timeout by WaitAny
                {
                    throw new CoreException("E TCP0107 Unable to feed data from stream - read timeout");
                }
                // On terminate the pending read is left to Close instead of waiting for its data.
                if (TerminateEvent.WaitOne(0))
                    break;

                // Zero-byte reads are counted for the whole call, and successful reads do not
                // reset the count. 400 of them, each followed by a 10 ms sleep, make the call
                // throw.
                int readed = _stream.EndRead(result);
                retSize += readed;
                if (readed == 0)
                {
                    ++retryCounter;
                    Thread.Sleep(10);
                }
                if (retryCounter >= 400)
                {
                    throw new CoreException("E TCP0103 Unable to feed data from stream - can't read");
                }
            }
            // Also throws after termination, because IsValid checks the terminate event.
            if (!IsValid())
            {
                throw new CoreException("E HTTP0101 Unable to feed data from invalid stream");
            }

            // Wall time of the read loop, not counting the wait for the stream.
            _readTimeConsumedMs += _hrTimer.GetMillisecondsUint() - debugStart;
            return retSize;

        }

        public override int Feed(byte[] buff)
        {
            return Feed(buff, buff.Length);
        }

        public override object Clone()
        {
            // The clone reuses this terminate event; the loader replaces it through
            // SetTerminateEvent after cloning.
            return new HttpsProtoProvider(Uri, _token + ":" + _uid, TerminateEvent);
        }

        /// <summary>
        /// Running total since Init; callers difference it themselves.
        /// </summary>
        public override ulong GetTimeConsumedMs() //last calculated charging load
        {
            return _readTimeConsumedMs;
        }

        /// <summary>
        /// Counts from Init or from the end of the last Open.
        /// </summary>
        public override ulong GetUptimeMs() //overall feed daemon uptime
        {
            return _hrTimer.GetMillisecondsUint() - _startupTime;
        }
    }
}
