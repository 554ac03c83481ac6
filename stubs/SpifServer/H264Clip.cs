// Part of the SpifServer stand-in: a test clip of real H.264 made by Debian's ffmpeg (libx264), cut
// into access units and written as spif2 tags (marker FEED5EED, big-endian tag and payload sizes,
// protobuf Tag, payload). See StreamServer.cs for the API.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SpifServer
{
    public sealed class H264Clip
    {
        public int Width { get; }
        public int Height { get; }
        public int Fps { get; }
        /// <summary>Access units in Annex-B (each starts with an AUD); Keys[i] marks an IDR unit.</summary>
        public List<byte[]> Units { get; } = new List<byte[]>();
        public List<bool> Keys { get; } = new List<bool>();

        /// <summary>
        /// Makes (once, cached at path) a baseline H.264 test pattern with one keyframe a second and
        /// SPS/PPS before each keyframe, and loads it.
        /// </summary>
        public static H264Clip Create(string path = null, int seconds = 4, int width = 320, int height = 240, int fps = 25)
        {
            path = path ?? Path.Combine(Path.GetTempPath(), $"spifclip_{width}x{height}_{fps}_{seconds}.h264");
            if (!File.Exists(path))
            {
                var tmp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
                var args = $"-y -loglevel error -f lavfi -i testsrc=size={width}x{height}:rate={fps}:duration={seconds} " +
                           $"-c:v libx264 -profile:v baseline -pix_fmt yuv420p -g {fps} -bf 0 " +
                           $"-x264-params aud=1:repeat-headers=1 -f h264 \"{tmp}\"";
                using (var p = Process.Start(new ProcessStartInfo("ffmpeg", args) { UseShellExecute = false }))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new IOException("ffmpeg failed to make the test clip: exit " + p.ExitCode);
                }
                try
                {
                    File.Move(tmp, path);
                }
                catch (IOException)
                {
                    // another process made it first
                }
                File.Delete(tmp);
            }
            return new H264Clip(File.ReadAllBytes(path), width, height, fps);
        }

        public H264Clip(byte[] annexB, int width, int height, int fps)
        {
            Width = width;
            Height = height;
            Fps = fps;
            MemoryStream unit = null;
            foreach (var nal in Nals(annexB, 0, annexB.Length))
            {
                var type = annexB[nal.Offset] & 0x1f;
                if (type == 9 || unit == null)
                {
                    if (unit != null)
                        Units.Add(unit.ToArray());
                    unit = new MemoryStream();
                    Keys.Add(false);
                }
                if (type == 5)
                    Keys[Keys.Count - 1] = true;
                unit.Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
                unit.Write(annexB, nal.Offset, nal.Count);
            }
            if (unit != null)
                Units.Add(unit.ToArray());
        }

        /// <summary>The NAL units of an Annex-B buffer, without start codes.</summary>
        public static IEnumerable<ArraySegment<byte>> Nals(byte[] data, int offset, int count)
        {
            int end = offset + count, start = -1;
            for (var i = offset; i <= end; i++)
            {
                var isCode = i + 3 <= end && data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1;
                if (!isCode && i < end)
                    continue;
                if (start >= 0)
                {
                    var last = i;
                    while (last > start && data[last - 1] == 0)
                        last--;
                    if (last > start)
                        yield return new ArraySegment<byte>(data, start, last - start);
                }
                start = i + 3;
                i += 2;
            }
        }

        /// <summary>
        /// Writes a STREAM and an ES tag, then one UNIT per access unit, looping the clip, with pts in
        /// 90 kHz ticks from <paramref name="from"/> (Unix seconds). Paced in real time unless
        /// paced is false; stops after maxUnits units (0: never), when stop returns true, or when
        /// the output fails. Returns the units written.
        /// </summary>
        public int WriteSpif2(Stream output, double from, bool paced = true, int maxUnits = 0, Func<bool> stop = null)
        {
            output.Write(Spif2.Frame(Spif2.StreamTag(Width, Height), null));
            output.Write(Spif2.Frame(Spif2.EsTag(1, Width, Height), null));
            var clock = Stopwatch.StartNew();
            var n = 0;
            for (; (maxUnits <= 0 || n < maxUnits) && stop?.Invoke() != true; n++)
            {
                var due = n * 1000 / Fps - (int) clock.ElapsedMilliseconds;
                if (paced && due > 0)
                    Thread.Sleep(due);
                var k = n % Units.Count;
                var pts = (ulong) Math.Round((from + (double) n / Fps) * 90000);
                output.Write(Spif2.Frame(Spif2.UnitTag(1, Keys[k], pts, Units[k].Length), Units[k]));
                output.Flush();
            }
            return n;
        }
    }

    /// <summary>spif2 framing and the few protobuf Tag messages the client reads.</summary>
    public static class Spif2
    {
        public const uint Marker = 0xFEED5EED;

        public static byte[] StreamTag(int width, int height)
        {
            var info = $"{{\"metadata\":{{\"width\":{width},\"height\":{height}}}}}";
            return Message(1, 1, 2, Message(1, "spif2", 2, 1, 3, 1, 5, info));
        }

        public static byte[] EsTag(int esno, int width, int height)
        {
            var info = $"{{\"width\":{width},\"height\":{height},\"decoderConfig\":\"\"}}";
            return Message(1, 2, 3, Message(1, esno, 3, 2, 4, 3, 5, info));
        }

        public static byte[] UnitTag(int esno, bool rap, ulong pts, int length)
        {
            return Message(1, 3, 4, Message(1, esno, 3, rap, 4, pts, 5, pts, 7, length));
        }

        public static byte[] Frame(byte[] tag, byte[] payload)
        {
            payload = payload ?? new byte[0];
            var m = new MemoryStream();
            foreach (var v in new[] { Marker, (uint) tag.Length, (uint) payload.Length })
                m.Write(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int) v)), 0, 4);
            m.Write(tag, 0, tag.Length);
            m.Write(payload, 0, payload.Length);
            return m.ToArray();
        }

        /// <summary>Reads one frame; returns its payload and the tag bytes.</summary>
        public static byte[] ReadFrame(Stream input, out byte[] tag)
        {
            var head = ReadExactly(input, 12);
            if (BigEndian(head, 0) != Marker)
                throw new InvalidDataException("no spif2 marker");
            tag = ReadExactly(input, (int) BigEndian(head, 4));
            return ReadExactly(input, (int) BigEndian(head, 8));
        }

        public static byte[] ReadExactly(Stream input, int count)
        {
            var buff = new byte[count];
            for (int got = 0, n; got < count; got += n)
                if ((n = input.Read(buff, got, count - got)) <= 0)
                    throw new EndOfStreamException();
            return buff;
        }

        private static uint BigEndian(byte[] b, int at)
        {
            return (uint) (b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);
        }

        /// <summary>Protobuf message from (field number, value) pairs: numbers and bools as
        /// varints, strings and byte arrays length-delimited.</summary>
        public static byte[] Message(params object[] fields)
        {
            var m = new MemoryStream();
            for (var i = 0; i < fields.Length; i += 2)
            {
                var field = (ulong) (int) fields[i];
                var value = fields[i + 1];
                var bytes = value is string s ? Encoding.UTF8.GetBytes(s) : value as byte[];
                Varint(m, field << 3 | (bytes == null ? 0UL : 2UL));
                if (bytes == null)
                {
                    Varint(m, value is bool b ? (b ? 1UL : 0UL) : (ulong) Convert.ToInt64(value));
                    continue;
                }
                Varint(m, (ulong) bytes.Length);
                m.Write(bytes, 0, bytes.Length);
            }
            return m.ToArray();
        }

        private static void Varint(Stream m, ulong v)
        {
            for (; v >= 0x80; v >>= 7)
                m.WriteByte((byte) (v | 0x80));
            m.WriteByte((byte) v);
        }
    }

    internal static class StreamExtensions
    {
        public static void Write(this Stream s, byte[] data)
        {
            s.Write(data, 0, data.Length);
        }
    }
}
