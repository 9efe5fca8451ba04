// STAND-IN. Entry point of the stand-in Hollow Crown server (stubs/hollowcrown-server/, see README "Stand-ins"):
// listens for the online client's WebSocket on this machine and pumps the network at the simulation's tick rate.
//   dotnet run --project stubs/hollowcrown-server -- [ws://127.0.0.1:7777/ws]
using System.Diagnostics;
using HollowCrown.Core;
using HollowCrown.Net;
using HollowCrown.Server;
using Lornera.Engine.Net.Runtime;

var url = args.Length > 0 ? args[0] : "ws://127.0.0.1:7777/ws";
using var transport = new WebSocketServerTransport(url);
// The same contract roots as HollowCrownOnlineClient, so the engine handshake's contract hashes agree.
var network = new NetworkManager(transport, typeof(HelloRequest).Assembly);
var server = new HollowCrownServer(network) { Log = line => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}") };
network.StartServer();
if (!network.IsServerStarted)
{
    Console.Error.WriteLine($"The Hollow Crown stand-in server could not listen on {url}.");
    return 1;
}

var stop = false;
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop = true; };
Console.WriteLine($"Hollow Crown stand-in server listening on {url} (Ctrl+C stops it)");

var period = TimeSpan.FromSeconds(1.0 / HollowCrownBalance.TickRate);
var clock = Stopwatch.StartNew();
var next = TimeSpan.Zero;
while (!Volatile.Read(ref stop))
{
    network.Pump();
    next += period;
    var wait = next - clock.Elapsed;
    if (wait > TimeSpan.Zero)
        Thread.Sleep(wait);
    else if (wait < -TimeSpan.FromSeconds(1))
        next = clock.Elapsed; // after a stall, resume the cadence rather than racing to catch up
}

network.Server.StopConnection();
return 0;
