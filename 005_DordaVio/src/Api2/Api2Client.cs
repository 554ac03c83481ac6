using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DordaVio.Api2
{
    /// <summary>
    /// JSON client of a device's HTTP API (http://ip:8080/api/v2). Each call makes its own request,
    /// so Dispose has nothing to free and the client stays usable.
    /// </summary>
    public class Api2Client : IDisposable
    {
        private const int RequestTimeoutMs = 15000;

        public static Stream_type StreamType { get; set; } = Stream_type.Main;

        private readonly NetworkCredential _credentials;

        public string BaseUrl { get; }

        private Api2Client(Uri baseUri, string user, string password)
        {
            BaseUrl = baseUri.ToString().TrimEnd('/');
            _credentials = new NetworkCredential(user ?? "", password ?? "");
        }

        public static Api2Client Instantiate(Uri baseUri, string user, string password)
        {
            return new Api2Client(baseUri, user, password);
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
                ? Uri.EscapeDataString(_credentials.UserName) + ":" + Uri.EscapeDataString(_credentials.Password) + "@"
                : "";
            return $"{uri.Scheme}://{account}{uri.Authority}{uri.AbsolutePath}/spif/{Uri.EscapeDataString(streamId)}" +
                   (from != null ? "?from=" + from : "");
        }

        public Task<JObject> GetMonitoringAsync(CancellationToken cancellationToken = default)
        {
            return SendAsync<JObject>("GET", "/monitoring.json", null, cancellationToken);
        }

        public Task<System_time> GetSystemTimeAsync()
        {
            return SendAsync<System_time>("GET", "/system/time", null, CancellationToken.None);
        }

        public Task<Status_resp> SetRecordingManualAsync(string channel, Manual_body body)
        {
            var query = channel != null ? "?channel=" + Uri.EscapeDataString(channel) : "";
            return SendAsync<Status_resp>("POST", "/recording/manual" + query, body, CancellationToken.None);
        }

        public Task<Status_resp> PatchMetaInfoAsync(JObject metaInfo)
        {
            return SendAsync<Status_resp>("PATCH", "/meta", metaInfo, CancellationToken.None);
        }

        /// <summary>
        /// Stored minutes of a stream between two unix seconds; a negative end means up to now.
        /// </summary>
        public Task<ICollection<Minute_info>> GetStorageMinutesInRange(string streamId, int from, int to, CancellationToken cancellationToken)
        {
            return SendAsync<ICollection<Minute_info>>("GET",
                $"/storage/minutes/{Uri.EscapeDataString(streamId)}?from={from}&to={to}", null, cancellationToken);
        }

        /// <summary>
        /// The spans of a stream the device has stored, in unix seconds.
        /// </summary>
        public Task<ICollection<Stored_interval>> GetStoredIntervalsAsync(string streamId, CancellationToken cancellationToken)
        {
            return SendAsync<ICollection<Stored_interval>>("GET",
                $"/storage/intervals/{Uri.EscapeDataString(streamId)}", null, cancellationToken);
        }

        /// <summary>
        /// One call: Basic or Digest authentication as the device asks; an HTTP error status throws
        /// a WebException.
        /// </summary>
        private async Task<T> SendAsync<T>(string method, string path, object body, CancellationToken cancellationToken)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            request.Method = method;
            request.Credentials = _credentials;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (timeout.Token.Register(request.Abort))
            {
                timeout.CancelAfter(RequestTimeoutMs);
                if (body != null)
                {
                    var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    request.ContentType = "application/json";
                    using (var stream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                    {
                        await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
                    }
                }
                using (var response = await request.GetResponseAsync().ConfigureAwait(false))
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync().ConfigureAwait(false));
                }
            }
        }
    }
}
