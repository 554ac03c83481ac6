/*
 * Keeps camera records keyed by fqdn in a JSON object loaded from a file, with a CameraDescription
 * built per key and an index from ip address to fqdn. The constructor loads the file, builds the
 * descriptions and then the index, in that order, and then starts two timers. One timer writes the
 * whole JSON back to disk; the other compares each camera's offline state with the last one seen
 * and raises CameraUpdated for changes. ModifyStorage merges new data into a camera's JSON,
 * rebuilds its description and the index on change, and raises the same event. The maps are read
 * and changed under _globalLock, and the events are raised after it is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DordaVio.Api2;
using ConfigLib;
using LoggerLib;
using Newtonsoft.Json.Linq;
using Timer = System.Timers.Timer;

namespace DordaVio.StreamsWrapper
{
	public class CamerasStorage : IDisposable
	{
		private readonly object _globalLock = new object();
		private readonly Dictionary<string, CameraDescription> _cameraStorage = new Dictionary<string, CameraDescription>();
		/// <summary>
		/// When two cameras share an ip, the one visited last in _cameraStorage holds the entry.
		/// </summary>
		private readonly Dictionary<string, string> _ipToPlaceMap = new Dictionary<string, string>();
		/// <summary>
		/// Configured in seconds and converted here; the default of 30 gives 30000 ms.
		/// </summary>
		private static readonly double DumpToDiskEveryMilliseconds = ConfigCorewrap._CfgGetInt("FlushAdvertiserDataEverySeconds", 30) * 1000d;
		private const double CheckOfflineEveryMilliseconds = 10 * 1000;
		private readonly string _storageFileName;
		private readonly Timer _flushTimer = new Timer();
		private readonly Timer _offlineCheckTimer = new Timer();
		/// <summary>
		/// Last offline state seen for each fqdn by the offline check.
		/// </summary>
		private readonly Dictionary<string, bool> _cameraOfflineMap = new Dictionary<string, bool>();
		private readonly ICredentialsStorage _credentialsStorage;

		public event CameraDescription.DlgOnCameraUpdated CameraUpdated;
		private IDictionary<string, JToken> _jsonStorage;

		public CamerasStorage(string storageFileName, ICredentialsStorage credentialsStorage)
		{
			_storageFileName = storageFileName;
			_credentialsStorage = credentialsStorage;
			LoadFromFile(storageFileName);
			ParseCamerasLoaded();
			ReindexIpAddresses();

			_flushTimer.Interval = DumpToDiskEveryMilliseconds;
			_flushTimer.Elapsed += FlushTimerOnElapsed;
			_flushTimer.Start();

			_offlineCheckTimer.Interval = CheckOfflineEveryMilliseconds;
			_offlineCheckTimer.Elapsed += OfflineCheckTimerOnElapsed;
			_offlineCheckTimer.Start();
		}

        public virtual void Dispose()
		{
			_offlineCheckTimer.Stop();
			_flushTimer.Stop();
			DumpStorage();
		}

		private void LoadFromFile(string fromFileName)
		{
			lock (_globalLock)
			{
				try
				{
					// A missing or unparsable file gives empty storage, and a later DumpStorage
					// writes that empty object over the file.
					_jsonStorage = JObject.Parse(File.ReadAllText(fromFileName));
				}
				catch (Exception)
				{
					_jsonStorage = new JObject();
				}
			}
		}

		private void FlushTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
		{
			DumpStorage();
		}

		private void OfflineCheckTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs elapsedEventArgs)
		{
			var changedDescriptions = new List<CameraDescription>();
			lock (_globalLock)
			{
				foreach (var camera in _cameraStorage)
				{
					// A camera not seen before counts as offline, so its first check raises
					// CameraUpdated only if it is online.
					var oldIsOffline = !_cameraOfflineMap.ContainsKey(camera.Key) || _cameraOfflineMap[camera.Key];
					var newIsOffline = camera.Value.IsOffline;
					if (oldIsOffline != newIsOffline)
					{
						changedDescriptions.Add(camera.Value);
					}
					_cameraOfflineMap[camera.Key] = newIsOffline;
				}
			}

			// Handlers run after the lock is released, so none of them runs while _globalLock is
			// held.
			foreach (var description in changedDescriptions)
			{
				CameraUpdated?.Invoke(description);
			}
		}

		private void DumpStorage()
		{
			lock (_globalLock)
			{
				try
				{
					// Writes the whole JSON each time; a failure is only logged, and the next tick
					// tries again.
					File.WriteAllText(_storageFileName, _jsonStorage.ToString());
				}
				catch (Exception e)
				{
					LoggerCorewrap._LogDebug("Unable to flush advertizer storage: {0}", e.Message);
				}
			}
		}

		private void ParseCamerasLoaded()
		{
			lock (_globalLock)
			{
				foreach (var fqdn in _jsonStorage.Keys)
				{
					// Each top-level value must be a JSON object for this cast.
					_cameraStorage[fqdn] = new CameraDescription((JObject)_jsonStorage[fqdn], _credentialsStorage);
				}
			}
		}

		void ReindexIpAddresses()
		{
			lock (_globalLock)
			{
				_ipToPlaceMap.Clear();
				foreach (var item in _cameraStorage)
				{
					_ipToPlaceMap[item.Value.IpAddress] = item.Key;
				}
			}
		}

		public CameraDescription GetCameraDescriptionByFqdn(string fqdn)
		{
			lock (_globalLock)
			{
				// A null or empty fqdn gives null, which is how GetCameraDescriptionByIpAddress
				// returns null for an unknown ip.
				return !String.IsNullOrEmpty(fqdn) && _cameraStorage.ContainsKey(fqdn) 
					? _cameraStorage[fqdn] 
					: null;
			}
		}

		public CameraDescription GetCameraDescriptionByIpAddress(string ipAddress)
		{
			return GetCameraDescriptionByFqdn(GetFqdnByIpAddress(ipAddress));
		}

		public string GetFqdnByIpAddress(string ipAddress)
		{
			lock (_globalLock)
			{
				return !_ipToPlaceMap.ContainsKey(ipAddress) ? null : _ipToPlaceMap[ipAddress];
			}
		}

		public CameraDescription.DeviceType GetCameraType(string fqdn)
		{
			lock (_globalLock)
			{
				if (!_cameraStorage.ContainsKey(fqdn))
				{
					return CameraDescription.DeviceType.None;
				}
				return _cameraStorage[fqdn].CameraType;
			}
		}

		public string[] EnumerateFqdn()
		{
			lock (_globalLock)
			{
				// Lists every camera, including those that share an ip address with another.
				return _cameraStorage.Keys.ToArray();
			}
		}

		public string[] EnumerateIpAddresses()
		{
			lock (_globalLock)
			{
				return _ipToPlaceMap.Keys.ToArray();
			}
		}

		public string[] EnumerateStreams(string fqdn)
		{
			try
			{
				var result = new List<string>();
				var description = GetCameraDescriptionByFqdn(fqdn);
				// A lookup or cast that fails here, for example an unknown fqdn giving a null
				// description or an info item without "channel", ends in the catch and gives an
				// empty array for the whole camera.
				if (description.CameraType != CameraDescription.DeviceType.Rtsp)
				{
					var infoElems = (JArray)description.CameraDescriptions["info"];
					foreach (JObject infoItem in infoElems.Cast<JObject>())
					{
						var value = infoItem["channel"].ToString();
						if (!String.IsNullOrEmpty(value))
						{
							result.Add(value);
						}
					}

					if (description.CameraType == CameraDescription.DeviceType.Ip)
					{
						ProcessIpPakStreams(result);
					}
				}
				else
				{
					// Rtsp cameras have one synthetic stream id: "cam1" gives "cam1_rtsp_stream".
					result.Add(fqdn + "_rtsp_stream");
				}
				return result.ToArray();
			}
			catch (Exception)
			{
				return new string[] {};
			}
		}

		/// <summary>
		/// Narrows a list of two or more stream names to one, trying in turn a name containing the
		/// lowercased Api2Client.StreamType name, a name containing "main", and the item at the
		/// StreamType index.
		/// </summary>
		private void ProcessIpPakStreams(List<string> streams)
		{
			if (streams.Count < 2)
			{
				return;
			}

			string desiredItem = "";

			// first try to detect stream specified by Api2Client.StreamType
			foreach (var item in streams)
			{
				if (item.Contains(Api2Client.StreamType.ToString().ToLower()))
				{
					desiredItem = item;
					break;
				}
			}
			if (!String.IsNullOrEmpty(desiredItem))
			{
				streams.Clear();
				streams.Add(desiredItem);
				return;
			}

			// Then try to detect item whith -main in its name
			foreach (var item in streams)
			{
				if (item.Contains("main"))
				{
					desiredItem = item;
					break;
				}
			}
			if (!String.IsNullOrEmpty(desiredItem))
			{
				// Our case here - we found main item
				// OK, try to detect secondary item
				var desiredIndex = streams.ToList().IndexOf(desiredItem);
				// Takes the item at the mirrored position counted from the end: with three names
				// and "main" at index 0 it takes index 2, and with "main" at index 1 of three it
				// takes that same item.
				var secondaryIndex = streams.Count - desiredIndex - 1;
				var secondaryItem = streams.ToArray()[secondaryIndex];
				streams.Clear();
				// Only names containing "-main" change; in those, "-main" becomes "-" plus the
				// lowercased StreamType name.
				streams.Add(secondaryItem.Replace("-main", "-" + Api2Client.StreamType.ToString().ToLower()));
				return;
			}
			
			// Otherwise, select the item at the stream type index
			desiredItem = streams.ToArray()[(int)Api2Client.StreamType];
			streams.Clear();
			streams.Add(desiredItem.Replace("-main", "-" + Api2Client.StreamType.ToString().ToLower()));
		}

		/// <summary>
		/// Scans every camera and rebuilds its stream list on each call; returns "" rather than
		/// null when nothing matches.
		/// </summary>
		public string GetFqdnByStreamId(string streamId)
		{
			var fqdn = EnumerateFqdn();
			foreach (var item in fqdn)
			{
				var names = EnumerateStreams(item);
				if (names.Contains(streamId))
				{
					return item;
				}
			}

			return "";
		}

		public bool ModifyStorage(string fqdn, JObject refreshedData)
		{
			var updated = false;
			CameraDescription description = null;
			lock (_globalLock)
			{
				if (_jsonStorage.ContainsKey(fqdn))
				{	
					var modTarget = (IDictionary<string, JToken>)_jsonStorage[fqdn];
					if (modTarget.ContainsKey("grabber_messages"))
					{
						// Dropping this key alone does not count as a change, so no event is
						// raised for it; it is still written at the next flush.
						modTarget.Remove("grabber_messages");
					}

					foreach (var item in refreshedData)
					{
						// A non-empty object whose key already exists is merged field by field,
						// skipping null values; any other value replaces the stored one whole.
						if (refreshedData[item.Key] is JObject newItem &&
						    newItem.Count > 0 &&
						    modTarget.ContainsKey(item.Key))
						{
							var destItem = (JObject)modTarget[item.Key];
							foreach (var source in newItem)
							{
								if (source.Value != null)
								{
									updated |= destItem[source.Key] != source.Value;
									
									// basic rewrite
									destItem[source.Key] = source.Value;
								}
							}
						}
						else
						{
							modTarget[item.Key] = refreshedData[item.Key];
							updated = true;
						}
					}
				}
				else
				{
					// Whole camera gets json
					_jsonStorage[fqdn] = refreshedData;
					updated = true;
				}

				if (updated)
				{
					// The description is rebuilt only on change, and the ip index with it.
					_cameraStorage[fqdn] = description = new CameraDescription((JObject) _jsonStorage[fqdn], _credentialsStorage);
					ReindexIpAddresses();
				}
			}
			if (updated)
			{
				CameraUpdated?.Invoke(description);
			}
			return updated;
		}

		public JObject GetCameraJson(string fqdn)
		{
			lock (_globalLock)
			{
				if (_jsonStorage.ContainsKey(fqdn))
				{
					// Returns the stored object itself, so changes made to it alter storage
					// without rebuilding the description or the index.
					return (JObject)_jsonStorage[fqdn];
				}
			}

			return null;
		}

		public void RenameCamera(string fqdn, string newName)
		{
			// The fqdn must exist and have a "grabber" object. The new name is written into the
			// stored JSON, and ModifyStorage, given that same object, rebuilds the description and
			// raises CameraUpdated when it reports a change.
			var cameraJson = GetCameraJson(fqdn);
			(cameraJson["grabber"] as JObject)["place_renamed"] = newName;
			ModifyStorage(fqdn, cameraJson);
		}

		/// <summary>
		/// Removes the camera from both maps without raising CameraUpdated.
		/// </summary>
		public void RemoveCamera(string fqdn)
		{
			lock (_globalLock)
			{
				if (_jsonStorage.ContainsKey(fqdn))
				{
					_jsonStorage.Remove(fqdn);
				}

				if (_cameraStorage.ContainsKey(fqdn))
				{
					var instance = _cameraStorage[fqdn];
					if (_ipToPlaceMap.ContainsKey(instance.IpAddress))
					{
						_ipToPlaceMap.Remove(instance.IpAddress);
					}

					_cameraStorage.Remove(fqdn);
					// The removal above drops the ip even when another camera shares it;
					// reindexing restores that camera's entry.
					ReindexIpAddresses();
				}
			}
		}
	}
}
