// The host's part: starts the inspector stand-in on a loopback port (first argument, default 9100),
// then drives an LBAD device, StreamLightLBAD and StreamLBADClient as the equipment framework would.
using System;
using System.Net;
using System.Text;
using System.Threading;
using Aurora.Api.Devices;
using Aurora.Util;
using AuroraLBAD;
using AuroraLBAD.Service;
using AuroraLBAD.Services;
using Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
using var inspector = new LBADInspector(port);

var lbad = new LBAD("LBAD1");
var config = new LBADConfig { ConnConfig = new SocketConnConfig { Address = IPAddress.Loopback.ToString(), Port = port } };
Console.WriteLine($"Activate: {lbad.Activate(config)}, connected: {lbad.GetConnected()}");

// The list is fetched once. The loop below polls its Count, which grows in place as result frames
// arrive.
lbad.GetResultDataList(out var results);
string[] cells = { "CELL_0001", "CELL_0002" };
for (int i = 0; i < cells.Length; i++)
{
    // The inspector reads this flag when it builds its reply, so CELL_0001 gets flag 1 and
    // CELL_0002 gets flag 2.
    inspector.ResultFlag = (short)(i + 1);
    Console.WriteLine($"SendCellData {cells[i]}: {lbad.SendCellData("LOT_0001", cells[i], 1, 4680)}");
    // Waits up to 100 × 20 ms = 2 s for record i + 1 before reading the newest result.
    for (int wait = 0; wait < 100 && results.Count <= i; wait++) Thread.Sleep(20);
    lbad.GetResult(out short result);
    Console.WriteLine($"GetResult: {result}");
}

// The ID fields are 40-byte buffers read through pointers, which needs an unsafe context. Trailing
// NULs are trimmed.
unsafe
{
    foreach (var record in results)
        Console.WriteLine($"Record: nCmd {record.nCmd}, LotID {Encoding.ASCII.GetString(record.chLotID, 40).TrimEnd('\0')}, "
            + $"CellID {Encoding.ASCII.GetString(record.chCellID, 40).TrimEnd('\0')}, RecipeID {record.nRecipeID}, ResultFlag {record.nResultFlag}");
}
lbad.ClearResultDataList();
// Prints 0, because the clear empties the very list held in results.
Console.WriteLine($"Records after clear: {results.Count}");

lbad.SetReadybyAuto(true);
Console.WriteLine($"GetReadybyAuto: {lbad.GetReadybyAuto()}");
lbad.Deactivate();
Console.WriteLine($"Deactivated, connected: {lbad.GetConnected()}");

// The stream service: the inspector stand-in serves the topics and publishes feature data.
var light = new StreamLightLBAD { _Client = new StreamLightClient("LBAD"), _Sub = new StreamLightSub("LBAD") };
light.Initialize();
Console.WriteLine($"StreamLightLBAD SendReadyStatus(Ready_On): {light.SendReadyStatus(StreamLightLBAD.eRequestData.Ready_On)}");
Console.WriteLine($"StreamLightLBAD SendCellInfo: {light.SendCellInfo("LOT_0001", "CELL_0003", 1, 4680)}");
Console.WriteLine($"StreamLightLBAD SetWeldTriggerOn: {light.SetWeldTriggerOn()}");
Console.WriteLine($"StreamLightLBAD SendWeldingStop: {light.SendWeldingStop()}");
// The inspector answers PcLBADJudgementComplete with this value. The light and StreamLBADClient
// map values differently, so each check sets its own value.
inspector.Judgement = 6000;
Console.WriteLine($"StreamLightLBAD CheckJudgeComplete: {light.CheckJudgeComplete()}");
// Built from the last cell info the inspector got, CELL_0003, and from ResultFlag, which is still
// 2 from the loop.
inspector.PublishFeatureData();

var client = new StreamLBADClient("LBAD");
Console.WriteLine($"StreamLBADClient CheckReadyStatus: {client.CheckReadyStatus()}");
Console.WriteLine($"StreamLBADClient SendCellID(42): {client.SendCellID(42)}, inspector got {inspector.CellID}");
Console.WriteLine($"StreamLBADClient SendLotID(7): {client.SendLotID(7)}, inspector got {inspector.LotID}");
Console.WriteLine($"StreamLBADClient SetWeldTriggerOn: {client.SetWeldTriggerOn()}");
Console.WriteLine($"StreamLBADClient SendWeldingStop: {client.SendWeldingStop()}");
inspector.Judgement = 1;
Console.WriteLine($"StreamLBADClient CheckJudgeComplete: {client.CheckJudgeComplete()}");
