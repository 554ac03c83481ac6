using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using ZalneTo;

namespace DordaVio.Advertizer
{
	public static class AdvertizerUtilities
	{
		private const int ConnectTimeoutMs = 1000;
		private const int RequestTimeoutMs = 5000;

		/// <summary>
		/// True when a TCP connection to the port opens within a second.
		/// </summary>
		public static bool TryOpenCamera(string ipAddress, int port)
		{
			try
			{
				using (var client = new TcpClient())
				{
					return client.ConnectAsync(ipAddress, port).Wait(ConnectTimeoutMs) && client.Connected;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// True when a GET of the stream URL answers 2xx. "{from}"/"{seek}" get the unix time of
		/// from as the player puts them (DateTime.MinValue, live, gives a negative one), and the
		/// account comes from the URL's user-info part.
		/// </summary>
		public static bool IsHttpUrlValid(string url, DateTime from)
		{
			try
			{
				var unixFrom = Timestamps.DateTimeToUnixTime(from).ToString("00", CultureInfo.InvariantCulture);
				var uri = new Uri(url.Replace("{from}", unixFrom).Replace("{seek}", unixFrom));
				var request = (HttpWebRequest)WebRequest.Create(new UriBuilder(uri) { UserName = "", Password = "" }.Uri);
				if (!string.IsNullOrEmpty(uri.UserInfo))
				{
					var account = uri.UserInfo.Split(':');
					request.Credentials = new NetworkCredential(Uri.UnescapeDataString(account[0]),
						account.Length > 1 ? Uri.UnescapeDataString(account[1]) : "");
				}
				request.Timeout = RequestTimeoutMs;
				using (var response = (HttpWebResponse)request.GetResponse())
				{
					var isValid = (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
					// A stream does not end by itself: drop the connection instead of reading it.
					request.Abort();
					return isValid;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
