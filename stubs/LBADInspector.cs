// Stand-in for the LBAD inspector (a device): a TCP listener on loopback that answers each
// 90-byte cell-info frame (nCmd 10) with one 258-byte result frame (nCmd 20) carrying the lot ID,
// cell ID and recipe it got and the result flag its caller sets.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class LBADInspector : IDisposable
    {
        const int SendSize = 90, ReceiveSize = 258;
        readonly TcpListener _listener;

        /// <summary>The result flag put in each result frame.</summary>
        public short ResultFlag { get; set; }
        /// <summary>Each frame got over TCP, as bytes.</summary>
        public ConcurrentQueue<byte[]> Frames { get; } = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public LBADInspector(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var frame = new byte[SendSize];
                try
                {
                    while (true)
                    {
                        stream.ReadExactly(frame);
                        Frames.Enqueue((byte[])frame.Clone());
                        if (BitConverter.ToInt16(frame, 4) != 10) continue;
                        var reply = new byte[ReceiveSize];
                        Array.Copy(frame, reply, 88);   // body size, command, lot ID, cell ID, recipe
                        BitConverter.TryWriteBytes(reply.AsSpan(4), (short)20);
                        BitConverter.TryWriteBytes(reply.AsSpan(88), ResultFlag);
                        stream.Write(reply);
                    }
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException) { }
            }
        }

        public void Dispose() => _listener.Stop();
    }
}
