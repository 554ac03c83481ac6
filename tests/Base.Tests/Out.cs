using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Base.Tests
{
    /// <summary>
    /// The test run's output folder: under Mono the "exe" is xunit.console, started through the
    /// mono-sgen copy there, so its settings, dictionary and log files sit in that folder.
    /// </summary>
    internal static class Out
    {
        public static readonly string Dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        public static string File(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>Reads a file that a logger may still hold open.</summary>
        public static string Read(string name)
        {
            using (var stream = new FileStream(File(name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public static StringWriter CaptureConsole(out TextWriter previous)
        {
            previous = Console.Out;
            var capture = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(capture));
            return capture;
        }
    }
}
