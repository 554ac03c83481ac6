/*
 * Background thread that keeps one MetaPollWorker per polled IP address, reconciling the worker
 * set with the context's address list and asking every worker to poll. The loop wakes each
 * SingleTickTimeout and runs a pass once _nextPollAt has passed; ForcePolling resets that time so
 * the next tick polls at once. The worker dictionary is shared with GetMetaApiTypeByIp and Dispose
 * and is only touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DordaVio.StreamsWrapper;
using ConfigLib;
using LoggerLib;
using Netlib2.Basis;

namespace DordaVio.MetaPoller
{
  public class MetaPollerEngine : NetlibThread
  {
    public static TimeSpan SingleTickTimeout = TimeSpan.FromMilliseconds(1000);
    /// <summary>
    /// Read from configuration once, when the type is first used; it defaults to 60 seconds.
    /// </summary>
    public static TimeSpan ForcedPollEvery = TimeSpan.FromSeconds(ConfigCorewrap._CfgGetInt("ForcedPollEverySeconds", 60));

    private readonly IMetaPollerContext _metaContext;
    private readonly Dictionary<string, MetaPollWorker> _metaWorkers = new Dictionary<string, MetaPollWorker>();
    private DateTime _nextPollAt = DateTime.MinValue;

    public bool IsMonitoringEnabled { get; set; }

    public MetaPollerEngine(IMetaPollerContext metaContext)
    {
      _metaContext = metaContext;
    }

    /// <summary>
    /// Declared with new, so it runs only when called through a MetaPollerEngine reference. It
    /// calls the base Dispose first, then disposes every worker.
    /// </summary>
    public new void Dispose()
    {
      base.Dispose();
      lock (_metaWorkers)
      {
        foreach (var worker in _metaWorkers.Values)
        {
          worker.Dispose();
        }
      }
    }

    public void ForcePolling()
    {
      _nextPollAt = DateTime.MinValue;
    }

    protected override void Go()
    {
      LoggerCorewrap._LogDebug("Metapoller thread was started");

      while (!IsTerminated)
      {
        try
        {
          if (DateTime.Now >= _nextPollAt)
          {
            // DateTime.MinValue, set at start and by ForcePolling, is replaced with now so the
            // schedule restarts from the present. Adding the interval to the previous target
            // rather than to now keeps the schedule from drifting when a pass runs late.
            if (_nextPollAt < new DateTime(2000, 1, 1))
            {
              _nextPollAt = DateTime.Now;
            }
            _nextPollAt += ForcedPollEvery;

            EnsurePolling();
          }
        }
        catch (Exception ex)
        {
          LoggerCorewrap._LogDebug("Metapoller exception: {0}{1}", ex.Message, ex.StackTrace);
        }

        System.Threading.Thread.Sleep(SingleTickTimeout);
      }

      LoggerCorewrap._LogDebug("Metapoller thread was terminated");
    }

    private void EnsurePolling()
    {
      var ipList = _metaContext.EnumerateIpAddresses().ToArray();
      var addList = new List<string>();

      lock (_metaWorkers)
      {
        // Need to add something?
        // A camera registered by host name (a URL added by hand) has no address to poll.
        foreach (var ip in ipList.Where(ip => !_metaWorkers.ContainsKey(ip) && IPAddress.TryParse(ip, out _)))
        {
          addList.Add(ip);
        }

        // Need to delete something?
        foreach (var nvrFqdn in _metaWorkers.Keys.Where(ip => !ipList.Contains(ip)).ToArray())
        {
          // Workers whose address left the list are disposed, including ones GetMetaApiTypeByIp
          // created for addresses the context does not list.
          _metaWorkers[nvrFqdn].Dispose();
          _metaWorkers.Remove(nvrFqdn);
        }

        // Add new workers
        foreach (var ip in addList)
        {
          _metaWorkers.Add(ip, new MetaPollWorker(_metaContext)
          {
            IpAddress = IPAddress.Parse(ip),
            IsMonitoringEnabled = IsMonitoringEnabled,
          });
        }

        // Ensure all preapared
        foreach (var worker in _metaWorkers)
        {
          worker.Value.InitiatePoll();
        }
      }
    }

    /// <summary>
    /// Reuses or registers the worker for the address, then awaits EnsureApiType outside the lock.
    /// The address must parse as an IP address, or Parse throws to the caller. Any failure inside
    /// EnsureApiType yields ApiType.None instead.
    /// </summary>
    public async Task<CameraDescription.ApiType> GetMetaApiTypeByIp(string ipAddress)
    {
      MetaPollWorker metaWorker;
      lock (_metaWorkers)
      {
        if (_metaWorkers.ContainsKey(ipAddress))
        {
          metaWorker = _metaWorkers[ipAddress];
        }
        else
        {
          metaWorker = new MetaPollWorker(_metaContext)
          {
            IpAddress = IPAddress.Parse(ipAddress),
            IsMonitoringEnabled = IsMonitoringEnabled,
          };
          _metaWorkers.Add(ipAddress, metaWorker);
        }
      }

      try
      {
        await metaWorker.EnsureApiType();
      }
      catch (Exception ex)
      {
        LoggerCorewrap._LogDebug("Unable to ensure API type for IP {0}: {1}{2}", ipAddress, ex.Message, ex.StackTrace);
        return CameraDescription.ApiType.None;
      }

      return metaWorker.ApiType;
    }
  }
}
