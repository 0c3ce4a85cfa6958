// Stand-in for the host equipment framework (Aurora.Api.Devices): configs and a real TCP SocketConn.
using System;
using System.Net.Sockets;
using System.Threading;
using Aurora.Api;

namespace Aurora.Api.Devices
{
    public interface IDeviceConfig { }
    public interface IConnConfig { }

    public class SocketConnConfig : IConnConfig
    {
        public string Address { get; set; } = "127.0.0.1";
        public int Port { get; set; }
    }

    public enum SocketProtocol { TCP }

    public class AsyncSocketReceiveEventArgs : EventArgs
    {
        public byte[] ReceiveData { get; set; }
    }

    /// <summary>TCP client: each read of the receive loop is handed to OnReceive. In simulation it opens and sends nothing.</summary>
    public class SocketConn
    {
        readonly string _deviceId;
        readonly bool _isSimul;
        readonly Logger _log = new Logger("SocketConn");
        TcpClient _client;

        public SocketConn(string deviceId, bool isSimul, SocketProtocol protocol)
        {
            _deviceId = deviceId;
            _isSimul = isSimul;
        }

        public int Connect(SocketConnConfig config)
        {
            if (_isSimul) return 0;
            if (config == null) return -1;
            try
            {
                var client = new TcpClient();
                client.Connect(config.Address, config.Port);
                _client = client;
                new Thread(() => ReceiveLoop(client)) { IsBackground = true }.Start();
                return 0;
            }
            catch (SocketException ex)
            {
                _log.E($"{_deviceId} connect to {config.Address}:{config.Port} failed: {ex.Message}", "Connect");
                return -1;
            }
        }

        void ReceiveLoop(TcpClient client)
        {
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    OnReceive(this, new AsyncSocketReceiveEventArgs { ReceiveData = buffer.AsSpan(0, read).ToArray() });
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
            client.Close();
        }

        protected virtual void OnReceive(object sender, AsyncSocketReceiveEventArgs e) { }

        public int Send(byte[] data)
        {
            if (_isSimul) return 0;
            if (!IsConnected()) return -1;
            try
            {
                _client.GetStream().Write(data, 0, data.Length);
                return 0;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException)
            {
                _log.E($"{_deviceId} send failed: {ex.Message}", "Send");
                return -1;
            }
        }

        public void Close()
        {
            _client?.Close();
            _client = null;
        }

        public bool IsConnected() => _client != null && _client.Connected;
    }
}
