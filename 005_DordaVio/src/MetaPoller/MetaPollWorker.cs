/*
 * Polls a device only when told to: InitiatePoll starts at most one background Poll at a time.
 * Poll finds the device in the context by IpAddress, fetches monitoring.json through a new
 * Api2Client on port 8080, converts it with MetaConverter and stores the output under the fqdn it
 * carries. Dispose cancels the token that every fetch shares, so fetches still running or started
 * later are aborted. IpAddress must be set before a poll or EnsureApiType.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DordaVio.Api2;
using DordaVio.StreamsWrapper;
using LoggerLib;
using Newtonsoft.Json.Linq;

namespace DordaVio.MetaPoller
{
  /// <summary>
  /// Polls one device's monitoring.json and stores it, converted, in the register.
  /// </summary>
  public class MetaPollWorker : IDisposable
  {
    private readonly IMetaPollerContext _metaContext;
    private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
    /// <summary>
    /// 0 when idle and 1 while a poll runs; it is an int so that Interlocked can swap it.
    /// </summary>
    private int _isPolling;

    public IPAddress IpAddress { get; set; }
    public bool IsMonitoringEnabled { get; set; }
    public CameraDescription.ApiType ApiType { get; private set; } = CameraDescription.ApiType.None;

    public MetaPollWorker(IMetaPollerContext metaContext)
    {
      _metaContext = metaContext;
    }

    public void Dispose()
    {
      _cancellation.Cancel();
    }

    /// <summary>
    /// Starts one poll in the background; a call while the previous poll runs is skipped.
    /// </summary>
    public void InitiatePoll()
    {
      // Exchange writes 1 and returns the old value, so a 1 means a running poll owns the flag and
      // this call leaves it alone.
      if (!IsMonitoringEnabled || Interlocked.Exchange(ref _isPolling, 1) == 1)
      {
        return;
      }

      Task.Run(async () =>
      {
        try
        {
          await Poll();
        }
        catch (Exception ex)
        {
          LoggerCorewrap._LogDebug("Unable to poll metainfo from {0}: {1}", IpAddress, ex.Message);
        }
        finally
        {
          // Clearing the flag in finally keeps a failed poll from blocking every later one.
          Interlocked.Exchange(ref _isPolling, 0);
        }
      });
    }

    /// <summary>
    /// Api2 when the device answers its /api/v2 monitoring; throws when it does not.
    /// </summary>
    public async Task EnsureApiType()
    {
      if (ApiType == CameraDescription.ApiType.None)
      {
        await GetMonitoringAsync(_metaContext.GetCameraDescriptionByIpAddress(IpAddress.ToString()));
        ApiType = CameraDescription.ApiType.Api2;
      }
    }

    private async Task Poll()
    {
      var description = _metaContext.GetCameraDescriptionByIpAddress(IpAddress.ToString());
      // RTSP cameras have no monitoring API, so they are not polled here.
      if (description == null || description.CameraType == CameraDescription.DeviceType.Rtsp)
      {
        return;
      }

      var converter = new MetaConverter
      {
        Input = await GetMonitoringAsync(description),
        ApiType = ApiType = description.CameraApiType
      };
      converter.Convert();
      _metaContext.ModifyStorage(converter.Output["fqdn"].ToString(), converter.Output);
    }

    private Task<JObject> GetMonitoringAsync(CameraDescription description)
    {
      // A missing description or account yields an empty user name and password.
      var credentials = description?.Credentials ?? new NetworkCredential();
      return Api2Client.Instantiate(new Uri($"http://{IpAddress}:8080/api/v2"), credentials.UserName, credentials.Password)
        .GetMonitoringAsync(_cancellation.Token);
    }
  }
}
