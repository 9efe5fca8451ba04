using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Server side of the runtime. It tracks connections and spawned objects, replicates spawn, state,
/// ownership and RPCs, applies interest culling on the tick, and resolves wire references to
/// objects and connections.
/// </summary>
public sealed class ServerManager : INetworkReferenceResolver
{
    private readonly NetworkManager _m;
    private readonly Dictionary<int, NetworkConnection> _clients = new();
    private readonly Dictionary<int, NetworkObject> _spawned = new();
    private int _nextObjectId = 1;

    /// <summary>
    /// Decodes the payload once per packet, and every handler for the type receives that same
    /// decoded object.
    /// </summary>
    private sealed class BroadcastReceiver(Func<Reader, object> read)
    {
        public readonly List<Action<NetworkConnection, object>> Handlers = new();
        public void Invoke(NetworkConnection conn, Reader r)
        {
            var msg = read(r);
            foreach (var h in Handlers) h(conn, msg);
        }
    }
    private readonly Dictionary<uint, BroadcastReceiver> _broadcasts = new();

    /// <summary>
    /// Observer conditions that decide culling. RebuildObservers applies them
    /// on the server tick.
    /// </summary>
    public ObserverManager Observers { get; } = new();
    private int _objectsWithConditions;
    private uint _lastObserverConditionVersion;
    private readonly SpatialHashGrid _aoiGrid = new(256f);
    private readonly Dictionary<int, HashSet<int>> _aoiCandidates = new();
    private readonly List<int> _aoiScratch = new();

    private bool CullingActive => Observers.HasConditions || _objectsWithConditions > 0;

    /// <summary>
    /// Global conditions plus the object's own conditions. The object loop is
    /// skipped when the object has no conditions.
    /// </summary>
    private bool IsVisible(NetworkObject obj, NetworkConnection conn)
    {
        if (!Observers.IsVisible(obj, conn)) return false;
        var local = obj.ObjectConditions;
        if (local != null)
            for (int i = 0; i < local.Count; i++)
                if (!local[i].IsVisible(obj, conn)) return false;
        return true;
    }

    internal ServerManager(NetworkManager m) => _m = m;

    public bool IsStarted { get; private set; }
    public long MalformedPackets { get; private set; }
    public Exception? LastMalformedError { get; private set; }
    public IReadOnlyDictionary<int, NetworkConnection> Clients => _clients;
    public IReadOnlyDictionary<int, NetworkObject> Spawned => _spawned;
    public IAuthenticator? Authenticator { get; set; }

    /// <summary>
    /// Objects with at least one dirty sync, in dirty order. FlushState visits
    /// only these.
    /// </summary>
    private readonly List<NetworkObject> _dirtyObjects = new();
    private readonly HashSet<NetworkObject> _dirtyObjectSet =
        new(ReferenceEqualityComparer.Instance);

    internal int DirtyObjectCount => _dirtyObjects.Count;

    /// <summary>Diagnostic: objects visited by FlushState on the last flush.</summary>
    internal int SyncObjectsVisitedLastFlush { get; private set; }

    /// <summary>
    /// Called by NetworkObject on the dirty 0-to-1 transition. Membership is
    /// decided by the object's own spawned status, not any caller argument, and
    /// a stale object never re-enters after despawn.
    /// </summary>
    internal void MarkSyncObjectDirty(NetworkObject obj)
    {
        // Rejects objects that are not server-side, belong to another manager, have no id yet, or
        // are not the instance registered under their id.
        if (!obj.IsServer) return;
        if (obj.Manager != _m) return;
        if (obj.ObjectId == 0) return;
        if (!_spawned.TryGetValue(obj.ObjectId, out var live) ||
            !ReferenceEquals(live, obj)) return;
        // Membership is decided by an O(1) reference-identity HashSet. A despawned
        // object never re-enters: despawn removes it from the set.
        if (_dirtyObjectSet.Add(obj)) _dirtyObjects.Add(obj);
    }

    private void RemoveDirtyObject(NetworkObject obj)
    {
        // HashSet.Remove then an identity-equality scan of the list. List.Remove
        // uses EqualityComparer<T>.Default, which is the type's own Equals, so
        // this never calls it.
        if (!_dirtyObjectSet.Remove(obj)) return;
        for (int i = 0; i < _dirtyObjects.Count; i++)
            if (ReferenceEquals(_dirtyObjects[i], obj)) { _dirtyObjects.RemoveAt(i); break; }
    }

    NetworkObject? INetworkReferenceResolver.ResolveNetworkObject(int objectId) =>
        _spawned.TryGetValue(objectId, out var obj) ? obj : null;
    NetworkConnection? INetworkReferenceResolver.ResolveNetworkConnection(int clientId) =>
        _clients.TryGetValue(clientId, out var conn) ? conn : null;

    public event Action<NetworkConnection>? OnConnected, OnDisconnected;

    // ---------- connection scopes ----------

    public NetworkScope CreateScope(string id) => new(id);

    /// <summary>
    /// Joining a scope is the relevance action: it spawns every member object
    /// to that connection. No per-object opt-in, no polling.
    /// </summary>
    public void AddToScope(NetworkConnection conn, NetworkScope scope)
    {
        scope.AddConnection(conn);
        foreach (var obj in scope.Objects.Values)
            if (!CullingActive || IsVisible(obj, conn))
                SpawnObjectFor(obj, conn);
    }

    public void RemoveFromScope(NetworkConnection conn)
    {
        var scope = conn.Scope;
        if (scope == null) return;
        foreach (var obj in scope.Objects.Values)
            DespawnObjectFor(obj, conn);
        scope.RemoveConnection(conn);
    }

    public void StartConnection()
    {
        if (IsStarted) return;
        _m.PrepareContractForStart();
        ITransport transport = _m.TransportManager.Transport;
        Subscribe(transport);
        try
        {
            // Handlers are attached before the transport starts so events raised during start are
            // not missed. Both a false return and an exception detach them again.
            if (!transport.StartConnection(isServer: true)) { Unsubscribe(transport); return; }
            IsStarted = true;
        }
        catch
        {
            Unsubscribe(transport);
            throw;
        }
    }

    public void StopConnection()
    {
        // A stop also runs when handlers are attached but start never completed, so a partial
        // start is undone.
        if (!IsStarted && !_subscribed) return;
        ITransport transport = _m.TransportManager.Transport;
        Unsubscribe(transport);
        try
        {
            if (IsStarted) transport.StopConnection(serverStop: true);
        }
        finally
        {
            IsStarted = false;
            Exception? teardown = null;
            // Keys are copied first because RemoveRemoteConnection mutates _clients. Each failure
            // is recorded and teardown continues; only the first exception is rethrown, after the
            // rest of the cleanup has run.
            foreach (var id in _clients.Keys.ToArray())
            {
                try { RemoveRemoteConnection(id); }
                catch (Exception e) { teardown ??= e; }
            }
            foreach (var obj in _spawned.Values.ToArray())
            {
                try { Despawn(obj); }
                catch (Exception e) { teardown ??= e; }
            }
            // The id counter resets only after every object is despawned, so a reused id cannot
            // collide with a live one.
            _nextObjectId = 1;
            if (teardown != null) throw teardown;
        }
    }

    private bool _subscribed;
    private void Subscribe(ITransport transport)
    {
        if (_subscribed) return;
        transport.OnServerReceivedData += HandleData;
        transport.OnRemoteConnectionState += HandleRemoteState;
        _m.Time.OnPostTick += PostTick;
        _subscribed = true;
    }

    private void Unsubscribe(ITransport transport)
    {
        if (!_subscribed) return;
        transport.OnServerReceivedData -= HandleData;
        transport.OnRemoteConnectionState -= HandleRemoteState;
        _m.Time.OnPostTick -= PostTick;
        _subscribed = false;
    }

    private void HandleRemoteState(RemoteConnectionStateArgs a)
    {
        if (a.State == RemoteConnectionState.Started)
        {
            // A reused id replaces the stale registration.
            if (_clients.ContainsKey(a.ConnectionId)) RemoveRemoteConnection(a.ConnectionId);
            _clients.Add(a.ConnectionId, new NetworkConnection(a.ConnectionId));
        }
        else RemoveRemoteConnection(a.ConnectionId);
    }

    private void RemoveRemoteConnection(int connectionId, NetworkConnection? expected = null)
    {
        // The expected argument lets FailClose unregister only the exact connection it closed. If
        // the transport's stop already removed it and the id was reused by a new connection, that
        // newer registration is left alone.
        if (!_clients.TryGetValue(connectionId, out var conn) ||
            expected != null && !ReferenceEquals(conn, expected)) return;
        _clients.Remove(connectionId);
        foreach (var obj in _spawned.Values.ToArray())
        {
            // The leaving connection is dropped from observer sets before the owned objects are
            // despawned below. That way it gets no despawn packets.
            obj.Observers.Remove(conn.ClientId);
            foreach (var b in obj.Behaviours)
                foreach (var sync in b.Syncs)
                    sync.ForgetConnection(conn.ClientId);
        }
        // Leave the scope so later sends never address the removed connection.
        conn.Scope?.RemoveConnection(conn);
        Exception? teardown = null;
        // This is a copy because Despawn removes each object from owner.Objects while the loop
        // runs.
        if (conn.Objects.Count > 0)
            foreach (var obj in conn.Objects.ToArray())
            {
                try { Despawn(obj); }
                catch (Exception e) { teardown ??= e; }
            }
        conn.Objects.Clear();
        conn.FirstObject = null;
        conn.IsAuthenticated = false;
        try
        {
            OnDisconnected?.Invoke(conn);
        }
        catch (Exception e) { teardown ??= e; }
        // The first failure is rethrown with its original stack, after the disconnect event and
        // the rest of the cleanup have run.
        if (teardown != null) ExceptionDispatchInfo.Capture(teardown).Throw();
    }

    /// <summary>
    /// Malformed input is a hostile-peer event: close that connection only and
    /// unregister it.
    /// </summary>
    private void FailClose(NetworkConnection conn)
    {
        // The connection is unregistered even if stopping it at the transport throws.
        try { _m.TransportManager.Transport.StopConnection(conn.ClientId); }
        finally { RemoveRemoteConnection(conn.ClientId, conn); }
    }

    private void HandleData(ServerReceivedData d)
    {
        if (!_clients.TryGetValue(d.ConnectionId, out var conn)) return;
        using var r = _m.Readers.Retrieve(d.Data);
        r.Context = this;
        PacketId? id = null;
        try
        {
            // id is assigned before any check so the catch can tell a failed handshake from other
            // packets. If even this byte cannot be read, id stays null: an authenticated peer is
            // then only counted, and any other peer is closed.
            id = (PacketId)r.ReadByte();
            if (id == PacketId.Handshake)
            {
                if (conn.HasReceivedHandshake)
                    throw new InvalidDataException($"Connection {conn.ClientId} sent more than one handshake.");
            }
            else if (!conn.IsAuthenticated)
                throw new InvalidDataException(
                    $"Unauthenticated connection {conn.ClientId} sent packet {(byte)id}; only the opening handshake is allowed.");
            switch (id)
            {
                case PacketId.Handshake: HandleHandshake(conn, r); break;
                case PacketId.Broadcast: HandleBroadcast(conn, r); break;
                case PacketId.ServerRpc: HandleServerRpc(conn, r); break;
                case PacketId.Replicate: HandleReplicate(conn, r); break;
                case PacketId.Ping: HandlePing(conn, r); break;
                case PacketId.SyncAck: HandleSyncAck(conn, r, d.Channel); break;
                // Only an authenticated peer can reach this branch, so an unknown packet id is
                // counted without closing the connection.
                default: MalformedPackets++; break;
            }
        }
        catch (Exception ex)
        {
            // Wire input is hostile. A failure before authentication or in the
            // handshake closes that connection; an authenticated peer's malformed
            // packet is only counted.
            MalformedPackets++;
            LastMalformedError = ex;
            if (conn.IsAuthenticated && id != PacketId.Handshake) return;
            try { FailClose(conn); }
            catch (Exception cleanup) { LastMalformedError = new AggregateException(ex, cleanup); }
        }
    }

    private void HandleHandshake(NetworkConnection conn, Reader r)
    {
        // This is set before parsing, so a later handshake is refused even if this one is
        // malformed or rejected.
        conn.HasReceivedHandshake = true;
        uint remoteContractHash = r.ReadUInt32();
        byte[] credentials = r.ReadBytes();
        // Trailing bytes reject the handshake, and the catch in HandleData then closes the
        // connection.
        if (r.Remaining != 0)
            throw new InvalidDataException($"Handshake contains {r.Remaining} trailing byte(s).");
        // With no Authenticator set, any credentials pass and only the contract hash is checked.
        if (remoteContractHash != _m.ContractHash ||
            Authenticator != null && !Authenticator.Authenticate(conn, credentials))
        {
            FailClose(conn);
            return;
        }
        conn.IsAuthenticated = true;
        // Sync acknowledgement starts from the current tick.
        conn.LastAckedSyncTick = _m.Time.Tick;
        using (var w = _m.Writers.Retrieve())
        {
            w.WriteByte((byte)PacketId.HandshakeAccept);
            w.WritePackedInt32(conn.ClientId);
            w.WriteUInt32(_m.Time.Tick);
            _m.TransportManager.SendToClient(Channel.Reliable, w, conn.ClientId);
        }
        // Existing objects follow the accept packet so the client knows its id and tick first.
        // OnConnected runs only after both are sent.
        SendExistingObjectsTo(conn);
        OnConnected?.Invoke(conn);
    }

    private void SendExistingObjectsTo(NetworkConnection conn)
    {
        foreach (var obj in _spawned.Values)
        {
            // Scope membership is an ADMISSION gate: an object in a scope
            // reaches a connection only when that connection joins the scope in
            // AddToScope. Never auto-send scoped objects during handshake.
            if (obj.Scope != null) continue;
            if (!CullingActive || IsVisible(obj, conn))
                SpawnObjectFor(obj, conn);
        }
    }


    private void SpawnObjectFor(NetworkObject obj, NetworkConnection conn)
    {
        using (var w = BuildSpawnPacket(obj, conn)) _m.TransportManager.SendToClient(Channel.Reliable, w, conn.ClientId);
        obj.Observers.Add(conn.ClientId);
        // Order matters: spawn packet, observer registration, baseline acknowledgement, then
        // buffered RPCs. That way replayed calls reach a client that already has the object.
        MarkSpawnBaselineAcknowledged(obj, conn);
        // Late-join replay: buffered RPCs follow the spawn so a client that
        // becomes an observer later still sees the buffered calls.
        var buffered = obj.BufferedRpcs;
        if (buffered != null)
            foreach (var entry in buffered.Values)
            {
                // A late owner must not receive a call buffered with ExcludeOwner.
                if (entry.ExcludeOwner && obj.Owner?.ClientId == conn.ClientId) continue;
                _m.TransportManager.SendToClient(Channel.Reliable, entry.Packet, conn.ClientId);
            }
    }

    private void DespawnObjectFor(NetworkObject obj, NetworkConnection conn)
    {
        // Returns before sending anything when the connection was not observing. A connection that
        // never got a spawn never gets a despawn, and repeated calls are no-ops.
        if (!obj.Observers.Remove(conn.ClientId)) return;
        foreach (var b in obj.Behaviours)
            foreach (var sync in b.Syncs)
                sync.ForgetConnection(conn.ClientId);
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Despawn);
        w.WritePackedInt32(obj.ObjectId);
        _m.TransportManager.SendToClient(Channel.Reliable, w, conn.ClientId);
    }

    private void HandleReplicate(NetworkConnection conn, Reader r)
    {
        int objectId = r.ReadPackedInt32();
        byte component = r.ReadByte();
        // Only the current owner's replicate input is applied. Input for other objects, or for
        // unknown ids or components, is ignored.
        if (_spawned.TryGetValue(objectId, out var obj) && ReferenceEquals(obj.Owner, conn))
            obj.BehaviourAt(component)?.ReceiveReplicate(r);
    }

    internal void SendReconcile(
        NetworkConnection owner,
        int objectId,
        byte component,
        uint ackedTick,
        Writer payload,
        Channel channel)
    {
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Reconcile);
        w.WritePackedInt32(objectId);
        w.WriteByte(component);
        w.WriteUInt32(ackedTick);
        w.WriteRaw(payload.GetArraySegment());
        _m.TransportManager.SendToClient(channel, w, owner.ClientId);
    }

    private void HandlePing(NetworkConnection conn, Reader r)
    {
        uint nonce = r.ReadUInt32();
        double clientRtt = r.ReadDouble();
        conn.RoundTripTime = clientRtt;
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Pong);
        w.WriteUInt32(nonce);
        w.WriteUInt32(_m.Time.Tick);
        // The pong carries the server tick and is sent unreliably. The RTT stored above is the
        // client's own figure.
        _m.TransportManager.SendToClient(Channel.Unreliable, w, conn.ClientId);
    }

    // ---------- messages ----------

    /// <summary>
    /// Registers a handler for a typed broadcast. The deserializer of the first
    /// registration for a message type decodes the payload for every handler of
    /// that type.
    /// </summary>
    public void RegisterBroadcast<T>(
        NetworkMessageDeserializer<T> deserialize,
        Action<NetworkConnection, T> handler) where T : INetworkMessage<T>
    {
        uint id = BroadcastId<T>.Value;
        if (!_broadcasts.TryGetValue(id, out var rx))
            _broadcasts[id] = rx = new BroadcastReceiver(r => deserialize(r)!);
        rx.Handlers.Add((conn, msg) => handler(conn, (T)msg));
    }

    private void HandleBroadcast(NetworkConnection conn, Reader r)
    {
        uint id = r.ReadUInt32();
        // An unregistered broadcast id is ignored and not counted as malformed.
        if (_broadcasts.TryGetValue(id, out var rx)) rx.Invoke(conn, r);
    }

    public void Broadcast<T>(NetworkConnection conn, T message,
        Channel channel = Channel.Reliable) where T : INetworkMessage<T>
    { using var w = BuildBroadcast(message); _m.TransportManager.SendToClient(channel, w, conn.ClientId); }

    public void BroadcastAll<T>(T message, Channel channel = Channel.Reliable)
        where T : INetworkMessage<T>
    {
        using var w = BuildBroadcast(message);
        // Server broadcasts are authenticated service traffic, not gameplay sync state.
        // Off-scope connections must still receive them.
        foreach (var conn in _clients.Values)
            if (conn.IsAuthenticated) _m.TransportManager.SendToClient(channel, w, conn.ClientId);
    }

    public void BroadcastScope<T>(NetworkScope scope, T message,
        Channel channel = Channel.Reliable) where T : INetworkMessage<T>
    {
        using var w = BuildBroadcast(message);
        foreach (var conn in scope.Connections.Values)
            if (conn.IsAuthenticated) _m.TransportManager.SendToClient(channel, w, conn.ClientId);
    }

    private PooledWriter BuildBroadcast<T>(T message) where T : INetworkMessage<T>
    {
        var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Broadcast);
        w.WriteUInt32(BroadcastId<T>.Value);
        message.Serialize(w);
        return w;
    }

    // ---------- spawn / despawn ----------

    public void Spawn(NetworkObject obj, ushort prefabId, NetworkConnection? owner = null,
        NetworkScope? scope = null)
    {
        ArgumentNullException.ThrowIfNull(obj);
        if (obj.HasLiveNetworkIdentity)
            // Spawn claims or allocates an identity; a live object is not a candidate.
            throw new InvalidOperationException(
                $"NetworkObject '{obj.GetType().FullName}' already has a live network identity.");
        // Validate before the counter claims an identity, so a pooled/stale
        // object cannot orphan an identity.
        _m.Prefabs.ValidateInstance(prefabId, obj);
        // Generate the identity, then register the spawned object, then fire
        // StartServer (which may dirty state) before any state flush.
        obj.PrefabId = prefabId;
        // Post-increment starts ids at 1. ObjectId 0 is treated elsewhere as unassigned, and owner
        // id 0 on the wire as no owner.
        obj.ObjectId = _nextObjectId++;
        obj.Manager = _m;
        obj.Owner = owner;
        obj.Scope = scope;
        if (owner != null)
        {
            owner.Objects.Add(obj);
            owner.FirstObject ??= obj;
        }
        // This counter is paired with the decrement in Despawn. It reflects ObjectConditions only
        // as they are at spawn time.
        if (obj.ObjectConditions != null) _objectsWithConditions++;
        scope?.AddObject(obj);
        _spawned[obj.ObjectId] = obj;
        obj.InitializeBehaviours();
        // Lifecycle hook before the first flush: it may assign many sync values
        // without ordering dependence on registration order.
        obj.InvokeStartServer();
        foreach (var conn in CandidateConnections(obj))
        {
            if (!conn.IsAuthenticated) continue;
            if (CullingActive && !IsVisible(obj, conn)) continue;
            using (var w = BuildSpawnPacket(obj, conn))
                _m.TransportManager.SendToClient(Channel.Reliable, w, conn.ClientId);
            obj.Observers.Add(conn.ClientId);
            MarkSpawnBaselineAcknowledged(obj, conn);
        }
        // The spawn packet snapshots the entire graph, including changes made
        // before this Spawn call. Clear those pre-observer breadcrumbs; the next
        // changed-value Dirty re-enters the flush graph normally.
        foreach (var b in obj.Behaviours)
            b.ClearSyncDirty();
        // Clearing the sync flags alone does not take the object out of the flush list. It must
        // also be removed here.
        RemoveDirtyObject(obj);
    }

    private PooledWriter BuildSpawnPacket(NetworkObject obj, NetworkConnection connection)
    {
        var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Spawn);
        w.WriteUInt16(obj.PrefabId);
        w.WritePackedInt32(obj.ObjectId);
        w.WritePackedInt32(obj.Owner?.ClientId ?? 0);
        foreach (var b in obj.Behaviours)
        {
            foreach (var sync in b.Syncs)
            {
                // Each sync is preceded by a readable flag, and only readable syncs carry revision
                // and data. SendOwnershipSnapshot writes the same layout, so both packets must
                // change together.
                bool canRead = HasReadPermission(obj, connection, sync.Settings.ReadPermission);
                w.WriteBool(canRead);
                if (canRead)
                {
                    w.WriteUInt32(sync.Revision);
                    sync.WriteFull(w);
                }
            }
            b.WritePredictionBaseline(w, ReferenceEquals(obj.Owner, connection));
        }
        return w;
    }

    private static void MarkSpawnBaselineAcknowledged(NetworkObject obj, NetworkConnection conn)
    {
        foreach (var b in obj.Behaviours)
            foreach (var sync in b.Syncs)
                if (sync.Settings.Channel == Channel.Unreliable &&
                    HasReadPermission(obj, conn, sync.Settings.ReadPermission))
                    sync.Acknowledge(conn.ClientId, sync.Revision);
    }

    private Dictionary<int, NetworkConnection>.ValueCollection CandidateConnections(NetworkObject obj) =>
        obj.Scope == null ? _clients.Values : obj.Scope.ConnectionValues;

    // ---------- ticked state flush + interest culling ----------

    private void PostTick()
    {
        uint version = Observers.Version;
        // Culling also rebuilds once on the tick the condition version changes, even if culling
        // has just turned off. The non-culling branch then spawns everything that conditions had
        // hidden.
        if (CullingActive || version != _lastObserverConditionVersion)
            RebuildObservers();
        _lastObserverConditionVersion = version;
        // The flush runs after the rebuild, so a connection that just became an observer already
        // has the spawn baseline before any delta reaches it.
        FlushState();
    }

    private float GlobalDistanceRadius()
    {
        float radius = -1f;
        // Only registered conditions are read.
        var registered = Observers.Conditions;
        for (int i = 0; i < registered.Count; i++)
            if (registered[i] is DistanceCondition d && d.Radius > radius) radius = d.Radius;
        return radius;
    }

    /// <summary>
    /// Authoritative server culling. Recomputes every spawned object's observer
    /// set on the server tick, spawning and despawning for connections as
    /// conditions flip. Distance conditions use the spatial grid to prefilter
    /// candidates; every remaining candidate is checked through its conditions.
    /// </summary>
    public void RebuildObservers()
    {
        if (!CullingActive)
        {
            // No conditions of either kind are in use: everyone observes
            // everything, and membership never changes frame to frame.
            foreach (var obj in _spawned.Values)
                foreach (var conn in CandidateConnections(obj))
                    if (conn.IsAuthenticated && !obj.Observers.Contains(conn.ClientId))
                        SpawnObjectFor(obj, conn);
            return;
        }
        var radius = GlobalDistanceRadius();
        // Distance applies only when some condition says so; without one no
        // grid is built.
        bool useGrid = radius > 0f;
        if (useGrid)
        {
            _aoiGrid.Clear();
            foreach (var obj in _spawned.Values)
                _aoiGrid.Insert(obj.ObjectId, obj.Position);
            // One grid query per connection, never one per object per
            // connection.
            _aoiCandidates.Clear();
            foreach (var conn in _clients.Values)
            {
                if (!conn.IsAuthenticated) continue;
                _aoiScratch.Clear();
                _aoiGrid.QueryRadius(conn.ViewPosition, radius, _aoiScratch);
                _aoiCandidates[conn.ClientId] = new HashSet<int>(_aoiScratch);
            }
        }
        foreach (var obj in _spawned.Values)
        {
            foreach (var conn in CandidateConnections(obj))
            {
                if (!conn.IsAuthenticated) continue;
                bool wasObserving = obj.Observers.Contains(conn.ClientId);
                // A connection with no candidate entry is not prefiltered. Only an entry that
                // lacks the object hides it before the conditions run.
                bool shouldObserve = (!useGrid ||
                    !_aoiCandidates.TryGetValue(conn.ClientId, out var near) || near.Contains(obj.ObjectId)) &&
                    IsVisible(obj, conn);
                if (shouldObserve && !wasObserving)
                    SpawnObjectFor(obj, conn);
                else if (!shouldObserve && wasObserving)
                    DespawnObjectFor(obj, conn);
            }
        }
    }

    public void Despawn(NetworkObject obj)
    {
        // A second Despawn of the same object is a no-op. StopConnection relies on this when it
        // despawns objects that RemoveRemoteConnection already despawned with their owner.
        if (!_spawned.Remove(obj.ObjectId)) return;
        RemoveDirtyObject(obj);
        using (var w = _m.Writers.Retrieve())
        {
            w.WriteByte((byte)PacketId.Despawn);
            w.WritePackedInt32(obj.ObjectId);
            // The despawn goes out while the object is still in its scope. Without culling,
            // SendToObservers picks recipients from the scope's connections.
            SendToObservers(obj, Channel.Reliable, w);
        }
        var owner = obj.Owner;
        if (owner != null)
        {
            owner.Objects.Remove(obj);
            if (ReferenceEquals(owner.FirstObject, obj)) owner.FirstObject = null;
        }
        if (obj.ObjectConditions != null) _objectsWithConditions--;
        obj.Scope?.RemoveObject(obj);
        // Lifecycle hook last: observers already received the despawn.
        obj.InvokeStop();
    }

    /// <summary>
    /// Server ownership change: an ownership packet plus a full snapshot of the
    /// ownership-sensitive sync state, so observers and the new owner re-resolve
    /// sync permissions from the same decision.
    /// </summary>
    public void GiveOwnership(NetworkObject obj, NetworkConnection? newOwner)
    {
        var prev = obj.Owner;
        if (ReferenceEquals(prev, newOwner)) return;
        if (prev != null)
        {
            prev.Objects.Remove(obj);
            if (ReferenceEquals(prev.FirstObject, obj)) prev.FirstObject = null;
        }
        obj.Owner = newOwner;
        // Keep the owner's object list and first object in step.
        if (newOwner != null)
        {
            newOwner.Objects.Add(obj);
            newOwner.FirstObject ??= obj;
        }
        // The ownership hook runs before snapshots are built, so changes it makes are included in
        // them.
        obj.InvokeOwnershipServer(prev);

        SendOwnershipSnapshots(obj);
        // Dirty tracking represents changes newer than each recipient's baseline.
        // Ownership already sent the complete state, so receiving that
        // snapshot must not trigger an identical delta in the same frame.
        foreach (var b in obj.Behaviours)
        {
            // Clear every sync first, then recompute the behaviour flag, because the snapshot
            // already carried the full state.
            foreach (var sync in b.Syncs) sync.ClearDirty();
            b.RecomputeDirty();
        }
        RemoveDirtyObject(obj);
    }

    /// <summary>
    /// One full spawn-format snapshot per current observer. Only registered,
    /// authenticated connections are targeted.
    /// </summary>
    private void SendOwnershipSnapshots(NetworkObject obj)
    {
        if (CullingActive)
        {
            foreach (var clientId in obj.Observers)
            {
                if (!_clients.TryGetValue(clientId, out var connection) || !connection.IsAuthenticated) continue;
                SendOwnershipSnapshot(obj, connection);
            }
        }
        else
        {
            foreach (var connection in CandidateConnections(obj))
            {
                if (!connection.IsAuthenticated) continue;
                SendOwnershipSnapshot(obj, connection);
            }
        }
    }

    private void SendOwnershipSnapshot(NetworkObject obj, NetworkConnection connection)
    {
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Ownership);
        w.WritePackedInt32(obj.ObjectId);
        w.WritePackedInt32(obj.Owner?.ClientId ?? 0);
        foreach (var b in obj.Behaviours)
        {
            foreach (var sync in b.Syncs)
            {
                // Re-resolve with the new owner against each recipient (the same
                // filter every send uses), keeping this snapshot and every later
                // OwnerOnly/ExcludeOwner packet in agreement.
                bool canRead = HasReadPermission(obj, connection, sync.Settings.ReadPermission);
                w.WriteBool(canRead);
                if (canRead)
                {
                    w.WriteUInt32(sync.Revision);
                    sync.WriteFull(w);
                    // Unreliable syncs count as acknowledged at the snapshot revision. A recipient
                    // that can no longer read a sync has its per-connection state forgotten, so
                    // later sends start fresh for it.
                    if (sync.Settings.Channel == Channel.Unreliable)
                        sync.Acknowledge(connection.ClientId, sync.Revision);
                }
                else sync.ForgetConnection(connection.ClientId);
            }
            b.WritePredictionBaseline(w, ReferenceEquals(obj.Owner, connection));
        }
        _m.TransportManager.SendToClient(Channel.Reliable, w, connection.ClientId);
    }

    /// <summary>Releases ownership back to the server.</summary>
    public void RemoveOwnership(NetworkObject obj) => GiveOwnership(obj, null);

    public void Kick(NetworkConnection conn)
    {
        using (var w = _m.Writers.Retrieve())
        {
            w.WriteByte((byte)PacketId.Kick);
            _m.TransportManager.SendToClient(Channel.Reliable, w, conn.ClientId);
        }
        // Unlike FailClose, this does not call RemoveRemoteConnection. The Kick packet is queued
        // before the transport connection is stopped.
        _m.TransportManager.Transport.StopConnection(conn.ClientId);
    }

    /// <summary>
    /// Server state flush. Visits only objects with dirty syncs and drops those
    /// that are clean afterwards or no longer spawned.
    /// </summary>
    private void FlushState()
    {
        SyncObjectsVisitedLastFlush = 0;
        if (_dirtyObjects.Count == 0) return;
        uint tick = _m.Time.Tick;
        double dt = _m.Time.TickDelta;
        int write = 0;
        // n is taken before the pass, so objects appended during the flush are not visited now.
        // RemoveRange cuts only the range write..n-1, so those appended entries shift down and
        // stay listed for the next tick.
        int n = _dirtyObjects.Count;
        for (int i = 0; i < n; i++)
        {
            var obj = _dirtyObjects[i];
            // Membership is decided by identity, never by an object's Equals.
            // A stale object never re-enters after despawn.
            if (obj.ObjectId == 0 || !_spawned.TryGetValue(obj.ObjectId, out var live) ||
                !ReferenceEquals(live, obj))
            {
                _dirtyObjectSet.Remove(obj);
                continue;
            }
            SyncObjectsVisitedLastFlush++;

            bool stillMember = false;
            foreach (var b in obj.Behaviours)
            {
                if (!b.HasDirtySync) continue;
                foreach (var sync in b.Syncs)
                {
                    // Unreliable syncs leave the dirty state only here, once every current
                    // recipient has acknowledged. Sending them never clears them.
                    if (sync.IsDirty && sync.Settings.Channel == Channel.Unreliable && AllCurrentRecipientsAcknowledged(obj, sync))
                        sync.ClearDirty();
                }
                b.RecomputeDirty();
                if (!b.HasDirtySync) continue;

                // One packet per read permission, because each permission has a different
                // recipient set. Syncs from different buckets can never share a packet.
                FlushReliableBucket(obj, b, tick, dt, ReadPermission.Observers);
                FlushReliableBucket(obj, b, tick, dt, ReadPermission.OwnerOnly);
                FlushReliableBucket(obj, b, tick, dt, ReadPermission.ExcludeOwner);

                foreach (var sync in b.Syncs)
                {
                    if (sync.IsDirty && sync.Settings.Channel == Channel.Unreliable && sync.ShouldSend(tick, dt))
                        FlushUnreliableFull(obj, b, sync, tick);
                }
                b.RecomputeDirty();
                stillMember |= b.HasDirtySync;
            }
            // Objects still dirty are compacted in place to the front; clean ones leave the
            // identity set.
            if (stillMember) _dirtyObjects[write++] = obj;
            else _dirtyObjectSet.Remove(obj);
        }
        if (write < n)
            _dirtyObjects.RemoveRange(write, n - write);
    }

    private readonly List<SyncBase> _bucketScratch = new();

    private void FlushReliableBucket(
        NetworkObject obj, NetworkBehaviour b, uint tick, double dt, ReadPermission perm)
    {
        _bucketScratch.Clear();
        foreach (var sync in b.Syncs)
            if (sync.IsDirty && sync.Settings.Channel == Channel.Reliable &&
                sync.Settings.ReadPermission == perm && sync.ShouldSend(tick, dt))
                _bucketScratch.Add(sync);
        if (_bucketScratch.Count == 0) return;

        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.State);
        w.WritePackedInt32(obj.ObjectId);
        w.WriteByte(b.ComponentIndex);
        w.WriteByte((byte)WireFlags.ReliableDelta);
        // Reliable deltas always carry revision 0. HandleSyncAck rejects revision 0, so nothing on
        // the reliable channel is ever acknowledged.
        w.WriteUInt32(0);
        w.WriteByte((byte)_bucketScratch.Count);
        foreach (var sync in _bucketScratch)
        {
            w.WriteByte(sync.SyncIndex);
            sync.WriteDelta(w);
        }
        SendSyncToRecipients(obj, perm, Channel.Reliable, w);
        foreach (var sync in _bucketScratch) { sync.MarkSent(tick); sync.ClearDirty(); }
    }

    private void FlushUnreliableFull(
        NetworkObject obj, NetworkBehaviour behaviour, SyncBase sync, uint tick)
    {
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.State);
        w.WritePackedInt32(obj.ObjectId);
        w.WriteByte(behaviour.ComponentIndex);
        w.WriteByte((byte)WireFlags.UnreliableKeyframe);
        w.WriteUInt32(sync.Revision);
        w.WriteByte(1);
        w.WriteByte(sync.SyncIndex);
        sync.WriteFull(w);
        // Passing the sync makes the send skip connections for which HasAcknowledged reports true.
        SendSyncToRecipients(obj, sync.Settings.ReadPermission, Channel.Unreliable, w, sync);
        // The sync stays dirty after sending. It is cleared only once all recipients acknowledge,
        // so it is resent on later ticks as ShouldSend allows.
        sync.MarkSent(tick);
    }

    private bool AllCurrentRecipientsAcknowledged(NetworkObject obj, SyncBase sync)
    {
        foreach (var conn in CandidateConnections(obj))
            if (CanReceiveSync(obj, conn, sync.Settings.ReadPermission) &&
                !sync.HasAcknowledged(conn.ClientId))
                return false;
        return true;
    }

    private int SendSyncToRecipients(NetworkObject obj, ReadPermission permission, Channel channel, Writer writer, SyncBase? skipAcknowledged = null)
    {
        int sent = 0;
        foreach (var conn in CandidateConnections(obj))
        {
            if (!CanReceiveSync(obj, conn, permission)) continue;
            if (skipAcknowledged != null && skipAcknowledged.HasAcknowledged(conn.ClientId)) continue;
            _m.TransportManager.SendToClient(channel, writer, conn.ClientId);
            sent++;
        }
        return sent;
    }

    private bool CanReceiveSync(NetworkObject obj, NetworkConnection connection, ReadPermission permission)
    {
        if (!IsObserving(obj, connection)) return false;
        return HasReadPermission(obj, connection, permission);
    }

    private static bool HasReadPermission(
        NetworkObject obj, NetworkConnection connection, ReadPermission permission) => permission switch
    {
        ReadPermission.OwnerOnly => ReferenceEquals(obj.Owner, connection),
        ReadPermission.ExcludeOwner => !ReferenceEquals(obj.Owner, connection),
        _ => true,
    };

    private void HandleSyncAck(NetworkConnection conn, Reader r, Channel channel)
    {
        int objectId = r.ReadPackedInt32();
        byte componentIndex = r.ReadByte();
        byte syncIndex = r.ReadByte();
        uint revision = r.ReadUInt32();
        // Revision 0 is never a valid acknowledgement, and trailing bytes make the whole packet
        // invalid.
        if (revision == 0 || r.Remaining != 0)
            throw new InvalidDataException($"Invalid SyncAck payload (revision={revision}, trailing={r.Remaining}).");
        if (!_spawned.TryGetValue(objectId, out var obj))
            throw new InvalidDataException($"SyncAck references unknown object {objectId}.");
        var behaviour = obj.BehaviourAt(componentIndex) ??
            throw new InvalidDataException($"SyncAck references unknown component {objectId}.{componentIndex}.");
        if (syncIndex >= behaviour.Syncs.Count)
            throw new InvalidDataException($"SyncAck references unknown sync {objectId}.{componentIndex}.{syncIndex}.");
        var sync = behaviour.Syncs[syncIndex];
        // Only unreliable syncs take acknowledgements. For an authenticated peer this exception is
        // only counted and the connection stays open.
        if (sync.Settings.Channel != Channel.Unreliable)
            throw new InvalidDataException($"Connection {conn.ClientId} may not acknowledge sync {objectId}.{componentIndex}.{syncIndex}.");
        // An acknowledgement from a connection that currently cannot receive the sync is ignored
        // without error, for example after it lost read permission on an ownership change.
        if (!CanReceiveSync(obj, conn, sync.Settings.ReadPermission)) return;
        sync.Acknowledge(conn.ClientId, revision);
    }

    private bool IsObserving(NetworkObject obj, NetworkConnection conn)
    {
        if (!conn.IsAuthenticated) return false;
        // Without culling, observing means being among the candidate connections, matched by
        // client id with a linear scan.
        if (CullingActive) return obj.Observers.Contains(conn.ClientId);
        foreach (var c in CandidateConnections(obj)) if (c.ClientId == conn.ClientId) return true;
        return false;
    }

    private void HandleServerRpc(NetworkConnection conn, Reader r)
    {
        int objectId = r.ReadPackedInt32();
        byte component = r.ReadByte();
        uint hash = r.ReadUInt32();
        if (_spawned.TryGetValue(objectId, out var obj))
            obj.BehaviourAt(component)?.TryInvokeServerRpc(
                hash, r, conn, IsObserving(obj, conn));
    }

    /// <summary>
    /// ObserversRpc is transport only: it never writes or dirties the syncs it
    /// observes. The optional late-join buffer contains only this call.
    /// </summary>
    internal void SendObserversRpc(
        NetworkObject obj, byte component, uint hash, Writer args, Channel channel,
        bool excludeOwner, bool bufferLast)
    {
        using (var w = _m.Writers.Retrieve())
        {
            w.WriteByte((byte)PacketId.ObserversRpc);
            w.WritePackedInt32(obj.ObjectId);
            w.WriteByte(component);
            w.WriteUInt32(hash);
            w.WriteRaw(args.GetArraySegment());
            // -1 is the no-exclusion value, so excludeOwner on an ownerless object excludes
            // nobody.
            SendToObservers(obj, channel, w, excludeOwner ? obj.Owner?.ClientId ?? -1 : -1);
            // The complete packet, header included, is buffered after the live send.
            // SpawnObjectFor replays it to late observers byte for byte.
            if (bufferLast) obj.BufferRpc(component, hash, w.ToArray(), excludeOwner);
        }
    }

    internal void SendTargetRpc(
        NetworkConnection target, NetworkObject obj, byte component, uint hash,
        Writer args, Channel channel)
    {
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.TargetRpc);
        w.WritePackedInt32(obj.ObjectId);
        w.WriteByte(component);
        w.WriteUInt32(hash);
        w.WriteRaw(args.GetArraySegment());
        _m.TransportManager.SendToClient(channel, w, target.ClientId);
    }

    private void SendToObservers(NetworkObject obj, Channel channel, Writer w,
        int excludeConnectionId = -1)
    {
        if (CullingActive)
        {
            // Observer ids are checked against _clients and authentication before each send, so
            // ids with no live registration are skipped.
            foreach (int id in obj.Observers)
                if (id != excludeConnectionId && _clients.TryGetValue(id, out var observer) && observer.IsAuthenticated)
                    _m.TransportManager.SendToClient(channel, w, observer.ClientId);
        }
        else
        {
            foreach (var conn in CandidateConnections(obj))
                if (conn.ClientId != excludeConnectionId && conn.IsAuthenticated)
                    _m.TransportManager.SendToClient(channel, w, conn.ClientId);
        }
    }
}
