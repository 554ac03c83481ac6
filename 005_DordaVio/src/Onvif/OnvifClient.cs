/*
 * Discovers cameras on the network and fills in their serial number, name, stream URI and
 * credentials. Discovery results arrive through OnNodeLoaded, which appends new hosts to the
 * shared _discoveredItems list under its lock. The Go loop works on snapshots of that list and,
 * for each item due an update, tries the ISAPI HTTP interface first and ONVIF second. Callers
 * learn of progress through the delegate fields, which are invoked synchronously from OnNodeLoaded
 * and from the update methods. IsUpdating reports whether the discovery window opened by
 * StartSearch is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using DordaVio.Advertizer;
using DordaVio.Classes;
using DordaVio.StreamsWrapper;
using LoggerLib;
using Netlib2.Basis;
using odm.core;
using odm.onvif;
using onvif.services;
using utils;

namespace DordaVio.Onvif
{
  public class OnvifClient : NetlibThread
  {
    /// <summary>
    /// In seconds; used both as the discovery window and as the timer interval that ends it.
    /// </summary>
    private const int OnvifTimeout = 30;

    public delegate void DlgOnOnvifItemUpdated(OnvifClient client, OnvifItem item);
    public delegate void DlgOnOnvifItemUpdating(OnvifClient client, OnvifItem item);
    public delegate void DlgOnOnvifItemInitialized(OnvifClient client, OnvifItem[] items);
    public delegate void DlgOnOnvifCredentialsFail(OnvifClient client, OnvifItem item);
    public DlgOnOnvifCredentialsFail OnOnvifCredentialsFail;

    public ICredentialsStorage CredentialsStorage;
    public DlgOnOnvifItemInitialized OnOnvifItemInitialized;
    public DlgOnOnvifItemUpdating OnOnvifItemUpdating;
    public DlgOnOnvifItemUpdated OnOnvifItemUpdated;

    public int TimeoutCredentialRetry { get; set; }
    public int TimeoutDiscoveryUpdate { get; set; }

    readonly List<OnvifItem> _discoveredItems = new List<OnvifItem>();
    /// <summary>
    /// Its enabled state is the "search running" flag: StartSearch turns it on and its first tick
    /// turns it off again.
    /// </summary>
    readonly System.Windows.Threading.DispatcherTimer _updateTimeoutTimer = new System.Windows.Threading.DispatcherTimer();
    INvtManager _deviceManager;

    
    public OnvifClient(ICredentialsStorage credentialsStorage)
    {
      TimeoutCredentialRetry = 1000;
      TimeoutDiscoveryUpdate = 5000;
      CredentialsStorage = credentialsStorage;

      _updateTimeoutTimer.Interval = TimeSpan.FromSeconds(OnvifTimeout);
      _updateTimeoutTimer.IsEnabled = false;
      _updateTimeoutTimer.Tick += (sender, args) =>
      {
        _updateTimeoutTimer.IsEnabled = false;
      };

      _deviceManager = new NvtManager();
      _deviceManager.Observe().Subscribe(OnNodeLoaded);

      // Subscribing before Discover means nodes reported by this first search reach OnNodeLoaded.
      StartSearch();
    }

    public new void Dispose()
    {
      base.Dispose();

      if (_deviceManager != null)
      {
        _deviceManager.Observe().Idle();
        _deviceManager = null;
      }
    }

    public void StartSearch()
    {
      // A call during a running search is ignored rather than starting a second, overlapping
      // discovery.
      if (_updateTimeoutTimer.IsEnabled)
      {
        return;
      }

      _updateTimeoutTimer.IsEnabled = true;
      _deviceManager.Discover(TimeSpan.FromSeconds(OnvifTimeout));
    }

    void OnNodeLoaded(INvtNode node)
    {
      if (node.identity.uris.Length == 0) // NOTE: Not enough data is available
      {
        return;
      }

      try
      {
        lock (_discoveredItems)
        {
          // A URI is dropped when its host is already listed or starts with '[', which is how
          // Uri.Host writes an IPv6 literal.
          var items = node.identity.uris
          .Select(uri => new
          {
            uri = uri,
            alreadyPresent = _discoveredItems.Any(i => i.Host == uri.Host) || uri.Host[0] == '[',
          })
          .Where(e => !e.alreadyPresent)
          .Select(e => new OnvifItem
          {
            Host = e.uri.Host,
            DeviceServiceUri = e.uri.OriginalString,
            LastUpdated = DateTime.MinValue,
          })
          .ToArray();

          foreach (var item in items)
          {
            _discoveredItems.Add(item);
          }

          // Called under the list lock, even with an empty array when every URI was skipped; any
          // exception, including one from the handler, is discarded.
          OnOnvifItemInitialized?.Invoke(this, items);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Tries the ISAPI HTTP endpoints with the "(default)" credentials. deviceInfo supplies the
    /// serial number, and the first StreamingChannel of the channel list supplies the name and id.
    /// The item counts as updated only when all three are found.
    /// </summary>
    void StartIsapiItemUpdate(OnvifItem itemToUpdate, bool raiseFailEvent)
    {
      if (itemToUpdate == null)
      {
        return;
      }

      itemToUpdate.IsUpdating = true;
      OnOnvifItemUpdating?.Invoke(this, itemToUpdate);

      try
      {
        using (var client = new WebTimeoutClient(5000))
        {
          try
          {
            client.UseDefaultCredentials = true;
            client.Credentials = CredentialsStorage.GetCredentialsFor("(default)");
            client.Encoding = new UTF8Encoding();
            var urlDeviceInfo = "http://" + itemToUpdate.Host + "/ISAPI/System/deviceInfo";
            var responseDeviceInfo = client.DownloadString(urlDeviceInfo);
            // Returning here after termination skips the retry delay, but the finally block still
            // clears IsUpdating.
            if (IsTerminated) return;

            var urlChannels = "http://" + itemToUpdate.Host + "/ISAPI/Streaming/channels";
            var responseChannels = client.DownloadString(urlChannels);
            if (IsTerminated) return;

            var xmlDeviceInfo = new XmlDocument();
            xmlDeviceInfo.LoadXml(responseDeviceInfo);
            if (xmlDeviceInfo.DocumentElement != null)
            {
              var nameSpaceManager = new XmlNamespaceManager(xmlDeviceInfo.NameTable);
              // The root's namespace is bound to the prefix "casted" because an XPath step without
              // a prefix only matches elements in no namespace.
              nameSpaceManager.AddNamespace("casted", xmlDeviceInfo.DocumentElement.NamespaceURI);
              var node = xmlDeviceInfo.DocumentElement.SelectSingleNode("//casted:serialNumber", nameSpaceManager);
              if (node != null)
              {
                itemToUpdate.SerialNumber = node.InnerText;
                var xmlStreamingChannels = new XmlDocument();
                xmlStreamingChannels.LoadXml(responseChannels);
                if (xmlStreamingChannels.DocumentElement != null)
                {
                  nameSpaceManager = new XmlNamespaceManager(xmlStreamingChannels.NameTable);
                  nameSpaceManager.AddNamespace("casted", xmlStreamingChannels.DocumentElement.NamespaceURI);
                  var nodeName = xmlStreamingChannels.SelectSingleNode("//casted:StreamingChannelList/casted:StreamingChannel/casted:channelName", nameSpaceManager);
                  if (nodeName != null)
                  {
                    itemToUpdate.Name = nodeName.InnerText;
                    var nodeId = xmlStreamingChannels.SelectSingleNode("//casted:StreamingChannelList/casted:StreamingChannel/casted:id", nameSpaceManager);
                    if (nodeId != null)
                    {
                      itemToUpdate.StreamUri = "rtsp://" + itemToUpdate.Host + ":554/Streaming/Channels/" + nodeId.InnerText;
                      var credentials = CredentialsStorage.GetCredentialsFor("(default)");
                      itemToUpdate.Username = credentials.UserName;
                      itemToUpdate.Password = credentials.Password;
                      itemToUpdate.LastUpdated = DateTime.Now;
                      itemToUpdate.LastError = "";
                      itemToUpdate.IsUpdated = true;

                      OnOnvifItemUpdated?.Invoke(this, itemToUpdate);
                    }
                  }
                }
              }
            }
          }
          catch (Exception ex)
          {
            itemToUpdate.LastError = ex.Message;
          }

          // NOTE: Telling about slow login process - postpone device updating for a while
          SleepIfCan(TimeoutCredentialRetry);

          // IsUpdated is only ever set to true, so once an item has succeeded, a later failure
          // does not mark it failed here. The delay above runs on success too.
          if (!itemToUpdate.IsUpdated)
          {
            itemToUpdate.IsFailed = true;

            // Go passes false, so in that path the fail event is left to the ONVIF attempt that
            // follows.
            if (OnOnvifCredentialsFail != null & raiseFailEvent)
            {
              OnOnvifCredentialsFail.Invoke(this, itemToUpdate);
            }
          }
        }
      }
      catch
      {
      }
      finally
      {
        lock (itemToUpdate)
        {
          itemToUpdate.IsUpdating = false;
        }
      }
    }

    /// <summary>
    /// ONVIF fallback: opens a session with the "(default)" credentials, takes the stream URI of
    /// the first media profile and reads the device serial. An empty profile list or any failed
    /// call only records LastError. Success clears IsFailed, which the ISAPI attempt may have set.
    /// </summary>
    void StartOnvifItemUpdate(OnvifItem itemToUpdate)
    {
      itemToUpdate.IsUpdating = true;
      if (OnOnvifItemUpdating != null)
      {
        OnOnvifItemUpdating(this, itemToUpdate);
      }

      try
      {
        var credentials = CredentialsStorage.GetCredentialsFor("(default)");
        var deviceSessionFactory = new NvtSessionFactory(credentials);
        var uriService = new Uri(itemToUpdate.DeviceServiceUri);
        var deviceSession = deviceSessionFactory.CreateSession(uriService);

        // NOTE: Trying and getting serial number and rtsp uri
        try
        {
          var streamSetup = new StreamSetup { stream = StreamType.RTP_Unicast };
          var profiles = ((IMediaAsync)deviceSession).GetProfiles().RunSynchronously();
          var mediaUri = ((IMediaAsync)deviceSession).GetStreamUri(streamSetup, profiles[0].token).RunSynchronously();
          var deviceInfo = ((IDeviceAsync)deviceSession).GetDeviceInformation().RunSynchronously();
          itemToUpdate.SerialNumber = deviceInfo.SerialNumber;
          itemToUpdate.StreamUri = mediaUri.uri;
          itemToUpdate.Username = credentials.UserName;
          itemToUpdate.Password = credentials.Password;
          itemToUpdate.LastUpdated = DateTime.Now;
          itemToUpdate.LastError = "";
          itemToUpdate.IsUpdated = true;
          itemToUpdate.IsFailed = false;

          OnOnvifItemUpdated?.Invoke(this, itemToUpdate);
        }
        catch (Exception ex)
        {
          itemToUpdate.LastError = ex.Message;
        }

        // NOTE: Telling about slow login process - postpone device updating for a while
        SleepIfCan(TimeoutCredentialRetry);

        // Unlike the ISAPI path, the fail event is raised on every failure here.
        if (!itemToUpdate.IsUpdated)
        {
          itemToUpdate.IsFailed = true;
          OnOnvifCredentialsFail?.Invoke(this, itemToUpdate);
        }
      }
      catch (Exception)
      {
      }
      finally
      {
        lock (itemToUpdate)
        {
          itemToUpdate.IsUpdating = false;
        }
      }
    }

    public bool IsUpdating()
    {
      return _updateTimeoutTimer.IsEnabled;
    }

    /// <summary>
    /// Returns true when the host should be left out. That is the case when StreamsWrapper already
    /// knows it under an fqdn with a non-RTSP type, or when port 8080 opens and
    /// /api/v2/monitoring.json answers with a non-empty body. Any error during the request gives
    /// false.
    /// </summary>
    bool IsVkCameraOnIp(string ipAddress)
    {
      var wrapper = StreamsWrapper.StreamsWrapper.Instance();
      var fqdn = wrapper.GetFqdnByIpAddress(ipAddress);
      if (! string.IsNullOrEmpty(fqdn))
      {
        var cameraType = wrapper.GetCameraType(fqdn);
        if (cameraType != CameraDescription.DeviceType.Rtsp)
        {
          return true;
        }
      }

      if (!AdvertizerUtilities.TryOpenCamera(ipAddress, 8080))
      {
        return false;
      }

      try
      {
        var monitoringUrl = "http://" + ipAddress + ":8080/api/v2/monitoring.json";
        using (var client = new WebTimeoutClient(1000))
        {
          var monitoringResponse = client.DownloadString(monitoringUrl);
          return ! string.IsNullOrEmpty(monitoringResponse);
        }
      }
      catch
      {
        return false;
      }
    }

    protected override void Go()
    {
      SleepIfCan(1000);

      while (!IsTerminated)
      {
        try
        {
          List<OnvifItem> itemsSnapshot;
          lock (_discoveredItems)
          {
            // Iterating a copy lets OnNodeLoaded add items meanwhile without the lock being held
            // through slow network calls.
            itemsSnapshot = new List<OnvifItem>(_discoveredItems);
          }

          foreach (var item in itemsSnapshot)
          {
            // LastUpdated starts at DateTime.MinValue, so each item qualifies once and then again
            // only after midnight. Items marked failed are skipped, so a device that fails both
            // ISAPI and ONVIF is not tried again.
            if (item.LastUpdated < DateTime.Today && ! item.IsUpdating && ! item.IsFailed)
            {
              var host = item.Host;
              
              if (IsVkCameraOnIp(host))
              {
                item.IsFailed = true;
                continue;
              }

              var itemToUpdate = item;
              item.IsUpdating = true;
              // An ISAPI failure sets IsFailed, which is what sends the item on to ONVIF.
              StartIsapiItemUpdate(itemToUpdate, false);
              if (itemToUpdate.IsFailed)
              {
                StartOnvifItemUpdate(itemToUpdate);
              }
            }
            if (IsTerminated) return;
          }
        }
        catch
        {
        }

        SleepIfCan(TimeoutDiscoveryUpdate);

      }
    }

    /// <summary>
    /// Waits in 1 ms steps so a termination request cuts the wait short; for example, 1000 ms
    /// becomes about a thousand short sleeps, ending early once IsTerminated is set.
    /// </summary>
    private void SleepIfCan(int milliSeconds)
    {
      var whenToWakeUp = DateTime.Now + TimeSpan.FromMilliseconds(milliSeconds);
      while (DateTime.Now < whenToWakeUp && !IsTerminated)
      { // We sometimes have no awake-sleep intervals shorter than 1 ms
        System.Threading.Thread.Sleep(1);
      }
    }
  }

}
