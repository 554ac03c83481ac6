using System;
using System.Diagnostics;
using System.Net;
using DordaVio.Rtsp;
using DordaVio.StreamsWrapper;
using StandInCamera;
using Xunit;

namespace Discovery.Tests
{
    [Collection("cameras")]
    public class DiscoveryTests
    {
        private readonly CameraSetup _setup;

        public DiscoveryTests(CameraSetup setup)
        {
            _setup = setup;
        }

        private void AssertRtspDevice(string fqdn, string place, string liveUrl)
        {
            var register = _setup.Register;
            Wait.For(() => register.GetCameraDescriptionByFqdn(fqdn) != null, 20000);
            var camera = register.GetCameraDescriptionByFqdn(fqdn);
            Assert.Equal(CameraDescription.DeviceType.Rtsp, camera.CameraType);
            Assert.Equal(place, (string)camera.GrabberDescription["place"]);
            Assert.Equal(liveUrl, camera.GetLiveUrlForStreamId(register.EnumerateStreams(fqdn)[0]));
        }

        [Fact]
        public void RefreshOnvifRegistersIsapiCameraWithItsChannel()
        {
            Assert.True(_setup.Refresh());
            var camera = _setup.Isapi;
            AssertRtspDevice(camera.SerialNumber, "Hall", $"rtsp://admin:s3cret@{camera.Address}:554/Streaming/Channels/101");
        }

        [Fact]
        public void RefreshOnvifRegistersOnvifOnlyCameraAndSearchEnds()
        {
            Assert.True(_setup.Refresh());
            var camera = _setup.OnvifOnly;
            AssertRtspDevice(camera.SerialNumber, "Camera " + camera.Address, $"rtsp://admin:s3cret@{camera.Address}:554/Streaming/Channels/101");
            Wait.For(() => !_setup.Register.IsOnvifUpdating, 35000);
        }

        [Theory]
        [InlineData("127.0.0.61")] // Digest
        [InlineData("127.0.0.62")] // Basic
        public void RtspProbeOpensOnlyWithTheRightAccount(string host)
        {
            Assert.True(new SimplyRtspClient(new Uri($"rtsp://admin:s3cret@{host}/Streaming/Channels/101")).TryOpenRtsp());
            var watch = Stopwatch.StartNew();
            foreach (var account in new[] { "admin:wrong@", "", "admin@" })
            {
                Assert.False(new SimplyRtspClient(new Uri($"rtsp://{account}{host}/Streaming/Channels/101")).TryOpenRtsp());
            }
            Assert.False(new SimplyRtspClient(new Uri($"rtsp://admin:s3cret@{host}/Streaming/Channels/999")).TryOpenRtsp());
            Assert.True(watch.Elapsed < SimplyRtspClient.RtspProbeTimeout, "a rejected login, a refusal with no account to answer it, or an error reply ends the probe");
        }

        [Fact]
        public void RtspProbeTakesAPlusInThePasswordAsWritten()
        {
            using (new Camera { Address = IPAddress.Parse("127.0.0.63"), UserName = "admin", Password = "s3c+ret", DigestAuth = true }.Start())
            {
                Assert.True(new SimplyRtspClient(new Uri("rtsp://admin:s3c+ret@127.0.0.63/Streaming/Channels/101")).TryOpenRtsp());
            }
        }

        [Fact]
        public void CameraAddedByUrlPlaysThatStream()
        {
            _setup.Register.AddOnvifCameraByUrl("rtsp://op:p%40ss@127.0.0.65/live/main", "Gate");
            var camera = _setup.FindByPlace("Gate");
            Assert.Equal(CameraDescription.DeviceType.Rtsp, camera.CameraType);
            Assert.Equal("rtsp://op:p%40ss@127.0.0.65:554/live/main", camera.GetLiveUrlForStreamId(_setup.Register.EnumerateStreams(camera.Fqdn)[0]));
        }
    
        [Fact]
        public void RtspCamerasAreProbedForTheirAccount()
        {
            _setup.Register.AddOnvifCameraByUrl("rtsp://admin:s3cret@127.0.0.61/Streaming/Channels/101", "Right");
            _setup.Register.AddOnvifCameraByUrl("rtsp://admin:wrong@127.0.0.61/Streaming/Channels/101", "Wrong");
            Wait.For(() => _setup.FindByPlace("Right").IsRtspAuthSuccess, 20000);
            var wrong = _setup.FindByPlace("Wrong");
            Wait.For(() => _setup.Register.GetCameraJson(wrong.Fqdn).ContainsKey("is_rtsp_auth_success"), 20000);
            Assert.False(_setup.FindByPlace("Wrong").IsRtspAuthSuccess);
            Assert.False(_setup.FindByPlace("Wrong").IsOffline);
        }
    }
}
