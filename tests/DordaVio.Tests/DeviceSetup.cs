using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using ConfigLib;
using DordaVio.StreamsWrapper;
using IpDevice;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DordaVio.Tests
{
    /// <summary>
    /// The settings of the run, a register file with a USB and two RTSP devices, one stand-in IP
    /// device advertising to the register, and the register itself (one per process).
    /// </summary>
    public sealed class DeviceSetup : IDisposable
    {
        public const string User = "operator";
        public const string Password = "p@ss word";
        public const int AdvertPort = 46731;
        public static readonly string OutDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "dordavio-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string RegisterFile = Path.Combine(WorkDir, "advertizer_storage.json");
        public static readonly string MapsDir = Path.Combine(WorkDir, "maps");
        /// <summary>Unix start of the first of the 3 minutes the main device holds, 3 hours ago.</summary>
        public static readonly long PakMinutesFrom = Device.UnixNow / 60 * 60 - 3 * 3600;

        public Device Pak { get; }
        public StreamsWrapper.StreamsWrapper Register { get; }

        public DeviceSetup()
        {
            Directory.CreateDirectory(WorkDir);
            ConfigCorewrap.Dispose();
            File.WriteAllText(Path.Combine(OutDir, "xunit.console.json"), new JObject
            {
                ["xunit.console"] = new JObject
                {
                    ["StreamsWrapper"] = new JObject { ["AdvertizerBroadcastPort"] = AdvertPort, ["AdvertizerStorageFileName"] = RegisterFile },
                    ["CamerasStorage"] = new JObject { ["FlushAdvertiserDataEverySeconds"] = 1 },
                    ["CameraDescription"] = new JObject
                    {
                        ["PakIsOfflineTimeoutSec"] = 3,
                        ["LiveStreamUrlTemplate"] = "http://{ipAddress}:{port}/live/{streamId}",
                        ["ArchiveStreamUrlTemplate"] = "http://{ipAddress}:{port}/archive/{streamId}?from={from}",
                        ["ExportStreamUrlTemplate"] = "http://{ipAddress}:{port}/export/{streamId}?from={from}&to={to}"
                    },
                    ["MetaPollerEngine"] = new JObject { ["ForcedPollEverySeconds"] = 600 },
                    ["ArchiveCrawler"] = new JObject { ["ArchiveMapsPath"] = MapsDir, ["CrawlEverySeconds"] = 1 }
                }
            }.ToString());

            var now = CameraDescription.GetCurrentTimestampString();
            File.WriteAllText(RegisterFile, new JObject
            {
                ["usb-1"] = new JObject
                {
                    ["fqdn"] = "usb-1", ["ipaddress"] = "127.0.0.29", ["api_version"] = "Api3", ["json_last_update_timestamp"] = now,
                    ["cameras"] = new JObject { ["info"] = new JArray(new JObject { ["channel"] = "cam1" }), ["live_port"] = 8998, ["archive_port"] = 9000 }
                },
                ["cam-rtsp"] = Rtsp("cam-rtsp", "127.0.0.28", now),
                ["cam-old"] = Rtsp("cam-old", "127.0.0.27", now)
            }.ToString());

            Pak = StartDevice(21);
            Pak.StoreMinutes(PakMinutesFrom, 3);
            Register = StreamsWrapper.StreamsWrapper.Instance(new NetworkCredential(User, Password));
            Wait.For(() => Register.GetCameraDescriptionByFqdn("pak-21") != null);
        }

        private static JObject Rtsp(string fqdn, string ip, string now)
        {
            return new JObject
            {
                ["fqdn"] = fqdn, ["ipaddress"] = ip, ["api_version"] = "Rtsp", ["json_last_update_timestamp"] = now,
                ["cameras_rtsp"] = new JObject { ["stream_uri"] = $"rtsp://u:p@{ip}:554/stream1" },
                ["grabber"] = new JObject { ["place"] = "Gate" }
            };
        }

        /// <summary>A stand-in device on 127.0.0.{host}, fqdn "pak-{host}", advertising every second.</summary>
        public static Device StartDevice(int host)
        {
            return new Device(IPAddress.Parse("127.0.0." + host), "pak-" + host)
            {
                User = User, Password = Password, AdvertEvery = TimeSpan.FromSeconds(1),
                AdvertTo = new IPEndPoint(IPAddress.Loopback, AdvertPort)
            }.Start();
        }

        public void Dispose()
        {
            Pak.Dispose();
            Register.Dispose();
            Directory.Delete(WorkDir, true);
        }
    }

    [CollectionDefinition("register")]
    public class RegisterCollection : ICollectionFixture<DeviceSetup>
    {
    }
}
