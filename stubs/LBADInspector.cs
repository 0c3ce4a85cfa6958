// Stand-in for the LBAD inspector (a device): a TCP listener on loopback that answers each
// 90-byte cell-info frame (nCmd 10) with one 258-byte result frame (nCmd 20) carrying the lot ID,
// cell ID and recipe it got and the result flag its caller sets. It also serves the stream topics
// through the stream service, and publishes feature data and alive when its caller asks.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Aurora.Util;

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
        /// <summary>The judgement that PcLBADJudgementComplete answers.</summary>
        public int Judgement { get; set; }
        /// <summary>What PcLBADCellinfo, PcLBADCellID and PcLBADLotID got last.</summary>
        public byte[] CellInfo { get; private set; }
        public string CellID { get; private set; }
        public string LotID { get; private set; }
        int _alive;

        static readonly string[] Topics = { "PcLBADReadyStatus", "PcLBADWeldingTrigger", "PcLBADWeldingStop",
            "PcLBADJudgementComplete", "PcLBADCellinfo", "PcLBADCellID", "PcLBADLotID" };

        public LBADInspector(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();

            foreach (var topic in Topics[..3]) StreamService.Serve(topic, data => data);
            StreamService.Serve("PcLBADJudgementComplete", _ => BitConverter.GetBytes(Judgement));
            StreamService.Serve("PcLBADCellinfo", data => BitConverter.GetBytes((CellInfo = data).Length));
            StreamService.Serve("PcLBADCellID", data => BitConverter.GetBytes((CellID = Encoding.UTF8.GetString(data)).Length));
            StreamService.Serve("PcLBADLotID", data => BitConverter.GetBytes((LotID = Encoding.UTF8.GetString(data)).Length));
        }

        /// <summary>Publishes LBADFeatureData built from the last cell info got, with ResultFlag.</summary>
        public void PublishFeatureData() => StreamService.Publish("LBAD", "LBADFeatureData", JsonSerializer.SerializeToUtf8Bytes(new
        {
            LotID = Encoding.ASCII.GetString(CellInfo, 0, 40).TrimEnd('\0'),
            CellID = Encoding.ASCII.GetString(CellInfo, 40, 40).TrimEnd('\0'),
            RecipeID = BitConverter.ToInt16(CellInfo, 80),
            ResultFlag,
        }));

        public void PublishAlive() => StreamService.Publish("LBAD", "LBADAlive", JsonSerializer.SerializeToUtf8Bytes(++_alive));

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
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException) { }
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

        public void Dispose()
        {
            _listener.Stop();
            foreach (var topic in Topics) StreamService.StopServing(topic);
        }
    }
}
