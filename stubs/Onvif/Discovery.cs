// Stub: stands in for the outside ONVIF client library's device discovery (odm.core): a WS-Discovery
// Probe over UDP and the device-service addresses (XAddrs) read from the ProbeMatches that come back.
// The Probe goes to the multicast group and to each address in the setting
// <exe>/NvtManager/ProbeAddresses (comma-separated), since multicast does not reach a device on loopback.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using ConfigLib;

namespace odm.core
{
  public class NvtIdentity
  {
    public Uri[] uris = new Uri[0];
  }

  public interface INvtNode
  {
    NvtIdentity identity { get; }
  }

  class NvtNode : INvtNode
  {
    public NvtIdentity identity { get; set; }
  }

  /// <summary>The devices that discovery finds, handed to each subscriber as they answer.</summary>
  public class NvtNodeFeed
  {
    readonly List<Action<INvtNode>> _subscribers = new List<Action<INvtNode>>();
    internal event Action Idled;

    public IDisposable Subscribe(Action<INvtNode> onNode)
    {
      lock (_subscribers) _subscribers.Add(onNode);
      return new Unsubscriber(() => { lock (_subscribers) _subscribers.Remove(onNode); });
    }

    /// <summary>Stops discovery and drops every subscriber.</summary>
    public void Idle()
    {
      lock (_subscribers) _subscribers.Clear();
      Idled?.Invoke();
    }

    internal void Publish(INvtNode node)
    {
      Action<INvtNode>[] subscribers;
      lock (_subscribers) subscribers = _subscribers.ToArray();
      foreach (var subscriber in subscribers) subscriber(node);
    }

    class Unsubscriber : IDisposable
    {
      readonly Action _dispose;
      public Unsubscriber(Action dispose) { _dispose = dispose; }
      public void Dispose() => _dispose();
    }
  }

  public interface INvtManager
  {
    NvtNodeFeed Observe();
    void Discover(TimeSpan duration);
  }

  public class NvtManager : INvtManager
  {
    const int DiscoveryPort = 3702;
    static readonly IPAddress MulticastGroup = IPAddress.Parse("239.255.255.250");
    readonly NvtNodeFeed _feed = new NvtNodeFeed();
    UdpClient _socket;

    public NvtManager()
    {
      _feed.Idled += Stop;
    }

    public NvtNodeFeed Observe() => _feed;

    public void Discover(TimeSpan duration)
    {
      Stop();
      var socket = _socket = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
      var messageId = "urn:uuid:" + Guid.NewGuid();
      var probe = Encoding.UTF8.GetBytes(
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" " +
        "xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"><s:Header>" +
        "<a:MessageID>" + messageId + "</a:MessageID><a:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To>" +
        "<a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action></s:Header>" +
        "<s:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></s:Body></s:Envelope>");

      var targets = "ProbeAddresses"._CfgGet("").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(IPAddress.Parse).Prepend(MulticastGroup);
      foreach (var target in targets)
      {
        try
        {
          socket.Send(probe, probe.Length, new IPEndPoint(target, DiscoveryPort));
        }
        catch (SocketException)
        {
          // No route to this target (e.g. no multicast here): the other targets are still probed.
        }
      }

      var until = DateTime.UtcNow + duration;
      new Thread(() => ReadMatches(socket, messageId, until)) { IsBackground = true, Name = "NvtManager" }.Start();
    }

    void ReadMatches(UdpClient socket, string messageId, DateTime until)
    {
      var seen = new HashSet<string>();
      try
      {
        while (DateTime.UtcNow < until)
        {
          socket.Client.ReceiveTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
          var from = new IPEndPoint(IPAddress.Any, 0);
          var reply = new XmlDocument();
          try
          {
            reply.LoadXml(Encoding.UTF8.GetString(socket.Receive(ref from)));
          }
          catch (XmlException)
          {
            continue;
          }

          var relatesTo = reply.GetElementsByTagName("RelatesTo", "http://schemas.xmlsoap.org/ws/2004/08/addressing");
          if (relatesTo.Count == 0 || relatesTo[0].InnerText.Trim() != messageId) continue;

          foreach (XmlElement match in reply.GetElementsByTagName("ProbeMatch", "http://schemas.xmlsoap.org/ws/2005/04/discovery"))
          {
            var address = match.GetElementsByTagName("XAddrs", "http://schemas.xmlsoap.org/ws/2005/04/discovery");
            if (address.Count == 0 || !seen.Add(address[0].InnerText)) continue;
            var uris = address[0].InnerText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
              .Select(text => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null)
              .Where(uri => uri != null).ToArray();
            // Only the XAddrs reach the identity here, so a consumer sees nothing but the
            // device-service addresses. The endpoint reference, types and scopes that a
            // WS-Discovery ProbeMatch also carries are not read.
            _feed.Publish(new NvtNode { identity = new NvtIdentity { uris = uris } });
          }
        }
      }
      catch (SocketException)
      {
        // Time is up, or the socket was closed by Stop.
      }
      catch (ObjectDisposedException)
      {
      }
      finally
      {
        socket.Close();
      }
    }

    void Stop()
    {
      _socket?.Close();
      _socket = null;
    }
  }
}
