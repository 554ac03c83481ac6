// Stand-in for an IP recording device ("IP PAK") that DordaVio registers, polls, switches and
// downloads from. A program and a library (reference stubs/IpDevice/IpDevice.csproj).
//   var device = new Device(IPAddress.Parse("127.0.0.21"), "pak-21") { User = "u", Password = "p",
//       AdvertTo = new IPEndPoint(IPAddress.Loopback, 31337) }.Start();
// - Adverts: every AdvertEvery (and on SendAdvert) a UDP datagram {"<fqdn>": {fqdn, ipaddress,
//   api_version, cameras, grabber}} to AdvertTo.
// - HTTP on Address:Port (8080, the port the client code fixes), every call under Digest
//   authentication (MD5, qop=auth) when User is set. Paths under /api/v2:
//   GET monitoring.json; GET system/time {"time"}; POST recording/manual {"enabled","duration"};
//   PATCH meta (merged into Meta); GET storage/minutes/{channel}?from=&to= (list of
//   {channel,timestamp,path}); GET storage/minutes/{channel}/{unix}.spif (that minute as spif2);
//   GET storage/intervals/{channel} ({first,last} runs of stored minutes);
//   GET spif/{channel}[?from=unix] (endless spif2, live when from is missing or negative).
// - Refusal: with RefuseWith set, recording/manual and meta answer {"status":"error","errmsg":..}.
// - Stored: per channel, the unix starts of the minutes it holds (StoreMinutes, Cleanup).
// Program: mono IpDevice.exe ADDRESS --advert-to HOST:PORT [--fqdn F] [--user U:P]
//          [--minutes N (stored minutes before now)] [--refuse TEXT]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SpifServer;

namespace IpDevice
{
    public sealed class Device : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly UdpClient _advertSocket;
        private const string Realm = "ipdevice";
        private readonly string _nonce = Guid.NewGuid().ToString("N");
        private readonly Timer _advertTimer;
        private readonly object _lock = new object();
        private H264Clip _clip;
        private long _manualUntil;
        private volatile bool _stopped;

        public IPAddress Address { get; }
        public int Port { get; }
        public string Fqdn { get; }
        public string User { get; set; }
        public string Password { get; set; }
        public IPEndPoint AdvertTo { get; set; }
        public TimeSpan AdvertEvery { get; set; } = TimeSpan.FromSeconds(5);
        public string RefuseWith { get; set; }
        public string Place { get; set; } = "Hall";
        public string RoomNumber { get; set; } = "12";
        public double DiskFreeGb { get; set; } = 40;
        public string[] Channels { get; }
        public Dictionary<string, SortedSet<long>> Stored { get; } = new Dictionary<string, SortedSet<long>>();
        public JObject Meta { get; } = new JObject();
        public List<string> Requests { get; } = new List<string>();

        public Device(IPAddress address, string fqdn, int port = 8080)
        {
            Address = address;
            Fqdn = fqdn;
            Port = port;
            Channels = new[] { fqdn + "-main", fqdn + "-sub" };
            foreach (var channel in Channels)
                Stored[channel] = new SortedSet<long>();
            _listener = new TcpListener(address, port);
            _advertSocket = new UdpClient(new IPEndPoint(address, 0));
            _advertTimer = new Timer(_ => SendAdvert());
        }

        public static long UnixNow => (long) StreamServer.UnixNow;
        public bool IsManualRecording => Interlocked.Read(ref _manualUntil) > UnixNow;

        public Device Start()
        {
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "IpDevice " + Address }.Start();
            _advertTimer.Change(TimeSpan.Zero, AdvertEvery);
            return this;
        }

        public void Dispose()
        {
            _stopped = true;
            _advertTimer.Dispose();
            _listener.Stop();
            _advertSocket.Close();
        }

        /// <summary>Stores count whole minutes from the one holding fromUnix on every channel.</summary>
        public void StoreMinutes(long fromUnix, int count)
        {
            lock (_lock)
                foreach (var minutes in Stored.Values)
                    for (var i = 0; i < count; i++)
                        minutes.Add(fromUnix / 60 * 60 + i * 60);
        }

        /// <summary>Drops every stored minute, as a cleanup of the storage does.</summary>
        public void Cleanup()
        {
            lock (_lock)
                foreach (var minutes in Stored.Values)
                    minutes.Clear();
        }

        public void SendAdvert()
        {
            if (AdvertTo == null || _stopped)
                return;
            var info = new JArray(Channels.Select((c, i) => new JObject
                { ["channel"] = c, ["view_id"] = 1, ["plugged"] = true, ["is_broadcasting"] = true }));
            var advert = new JObject
            {
                [Fqdn] = new JObject
                {
                    ["fqdn"] = Fqdn, ["ipaddress"] = Address.ToString(), ["api_version"] = "Api2",
                    ["cameras"] = new JObject { ["info"] = info },
                    ["grabber"] = new JObject { ["place"] = Place, ["room_number"] = RoomNumber, ["msk_offset"] = 0 }
                }
            };
            var data = Encoding.UTF8.GetBytes(advert.ToString());
            try { _advertSocket.Send(data, data.Length, AdvertTo); } catch (Exception) { }
        }

        private JObject Monitoring()
        {
            var manual = IsManualRecording;
            return new JObject
            {
                ["type"] = "ip-pak", ["fqdn"] = Fqdn, ["ip"] = Address.ToString(),
                ["channels"] = new JArray(Channels.Select(c => new JObject
                    { ["channel"] = c, ["stream"] = c.Substring(c.LastIndexOf('-') + 1), ["view_id"] = 1, ["plugged"] = true })),
                ["broadcast.main"] = true, ["record.main"] = manual, ["manual_record.main"] = manual,
                ["is_upstream_connected"] = false, ["disk_free_gb"] = DiskFreeGb, ["disk_total_gb"] = 64,
                ["place"] = Place, ["room_number"] = RoomNumber,
                ["grabber_messages"] = new JObject { ["info"] = new JArray(), ["error"] = new JArray() }
            };
        }

        private void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var s = client.GetStream();
                    var head = StreamServer.ReadHead(s);
                    if (head == null || head.Count == 0)
                        return;
                    var parts = head[0].Split(' ');
                    var length = head.Select(l => Regex.Match(l, @"^Content-Length:\s*(\d+)", RegexOptions.IgnoreCase))
                        .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)).FirstOrDefault();
                    var body = new byte[length];
                    for (var read = 0; read < length;)
                        read += s.Read(body, read, length - read);
                    lock (Requests)
                        Requests.Add(parts[0] + " " + parts[1]);
                    if (User != null && !IsAuthorized(parts[0], head))
                    {
                        Respond(s, "401 Unauthorized", "text/plain", new byte[0],
                            $"WWW-Authenticate: Digest realm=\"{Realm}\", nonce=\"{_nonce}\", qop=\"auth\", algorithm=MD5\r\n");
                        return;
                    }
                    Handle(s, parts[0], parts[1], Encoding.UTF8.GetString(body));
                }
                catch (Exception)
                {
                    // the client went away or the device stopped
                }
            }
        }

        private void Handle(Stream s, string method, string target, string body)
        {
            var path = target.Split('?')[0];
            var query = target.Contains('?') ? target.Substring(target.IndexOf('?') + 1).Split('&')
                .Select(p => p.Split('=')).ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1]) : "") : new Dictionary<string, string>();
            Match m;
            if (method == "GET" && path == "/api/v2/monitoring.json")
                Json(s, Monitoring());
            else if (method == "GET" && path == "/api/v2/system/time")
                Json(s, new JObject { ["time"] = UnixNow });
            else if (method == "POST" && path == "/api/v2/recording/manual")
            {
                var manual = JObject.Parse(body);
                if (RefuseWith == null)
                    Interlocked.Exchange(ref _manualUntil, manual.Value<bool?>("enabled") == true ? UnixNow + manual.Value<int>("duration") : 0);
                Json(s, Status());
            }
            else if (method == "PATCH" && path == "/api/v2/meta")
            {
                if (RefuseWith == null)
                    lock (_lock)
                        Meta.Merge(JObject.Parse(body), new JsonMergeSettings { MergeNullValueHandling = MergeNullValueHandling.Merge });
                Json(s, Status());
            }
            else if (method == "GET" && (m = Regex.Match(path, "^/api/v2/storage/minutes/([^/]+)$")).Success && Stored.ContainsKey(m.Groups[1].Value))
            {
                var from = long.Parse(query.TryGetValue("from", out var f) ? f : "0");
                var to = long.Parse(query.TryGetValue("to", out var t) ? t : "-1");
                lock (_lock)
                    Json(s, new JArray(Stored[m.Groups[1].Value].Where(x => x + 60 > from && (to < 0 || x <= to))
                        .Select(x => new JObject { ["channel"] = m.Groups[1].Value, ["timestamp"] = x, ["path"] = x + ".spif" })));
            }
            else if (method == "GET" && (m = Regex.Match(path, @"^/api/v2/storage/minutes/([^/]+)/(\d+)\.spif$")).Success && IsStored(m.Groups[1].Value, long.Parse(m.Groups[2].Value)))
            {
                var minute = new MemoryStream();
                Clip().WriteSpif2(minute, long.Parse(m.Groups[2].Value), false, Clip().Fps * 60);
                Respond(s, "200 OK", "application/octet-stream", minute.ToArray());
            }
            else if (method == "GET" && (m = Regex.Match(path, "^/api/v2/storage/intervals/([^/]+)$")).Success && Stored.ContainsKey(m.Groups[1].Value))
                Json(s, Intervals(m.Groups[1].Value));
            else if (method == "GET" && (m = Regex.Match(path, "^/api/v2/spif/([^/]+)$")).Success && Stored.ContainsKey(Uri.UnescapeDataString(m.Groups[1].Value)))
            {
                var from = query.TryGetValue("from", out var f) ? double.Parse(f, CultureInfo.InvariantCulture) : -1;
                Write(s, "HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
                Clip().WriteSpif2(s, from >= 0 ? from : UnixNow, true, 0, () => _stopped);
            }
            else
                Respond(s, "404 Not Found", "text/plain", Encoding.UTF8.GetBytes("not found"));
        }

        private JObject Status()
        {
            return RefuseWith == null
                ? new JObject { ["status"] = "ok" }
                : new JObject { ["status"] = "error", ["errmsg"] = RefuseWith };
        }

        private bool IsStored(string channel, long minute)
        {
            lock (_lock)
                return Stored.TryGetValue(channel, out var minutes) && minutes.Contains(minute);
        }

        /// <summary>Runs of consecutive stored minutes: first minute start to last minute end.</summary>
        private JArray Intervals(string channel)
        {
            var result = new JArray();
            lock (_lock)
            {
                long first = -1, last = -1;
                foreach (var minute in Stored[channel].Concat(new[] { long.MaxValue }))
                {
                    if (first >= 0 && minute != last + 60)
                    {
                        result.Add(new JObject { ["first"] = first, ["last"] = last + 60 });
                        first = -1;
                    }
                    if (first < 0)
                        first = minute;
                    last = minute;
                }
            }
            return result;
        }

        private H264Clip Clip()
        {
            lock (_lock)
                return _clip ?? (_clip = H264Clip.Create());
        }

        private bool IsAuthorized(string method, List<string> head)
        {
            var header = head.FirstOrDefault(l => l.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))?.Substring(14).Trim();
            return StreamServer.IsDigestAuthorized(header, method, User, Password, Realm, _nonce);
        }

        private static void Json(Stream s, JToken json)
        {
            Respond(s, "200 OK", "application/json", Encoding.UTF8.GetBytes(json.ToString()));
        }

        private static void Respond(Stream s, string status, string type, byte[] body, string extraHeaders = "")
        {
            Write(s, $"HTTP/1.1 {status}\r\n{extraHeaders}Content-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        private static void Write(Stream s, string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
            s.Flush();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !IPAddress.TryParse(args[0], out var address))
            {
                Console.Error.WriteLine("usage: IpDevice.exe ADDRESS --advert-to HOST:PORT [--fqdn F] [--user U:P] [--minutes N] [--refuse TEXT]");
                return 2;
            }
            string Option(string name) => Array.IndexOf(args, name) is var i && i > 0 && i + 1 < args.Length ? args[i + 1] : null;
            var device = new Device(address, Option("--fqdn") ?? "pak-" + address.ToString().Replace('.', '-'))
            {
                RefuseWith = Option("--refuse")
            };
            if (Option("--user") is string account)
            {
                device.User = account.Split(':')[0];
                device.Password = account.Substring(account.IndexOf(':') + 1);
            }
            if (Option("--advert-to") is string target)
            {
                var colon = target.LastIndexOf(':');
                device.AdvertTo = new IPEndPoint(IPAddress.Parse(target.Substring(0, colon)), int.Parse(target.Substring(colon + 1)));
            }
            var count = int.Parse(Option("--minutes") ?? "0");
            device.StoreMinutes(UnixNow - count * 60, count);
            device.Start();
            Console.WriteLine($"IP device {device.Fqdn} on http://{address}:{device.Port}/api/v2, adverts to {device.AdvertTo}; Enter stops");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            device.Dispose();
            return 0;
        }
    }
}
