using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordaVio.Api2
{
    /// <summary>
    /// JSON client of a device's HTTP API (http://ip:8080/api/v2). One client per device and
    /// account is shared by all callers, so Dispose leaves its connection open.
    /// </summary>
    public class Api2Client : IDisposable
    {
        private static readonly Dictionary<string, Api2Client> Clients = new Dictionary<string, Api2Client>();
        private static readonly HttpMethod Patch = new HttpMethod("PATCH");

        public static Stream_type StreamType { get; set; } = Stream_type.Main;

        private readonly HttpClient _http;
        private readonly string _user;
        private readonly string _password;

        public string BaseUrl { get; }

        private Api2Client(Uri baseUri, string user, string password)
        {
            BaseUrl = baseUri.ToString().TrimEnd('/');
            _user = user ?? "";
            _password = password ?? "";
            _http = new HttpClient(new HttpClientHandler { Credentials = new NetworkCredential(_user, _password) })
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        public static Api2Client Instantiate(Uri baseUri, string user, string password)
        {
            var key = baseUri + "|" + user + "|" + password;
            lock (Clients)
            {
                if (!Clients.TryGetValue(key, out var client))
                {
                    Clients[key] = client = new Api2Client(baseUri, user, password);
                }
                return client;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The spif2 stream of a channel: live when from is null, otherwise from that unix second
        /// (or the "{from}" placeholder the player fills in); the account goes in the user-info
        /// part when withCredentials is set.
        /// </summary>
        public string GetSpifStreamUriText(string from, string streamId, bool withCredentials)
        {
            var uri = new Uri(BaseUrl);
            var account = withCredentials
                ? Uri.EscapeDataString(_user) + ":" + Uri.EscapeDataString(_password) + "@"
                : "";
            return $"{uri.Scheme}://{account}{uri.Authority}{uri.AbsolutePath}/spif/{Uri.EscapeDataString(streamId)}" +
                   (from != null ? "?from=" + from : "");
        }

        public Task<JObject> GetMonitoringAsync(CancellationToken cancellationToken = default)
        {
            return SendAsync<JObject>(HttpMethod.Get, "/monitoring.json", null, cancellationToken);
        }

        public Task<System_time> GetSystemTimeAsync()
        {
            return SendAsync<System_time>(HttpMethod.Get, "/system/time", null, CancellationToken.None);
        }

        public Task<Status_resp> SetRecordingManualAsync(string channel, Manual_body body)
        {
            var query = channel != null ? "?channel=" + Uri.EscapeDataString(channel) : "";
            return SendAsync<Status_resp>(HttpMethod.Post, "/recording/manual" + query, body, CancellationToken.None);
        }

        public Task<Status_resp> PatchMetaInfoAsync(JObject metaInfo)
        {
            return SendAsync<Status_resp>(Patch, "/meta", metaInfo, CancellationToken.None);
        }

        /// <summary>
        /// Stored minutes of a stream between two unix seconds; a negative end means up to now.
        /// </summary>
        public Task<ICollection<Minute_info>> GetStorageMinutesInRange(string streamId, int from, int to, CancellationToken cancellationToken)
        {
            return SendAsync<ICollection<Minute_info>>(HttpMethod.Get,
                $"/storage/minutes/{Uri.EscapeDataString(streamId)}?from={from}&to={to}", null, cancellationToken);
        }

        /// <summary>
        /// The spans of a stream the device has stored, in unix seconds.
        /// </summary>
        public Task<ICollection<Stored_interval>> GetStoredIntervalsAsync(string streamId, CancellationToken cancellationToken)
        {
            return SendAsync<ICollection<Stored_interval>>(HttpMethod.Get,
                $"/storage/intervals/{Uri.EscapeDataString(streamId)}", null, cancellationToken);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, BaseUrl + path))
            {
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                using (var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<T>(text);
                }
            }
        }
    }
}
