/*
 * Each call creates and disposes its own WebClient. The two Basic calls share CreateBasicClient,
 * which sends the account with the first request, while GetBytesDigest answers only a Digest
 * challenge for that URL.
 */
using System;
using System.Net;
using System.Text;

namespace DordaVio
{
	/// <summary>
	/// Plain HTTP calls: Basic authentication for the violations server, Digest for device files.
	/// </summary>
	public static class HttpHelper
	{
		public static string GetStringBasic(string url, string userName, string password)
		{
			using (var client = CreateBasicClient(userName, password))
			{
				return client.DownloadString(url);
			}
		}

		public static void SendStringBasic(string url, string method, string body, string userName, string password)
		{
			using (var client = CreateBasicClient(userName, password))
			{
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				// The method argument carries the HTTP verb, for example POST or PUT, and the body
				// goes out as UTF-8 because CreateBasicClient sets the client's Encoding.
				client.UploadString(url, method, body);
			}
		}

		public static byte[] GetBytesDigest(string url, NetworkCredential credentials)
		{
			using (var client = new WebClient())
			{
				// Keying the cache by this URI and "Digest" means the account is offered only when
				// the server sends a Digest challenge under that prefix.
				client.Credentials = new CredentialCache { { new Uri(url), "Digest", credentials } };
				return client.DownloadData(url);
			}
		}

		private static WebClient CreateBasicClient(string userName, string password)
		{
			var client = new WebClient { Encoding = Encoding.UTF8 };
			// The header goes out on the first request without waiting for a 401 challenge; user
			// and password are joined by a colon and Base64-encoded.
			client.Headers[HttpRequestHeader.Authorization] =
				"Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
			return client;
		}
	}
}
