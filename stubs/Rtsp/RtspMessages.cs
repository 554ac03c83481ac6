// Stub: stands in for the outside RTSP client library's messages (Rtsp.Messages); only the members
// SimplyRtspClient uses: a request written as text, a reply parsed into status and headers.
using System;
using System.Collections.Generic;
using System.Text;

namespace Rtsp.Messages
{
  public class RtspMessage : ICloneable
  {
    public IDictionary<string, string> Headers { get; private set; } =
      new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string Method { get; set; }

    public object Clone()
    {
      var copy = (RtspMessage)MemberwiseClone();
      copy.Headers = new Dictionary<string, string>(Headers, StringComparer.OrdinalIgnoreCase);
      return copy;
    }
  }

  public class RtspRequest : RtspMessage
  {
    public Uri RtspUri { get; set; }

    public string ToText()
    {
      var text = new StringBuilder(Method + " " + RtspUri + " RTSP/1.0\r\n");
      foreach (var header in Headers)
      {
        text.Append(header.Key + ": " + header.Value + "\r\n");
      }
      return text.Append("\r\n").ToString();
    }
  }

  public class RtspRequestDescribe : RtspRequest
  {
    public RtspRequestDescribe()
    {
      Method = "DESCRIBE";
      Headers["Accept"] = "application/sdp";
    }
  }

  public class RtspResponse : RtspMessage
  {
    public int ReturnCode { get; set; }
    public string ReturnMessage { get; set; }
    public bool IsOk => ReturnCode >= 200 && ReturnCode < 300;
  }
}
