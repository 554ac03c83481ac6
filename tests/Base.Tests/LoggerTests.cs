using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using LoggerLib;
using Xunit;

namespace Base.Tests
{
    public class LoggerTests : IDisposable
    {
        public LoggerTests()
        {
            LoggerCorewrap.Dispose();
            foreach (var file in Directory.GetFiles(Out.Dir, "xunit.console*.log*"))
            {
                File.Delete(file);
            }
        }

        public void Dispose()
        {
            LoggerCorewrap.Dispose();
            LoggerSettings.IsDebugLogEnabled = false;
            LoggerSettings.IsOutputToConsole = false;
            LoggerSettings.RotateLogAfterSizeBytes = 1048576;
            LoggerSettings.MaxRotatedLogsCount = 1;
        }

        [Fact]
        public void LinesGoToTheLogTheDebugLogAndTheConsole()
        {
            LoggerSettings.IsDebugLogEnabled = true;
            LoggerSettings.IsOutputToConsole = true;
            var console = Out.CaptureConsole(out var previous);
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    "text {0}"._Log(42);
                }
                "debug {0}"._LogDebug("x");
                "braces {a}"._Log();
                "raw {0}"._LogRaw("Remote.Type", "Run");
                Assert.True(Out.WaitFor(() => console.ToString().Contains("raw {0}")));
            }
            finally
            {
                Console.SetOut(previous);
            }
            LoggerCorewrap.Dispose();
            var log = Out.Read("xunit.console.log");
            Assert.Contains("xunit.console.exe.LoggerTests.LinesGoToTheLogTheDebugLogAndTheConsole: text 42", log);
            // repeats are written once, counted, when another line comes
            Assert.Matches(@"\] - \(2\) - \{\d+\} - xunit\.console\.exe\.LoggerTests\.\w+: text 42", log);
            Assert.Contains(" - Remote.Type.Run: raw {0}", log);
            Assert.Contains(": braces {a}", log);
            Assert.DoesNotContain("debug x", log);
            Assert.Contains(": debug x", Out.Read("xunit.console_debug.log"));
        }

        [Fact]
        public void FlushRotatesAFullLogIntoNumberedFiles()
        {
            LoggerSettings.RotateLogAfterSizeBytes = 1;
            LoggerSettings.MaxRotatedLogsCount = 3;
            foreach (var text in new[] { "first", "second", "third", "fourth", "fifth" })
            {
                text._Log();
                Assert.True(Out.WaitFor(() =>
                {
                    LoggerCorewrap.Flush();
                    return File.Exists(Out.File("xunit.console_01.log")) && Out.Read("xunit.console_01.log").Contains(text);
                }));
            }
            // the oldest copy is the one dropped: _01 holds the last round, _02 the one before, and so on
            Assert.Contains("fourth", Out.Read("xunit.console_02.log"));
            Assert.Contains("third", Out.Read("xunit.console_03.log"));
            Assert.False(File.Exists(Out.File("xunit.console_04.log")));
            // a log removed while open is started afresh at the next flush
            File.Delete(Out.File("xunit.console.log"));
            LoggerCorewrap.Flush();
            "sixth"._Log();
            Assert.True(Out.WaitFor(() =>
            {
                LoggerCorewrap.Flush();
                return Out.Read("xunit.console_01.log").Contains("sixth");
            }));
        }

        [Fact]
        public void LinesFromTwoThreadsAreAllWrittenOrCountedWhenTheLoggerCloses()
        {
            LoggerSettings.RotateLogAfterSizeBytes = int.MaxValue;
            var threads = new[] { "a", "b" }.Select(text => new Thread(() =>
            {
                for (int i = 0; i < 10000; i++)
                {
                    text._Log();
                }
            })).ToArray();
            Array.ForEach(threads, thread => thread.Start());
            Array.ForEach(threads, thread => thread.Join());
            LoggerCorewrap.Dispose();
            var log = Out.Read("xunit.console.log");
            foreach (var text in new[] { "a", "b" })
            {
                var lines = Regex.Matches(log, @"\] - (?:\((\d+)\) - )?\{\d+\} - \S+: " + text + "\r?$", RegexOptions.Multiline).Cast<Match>();
                Assert.Equal(10000, lines.Sum(line => line.Groups[1].Success ? int.Parse(line.Groups[1].Value) : 1));
            }
        }
    }
}
