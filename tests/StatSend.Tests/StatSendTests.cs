/*
 * Runs statsend as a separate process and checks the JSON reports that a receiver process, started
 * from the same output folder, prints one per line. The constructor finds a free loopback port and
 * writes statsend.json with that URI. StartReceiver launches StatsReceiver.exe on it and queues
 * its output lines. Run starts statsend with quoted arguments and waits for it to exit, and Next
 * parses the following queued line as one report. Dispose kills the receiver and deletes the
 * working folder, which holds the uid and rid files and the statcache folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace StatSend.Tests
{
    /// <summary>
    /// Each job runs statsend as the README starts it (./mono-sgen statsend.exe ... from the output
    /// folder, MONO_IOMAP=all) in a working folder of its own; statsend.json beside it points
    /// /StatisticsPostUri at the stub receiver's free loopback port.
    /// </summary>
    public class StatSendTests : IDisposable
    {
        private static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// xunit creates a new instance for each test, so every test gets its own folder and never
        /// shares uid or cache files.
        /// </summary>
        private readonly string _work = Path.Combine(Path.GetTempPath(), "statsend-" + Guid.NewGuid().ToString("N"));
        private readonly string _uri;
        /// <summary>
        /// Filled from the receiver's output events and drained by the test with timeouts;
        /// BlockingCollection makes that hand-over thread-safe.
        /// </summary>
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
        private Process _receiver;

        public StatSendTests()
        {
            Directory.CreateDirectory(_work);
            // Port 0 lets the system choose a free port. The listener is stopped right away, so
            // the port is only likely to still be free when the receiver binds it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _uri = "http://127.0.0.1:" + ((IPEndPoint) probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // Written into the output folder beside statsend.exe, not into the working folder, so
            // each test overwrites the same file with its own port.
            File.WriteAllText(Path.Combine(OutDir, "statsend.json"), new JObject { ["StatisticsPostUri"] = _uri }.ToString());
        }

        public void Dispose()
        {
            // Only tests that called StartReceiver have a receiver; the cache test runs statsend
            // before starting one.
            if (_receiver != null && !_receiver.HasExited)
                _receiver.Kill();
            Directory.Delete(_work, true);
        }

        /// <summary>
        /// Each executable runs under the mono-sgen in the output folder, with the quoted assembly
        /// path as the first argument.
        /// </summary>
        private ProcessStartInfo Mono(string exe, string args) =>
            new ProcessStartInfo(Path.Combine(OutDir, "mono-sgen"), "\"" + Path.Combine(OutDir, exe) + "\" " + args)
            {
                WorkingDirectory = _work, UseShellExecute = false, RedirectStandardOutput = true
            };

        private void StartReceiver()
        {
            _receiver = Process.Start(Mono("StatsReceiver.exe", _uri));
            // The handler is attached before BeginOutputReadLine so that no line is missed. A null
            // Data marks the end of output and is skipped.
            _receiver.OutputDataReceived += (s, e) => { if (e.Data != null) _received.Add(e.Data); };
            _receiver.BeginOutputReadLine();
            // Waits up to 10 seconds for a first line starting with "Listening" before any
            // statsend run.
            Assert.True(_received.TryTake(out var first, 10000) && first.StartsWith("Listening"));
        }

        private void Run(params string[] args)
        {
            // Each argument is wrapped in quotes, so "Exception: disk full" stays a single
            // argument.
            var start = Mono("statsend.exe", string.Join(" ", args.Select(a => "\"" + a + "\"")));
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TZ"] = "Pacific/Marquesas"; // UTC-09:30 all year
            using (var process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the
                // process. The run must finish within 30 seconds.
                process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(30000));
            }
        }

        private JObject Next()
        {
            Assert.True(_received.TryTake(out var line, 5000), "no report received");
            // DateParseHandling.None keeps the timestamp as the exact string that was sent, so its
            // offset can be matched as text.
            return JObject.Load(new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None });
        }

        /// <summary>
        /// Half a second with no new line counts as no further report.
        /// </summary>
        private void NothingMore() => Assert.False(_received.TryTake(out var line, 500), "unexpected report: " + line);

        private string InWork(string name) => Path.Combine(_work, name);

        [Fact]
        public void GuidReportsInstallWithWorkingFolderOnlyOnce()
        {
            StartReceiver();
            Run("guid");
            var report = Next();
            string uid = File.ReadAllText(InWork("uid"));
            Assert.True(Guid.TryParse(uid, out _));
            Assert.Equal("install", (string) report["event"]);
            Assert.Equal(_work, (string) report["additional"]);
            Assert.Equal(uid, (string) report["uid"]);

            // The second run finds the existing uid file, sends no install report and leaves the
            // file unchanged.
            Run("guid");
            NothingMore();
            Assert.Equal(uid, File.ReadAllText(InWork("uid")));
        }

        [Fact]
        public void ExecuteReportsUidIpOffsetTimestampOsAndOptionalRid()
        {
            StartReceiver();
            File.WriteAllText(InWork("uid"), "u-1");
            Run("execute");
            var report = Next();
            Assert.Equal("execute", (string) report["event"]);
            Assert.Equal(Environment.UserName, (string) report["additional"]);
            Assert.Equal("u-1", (string) report["uid"]);
            // With no rid file in the working folder, the report has no rid field at all.
            Assert.Null(report["rid"]);
            Assert.Equal(Environment.OSVersion.VersionString, (string) report["osversion"]);
            var ip = IPAddress.Parse((string) report["ip"]);
            // The address must be loopback or one of this machine's unicast addresses.
            Assert.True(IPAddress.IsLoopback(ip) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Any(a => a.Address.Equals(ip)));
            string timestamp = (string) report["timestamp"];
            // Whole seconds with the -09:30 offset that the TZ set in Run produces.
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d-09:30$", timestamp);
            Assert.InRange(DateTimeOffset.Parse(timestamp), DateTimeOffset.Now.AddMinutes(-1), DateTimeOffset.Now);

            // Only the first line of rid is used, trimmed: " r-7 \nsecond line" gives "r-7".
            File.WriteAllText(InWork("rid"), " r-7 \nsecond line");
            Run("execute");
            Assert.Equal("r-7", (string) Next()["rid"]);
        }

        [Fact]
        public void FaultReportsItsTextAndWithoutTextSendsNothing()
        {
            StartReceiver();
            Run("fault", "Exception: disk full");
            var report = Next();
            Assert.Equal("fault", (string) report["event"]);
            Assert.Equal("Exception: disk full", (string) report["additional"]);

            // fault without a text argument sends nothing.
            Run("fault");
            NothingMore();
        }

        [Fact]
        public void ReportsCachedWhileReceiverIsDownAreResentOldestFirstAndDeleted()
        {
            // No receiver is listening yet, so each of the two reports is kept in statcache as one
            // file.
            Run("fault", "first");
            Run("fault", "second");
            Assert.Equal(2, Directory.GetFiles(InWork("statcache")).Length);

            StartReceiver();
            Run("execute");
            // The next successful run delivers its own execute report first, then the cached ones
            // oldest first, and deletes their files.
            Assert.Equal(new[] { Environment.UserName, "first", "second" },
                Enumerable.Range(0, 3).Select(_ => (string) Next()["additional"]));
            Assert.Empty(Directory.GetFiles(InWork("statcache")));
        }
    }
}
