using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Threading;
using ConfigLib;
using DordaVio.StreamsWrapper;
using IpDevice;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melrilor.Tests
{
    /// <summary>
    /// The settings of the run (xunit.console.json beside the runner), pointing at the stand-ins on
    /// loopback: the violations server, a static-file server (update server and a USB device's
    /// export downloads), an IP device; the register with both devices and the USB device's archive
    /// map. One per process, made before any class of the program reads its settings.
    /// </summary>
    public sealed class Setup : IDisposable
    {
        public const string User = "ppe42", Password = "secret pass", PointCode = "0042";
        public const string ViolationsUrl = "http://127.0.0.41:8041/", FilesUrl = "http://127.0.0.42:8042/";
        public const string DeviceUser = "operator", DevicePassword = "dev pass";
        public const int AdvertPort = 46741;
        public static readonly string OutDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "melrilor-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string ViolationsFolder = Path.Combine(WorkDir, "violations");
        public static readonly string FilesFolder = Path.Combine(WorkDir, "files");
        public static readonly string QueueFolder = Path.Combine(WorkDir, "queue") + "/";
        /// <summary>Ten minutes past the hour three hours ago: the archive of both devices starts here.</summary>
        public static readonly DateTime ArchiveFrom = DateTime.Now.Date.AddHours(DateTime.Now.Hour - 3).AddMinutes(10);

        public ViolationsServer.Server Violations { get; }
        public FileServer.Server Files { get; }
        public Device Pak { get; }
        public StreamsWrapper Register { get; }

        public Setup()
        {
            Directory.CreateDirectory(FilesFolder);
            Directory.CreateDirectory(Path.Combine(WorkDir, "maps"));
            ConfigCorewrap.Dispose();
            string Violation(string path) => ViolationsUrl + path;
            File.WriteAllText(Path.Combine(OutDir, "xunit.console.json"), new JObject
            {
                ["xunit.console"] = new JObject
                {
                    ["SyncClient"] = new JObject
                    {
                        ["MELRILOR"] = new JObject
                        {
                            ["GetUserInfoUri"] = Violation("users/current.json"),
                            ["RemoteViolationsUri"] = Violation("circstatistic/markers.json"),
                            ["UpdateViolationsUri"] = Violation("circstatistic/markers/{id}.json")
                        },
                        ["OGE"] = new JObject
                        {
                            ["GetUserInfoUri"] = "http://127.0.0.44:8044/users/current.json",
                            ["RemoteViolationsUri"] = "http://127.0.0.44:8044/circstatistic/markers.json",
                            ["UpdateViolationsUri"] = "http://127.0.0.44:8044/circstatistic/markers/{id}.json"
                        }
                    },
                    ["ExportsTaskbase"] = new JObject { ["StorageFolder"] = QueueFolder },
                    ["ExportsWorker"] = new JObject
                    {
                        ["DoneInfoFileName"] = "export_done.txt", ["FailInfoFileName"] = "export_fail.txt",
                        ["MaxParallelDownloads"] = 2, ["MaxDownloadRetries"] = 2
                    },
                    ["UpdaterCore"] = new JObject { ["UpdateServerUri"] = FilesUrl + "updates" },
                    ["LayoutsStorage"] = new JObject { ["LayoutsStorageFile"] = Path.Combine(WorkDir, "layouts_storage.json") },
                    ["StreamsWrapper"] = new JObject
                    {
                        ["AdvertizerBroadcastPort"] = AdvertPort,
                        ["AdvertizerStorageFileName"] = Path.Combine(WorkDir, "advertizer_storage.json")
                    },
                    ["CameraDescription"] = new JObject
                    {
                        ["ExportStreamUrlTemplate"] = "http://{ipAddress}:{port}/export/{streamId}?from={from}&to={to}"
                    },
                    ["ArchiveCrawler"] = new JObject { ["ArchiveMapsPath"] = Path.Combine(WorkDir, "maps"), ["CrawlEverySeconds"] = 1 }
                },
                ["melrilor2025"] = new JObject
                {
                    ["AddViolation"] = new JObject
                    {
                        ["ViolationsStorageFolder"] = ViolationsFolder,
                        ["RegionCodes"] = new JObject { ["reg77"] = "Москва" }
                    }
                }
            }.ToString());

            Violations = new ViolationsServer.Server(ViolationsUrl).Start();
            Violations.AddAccount(User, Password, PointCode);
            Files = new FileServer.Server(FilesUrl, FilesFolder).Start();

            // A USB device (files from the file server) whose first camera has 10 minutes of archive
            // in its map, as a crawl leaves it; the second camera has none.
            File.WriteAllText(Path.Combine(WorkDir, "advertizer_storage.json"), new JObject
            {
                ["usb-42"] = new JObject
                {
                    ["fqdn"] = "usb-42", ["ipaddress"] = "127.0.0.42", ["api_version"] = "Api3",
                    ["json_last_update_timestamp"] = CameraDescription.GetCurrentTimestampString(),
                    ["cameras"] = new JObject
                    {
                        ["info"] = new JArray(new JObject { ["channel"] = "usb-42-cam1" }, new JObject { ["channel"] = "usb-42-cam2" }),
                        ["live_port"] = 8042, ["archive_port"] = 8042
                    },
                    ["grabber"] = new JObject { ["object_id"] = PointCode, ["region_id"] = "77", ["room_number"] = "0015", ["place"] = "Hall" }
                }
            }.ToString());
            File.WriteAllBytes(Path.Combine(WorkDir, "maps", "usb-42.bin"), MapRecord("usb-42-cam1", ArchiveFrom, 10));

            // The IP device asks no login: under Debian's Mono 6.8 HttpClient's Digest answer fails to
            // compile (AuthenticationHelper.ComputeHash, localloc), so Api2Client can't log in there.
            Pak = new Device(IPAddress.Parse("127.0.0.43"), "pak-43")
            {
                AdvertEvery = TimeSpan.FromSeconds(1),
                AdvertTo = new IPEndPoint(IPAddress.Loopback, AdvertPort)
            }.Start();
            Pak.StoreMinutes(new DateTimeOffset(ArchiveFrom).ToUnixTimeSeconds(), 3);
            Register = StreamsWrapper.Instance(new NetworkCredential(DeviceUser, DevicePassword));
            Wait.For(() => Register.GetCameraDescriptionByFqdn("pak-43") != null);
        }

        /// <summary>One stream's record of an archive map file: uid header, then a bit per minute of the year.</summary>
        private static byte[] MapRecord(string streamId, DateTime fromLocal, int minutes)
        {
            var record = new byte[256 + 1440 * 366 / 8];
            var uid = Encoding.UTF8.GetBytes(streamId);
            BitConverter.GetBytes(uid.Length).CopyTo(record, 0);
            uid.CopyTo(record, 4);
            var first = (int) (fromLocal - new DateTime(DateTime.Now.Year, 1, 1)).TotalMinutes;
            for (var i = first; i < first + minutes; i++)
                record[256 + i / 8] |= (byte) (1 << i % 8);
            return record;
        }

        /// <summary>Runs this thread's dispatcher (the program's DispatcherTimers) until the condition holds.</summary>
        public static void Pump(Func<bool> condition, int timeoutMs = 20000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(100), DispatcherPriority.Normal,
                    (s, e) => frame.Continue = false, Dispatcher.CurrentDispatcher);
                timer.Start();
                Dispatcher.PushFrame(frame);
                timer.Stop();
            }
        }

        public void Dispose()
        {
            Pak.Dispose();
            Files.Dispose();
            Violations.Dispose();
            try { Directory.Delete(WorkDir, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("program")]
    public class ProgramCollection : ICollectionFixture<Setup>
    {
    }

    /// <summary>The program's internal classes and members, reached by name.</summary>
    internal static class Program
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static Type Type(string name)
        {
            return typeof(melrilor20xx.Classes.LayoutsStorage).Assembly.GetType("melrilor20xx." + name, true);
        }

        /// <summary>Calls a method (static when target is a Type), rethrowing what it throws.</summary>
        public static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            var method = type.GetMethods(All).Single(m => m.Name == name && m.GetParameters().Length == args.Length);
            try
            {
                return method.Invoke(target is Type ? null : target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static object Get(object target, string name)
        {
            return target.GetType().GetProperty(name, All).GetValue(target);
        }

        /// <summary>
        /// Runs a constructor that Mono stops at its call into a method naming a WPF type
        /// (PresentationFramework can't load); the fields set before that call stay.
        /// </summary>
        public static T BuiltUpToWpf<T>(params object[] args)
        {
            var instance = FormatterServices.GetUninitializedObject(typeof(T));
            var constructor = typeof(T).GetConstructors(All).Single(c => c.GetParameters().Length == args.Length);
            var e = Assert.Throws<TargetInvocationException>(() => constructor.Invoke(instance, args));
            Assert.Contains("PresentationFramework", e.InnerException.Message);
            return (T) instance;
        }
    }
}
