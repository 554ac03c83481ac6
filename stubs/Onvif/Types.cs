// Stub: stands in for the outside ONVIF client libraries' data types and their deferred call
// (onvif.services, utils); only the members OnvifClient uses.
using System;

namespace utils
{
  /// <summary>A call that runs when asked for its result.</summary>
  public class Async<T>
  {
    readonly Func<T> _call;

    public Async(Func<T> call)
    {
      _call = call;
    }

    public T RunSynchronously() => _call();
  }
}

namespace onvif.services
{
  public enum StreamType
  {
    RTP_Unicast,
    RTP_Multicast,
  }

  public class StreamSetup
  {
    public StreamType stream;
  }

  public class Profile
  {
    public string token;
  }

  public class MediaUri
  {
    public string uri;
  }

  public class DeviceInformation
  {
    public string SerialNumber;
  }
}
