using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using HollowCrown.Core;
using HollowCrown.Net;
using HollowCrown.Server;
using Lornera.Engine.Core;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;
using Lornera.Engine.Net.Transport.WebSocket.Client;

namespace Lornera.Tests.StandInServer;

// The stand-in server is driven here by the engine's client NetworkManager and the HollowCrown.Net messages,
// the way HollowCrownOnlineClient (012) drives it; that client is not in the build yet.
public class HollowCrownServerTests
{
    /// <summary>A client endpoint that keeps every server message it receives.</summary>
    private sealed class ProtocolClient
    {
        public readonly NetworkManager Network;
        public readonly List<object> Received = new();

        public ProtocolClient(ITransport transport)
        {
            Network = new NetworkManager(transport, typeof(HelloRequest).Assembly);
            Network.Client.RegisterBroadcast<HelloAccepted>(HelloAccepted.Deserialize, Received.Add);
            Network.Client.RegisterBroadcast<LobbyState>(LobbyState.Deserialize, Received.Add);
            Network.Client.RegisterBroadcast<MatchStart>(MatchStart.Deserialize, Received.Add);
            Network.Client.RegisterBroadcast<AuthoritativeTick>(AuthoritativeTick.Deserialize, Received.Add);
            Network.Client.RegisterBroadcast<ErrorMessage>(ErrorMessage.Deserialize, Received.Add);
        }

        public void Send<T>(T message) where T : INetworkMessage<T> => Network.Client.Broadcast(message);
        public bool Has<T>() => Received.OfType<T>().Any();
        public T Last<T>() => Received.OfType<T>().Last();
    }

    private static void PumpUntil(Func<bool> done, params NetworkManager[] managers)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "timed out pumping the stand-in server");
            foreach (var manager in managers)
                manager.Pump();
            Thread.Sleep(1);
        }
    }

    [Fact]
    public async Task TwoClientsMeetInARoomOverWebSocketAndReplayTheServersMatchTickForTick()
    {
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        var url = $"ws://127.0.0.1:{port}/ws";
        using var serverTransport = new WebSocketServerTransport(url);
        var serverNetwork = new NetworkManager(serverTransport, typeof(HelloRequest).Assembly);
        var ticksSent = -1; // match ticks the server has sent; -1 until the match begins
        _ = new HollowCrownServer(serverNetwork) { Log = line => { if (line.Contains(" starts with ")) ticksSent = 0; } };
        serverNetwork.StartServer();
        Assert.True(serverNetwork.IsServerStarted);

        await using var hostTransport = new WebSocketClientTransport(url);
        await using var guestTransport = new WebSocketClientTransport(url);
        var host = new ProtocolClient(hostTransport);
        var guest = new ProtocolClient(guestTransport);
        void Pump(Func<bool> done) => PumpUntil(done, serverNetwork, host.Network, guest.Network);

        host.Network.StartClient();
        Pump(() => host.Network.Client.IsAuthenticated);
        host.Send(new HelloRequest(HollowCrownProtocol.Version, "HOST"));
        Pump(() => host.Has<HelloAccepted>());
        Assert.Equal(host.Network.Client.LocalConnection!.ClientId, host.Last<HelloAccepted>().ClientId);
        host.Send(new CreateLobbyRequest(8, 1, HollowCrownMatchMode.Eight));
        Pump(() => host.Has<LobbyState>());
        var code = host.Last<LobbyState>().LobbyCode;
        Assert.True(HollowCrownProtocol.IsValidLobbyCode(code));

        guest.Network.StartClient();
        Pump(() => guest.Network.Client.IsAuthenticated);
        guest.Send(new HelloRequest(HollowCrownProtocol.Version, "GUEST"));
        guest.Send(new JoinLobbyRequest(code));
        Pump(() => guest.Has<LobbyState>() && host.Last<LobbyState>().Members.Count == 3);
        var room = guest.Last<LobbyState>();
        Assert.Equal((LobbyPhase.Lobby, (byte)2), (room.Phase, room.LocalMawId));
        Assert.Equal(new[] { new LobbyMember(1, "HOST", false, true, false), new LobbyMember(2, "GUEST", false, false, false),
            new LobbyMember(3, "BOT 01", true, false, true) }, room.Members);

        guest.Send(new StartMatchRequest(0));
        Pump(() => guest.Has<ErrorMessage>());
        Assert.Equal(HollowCrownErrorCode.NotHost, guest.Last<ErrorMessage>().Code);

        host.Send(new ReadyRequest(true));
        guest.Send(new ReadyRequest(true));
        Pump(() => host.Last<LobbyState>().Members.All(member => member.IsReady));
        host.Send(new StartMatchRequest(0));
        Pump(() => ticksSent == 0);
        Assert.Equal(LobbyPhase.Countdown, host.Last<LobbyState>().Phase);

        // From here the server runs one tick at a time, each once both clients hold every tick it sent,
        // so the test never outruns the sockets.
        int Ticks(ProtocolClient client) => client.Received.OfType<AuthoritativeTick>().Count();
        void StepUntil(Func<bool> done) => PumpUntil(() =>
        {
            if (Ticks(host) < ticksSent || Ticks(guest) < ticksSent)
                return false;
            if (done())
                return true;
            serverNetwork.Pump();
            ticksSent++;
            return false;
        }, host.Network, guest.Network);

        StepUntil(() => host.Has<MatchStart>() && guest.Has<MatchStart>());
        var start = guest.Last<MatchStart>();
        Assert.Equal((byte)1, host.Last<MatchStart>().LocalMawId);
        Assert.Equal((byte)2, start.LocalMawId);
        Assert.Equal(host.Last<MatchStart>().Seed, start.Seed);

        // The guest steers east; the server must apply that input and hash the state its replay reaches.
        var steer = QuantizedMawInput.FromDirection(new FixVec2(Fixed32.One, Fixed32.Zero));
        guest.Network.Client.Broadcast(new InputRequest(1, 1, steer), Channel.UnreliableSequenced);
        StepUntil(() => guest.Received.OfType<AuthoritativeTick>().Any(tick => tick.HumanInputs[1] == new AuthoritativeMawInput(2, 1, steer)));
        int steered = Ticks(guest);
        StepUntil(() => Ticks(guest) >= steered + 30);

        var replay = new HollowCrownSimulation(start.Seed,
            start.Participants.Select(participant => new MawParticipant(participant.Label, participant.IsBot)).ToArray(),
            start.MatchMode);
        replay.TryGetMaw(2, out var guestMaw);
        var origin = guestMaw.Position;
        foreach (var tick in guest.Received.OfType<AuthoritativeTick>())
        {
            Assert.Equal(replay.TickIndex + 1, tick.Tick);
            Assert.Equal(new byte[] { 1, 2 }, tick.HumanInputs.Select(input => input.MawId));
            replay.Tick(tick.HumanInputs.Select(input => new MawInput(input.MawId, input.Input.ToDirection())).ToArray());
            Assert.Equal(replay.StateHash(), tick.StateHash);
        }
        replay.TryGetMaw(2, out guestMaw);
        Assert.True(guestMaw.Position.X > origin.X);
        Assert.Equal(guest.Received.OfType<AuthoritativeTick>().Select(tick => tick.StateHash),
            host.Received.OfType<AuthoritativeTick>().Select(tick => tick.StateHash));
    }

    [Fact]
    public void BadRequestsAreAnsweredWithTheProtocolsErrors()
    {
        var transport = new LoopbackTransport();
        var serverNetwork = new NetworkManager(transport, typeof(HelloRequest).Assembly);
        _ = new HollowCrownServer(serverNetwork);
        var client = new ProtocolClient(transport);
        serverNetwork.StartServer();
        client.Network.StartClient();
        PumpUntil(() => client.Network.Client.IsAuthenticated, serverNetwork, client.Network);

        (HollowCrownErrorCode Code, bool Fatal) Answer<T>(T request) where T : INetworkMessage<T>
        {
            int before = client.Received.Count;
            client.Send(request);
            PumpUntil(() => client.Received.Count > before, serverNetwork, client.Network);
            var error = Assert.IsType<ErrorMessage>(client.Received[^1]);
            Assert.True(HollowCrownProtocol.IsValidErrorDetail(error.Detail));
            return (error.Code, error.Fatal);
        }

        Assert.Equal((HollowCrownErrorCode.InvalidHello, true), Answer(new JoinLobbyRequest("ABCD")));
        Assert.Equal((HollowCrownErrorCode.ProtocolMismatch, true), Answer(new HelloRequest(2, "ADA")));
        Assert.Equal((HollowCrownErrorCode.InvalidHello, true), Answer(new HelloRequest(HollowCrownProtocol.Version, " ")));

        client.Send(new HelloRequest(HollowCrownProtocol.Version, "ADA"));
        PumpUntil(() => client.Has<HelloAccepted>(), serverNetwork, client.Network);
        Assert.Equal(HollowCrownErrorCode.InvalidHello, Answer(new HelloRequest(HollowCrownProtocol.Version, "ADA")).Code);
        Assert.Equal(HollowCrownErrorCode.InvalidLobbyCode, Answer(new JoinLobbyRequest("no room")).Code);
        Assert.Equal(HollowCrownErrorCode.LobbyNotFound, Answer(new JoinLobbyRequest("ZZZZ")).Code);
        Assert.Equal(HollowCrownErrorCode.InvalidLobbyState, Answer(new CreateLobbyRequest(2, 2, HollowCrownMatchMode.Eight)).Code);
        Assert.Equal(HollowCrownErrorCode.NotInLobby, Answer(new ReadyRequest(true)).Code);

        client.Send(new CreateLobbyRequest(1, 0, HollowCrownMatchMode.Eight));
        PumpUntil(() => client.Has<LobbyState>(), serverNetwork, client.Network);
        Assert.Equal(HollowCrownErrorCode.AlreadyInLobby, Answer(new CreateLobbyRequest(8, 0, HollowCrownMatchMode.Eight)).Code);
        Assert.Equal(HollowCrownErrorCode.InvalidLobbyState, Answer(new StartMatchRequest(0)).Code);
        Assert.Equal(HollowCrownErrorCode.InvalidLobbyState, Answer(new ReturnToLobbyRequest(0)).Code);
    }
}
