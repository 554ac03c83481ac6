/*
 * Plays H.264 test clips through ApiUnbuffered, both from spif2 files and from a local
 * StreamServer speaking HTTP, TCP, an HTTPS upgrade or RTSP, and checks what gets rendered. Player
 * attaches to OnRenderFrame and OnLoaderFailed before StartLoader. It records timestamps, frame
 * size, failure messages and a copy of the first picture at each new width, under locks because
 * the tests read these while callbacks keep adding. WaitFor polls a condition until a deadline.
 * AssertPlays requires enough frames, the clip's size, a picture with real content and the
 * Capturing state. Clip is built once and shared by all tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using SpifServer;
using Xunit;
using ZalneTo;

namespace ZalneTo.Tests
{
    /// <summary>Plays a URI through ApiUnbuffered and records what OnRenderFrame and OnLoaderFailed report.</summary>
    internal sealed class Player : IDisposable
    {
        public readonly ApiUnbuffered Api = new ApiUnbuffered();
        public readonly List<double> Timestamps = new List<double>();
        public readonly List<string> Failures = new List<string>();
        /// <summary>The first picture at each size, as packed BGR.</summary>
        public readonly List<byte[]> Pictures = new List<byte[]>();
        /// <summary>
        /// Size of the latest frame. Width is also what the next frame is compared with to detect a
        /// size change.
        /// </summary>
        public int Width, Height;

        public Player(string uri, double from)
        {
            Api.OnLoaderFailed += (s, message) => { lock (Failures) Failures.Add(message); };
            // The handler receives the sender, the timestamp in seconds, a pointer to packed BGR
            // data, the width and the height.
            Api.OnRenderFrame += (s, ts, bgr, w, h) =>
            {
                lock (Timestamps)
                {
                    // A picture is copied for the first frame and whenever the width changes; the
                    // height is not compared.
                    if (Timestamps.Count == 0 || w != Width)
                    {
                        // Three bytes per pixel, so a 640x480 frame copies 921600 bytes out of the
                        // unmanaged buffer.
                        var pixels = new byte[w * h * 3];
                        Marshal.Copy(bgr, pixels, 0, pixels.Length);
                        Pictures.Add(pixels);
                    }
                    Timestamps.Add(ts);
                    Width = w;
                    Height = h;
                }
            };
            // Started last, so no frame or failure can arrive before both handlers are attached.
            Api.StartLoader(uri, from);
        }

        public int Count
        {
            get { lock (Timestamps) return Timestamps.Count; }
        }

        /// <summary>
        /// Sleeps 50 ms between checks and returns the condition's final value, so a condition that
        /// turns true right at the deadline still counts.
        /// </summary>
        public bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until)
                Thread.Sleep(50);
            return condition();
        }

        public void Dispose()
        {
            Api.Dispose();
        }
    }

    public class PlaybackTests
    {
        private static readonly H264Clip Clip = H264Clip.Create();

        private static StreamServer Serve(Protocol protocol)
        {
            return new StreamServer(protocol, new IPEndPoint(IPAddress.Loopback, 0), Clip);
        }

        private static string Host(StreamServer server)
        {
            return server.EndPoint.Address + ":" + server.Port;
        }

        private static void AssertPlays(Player player, int frames = 10)
        {
            Assert.True(player.WaitFor(() => player.Count >= frames), "frames rendered: " + player.Count);
            Assert.Equal(Clip.Width, player.Width);
            Assert.Equal(Clip.Height, player.Height);
            // More than 16 distinct byte values separates a decoded picture from a blank or flat
            // one.
            Assert.True(player.Pictures[0].Distinct().Count() > 16, "a decoded picture, not a blank one");
            Assert.Equal(StreamStates.Capturing, player.Api.GetStreamState());
        }

        /// <summary>
        /// Writes `units` units of the clip, starting at `from` seconds, into a uniquely named temp
        /// file.
        /// </summary>
        private static string SpifFile(double from, int units)
        {
            var path = Path.Combine(Path.GetTempPath(), "zalneto-" + Guid.NewGuid().ToString("N") + ".spif2");
            using (var file = File.Create(path))
                Clip.WriteSpif2(file, from, false, units);
            return path;
        }

        [Fact]
        public void Job1_PlaysSpif2File()
        {
            // At 25 units per second, 50 units make two seconds of video.
            var path = SpifFile(1500000000, 50);
            using (var player = new Player(path, -1))
            {
                AssertPlays(player);
                // The first frame is stamped with the file's start time, within one frame (0.04
                // s).
                Assert.InRange(player.Timestamps[0], 1500000000, 1500000000.04);
                // GetLastTimestamp agrees with the last rendered frame to three decimals.
                Assert.Equal(player.Timestamps.Last(), player.Api.GetLastTimestamp(), 3);
            }
            File.Delete(path);

            // The picture size changes: the second second comes from a 640x480 clip.
            using (var file = File.Create(path))
            {
                // Each clip gives 25 units, so the second second is 640x480. Its width change
                // makes Player copy a second picture.
                Clip.WriteSpif2(file, 1500000000, false, 25);
                H264Clip.Create(width: 640, height: 480).WriteSpif2(file, 1500000001, false, 25);
            }
            using (var player = new Player(path, -1))
            {
                Assert.True(player.WaitFor(() => player.Pictures.Count >= 2), "sizes: " + player.Pictures.Count);
                // Both are the first picture of the same test pattern, so the large one halved is the small one.
                byte[] small = player.Pictures[0], large = player.Pictures[1];
                var difference = 0L;
                for (var i = 0; i < small.Length; i++)
                    difference += Math.Abs(small[i] - large[i / 960 * 3840 + i % 960 / 3 * 6 + i % 3]);
                // The mean absolute difference per byte must be at most 10.
                Assert.InRange(difference / small.Length, 0, 10);
            }
            File.Delete(path);
        }

        [Fact]
        public void Job2_PlaysHttpLiveAndArchiveWithCredentials()
        {
            using (var server = Serve(Protocol.Http))
            {
                server.User = "viewer";
                server.Password = "s3cret";
                server.Start();
                // The loader fills {from} with the start time, as the logged request for
                // from=1000000000 shows. The user info carries the server's credentials.
                var uri = "http://viewer:s3cret@" + Host(server) + "/video?from={from}";
                using (var live = new Player(uri, -62135596800))
                {
                    AssertPlays(live);
                    // With this start the first frame is live, stamped within the last ten seconds
                    // of the server's clock.
                    Assert.InRange(live.Timestamps[0], StreamServer.UnixNow - 10, StreamServer.UnixNow);
                }
                using (var archive = new Player(uri, 1000000000))
                {
                    AssertPlays(archive);
                    // A positive start requests the archive from that second, and the first frame
                    // falls within the following second.
                    Assert.InRange(archive.Timestamps[0], 1000000000, 1000000001);
                    Assert.Contains(server.Requests, r => r.StartsWith("GET /video?from=1000000000 "));
                }
            }
        }

        [Fact]
        public void Job3_PlaysTcpWithToken()
        {
            using (var server = Serve(Protocol.Tcp))
            {
                server.Token = "tok42";
                server.Start();
                // For tcp the user part is the token. A -1 start makes the loader send the
                // "start": "live" request that the server logs.
                using (var player = new Player("tcp://tok42@" + Host(server), -1))
                    AssertPlays(player);
                Assert.Contains("\"start\": \"live\"", server.Requests[0]);
                using (var archive = new Player("tcp://tok42@" + Host(server), 1000000000))
                {
                    AssertPlays(archive);
                    Assert.InRange(archive.Timestamps[0], 1000000000, 1000000001);
                }
            }
        }

        [Fact]
        public void Job4_PlaysHttpsUpgrade()
        {
            using (var server = Serve(Protocol.HttpsUpgrade))
            {
                server.Token = "tok42";
                server.Start();
                // The user part becomes the token in the upgrade GET's query, and the password
                // part becomes the channel in the next message.
                using (var player = new Player("https://tok42:cam7@" + Host(server) + "/stream", -1))
                    AssertPlays(player);
                Assert.StartsWith("GET /stream?token=tok42 HTTP/1.1", server.Requests[0]);
                Assert.Contains("\"channel\": \"cam7\"", server.Requests[1]);
                using (var archive = new Player("https://tok42:cam7@" + Host(server) + "/stream?q=hd", 1000000000))
                {
                    AssertPlays(archive);
                    Assert.InRange(archive.Timestamps[0], 1000000000, 1000000001);
                }
                // An existing query is kept, and the token is appended after "&".
                Assert.StartsWith("GET /stream?q=hd&token=tok42 HTTP/1.1", server.Requests[2]);
                // Without user info the provider has no token and no channel, but still opens.
                using (var bare = new HttpsProtoProvider("https://" + Host(server) + "/stream", new ManualResetEvent(false)))
                    bare.Open(-1);
            }
        }

        [Fact]
        public void Job5_PlaysRtsp()
        {
            // Start returns the server itself, so it can open the using directly; the upper-case
            // RTSP scheme is accepted.
            using (var server = Serve(Protocol.Rtsp).Start())
            using (var player = new Player("RTSP://" + Host(server) + "/live", -1))
            {
                AssertPlays(player);
                // RTSP frames are stamped with the server's current time, at most ten seconds
                // behind and one ahead.
                Assert.InRange(player.Timestamps.Last(), StreamServer.UnixNow - 10, StreamServer.UnixNow + 1);
            }
        }

        [Fact]
        public void Job6_StatesFailuresRetriesReconnectAndPause()
        {
            using (var player = new Player("", -1))
                Assert.Equal(StreamStates.Idle, player.Api.GetStreamState());

            // Started only to obtain a port and then disposed, so nothing listens there. The
            // loader keeps retrying, reports each failure and stays in Connecting.
            var closed = Serve(Protocol.Http).Start();
            closed.Dispose();
            using (var player = new Player("http://" + Host(closed) + "/video", -1))
            {
                Assert.True(player.WaitFor(() => player.Api.GetRetryCount() >= 2 && player.Failures.Count >= 2),
                    "retries: " + player.Api.GetRetryCount());
                Assert.Equal(StreamStates.Connecting, player.Api.GetStreamState());
            }

            using (var server = Serve(Protocol.Tcp))
            {
                // The TCP server closes the connection after 40 units.
                server.DropAfterUnits = 40;
                server.Start();
                using (var player = new Player("tcp://any@" + Host(server), -1))
                {
                    AssertPlays(player);
                    Assert.Equal(0, player.Api.GetRetryCount());
                    Assert.Equal(-1, player.Api.GetFirstTimestamp());

                    // The server drops after 40 frames; the loader reports it and connects again.
                    Assert.True(player.WaitFor(() => player.Count > 50), "frames after the drop: " + player.Count);
                    // Exactly two connections, the dropped one and the reconnect, and the retry
                    // count was still 0 before the drop.
                    Assert.Equal(2, server.Connections);
                    Assert.NotEmpty(player.Failures);
                    Assert.Equal(player.Timestamps.Last(), player.Api.GetLastTimestamp(), 3);

                    // Stopping the master clock pauses rendering. After 300 ms to settle, the
                    // count must not move for a second, and finally restarts the clock so the
                    // player is not left paused.
                    var master = ApiUnbuffered.GetMasterTime();
                    master.Stop();
                    try
                    {
                        Thread.Sleep(300);
                        var paused = player.Count;
                        Thread.Sleep(1000);
                        Assert.Equal(paused, player.Count);
                    }
                    finally
                    {
                        master.Start();
                    }
                    var resumed = player.Count;
                    // After resuming, more than five further frames must arrive.
                    Assert.True(player.WaitFor(() => player.Count > resumed + 5), "frames after resume");
                }
            }
        }

        [Fact]
        public void FileAndHttpsSourcesPlayAgainAfterTheyEnd()
        {
            // Disposing the old source on reconnect must not end the loader.
            var path = SpifFile(1500000000, 25);
            // The file holds 25 units, one second, so more than 30 frames means playback started
            // again after reaching the end.
            using (var player = new Player(path, -1))
                Assert.True(player.WaitFor(() => player.Count > 30, 30), "frames: " + player.Count);
            File.Delete(path);

            using (var server = Serve(Protocol.HttpsUpgrade))
            {
                server.DropAfterUnits = 25;
                server.Start();
                using (var player = new Player("https://t:c@" + Host(server) + "/s", -1))
                    Assert.True(player.WaitFor(() => player.Count > 30, 30), "frames: " + player.Count);
                // The server dropped after 25 units; two connections show that the loader
                // connected again.
                Assert.Equal(2, server.Connections);

                // A server that closes inside its response head ends the attempt; no read spins on.
                server.CloseInHead = true;
                // The failure must be reported with no more than 2 seconds of process CPU time
                // spent during the attempt.
                var cpu = Process.GetCurrentProcess().TotalProcessorTime;
                using (var player = new Player("https://t:c@" + Host(server) + "/s", -1))
                    Assert.True(player.WaitFor(() => player.Failures.Count > 0), "no failure reported");
                Assert.InRange((Process.GetCurrentProcess().TotalProcessorTime - cpu).TotalSeconds, 0, 2);
            }
        }

        [Fact]
        public void UnitsBeforeTheFirstKeyframeOrOfAnUnannouncedStreamAreNotShown()
        {
            const double from = 1600000000;
            var path = Path.Combine(Path.GetTempPath(), "zalneto-" + Guid.NewGuid().ToString("N") + ".spif2");
            using (var file = File.Create(path))
            {
                void Write(byte[] frame) => file.Write(frame, 0, frame.Length);
                // Stream 1 is announced; units tagged with elementary stream 2 were never
                // announced.
                Write(Spif2.Frame(Spif2.StreamTag(Clip.Width, Clip.Height), null));
                Write(Spif2.Frame(Spif2.EsTag(1, Clip.Width, Clip.Height), null));
                // A keyframe of another elementary stream, then P-frames that lack their keyframe.
                Write(Spif2.Frame(Spif2.UnitTag(2, true, (ulong) from * 90000, Clip.Units[0].Length), Clip.Units[0]));
                // Units 5 to 49 of the clip at 25 per second from `from`, with PTS in 90 kHz
                // ticks; k = 25 gives (from + 1) * 90000.
                for (var k = 5; k < 50; k++)
                {
                    var pts = (ulong) ((from + k / 25.0) * 90000);
                    Write(Spif2.Frame(Spif2.UnitTag(1, Clip.Keys[k], pts, Clip.Units[k].Length), Clip.Units[k]));
                }
            }
            // Confirms the clip's layout: no keyframe at units 5 to 24, and a keyframe at 25.
            Assert.False(Clip.Keys[5] || Clip.Keys.Skip(6).Take(19).Any(k => k));
            Assert.True(Clip.Keys[25]);
            using (var player = new Player(path, -1))
            {
                AssertPlays(player);
                // The first frame shown is unit 25, the first keyframe of stream 1, stamped from +
                // 1.
                Assert.Equal(from + 1, player.Timestamps[0], 3);
            }
            File.Delete(path);
        }
    }
}
