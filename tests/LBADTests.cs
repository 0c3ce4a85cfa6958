/*
 * Drives LBAD against an LBADInspector bound to port 0, so the system picks a free port, which
 * each test reads back from Port. xUnit builds the class anew for every test, so each test gets
 * its own inspector and device, and Dispose deactivates the device and stops the inspector
 * afterwards. The tests check connection and reconnection, the cell frame layout, the result list,
 * result frames that TCP splits or joins, logging, simulation and the codes returned before
 * Activate.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Aurora.Api;
using Aurora.Api.Devices;
using AuroraLBAD;
using Stubs;
using Xunit;

// Simulation is a process-wide setting and the logs go to the console: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuroraLBAD.Tests
{
    public class LBADTests : IDisposable
    {
        readonly LBADInspector _inspector = new LBADInspector(0);
        readonly LBAD _lbad = new LBAD("LBAD1");

        public void Dispose()
        {
            _lbad.Deactivate();
            _inspector.Dispose();
        }

        static LBADConfig ConfigFor(int port) =>
            new LBADConfig { ConnConfig = new SocketConnConfig { Address = IPAddress.Loopback.ToString(), Port = port } };

        /// <summary>
        /// Polls up to 200 × 10 ms = 2 s, then asserts the condition once more, so a timeout fails
        /// the test instead of passing on.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
            Assert.True(condition());
        }

        static unsafe string Text(byte* chars) => Encoding.ASCII.GetString(chars, 40).TrimEnd('\0');

        [Fact]
        public void Connect_ActivateOpensTheSocket_DisConnectAndOpenAgain()
        {
            // Nothing is expected to listen on loopback port 1, so the connect fails and Activate
            // must return non-zero.
            Assert.NotEqual(0, new LBAD("LBAD2").Activate(ConfigFor(1)));

            Assert.Equal(0, _lbad.Activate(ConfigFor(_inspector.Port)));
            Assert.True(_lbad.GetConnected());
            _lbad.DisConnect();
            Assert.False(_lbad.GetConnected());
            Assert.Equal(0, _lbad.Open(ConfigFor(_inspector.Port)));
            Assert.True(_lbad.GetConnected());
            _lbad.Deactivate();
            Assert.False(_lbad.IsActivated);
        }

        [Fact]
        public void SendCellInfo_SendsOne90ByteFrameWithTheIDs()
        {
            _lbad.Activate(ConfigFor(_inspector.Port));

            // The call with no arguments sends defaults, which the frames[1] check below shows as
            // the cell ID TEST_CELL_01.
            Assert.Equal(0, _lbad.SendCellData("LOT_A", "CELL_A", 3, 4680));
            Assert.Equal(0, _lbad.SendCellData());
            Assert.Equal(0, _lbad.SendInfoData("LOT_B", "CELL_B", 5, 21700));
            WaitFor(() => _inspector.Frames.Count == 3);

            var frames = _inspector.Frames.ToArray();
            // Frame layout as asserted: 90 bytes, command 10 at offset 4, lot ID at 6 and cell ID
            // at 46 (40 bytes each, NUL-padded), recipe at 86 and the last argument at 88, each a
            // short.
            Assert.All(frames, f => Assert.Equal(90, f.Length));
            Assert.All(frames, f => Assert.Equal(10, BitConverter.ToInt16(f, 4)));
            Assert.Equal("LOT_A", Encoding.ASCII.GetString(frames[0], 6, 40).TrimEnd('\0'));
            Assert.Equal("CELL_A", Encoding.ASCII.GetString(frames[0], 46, 40).TrimEnd('\0'));
            Assert.Equal(3, BitConverter.ToInt16(frames[0], 86));
            Assert.Equal(4680, BitConverter.ToInt16(frames[0], 88));
            Assert.Equal("TEST_CELL_01", Encoding.ASCII.GetString(frames[1], 46, 40).TrimEnd('\0'));
            Assert.Equal(21700, BitConverter.ToInt16(frames[2], 88));
        }

        [Fact]
        public unsafe void Results_NewestFlagListAndClear()
        {
            _lbad.Activate(ConfigFor(_inspector.Port));
            // With no result yet, GetResult returns -1 and also sets its out value to -1.
            Assert.Equal(-1, _lbad.GetResult(out short none));
            Assert.Equal(-1, none);

            // The inspector reads ResultFlag when it builds each reply, so the test waits for the
            // first record before changing the flag; otherwise both records could carry 2.
            _inspector.ResultFlag = 1;
            _lbad.SendCellData("LOT_A", "CELL_A", 3, 1);
            _lbad.GetResultDataList(out var list);
            WaitFor(() => list.Count == 1);
            _inspector.ResultFlag = 2;
            _lbad.SendCellData("LOT_A", "CELL_B", 3, 1);
            WaitFor(() => list.Count == 2);

            Assert.Equal(0, _lbad.GetResult(out short result));
            Assert.Equal(2, result);
            var record = list[1];
            // The inspector replies with command 20 and copies the lot ID, cell ID and recipe from
            // the frame it got, so the record must hold CELL_B, LOT_A and 3.
            Assert.Equal(20, record.nCmd);
            Assert.Equal("CELL_B", Text(record.chCellID));
            Assert.Equal("LOT_A", Text(record.chLotID));
            Assert.Equal(3, record.nRecipeID);

            // Clearing empties the same list object returned earlier, and GetResult falls back to
            // -1.
            _lbad.ClearResultDataList();
            Assert.Empty(list);
            Assert.Equal(-1, _lbad.GetResult(out result));
            Assert.Equal(-1, result);
        }

        [Fact]
        public void Results_FramesSplitOrJoinedByTcpAreEachKept()
        {
            // The test plays the inspector itself with a raw listener so it controls how the bytes
            // are cut. Activate connects first, and the accept then picks up that connection.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _lbad.Activate(ConfigFor(((IPEndPoint)listener.LocalEndpoint).Port));
            using var peer = listener.AcceptTcpClient();
            listener.Stop();

            // Two zeroed 258-byte result frames. Only byte 88, the low byte of each little-endian
            // result flag, is set: 7 in the first frame and 8 at 258 + 88 = 346.
            var frames = new byte[2 * 258];
            frames[88] = 7;
            frames[258 + 88] = 8;
            // The first 100 bytes are less than one frame, so after 200 ms there must still be no
            // record.
            peer.GetStream().Write(frames, 0, 100);
            Thread.Sleep(200);
            _lbad.GetResultDataList(out var list);
            Assert.Empty(list);
            // The remaining 416 bytes finish frame one (158 bytes) and carry all of frame two (258
            // bytes) in a single write, which must give two records in order.
            peer.GetStream().Write(frames, 100, frames.Length - 100);

            WaitFor(() => list.Count == 2);
            Assert.Equal(7, list[0].nResultFlag);
            _lbad.GetResult(out short result);
            Assert.Equal(8, result);
        }

        [Fact]
        public void ReadyByAuto_IsSetReadAndLogged()
        {
            _lbad.Activate(ConfigFor(_inspector.Port));
            // The stub Logger writes to Console, so output is captured here and restored in
            // finally, even when an assert fails.
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                _lbad.SetReadybyAuto(true);
                Assert.True(_lbad.GetReadybyAuto());
                _lbad.SetReadybyAuto(false);
                Assert.False(_lbad.GetReadybyAuto());
            }
            finally { Console.SetOut(console); }
            Assert.Contains("LBAD IsReadyStatusbyAuto : True", log.ToString());
            Assert.Contains("LBAD IsReadyStatusbyAuto : False", log.ToString());
        }

        [Fact]
        public void Simulation_OpensNothingAndAnswersSuccess()
        {
            // IsSimul is read from the static Simulation when a device is built. The flag is
            // therefore set only around construction and reset in finally, so later devices are
            // real.
            Aurora.Api.Device.Simulation = true;
            LBAD simul;
            try { simul = new LBAD("SIM"); }
            finally { Aurora.Api.Device.Simulation = false; }

            Assert.Equal(0, simul.Activate(ConfigFor(_inspector.Port)));
            Assert.Equal(0, simul.SendCellData("LOT_A", "CELL_A", 1, 1));
            Assert.True(simul.GetConnected());
            // The inspector is listening, yet no frame may reach it. The simulated device still
            // reports success and a connection.
            Thread.Sleep(100);
            Assert.Empty(_inspector.Frames);
        }

        [Fact]
        public void NotActivated_CallsAnswerAsWritten()
        {
            // Before Activate, each call returns -17000, the out values are -1 or null, and both
            // queries give false.
            Assert.Equal(-17000, _lbad.SendCellData());
            Assert.Equal(-17000, _lbad.SendCellData("L", "C", 1, 1));
            Assert.Equal(-17000, _lbad.SendInfoData("L", "C", 1, 1));
            Assert.Equal(-17000, _lbad.GetResult(out short result));
            Assert.Equal(-1, result);
            Assert.Equal(-17000, _lbad.GetResultDataList(out var list));
            Assert.Null(list);
            Assert.False(_lbad.GetConnected());
            Assert.False(_lbad.GetReadybyAuto());
        }
    }
}
