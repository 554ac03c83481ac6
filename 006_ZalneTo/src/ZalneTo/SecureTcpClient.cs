using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace ZalneTo
{
    /// <summary>
    /// Connects over TCP without blocking the caller, authenticates TLS as client and hands the
    /// secure stream, or the failure, to the callback given at construction.
    /// </summary>
    public class SecureTcpClient
    {
        private readonly SecureConnectionResultsCallback _callback;
        private TcpClient _client;
        private SslStream _stream;

        public SecureTcpClient(SecureConnectionResultsCallback callback)
        {
            _callback = callback;
        }

        public void StartConnecting(string remoteHostName, IPEndPoint remoteEndPoint)
        {
            _client = new TcpClient(remoteEndPoint.AddressFamily);
            _client.BeginConnect(remoteEndPoint.Address, remoteEndPoint.Port, OnConnected, remoteHostName);
        }

        private void OnConnected(IAsyncResult ar)
        {
            SecureConnectionResults results;
            try
            {
                _client.EndConnect(ar);
                // Devices present self-signed certificates, so any certificate is accepted.
                _stream = new SslStream(_client.GetStream(), false, (s, c, ch, e) => true);
                _stream.AuthenticateAsClient((string) ar.AsyncState);
                results = new SecureConnectionResults(_stream);
            }
            catch (Exception ex)
            {
                Close();
                results = new SecureConnectionResults(ex);
            }
            try
            {
                _callback?.Invoke(this, results);
            }
            catch (Exception ex)
            {
                LogSender._Log("HTTPS Connection callback failed: {0}", ex.Message);
            }
        }

        public void Close()
        {
            _stream?.Close();
            _client?.Close();
        }
    }
}
