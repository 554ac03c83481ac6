using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ConfigLib;
using DordaVio.Advertizer;
using DordaVio.StreamsWrapper;
using Xunit;
using ZalneTo;

namespace DordaVio.Tests
{
    [Collection("register")]
    public class RegisterTests
    {
        private readonly DeviceSetup _setup;

        public RegisterTests(DeviceSetup setup)
        {
            _setup = setup;
        }

        [Fact]
        public void RegisterLoadsTakesAdvertsSavesAndMarksOffline()
        {
            var register = _setup.Register;
            Assert.Subset(register.EnumerateFqdn().ToHashSet(), new[] { "usb-1", "cam-rtsp", "pak-21" }.ToHashSet());
            var pak = register.GetCameraDescriptionByFqdn("pak-21");
            Assert.Equal(("127.0.0.21", CameraDescription.DeviceType.Ip, false), (pak.IpAddress, pak.CameraType, pak.IsOffline));
            Assert.Equal("pak-21", register.GetFqdnByStreamId("pak-21-main"));
            Assert.Equal("cam-rtsp", register.GetFqdnByStreamId("cam-rtsp_rtsp_stream"));

            string updated = null;
            register.CameraUpdated += description => updated = description.Fqdn;
            register.RenameCamera("cam-rtsp", "Front gate");
            Assert.Equal("cam-rtsp", updated);
            Assert.Equal("Front gate", register.GetCameraDescriptionByFqdn("cam-rtsp").GetName());

            Assert.True(register.IsCameraPresent("rtsp://127.0.0.27:554/stream1"));
            register.RemoveCamera("cam-old");
            Assert.False(register.IsCameraPresent("127.0.0.27"));
            Assert.Null(register.GetCameraDescriptionByFqdn("cam-old"));

            Wait.For(() =>
            {
                var saved = File.ReadAllText(DeviceSetup.RegisterFile);
                return saved.Contains("Front gate") && saved.Contains("\"pak-21\"") && !saved.Contains("cam-old");
            });

            using (var gone = DeviceSetup.StartDevice(22))
            {
                Wait.For(() => register.GetCameraDescriptionByFqdn("pak-22")?.IsOffline == false);
            }
            Wait.For(() => register.GetCameraDescriptionByFqdn("pak-22").IsOffline, 6000);
            Assert.False(register.GetCameraDescriptionByFqdn("pak-21").IsOffline);
        }

        [Fact]
        public void RegisterWhoseOnvifClientFailedToStartStillAnswersAndDisposes()
        {
            var settings = "/" + Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.ModuleName);
            (settings + "/NvtManager/ProbeAddresses")._CfgSet("no address");
            (settings + "/StreamsWrapper/AdvertizerBroadcastPort")._CfgSet(0);
            (settings + "/StreamsWrapper/AdvertizerStorageFileName")._CfgSet(Path.Combine(DeviceSetup.WorkDir, "second.json"));
            try
            {
                var making = Task.Run(() => new StreamsWrapper.StreamsWrapper(new NetworkCredential(DeviceSetup.User, DeviceSetup.Password)));
                Form box = null;
                Wait.For(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null, 10000);
                box.Invoke((Action)box.Close);
                var register = making.Result;
                Assert.False(register.IsOnvifUpdating);
                register.Dispose();
            }
            finally
            {
                (settings + "/NvtManager/ProbeAddresses")._CfgSet("");
                (settings + "/StreamsWrapper/AdvertizerBroadcastPort")._CfgSet(DeviceSetup.AdvertPort);
                (settings + "/StreamsWrapper/AdvertizerStorageFileName")._CfgSet(DeviceSetup.RegisterFile);
            }
        }

        [Fact]
        public void ForcedPollBringsMonitoringIntoTheRegister()
        {
            _setup.Pak.DiskFreeGb = 16;
            _setup.Register.AddOnvifCameraByUrl("rtsp://u:p@localhost/named", "By host name");
            _setup.Register.ForceMetaPoll();
            Wait.For(() => _setup.Register.GetCameraDescriptionByFqdn("pak-21").DiskFreeSpacePercent == 25, 5000);
            Assert.True(_setup.Register.GetCameraDescriptionByFqdn("pak-21").IsMonitoringAccessible);
        }

        [Fact]
        public void StreamUrlsOfEachDeviceKindAndTheLiveOnePlays()
        {
            var from = new DateTime(2023, 11, 14, 22, 13, 20);
            var pak = _setup.Register.GetCameraDescriptionByFqdn("pak-21");
            var live = pak.GetLiveUrlForStreamId("pak-21-main");
            Assert.Equal("http://operator:p%40ss%20word@127.0.0.21:8080/api/v2/spif/pak-21-main", live);
            Assert.Equal(live + "?from={from}", pak.GetRawArchiveUrlForStreamId("pak-21-main"));
            Assert.Equal("pak-21|pak-21-main|1700000000|1700000060", pak.GetExportUrlForStreamId("pak-21-main", from, from.AddMinutes(1)));

            var rtsp = _setup.Register.GetCameraDescriptionByFqdn("cam-rtsp");
            Assert.Equal("rtsp://u:p@127.0.0.28:554/stream1", rtsp.GetLiveUrlForStreamId("cam-rtsp_rtsp_stream"));
            Assert.Equal("", rtsp.GetExportUrlForStreamId("cam-rtsp_rtsp_stream", from));

            var usb = _setup.Register.GetCameraDescriptionByFqdn("usb-1");
            Assert.Equal("http://127.0.0.29:8998/live/cam1", usb.GetLiveUrlForStreamId("cam1"));
            Assert.Equal("http://127.0.0.29:9000/archive/cam1?from={from}", usb.GetRawArchiveUrlForStreamId("cam1"));
            Assert.Equal("http://127.0.0.29:9000/export/cam1?from=1700000000&to=-1", usb.GetExportUrlForStreamId("cam1", from));

            using (var player = new ApiUnbuffered())
            using (var rendered = new ManualResetEvent(false))
            {
                var width = 0;
                player.OnRenderFrame += (sender, timestamp, bitmap, w, h) => { width = w; rendered.Set(); };
                player.StartLoader(live, Timestamps.DateTimeToUnixTime(DateTime.MinValue));
                Assert.True(rendered.WaitOne(20000));
                Assert.Equal(320, width);
            }
        }

        [Fact]
        public void UrlAndPortChecksFollowTheDevice()
        {
            var live = _setup.Register.GetCameraDescriptionByFqdn("pak-21").GetLiveUrlForStreamId("pak-21-main");
            var archive = _setup.Register.GetCameraDescriptionByFqdn("pak-21").GetRawArchiveUrlForStreamId("pak-21-main");
            Assert.True(AdvertizerUtilities.TryOpenCamera("127.0.0.21", 8080));
            Assert.True(AdvertizerUtilities.IsHttpUrlValid(live, DateTime.MinValue));
            Assert.True(AdvertizerUtilities.IsHttpUrlValid(archive, DateTime.UtcNow.AddHours(-3)));
            Assert.False(AdvertizerUtilities.IsHttpUrlValid(live.Replace("p%40ss", "wrong"), DateTime.MinValue));

            Assert.False(AdvertizerUtilities.TryOpenCamera("127.0.0.26", 8080));
            Assert.False(AdvertizerUtilities.IsHttpUrlValid(live.Replace("127.0.0.21", "127.0.0.26"), DateTime.MinValue));
        }
    }
}
