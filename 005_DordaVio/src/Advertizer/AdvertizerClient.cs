using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DordaVio.MetaPoller;
using DordaVio.StreamsWrapper;
using LoggerLib;
using Newtonsoft.Json.Linq;

namespace DordaVio.Advertizer
{
	/// <summary>
	/// The device register, fed by the devices' UDP adverts on the broadcast port (a JSON object
	/// keyed by fqdn, as OnvifItemConverter builds it) and by the metadata poller it owns.
	/// </summary>
	public class AdvertizerClient : CamerasStorage, IMetaPollerContext
	{
		private readonly UdpClient _advertSocket;
		private readonly MetaPollerEngine _metaPoller;
		private volatile bool _isDisposed;

		protected ICredentialsStorage CredentialsStorage { get; }

		public AdvertizerClient(int broadcastPort, string storageFileName, ICredentialsStorage credentialsStorage)
			: base(storageFileName, credentialsStorage)
		{
			CredentialsStorage = credentialsStorage;

			_advertSocket = new UdpClient();
			_advertSocket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			_advertSocket.Client.Bind(new IPEndPoint(IPAddress.Any, broadcastPort));
			new Thread(ReceiveAdverts) { IsBackground = true, Name = "AdvertizerClient" }.Start();

			_metaPoller = new MetaPollerEngine(this) { IsMonitoringEnabled = true };
			_metaPoller.Start();
		}

		public override void Dispose()
		{
			_isDisposed = true;
			_advertSocket.Close();
			_metaPoller.Dispose();
			base.Dispose();
		}

		/// <summary>
		/// Polls every device's metadata on the poller's next tick instead of waiting for its period.
		/// </summary>
		public void ForceMetaPoll()
		{
			_metaPoller.ForcePolling();
		}

		private void ReceiveAdverts()
		{
			while (!_isDisposed)
			{
				var source = new IPEndPoint(IPAddress.Any, 0);
				try
				{
					var advert = JObject.Parse(Encoding.UTF8.GetString(_advertSocket.Receive(ref source)));
					foreach (var device in advert.Properties())
					{
						var entry = (JObject)device.Value;
						// The time of receipt, on this machine's clock, keeps the device online.
						entry["json_last_update_timestamp"] = CameraDescription.GetCurrentTimestampString();
						ModifyStorage(device.Name, entry);
					}
				}
				catch (Exception e)
				{
					if (!_isDisposed)
					{
						LoggerCorewrap._LogDebug("Unable to take advert from {0}: {1}", source, e.Message);
					}
				}
			}
		}
	}
}
