using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using Netlib2.Interfaces;

namespace Netlib2
{
    /// <summary>
    /// Object messaging between endpoints ("ip:port"): a sent object is serialized and tagged
    /// with its type's Guid; a received one goes to the handler registered for its type.
    /// </summary>
    public class NetlibClient : IDisposable
    {
        private static readonly ConcurrentDictionary<Type, Guid> TypeTags = new ConcurrentDictionary<Type, Guid>();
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
                _handlers[TypeGuid(type)] = new KeyValuePair<Type, INetlibHandler>(type, handler);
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
                _transport.SendPlainTo(endPoint, TypeGuid(value.GetType()), stream.GetBuffer(), 0, (int) stream.Length);
            }
        }

        /// <summary>
        /// The type's tag: Mono gives every type without a GuidAttribute the empty Guid, so the
        /// tag is derived from the type's full name, the same on both ends; made once per type.
        /// </summary>
        private static Guid TypeGuid(Type type)
        {
            return TypeTags.GetOrAdd(type, t =>
            {
                using (var md5 = MD5.Create())
                {
                    return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(t.FullName)));
                }
            });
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
