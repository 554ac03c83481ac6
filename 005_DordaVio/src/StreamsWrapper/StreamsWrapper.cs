/*
 * Provides one process-wide camera store built on AdvertizerClient, with its port and storage file
 * taken from configuration and one shared network account. An ONVIF client started in the
 * constructor reports found devices to OnOnvifItemUpdated. That method turns each device into
 * advertizer JSON keyed by fqdn and merges it through ModifyStorage. AddOnvifCameraByUrl feeds a
 * hand-made item through the same path.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using DordaVio.Advertizer;
using DordaVio.Onvif;
using DordaVio.Rtsp;
using ConfigLib;
using LoggerLib;
using Newtonsoft.Json.Linq;

namespace DordaVio.StreamsWrapper
{
	public class StreamsWrapper : AdvertizerClient
	{
		public CancellationToken GlobalShutdownToken { get; set; }
		private readonly OnvifClient _onvifClient;
		private static readonly object Lock = new object();
		private static StreamsWrapper _instance;
		public static bool IsInstantiated
		{
			get
			{
				lock (Lock)
				{
					return _instance != null;
				}
			}
		}

		/// <summary>
		/// Only the first call needs credentials; later calls return the existing instance and
		/// ignore the argument. The constructor stays public, so instances made with it are not the
		/// one Instance returns.
		/// </summary>
		public static StreamsWrapper Instance(NetworkCredential networkCredential = null)
		{
			lock (Lock)
			{
				if (_instance != null) return _instance;
				if (networkCredential == null)
				{
					throw new Exception("Unable to instantiate StreamsWrapper without network credentials");
				}

				return _instance = new StreamsWrapper(networkCredential);
			}
		}

		public StreamsWrapper(NetworkCredential networkCredential)
			: base(
				ConfigCorewrap._CfgGetInt("AdvertizerBroadcastPort", 31337),
				ConfigCorewrap._CfgGet("AdvertizerStorageFileName", "advertizer_storage.json"),
				new CredentialsStorage(networkCredential)
			)
		{
			GlobalShutdownToken = CancellationToken.None;
			try
			{
				_onvifClient = new OnvifClient(CredentialsStorage)
				{
					OnOnvifItemUpdated = OnOnvifItemUpdated
				};
				_onvifClient.Start();
			}
			catch (Exception e)
			{
				// A start failure is shown, not thrown, leaving _onvifClient possibly null; the
				// members that use it then do without it.
				MessageBox.Show(e.Message + e.StackTrace, "StreamsWrapper constructor");
			}
		}

		public override void Dispose()
		{
			_onvifClient?.Dispose();
			base.Dispose();
		}

		public void AdjustNetworkCredentials(string userName, string password)
		{
			CredentialsStorage.AdjustNetworkCredentials(userName, password);
		}

		public NetworkCredential GetFqdnAccount(string fqdn)
		{
			return CredentialsStorage.GetCredentialsFor(fqdn);
		}

		public void AddOnvifCameraByUrl(string url, string name)
		{
			var https = new Uri(url);
			// "user:pass" splits into two parts; a URL with no user info gives one empty part, and
			// one with extra colons gives more than two, and both fall back to an empty account.
			var userInfo = https.UserInfo.Split(new[] {':'});
			if (userInfo.Length != 2)
			{
				userInfo = new[] {"", ""};
			}

			// A new serial number is generated on each call.
			var item = new OnvifItem()
			{
				Host = https.Host,
				IsUpdated = true,
				LastUpdated = DateTime.Now,
				Username = Uri.UnescapeDataString(userInfo[0]),
				Password = Uri.UnescapeDataString(userInfo[1]),
				SerialNumber = Guid.NewGuid().ToString(),
				StreamUri = https.OriginalString,
				Name = name,
			};

			OnOnvifItemUpdated(_onvifClient, item);
		}

		private void OnOnvifItemUpdated(OnvifClient client, OnvifItem item)
		{
			try
			{
				var jsonPayload = OnvifItemConverter.ToAdvertizerJson(item, 77);
				// The payload is an object whose first property name is the fqdn and whose value
				// is the camera data; any failure here is dropped silently.
				var cameraFqdn = ((JObject) jsonPayload).Properties().First().Name;
				var data = (JObject) ((JObject) jsonPayload)[cameraFqdn];
				ModifyStorage(cameraFqdn, data);
			}
			catch
			{ }
		}

		public bool IsOnvifUpdating => _onvifClient?.IsUpdating() ?? false;

		public void RefreshOnvif()
		{
			_onvifClient?.StartSearch();
		}
		public bool IsCameraPresent(string uri)
		{
			var ipAddress = uri;
			IPAddress ipObj;
			if (!IPAddress.TryParse(uri, out ipObj))
			{
				// Well, last try - parse uri
				var u = new Uri(uri);
				ipAddress = u.Host;
			}

			return !String.IsNullOrEmpty(GetFqdnByIpAddress(ipAddress));
		}
	}
}
