using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using ConfigLib;
using DordaVio.StreamsWrapper;
using StandInCamera;
using Xunit;

namespace Discovery.Tests
{
    /// <summary>
    /// Two stand-in cameras (one answering ISAPI with Digest, one only ONVIF with Basic RTSP) and the
    /// register, made on a thread that runs a Dispatcher as the program's UI thread does.
    /// </summary>
    public sealed class CameraSetup : IDisposable
    {
        public const string User = "admin";
        public const string Password = "s3cret";
        public readonly Camera Isapi = new Camera { Address = IPAddress.Parse("127.0.0.61"), UserName = User, Password = Password, DigestAuth = true, Name = "Hall" };
        public readonly Camera OnvifOnly = new Camera { Address = IPAddress.Parse("127.0.0.62"), UserName = User, Password = Password, Isapi = false };
        public StreamsWrapper Register { get; private set; }
        public Dispatcher Dispatcher { get; private set; }
        private readonly Lazy<bool> _refreshed;
        private readonly string _registerFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

        public CameraSetup()
        {
            var settings = "/" + Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.ModuleName);
            (settings + "/StreamsWrapper/AdvertizerStorageFileName")._CfgSet(_registerFile);
            (settings + "/StreamsWrapper/AdvertizerBroadcastPort")._CfgSet(46741);
            (settings + "/NvtManager/ProbeAddresses")._CfgSet("");
            var ready = new ManualResetEventSlim();
            new Thread(() =>
            {
                Register = StreamsWrapper.Instance(new NetworkCredential(User, Password));
                Dispatcher = Dispatcher.CurrentDispatcher;
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true }.Start();
            ready.Wait();
            Isapi.Start();
            OnvifOnly.Start();
            _refreshed = new Lazy<bool>(() =>
            {
                // The search begun at start-up probed nobody; it ends by its timer.
                Wait.For(() => !Register.IsOnvifUpdating, 40000);
                (settings + "/NvtManager/ProbeAddresses")._CfgSet(Isapi.Address + "," + OnvifOnly.Address);
                // Mono's Dispatcher.Invoke never returns: the call is queued and awaited.
                var call = Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Register.RefreshOnvif));
                Wait.For(() => call.Status == DispatcherOperationStatus.Completed, 20000);
                return Register.IsOnvifUpdating;
            });
        }

        /// <summary>RefreshOnvif once the start-up search is over; true when a new search began.</summary>
        public bool Refresh() => _refreshed.Value;

        public CameraDescription FindByPlace(string place)
        {
            return Register.EnumerateFqdn().Select(Register.GetCameraDescriptionByFqdn)
                .FirstOrDefault(d => d != null && (string)d.GrabberDescription["place"] == place);
        }

        public void Dispose()
        {
            Dispatcher.InvokeShutdown();
            Isapi.Dispose();
            OnvifOnly.Dispose();
            File.Delete(_registerFile);
        }
    }

    [CollectionDefinition("cameras")]
    public class CamerasCollection : ICollectionFixture<CameraSetup>
    {
    }
}
