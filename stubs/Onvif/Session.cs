// Stub: stands in for the outside ONVIF client library's device session (odm.core, odm.onvif): SOAP 1.2
// calls over HTTP with a WS-Security UsernameToken (password digest). The media service address is
// read from GetCapabilities of the device service.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using odm.onvif;
using onvif.services;
using utils;

namespace odm.onvif
{
  public interface IDeviceAsync
  {
    Async<DeviceInformation> GetDeviceInformation();
  }

  public interface IMediaAsync
  {
    Async<Profile[]> GetProfiles();
    Async<MediaUri> GetStreamUri(StreamSetup streamSetup, string profileToken);
  }

  public interface INvtSession : IDeviceAsync, IMediaAsync
  {
  }
}

namespace odm.core
{
  public class NvtSessionFactory
  {
    readonly NetworkCredential _credentials;

    public NvtSessionFactory(NetworkCredential credentials)
    {
      _credentials = credentials;
    }

    public INvtSession CreateSession(Uri deviceServiceUri) => new NvtSession(deviceServiceUri, _credentials);
  }

  class NvtSession : INvtSession
  {
    const string Device = "http://www.onvif.org/ver10/device/wsdl";
    const string Media = "http://www.onvif.org/ver10/media/wsdl";
    const string Schema = "http://www.onvif.org/ver10/schema";
    const int TimeoutMs = 10000;
    readonly Uri _deviceUri;
    readonly NetworkCredential _credentials;
    Uri _mediaUri;

    public NvtSession(Uri deviceUri, NetworkCredential credentials)
    {
      _deviceUri = deviceUri;
      _credentials = credentials;
    }

    /// <summary>
    /// Only SerialNumber is read from the reply. The manufacturer, model, firmware version and
    /// hardware id that an ONVIF GetDeviceInformation reply also holds are dropped.
    /// </summary>
    public Async<DeviceInformation> GetDeviceInformation() => new Async<DeviceInformation>(() =>
      new DeviceInformation
      {
        SerialNumber = Text(Call(_deviceUri, "<GetDeviceInformation xmlns=\"" + Device + "\"/>"), "SerialNumber", Device)
      });

    /// <summary>
    /// Each profile keeps only its token attribute, and the name and configurations that come with
    /// it in the reply are not read.
    /// </summary>
    public Async<Profile[]> GetProfiles() => new Async<Profile[]>(() =>
      Call(MediaServiceUri(), "<GetProfiles xmlns=\"" + Media + "\"/>")
        .GetElementsByTagName("Profiles", Media).Cast<XmlElement>()
        .Select(profile => new Profile { token = profile.GetAttribute("token") }).ToArray());

    /// <summary>
    /// Only the stream type comes from streamSetup, and the transport protocol is always RTSP. The
    /// ONVIF request itself lets the caller choose UDP, TCP, RTSP or HTTP.
    /// </summary>
    public Async<MediaUri> GetStreamUri(StreamSetup streamSetup, string profileToken) => new Async<MediaUri>(() =>
      new MediaUri
      {
        uri = Text(Call(MediaServiceUri(),
          "<GetStreamUri xmlns=\"" + Media + "\"><StreamSetup><Stream xmlns=\"" + Schema + "\">" +
          streamSetup.stream.ToString().Replace('_', '-') + "</Stream><Transport xmlns=\"" + Schema +
          "\"><Protocol>RTSP</Protocol></Transport></StreamSetup><ProfileToken>" + SecurityElement.Escape(profileToken) +
          "</ProfileToken></GetStreamUri>"), "Uri", Schema)
      });

    Uri MediaServiceUri()
    {
      if (_mediaUri == null)
      {
        var reply = Call(_deviceUri, "<GetCapabilities xmlns=\"" + Device + "\"><Category>Media</Category></GetCapabilities>");
        var media = reply.GetElementsByTagName("Media", Schema).Cast<XmlElement>().FirstOrDefault()
          ?? throw new InvalidOperationException("The device names no media service");
        _mediaUri = new Uri(Text(media, "XAddr", Schema));
      }
      return _mediaUri;
    }

    static string Text(XmlNode node, string name, string ns)
    {
      var found = node is XmlDocument doc ? doc.GetElementsByTagName(name, ns) : ((XmlElement)node).GetElementsByTagName(name, ns);
      if (found.Count == 0) throw new InvalidOperationException("No " + name + " in the reply");
      return found[0].InnerText.Trim();
    }

    XmlDocument Call(Uri uri, string body)
    {
      var request = (HttpWebRequest)WebRequest.Create(uri);
      request.Method = "POST";
      request.ContentType = "application/soap+xml; charset=utf-8";
      request.Timeout = request.ReadWriteTimeout = TimeoutMs;
      var envelope = Encoding.UTF8.GetBytes(
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Header>" + SecurityHeader() +
        "</s:Header><s:Body>" + body + "</s:Body></s:Envelope>");
      using (var stream = request.GetRequestStream())
      {
        stream.Write(envelope, 0, envelope.Length);
      }

      try
      {
        using (var response = request.GetResponse())
        {
          return Load(response);
        }
      }
      catch (WebException ex) when (ex.Response != null)
      {
        // A SOAP fault comes with an error status: its reason tells more than the status does.
        string reason;
        using (ex.Response)
        {
          reason = Load(ex.Response).GetElementsByTagName("Text", "http://www.w3.org/2003/05/soap-envelope")
            .Cast<XmlNode>().Select(n => n.InnerText).FirstOrDefault();
        }
        throw new WebException(reason ?? ex.Message, ex);
      }
    }

    static XmlDocument Load(WebResponse response)
    {
      var document = new XmlDocument();
      using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
      {
        document.LoadXml(reader.ReadToEnd());
      }
      return document;
    }

    string SecurityHeader()
    {
      if (string.IsNullOrEmpty(_credentials?.UserName)) return "";

      var nonce = new byte[16];
      using (var random = RandomNumberGenerator.Create()) random.GetBytes(nonce);
      var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
      byte[] digest;
      using (var sha1 = SHA1.Create())
      {
        digest = sha1.ComputeHash(nonce.Concat(Encoding.UTF8.GetBytes(created + _credentials.Password)).ToArray());
      }

      return "<wsse:Security s:mustUnderstand=\"1\" xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" " +
             "xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\"><wsse:UsernameToken>" +
             "<wsse:Username>" + SecurityElement.Escape(_credentials.UserName) + "</wsse:Username>" +
             "<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">" +
             Convert.ToBase64String(digest) + "</wsse:Password>" +
             "<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">" +
             Convert.ToBase64String(nonce) + "</wsse:Nonce><wsu:Created>" + created + "</wsu:Created></wsse:UsernameToken></wsse:Security>";
    }
  }
}
