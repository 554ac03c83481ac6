/*
 * Turns an updated OnvifItem into the JSON entry for an RTSP camera. The entry is keyed by the
 * item's serial number, which also becomes its fqdn.
 */
using System;
using DordaVio.StreamsWrapper;
using BaseLib;
using Newtonsoft.Json.Linq;

namespace DordaVio.Onvif
{
  public class OnvifItemConverter
  {
    const int DefaultRtspPort = 554;

    public static JObject ToAdvertizerJson(OnvifItem item, int regionId)
    {
      var json = new JObject();
      
      // Credentials go through XorString here, while the stream URI below carries them URL-escaped
      // instead.
      var cameraOptions = new JObject
      {
        {"ipaddress", item.Host},
        {"username", item.Username.XorString()},
        {"password", item.Password.XorString()}
      };

      var grabberOptions = new JObject
      {
        {"slot", 1},
        {"uptime", 0},
        {"region_id", regionId},
        {"camera_view", 1},
        {"keep_local_copy", false},
        {"object_id", 1},
        {"is_stand_alone", false},
        {"place", string.IsNullOrEmpty(item.Name) ? "Camera " + item.Host: item.Name}
      };
      cameraOptions["grabber"] = grabberOptions;

      var rtspCameraOptions = new JObject();
      var uriBuilder = new UriBuilder(item.StreamUri)
      {
        UserName = Uri.EscapeDataString(item.Username),
        Password = Uri.EscapeDataString(item.Password),
      };
      uriBuilder.Port = uriBuilder.Port <= 0 ? DefaultRtspPort : uriBuilder.Port;
      rtspCameraOptions["stream_uri"] = uriBuilder.ToString();
      cameraOptions["cameras_rtsp"] = rtspCameraOptions;
      // Message lists start empty, and grabber_messages holds separate info and error arrays.
      cameraOptions["cameras_messages"] = new JArray();
      cameraOptions["grabber_messages"] = new JObject();
      var grabberMessages = (JObject)cameraOptions["grabber_messages"];
      grabberMessages["info"] = new JArray();
      grabberMessages["error"] = new JArray();
      cameraOptions["api_version"] = CameraDescription.ApiType.Rtsp.ToString();
      cameraOptions["fqdn"] = item.SerialNumber;
      cameraOptions["json_last_update_timestamp"] = CameraDescription.GetCurrentTimestampString();

      json[item.SerialNumber] = cameraOptions;
      
      return json;
    }
  }
}
