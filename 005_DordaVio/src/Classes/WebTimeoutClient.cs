using System;
using System.Net;

namespace DordaVio.Classes
{
	/// <summary>
	/// A WebClient whose every request gives up after the given time.
	/// </summary>
	public class WebTimeoutClient : WebClient
	{
		private readonly int _timeoutMs;

		public WebTimeoutClient(int timeoutMs)
		{
			_timeoutMs = timeoutMs;
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			var request = base.GetWebRequest(address);
			if (request != null)
			{
				request.Timeout = _timeoutMs;
				if (request is HttpWebRequest httpRequest)
				{
					httpRequest.ReadWriteTimeout = _timeoutMs;
				}
			}
			return request;
		}
	}
}
