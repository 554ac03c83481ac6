/*
 * Reads a tag stream from a TCP server. Open connects within five seconds, then sends one control
 * tag framed the same way Spif2Demuxer reads tags: the 0xFEED5EED marker, the big-endian header
 * size and payload size, then the serialized Tag followed by a JSON payload. Feed then fills
 * caller buffers from the socket stream, using per-read timeouts, and the terminate event can end
 * any wait. Time spent connecting and reading is summed for GetTimeConsumedMs, and uptime counts
 * from construction or from the last Open.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using spif;
using Stream = System.IO.Stream;

namespace ZalneTo
{
	internal class TcpProvider : BaseProvider
	{
		public const int TcpProvBuffSize = 524288;
		public const int TcpProviderUrlopenTimeoutMs = 5000;
		public const int TcpProviderReadTimeoutMs = 5000;

		private Stream _stream;
		private TcpClient _tcpClient;

		// both HRT and TCP provider uses it
		private Timestamps _hrTimer;
		/// <summary>
		/// Taken from the shared Timestamps singleton in Init and again at the end of Open.
		/// </summary>
		private UInt64 _startupTime;
		private UInt64 _readTimeConsumedMs;
		private string _token;

		public TcpProvider(string uri, EventWaitHandle terminateEvent) : base(uri, terminateEvent)
		{
			var nuri = new Uri(uri);
			if (!string.IsNullOrEmpty(nuri.UserInfo))
				Init($"tcp://{nuri.Host}:{nuri.Port}", nuri.UserInfo);
			else
				Init(uri, null);
		}
		
		public TcpProvider(string uri, string token, EventWaitHandle terminateEvent) : base(uri, terminateEvent)
		{
		    Init(uri, token);
		}

		private void Init(string uri, string token)
		{
			Uri = uri;
			_token = token;
			_hrTimer = Timestamps.Instance(); // singleton
			_startupTime = _hrTimer.GetMillisecondsUint();
			_readTimeConsumedMs = 0;
		}
		
		public override void Dispose()
		{
			LogSender._Log("I HTTP2902 CTcpProvider::~dtor() called for instance {0}", GetHashCode());
        	Close();

        	if (_tcpClient != null)
        	{
        		_tcpClient.Close();
        		_tcpClient = null;
            }
		}
	    
		/// <summary>
		/// Must run before Feed, since it creates _stream and _tcpClient.
		/// </summary>
		public override void Open(double tsFrom)
		{
		   _stream = OpenGetstream();

           // send control tag, according to the spif  will not be available in http mode
           var tag = new Tag();
           var con = new Control
           {
               cname = "get",
               cobject = true
           };

           // The token and start travel as JSON in the control tag payload: "live", or the archive's
           // start time in Unix seconds.
           var jsondata = new JObject { ["k_token"] = _token, ["start"] = tsFrom < 0 ? (JToken) "live" : tsFrom };
           var cname = jsondata.ToString();
           var name = Encoding.UTF8.GetBytes(cname);
           // The length is that of the UTF-8 payload sent.
           con.length = (uint)name.Length;
           tag.control = con;
           tag.type = TagType.CONTROL;
           using (var memoryStream = new MemoryStream())
           {
               ProtoBuf.Serializer.Serialize(memoryStream, tag);
               memoryStream.Flush();
               // The header size is taken before the payload is appended, so it covers only the
               // serialized Tag.
               int headerSize = (int)memoryStream.Length;

               // write data
               memoryStream.Write(name, 0, name.Length);
               memoryStream.Flush();

               // GetBuffer may return an array larger than what was written, so only
               // memoryStream.Length bytes are sent: the header followed by the payload.
               var rawheader = memoryStream.GetBuffer();
               byte[] sign = { 0xFE, 0xED, 0x5E, 0xED };  // tag
               int headerNetwotkOrder = IPAddress.HostToNetworkOrder(headerSize);
               int dataNetworkOrder = IPAddress.HostToNetworkOrder(name.Length);
               // The four sends go out in this order, matching the layout that the demuxer's
               // TagFeed expects.
               _tcpClient.Client.Send(sign, 4, SocketFlags.None);
               _tcpClient.Client.Send(BitConverter.GetBytes(headerNetwotkOrder), 4, SocketFlags.None);
               _tcpClient.Client.Send(BitConverter.GetBytes(dataNetworkOrder), 4, SocketFlags.None);
               _tcpClient.Client.Send(rawheader, (int)memoryStream.Length, SocketFlags.None);
           }
           // Uptime restarts once the request has been sent.
           _startupTime = _hrTimer.GetMillisecondsUint();
		}

		public override void Close()
		{
			if (_stream != null)
				_stream.Close();
		}

		/// <summary>
		/// Returns false once the terminate event is set, even if the stream could still be read.
		/// </summary>
		public override bool IsValid()
		{
			return _stream != null && _stream.CanRead && !TerminateEvent.WaitOne(0);
		}

		/// <summary>
		/// Returns only after size bytes have been read. A five-second wait with no data throws.
		/// 400 empty reads, each followed by a 10 ms sleep, also throw. A terminate during a read
		/// breaks out of the loop and then throws, because the provider is no longer valid.
		/// </summary>
		public int Feed(byte[] buff, int size)
		{
			int retriesCount = 0;
			int readSize = 0;
			var startConsume = _hrTimer.GetMillisecondsUint();
			while ((readSize < size) && IsValid())
			{
				var ar = _stream.BeginRead(buff, readSize, size - readSize, null, null);
				var waitResult = WaitHandle.WaitAny(new WaitHandle[] { ar.AsyncWaitHandle, TerminateEvent }, TcpProviderReadTimeoutMs);
				if (waitResult == WaitHandle.WaitTimeout)
				{
					throw new CoreException($"E TCP0107 Unable to feed data from stream - read timeout");
				}
				// On terminate the pending read is left to Close instead of waiting for its data.
				if (TerminateEvent.WaitOne(0))
					break;
				var rsize = _stream.EndRead(ar);
				if (rsize == 0)
				{
					retriesCount++;
					Thread.Sleep(10);
				}
				if (retriesCount >= 400)
					throw new CoreException($"E TCP0103 Unable to feed data from stream - can't read");
				readSize += rsize;
			}
			if (!IsValid())
				throw new CoreException("E HTTP0101 Unable to feed data from invalid stream");
			
			// Only reads that complete add their elapsed time to the consumed total.
			_readTimeConsumedMs += _hrTimer.GetMillisecondsUint() - startConsume;
			return readSize;
		}

		public override int Feed(byte[] buff)
		{
			return Feed(buff, buff.Length);
		}

		/// <summary>
		/// The copy keeps the URI and token but has no terminate event and no connection until Open
		/// is called.
		/// </summary>
		public override object Clone()
		{
			return new TcpProvider(Uri, _token, null);
		}

		public override UInt64 GetTimeConsumedMs()
		{
			return _readTimeConsumedMs;
		}

		public override UInt64 GetUptimeMs()
		{
			return _hrTimer.GetMillisecondsUint() - _startupTime;
		}
		
	    /// <summary>
	    /// The connect waits on both the connect result and the terminate event. On a timeout or a
	    /// terminate, the client is closed and cleared before throwing, and EndConnect rethrows any
	    /// connect error.
	    /// </summary>
	    private Stream OpenGetstream()
		{
			var uri = new Uri(Uri);
			LogSender._Log("I TCP2001 Opening host: {0}", Uri);
			var startOpen = _hrTimer.GetMillisecondsUint();
			_tcpClient = new TcpClient();
			var tcpAsyncResult = _tcpClient.BeginConnect(uri.Host, uri.Port, null, null);
			
			if (WaitHandle.WaitAny(new WaitHandle[] { tcpAsyncResult.AsyncWaitHandle, TerminateEvent }, TcpProviderUrlopenTimeoutMs) == WaitHandle.WaitTimeout)
			{
				_tcpClient.Close();
				_tcpClient = null;
				throw new CoreException($"E TCP0124 connect aborted - wait timeout handled");
			}

			if (TerminateEvent.WaitOne(0))
			{
				_tcpClient.Close();
				_tcpClient = null;
				throw new CoreException($"E TCP0123 connect aborted - terminate event handled");
			}
			_tcpClient.EndConnect(tcpAsyncResult);

			// Connect time counts toward the consumed total along with read time.
			_readTimeConsumedMs += _hrTimer.GetMillisecondsUint() - startOpen;
			LogSender._Log("I TCP2002 Host successfully opened");
			return _tcpClient.GetStream();
		}
	}
}
