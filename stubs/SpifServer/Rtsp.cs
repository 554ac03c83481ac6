// Part of the SpifServer stand-in: a minimal RTSP 1.0 camera that sends the clip as H.264 over RTP
// (RFC 6184: single NAL units and FU-A fragments) interleaved on the RTSP connection (TCP only).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

namespace SpifServer
{
    public sealed partial class StreamServer
    {
        private const int RtpPayloadMax = 1400;
        private const string Session = "51500";

        private void ServeRtsp(Stream s)
        {
            var writeLock = new object();
            var done = false;
            try
            {
                for (var b = s.ReadByte(); b >= 0; b = s.ReadByte())
                {
                    if (b == '$')
                    {
                        // the client's interleaved RTCP: channel, 16-bit length, data
                        var head = Spif2.ReadExactly(s, 3);
                        Spif2.ReadExactly(s, head[1] << 8 | head[2]);
                        continue;
                    }
                    var request = ReadHead(s, b);
                    if (request == null)
                        return;
                    Log(request[0]);
                    var method = request[0].Split(' ')[0];
                    var url = request[0].Split(' ').ElementAtOrDefault(1) ?? "";
                    var cseq = request.FirstOrDefault(l => l.StartsWith("CSeq:", StringComparison.OrdinalIgnoreCase))?.Substring(5).Trim();
                    var status = "200 OK";
                    var headers = "";
                    var body = "";
                    switch (method)
                    {
                        case "OPTIONS":
                            headers = "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER\r\n";
                            break;
                        case "DESCRIBE":
                            body = "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=clip\r\nc=IN IP4 0.0.0.0\r\nt=0 0\r\n" +
                                   "m=video 0 RTP/AVP 96\r\na=rtpmap:96 H264/90000\r\na=fmtp:96 packetization-mode=1\r\na=control:track1\r\n";
                            headers = "Content-Base: " + url.TrimEnd('/') + "/\r\nContent-Type: application/sdp\r\n";
                            break;
                        case "SETUP":
                            if (!request.Any(l => l.StartsWith("Transport:", StringComparison.OrdinalIgnoreCase) && l.Contains("TCP")))
                                status = "461 Unsupported Transport";
                            headers = "Transport: RTP/AVP/TCP;unicast;interleaved=0-1\r\nSession: " + Session + ";timeout=60\r\n";
                            break;
                        case "PLAY":
                            headers = "Session: " + Session + "\r\nRange: npt=0.000-\r\n";
                            break;
                        case "TEARDOWN":
                            done = true;
                            break;
                    }
                    var reply = "RTSP/1.0 " + status + "\r\nCSeq: " + cseq + "\r\n" + headers +
                                (body.Length > 0 ? "Content-Length: " + body.Length + "\r\n" : "") + "\r\n" + body;
                    lock (writeLock)
                        Write(s, reply);
                    if (done)
                        return;
                    if (method == "PLAY")
                        new Thread(() => SendRtp(s, writeLock, () => done || _stopped)) { IsBackground = true }.Start();
                }
            }
            finally
            {
                done = true;
            }
        }

        private void SendRtp(Stream s, object writeLock, Func<bool> stop)
        {
            try
            {
                ushort seq = 0;
                var clock = Stopwatch.StartNew();
                for (var n = 0; (DropAfterUnits <= 0 || n < DropAfterUnits) && !stop(); n++)
                {
                    var due = n * 1000 / Clip.Fps - (int) clock.ElapsedMilliseconds;
                    if (due > 0)
                        Thread.Sleep(due);
                    var unit = Clip.Units[n % Clip.Units.Count];
                    var timestamp = (uint) ((long) n * 90000 / Clip.Fps);
                    var nals = H264Clip.Nals(unit, 0, unit.Length).ToList();
                    for (var i = 0; i < nals.Count; i++)
                    {
                        var nal = nals[i];
                        var last = i == nals.Count - 1;
                        if (nal.Count <= RtpPayloadMax)
                        {
                            SendPacket(s, writeLock, seq++, timestamp, last, nal.ToArray());
                            continue;
                        }
                        var header = nal.Array[nal.Offset];
                        for (var at = 1; at < nal.Count; at += RtpPayloadMax)
                        {
                            var size = Math.Min(RtpPayloadMax, nal.Count - at);
                            var end = at + size == nal.Count;
                            var payload = new byte[size + 2];
                            payload[0] = (byte) (header & 0xE0 | 28);
                            payload[1] = (byte) ((at == 1 ? 0x80 : 0) | (end ? 0x40 : 0) | header & 0x1F);
                            Array.Copy(nal.Array, nal.Offset + at, payload, 2, size);
                            SendPacket(s, writeLock, seq++, timestamp, last && end, payload);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // the client went away
            }
            s.Close();
        }

        private static void SendPacket(Stream s, object writeLock, ushort seq, uint timestamp, bool marker, byte[] payload)
        {
            var packet = new byte[16 + payload.Length];
            packet[0] = (byte) '$';
            packet[2] = (byte) ((packet.Length - 4) >> 8);
            packet[3] = (byte) (packet.Length - 4);
            packet[4] = 0x80;
            packet[5] = (byte) ((marker ? 0x80 : 0) | 96);
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((short) seq)), 0, packet, 6, 2);
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) timestamp)), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0x5EED5EED)), 0, packet, 12, 4);
            Array.Copy(payload, 0, packet, 16, payload.Length);
            lock (writeLock)
                s.Write(packet, 0, packet.Length);
        }
    }
}
