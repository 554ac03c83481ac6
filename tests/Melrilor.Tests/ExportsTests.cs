using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DordaVio.ArchiveCrawler;
using melrilor20xx.VideoDownload;
using Xunit;

namespace Melrilor.Tests
{
    /// <summary>
    /// ExportsWorker's constructor stops at CheckPreviousSessionActive (it names MessageBox), and its
    /// DispatcherTimer is never made: the tests call its tick, CheckTasksState, as the timer would.
    /// </summary>
    [Collection("program")]
    public class ExportsTests
    {
        private static readonly string ClipFile = Path.Combine(Setup.FilesFolder, "export", "usb-42-cam1");
        private readonly Setup _setup;

        public ExportsTests(Setup setup)
        {
            _setup = setup;
            Directory.CreateDirectory(Path.GetDirectoryName(ClipFile));
        }

        /// <summary>The export window's ExportClick: both streams of each device, then the start note and the tasks.</summary>
        private static ExportsWorker Export(DateTime from, DateTime to, string target, params string[] places)
        {
            var register = DordaVio.StreamsWrapper.StreamsWrapper.Instance();
            Directory.CreateDirectory(target);
            var worker = Program.BuiltUpToWpf<ExportsWorker>();
            worker.GetExportsTaskbase.GetStorageFolder(); // made there by CheckPreviousSessionActive
            worker.WriteStartTaskInfo(target, from, to);
            worker.GetExportsTaskbase.AddTask(from, to, places.Select(p => Tuple.Create(p, register.EnumerateStreams(p).ElementAtOrDefault(0) ?? "", register.EnumerateStreams(p).ElementAtOrDefault(1) ?? "")).ToArray(), target);
            return worker;
        }

        private static void RunUntilQueueIsEmpty(ExportsWorker worker)
        {
            Wait.For(() =>
            {
                Program.Call(worker, "CheckTasksState");
                return Directory.GetFiles(Setup.QueueFolder).Length == 0;
            }, 60000);
        }

        private static int Count(string text, string pattern) => Regex.Matches(text, pattern).Count;

        [Fact]
        public void TasksForHoursWithArchiveAreDownloadedAndLogged()
        {
            var clip = Encoding.ASCII.GetBytes("usb-42 cam1 export");
            File.WriteAllBytes(ClipFile, clip);
            var from = Setup.ArchiveFrom.AddMinutes(-10);
            var to = from.AddHours(2).AddSeconds(-1);
            Wait.For(() => ArchiveCrawler.Instance().FormatPeriodForStream("pak-43", "pak-43-main", from, to).Count > 0);
            var target = Path.Combine(Setup.WorkDir, "export-2h");

            var worker = Export(from, to, target, "pak-43", "usb-42");

            // Two hours: the IP device's main stream and the USB device's first camera have archive
            // in the first only; the USB device's second camera has none at all.
            var tasks = Directory.GetFiles(Setup.QueueFolder, "*.task").Select(File.ReadAllLines).ToList();
            Assert.Equal(5, tasks.Count);
            Assert.Equal(2, tasks.Count(t => t.Length == 4));
            RunUntilQueueIsEmpty(worker);

            var minutes = Directory.GetFiles(target, "*.spif", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n);
            var stored = _setup.Pak.Stored["pak-43-main"];
            Assert.Equal(stored.Select(m => $"1_pak-43-main-{m}-{m + 59}.spif"), minutes);
            Assert.All(Directory.GetFiles(target, "*.spif", SearchOption.AllDirectories),
                f => Assert.Equal(new byte[] { 0xFE, 0xED, 0x5E, 0xED }, File.ReadAllBytes(f).Take(4)));
            Assert.Equal(clip, File.ReadAllBytes(Assert.Single(Directory.GetFiles(target, "*.mp4", SearchOption.AllDirectories))));
            Assert.Equal(2, Count(File.ReadAllText(Path.Combine(target, "export_done.txt")), "экспорт видео завершен успешно"));
            Assert.Equal(3, Count(File.ReadAllText(Path.Combine(target, "export_fail.txt")), "запись на ПАК не велась"));
        }

        [Fact]
        public void DownloadFailingEveryRetryIsLoggedAsFailed()
        {
            File.Delete(ClipFile);
            var from = Setup.ArchiveFrom.AddMinutes(-10);
            var target = Path.Combine(Setup.WorkDir, "export-missing");
            var asked = _setup.Files.Requests.Count;

            var worker = Export(from, from.AddMinutes(50), target, "usb-42");
            RunUntilQueueIsEmpty(worker);

            Wait.For(() => File.Exists(Path.Combine(target, "export_fail.txt")) &&
                                Count(File.ReadAllText(Path.Combine(target, "export_fail.txt")), "завершился ошибкой") == 1);
            Assert.Equal(2, _setup.Files.Requests.Skip(asked).Count(r => r == "/export/usb-42-cam1"));
            Assert.Empty(Directory.GetFiles(target, "*.mp4", SearchOption.AllDirectories));
            Assert.Equal(0, Count(File.ReadAllText(Path.Combine(target, "export_done.txt")), "успешно"));
        }
    }
}
