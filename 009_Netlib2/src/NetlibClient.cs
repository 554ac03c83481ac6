using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Netlib2.Interfaces;

namespace Netlib2
{
    /// <summary>
    /// Object messaging between endpoints ("ip:port"): a sent object is serialized and tagged
    /// with its type's Guid; a received one goes to the handler registered for its type.
    /// </summary>
    public class NetlibClient : IDisposable
    {
        private readonly INetlibLowLevelClient _transport = new NetlibUdpClient();
        private readonly Dictionary<Guid, KeyValuePair<Type, INetlibHandler>> _handlers =
            new Dictionary<Guid, KeyValuePair<Type, INetlibHandler>>();

        public string Name { get; }

        public NetlibClient(string name)
        {
            Name = name;
            _transport.OnDataIncome += OnDataIncome;
        }

        public string LocalEndPoint
        {
            get { return _transport.LocalEndPoint; }
            set { _transport.LocalEndPoint = value; }
        }

        public string RemoteEndPoint
        {
            get { return _transport.RemoteEndPoint; }
            set { _transport.RemoteEndPoint = value; }
        }

        public void AddHandler(Type type, INetlibHandler handler)
        {
            lock (_handlers)
            {
                _handlers[type.GUID] = new KeyValuePair<Type, INetlibHandler>(type, handler);
            }
        }

        public void Send(object value)
        {
            SendTo(RemoteEndPoint, value);
        }

        public void SendTo(string endPoint, object value)
        {
            using (var stream = new MemoryStream())
            {
                new BinaryFormatter().Serialize(stream, value);
                _transport.SendPlainTo(endPoint, value.GetType().GUID, stream.GetBuffer(), 0, (int) stream.Length);
            }
        }

        private void OnDataIncome(object sender, string sourceEndPoint, Guid incomeGuid, byte[] serialData)
        {
            KeyValuePair<Type, INetlibHandler> handler;
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(incomeGuid, out handler))
                {
                    return;
                }
            }
            object value;
            using (var stream = new MemoryStream(serialData))
            {
                value = new BinaryFormatter().Deserialize(stream);
            }
            if (handler.Key.IsInstanceOfType(value))
            {
                handler.Value.OnIncome(this, sourceEndPoint, value);
            }
        }

        public void Dispose()
        {
            _transport.Dispose();
        }
    }
}
