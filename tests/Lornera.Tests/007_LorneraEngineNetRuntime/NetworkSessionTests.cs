/*
 * Runs the network runtime end to end through NetworkSession. The tests cover handshake and token
 * authentication, malformed packet handling, broadcasts, spawning and ownership, sync variables,
 * RPCs with scopes, prediction, observer conditions, transform and sprite replication, and lag
 * compensation. Most tests change state on the server, pump frames so both managers process the
 * loopback traffic, and then inspect the client's replica. The interest tracker and lag
 * compensation are also exercised directly, without pumping.
 */
using System.Numerics;
using System.Text;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Transport;

namespace Lornera.Tests.NetRuntime;

public class NetworkSessionTests
{
    [Fact]
    public void HandshakeAcceptsAMatchingContractAndRefusesAnother()
    {
        var session = new NetworkSession();
        Assert.True(session.Client.Client.IsAuthenticated);
        Assert.Equal(LoopbackClientId, session.Client.Client.LocalConnection!.ClientId);
        Assert.True(session.Connection.IsAuthenticated);
        // After the handshake, the client's tick matches the server's.
        Assert.Equal(session.Server.Time.Tick, session.Client.Time.Tick);

        // A prefab only the client registered changes its contract hash.
        var mismatched = new NetworkSession(configureClient: m => m.Prefabs.Register(9, () => new NetworkObject()));
        Assert.NotEqual(mismatched.Server.ContractHash, mismatched.Client.ContractHash);
        Assert.False(mismatched.Client.Client.IsAuthenticated);
        Assert.False(mismatched.Client.Client.IsStarted);
        Assert.Empty(mismatched.Server.Server.Clients);
    }

    [Fact]
    public void TokenAuthenticationAdmitsTheSecretRefusesOthersAndKickEndsTheSession()
    {
        var session = new NetworkSession(
            s => s.Server.Authenticator = new TokenAuthenticator("secret"),
            c => c.AuthPayload = Encoding.UTF8.GetBytes("secret"));
        Assert.True(session.Client.Client.IsAuthenticated);

        // The client sees the kick on the next pump, which raises OnDisconnected once.
        int disconnected = 0;
        session.Client.Client.OnDisconnected += () => disconnected++;
        session.Server.Server.Kick(session.Connection);
        session.Pump();
        Assert.Equal(1, disconnected);
        Assert.False(session.Client.Client.IsStarted);
        Assert.Empty(session.Server.Server.Clients);

        // A wrong token leaves the client unauthenticated and the server with no clients.
        var refused = new NetworkSession(
            s => s.Server.Authenticator = new TokenAuthenticator("secret"),
            c => c.AuthPayload = Encoding.UTF8.GetBytes("guess"));
        Assert.False(refused.Client.Client.IsAuthenticated);
        Assert.Empty(refused.Server.Server.Clients);
    }

    [Fact]
    public void MalformedPacketsAreCountedAndCloseOnlyUnauthenticatedPeers()
    {
        var session = new NetworkSession();
        session.Transport.SendToServer(Channel.Reliable, new byte[] { 200 });      // unknown packet id
        session.Transport.SendToServer(Channel.Reliable, new byte[] { 3, 1 });     // truncated broadcast
        session.Pump();
        // Both bad packets are counted, but the client stays connected because it is already
        // authenticated.
        Assert.Equal(2, session.Server.Server.MalformedPackets);
        Assert.True(session.Client.Client.IsAuthenticated);

        // This is a bare transport connection with no handshake: a single bad packet is counted,
        // the peer is left out of the clients and the connection stops.
        var transport = new LoopbackTransport();
        var server = new NetworkManager(transport);
        server.StartServer();
        transport.StartConnection(false);
        transport.SendToServer(Channel.Reliable, new byte[] { 4 });                // a spawn before any handshake
        server.Pump();
        Assert.Equal(1, server.Server.MalformedPackets);
        Assert.Empty(server.Server.Clients);
        Assert.Equal(LocalConnectionState.Stopped, transport.GetConnectionState(false));
    }

    [Fact]
    public void TypedBroadcastsTravelBothWays()
    {
        var session = new NetworkSession();
        var server = session.Server.Server;
        var atClient = new List<string>();
        // The server handler replies only to the sender, and its text carries the loopback
        // client's id, 1.
        server.RegisterBroadcast<Chat>(Chat.Deserialize, (sender, chat) => server.Broadcast(sender, new Chat($"{sender.ClientId} said {chat.Text}")));
        session.Client.Client.RegisterBroadcast<Chat>(Chat.Deserialize, chat => atClient.Add(chat.Text));

        session.Client.Client.Broadcast(new Chat("hi"));
        session.Pump();
        server.BroadcastAll(new Chat("to all"));
        // The empty scope has no members, so this message reaches nobody and atClient gains only
        // the first two strings.
        server.BroadcastScope(server.CreateScope("empty room"), new Chat("to nobody"));
        session.Pump();

        Assert.Equal(["1 said hi", "to all"], atClient);
    }

    [Fact]
    public void SpawnOwnershipAndDespawnReachTheClientReplica()
    {
        var session = new NetworkSession();
        var server = session.Server.Server;
        var obj = new NetworkObject(new Probe());
        server.Spawn(obj, NetworkSession.ProbePrefab, session.Connection);
        // Spawning an object that is already spawned throws.
        Assert.Throws<InvalidOperationException>(() => server.Spawn(obj, NetworkSession.ProbePrefab));
        session.Pump();

        var replica = session.Replica(obj);
        Assert.NotSame(obj, replica);
        Assert.True(obj.IsServer && !obj.IsClient);
        Assert.True(replica.IsClient && !replica.IsServer && replica.IsOwner);

        server.RemoveOwnership(obj);
        session.Pump();
        Assert.False(replica.IsOwner);
        // Only false is recorded, so the ownership held from spawn never called OnOwnershipClient.
        Assert.Equal([false], ((Probe)replica.Behaviours[0]).OwnershipChanges);

        server.Despawn(obj);
        session.Pump();
        Assert.Empty(session.Client.Client.Spawned);
        Assert.False(obj.HasLiveNetworkIdentity);

        // Without an owner argument, the respawned replica is not owned by the client.
        server.Spawn(obj, NetworkSession.ProbePrefab);   // a despawned object can be spawned again
        session.Pump();
        Assert.False(session.Replica(obj).IsOwner);
    }

    [Fact]
    public void SyncVarsReplicateReliableUnreliableDeltaAndOwnerOnlyValues()
    {
        var session = new NetworkSession();
        var probe = new Probe();
        var obj = new NetworkObject(probe);
        probe.Health.Value = 80;   // before spawn: carried by the spawn packet
        session.Server.Server.Spawn(obj, NetworkSession.ProbePrefab);
        session.Pump();
        var replica = (Probe)session.Replica(obj).Behaviours[0];
        Assert.Equal(80, replica.Health.Value);

        probe.Health.Value = 40;
        probe.Ammo.Value = 7;
        probe.Stats.Value = new Stats(1, 2);
        probe.Secret.Value = 9;
        // All four values change in the same frames, yet only Secret stays at its default on the
        // replica.
        session.Pump(2);
        Assert.Equal(40, replica.Health.Value);
        Assert.Equal(7, replica.Ammo.Value);
        Assert.Equal(new Stats(1, 2), replica.Stats.Value);
        Assert.Equal(0, replica.Secret.Value);   // owner-only, and the client owns nothing

        probe.Stats.Value = probe.Stats.Value with { B = 5 };
        // Only B is changed, and ownership is granted in the same frame: the replica gets B = 5
        // and, now that it is the owner, the Secret value 9.
        session.Server.Server.GiveOwnership(obj, session.Connection);
        session.Pump();
        Assert.Equal(new Stats(1, 5), replica.Stats.Value);
        Assert.Equal(9, replica.Secret.Value);

        Assert.Throws<InvalidOperationException>(() => replica.Health.Value = 1);   // server-only write
    }

    [Fact]
    public void RpcsReachServerTargetAndLateObserversThroughTheBuffer()
    {
        var session = new NetworkSession();
        var server = session.Server.Server;
        var probe = new Probe();
        var obj = new NetworkObject(probe);
        var room = server.CreateScope("room");
        // The object lives in the room scope, so a client outside the room gets no spawn.
        server.Spawn(obj, NetworkSession.ProbePrefab, scope: room);
        probe.Announce("buffered");   // nobody is in the room yet
        session.Pump();
        Assert.Empty(session.Client.Client.Spawned);

        // Joining the scope spawns the replica and replays the buffered Announce.
        server.AddToScope(session.Connection, room);
        session.Pump();
        var replica = (Probe)session.Replica(obj).Behaviours[0];
        Assert.Equal(["buffered"], replica.Heard);

        replica.Shout("hello");
        probe.Whisper(session.Connection, "psst");
        session.Pump();
        // The server logs sender id 1 before the text.
        Assert.Equal(["1:hello"], probe.Heard);
        // Whisper targets one connection through RPC 2, so its text lands after the buffered
        // message.
        Assert.Equal(["buffered", "psst"], replica.Heard);

        // Leaving the scope despawns the replica.
        server.RemoveFromScope(session.Connection);
        session.Pump();
        Assert.Empty(session.Client.Client.Spawned);
    }

    [Fact]
    public void PredictionIsReconciledToTheServerState()
    {
        var session = new NetworkSession();
        var mover = new Mover { Speed = 2f };   // the server moves twice as far as the client predicts
        var obj = new NetworkObject(mover);
        session.Server.Server.Spawn(obj, NetworkSession.MoverPrefab, session.Connection);
        session.Pump();
        var predicted = (Mover)session.Replica(obj).Behaviours[0];

        predicted.Input = 1;
        // During five frames of input 1, the server at Speed 2 reaches 5 x 1 x 2 = 10 while the
        // client at Speed 1 predicts 5. Over five idle frames, reconciliation brings the client to
        // 10.
        session.Pump(5);
        predicted.Input = 0;
        session.Pump(5);

        Assert.Equal(10f, mover.CurrentState);
        Assert.Equal(10f, predicted.CurrentState);
    }

    [Fact]
    public void ObserverConditionsSpawnAndDespawnAsObjectsAndViewsMove()
    {
        var session = new NetworkSession();
        var server = session.Server.Server;
        // Objects farther than 10 units from the connection's view are hidden.
        server.Observers.Add(new DistanceCondition(10f));
        var far = new NetworkObject(new Probe()) { Position = new WorldPoint(50f, 0f) };
        // OwnerOnlyCondition hides this object from every connection until one of them owns it.
        var private_ = new NetworkObject(new Probe()) { ObjectConditions = [new OwnerOnlyCondition()] };
        server.Spawn(far, NetworkSession.ProbePrefab);
        server.Spawn(private_, NetworkSession.ProbePrefab);
        session.Pump();
        Assert.Empty(session.Client.Client.Spawned);

        far.Position = new WorldPoint(5f, 0f);
        server.GiveOwnership(private_, session.Connection);
        session.Pump(2);
        // Keys.Order sorts the ids, and the expected order has far, spawned first, holding the
        // smaller id.
        Assert.Equal([far.ObjectId, private_.ObjectId], session.Client.Client.Spawned.Keys.Order());

        // far at x = 5 is now 13 units from the view at x = -8, which is beyond 10, so only the
        // owned object remains.
        session.Connection.ViewPosition = new WorldPoint(-8f, 0f);
        session.Pump(2);
        Assert.Equal([private_.ObjectId], session.Client.Client.Spawned.Keys);
    }

    [Fact]
    public void AreaOfInterestTrackerReportsEnteredAndLeft()
    {
        // Viewer 5 sits at the origin with radius 10; object 1 starts inside and object 2, 30
        // units away, starts outside.
        var positions = new Dictionary<int, WorldPoint> { [1] = new(1f, 1f), [2] = new(30f, 0f) };
        var grid = new SpatialHashGrid(8f);
        var tracker = new AreaOfInterestTracker();
        var delta = new InterestDelta();
        void Update()
        {
            // The grid is rebuilt from scratch on each update, so it holds only the current
            // positions.
            grid.Clear();
            foreach (var (id, p) in positions) grid.Insert(id, p);
            tracker.Update(5, new WorldPoint(0f, 0f), 10f, grid, id => positions[id], delta);
        }

        Update();
        Assert.Equal([1], delta.Entered);
        positions[1] = new(40f, 40f);
        positions[2] = new(2f, 0f);
        Update();
        // Entered and Left hold only the changes from the latest Update: 2 moved in, and 1 moved
        // out to (40, 40).
        Assert.Equal([2], delta.Entered);
        Assert.Equal([1], delta.Left);
        Assert.Equal([2], tracker.Visible(5));
    }

    [Fact]
    public void TransformInterpolatesTeleportsAndSpriteStateFollows()
    {
        var session = new NetworkSession();
        var transform = new NetworkTransformBehaviour();
        var animator = new NetworkSpriteAnimatorBehaviour();
        var obj = new NetworkObject(transform, animator);
        session.Server.Server.Spawn(obj, NetworkSession.VisualPrefab);
        session.Pump(4);
        var replica = session.Replica(obj);
        var clientTransform = (NetworkTransformBehaviour)replica.Behaviours[0];
        var clientAnimator = (NetworkSpriteAnimatorBehaviour)replica.Behaviours[1];
        var sunk = new List<NetworkSpriteAnimatorState>();
        // StateSink receives each animator state that is applied on the client.
        clientAnimator.StateSink = sunk.Add;

        transform.SetAuthoritativePose(new NetworkTransformPose(new Vector3(10f, 2f, 0f), Quaternion.Identity));
        session.Pump();
        Assert.Equal(0f, clientTransform.CurrentPose.Position.X);   // rendered a few ticks in the past
        session.Pump(5);
        // Five more frames bring the interpolated pose exactly to the target, and the object's
        // Position follows its x and y.
        Assert.Equal(new Vector3(10f, 2f, 0f), clientTransform.CurrentPose.Position);
        Assert.Equal(new WorldPoint(10f, 2f), replica.Position);

        transform.Teleport(new NetworkTransformPose(new Vector3(-5f, 0f, 0f), Quaternion.Identity));
        session.Pump();
        Assert.Equal(-5f, clientTransform.CurrentPose.Position.X);   // no interpolation across a teleport

        // Restart's state arrives after one frame and is passed to StateSink exactly once.
        animator.Restart(clipId: 3, frameIndex: 1, flipX: true);
        session.Pump();
        Assert.Equal(animator.CurrentState, clientAnimator.CurrentState);
        Assert.Equal([animator.CurrentState], sunk);
        Assert.True(clientAnimator.CurrentState.HasClip);
    }

    [Fact]
    public void LagCompensationHitsWhereTheTargetWas()
    {
        var lag = new NetworkSession().Server.LagCompensation;
        // Target 7 is recorded at x = tick for ticks 1 to 10.
        for (uint tick = 1; tick <= 10; tick++)
            lag.Record(7, tick, new WorldPoint(tick, 0f));   // the target walks along x

        Assert.True(lag.SampleAt(7, 4.5, out var sampled));
        // Tick 4.5 falls halfway between the samples at x = 4 and x = 5.
        Assert.Equal(4.5f, sampled.X, 3);
        Assert.True(lag.RaycastNearest(3, new WorldPoint(3f, -5f), new WorldPoint(3f, 5f), 0.5f, out int hit, out float fraction));
        Assert.Equal(7, hit);
        // At tick 3 the target is at x = 3. The 10-unit vertical ray meets its 0.5 radius at y =
        // -0.5, 4.5 units along, so fraction = 4.5 / 10 = 0.45.
        Assert.Equal(0.45f, fraction, 3);
        // At tick 10 the target is at x = 10, 7 units from the ray, so nothing is hit.
        Assert.False(lag.RaycastNearest(10, new WorldPoint(3f, -5f), new WorldPoint(3f, 5f), 0.5f, out _, out _));
    }

    private const int LoopbackClientId = LoopbackTransport.LocalClientId;
}
