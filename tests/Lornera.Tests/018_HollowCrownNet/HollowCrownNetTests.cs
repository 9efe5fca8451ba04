/*
 * Tests the HollowCrown network protocol. Every message type is sent through a server and a client
 * NetworkManager that share one LoopbackTransport, and is compared on arrival. LobbyState is read
 * from hand-built bytes to check null and oversized lists, the protocol validators are probed at
 * their limits, and steering directions are quantised to an angle byte and a magnitude up to 15.
 * Handlers are registered on both managers before either starts, and each half of the round trip
 * is followed by three rounds of Pump on both sides.
 */
using HollowCrown.Core;
using HollowCrown.Net;
using Lornera.Engine.Core;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Tests.HollowCrownNetwork;

public class HollowCrownNetTests
{
    [Fact]
    public void EveryMessageCrossesAServerAndClientManagerIntact()
    {
        var transport = new LoopbackTransport();
        var server = new NetworkManager(transport, typeof(HelloRequest).Assembly);
        var client = new NetworkManager(transport, typeof(HelloRequest).Assembly);
        var atServer = new List<object>();
        var atClient = new List<object>();
        // Each handler only appends the decoded message, so arrival order and content can be
        // compared afterwards.
        void ToServer<T>(NetworkMessageDeserializer<T> read) where T : INetworkMessage<T> =>
            server.Server.RegisterBroadcast<T>(read, (_, m) => atServer.Add(m!));
        void ToClient<T>(NetworkMessageDeserializer<T> read) where T : INetworkMessage<T> =>
            client.Client.RegisterBroadcast<T>(read, m => atClient.Add(m!));
        ToServer<HelloRequest>(HelloRequest.Deserialize);
        ToServer<CreateLobbyRequest>(CreateLobbyRequest.Deserialize);
        ToServer<JoinLobbyRequest>(JoinLobbyRequest.Deserialize);
        ToServer<ReadyRequest>(ReadyRequest.Deserialize);
        ToServer<StartMatchRequest>(StartMatchRequest.Deserialize);
        ToServer<ReturnToLobbyRequest>(ReturnToLobbyRequest.Deserialize);
        ToServer<InputRequest>(InputRequest.Deserialize);
        ToClient<HelloAccepted>(HelloAccepted.Deserialize);
        ToClient<LobbyState>(LobbyState.Deserialize);
        ToClient<MatchStart>(MatchStart.Deserialize);
        ToClient<AuthoritativeTick>(AuthoritativeTick.Deserialize);
        ToClient<ErrorMessage>(ErrorMessage.Deserialize);
        server.StartServer();
        client.StartClient();
        // These pumps let the client's connection reach the server before anything is sent, since
        // the server's reply below looks that connection up.
        for (int i = 0; i < 3; i++) { server.Pump(); client.Pump(); }

        var input = new QuantizedMawInput(200, 15);
        var requests = new object[]
        {
            new HelloRequest(HollowCrownProtocol.Version, "Ada"),
            new CreateLobbyRequest(8, 2, HollowCrownMatchMode.Eight),
            new JoinLobbyRequest("AB-12"),
            new ReadyRequest(true),
            new StartMatchRequest(0),
            new ReturnToLobbyRequest(0),
            new InputRequest(41, 7, input),
        };
        // The hello goes on ReliableOrdered and the input on UnreliableSequenced; the other
        // requests use the default channel.
        client.Client.Broadcast((HelloRequest)requests[0], Channel.ReliableOrdered);
        client.Client.Broadcast((CreateLobbyRequest)requests[1]);
        client.Client.Broadcast((JoinLobbyRequest)requests[2]);
        client.Client.Broadcast((ReadyRequest)requests[3]);
        client.Client.Broadcast((StartMatchRequest)requests[4]);
        client.Client.Broadcast((ReturnToLobbyRequest)requests[5]);
        client.Client.Broadcast((InputRequest)requests[6], Channel.UnreliableSequenced);

        var members = new[] { new LobbyMember(1, "Ada", false, true, true), new LobbyMember(2, "Bot 1", true, false, true) };
        var roster = new[] { new MatchParticipant(1, "Ada", false), new MatchParticipant(2, "Bot 1", true) };
        var inputs = new[] { new AuthoritativeMawInput(1, 7, input) };
        // The client is looked up by the loopback transport's fixed local id, while the error goes
        // to every client through BroadcastAll.
        var connection = server.Server.Clients[LoopbackTransport.LocalClientId];
        server.Server.Broadcast(connection, new HelloAccepted(connection.ClientId));
        server.Server.Broadcast(connection, new LobbyState("AB-12", LobbyPhase.Lobby, 8, 1, members));
        server.Server.Broadcast(connection, new MatchStart(99, 30, HollowCrownMatchMode.Eight, 1, roster));
        server.Server.Broadcast(connection, new AuthoritativeTick(41, inputs, 0xCAFEu));
        server.Server.BroadcastAll(new ErrorMessage(HollowCrownErrorCode.LobbyFull, "FULL", false));
        for (int i = 0; i < 3; i++) { client.Pump(); server.Pump(); }

        // Assert.Equal on the lists checks order as well as value, so the server must see the
        // seven requests in the order they were sent.
        Assert.Equal(requests, atServer);
        Assert.Equal(0, server.Server.MalformedPackets);
        Assert.Equal(5, atClient.Count);
        Assert.Equal(new HelloAccepted(connection.ClientId), atClient[0]);
        var lobby = Assert.IsType<LobbyState>(atClient[1]);
        Assert.Equal(("AB-12", LobbyPhase.Waiting, (byte)8, (byte)1), (lobby.LobbyCode, lobby.Phase, lobby.MaxPlayers, lobby.LocalMawId));
        Assert.Equal(members, lobby.Members);
        var start = Assert.IsType<MatchStart>(atClient[2]);
        Assert.Equal((99u, 30L, HollowCrownMatchMode.MawRoyale, (byte)1), (start.Seed, start.StartTick, start.MatchMode, start.LocalMawId));
        Assert.Equal(roster, start.Participants);
        var tick = Assert.IsType<AuthoritativeTick>(atClient[3]);
        Assert.Equal((41L, 0xCAFEu), (tick.Tick, tick.StateHash));
        Assert.Equal(inputs, tick.HumanInputs);
        Assert.Equal(new ErrorMessage(HollowCrownErrorCode.LobbyFull, "FULL", false), atClient[4]);
    }

    [Fact]
    public void NullListsSurviveAndHostileListLengthsAreRejected()
    {
        var writer = new Writer();
        // A null members list must read back as null, not as an empty array.
        new LobbyState("ABCD", LobbyPhase.Countdown, 4, 2, null!).Serialize(writer);
        Assert.Null(LobbyState.Deserialize(new Reader(writer.ToArray())).Members);

        writer.Reset();
        // Hand-writes a LobbyState header, the code and three byte fields, then a member count far
        // larger than the bytes that follow.
        writer.WriteString("ABCD"); writer.WriteByte(0); writer.WriteByte(4); writer.WriteByte(1);
        writer.WritePackedUInt32(1_000_000); // claims 999,999 members in a few bytes
        // The reader must throw InvalidDataException instead of trying to build a list of that
        // size.
        Assert.Throws<InvalidDataException>(() => LobbyState.Deserialize(new Reader(writer.ToArray())));
    }

    [Fact]
    public void ProtocolValidatorsAcceptTheClientsRequestsAndRejectBadOnes()
    {
        // The second argument must stay below the first, so (8, 8) fails. A first argument of 0 or
        // 25 is rejected and 24 is accepted, and match mode 0 is rejected.
        Assert.True(HollowCrownProtocol.IsValidCreateLobby(new CreateLobbyRequest(8, 0, HollowCrownMatchMode.Eight)));
        Assert.True(HollowCrownProtocol.IsValidCreateLobby(new CreateLobbyRequest(24, 23, HollowCrownMatchMode.Twenty)));
        Assert.False(HollowCrownProtocol.IsValidCreateLobby(new CreateLobbyRequest(0, 0, HollowCrownMatchMode.Eight)));
        Assert.False(HollowCrownProtocol.IsValidCreateLobby(new CreateLobbyRequest(25, 0, HollowCrownMatchMode.Eight)));
        Assert.False(HollowCrownProtocol.IsValidCreateLobby(new CreateLobbyRequest(8, 8, HollowCrownMatchMode.Eight)));
        Assert.False(HollowCrownProtocol.IsValidCreateLobby(new CreateLobbyRequest(8, 0, (HollowCrownMatchMode)0)));

        Assert.True(HollowCrownProtocol.IsValidLobbyCode("AB-12"));
        // Rejected codes: null, too short, too long, lowercase, and one with a space.
        Assert.All(new[] { null, "AB1", "ABCDEFGHIJKLM", "ab12", "AB 12" }, code => Assert.False(HollowCrownProtocol.IsValidLobbyCode(code)));
        Assert.True(HollowCrownProtocol.IsValidPlayerName("Ada Lovelace"));
        // Names fail when null, blank, holding a tab or 25 characters long; error details may be
        // empty but not 161 characters long.
        Assert.All(new[] { null, "  ", "A\tB", new string('x', 25) }, name => Assert.False(HollowCrownProtocol.IsValidPlayerName(name)));
        Assert.True(HollowCrownProtocol.IsValidErrorDetail(""));
        Assert.False(HollowCrownProtocol.IsValidErrorDetail(new string('x', 161)));

        var ok = new QuantizedMawInput(0, 15);
        // Maw ids 1 and 24 pass; a null list, a repeated id, id 0 and a magnitude of 16 each fail.
        Assert.True(HollowCrownProtocol.IsValidHumanInputs(new[] { new AuthoritativeMawInput(1, 1, ok), new AuthoritativeMawInput(24, 1, ok) }));
        Assert.False(HollowCrownProtocol.IsValidHumanInputs(null));
        Assert.False(HollowCrownProtocol.IsValidHumanInputs(new[] { new AuthoritativeMawInput(2, 1, ok), new AuthoritativeMawInput(2, 2, ok) }));
        Assert.False(HollowCrownProtocol.IsValidHumanInputs(new[] { new AuthoritativeMawInput(0, 1, ok) }));
        Assert.False(HollowCrownProtocol.IsValidHumanInputs(new[] { new AuthoritativeMawInput(1, 1, new QuantizedMawInput(0, 16)) }));
    }

    [Fact]
    public void InputsQuantiseToAngleAndRoundedMagnitude()
    {
        // The angle byte splits a full turn into 256 steps, so +y is 64 (a quarter turn), -x is
        // 128 and -y is 192; full length gives magnitude 15.
        static QuantizedMawInput Q(double x, double y) => QuantizedMawInput.FromDirection(new FixVec2(Fixed32.FromDouble(x), Fixed32.FromDouble(y)));
        Assert.Equal(new QuantizedMawInput(0, 15), Q(1, 0));
        Assert.Equal(new QuantizedMawInput(64, 15), Q(0, 1));
        Assert.Equal(new QuantizedMawInput(128, 15), Q(-1, 0));
        Assert.Equal(new QuantizedMawInput(192, 15), Q(0, -1));
        Assert.Equal(new QuantizedMawInput(0, 15), Q(3, 0));   // clamped to unit length
        Assert.Equal(new QuantizedMawInput(0, 8), Q(0.5, 0));  // 7.5 rounds half up
        Assert.Equal(default, Q(0.01, 0));                       // below half a step: no input

        // Decoding angle 64 at magnitude 15 must point straight up to within 0.01.
        FixVec2 up = new QuantizedMawInput(64, 15).ToDirection();
        Assert.InRange(up.X.ToFloat(), -0.01f, 0.01f);
        Assert.InRange(up.Y.ToFloat(), 0.99f, 1.01f);
        // Magnitude 0 decodes to zero whatever the angle, and a magnitude of 16 throws.
        Assert.Equal(FixVec2.Zero, new QuantizedMawInput(77, 0).ToDirection());
        Assert.Throws<InvalidDataException>(() => new QuantizedMawInput(0, 16).ToDirection());
    }
}
