using System;
using System.Threading;
using ConfigLib;
using LoggerLib;
using RempackLib;

namespace CentralUnit
{
    /// <summary>
    /// Example of the central unit and one of its modules.
    /// "central [ip]" plays the central unit: the log listener on ip:1001 and the settings server
    /// on ip:1002 (loopback unless given) until Enter is pressed; lines go to its own log and
    /// settings to its own json file.
    /// "[--host ip] [--text line]" plays a module: it logs the line at the central unit, reads
    /// the "runs" setting there and writes it back increased by one.
    /// </summary>
    public class ExampleModule : CmdModuleBase
    {
        public string Text { get; set; } = "Example module started";

        public ExampleModule()
        {
            CommandLineOptions.Add(new CmdOptionDesc
            {
                Name = "text",
                Description = "Line to log at the central unit",
                Parameters = new[] { Tuple.Create("line", "Text of the line") },
                HandleDelegate = new CmdParamToPropertyMapper(this, "Text").Handler
            });
        }

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "central")
            {
                RunCentralUnit(args.Length > 1 ? args[1] : "127.0.0.1");
                return 0;
            }
            using (var module = new ExampleModule())
            {
                if (!module.Parse(args))
                {
                    return 1;
                }
                "{0}".Log(module.Text);
                "runs".CfgSet("runs".CfgGetInt(0) + 1);
                Console.WriteLine("runs = {0}", "runs".CfgGetInt());
                // The log line leaves with the logger thread's next round (every 50 ms).
                Thread.Sleep(200);
            }
            return 0;
        }

        private static void RunCentralUnit(string ip)
        {
            using (var logListener = new LogListener(ip + ":1001"))
            using (var configListener = new ConfigListener(ip + ":1002"))
            {
                logListener.OnLogLine = line => Console.WriteLine("log: {0}", line);
                logListener.OnModuleQuit += pid => Console.WriteLine("module {0} quit", pid);
                logListener.OnModuleHang += pid => Console.WriteLine("module {0} is not responding", pid);
                logListener.OnModuleCrashed += pid => Console.WriteLine("module {0} crashed", pid);
                configListener.OnLogLine = Console.WriteLine;
                Console.WriteLine("Central unit listening on {0}:1001 (log) and {0}:1002 (settings); Enter stops it", ip);
                Console.ReadLine();
            }
            LoggerCorewrap.Dispose();
        }
    }
}
