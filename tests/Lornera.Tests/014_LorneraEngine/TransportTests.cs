/*
 * Exercises the transports through the calls a game loop makes: start a connection, send on a
 * channel, then pump IterateOutgoing and IterateIncoming, after which the tests read the receive
 * and connection-state events. The loopback tests check event order and which messages are
 * dropped. The UDP tests run a real server and clients on the loopback address, and one of them
 * builds the cookie handshake by hand on a raw socket. The composite test checks that child
 * transports are served under the composite's own connection ids.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Lornera.Engine.Net.Transport;

namespace Lornera.Tests.NetTransport;

public class TransportTests
{
    // Pumps both roles of every (transport, role) pair until done() or a 10 s deadline.
    static void PumpUntil(Func<bool> done, params (ITransport Transport, bool Server)[] roles)
    {
        // A condition that is never met fails the test instead of hanging it. Each pass runs every
        // role's outgoing step and then its incoming step, and the 1 ms sleep gives datagrams time
        // to cross the socket.
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out pumping the transports");
            foreach (var (transport, server) in roles)
            {
                transport.IterateOutgoing(server);
                transport.IterateIncoming(server);
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// Deterministic payload whose seed keeps messages apart; the byte cast wraps, so index 9 with
    /// seed 1 gives 280, which is stored as 24.
    /// </summary>
    static byte[] Bytes(int count, int seed) => Enumerable.Range(0, count).Select(i => (byte)(i * 31 + seed)).ToArray();

    [Fact]
    public void LoopbackDeliversBothWaysBetweenPairedConnectionEvents()
    {
        var loop = new LoopbackTransport();
        var log = new List<string>();
        loop.OnRemoteConnectionState += a => log.Add($"remote {a.State} {a.ConnectionId}");
        loop.OnServerReceivedData += d => log.Add($"server {d.Channel} {d.ConnectionId} {d.Data.Count}");
        loop.OnClientReceivedData += d => log.Add($"client {d.Channel} {d.Data.Count}");

        Assert.False(loop.StartConnection(false)); // no server yet
        Assert.True(loop.StartConnection(true));
        Assert.True(loop.StartConnection(false));
        loop.SendToServer(Channel.Reliable, new ArraySegment<byte>(new byte[3]));
        // LocalClientId addresses the single loopback client; the log shows it as connection 1.
        loop.SendToClient(Channel.Unreliable, new ArraySegment<byte>(new byte[2]), LoopbackTransport.LocalClientId);
        loop.SendToClient(Channel.Reliable, new ArraySegment<byte>(new byte[9]), 7); // unknown id: dropped
        // Handlers run only when IterateIncoming runs for their side: the server pass logs the
        // start and the 3-byte message, the client pass logs the 2-byte one, and the message sent
        // to id 7 never appears.
        loop.IterateIncoming(true);
        loop.IterateIncoming(false);
        // Stopping the client from the server side ends it: the next server pass logs Stopped, and
        // the client's local state then reads Stopped.
        Assert.True(loop.StopConnection(LoopbackTransport.LocalClientId));
        loop.IterateIncoming(true);

        Assert.Equal(new[] { "remote Started 1", "server Reliable 1 3", "client Unreliable 2", "remote Stopped 1" }, log);
        Assert.Equal(LocalConnectionState.Stopped, loop.GetConnectionState(false));
    }

    [Fact]
    public void LoopbackEndsEachAnnouncedClientOnceAndDeliversNothingAfterItsEnd()
    {
        var loop = new LoopbackTransport();
        var log = new List<string>();
        loop.OnRemoteConnectionState += a => log.Add($"remote {a.State} {a.ConnectionId}");
        loop.OnServerReceivedData += d => log.Add($"server {d.ConnectionId} {d.Data.Count}");

        Assert.True(loop.StartConnection(true));
        Assert.True(loop.StartConnection(false));
        loop.IterateIncoming(true);
        Assert.True(loop.StopConnection(false));
        loop.SendToServer(Channel.Reliable, new ArraySegment<byte>(new byte[3])); // the client has left: dropped
        loop.IterateIncoming(true);
        // The restarted client gets id 1 again, and stopping the server ends it, so each Started
        // is paired with exactly one Stopped.
        Assert.True(loop.StartConnection(false));
        loop.IterateIncoming(true);
        Assert.True(loop.StopConnection(true)); // the server going down ends the client it announced

        Assert.Equal(new[] { "remote Started 1", "remote Stopped 1", "remote Started 1", "remote Stopped 1" }, log);
    }

    [Fact]
    public void UdpCarriesReliableFragmentedAndUnreliableDataOverLoopbackAddress()
    {
        // Port 0 lets the OS choose a free port; BoundPort then gives the client the actual port.
        var server = new UdpTransport(0);
        Assert.True(server.StartConnection(true));
        var client = new UdpTransport(server.BoundPort, "127.0.0.1");
        var atServer = new List<(Channel Channel, byte[] Data)>();
        var atClient = new List<byte[]>();
        int connectionId = 0;
        server.OnRemoteConnectionState += a => { if (a.State == RemoteConnectionState.Started) connectionId = a.ConnectionId; };
        server.OnServerReceivedData += d => atServer.Add((d.Channel, d.Data.ToArray()));
        client.OnClientReceivedData += d => atClient.Add(d.Data.ToArray());
        try
        {
            Assert.True(client.StartConnection(false));
            // connectionId stays 0 until the server's Started event fires, so this wait covers
            // both ends of the handshake.
            PumpUntil(() => client.GetConnectionState(false) == LocalConnectionState.Started && connectionId != 0,
                (server, true), (client, false));

            // 100 000 bytes is well over the 65 507-byte maximum UDP payload on IPv4, so the large
            // message has to be split into fragments and reassembled.
            byte[] large = Bytes(100_000, 1), small = Bytes(40, 2), datagram = Bytes(500, 3);
            client.SendToServer(Channel.ReliableOrdered, new ArraySegment<byte>(large));
            client.SendToServer(Channel.Reliable, new ArraySegment<byte>(small));
            client.SendToServer(Channel.Unreliable, new ArraySegment<byte>(datagram));
            server.SendToClient(Channel.Reliable, new ArraySegment<byte>(large), connectionId);
            // The ReliableOrdered message is reported as Channel.Reliable, which is why two
            // Reliable entries are awaited; the unreliable datagram is not awaited at all.
            PumpUntil(() => atServer.Count(m => m.Channel == Channel.Reliable) == 2 && atClient.Count == 1,
                (server, true), (client, false));

            var reliable = atServer.Where(m => m.Channel == Channel.Reliable).ToList();
            Assert.Equal(large, reliable[0].Data);
            Assert.Equal(small, reliable[1].Data);
            Assert.Equal(large, atClient[0]);
            Assert.Equal(0, server.ReliableQueueOverflows);
        }
        finally
        {
            client.Shutdown();
            server.Shutdown();
        }
    }

    [Fact]
    public void UdpServerAdmitsOnlyAnAddressReturningItsCookie()
    {
        var server = new UdpTransport(0);
        Assert.True(server.StartConnection(true));
        int started = 0;
        server.OnRemoteConnectionState += a => started += a.State == RemoteConnectionState.Started ? 1 : 0;
        using var raw = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        raw.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        raw.ReceiveTimeout = 2000;
        var serverEndpoint = new IPEndPoint(IPAddress.Loopback, server.BoundPort);

        byte[] Connect(ulong nonce, byte[] cookie)
        {
            // 29 bytes: a kind byte, a uint32 version at offset 1, a ulong nonce at offset 5 and
            // the 16-byte cookie at offset 13, written by BitConverter in the host's byte order.
            var frame = new byte[29];
            frame[0] = 3;                                   // connect
            BitConverter.TryWriteBytes(frame.AsSpan(1), 4u); // protocol version
            BitConverter.TryWriteBytes(frame.AsSpan(5), nonce);
            cookie.CopyTo(frame, 13);
            return frame;
        }
        byte[] Exchange(byte[] frame)
        {
            raw.SendTo(frame, serverEndpoint);
            // Only the server is pumped here; the raw socket's 2000 ms receive timeout bounds
            // Receive.
            PumpUntil(() => raw.Available > 0, (server, true));
            var reply = new byte[2048];
            return reply.AsSpan(0, raw.Receive(reply)).ToArray();
        }

        try
        {
            // A wrong cookie gets a reply starting with 8 that carries the server's cookie at
            // offset 13, and no connection is started.
            byte[] challenge = Exchange(Connect(77, Bytes(16, 9)));   // forged cookie
            Assert.Equal(8, challenge[0]);
            Assert.Equal(0, started);
            byte[] cookie = challenge.AsSpan(13, 16).ToArray();

            Assert.Equal(8, Exchange(Connect(78, cookie))[0]);        // cookie bound to another nonce
            Assert.Equal(0, started);

            // The cookie echoed with the nonce it was issued for is accepted, and ChallengesSent
            // counts the two refused attempts.
            byte[] accepted = Exchange(Connect(77, cookie));
            Assert.Equal(4, accepted[0]);                              // connect ack
            Assert.Equal(1, started);
            Assert.Equal(2, server.ChallengesSent);
        }
        finally
        {
            server.Shutdown();
        }
    }

    [Fact]
    public void UdpServerRejectsConnectionsPastItsPerAddressLimit()
    {
        var server = new UdpTransport(0) { MaxConnectionsPerAddress = 1 };
        Assert.True(server.StartConnection(true));
        var first = new UdpTransport(server.BoundPort, "127.0.0.1");
        var second = new UdpTransport(server.BoundPort, "127.0.0.1");
        var secondStates = new List<LocalConnectionState>();
        second.OnLocalConnectionState += a => secondStates.Add(a.State);
        try
        {
            first.StartConnection(false);
            PumpUntil(() => first.GetConnectionState(false) == LocalConnectionState.Started, (server, true), (first, false));
            second.StartConnection(false);
            // first stays in the pump so its connection is kept serviced; the refused second
            // client reports Starting and then Stopped, and never Started.
            PumpUntil(() => second.GetConnectionState(false) == LocalConnectionState.Stopped,
                (server, true), (first, false), (second, false));

            Assert.Equal(new[] { LocalConnectionState.Starting, LocalConnectionState.Stopped }, secondStates);
            Assert.Equal(1, server.RejectedConnections);
            Assert.Equal(LocalConnectionState.Started, first.GetConnectionState(false));
        }
        finally
        {
            first.Shutdown();
            second.Shutdown();
            server.Shutdown();
        }
    }

    [Fact]
    public void CompositeServesChildTransportsUnderItsOwnConnectionIds()
    {
        var a = new LoopbackTransport();
        var b = new LoopbackTransport();
        // Index 0 gives the composite's client role to child a, so the composite's own client and
        // b's client reach the server through different children.
        using var composite = new CompositeTransport(new ITransport[] { a, b }, clientTransportIndex: 0);
        var connections = new List<int>();
        var received = new List<(int Connection, byte Tag)>();
        byte? atA = null, atB = null;
        composite.OnRemoteConnectionState += s => { if (s.State == RemoteConnectionState.Started) connections.Add(s.ConnectionId); else connections.Remove(s.ConnectionId); };
        composite.OnServerReceivedData += d => received.Add((d.ConnectionId, d.Data[0]));
        composite.OnClientReceivedData += d => atA = d.Data[0];
        b.OnClientReceivedData += d => atB = d.Data[0];

        Assert.True(composite.StartConnection(true));
        Assert.True(composite.StartConnection(false)); // the client role is child 0's
        Assert.True(b.StartConnection(false));
        composite.SendToServer(Channel.Reliable, new ArraySegment<byte>(new byte[] { 10 }));
        b.SendToServer(Channel.Reliable, new ArraySegment<byte>(new byte[] { 20 }));
        // One server pass over the composite delivers from both children; each connection gets a
        // composite id, and TryGetRoute maps the second one back to child index 1.
        composite.IterateIncoming(true);

        Assert.Equal(2, connections.Count);
        Assert.True(composite.TryGetRoute(connections[1], out var route));
        Assert.Equal(1, route.TransportIndex);
        Assert.Equal(new[] { (connections[0], (byte)10), (connections[1], (byte)20) }, received);

        composite.SendToClient(Channel.Reliable, new ArraySegment<byte>(new byte[] { 21 }), connections[1]);
        // Routed by connection id, the reply reaches only b's client; a's client, which is the
        // composite's own client, gets nothing.
        composite.IterateIncoming(false);
        b.IterateIncoming(false);
        Assert.Null(atA);
        Assert.Equal((byte)21, atB);

        int stopped = connections[1];
        Assert.True(composite.StopConnection(stopped));
        Assert.DoesNotContain(stopped, connections);
        Assert.Throws<ArgumentOutOfRangeException>(() => composite.SendToClient((Channel)7, new ArraySegment<byte>(new byte[1]), connections[0]));
    }
}
