/*
 * Turns one device's polled status JSON in Input into the metadata document stored in Output, with
 * a cameras block, a grabber block and top-level device fields. Set Input and ApiType before
 * calling Convert; for usb-pak devices also set the two ports. Convert replaces Output on each
 * call. Convert branches once on whether the device type is "usb-pak": that case lists every
 * channel and adds ports, while the other case picks a single channel. The other case may also
 * rewrite the fqdn in Input as well as in Output, and it adds an empty "meta" object.
 */
using System;
using System.Linq;
using DordaVio.StreamsWrapper;
using BaseLib;
using Newtonsoft.Json.Linq;

namespace DordaVio.MetaPoller
{
  class MetaConverter
  {
    public JObject Input { get; set; }
    public JObject Output { get; set; }
    public CameraDescription.ApiType ApiType { get; set; }

    public int ArchivePort { get; set; } = 9000;
    public int LivePort { get; set; } = 8998;

    /// <summary>
    /// A missing key gives false. The token text is lower-cased, so a JSON true (text "True") and
    /// the string "TRUE" both count, while 1 or "yes" do not.
    /// </summary>
    private bool CheckInputBool(string keyName)
    {
      return Input.ContainsKey(keyName) && Input[keyName].ToString().ToLower() == "true";
    }

    /// <summary>
    /// Uses local time as day/month/year hour:minute:second, with every part zero-padded, so a
    /// single-digit day or minute gets a leading zero.
    /// </summary>
    public static string GetCurrentTimestampString()
    {
      var currentDateTime = DateTime.Now;
      return $"{currentDateTime.Day:D2}/{currentDateTime.Month:D2}/{currentDateTime.Year:D4} {currentDateTime.Hour:D2}:{currentDateTime.Minute:D2}:{currentDateTime.Second:D2}";
    }

    public void Convert()
    {
      // "type", "channels" and "fqdn" must be present; reading a missing one throws before any
      // output is built.
      var isUsbPak = Input["type"].ToString() == "usb-pak";

      var channelInfoArray = (JArray) Input["channels"];
      // An empty channel array throws here, so Output keeps whatever it held before.
      if (!channelInfoArray.Any())
      {
        throw new BaseException("Unable to convert metainfo - no camera channels provided");
      }

      var infoArray = new JArray();
      if (!isUsbPak)
      {
        // Prefers the first channel object whose "stream" equals the Api2 client stream type,
        // ignoring case. With no match it falls back to the first array entry, whatever its
        // stream.
        var apiClientChannelInfo = channelInfoArray.OfType<JObject>().FirstOrDefault(channelInfo =>
          channelInfo.TryGetValue("stream", out var streamTokenValue) &&
          string.Equals(streamTokenValue.ToString(), Api2.Api2Client.StreamType.ToString(), StringComparison.CurrentCultureIgnoreCase)) ??
          (JObject) channelInfoArray[0];

        // Broadcasting counts as on when any of the main, sub or plain broadcast flags is true.
        var infoItem = new JObject
        {
          { "is_broadcasting", CheckInputBool("broadcast.main") || CheckInputBool("broadcast.sub") || CheckInputBool("broadcast") }
        };

        if (apiClientChannelInfo.TryGetValue("channel", out var channelToken))
        {
          infoItem["channel"] = channelToken;
        }

        if (apiClientChannelInfo.TryGetValue("view_id", out var viewIdToken))
        {
          infoItem["view_id"] = viewIdToken;
        }

        if (Input.TryGetValue("is_upstream_connected", out var isUpstreamConnectedToken))
        {
          infoItem["is_upstream_connected"] = isUpstreamConnectedToken;
        }

        infoArray.Add(infoItem);
      }
      else
      {
        // Each channel is cast to JObject, so a non-object entry in the array throws here.
        foreach (var channelInfo in channelInfoArray.Cast<JObject>())
        {
          var infoItem = new JObject
          {
            { "is_broadcasting", CheckInputBool("broadcast.main") || CheckInputBool("broadcast.sub") || CheckInputBool("broadcast") }
          };

          if (channelInfo.TryGetValue("channel", out var channelToken))
          {
            infoItem["channel"] = channelToken;
          }

          if (channelInfo.TryGetValue("view_id", out var viewIdToken))
          {
            infoItem["view_id"] = viewIdToken;
          }

          // Only usb-pak channels carry the "plugged" state into their info item.
          if (channelInfo.TryGetValue("plugged", out var pluggedToken))
          {
            infoItem["plugged"] = pluggedToken;
          }

          if (Input.TryGetValue("is_upstream_connected", out var isUpstreamConnectedToken))
          {
            infoItem["is_upstream_connected"] = isUpstreamConnectedToken;
          }

          infoArray.Add(infoItem);
        }
      }

      var camerasObject = new JObject
      {
        { "info", infoArray }
      };

      // Archive and live ports are reported only for usb-pak devices.
      if (isUsbPak)
      {
        camerasObject.Add("archive_port", ArchivePort);
        camerasObject.Add("live_port", LivePort);
      }

      // Stays 0 when either disk figure is missing or the total is 0 or less; for example, 50 free
      // of 200 total gives 25.
      double percentFree = 0;
      if (Input.TryGetValue("disk_free_gb", out var diskFreeToken) && Input.TryGetValue("disk_total_gb", out var diskTotalToken))
      {
        var diskFree = diskFreeToken.ToObject<double>();
        var diskTotal = diskTotalToken.ToObject<double>();
        if (diskTotal > 0)
        {
          percentFree = diskFree * 100.0 / diskTotal;
        }
      }

      // keep_local_copy is true for any record or manual-record flag, while recording_requested is
      // true only for the manual ones, so the second implies the first.
      var grabberObject = new JObject
      {
        {"keep_local_copy", CheckInputBool("record") || CheckInputBool("record.main") || CheckInputBool("record.sub") || CheckInputBool("manual_record") || CheckInputBool("manual_record.main") || CheckInputBool("manual_record.sub")},
        {"oldest_stored_minute", 0},
        {"percent_free", percentFree},
        {"recording_requested", CheckInputBool("manual_record") || CheckInputBool("manual_record.main") || CheckInputBool("manual_record.sub")}
      };

      if (Input.TryGetValue("object_id", out var objectIdToken))
      {
        grabberObject["object_id"] = objectIdToken;
      }

      if (Input.TryGetValue("place", out var placeToken))
      {
        grabberObject["place"] = placeToken;
      }

      if (Input.TryGetValue("region_id", out var regionIdToken))
      {
        grabberObject["region_id"] = regionIdToken;
      }

      if (Input.TryGetValue("room_number", out var roomNumberToken))
      {
        grabberObject["room_number"] = roomNumberToken;
      }

      if (Input.TryGetValue("slot", out var slotToken))
      {
        grabberObject["slot"] = slotToken;
      }

      // usb-pak devices report their view under "view" and others under "camera_view"; both end up
      // as the grabber's "camera_view".
      if (isUsbPak && Input.TryGetValue("view", out var viewToken))
      {
        grabberObject["camera_view"] = viewToken;
      }

      if (!isUsbPak && Input.TryGetValue("camera_view", out var cameraViewToken))
      {
        grabberObject["camera_view"] = cameraViewToken;
      }

      // For non-usb-pak devices that have both serial and device_model, the fqdn may be rebuilt,
      // and it is written back into Input so later reads of Input see the new value.
      var fixedFqdn = Input["fqdn"].ToString();
      if (!isUsbPak && Input.TryGetValue("serial", out var serialToken))
      {
        if (Input.TryGetValue("device_model", out var deviceModelToken))
        {
          fixedFqdn = FixMissingSerialInFqdn(fixedFqdn, serialToken.ToString(), deviceModelToken.ToString());
          Input["fqdn"] = fixedFqdn;
        }
      }

      // One timestamp is taken so both timestamp fields carry the same value.
      var metaTimestamp = GetCurrentTimestampString();
      Output = new JObject
      {
        { "fqdn", fixedFqdn },
        { "ipaddress", Input["ip"] },
        { "is_offline", false },
        { "json_last_update_timestamp", metaTimestamp },
        { "error_message", "" },
        { "cameras", camerasObject },
        { "grabber", grabberObject },
        { "is_usb_pak", isUsbPak },
        { "api_version", ApiType.ToString() },
        { "last_monitoring_timestamp", metaTimestamp },
      };

      if (Input.TryGetValue("grabber_messages", out var grabberMessagesToken))
      {
        Output["grabber_messages"] = grabberMessagesToken;
      }

      if (!isUsbPak)
      {
        Output["meta"] = new JObject();
      }
    }

    /// <summary>
    /// Builds "serial-model" unless a part is empty or the fqdn already starts with the serial. For
    /// example, fqdn "cam7" with serial "AB12" and model "X1" gives "AB12-X1", while fqdn "AB12-X1"
    /// is returned unchanged.
    /// </summary>
    public static string FixMissingSerialInFqdn(string fqdn, string serial, string deviceModel)
    {
      // NOTE: can't fix serial
      if (string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(deviceModel))
      {
        return fqdn;
      }

      if (fqdn.StartsWith(serial))
      { // Already fixed
        return fqdn;
      }

      return serial + "-" + deviceModel;
    }
  }
}
