using System;
using ConfigLib;
using LoggerLib;
using RempackLib;
using Xunit;

namespace Base.Tests
{
    public class CmdModuleTests
    {
        private static CmdModuleBase Module(Action<string> onCamera)
        {
            var module = new CmdModuleBase();
            module.CommandLineOptions.Add(new CmdOptionDesc
            {
                Name = "camera",
                Description = "Camera to watch",
                Required = true,
                Parameters = new[] { Tuple.Create("id", "Camera id") },
                HandleDelegate = (option, parameters) => { onCamera(parameters[0]); return true; }
            });
            return module;
        }

        [Fact]
        public void ModuleParsesItsOptionsAndConnectsToTheGivenHost()
        {
            string camera = null;
            using (new LogListener("127.0.0.2:1001"))
            using (new ConfigListener("127.0.0.2:1002"))
            using (var module = Module(id => camera = id))
            {
                Assert.True(module.Parse(new[] { "--host", "127.0.0.2", "--CAMERA", "5" }));
                Assert.Equal("5", camera);
                "probe".CfgSet("ok");
                Assert.Equal("ok", "/xunit.console/CmdModuleTests/probe"._CfgGet());
            }
        }

        [Fact]
        public void BadCommandLinesAreRefusedWithAMessage()
        {
            var console = Out.CaptureConsole(out var previous);
            try
            {
                using (var module = Module(id => { }))
                {
                    Assert.False(module.Parse(new[] { "--help" }));
                    Assert.Contains("[--host <ip>] --camera <id>", console.ToString());
                    Assert.False(module.Parse(new[] { "--camera" }));
                    Assert.Contains("Invalid parameters count for '--camera'", console.ToString());
                    Assert.False(module.Parse(new[] { "--host", "127.0.0.1" }));
                    Assert.Contains("Not all required options", console.ToString());
                    Assert.False(module.Parse(new[] { "--cam", "1" }));
                    Assert.Contains("Invalid parameter found in the command line: '--cam'", console.ToString());
                }
            }
            finally
            {
                Console.SetOut(previous);
            }
        }
    }
}
