// Stand-in for the violations server (outside the project) that the client's SyncClient signs in to,
// syncs and updates violations on, with Basic authentication. A program and a library (reference
// stubs/ViolationsServer/ViolationsServer.csproj):
//   var server = new ViolationsServer.Server("http://127.0.0.41:8041/").Start();
//   server.AddAccount("ppe42", "secret", "0042");
//   int id = server.Add(new JObject { ["channel_id"] = .., ["start_at"] = .., ["incident_type"] = "talk", ["point_code"] = "0042" });
// Paths (the client's settings GetUserInfoUri, RemoteViolationsUri, UpdateViolationsUri name them):
// - GET /users/current.json: {"current_user":{"login","point_code"}} of the signed-in account.
// - GET /circstatistic/markers.json: the violations of the account's point as one object keyed by
//   id: {"17": {"id":17, "channel_id", "start_at", "incident_type", "point_code", "resolve_state", ..}}.
// - PUT /circstatistic/markers/{id}.json with {"resolve_state_event", "resolution",
//   "ppe_resolve_comment"}: "resolve_ppe" moves a "new" violation to "resolved_ppe" with a known
//   resolution and the comment (stamping ppe_resolved_at and ppe_resolver); "return_ppe" moves a
//   "resolved_ppe" one back to "new". Answers the violation; 404 for an unknown id or another
//   point's, 422 for an event that doesn't fit the state or an unknown resolution.
// - Any request without a known account's Basic credentials: 401 with WWW-Authenticate: Basic.
// Program: mono ViolationsServer.exe http://127.0.0.41:8041/ --user U:P:POINT [--violations FILE]
//          (FILE: a JSON array of violations; one without "id" gets the next free id)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ViolationsServer
{
    public sealed class Server : IDisposable
    {
        private static readonly string[] Resolutions = { "not_confirmed", "member_warned", "member_removed", "resolved" };
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, Tuple<string, string>> _accounts = new Dictionary<string, Tuple<string, string>>();
        private readonly SortedDictionary<int, JObject> _violations = new SortedDictionary<int, JObject>();
        private int _nextId = 1;

        public Server(string prefix)
        {
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
        }

        public Server Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true, Name = "ViolationsServer" }.Start();
            return this;
        }

        public void Dispose()
        {
            _listener.Close();
        }

        public void AddAccount(string user, string password, string pointCode)
        {
            lock (_lock)
                _accounts[user] = Tuple.Create(password, pointCode);
        }

        /// <summary>Stores a violation ("new" unless it has a resolve_state) and gives its id.</summary>
        public int Add(JObject violation)
        {
            lock (_lock)
            {
                var id = violation.Value<int?>("id") ?? _nextId;
                _nextId = Math.Max(_nextId, id + 1);
                violation["id"] = id;
                if (violation["resolve_state"] == null)
                    violation["resolve_state"] = "new";
                _violations[id] = violation;
                return id;
            }
        }

        public JObject Get(int id)
        {
            lock (_lock)
                return (JObject) _violations[id].DeepClone();
        }

        private void Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var status = 200;
            JToken answer;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                lock (_lock)
                    answer = Answer(context.Request, body, ref status);
            }
            catch (Exception e)
            {
                status = 400;
                answer = Error(e.Message);
            }
            var response = context.Response;
            if (status == 401)
                response.AddHeader("WWW-Authenticate", "Basic realm=\"violations\"");
            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            try
            {
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // the client went away
            }
        }

        private JToken Answer(HttpListenerRequest request, string body, ref int status)
        {
            var user = SignedIn(request.Headers["Authorization"]);
            if (user == null)
            {
                status = 401;
                return Error("wrong login or password");
            }
            var point = _accounts[user].Item2;
            var path = request.Url.AbsolutePath;
            Match m;
            if (request.HttpMethod == "GET" && path == "/users/current.json")
                return new JObject { ["current_user"] = new JObject { ["login"] = user, ["point_code"] = point } };
            if (request.HttpMethod == "GET" && path == "/circstatistic/markers.json")
                return new JObject(_violations.Values.Where(v => (string) v["point_code"] == point)
                    .Select(v => new JProperty(v["id"].ToString(), v.DeepClone())));
            if (request.HttpMethod == "PUT" && (m = Regex.Match(path, @"^/circstatistic/markers/(\d+)\.json$")).Success)
            {
                if (!_violations.TryGetValue(int.Parse(m.Groups[1].Value), out var violation) || (string) violation["point_code"] != point)
                {
                    status = 404;
                    return Error("no such violation");
                }
                var update = JObject.Parse(body);
                var state = (string) violation["resolve_state"];
                switch ((string) update["resolve_state_event"])
                {
                    case "resolve_ppe" when state == "new" && Resolutions.Contains((string) update["resolution"]):
                        violation["resolve_state"] = "resolved_ppe";
                        violation["resolution"] = (string) update["resolution"];
                        violation["ppe_resolve_comment"] = (string) update["ppe_resolve_comment"] ?? "";
                        violation["ppe_resolved_at"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        violation["ppe_resolver"] = user;
                        return violation.DeepClone();
                    case "return_ppe" when state == "resolved_ppe":
                        violation["resolve_state"] = "new";
                        violation["ppe_resolved_at"] = null;
                        return violation.DeepClone();
                }
                status = 422;
                return Error($"cannot apply '{update["resolve_state_event"]}' with resolution '{update["resolution"]}' to a '{state}' violation");
            }
            status = 404;
            return Error("not found");
        }

        /// <summary>The account whose Basic credentials the header carries, or null.</summary>
        private string SignedIn(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
            var colon = pair.IndexOf(':');
            if (colon < 0)
                return null;
            var user = pair.Substring(0, colon);
            return _accounts.TryGetValue(user, out var account) && account.Item1 == pair.Substring(colon + 1) ? user : null;
        }

        private static JObject Error(string text)
        {
            return new JObject { ["error"] = text };
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !args[0].StartsWith("http://"))
            {
                Console.Error.WriteLine("usage: ViolationsServer.exe http://ADDRESS:PORT/ --user U:P:POINT [--user ...] [--violations FILE]");
                return 2;
            }
            var server = new Server(args[0]);
            for (var i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--user")
                {
                    var parts = args[i + 1].Split(':');
                    server.AddAccount(parts[0], parts[1], parts.Length > 2 ? parts[2] : "");
                }
                else if (args[i] == "--violations")
                    foreach (JObject violation in JArray.Parse(File.ReadAllText(args[i + 1])))
                        server.Add(violation);
            }
            server.Start();
            Console.WriteLine($"Violations server on {args[0]}; Enter stops");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            server.Dispose();
            return 0;
        }
    }
}
