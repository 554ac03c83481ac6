/*
 * Opens an HTTP GET response for a URI template and lets callers pull its body into byte buffers,
 * with bounded waits and cancellation through the shared terminate event. Open puts the start
 * timestamp into the template and calls OpenGetstream, which sends the request with
 * HttpWebRequest, waits at most 10 s for the response headers, and keeps both the response and its
 * body stream in fields. Feed then fills a buffer through repeated asynchronous reads until it is
 * full, the provider is invalid or termination is signaled. Close releases the stream and then the
 * response. Network wait time adds up in _readTimeConsumedMs, and uptime counts from the last
 * Open.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading;
using System.Web;

namespace ZalneTo
{
    public class HttpProvider : BaseProvider
    {

        public const int HttpProvBuffSize = 512 * 1024;
        /// <summary>
        /// Longest wait in OpenGetstream for the response headers, and in Feed the longest time
        /// allowed with no bytes arriving.
        /// </summary>
        public const int HttpProviderUrlopenTimeoutMs = 10000;
        public const int HttpProviderReadTimeoutMs = 40000;

        private HttpWebResponse _response;
        private Stream _stream;

        /// <summary>
        /// Clock shared by Open, OpenGetstream and GetUptimeMs.
        /// </summary>
        private readonly Timestamps _hrTimer;
        private ulong _startupTime;
        private ulong _readTimeConsumedMs;
        /// <summary>
        /// Feed brackets each read between Start and Stop on this measure, and Dispose logs it.
        /// </summary>
        private TimeMeasure _getMeasure;
        public HttpProvider(string uri, System.Threading.EventWaitHandle terminateEvent)
        : base(uri, terminateEvent)
        {
            this._getMeasure = new TimeMeasure(uri);
            // Static, process-wide setting for HttpWebRequest connections; every instance writes
            // the same value again.
            ServicePointManager.DefaultConnectionLimit = 16384;
            _hrTimer = Timestamps.Instance();
            _startupTime = _hrTimer.GetMillisecondsUint();
            _readTimeConsumedMs = 0;
        }

        public override void Dispose()
        {
            // Timing is logged before Close releases the stream.
            this._getMeasure.Log();
            LogSender._Log("I HTTP2902 CHTTPProvider::~dtor() called for instance {0}", GetHashCode());
            Close();
        }

        public override void Open(double tsFrom)
        {
            // Both placeholders take the timestamp formatted as "00" with the invariant culture,
            // which rounds to a whole number of at least two digits: 5.6 gives "06", 123.4 gives
            // "123", -1 gives "-01".
            string uri = Uri.Replace("{from}", tsFrom.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
            uri = uri.Replace("{seek}", tsFrom.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
            _stream = OpenGetstream(uri);
            // Uptime restarts only after the response headers have arrived.
            _startupTime = _hrTimer.GetMillisecondsUint();
        }

        /// <summary>
        /// HttpClient-based variant of OpenGetstream that registers the user-info credentials for
        /// Digest authentication on the original URI, the one that still holds the user info.
        /// </summary>
        private async System.Threading.Tasks.Task<Stream> OpenGetstreamAsync(string uri)
        {
            try
            {
                NetworkCredential cr = null;
                var oUri = new Uri(uri);

                // Credentials in the URI are split on the first colon; a user-info part without a
                // colon is a user with an empty password.
                if (!string.IsNullOrEmpty(oUri.UserInfo))
                {
                    var data = oUri.UserInfo.Split(':');
                    string user = HttpUtility.UrlDecode(data[0]);
                    string pwd = data.Length > 1 ? HttpUtility.UrlDecode(data[1]) : "";
                    cr = new NetworkCredential(user, pwd);
                    // The rebuilt URI drops the user-info part and keeps the input's scheme.
                    uri = string.Format("{0}://{1}:{2}{3}", oUri.Scheme, oUri.Host, oUri.Port, oUri.PathAndQuery);
                }

                var myHandler = new HttpClientHandler
                {
                    PreAuthenticate = true,
                    Credentials = new CredentialCache
                    {
                        { oUri, "Digest", cr }
                    }
                };

                HttpClient client = new HttpClient(myHandler);
                var request = new HttpRequestMessage()
                {
                    Method = new HttpMethod("GET"),
                    RequestUri = new Uri(uri, UriKind.RelativeOrAbsolute)
                };
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                LogSender._Log("I HTTP2001 Opening uri: {0}", uri);
                var resp = await client.SendAsync(request);
                return await resp.Content.ReadAsStreamAsync();
            }
            catch (Exception ex)
            {
                // Rethrows the inner exception when one exists, so callers see the underlying
                // error rather than the wrapper.
                throw (ex.InnerException != null) ? ex.InnerException : ex;
            }
        }

        /// <summary>
        /// Synchronous opener used by Open, whose result becomes _stream; it also sets _response,
        /// and both stay owned by this instance until Close.
        /// </summary>
        private Stream OpenGetstream(string uri)
        {
            NetworkCredential cr = null;
            var oUri = new Uri(uri);

            if (!string.IsNullOrEmpty(oUri.UserInfo))
            {
                var data = oUri.UserInfo.Split(':');
                string user = HttpUtility.UrlDecode(data[0]);
                string pwd = data.Length > 1 ? HttpUtility.UrlDecode(data[1]) : "";
                cr = new NetworkCredential(user, pwd);
                uri = string.Format("{0}://{1}:{2}{3}", oUri.Scheme, oUri.Host, oUri.Port, oUri.PathAndQuery);
            }

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Credentials = cr;
            request.AllowAutoRedirect = true;
            request.Method = "GET";
            request.ContentType = "application/x-www-form-urlencoded";
            request.UserAgent = "cctv http client";
            request.Accept = "*/*";
            request.Proxy = WebRequest.DefaultWebProxy;


            LogSender._Log("I HTTP2001 Opening uri: {0}", uri);

            ulong debugStart = _hrTimer.GetMillisecondsUint();
            // No callback is passed; completion is observed only through AsyncWaitHandle below.
            var result = (IAsyncResult)request.BeginGetResponse(null, null);

            // WaitAny returns 0 when the response is ready, 1 when terminate is set, and
            // WaitHandle.WaitTimeout (258) after 10 s with neither.
            if (WaitHandle.WaitAny(new[] { result.AsyncWaitHandle, TerminateEvent }, HttpProviderUrlopenTimeoutMs) == 258) //index of timeout by WaitAny
            {
                request.Abort();
                throw new CoreException("E HTTP0124 request aborted - wait timeout handled");
            }
            else
            {
                // Terminate is checked even when the response handle woke WaitAny, so terminate
                // wins when both are set.
                if (TerminateEvent.WaitOne(0))
                {
                    request.Abort();
                    throw new CoreException("E HTTP0123 request aborted - terminate event handled");
                }
            }

            // EndGetResponse rethrows errors from the request, such as a WebException for a failed
            // connection or an error status.
            _response = (HttpWebResponse)request.EndGetResponse(result);
            // Only the time until the headers arrived is added here; body reads are added in Feed.
            _readTimeConsumedMs += _hrTimer.GetMillisecondsUint() - debugStart;

            LogSender._Log("I HTTP2002 Uri successfully opened");

            // The stream belongs to _response; Close closes the stream first and then disposes the
            // response.
            return _response.GetResponseStream();
        }

        /// <summary>
        /// Fields are set to null, so repeated calls do nothing and IsValid turns false.
        /// </summary>
        public override void Close()
        {
            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }

            if (_response != null)
            {
                _response.Dispose();
                _response = null;
            }
        }

        /// <summary>
        /// False before Open, after Close, and as soon as terminate is signaled.
        /// </summary>
        public override bool IsValid()
        {
            return _response != null && _stream != null && _stream.CanRead && !TerminateEvent.WaitOne(0);
        }


        /// <summary>
        /// Each single read may wait up to 4 s, while the 40 s limit runs from the last read that
        /// returned data. A read that returns 0 bytes does not end the loop, so the loop keeps
        /// reading until one of those limits throws.
        /// </summary>
        public int Feed(byte[] buff, int size)
        {
            DateTime lastDataRead = DateTime.Now;
            DateTime startAt = DateTime.Now;
            int retSize = 0;
            while (retSize < size && IsValid() && !TerminateEvent.WaitOne(0))
            {
                if (DateTime.Now - lastDataRead > TimeSpan.FromMilliseconds(HttpProviderReadTimeoutMs))
                {
                    throw new CoreException(string.Format("E HTTP0103 Unable to feed data from stream - can't read (size: {0}, readed: {1}, started at {2} now {3})", size, retSize, startAt.ToLongTimeString(), DateTime.Now.ToLongTimeString()));
                }

                _getMeasure.Start();
                // Reads into the unfilled tail of the buffer: with size 1000 and 600 bytes already
                // read, it asks for 400 at offset 600.
                var result = (IAsyncResult)_stream.BeginRead(buff, retSize, size - retSize, null, null);
                if (WaitHandle.WaitAny(new[] { result.AsyncWaitHandle, TerminateEvent }, 4000) == 258)//index of timeout by WaitAny
                {
                    throw new CoreException(string.Format("E HTTP0107 Unable to feed data from stream - read timeout [size to read {0}, readed: {1}]", size, retSize));
                }
                _getMeasure.Stop();
                // On terminate the pending read is left to Close instead of waiting for its data.
                if (TerminateEvent.WaitOne(0))
                    break;
                int readed = _stream.EndRead(result);
                retSize += readed;
                if (readed > 0)
                {
                    lastDataRead = DateTime.Now;
                }
            }

            // Termination also ends up here, because IsValid checks the terminate event; a
            // terminated Feed throws instead of returning a partial count.
            if (!IsValid())
            {
                throw new CoreException("E HTTP0101 Unable to feed data from invalid stream");
            }

            // Adds the whole call duration, the time spent waiting on the network.
            _readTimeConsumedMs += (ulong)(DateTime.Now - startAt).TotalMilliseconds;
            // Equals size unless the loop ended early, which then throws above.
            return retSize;
        }

        /// <summary>
        /// Asks for the whole buffer, so it returns only when the buffer is full or throws.
        /// </summary>
        public override int Feed(byte[] buff)
        {
            return Feed(buff, buff.Length);
        }

        /// <summary>
        /// The clone has no terminate event and keeps the template URI; Open and Feed wait on
        /// TerminateEvent, so one has to be set before use.
        /// </summary>
        public override object Clone()
        {
            return new HttpProvider(Uri, null);
        }

        /// <summary>
        /// Running total since construction; callers take differences between calls.
        /// </summary>
        public override ulong GetTimeConsumedMs() //last calculated charging load
        {
            return _readTimeConsumedMs;
        }

        /// <summary>
        /// Counts from construction or from the end of the last Open, whichever came later.
        /// </summary>
        public override ulong GetUptimeMs() //overall feed daemon uptime
        {
            return _hrTimer.GetMillisecondsUint() - _startupTime;
        }

    }
}
