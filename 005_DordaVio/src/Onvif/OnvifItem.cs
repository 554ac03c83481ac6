/*
 * Mutable record for one discovered device: progress flags, last update time and error, address,
 * credentials, service and stream URIs, serial and name.
 */
using System;

namespace DordaVio.Onvif
{
  public class OnvifItem
  {
    public bool IsUpdated = false;
    public bool IsUpdating = false;
    public bool IsFailed = false;

    public DateTime LastUpdated;
    public string LastError;

    public string Host;
    public string Username;
    public string Password;
    public string DeviceServiceUri;
    public string StreamUri;
    public string SerialNumber;
    public string Name;

    public OnvifItem()
    {
    }
  }
}
