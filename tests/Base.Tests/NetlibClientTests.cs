using System;
using System.Threading;
using Netlib2;
using Netlib2.Interfaces;
using Xunit;

namespace Base.Tests
{
    public class NetlibClientTests
    {
        [Serializable]
        public class Note
        {
            public object Text;
        }

        [Serializable]
        public class OtherNote
        {
        }

        private class Collector : INetlibHandler
        {
            public readonly ManualResetEvent Received = new ManualResetEvent(false);
            public object Chunk;
            public string Source;

            public void OnIncome(NetlibClient sender, string sourceEndPoint, object chunk)
            {
                Chunk = chunk;
                Source = sourceEndPoint;
                Received.Set();
            }
        }

        [Fact]
        public void SentObjectReachesTheHandlerOfItsTypeAmongOthersAndCanBeAnswered()
        {
            using (var server = new NetlibClient("server"))
            using (var client = new NetlibClient("client"))
            {
                var atServer = new Collector();
                var atClient = new Collector();
                server.LocalEndPoint = "127.0.0.1:47311";
                server.AddHandler(typeof(Note), atServer);
                server.AddHandler(typeof(OtherNote), new Collector());
                client.AddHandler(typeof(Note), atClient);
                client.RemoteEndPoint = "127.0.0.1:47311";

                client.Send(new Note { Text = "hello" });
                Assert.True(atServer.Received.WaitOne(5000));
                Assert.Equal("hello", ((Note) atServer.Chunk).Text);

                server.SendTo(atServer.Source, new Note { Text = "back" });
                Assert.True(atClient.Received.WaitOne(5000));
                Assert.Equal("back", ((Note) atClient.Chunk).Text);
            }
        }
    }
}
