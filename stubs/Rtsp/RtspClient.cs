// Stub: stands in for the outside RTSP client library (Rtsp); only the members SimplyRtspClient uses:
// a TCP connection, requests sent with CSeq, replies read (status line, headers, body skipped by
// Content-Length) and handed to MessageReceived.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Rtsp.Messages;

namespace Rtsp
{
  public class RtspChunkEventArgs : EventArgs
  {
    public RtspChunkEventArgs(RtspMessage message)
    {
      Message = message;
    }

    public RtspMessage Message { get; }
  }

  public class RtspTcpTransport : IDisposable
  {
    const int DefaultRtspPort = 554;
    readonly TcpClient _client;

    public RtspTcpTransport(string host, int port)
    {
      try
      {
        // A host that cannot be reached leaves this transport unconnected: Connected is false and
        // GetStream fails. The library's constructor instead lets the connect error through.
        _client = new TcpClient(host, port > 0 ? port : DefaultRtspPort);
      }
      catch (SocketException)
      {
      }
    }

    public bool Connected => _client != null && _client.Connected;

    public Stream GetStream() => _client.GetStream();

    public void Dispose()
    {
      _client?.Close();
    }
  }

  public class RtspListener : IDisposable
  {
    readonly RtspTcpTransport _transport;
    readonly object _sendLock = new object();
    int _sequence;

    public event EventHandler<RtspChunkEventArgs> MessageReceived;

    public RtspListener(RtspTcpTransport transport)
    {
      _transport = transport;
    }

    public void Start()
    {
      new Thread(ReadReplies) { IsBackground = true, Name = "RtspListener" }.Start();
    }

    public bool SendMessage(RtspMessage message)
    {
      // Only requests go out; any other message gives false without being written, unlike the
      // library, which sends responses too.
      if (!(message is RtspRequest request)) return false;
      try
      {
        lock (_sendLock)
        {
          request.Headers["CSeq"] = (++_sequence).ToString();
          var bytes = Encoding.UTF8.GetBytes(request.ToText());
          _transport.GetStream().Write(bytes, 0, bytes.Length);
        }
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    void ReadReplies()
    {
      try
      {
        var stream = _transport.GetStream();
        string line;
        while ((line = ReadLine(stream)) != null)
        {
          if (line.Length == 0) continue;
          var startLine = line.Split(new[] { ' ' }, 3);
          RtspMessage message;
          if (startLine[0].StartsWith("RTSP/"))
          {
            message = new RtspResponse
            {
              ReturnCode = int.Parse(startLine[1]),
              ReturnMessage = startLine.Length > 2 ? startLine[2] : ""
            };
          }
          else
          {
            message = new RtspRequest { Method = startLine[0] };
          }

          while (!string.IsNullOrEmpty(line = ReadLine(stream)))
          {
            var colon = line.IndexOf(':');
            if (colon > 0) message.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
          }

          if (message.Headers.TryGetValue("Content-Length", out var length))
          {
            var body = new byte[int.Parse(length)];
            for (int read = 0, n; read < body.Length; read += n)
            {
              if ((n = stream.Read(body, read, body.Length - read)) <= 0) return;
            }
          }

          MessageReceived?.Invoke(this, new RtspChunkEventArgs(message));
        }
      }
      catch (Exception)
      {
        // The connection closed or sent something that is not RTSP: the listener stops.
      }
    }

    static string ReadLine(Stream stream)
    {
      var line = new StringBuilder();
      int b;
      while ((b = stream.ReadByte()) >= 0 && b != '\n')
      {
        if (b != '\r') line.Append((char)b);
      }
      return b < 0 && line.Length == 0 ? null : line.ToString();
    }

    public void Dispose()
    {
      _transport.Dispose();
    }
  }
}
