using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DordaVio.MetaPoller;
using DordaVio.Rtsp;
using DordaVio.StreamsWrapper;
using LoggerLib;
using Netlib2;
using Newtonsoft.Json.Linq;

namespace DordaVio.Advertizer
{
	/// <summary>
	/// The device register, fed by the devices' UDP adverts on the broadcast port (a JSON object
	/// keyed by fqdn, as OnvifItemConverter builds it), by the metadata poller it owns and by the
	/// probe of the RTSP cameras, which send no adverts.
	/// </summary>
	public class AdvertizerClient : CamerasStorage, IMetaPollerContext
	{
		private static readonly TimeSpan RtspProbePeriod = TimeSpan.FromSeconds(30);
		private readonly Dictionary<string, DateTime> _lastRtspProbe = new Dictionary<string, DateTime>();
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
			new Thread(ProbeRtspCameras) { IsBackground = true, Name = "RtspProbe" }.Start();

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

		/// <summary>
		/// Every RtspProbePeriod each RTSP camera that answers on its port stays online and reports
		/// whether its account opens the stream.
		/// </summary>
		private void ProbeRtspCameras()
		{
			while (!_isDisposed)
			{
				foreach (var fqdn in EnumerateFqdn())
				{
					var camera = GetCameraDescriptionByFqdn(fqdn);
					if (camera?.CameraType != CameraDescription.DeviceType.Rtsp ||
					    _lastRtspProbe.TryGetValue(fqdn, out var lastProbe) && DateTime.Now - lastProbe < RtspProbePeriod)
					{
						continue;
					}
					_lastRtspProbe[fqdn] = DateTime.Now;
					NetlibException.ExecuteNoException(() => ProbeRtspCamera(fqdn, new Uri(camera.GetLiveUrlForStreamId(null))));
				}
				Thread.Sleep(1000);
			}
		}

		private void ProbeRtspCamera(string fqdn, Uri streamUri)
		{
			if (!AdvertizerUtilities.TryOpenCamera(streamUri.Host, streamUri.Port))
			{
				return;
			}
			using (var probe = new SimplyRtspClient(streamUri))
			{
				ModifyStorage(fqdn, new JObject
				{
					["is_rtsp_auth_success"] = probe.TryOpenRtsp(),
					["json_last_update_timestamp"] = CameraDescription.GetCurrentTimestampString()
				});
			}
		}
	}
}
