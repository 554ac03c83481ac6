/*
 * Probes an RTSP URL by sending one DESCRIBE request and reporting whether the server answered
 * with success, logging in once if challenged. The constructor splits the URI into a request
 * address without user info and the account taken from that user info. TryOpenRtsp opens a TCP
 * connection, sends the DESCRIBE and blocks on _isAuthFinished. RtspClientOnMessageReceived
 * handles each reply: success sets _authSuccess, a first 401 challenge gets a single retry with a
 * Basic or Digest Authorization header from AddAuthorization, and any other outcome ends the wait
 * with failure. The flags and the event are shared between the waiting caller and the reply
 * handler.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LoggerLib;
using Rtsp;
using Rtsp.Messages;

namespace DordaVio.Rtsp
{
	public class SimplyRtspClient : IDisposable
	{
		/// <summary>
		/// Static and writable, so changing it changes the wait for every instance.
		/// </summary>
		public static TimeSpan RtspProbeTimeout = TimeSpan.FromSeconds(10.0);
		private readonly Uri _url;
		private readonly string _userName;
		private readonly string _password;
		private readonly string _urlText;
		/// <summary>
		/// Signalled by the reply handler once the probe is decided; TryOpenRtsp waits on it.
		/// </summary>
		private readonly ManualResetEvent _isAuthFinished = new ManualResetEvent(false);
		private bool _authSuccess;
		/// <summary>
		/// Tells the reply handler that the one allowed retry has been used.
		/// </summary>
		private bool _credentialsSent;
		private readonly RtspRequestDescribe _describeMessage;

		public SimplyRtspClient(Uri url)
		{
			_url = url;
			try
			{
				// Builds the request URI without the user-info part, so the account never appears
				// in the DESCRIBE line. If this throws, _urlText stays null, no DESCRIBE is built
				// and TryOpenRtsp returns false.
				_urlText = _url.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port |
				                                   UriComponents.Path | UriComponents.Query | UriComponents.Fragment,
					UriFormat.UriEscaped);
			}
			catch
			{
				LoggerCorewrap._Log($"Unable to extract absolute path from URI: {_url}");
			}

			try
			{
				if (!string.IsNullOrEmpty(_url.UserInfo))
				{
					// "user:pass" gives both parts; with no colon the read of index 1 throws,
					// leaving _userName set and _password null, so a 401 then ends the probe.
					var userInfo = _url.UserInfo.Split(':');
					_userName = Uri.UnescapeDataString(userInfo[0]);
					_password = Uri.UnescapeDataString(userInfo[1]);
				}
			}
			catch
			{
				LoggerCorewrap._Log($"Unable to extract credentials from URI: {_url}");
			}

			_describeMessage = !String.IsNullOrEmpty(_urlText)
				? new RtspRequestDescribe()
				{
					RtspUri = new Uri(_urlText)
				}
				: null;
		}

		public void Dispose()
		{
			_isAuthFinished.Dispose();
		}

		public bool TryOpenRtsp()
		{
			// Reset before the null check so a later wait never sees a signal left over from a
			// previous probe.
			_isAuthFinished.Reset();
			if (_describeMessage == null)
			{
				return false;
			}

			using (var transport = new RtspTcpTransport(_url.Host, _url.Port))
			{
				if (!transport.Connected)
				{
					return false;
				}
				// Cleared for each probe, before the listener starts delivering replies.
				_authSuccess = false;
				_credentialsSent = false;
				using (var rtspClient = new RtspListener(transport))
				{
					rtspClient.MessageReceived += RtspClientOnMessageReceived;
					rtspClient.Start();
					rtspClient.SendMessage(_describeMessage);
					// On timeout the result stays false unless a success arrived; WaitOne's return
					// value is not needed because _authSuccess carries the outcome.
					_isAuthFinished.WaitOne(RtspProbeTimeout);
				}
			}

			return _authSuccess;
		}

		private void RtspClientOnMessageReceived(object sender, RtspChunkEventArgs rtspChunkEventArgs)
		{
			if (rtspChunkEventArgs.Message is RtspResponse message)
			{
				if (!message.IsOk)
				{
					Console.WriteLine(@"Got Error in RTSP Reply " + message.ReturnCode + @" " + message.ReturnMessage);
					// A 401 after credentials were already sent means the login was rejected, and one
					// with no account to answer it is a refusal too, so the wait ends with failure.
					if (message.ReturnCode == 401
						&& (_credentialsSent || string.IsNullOrEmpty(_userName) || string.IsNullOrEmpty(_password)))
					{
						_isAuthFinished.Set();
						return;
					}

					var responseType = "";
					var realmName = "";
					var nonce = "";
					if (message.ReturnCode == 401
						&& message.Headers.TryGetValue("WWW-Authenticate", out var wwwauth))
					{
						var parts = wwwauth.Split(',');
						var headerData = new System.Collections.Generic.List<string>();
						// The scheme word is followed by a space before the first parameter, so
						// 'Digest realm="cam"' yields 'realm="cam"'.
						if (parts[0].StartsWith("digest", true, CultureInfo.InvariantCulture))
						{
							responseType = "Digest";
							headerData.Add(parts[0].Substring("digest".Length + 1));
						}
						else if (parts[0].StartsWith("basic", true, CultureInfo.InvariantCulture))
						{
							responseType = "Basic";
							headerData.Add(parts[0].Substring("basic".Length + 1));
						}

						for (var i = 1; i < parts.Length; i++)
						{
							headerData.Add(parts[i].Trim());
						}

						foreach (var item in headerData)
						{
							if (item.StartsWith("realm=", true, CultureInfo.InvariantCulture))
							{
								// Skips the key and the opening quote, then drops the closing one:
								// 'realm="cam"' becomes 'cam'.
								realmName = item.Substring("realm=".Length + 1).TrimEnd('"');
							}

							if (item.StartsWith("nonce=", true, CultureInfo.InvariantCulture))
							{
								nonce = item.Substring("nonce=".Length + 1).TrimEnd('"');
							}
						}
					}

					// Each retry starts from a clone, so the stored DESCRIBE never carries an
					// Authorization header.
					var newMessage = _describeMessage.Clone() as RtspMessage;
					AddAuthorization(newMessage, _userName, _password, responseType, realmName,
						nonce, _urlText);
					_credentialsSent = newMessage.Headers.ContainsKey("Authorization");
					// An error other than 401, or a 401 with no realm or nonce to answer, adds nothing;
					// the same request would only get the same reply, so the wait ends with failure.
					if (!_credentialsSent)
					{
						_isAuthFinished.Set();
						return;
					}

					if (sender is RtspListener listener)
					{
						listener.SendMessage(newMessage);
					}
					else
					{
						LoggerCorewrap._Log("sender is not RtspListener");
					}
				}
				else
				{
					_authSuccess = true;
					_isAuthFinished.Set();
				}
			}
		}

		/// <summary>
		/// Adds nothing when any input it needs is empty or the scheme is neither Basic nor Digest;
		/// the caller detects that by the header's absence.
		/// </summary>
		private void AddAuthorization(RtspMessage message, string username, string password, string authType,
			string realm, string nonce, string url)
		{
			if (string.IsNullOrEmpty(username)) return;
			if (string.IsNullOrEmpty(password)) return;
			if (string.IsNullOrEmpty(realm)) return;
			if (authType.Equals("Digest") && string.IsNullOrEmpty(nonce)) return;

			if (authType.Equals("Basic"))
			{
				var authBase64 =
					Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
				var authenticationHeader = "Basic " + authBase64;
				message.Headers.Add("Authorization", authenticationHeader);
			}
			else if (authType.Equals("Digest"))
			{
				var command = message.Method;
				var md5 = MD5.Create();
				// The Digest response is MD5(MD5(user:realm:password) ":" nonce ":" MD5(method ":"
				// uri)), using the same url as the request line; no qop or cnonce is sent.
				var ha1 =
					CalculateMd5Hash(md5, username + ":" + realm + ":" + password);
				var ha2 = CalculateMd5Hash(md5, command + ":" + url);
				var digestResponse = CalculateMd5Hash(md5, ha1 + ":" + nonce + ":" + ha2);

				var authenticationHeader = "Digest username=\"" + username +
				                           "\", realm=\"" + realm +
				                           "\", nonce=\"" + nonce +
				                           "\", uri=\"" + url +
				                           "\", response=\"" + digestResponse + "\"";
				message.Headers.Add("Authorization", authenticationHeader);
			}
		}

		/// <summary>
		/// Returns the hash as lowercase hex, two characters per byte, so an MD5 hash gives 32
		/// characters.
		/// </summary>
		private static string CalculateMd5Hash(MD5 md5Session, string input)
		{
			// byte array representation of that string
			var encodedPasswordAsBytes = Encoding.UTF8.GetBytes(input);

			// need MD5 to calculate the hash
			var hash = md5Session.ComputeHash(encodedPasswordAsBytes);

			// string representation (similar to UNIX format)
			var encoded = new StringBuilder();
			foreach (var t in hash)
			{
				encoded.Append(t.ToString("x2"));
			}

			return encoded.ToString();
		}
	}
}
