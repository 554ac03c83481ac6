using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DordaVio.RecordSwitch;
using DordaVio.StreamsWrapper;
using Newtonsoft.Json.Linq;
using Xunit;
using Crawler = DordaVio.ArchiveCrawler.ArchiveCrawler;

namespace DordaVio.Tests
{
    [Collection("register")]
    public class RecordingArchiveTests
    {
        private readonly DeviceSetup _setup;

        public RecordingArchiveTests(DeviceSetup setup)
        {
            _setup = setup;
        }

        private CameraDescription.RecordMode Recorded => _setup.Register.GetCameraDescriptionByFqdn("pak-21").IsRecorded;

        /// <summary>The switch, failing instead of hanging on a message box nobody closes.</summary>
        private static async Task Switch()
        {
            var switching = SwitchHelper.InvertRecordingStateAsync("pak-21");
            Assert.Same(switching, await Task.WhenAny(switching, Task.Delay(10000)));
        }

        [Fact]
        public async Task SwitchStartsAndStopsManualRecording()
        {
            Assert.NotEqual(CameraDescription.RecordMode.Manual, Recorded);
            await Switch();
            Assert.True(_setup.Pak.IsManualRecording);
            Assert.Equal(12 * 3600, (int)_setup.Pak.Meta["manualRecording"]["end"] - (int)_setup.Pak.Meta["manualRecording"]["begin"]);
            Wait.For(() => Recorded == CameraDescription.RecordMode.Manual, 5000);

            await Switch();
            Assert.False(_setup.Pak.IsManualRecording);
            Assert.Equal(JTokenType.Null, _setup.Pak.Meta["manualRecording"].Type);
            Wait.For(() => Recorded == CameraDescription.RecordMode.None, 5000);
        }

        [Fact]
        public async Task RefusedSwitchIsShownToTheUser()
        {
            _setup.Pak.RefuseWith = "disk is full";
            try
            {
                var switching = SwitchHelper.InvertRecordingStateAsync("pak-21");
                Form box = null;
                Wait.For(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null, 10000);
                Assert.Equal("Ошибка старта записи", box.Text);
                box.Invoke((Action)box.Close);
                await switching;
                Assert.False(_setup.Pak.IsManualRecording);
            }
            finally
            {
                _setup.Pak.RefuseWith = null;
            }
        }

        [Fact]
        public void ArchiveMapAnswersFromTheCrawlAndSurvivesRestart()
        {
            var first = IpDevice.Device.UnixNow / 60 * 60 - 5 * 60;
            var firstLocal = DateTimeOffset.FromUnixTimeSeconds(first).LocalDateTime;
            var lastLocal = firstLocal.AddMinutes(4);
            var device = DeviceSetup.StartDevice(23);
            device.StoreMinutes(first, 5);
            Wait.For(() => Crawler.Instance().IsArchivePresentAtMoment(lastLocal.AddSeconds(30), "pak-23"));

            Crawler crawler = Crawler.Instance();
            Assert.False(crawler.IsArchivePresentAtMoment(lastLocal.AddMinutes(1), "pak-23"));
            Assert.True(crawler.IsArchivePresentAtDate(lastLocal.Date));
            Assert.False(crawler.IsArchivePresentAtDate(lastLocal.Date.AddDays(1)));
            Assert.False(crawler.IsArchivePresentAtDate(lastLocal.Date.AddYears(-1)));
            Assert.Equal(lastLocal, crawler.GetLastArchiveTimestamp());
            var period = Assert.Single(crawler.FormatPeriodForStream("pak-23", "pak-23-main", firstLocal.AddMinutes(2), lastLocal.AddHours(1)));
            Assert.Equal((firstLocal.AddMinutes(2), lastLocal), (period.From, period.To));

            crawler.Dispose();
            device.Dispose();
            Assert.NotSame(crawler, Crawler.Instance());
            Assert.True(Crawler.Instance().IsArchivePresentAtMoment(firstLocal, "pak-23"));
        }

        [Fact]
        public void ArchiveThatTheDeviceDroppedStaysDroppedAfterRestart()
        {
            var first = IpDevice.Device.UnixNow / 60 * 60 - 2 * 3600;
            var firstLocal = DateTimeOffset.FromUnixTimeSeconds(first).LocalDateTime;
            using (var device = DeviceSetup.StartDevice(24))
            {
                device.StoreMinutes(first, 2);
                Wait.For(() => Crawler.Instance().IsArchivePresentAtMoment(firstLocal, "pak-24"));
                device.Cleanup();
                Wait.For(() => !Crawler.Instance().IsArchivePresentAtMoment(firstLocal, "pak-24"));
                Crawler.Instance().Dispose();
            }
            Assert.False(Crawler.Instance().IsArchivePresentAtMoment(firstLocal, "pak-24"));
        }

        [Fact]
        public async Task StoredMinutesDownloadAsTheExportDoes()
        {
            var api = _setup.Register.GetCameraDescriptionByFqdn("pak-21").Api2Client;
            var minutes = await api.GetStorageMinutesInRange("pak-21-main", (int)DeviceSetup.PakMinutesFrom,
                (int)DeviceSetup.PakMinutesFrom + 60, CancellationToken.None);
            Assert.Equal(new[] { DeviceSetup.PakMinutesFrom + ".spif", DeviceSetup.PakMinutesFrom + 60 + ".spif" }, minutes.Select(m => m.Path));

            var data = HttpHelper.GetBytesDigest(api.BaseUrl + "/storage/minutes/pak-21-main/" + minutes.First().Path,
                _setup.Register.GetFqdnAccount("pak-21"));
            Assert.Equal(new byte[] { 0xFE, 0xED, 0x5E, 0xED }, data.Take(4));
        }
    }
}
