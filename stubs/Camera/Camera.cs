// Stub: a stand-in IP camera for runs and tests on this machine. On its own address (127.0.0.x, from the
// command line or the caller) it answers a WS-Discovery Probe sent to it (UDP 3702), ISAPI device info
// and channels and ONVIF SOAP (device and media services, UsernameToken digest) on HTTP port 80, and
// RTSP DESCRIBE of its stream on port 554 (404 for another path), with a Basic or Digest challenge for
// HTTP and RTSP.
//   Camera.exe --address 127.0.0.21 --user admin --password secret [--auth basic|digest] [--no-isapi]
//              [--serial SN] [--name "Channel name"]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using SpifServer;

namespace StandInCamera
{
  public class Camera : IDisposable
  {
    const string Realm = "StandInCamera";
    const string ProfileToken = "Profile_1";
    const string ChannelId = "101";
    const string Soap = "http://www.w3.org/2003/05/soap-envelope";
    const string Addressing = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
    const string Security = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    const string Utility = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";

    public IPAddress Address { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public bool DigestAuth { get; set; }
    public bool Isapi { get; set; } = true;
    public string SerialNumber { get; set; }
    public string Name { get; set; } = "Camera";
    public string StreamUri => "rtsp://" + Address + ":554/Streaming/Channels/" + ChannelId;

    readonly string _nonce = Guid.NewGuid().ToString("N");
    readonly string _endpoint = "urn:uuid:" + Guid.NewGuid();
    readonly List<IDisposable> _sockets = new List<IDisposable>();

    public static void Main(string[] args)
    {
      var options = new Dictionary<string, string>();
      for (var i = 0; i < args.Length; i++)
      {
        options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
      }
      if (!options.ContainsKey("--address"))
      {
        Console.WriteLine("Camera.exe --address 127.0.0.x --user U --password P [--auth basic|digest] [--no-isapi] [--serial S] [--name N]");
        return;
      }

      var camera = new Camera
      {
        Address = IPAddress.Parse(options["--address"]),
        UserName = options.TryGetValue("--user", out var user) ? user : "",
        Password = options.TryGetValue("--password", out var password) ? password : "",
        DigestAuth = options.TryGetValue("--auth", out var auth) && auth == "digest",
        Isapi = !options.ContainsKey("--no-isapi"),
      };
      if (options.TryGetValue("--serial", out var serial)) camera.SerialNumber = serial;
      if (options.TryGetValue("--name", out var name)) camera.Name = name;
      camera.Start();
      Console.WriteLine("Camera " + camera.SerialNumber + " at " + camera.Address + ", stream " + camera.StreamUri);
      Thread.Sleep(Timeout.Infinite);
    }

    public Camera Start()
    {
      SerialNumber = SerialNumber ?? "SN" + Address.ToString().Replace(".", "");
      var discovery = new UdpClient(new IPEndPoint(Address, 3702));
      _sockets.Add(discovery);
      Run(() => AnswerProbes(discovery));
      foreach (var port in new[] { 80, 554 })
      {
        var listener = new TcpListener(Address, port);
        listener.Start();
        _sockets.Add(new Closer(listener.Stop));
        Run(() =>
        {
          while (true)
          {
            var client = listener.AcceptTcpClient();
            Run(() => Serve(client, port == 554 ? "RTSP/1.0" : "HTTP/1.1"));
          }
        });
      }
      return this;
    }

    public void Dispose()
    {
      foreach (var socket in _sockets) socket.Dispose();
    }

    static void Run(Action action)
    {
      new Thread(() =>
      {
        try { action(); }
        catch (Exception) { } // the socket closed: this worker ends
      }) { IsBackground = true }.Start();
    }

    void AnswerProbes(UdpClient socket)
    {
      while (true)
      {
        var from = new IPEndPoint(IPAddress.Any, 0);
        var probe = new XmlDocument();
        try
        {
          probe.LoadXml(Encoding.UTF8.GetString(socket.Receive(ref from)));
        }
        catch (XmlException)
        {
          continue;
        }
        // Any Probe gets a match, whatever Types or Scopes it asks for, unlike WS-Discovery, where
        // a device answers only Probes that its types and scopes satisfy.
        if (probe.GetElementsByTagName("Probe", "http://schemas.xmlsoap.org/ws/2005/04/discovery").Count == 0) continue;

        var reply = Encoding.UTF8.GetBytes(
          "<s:Envelope xmlns:s=\"" + Soap + "\" xmlns:a=\"" + Addressing + "\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" " +
          "xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"><s:Header><a:MessageID>urn:uuid:" + Guid.NewGuid() + "</a:MessageID>" +
          "<a:RelatesTo>" + Element(probe, "MessageID", Addressing) + "</a:RelatesTo>" +
          "<a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches</a:Action></s:Header><s:Body><d:ProbeMatches><d:ProbeMatch>" +
          "<a:EndpointReference><a:Address>" + _endpoint + "</a:Address></a:EndpointReference><d:Types>dn:NetworkVideoTransmitter</d:Types>" +
          "<d:XAddrs>http://" + Address + "/onvif/device_service</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion>" +
          "</d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>");
        socket.Send(reply, reply.Length, from);
      }
    }

    /// <summary>HTTP and RTSP share one text form: request line, headers, body by Content-Length.</summary>
    void Serve(TcpClient client, string protocol)
    {
      using (client)
      {
        var stream = client.GetStream();
        while (true)
        {
          var head = StreamServer.ReadHead(stream);
          if (head == null) return;
          if (head.Count == 0) continue;
          var parts = head[0].Split(' ');
          var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          foreach (var line in head.Skip(1))
          {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
          }
          if (headers.TryGetValue("Expect", out var expect) && expect.StartsWith("100"))
          {
            Write(stream, protocol + " 100 Continue\r\n\r\n");
          }
          var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
          for (int read = 0, n; read < body.Length; read += n)
          {
            if ((n = stream.Read(body, read, body.Length - read)) <= 0) return;
          }

          headers.TryGetValue("Authorization", out var authorization);
          var reply = protocol.StartsWith("RTSP")
            ? Rtsp(parts[0], parts[1], authorization)
            : Http(parts[0], parts[1], authorization, Encoding.UTF8.GetString(body));
          var bodyBytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
          Write(stream, protocol + " " + reply.Status + "\r\n" +
                        (headers.TryGetValue("CSeq", out var cseq) ? "CSeq: " + cseq + "\r\n" : "") +
                        (reply.Status.StartsWith("401") ? "WWW-Authenticate: " + Challenge() + "\r\n" : "") +
                        (reply.ContentType != null ? "Content-Type: " + reply.ContentType + "\r\n" : "") +
                        "Content-Length: " + bodyBytes.Length + "\r\n\r\n");
          stream.Write(bodyBytes, 0, bodyBytes.Length);
        }
      }
    }

    class Reply
    {
      public string Status = "200 OK";
      public string ContentType;
      public string Body;
    }

    static readonly Reply Unauthorized = new Reply { Status = "401 Unauthorized" };

    Reply Rtsp(string method, string uri, string authorization)
    {
      if (method == "OPTIONS") return new Reply();
      if (method != "DESCRIBE") return new Reply { Status = "405 Method Not Allowed" };
      if (!IsAuthorized(method, authorization)) return Unauthorized;
      if (new Uri(uri).AbsolutePath != new Uri(StreamUri).AbsolutePath) return new Reply { Status = "404 Not Found" };
      return new Reply
      {
        ContentType = "application/sdp",
        Body = "v=0\r\no=- 0 0 IN IP4 " + Address + "\r\ns=" + Name + "\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\n" +
               "m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=control:trackID=1\r\n"
      };
    }

    Reply Http(string method, string path, string authorization, string body)
    {
      if (path.StartsWith("/onvif/")) return Onvif(body);
      if (!Isapi || !path.StartsWith("/ISAPI/")) return new Reply { Status = "404 Not Found" };
      if (!IsAuthorized(method, authorization)) return Unauthorized;

      const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
      const string ns = " version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"";
      switch (path)
      {
        case "/ISAPI/System/deviceInfo":
          return Xml(head + "<DeviceInfo" + ns + "><deviceName>" + Name + "</deviceName><model>StandIn</model><serialNumber>" +
                     SerialNumber + "</serialNumber></DeviceInfo>");
        case "/ISAPI/Streaming/channels":
          return Xml(head + "<StreamingChannelList" + ns + "><StreamingChannel" + ns + "><id>" + ChannelId + "</id><channelName>" +
                     Name + "</channelName><enabled>true</enabled></StreamingChannel></StreamingChannelList>");
        default:
          return new Reply { Status = "404 Not Found" };
      }
    }

    static Reply Xml(string text) => new Reply { ContentType = "application/xml", Body = text };

    Reply Onvif(string body)
    {
      var request = new XmlDocument();
      request.LoadXml(body);
      var call = request.GetElementsByTagName("Body", Soap)[0].FirstChild;
      // Every call needs a valid UsernameToken, unlike ONVIF devices, which answer some calls such
      // as GetSystemDateAndTime without one; here that call, even with a token, gets
      // ter:ActionNotSupported.
      if (!IsTokenValid(request)) return Fault("ter:NotAuthorized", "Sender not authorized");

      string answer;
      switch (call.LocalName)
      {
        case "GetCapabilities":
          answer = "<tds:GetCapabilitiesResponse><tds:Capabilities><tt:Device><tt:XAddr>http://" + Address + "/onvif/device_service</tt:XAddr></tt:Device>" +
                   "<tt:Media><tt:XAddr>http://" + Address + "/onvif/media_service</tt:XAddr></tt:Media></tds:Capabilities></tds:GetCapabilitiesResponse>";
          break;
        case "GetDeviceInformation":
          answer = "<tds:GetDeviceInformationResponse><tds:Manufacturer>StandIn</tds:Manufacturer><tds:Model>StandIn</tds:Model>" +
                   "<tds:FirmwareVersion>1.0</tds:FirmwareVersion><tds:SerialNumber>" + SerialNumber + "</tds:SerialNumber>" +
                   "<tds:HardwareId>1</tds:HardwareId></tds:GetDeviceInformationResponse>";
          break;
        case "GetProfiles":
          answer = "<trt:GetProfilesResponse><trt:Profiles token=\"" + ProfileToken + "\" fixed=\"true\"><tt:Name>" + Name +
                   "</tt:Name></trt:Profiles></trt:GetProfilesResponse>";
          break;
        // A GetStreamUri for another profile token falls through to the default fault
        // ter:ActionNotSupported, whereas ONVIF answers an unknown profile with ter:NoProfile.
        case "GetStreamUri" when Element(request, "ProfileToken", call.NamespaceURI) == ProfileToken:
          answer = "<trt:GetStreamUriResponse><trt:MediaUri><tt:Uri>" + StreamUri + "</tt:Uri><tt:InvalidAfterConnect>false</tt:InvalidAfterConnect>" +
                   "<tt:InvalidAfterReboot>false</tt:InvalidAfterReboot><tt:Timeout>PT0S</tt:Timeout></trt:MediaUri></trt:GetStreamUriResponse>";
          break;
        default:
          return Fault("ter:ActionNotSupported", "Not supported: " + call.LocalName);
      }
      return Envelope("200 OK", answer);
    }

    static Reply Fault(string subcode, string reason) => Envelope("400 Bad Request",
      "<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>" + subcode + "</s:Value></s:Subcode></s:Code>" +
      "<s:Reason><s:Text xml:lang=\"en\">" + reason + "</s:Text></s:Reason></s:Fault>");

    static Reply Envelope(string status, string content) => new Reply
    {
      Status = status,
      ContentType = "application/soap+xml; charset=utf-8",
      Body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><s:Envelope xmlns:s=\"" + Soap + "\" xmlns:ter=\"http://www.onvif.org/ver10/error\" " +
             "xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\" " +
             "xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\"><s:Body>" + content + "</s:Body></s:Envelope>"
    };

    /// <summary>WS-Security UsernameToken: Base64(SHA1(nonce + created + password)).</summary>
    bool IsTokenValid(XmlDocument request)
    {
      var nonce = Element(request, "Nonce", Security);
      var created = Element(request, "Created", Utility);
      if (Element(request, "Username", Security) != UserName || nonce == null || created == null) return false;
      using (var sha1 = SHA1.Create())
      {
        var digest = sha1.ComputeHash(Convert.FromBase64String(nonce).Concat(Encoding.UTF8.GetBytes(created + Password)).ToArray());
        return Element(request, "Password", Security) == Convert.ToBase64String(digest);
      }
    }

    static string Element(XmlDocument document, string name, string ns)
    {
      var found = document.GetElementsByTagName(name, ns);
      return found.Count > 0 ? found[0].InnerText.Trim() : null;
    }

    string Challenge() => DigestAuth
      ? "Digest realm=\"" + Realm + "\", nonce=\"" + _nonce + "\""
      : "Basic realm=\"" + Realm + "\"";

    bool IsAuthorized(string method, string authorization)
    {
      if (authorization == null) return false;
      if (!DigestAuth)
      {
        return authorization == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + Password));
      }
      return StreamServer.IsDigestAuthorized(authorization, method, UserName, Password, Realm, _nonce);
    }

    static void Write(Stream stream, string text)
    {
      var bytes = Encoding.UTF8.GetBytes(text);
      stream.Write(bytes, 0, bytes.Length);
    }

    class Closer : IDisposable
    {
      readonly Action _close;
      public Closer(Action close) { _close = close; }
      public void Dispose() => _close();
    }
  }
}
