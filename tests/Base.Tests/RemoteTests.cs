using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ConfigLib;
using LoggerLib;
using Netlib2;
using Netlib2.Timestamps;
using RempackLib;
using Xunit;

namespace Base.Tests
{
    public class RemoteTests
    {
        private static readonly int Pid = Process.GetCurrentProcess().Id;

        [Fact]
        public void ModuleLinesReachTheListenerLogAndQuitIsReported()
        {
            var lines = new BlockingCollection<string>();
            var quits = new BlockingCollection<int>();
            using (var listener = new LogListener("127.0.0.1:6001"))
            {
                listener.OnLogLine = lines.Add;
                listener.OnModuleQuit += quits.Add;
                LoggerWrap.Instance("127.0.0.1:6001");
                var started = LoggerWrap.LastPongTimestamp();
                "remote {0}".Log(1);
                Assert.True(lines.TryTake(out var line, 5000));
                Assert.Equal("remote 1", line);
                "remote {a}".Log();
                Assert.True(lines.TryTake(out line, 5000));
                Assert.Equal("remote {a}", line);
                Assert.True(Out.WaitFor(() =>
                {
                    LoggerCorewrap.Flush();
                    return Out.Read("xunit.console.log").Contains("xunit.console.exe.RemoteTests.ModuleLinesReachTheListenerLogAndQuitIsReported: remote 1");
                }));
                // the listener pings its known modules every second
                Assert.True(Out.WaitFor(() => LoggerWrap.LastPongTimestamp() > started));
                // a line logged just before dispose still goes out, ahead of the quit notice
                "last".Log();
                LoggerWrap.Dispose();
                Assert.True(quits.TryTake(out var pid, 5000));
                Assert.Equal(Pid, pid);
                Assert.True(lines.TryTake(out line, 0));
                Assert.Equal("last", line);
            }
        }

        private class Ponger : Netlib2.Interfaces.INetlibHandler
        {
            public void OnIncome(NetlibClient sender, string sourceEndPoint, object chunk)
            {
                sender.Send(new LogPing { ProcessId = Pid, Message = "pong" });
            }
        }

        [Fact]
        public void SilentModulesAreReportedHungOrCrashedAndAnsweringOnesAreNot()
        {
            var gone = Process.Start("true");
            gone.WaitForExit();
            var hung = new List<int>();
            var crashed = new List<int>();
            using (var listener = new LogListener("127.0.0.1:6003"))
            using (var answering = new NetlibClient("answering") { RemoteEndPoint = "127.0.0.1:6003" })
            using (var hanging = new NetlibClient("hanging") { RemoteEndPoint = "127.0.0.1:6003" })
            using (var crashing = new NetlibClient("crashing") { RemoteEndPoint = "127.0.0.1:6003" })
            {
                listener.OnModuleHang += hung.Add;
                listener.OnModuleCrashed += crashed.Add;
                answering.AddHandler(typeof(LogPing), new Ponger());
                answering.Send(new LogPing { ProcessId = Pid, Message = "pong" });
                hanging.Send(new LogPing { ProcessId = 1, Message = "pong" });
                crashing.Send(new LogPing { ProcessId = gone.Id, Message = "pong" });
                Assert.True(Out.WaitFor(() => hung.Count > 0 && crashed.Count > 0, 10000));
                Assert.Equal(new[] { 1 }, hung);
                Assert.Equal(new[] { gone.Id }, crashed);
            }
        }

        [Fact]
        public void ModuleReadsAndWritesSettingsOfTheCentralUnit()
        {
            ConfigCorewrap.Dispose();
            System.IO.File.Delete(Out.File("xunit.console.json"));
            using (new ConfigListener("127.0.0.1:6002"))
            {
                ConfigWrap.Instance("127.0.0.1:6002");
                try
                {
                    "name".CfgSet("cam");
                    "port".CfgSet(554);
                    Assert.Equal("cam", "name".CfgGet());
                    Assert.Equal(554, "port".CfgGetInt());
                    Assert.Equal(9, "missing".CfgGetInt(9));
                    Assert.Equal("cam", "/xunit.console/RemoteTests/name"._CfgGet());
                    var error = Assert.ThrowsAny<Exception>(() => "missing".CfgGet());
                    Assert.StartsWith("Undefined configuration key without default value defined: '/xunit.console/", error.Message);
                }
                finally
                {
                    ConfigWrap.Dispose();
                }
            }
        }

        /// <summary>Answers each read with its own path, but "/slow" only before the next request's answer.</summary>
        private class LateConfigServer : Netlib2.Interfaces.INetlibHandler
        {
            private ConfigChunk _late;

            public void OnIncome(NetlibClient sender, string sourceEndPoint, object chunk)
            {
                var request = (ConfigChunk) chunk;
                request.Value = request.Pathname;
                if (_late != null)
                {
                    sender.SendTo(sourceEndPoint, _late);
                    Thread.Sleep(200);
                }
                _late = request.Pathname == "/slow" ? request : null;
                if (_late == null)
                {
                    sender.SendTo(sourceEndPoint, request);
                }
            }
        }

        [Fact]
        public void AReplyThatComesAfterItsRequestTimedOutIsNotTakenForTheNextOne()
        {
            using (var server = new NetlibClient("late") { LocalEndPoint = "127.0.0.1:6005" })
            {
                server.AddHandler(typeof(ConfigChunk), new LateConfigServer());
                ConfigWrap.Instance("127.0.0.1:6005");
                try
                {
                    Assert.ThrowsAny<Exception>(() => "/slow".CfgGet());
                    Assert.Equal("/fast", "/fast".CfgGet());
                }
                finally
                {
                    ConfigWrap.Dispose();
                }
            }
        }

        [Fact]
        public void MasterClockCorrectsTheServerAndThenTheModule()
        {
            using (new ConfigListener("127.0.0.1:6004"))
            using (var masterLink = new NetlibClient("master") { RemoteEndPoint = "127.0.0.1:6004" })
            {
                var master = new NetlibMasterTime();
                master.ApplyCorrection(master.SyncTimestamp + 3600L * 1000 * 1000, true);
                ConfigWrap.Instance("127.0.0.1:6004");
                using (new NetlibMasterTimeCorrectionClient(masterLink, master))
                {
                    try
                    {
                        Assert.True(Task.Run(() => ConfigWrap.WaitForMasterTimeSynced()).Wait(15000));
                        Assert.True(ConfigListener.GlobalTimeMaster.IsValid);
                        Assert.InRange(ConfigWrap.MasterTime().SyncTimestamp - master.SyncTimestamp, -100000, 100000);
                    }
                    finally
                    {
                        ConfigWrap.Dispose();
                    }
                }
            }
        }
    }
}
