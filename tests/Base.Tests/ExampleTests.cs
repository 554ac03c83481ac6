using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Base.Tests
{
    public class ExampleTests
    {
        private static Process Run(string arguments, StringBuilder output)
        {
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(Out.File("mono-sgen"), "CentralUnit.exe " + arguments)
                {
                    WorkingDirectory = Out.Dir,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }
            };
            process.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            process.Start();
            process.BeginOutputReadLine();
            return process;
        }

        private static bool Shows(StringBuilder output, string text)
        {
            lock (output)
            {
                return output.ToString().Contains(text);
            }
        }

        [Fact]
        public void ExampleRunsAsCentralUnitAndAsModule()
        {
            File.Delete(Out.File("CentralUnit.json"));
            var central = new StringBuilder();
            var module = new StringBuilder();
            using (var unit = Run("central 127.0.0.3", central))
            {
                try
                {
                    Assert.True(Out.WaitFor(() => Shows(central, "Central unit listening on 127.0.0.3:1001")));
                    using (var client = Run("--host 127.0.0.3 --text \"door {0} opened\"", module))
                    {
                        Assert.True(client.WaitForExit(30000));
                        Assert.Equal(0, client.ExitCode);
                        Assert.True(Out.WaitFor(() => Shows(module, "runs = 1")));
                        Assert.True(Out.WaitFor(() => Shows(central, "log: door {0} opened") && Shows(central, $"module {client.Id} quit")));
                    }
                }
                finally
                {
                    unit.StandardInput.WriteLine();
                    Assert.True(unit.WaitForExit(10000));
                }
            }
            var saved = JObject.Parse(File.ReadAllText(Out.File("CentralUnit.json")));
            Assert.Equal(1, (int) saved["CentralUnit"]["ExampleModule"]["runs"]);
            Assert.Contains("CentralUnit.exe.ExampleModule.Main: door {0} opened", File.ReadAllText(Out.File("CentralUnit.log")));
        }
    }
}
