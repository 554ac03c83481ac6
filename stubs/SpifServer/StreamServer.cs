// Stand-in for the cameras' and devices' stream servers that ZalneTo plays from: spif2 over HTTP
// (live and archive), over TCP (CONTROL "get" tag + JSON first), over the HTTPS upgrade, and RTSP
// (H.264 over RTP, TCP interleaved). It serves real H.264 from a test clip made by Debian's ffmpeg.
// A program and a library (reference stubs/SpifServer/SpifServer.csproj).
//
// Library API (namespace SpifServer):
//   var clip = H264Clip.Create();  // 320x240, 25 fps, 4 s, keyframe every second; cached in /tmp
//   var server = new StreamServer(Protocol.Http, new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0), clip)
//       { User = "u", Password = "p" }.Start();   // port 0: server.Port tells the one given
//   // client: http://u:p@127.0.0.1:{server.Port}/any/path?from={from}
//   server.Dispose();  // stops listening and drops the connections
// - Protocol.Http: GET on any path. The query value named FromParameter ("from") >= 0 plays the
//   archive from that Unix time; anything else plays live (pts from now). With User set, answers
//   401 (Basic) unless the credentials match. Then 200 and an endless spif2 body.
// - Protocol.Tcp: reads the client's CONTROL frame ({"k_token":..,"start":"live"}), then spif2.
// - Protocol.HttpsUpgrade: TLS with a self-signed certificate (made with openssl), reads the GET head
//   (CRLF or bare LF lines), answers 101, reads the CONTROL frame ({"start","token","channel"}), then
//   spif2. Tcp and HttpsUpgrade close a connection whose token differs from Token (when set); a
//   numeric "start" plays the archive from that time.
// - Protocol.Rtsp: OPTIONS/DESCRIBE/SETUP/PLAY/TEARDOWN on any path; RTP/AVP/TCP interleaved only.
// - DropAfterUnits > 0 closes each connection after that many frames (a source that drops).
// - CloseInHead: HttpsUpgrade closes each connection inside its 101 head, before the blank line.
// - Requests: the request lines, CONTROL JSON and RTSP request lines seen; Connections: accepted.
// - clip.WriteSpif2(stream, fromUnixSeconds, paced, maxUnits, stop) writes spif2 to any stream, e.g.
//   from a device stand-in's own HTTP handler; Spif2.Frame/StreamTag/EsTag/UnitTag build frames.
// Program: mono SpifServer.exe http|tcp|https|rtsp 127.0.0.1:PORT [--user U:P] [--token T] [--drop N]
//          mono SpifServer.exe file OUT.spif2 [SECONDS]   (writes a spif2 file of the clip)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SpifServer
{
    public enum Protocol { Http, Tcp, HttpsUpgrade, Rtsp }

    public sealed partial class StreamServer : IDisposable
    {
        private static X509Certificate2 _certificate;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _stopped;
        private int _connections;

        public Protocol Protocol { get; }
        public H264Clip Clip { get; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Token { get; set; }
        public string FromParameter { get; set; } = "from";
        public int DropAfterUnits { get; set; }
        public bool CloseInHead { get; set; }
        public List<string> Requests { get; } = new List<string>();
        public int Connections => _connections;
        public IPEndPoint EndPoint => (IPEndPoint) _listener.LocalEndpoint;
        public int Port => EndPoint.Port;

        public StreamServer(Protocol protocol, IPEndPoint endPoint, H264Clip clip)
        {
            Protocol = protocol;
            Clip = clip;
            _listener = new TcpListener(endPoint);
        }

        public static double UnixNow => (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        public StreamServer Start()
        {
            if (Protocol == Protocol.HttpsUpgrade)
                Certificate();
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "SpifServer " + Protocol }.Start();
            return this;
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
            lock (_clients)
                _clients.ForEach(c => c.Close());
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Interlocked.Increment(ref _connections);
                lock (_clients)
                    _clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                Stream s = client.GetStream();
                switch (Protocol)
                {
                    case Protocol.Http: ServeHttp(s); break;
                    case Protocol.Tcp: ServeControl(s); break;
                    case Protocol.HttpsUpgrade:
                        var ssl = new SslStream(s);
                        ssl.AuthenticateAsServer(Certificate());
                        var head = ReadHead(ssl);
                        Log(head[0]);
                        Write(ssl, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: spif2-proto\r\n" + (CloseInHead ? "" : "Connection: Upgrade\r\n\r\n"));
                        if (CloseInHead)
                            break;
                        ServeControl(ssl);
                        break;
                    case Protocol.Rtsp: ServeRtsp(s); break;
                }
            }
            catch (Exception)
            {
                // the client went away or the server stopped
            }
            finally
            {
                lock (_clients)
                    _clients.Remove(client);
                client.Close();
            }
        }

        private void ServeHttp(Stream s)
        {
            var head = ReadHead(s);
            Log(head[0]);
            var auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
            if (User != null && !head.Any(l => l.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase) && l.Substring(14).Trim() == auth))
            {
                Write(s, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"device\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }
            Write(s, "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
            var from = Regex.Match(head[0].Split(' ')[1], "[?&]" + Regex.Escape(FromParameter) + "=(-?[0-9.]+)");
            Stream(s, from.Success ? double.Parse(from.Groups[1].Value, CultureInfo.InvariantCulture) : -1);
        }

        private void ServeControl(Stream s)
        {
            var json = Encoding.UTF8.GetString(Spif2.ReadFrame(s, out _));
            Log(json);
            var token = Regex.Match(json, "\"(k_)?token\"\\s*:\\s*\"([^\"]*)\"");
            if (Token != null && token.Groups[2].Value != Token)
                return;
            var start = Regex.Match(json, "\"start\"\\s*:\\s*\"?(-?[0-9.]+)");
            Stream(s, start.Success ? double.Parse(start.Groups[1].Value, CultureInfo.InvariantCulture) : -1);
        }

        private void Stream(Stream s, double from)
        {
            Clip.WriteSpif2(s, from >= 0 ? from : UnixNow, true, DropAfterUnits, () => _stopped);
        }

        private void Log(string line)
        {
            lock (Requests)
                Requests.Add(line);
        }

        /// <summary>
        /// True when an Authorization value "Digest ..." (MD5, with or without qop) answers the
        /// challenge of this realm and nonce for the account. The other stand-in devices use it too.
        /// </summary>
        public static bool IsDigestAuthorized(string authorization, string method, string user, string password,
            string realm, string nonce)
        {
            if (authorization == null || !authorization.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
                return false;
            var fields = Regex.Matches(authorization.Substring(7), @"(\w+)=(?:""([^""]*)""|([^,\s]*))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            string Field(string key) => fields.TryGetValue(key, out var value) ? value : "";
            var ha1 = Md5($"{user}:{realm}:{password}");
            var ha2 = Md5($"{method}:{Field("uri")}");
            var expected = Field("qop") == ""
                ? Md5($"{ha1}:{nonce}:{ha2}")
                : Md5($"{ha1}:{nonce}:{Field("nc")}:{Field("cnonce")}:{Field("qop")}:{ha2}");
            return Field("username") == user && Field("nonce") == nonce && Field("response") == expected;
        }

        private static string Md5(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static void Write(Stream s, string text)
        {
            s.Write(Encoding.ASCII.GetBytes(text));
            s.Flush();
        }

        /// <summary>Reads header lines up to an empty line; null if the peer closed first.</summary>
        public static List<string> ReadHead(Stream s, int firstByte = -1)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            for (var b = firstByte < 0 ? s.ReadByte() : firstByte; ; b = s.ReadByte())
            {
                if (b < 0)
                    return null;
                if (b != '\n')
                {
                    if (b != '\r')
                        line.Append((char) b);
                    continue;
                }
                if (line.Length == 0)
                    return lines;
                lines.Add(line.ToString());
                line.Clear();
            }
        }

        /// <summary>A self-signed certificate for localhost, made once with openssl.</summary>
        private static X509Certificate2 Certificate()
        {
            lock (typeof(StreamServer))
            {
                if (_certificate != null)
                    return _certificate;
                var dir = Path.Combine(Path.GetTempPath(), "spifserver-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                try
                {
                    Run("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=localhost -days 30", dir);
                    // Mono's TLS reads only the older PKCS#12 ciphers.
                    Run("pkcs12 -export -inkey key.pem -in cert.pem -out cert.pfx -passout pass:spif -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1", dir);
                    return _certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(dir, "cert.pfx")), "spif");
                }
                finally
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        private static void Run(string opensslArgs, string dir)
        {
            var info = new ProcessStartInfo("openssl", opensslArgs) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new IOException("openssl failed: " + opensslArgs);
            }
        }

        public static int Main(string[] args)
        {
            var named = new Dictionary<string, string>();
            for (var i = 2; i + 1 < args.Length; i += 2)
                named[args[i]] = args[i + 1];
            if (args.Length >= 2 && args[0] == "file")
            {
                var clip = H264Clip.Create();
                var seconds = args.Length > 2 ? int.Parse(args[2]) : 4;
                using (var f = File.Create(args[1]))
                    clip.WriteSpif2(f, UnixNow, false, seconds * clip.Fps);
                Console.WriteLine("wrote {0}: {1} s of {2}x{3} H.264 in spif2", args[1], seconds, clip.Width, clip.Height);
                return 0;
            }
            var protocols = new Dictionary<string, Protocol> { ["http"] = Protocol.Http, ["tcp"] = Protocol.Tcp, ["https"] = Protocol.HttpsUpgrade, ["rtsp"] = Protocol.Rtsp };
            if (args.Length < 2 || !protocols.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: SpifServer.exe http|tcp|https|rtsp IP:PORT [--user U:P] [--token T] [--drop N]\n       SpifServer.exe file OUT.spif2 [SECONDS]");
                return 2;
            }
            var colon = args[1].LastIndexOf(':');
            var endPoint = new IPEndPoint(IPAddress.Parse(args[1].Substring(0, colon)), int.Parse(args[1].Substring(colon + 1)));
            var user = named.TryGetValue("--user", out var u) ? u.Split(new[] { ':' }, 2) : null;
            var server = new StreamServer(protocols[args[0]], endPoint, H264Clip.Create())
            {
                User = user?[0],
                Password = user?.ElementAtOrDefault(1),
                Token = named.TryGetValue("--token", out var t) ? t : null,
                DropAfterUnits = named.TryGetValue("--drop", out var d) ? int.Parse(d) : 0
            }.Start();
            Console.WriteLine("{0} stand-in on {1}", server.Protocol, server.EndPoint);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
