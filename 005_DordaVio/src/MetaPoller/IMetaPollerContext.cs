using DordaVio.StreamsWrapper;
using Newtonsoft.Json.Linq;

namespace DordaVio.MetaPoller
{
  /// <summary>
  /// The register the poller reads its devices from and stores their metadata in.
  /// </summary>
  public interface IMetaPollerContext
  {
    string[] EnumerateIpAddresses();
    CameraDescription GetCameraDescriptionByIpAddress(string ipAddress);
    bool ModifyStorage(string fqdn, JObject refreshedData);
  }
}
