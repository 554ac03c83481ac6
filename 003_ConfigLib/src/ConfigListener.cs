/*
 * Serves configuration reads and writes over a Netlib client. Each incoming ConfigChunk goes
 * through OnIncome to either a read or a write against the process-wide configuration, and the
 * same chunk is sent back to its source with the value or the error filled in. Time-sync packets
 * go to a shared time correction server, whose adjustments are logged through OnLogLine. Disposing
 * closes the shared configuration before the client.
 */
using System;
using System.Windows.Forms;
using Netlib2;
using Netlib2.Interfaces;
using Netlib2.Timestamps;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RempackLib;

namespace ConfigLib
{
  public class ConfigListener : IDisposable, INetlibHandler
  {
    /// <summary>
    /// These are static, so every listener shares one master clock and one corrector. Each
    /// constructor replaces the corrector's SyncCallback, so only the most recently constructed
    /// listener's OnLogLine receives corrections.
    /// </summary>
    public readonly static NetlibMasterTime GlobalTimeMaster = new NetlibMasterTime();
    readonly static NetlibMasterTimeCorrectionServer GlobalTimeCorrector = new NetlibMasterTimeCorrectionServer(GlobalTimeMaster);

    public delegate void DlgLog(string message);
    public DlgLog OnLogLine;

    private readonly NetlibClient _listener = new NetlibClient("Config");

    public ConfigListener(string listenPoint)
    {
      GlobalTimeCorrector.SyncCallback = delegate (long current, long income, long corrected, long offset, long roundtrip)
      {
        OnLogLine?.Invoke($"Server timer correction: current {current} / income {income} / corrected {corrected} / offset {offset} / roundtrip {roundtrip}");
      };

      _listener.LocalEndPoint = listenPoint;
      _listener.AddHandler(typeof(ConfigChunk), this);
      _listener.AddHandler(typeof(NetlibTimeSyncPacket), GlobalTimeCorrector);
    }

    public void Dispose()
    {
      ConfigCorewrap.Dispose();
      _listener.Dispose();
    }

    public void OnIncome(NetlibClient sender, string sourceEndPoint, object cfgObject)
    {
      var cfgChunk = cfgObject as ConfigChunk;
      // ReSharper disable once InvertIf
      if (cfgChunk != null)
      {
        if (cfgChunk.Action == ConfigChunk.ActionType.Read)
        {
          ReadConfiguration(sender, sourceEndPoint, cfgChunk);
        }
        else
        {
          WriteConfiguration(sender, sourceEndPoint, cfgChunk);
        }
      }
    }

    private void ReadConfiguration(NetlibClient sender, string sourceEndPoint, ConfigChunk cfgChunk)
    {
      try
      {
        // An int in the request selects integer parsing with invariant culture. A parse failure is
        // caught below and reported in the reply rather than thrown.
        if (cfgChunk.Value is int)
        {
          // The leading slash makes the path absolute, so it is not prefixed with the process and
          // calling type name.
          cfgChunk.Value = ("/" + cfgChunk.Pathname)._CfgGetInt(cfgChunk.DefaultValue);
        }
        else
        {
          cfgChunk.Value = ("/" + cfgChunk.Pathname)._CfgGetObject(cfgChunk.DefaultValue);
        }
        // a JSON token cannot be serialized into the reply: a value goes back as itself, a section as its JSON text
        var token = cfgChunk.Value as JToken;
        if (token != null)
        {
          cfgChunk.Value = token is JValue ? ((JValue)token).Value : token.ToString(Formatting.None);
        }
      }
      catch (Exception e)
      {
        cfgChunk.ErrorState = true;
        cfgChunk.ErrorMessage = e.Message;
      }

      try
      {
        sender.SendTo(sourceEndPoint, cfgChunk);
      }
      catch (Exception e)
      {
        MessageBox.Show(e.Message, "ConfigListener.ReadConfiguration");
      }
    }

    private static void WriteConfiguration(NetlibClient sender, string sourceEndPoint, ConfigChunk cfgChunk)
    {
      try
      {
        ("/" + cfgChunk.Pathname)._CfgSet(cfgChunk.Value);
      }
      catch (Exception e)
      {
        cfgChunk.ErrorState = true;
        cfgChunk.ErrorMessage = e.Message;
      }
      // The reply echoes the request, with ErrorState and ErrorMessage set when the write threw.
      sender.SendTo(sourceEndPoint, cfgChunk);
    }
  }
}
