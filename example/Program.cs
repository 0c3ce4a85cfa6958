// The host's part: starts the inspector stand-in on a loopback port (first argument, default 9100),
// then drives an LBAD device as the equipment framework would.
using System;
using System.Net;
using System.Text;
using System.Threading;
using Aurora.Api.Devices;
using AuroraLBAD;
using Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
using var inspector = new LBADInspector(port);

var lbad = new LBAD("LBAD1");
var config = new LBADConfig { ConnConfig = new SocketConnConfig { Address = IPAddress.Loopback.ToString(), Port = port } };
Console.WriteLine($"Activate: {lbad.Activate(config)}, connected: {lbad.GetConnected()}");

lbad.GetResultDataList(out var results);
string[] cells = { "CELL_0001", "CELL_0002" };
for (int i = 0; i < cells.Length; i++)
{
    inspector.ResultFlag = (short)(i + 1);
    Console.WriteLine($"SendCellData {cells[i]}: {lbad.SendCellData("LOT_0001", cells[i], 1, 4680)}");
    for (int wait = 0; wait < 100 && results.Count <= i; wait++) Thread.Sleep(20);
    lbad.GetResult(out short result);
    Console.WriteLine($"GetResult: {result}");
}

unsafe
{
    foreach (var record in results)
        Console.WriteLine($"Record: nCmd {record.nCmd}, LotID {Encoding.ASCII.GetString(record.chLotID, 40).TrimEnd('\0')}, "
            + $"CellID {Encoding.ASCII.GetString(record.chCellID, 40).TrimEnd('\0')}, RecipeID {record.nRecipeID}, ResultFlag {record.nResultFlag}");
}
lbad.ClearResultDataList();
Console.WriteLine($"Records after clear: {results.Count}");

lbad.SetReadybyAuto(true);
Console.WriteLine($"GetReadybyAuto: {lbad.GetReadybyAuto()}");
lbad.Deactivate();
Console.WriteLine($"Deactivated, connected: {lbad.GetConnected()}");
