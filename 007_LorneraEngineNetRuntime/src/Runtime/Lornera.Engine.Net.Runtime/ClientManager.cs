/*
 * Runs the client side of a networked session: it subscribes to a transport, sends an Auth packet
 * once the local connection starts, and treats any inbound packet other than Welcome or Disconnect
 * as a protocol error until a Welcome authenticates the session. Inbound packets are dispatched by
 * their first byte to handlers that create, update, reassign and destroy replicated objects kept
 * in a dictionary keyed by object id. Per-sync revisions drop stale unreliable snapshots and drive
 * acknowledgements, and references to objects not yet spawned are deferred as fixups. A post-tick
 * ping measures round-trip time and, when not hosting, steps the local tick toward the estimated
 * server tick. Stopping, or a transport stop, resets all session state.
 */
using System.Diagnostics;
using Lornera.Engine.Net.Abstractions;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Serves as the reader context for every inbound packet, except while a spawn is parsed, when a
/// SpawnReferenceResolver takes its place.
/// </summary>
public sealed class ClientManager : INetworkReferenceResolver
{
    /// <summary>
    /// Bounds both the fixups committed across the whole connection and the fixups one spawn may
    /// stage.
    /// </summary>
    internal const int MaxPendingReferenceFixups = 1024;

    private readonly NetworkManager _m;
    /// <summary>
    /// Kept equal to the total number of entries across all lists in _pendingReferenceFixups; every
    /// add or remove of an entry adjusts it.
    /// </summary>
    private int _pendingReferenceFixupCount;
    internal ClientManager(NetworkManager m) { _m = m; }

    public Exception? LastError { get; private set; }
    public bool IsStarted { get; private set; }
    public bool IsAuthenticated { get; private set; }
    public NetworkConnection? LocalConnection { get; private set; }
    public IReadOnlyDictionary<int, NetworkObject> Spawned => _spawned;
    public int PendingReferenceFixupCount => _pendingReferenceFixupCount;

    /// <summary>
    /// Only objects already in the spawned dictionary resolve here; an id not yet spawned yields
    /// null, with no deferral.
    /// </summary>
    NetworkObject? INetworkReferenceResolver.ResolveNetworkObject(int objectId) =>
        _spawned.TryGetValue(objectId, out NetworkObject? obj) ? obj : null;

    /// <summary>
    /// Only the local connection can be resolved; any other client id yields null.
    /// </summary>
    NetworkConnection? INetworkReferenceResolver.ResolveNetworkConnection(int clientId) =>
        LocalConnection?.ClientId == clientId ? LocalConnection : null;

    public event Action? OnAuthenticated;
    public event Action? OnDisconnected;

    // ----- Connection lifecycle -----

    public void StartConnection()
    {
        // A second call while started does nothing. The reset runs without notification, so
        // OnDisconnected is not raised when a new connection starts.
        if (IsStarted) return;
        _m.PrepareContractForStart();
        LastError = null;
        ResetSessionState(notifyDisconnected: false);
        var t = _m.TransportManager.Transport!;
        // Handlers are attached before the transport starts, so state and data events raised
        // during the start reach them.
        Subscribe(t);
        // Set before calling the transport; if the transport reports failure, both this flag and
        // the subscription are rolled back.
        IsStarted = true;
        if (!t.StartConnection(false)) { IsStarted = false; Unsubscribe(t); }
    }

    private void Subscribe(ITransport transport)
    {
        // The flag makes Subscribe and Unsubscribe idempotent, so handlers are never attached
        // twice.
        if (_subscribed) return;
        transport.OnClientReceivedData += HandleData;
        transport.OnLocalConnectionState += HandleLocalState;
        _m.Time.OnPostTick += SendPingIfDue;
        _subscribed = true;
    }

    private void Unsubscribe(ITransport transport)
    {
        if (!_subscribed) return;
        transport.OnClientReceivedData -= HandleData;
        transport.OnLocalConnectionState -= HandleLocalState;
        _m.Time.OnPostTick -= SendPingIfDue;
        _subscribed = false;
    }

    public void StopConnection()
    {
        // Unsubscribing first means a Stopped state event raised by the transport stop does not
        // run HandleLocalState and reset a second time.
        var t = _m.TransportManager.Transport!;
        Unsubscribe(t);
        try
        {
            if (IsStarted) t.StopConnection(false);
        }
        finally
        {
            IsStarted = false;
            ResetSessionState(notifyDisconnected: true);
        }
    }

    private void SendPingIfDue()
    {
        // No pings before Welcome. The counter is advanced on each post-tick, so a ping goes out
        // on every 15th tick: ticks 1 to 14 return early, and tick 15 sends and resets the
        // counter.
        if (!IsAuthenticated) return;
        if (++_ticksSincePing < PingIntervalTicks) return;
        _ticksSincePing = 0;

        uint currentTick = _m.Time.Tick;
        // Expired pings are dropped first; if 16 are still pending, the oldest is evicted so the
        // map never grows past MaxPendingPingCount.
        ExpirePendingPings(currentTick);
        if (_pendingPings.Count >= MaxPendingPingCount)
            RemoveOldestPendingPing(currentTick);

        uint id = _nextPingId++;
        // The stopwatch time is used to measure RTT when the pong arrives; the tick is used only
        // for expiry and eviction.
        _pendingPings[id] = new PendingPing(_pingClock.Elapsed.TotalSeconds, currentTick);
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Ping);
        w.WriteUInt32(id);
        w.WriteDouble(_m.Time.RoundTripTime); // client's RTT shared with the server
        _m.TransportManager.SendToServer(Channel.Unreliable, w);
    }

    private void HandlePong(Reader r)
    {
        // Both fields are read before the lookup. A pong whose id is unknown, expired or evicted
        // is ignored.
        uint pingId = r.ReadUInt32();
        uint serverTick = r.ReadUInt32();
        if (!_pendingPings.Remove(pingId, out PendingPing pending)) return;

        // Measure RTT with a local monotonic clock.
        double elapsed = _pingClock.Elapsed.TotalSeconds - pending.SentSeconds;
        // Clamped so SetRoundTripTime is never given a negative sample.
        if (elapsed < 0) elapsed = 0;
        _m.Time.SetRoundTripTime(elapsed);
        // Copies the value the time manager reports after the update, not the raw sample.
        if (LocalConnection != null) LocalConnection.RoundTripTime = _m.Time.RoundTripTime;

        // Network tick alignment while running as a pure (non-host) client.
        // When also hosting, this node IS the server (its LocalConnection is the
        // loopback the server pongs), so tick alignment is skipped.
        bool isPureClient = !_m.Server.IsStarted;
        if (isPureClient)
        {
            // Example: a half RTT of 0.05 s with a tick delta of 1/60 s rounds to 3 ticks. The
            // result is then clamped into the uint range.
            double halfRttInTicks = Math.Round(_m.Time.HalfRoundTripTime / _m.Time.TickDelta);
            uint d = halfRttInTicks <= 0d ? 0u
                : halfRttInTicks >= uint.MaxValue ? uint.MaxValue
                : (uint)halfRttInTicks;
            // Wraps like the ticks themselves. Example: server tick 1000 plus 3 gives 1003; a
            // local tick of 1001 is behind, so it moves to 1002. There is at most one step per
            // pong, so correction is gradual.
            uint estimatedServerTick = serverTick + d;

            if (IsNewerRevision(estimatedServerTick, _m.Time.Tick))
                _m.Time.Tick++; // behind the server; catch up
            else if (IsNewerRevision(_m.Time.Tick, estimatedServerTick))
                _m.Time.Tick--; // ahead of the server; catch down
        }
    }

    /// <summary>Expire pending pings older than the lifetime.</summary>
    private void ExpirePendingPings(uint currentTick)
    {
        // Iterates over a copy, so entries can be removed inside the loop.
        foreach (var (pingId, pending) in _pendingPings.ToArray())
        {
            // Unsigned subtraction: current 200 with sent 50 gives an age of 150, which is at
            // least 120 and expires. Sent 201 with current 200 wraps to a huge age, meaning the
            // ping was stamped ahead of the current tick (the tick moved backwards), so it is
            // kept.
            uint ageTicks = currentTick - pending.SentTick;
            if (ageTicks < uint.MaxValue / 2 && ageTicks >= PendingPingLifetimeTicks)
                _pendingPings.Remove(pingId);
        }
    }

    private void RemoveOldestPendingPing(uint currentTick)
    {
        uint oldestPingId = 0;
        uint oldestAge = 0;
        bool found = false;

        foreach (var (pingId, pending) in _pendingPings)
        {
            uint age = currentTick - pending.SentTick;
            // A ping stamped ahead of the current tick counts as age 0, which makes it the least
            // likely to be evicted. Because the comparison is strict, the first entry met among
            // equal ages wins.
            if (age >= uint.MaxValue / 2) age = 0;
            if (!found || age > oldestAge)
            {
                found = true;
                oldestPingId = pingId;
                oldestAge = age;
            }
        }

        if (found)
            _pendingPings.Remove(oldestPingId);
    }

    private void HandleLocalState(LocalConnectionStateArgs a)
    {
        // Events for the server side of the same transport are ignored.
        if (a.AsServer) return;
        if (a.State == LocalConnectionState.Stopped)
        {
            Unsubscribe(_m.TransportManager.Transport!);
            IsStarted = false;
            ResetSessionState(notifyDisconnected: true);
        }
        else if (a.State == LocalConnectionState.Started)
        {
            // Once connected, the client announces itself with the contract hash and auth payload
            // on the reliable channel; the session stays unauthenticated until Welcome arrives.
            using var w = _m.Writers.Retrieve();
            w.WriteByte((byte)PacketId.Auth);
            w.WriteUInt32(_m.ContractHash);
            w.WriteBytes(_m.AuthPayload);
            _m.TransportManager.SendToServer(Channel.Reliable, w);
        }
    }

    /// <summary>
    /// A server Disconnect goes through the normal stop path, which resets state and raises
    /// OnDisconnected if the session was authenticated.
    /// </summary>
    private void HandleDisconnect() => StopConnection();

    // ----- Inbound dispatch -----

    private void HandleData(ClientReceivedData d)
    {
        // The reader is disposed in the finally block whatever the handler does.
        var r = _m.Readers.Retrieve(d.Data);
        r.Context = this;
        // Nullable, so the catch block can tell whether the id byte was read before the failure.
        PacketId? packetId = null;
        try
        {
            packetId = (PacketId)r.ReadByte();
            // Before Welcome, any other packet id throws. The exception is only recorded, and the
            // connection stays up.
            if (!IsAuthenticated &&
                packetId.Value is not PacketId.Welcome and not PacketId.Disconnect)
            {
                throw new InvalidDataException(
                    $"Received packet {(byte)packetId.Value} before Welcome; only Welcome or Disconnect is allowed.");
            }

            switch (packetId.Value)
            {
                case PacketId.Welcome:    HandleWelcome(r); break;
                case PacketId.Broadcast:  HandleBroadcast(r); break;
                case PacketId.Spawn:      HandleSpawn(r); break;
                case PacketId.Despawn:    HandleDespawn(r); break;
                case PacketId.SyncUpdate:    HandleSync(r, d.Channel); break;
                case PacketId.OwnershipChange: HandleOwnershipChange(r); break;
                case PacketId.Reconcile:  HandleReconcile(r); break;
                case PacketId.Pong:       HandlePong(r); break;
                case PacketId.Disconnect:
                    if (r.Remaining != 0)
                        throw new InvalidDataException(
                            $"Disconnect contains {r.Remaining} trailing byte(s).");
                    HandleDisconnect(); break;
                case PacketId.ObserversRpc:
                case PacketId.TargetRpc:  HandleClientRpc(r); break;
                    // unknown -> ignore (forward compatible)
            }
        }
        catch (Exception ex)
        {
            // Exceptions are not rethrown. For packet kinds outside the list below, such as
            // Broadcast, Despawn, Pong or RPCs, the error is only recorded and the session
            // continues.
            LastError = ex;
            // An update packet whose payload cannot be applied can no longer be
            // distinguished from current state by revision alone when a resend
            // arrives. Stop acknowledging it so the server keeps resending. A
            // reliable spawn or ownership-grant failure has the same property:
            // duplicate complete snapshots must not be ACKed after a failed
            // attempt, or the server can treat an unobserved baseline as current.
            // A repeated Welcome also ends the session.
            if (IsAuthenticated &&
                packetId is PacketId.Welcome or PacketId.Spawn or PacketId.SyncUpdate or PacketId.OwnershipChange)
            {
                _syncAckBlocked = true;
                // LastError already holds ex, so the ??= in ResetSessionState keeps it rather than
                // any error thrown by a replica stop. Errors from the stop itself are swallowed.
                try { StopConnection(); } catch { }
            }
        }
        finally { r.Dispose(); }
    }

    private void HandleWelcome(Reader r)
    {
        // A duplicate Welcome throws here; because IsAuthenticated is already true, HandleData
        // then stops the connection.
        if (IsAuthenticated)
            throw new InvalidDataException("Received more than one Welcome for a connection.");
        // All fields are validated before any state changes, so a malformed Welcome leaves the
        // session unauthenticated.
        int connectionId = r.ReadPackedInt32();
        uint tick = r.ReadUInt32();
        if (connectionId <= 0)
            throw new InvalidDataException($"Welcome contains invalid connection id {connectionId}.");
        if (r.Remaining != 0)
            throw new InvalidDataException($"Welcome contains {r.Remaining} trailing byte(s).");
        // Adopts the server tick and re-enables sync processing, which ResetSessionState had
        // blocked.
        _m.Time.Tick = tick;
        _syncAckBlocked = false;
        // The connection is created before IsAuthenticated flips and the event fires, so
        // OnAuthenticated handlers can see it.
        LocalConnection = new NetworkConnection(connectionId)
        { IsLocalClient = true, IsAuthenticated = true };
        IsAuthenticated = true;
        OnAuthenticated?.Invoke();
    }

    private void ResetSessionState(bool notifyDisconnected)
    {
        // Captured so OnDisconnected fires only for a session that had authenticated.
        bool wasAuthenticated = IsAuthenticated;
        IsAuthenticated = false;
        if (LocalConnection is not null) LocalConnection.IsAuthenticated = false;
        LocalConnection = null;
        // Sync updates and acks stay blocked until the next Welcome.
        _syncAckBlocked = true;
        _appliedSyncRevisions.Clear();
        ClearPendingReferenceFixups();
        _pendingPings.Clear();
        _ticksSincePing = 0;

        Exception? shutdownError = null;
        // Every replica's stop runs even if some throw. The first error is kept, and it reaches
        // LastError only if no earlier error is recorded. The dictionary is cleared after the
        // loop, not during it.
        foreach (var obj in _spawned.Values)
        {
            try { obj.InvokeStop(); }
            catch (Exception ex) { shutdownError ??= ex; }
        }
        _spawned.Clear();
        LastError ??= shutdownError;
        if (notifyDisconnected && wasAuthenticated) OnDisconnected?.Invoke();
    }

    // ----- Messaging -----

    public void RegisterBroadcast<T>(NetworkMessageDeserializer<T> deserialize, Action<T> handler)
        where T : INetworkMessage<T>
    {
        // The first registration for a message type fixes its deserializer; later registrations
        // for the same type only add handlers, and their deserialize argument is not used.
        uint id = BroadcastId<T>.Value;
        if (!_broadcasts.TryGetValue(id, out var recv))
            _broadcasts[id] = recv = new BroadcastReceiver(r => deserialize(r));
        recv.Handlers.Add(msg => handler((T)msg!));
    }

    private void HandleBroadcast(Reader r)
    {
        uint id = r.ReadUInt32();
        // An unregistered broadcast id is ignored. Handlers run in registration order.
        if (_broadcasts.TryGetValue(id, out var recv)) recv.Invoke(r);
    }

    public void Broadcast<T>(T message, Channel channel = Channel.Reliable) where T : INetworkMessage<T>
    {
        // Same layout that HandleBroadcast reads: the packet id byte, the uint32 broadcast id,
        // then the message body.
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Broadcast);
        w.WriteUInt32(BroadcastId<T>.Value);
        message.Serialize(w);
        _m.TransportManager.SendToServer(channel, w);
    }

    // ----- Spawn / Despawn -----

    private void HandleSpawn(Reader r)
    {
        // Layout: prefab id, packed object id, packed owner id, then for each behaviour and each
        // of its syncs a presence flag (followed by a revision and full value when set), then that
        // behaviour's prediction baseline. No trailing bytes are allowed.
        ushort prefabId = r.ReadUInt16();
        int objectId = r.ReadPackedInt32();
        int ownerId = r.ReadPackedInt32();

        // A duplicate spawn throws. Since the session is authenticated, HandleData then stops the
        // connection.
        if (_spawned.ContainsKey(objectId))
            throw new InvalidDataException($"Received duplicate spawn for object {objectId}.");

        var obj = _m.Prefabs.Create(prefabId);
        // The prefab factory must return a fresh object; a live identity is rejected before any
        // field is assigned.
        if (obj.HasLiveNetworkIdentity)
            throw new InvalidDataException(
                $"Prefab {prefabId} returned an object that already has a live network identity.");
        obj.PrefabId = prefabId; obj.ObjectId = objectId; obj.Manager = _m;
        obj.InitializeBehaviours();
        // Owner id 0 means no owner. Ownership can only match once a Welcome has created
        // LocalConnection.
        bool isOwner = ownerId != 0 && LocalConnection is not null && ownerId == LocalConnection.ClientId;

        // Parse every sync completely before exposing the object. A malformed
        // spawn must not leave a half-applied, tick-registered replica behind.
        var appliedRevisions = new List<(SyncRevisionKey Key, uint Revision)>();
        // During parsing, the new object resolves by its own id, and references to objects not yet
        // spawned are staged here instead of failing.
        var resolver = new SpawnReferenceResolver(this, obj);
        // Restored in the finally block, so the rest of HandleData sees its original context.
        object? previousReferenceContext = r.Context;
        r.Context = resolver;
        try
        {
            foreach (var comp in obj.Behaviours)
            {
                foreach (var sync in comp.Syncs)
                {
                    bool hasValue = r.ReadBool();
                    // The presence flag must match read permission. Example: an OwnerOnly sync on
                    // a replica the client does not own must be absent.
                    bool shouldHave = HasReadPermission(sync.Settings.ReadPermission, isOwner);
                    if (hasValue != shouldHave)
                        throw new InvalidDataException(
                            $"Spawn visibility mismatch for {objectId}.{comp.ComponentIndex}.{sync.SyncIndex}.");
                    if (!hasValue) continue;
                    uint revision = r.ReadUInt32();
                    sync.ReadFull(r);
                    // Revisions are buffered and recorded only after the whole parse succeeds.
                    appliedRevisions.Add((new SyncRevisionKey(objectId, comp.ComponentIndex,
                        sync.SyncIndex), revision));
                }
                comp.ReadPredictionBaseline(r, isOwner);
            }
            if (r.Remaining != 0)
                throw new InvalidDataException(
                    $"Spawn for object {objectId} has {r.Remaining} trailing byte(s).");
            // Only still-active staged fixups count against the remaining global budget. Example:
            // 1000 committed plus 30 staged exceeds 1024 and throws.
            EnsureReferenceFixupCapacity(resolver.ActiveFixupCount);
        }
        catch
        {
            // On a parse failure the replica is never added to the spawned dictionary: staged
            // fixups are cancelled, the replica is stopped, and the error is rethrown.
            resolver.CancelStagedFixups();
            try { obj.InvokeStop(); } catch { }
            throw;
        }
        finally { r.Context = previousReferenceContext; }

        // The replica is registered and its revisions are recorded before start, so StartClient
        // code can already find it.
        _spawned[objectId] = obj;
        foreach (var (key, revision) in appliedRevisions)
            _appliedSyncRevisions[key] = revision;

        try
        {
            obj.InvokeStartClient(isOwner);
            // The replica becomes referenceable only after lifecycle and the
            // parent's own parse have succeeded. Both the source and target
            // must still be live when each deferred assignment runs.
            CommitReferenceFixups(resolver);
            // First commits this object's own deferred references, then runs the references that
            // earlier replicas deferred onto this object's id.
            ResolveReferenceFixups(objectId, obj);
        }
        catch
        {
            // Undoes registration, revisions and any fixups that involve this object before
            // stopping it and rethrowing.
            resolver.CancelStagedFixups();
            _spawned.Remove(objectId);
            RemoveAppliedSyncRevisions(objectId);
            RemoveReferenceFixupsForObject(objectId);
            try { obj.InvokeStop(); } catch { }
            throw;
        }
    }

    private void HandleDespawn(Reader r)
    {
        int objectId = r.ReadPackedInt32();
        try
        {
            // An unknown id is a no-op, but the cleanup below runs regardless, even if the stop
            // throws.
            if (_spawned.Remove(objectId, out var obj)) obj.InvokeStop();
        }
        finally
        {
            RemoveReferenceFixupsForObject(objectId);
            RemoveAppliedSyncRevisions(objectId);
        }
    }

    private void EnsureReferenceFixupCapacity(int additionalCount)
    {
        // Written as a subtraction so that adding to the current count cannot overflow. Negative
        // counts are rejected too.
        if (additionalCount < 0 ||
            additionalCount > MaxPendingReferenceFixups - _pendingReferenceFixupCount)
        {
            throw new InvalidDataException(
                $"Client unresolved network references exceed the bounded limit of {MaxPendingReferenceFixups}.");
        }
    }

    /// <summary>
    /// Registrations disposed during parsing or start are inactive and skipped. Marking the rest as
    /// committed lets Dispose find them in their target's list and remove them.
    /// </summary>
    private void CommitReferenceFixups(SpawnReferenceResolver resolver)
    {
        foreach (var registration in resolver.TakeStagedFixups())
        {
            if (!registration.IsActive) continue;
            if (!_pendingReferenceFixups.TryGetValue(registration.TargetObjectId, out var fixups))
                _pendingReferenceFixups[registration.TargetObjectId] = fixups = [];
            registration.MarkCommitted();
            fixups.Add(registration);
            _pendingReferenceFixupCount++;
        }
    }

    private void ResolveReferenceFixups(int targetObjectId, NetworkObject target)
    {
        // The whole list is removed, and the count lowered, before any callback runs. Detaching
        // clears IsCommitted, so a Dispose during a callback does not search a list that is gone.
        if (!_pendingReferenceFixups.Remove(targetObjectId, out var fixups)) return;
        _pendingReferenceFixupCount -= fixups.Count;
        foreach (var fixup in fixups)
            fixup.DetachFromPendingCollection();

        int index = 0;
        try
        {
            for (; index < fixups.Count; index++)
            {
                // Apply only if the registered source replica is still alive
                // and is still the same instance.
                var fixup = fixups[index];
                // The reference check also rejects a different instance that has since been
                // spawned under the same id.
                if (_spawned.TryGetValue(fixup.SourceObjectId, out var current) &&
                    current == fixup.SourceObject)
                {
                    fixup.Complete(target);
                }
                else
                {
                    fixup.CancelDetached();
                }
            }
        }
        finally
        {
            // An unexpected exception from one assignment must not prevent the
            // remaining popped callbacks from being cancelled.
            while (index < fixups.Count) fixups[index++].CancelDetached();
        }
    }

    /// <summary>
    /// Reached through Dispose. A committed registration is removed from its list and from the
    /// count, and an emptied list is dropped; every active registration ends up cancelled.
    /// </summary>
    private void CancelReferenceFixup(ReferenceFixupRegistration registration)
    {
        if (!registration.IsActive) return;
        if (registration.IsCommitted &&
            _pendingReferenceFixups.TryGetValue(registration.TargetObjectId, out var fixups) &&
            fixups.Remove(registration))
        {
            _pendingReferenceFixupCount--;
            if (fixups.Count == 0)
                _pendingReferenceFixups.Remove(registration.TargetObjectId);
        }
        registration.CancelDetached();
    }

    private void RemoveReferenceFixupsForObject(int objectId)
    {
        // Iterates over a copy, because lists are removed from the dictionary inside the loop.
        foreach (var (targetObjectId, fixups) in _pendingReferenceFixups.ToArray())
        {
            if (targetObjectId == objectId)
            {
                // A vanished target can never authoritatively resolve these
                // publications. Leaving them in the staged pool would consume
                // the global bound for the rest of the connection.
                _pendingReferenceFixups.Remove(targetObjectId);
                _pendingReferenceFixupCount -= fixups.Count;
                foreach (var fixup in fixups) fixup.CancelDetached();
                continue;
            }

            // Walks backwards so RemoveAt does not skip entries. Only fixups whose source is the
            // removed object are dropped.
            for (int i = fixups.Count - 1; i >= 0; i--)
            {
                var fixup = fixups[i];
                if (fixup.SourceObjectId != objectId) continue;
                fixups.RemoveAt(i);
                _pendingReferenceFixupCount--;
                fixup.CancelDetached();
            }
            if (fixups.Count == 0) _pendingReferenceFixups.Remove(targetObjectId);
        }
    }

    /// <summary>
    /// Used by the reset path: every registration is deactivated and the count returns to zero.
    /// </summary>
    private void ClearPendingReferenceFixups()
    {
        foreach (var fixups in _pendingReferenceFixups.Values)
            foreach (var fixup in fixups)
                fixup.CancelDetached();
        _pendingReferenceFixups.Clear();
        _pendingReferenceFixupCount = 0;
    }

    /// <summary>
    /// While blocked, sync packets are ignored entirely, not just left unacknowledged. Header
    /// layout: packed object id, component byte, mode byte, uint32 revision, delta count byte.
    /// </summary>
    internal void HandleSync(Reader r, Channel channel = Channel.Unreliable)
    {
        if (_syncAckBlocked) return;

        try
        {
            int objectId = r.ReadPackedInt32();
            byte comp = r.ReadByte();
            var mode = (SyncUpdateMode)r.ReadByte();
            uint updateRevision = r.ReadUInt32();
            byte count = r.ReadByte();
            // An update for an object not spawned here is dropped quietly, without reading the
            // rest of the packet.
            if (!_spawned.TryGetValue(objectId, out var obj)) return;
            var behaviour = obj.BehaviourAt(comp)
                ?? throw new InvalidDataException($"SyncUpdate for unknown component {objectId}.{comp}");
            if (count == 0)
                throw new InvalidDataException($"SyncUpdate for {objectId}.{comp} contains no sync deltas");

            // Full unreliable updates carry the server's per-sync authority
            // revision. Ignore duplicates & out-of-order resends.
            if (mode == SyncUpdateMode.UnreliableFull)
            {
                // An unreliable full update carries exactly one sync and a nonzero revision. Zero
                // is the value required of reliable updates.
                if (count != 1 || updateRevision == 0u)
                    throw new InvalidDataException(
                        $"Invalid unreliable SyncUpdate header for {objectId}.{comp} " +
                        $"(channel={channel}, count={count}, revision={updateRevision}).");
            }
            else if (mode == SyncUpdateMode.Reliable)
            {
                // Reliable deltas must arrive on the reliable channel and carry revision zero,
                // because they are not revision-tracked.
                if (channel != Channel.Reliable || updateRevision != 0u)
                    throw new InvalidDataException(
                        $"Invalid reliable SyncUpdate header for {objectId}.{comp} " +
                        $"(channel={channel}, revision={updateRevision}).");
            }
            else
            {
                throw new InvalidDataException(
                    $"SyncUpdate for {objectId}.{comp} has unknown mode {(byte)mode}.");
            }

            SyncRevisionKey? acknowledgedSync = null;
            for (int i = 0; i < count; i++)
            {
                byte sync = r.ReadByte();
                if (sync >= behaviour.Syncs.Count)
                    throw new InvalidDataException($"SyncUpdate for unknown sync {objectId}.{comp}.{sync}");
                var syncRef = behaviour.Syncs[sync];
                if (mode == SyncUpdateMode.UnreliableFull)
                {
                    if (syncRef.Settings.Channel != Channel.Unreliable)
                        throw new InvalidDataException(
                            $"Unreliable full update targeted reliable sync {objectId}.{comp}.{sync}.");
                    // Returns without acknowledging, so the server keeps resending until the
                    // ownership snapshot arrives.
                    if (!HasReadPermission(syncRef.Settings.ReadPermission, obj.IsOwner))
                        return; // authority changed; the ownership packet is the next state
                    var key = new SyncRevisionKey(objectId, comp, sync);
                    // Example: with 7 recorded, revision 7 is re-acknowledged only, 5 is dropped
                    // silently, and 8 is applied. With no revision recorded, any nonzero revision
                    // applies.
                    if (_appliedSyncRevisions.TryGetValue(key, out uint current))
                    {
                        if (updateRevision == current)
                        {
                            // Duplicate resend: confirm it, but do not apply it.
                            SendSyncAck(key, updateRevision);
                            return;
                        }
                        if (!IsNewerRevision(updateRevision, current))
                            return; // out-of-order older snapshot
                    }
                    syncRef.ReadUnreliableFull(r);
                    _appliedSyncRevisions[key] = updateRevision;
                    acknowledgedSync = key;
                }
                else
                {
                    if (syncRef.Settings.Channel != Channel.Reliable)
                        throw new InvalidDataException(
                            $"Reliable delta targeted unreliable sync {objectId}.{comp}.{sync}.");
                    if (!HasReadPermission(syncRef.Settings.ReadPermission, obj.IsOwner))
                        throw new InvalidDataException(
                            $"SyncUpdate targeted unreadable sync {objectId}.{comp}.{sync}.");
                    // Reliable deltas are not revision-tracked and get no SyncAck.
                    syncRef.ReadDelta(r);
                }
            }
            if (r.Remaining != 0)
                throw new InvalidDataException(
                    $"SyncUpdate for {objectId}.{comp} has {r.Remaining} trailing byte(s).");

            // The ack is sent only after the whole packet, including the trailing-byte check, has
            // been validated.
            if (acknowledgedSync is { } ackKey)
                SendSyncAck(ackKey, updateRevision);
        }
        catch
        {
            // Any failure blocks all later sync processing and acks until the next Welcome. The
            // rethrow lets HandleData record the error and stop the session.
            _syncAckBlocked = true;
            throw;
        }
    }

    /// <summary>Acknowledge an applied unreliable full snapshot so the server
    /// stops resending it.</summary>
    private void SendSyncAck(SyncRevisionKey key, uint revision)
    {
        // Rechecked here, so no ack leaves once sync processing is blocked.
        if (!IsAuthenticated || _syncAckBlocked) return;
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.SyncAck);
        w.WritePackedInt32(key.ObjectId);
        w.WriteByte(key.ComponentIndex);
        w.WriteByte(key.SyncIndex);
        w.WriteUInt32(revision);
        _m.TransportManager.SendToServer(Channel.Unreliable, w);
    }

    /// <summary>
    /// Wrap-aware serial comparison. Example: candidate 2 against 4294967295 differs by 3, so it is
    /// newer. A difference of exactly 2^31 becomes int.MinValue and counts as newer in neither
    /// direction.
    /// </summary>
    private static bool IsNewerRevision(uint candidate, uint current)
    {
        if (candidate == current) return false;
        return (int)(candidate - current) > 0;
    }

    private void RemoveAppliedSyncRevisions(int objectId)
    {
        // Keys are copied to an array before any are removed from the dictionary.
        foreach (var key in _appliedSyncRevisions.Keys
            .Where(key => key.ObjectId == objectId)
            .ToArray())
        {
            _appliedSyncRevisions.Remove(key);
        }
    }

    private void HandleOwnershipChange(Reader r)
    {
        // Layout matches the spawn body after the prefab id. An unknown object id returns before
        // the rest is read.
        int objectId = r.ReadPackedInt32();
        int ownerId = r.ReadPackedInt32();
        if (!_spawned.TryGetValue(objectId, out var obj)) return;

        bool isOwner = ownerId != 0 && LocalConnection is not null && ownerId == LocalConnection.ClientId;
        bool changed = obj.IsOwner != isOwner;
        // Set before the syncs are read, so later HandleSync permission checks use the new
        // ownership.
        obj.IsOwner = isOwner;
        // Update every behaviour's syncs first, then notify. Otherwise a
        // component handler could read a sibling on the wrong side of the
        // ownership boundary.
        foreach (var comp in obj.Behaviours)
        {
            foreach (var sync in comp.Syncs)
            {
                bool hasValue = r.ReadBool();
                bool shouldHave = HasReadPermission(sync.Settings.ReadPermission, isOwner);
                if (hasValue != shouldHave)
                    throw new InvalidDataException(
                        $"Ownership visibility mismatch for {objectId}.{comp.ComponentIndex}.{sync.SyncIndex}.");
                var key = new SyncRevisionKey(objectId, comp.ComponentIndex, sync.SyncIndex);
                // A granted sync receives a full value and records its revision for later
                // unreliable comparisons. A revoked sync is reset and its revision forgotten, so a
                // later grant starts fresh.
                if (hasValue)
                {
                    uint revision = r.ReadUInt32();
                    sync.ReadUnreliableFull(r);
                    _appliedSyncRevisions[key] = revision;
                }
                else
                {
                    sync.ResetForPermissionRevoked();
                    _appliedSyncRevisions.Remove(key);
                }
            }
            comp.ReadPredictionBaseline(r, isOwner);
        }
        if (r.Remaining != 0)
            throw new InvalidDataException(
                $"Ownership snapshot for object {objectId} has {r.Remaining} trailing byte(s).");
        // The callback runs only when local ownership actually flipped, and only after every sync
        // and baseline is read and the trailing bytes are checked.
        if (changed) obj.InvokeOwnershipClient();
    }

    /// <summary>
    /// Any other permission value is readable by everyone. Example: ExcludeOwner with isOwner true
    /// yields false.
    /// </summary>
    private static bool HasReadPermission(ReadPermission permission, bool isOwner) => permission switch
    {
        ReadPermission.OwnerOnly => isOwner,
        ReadPermission.ExcludeOwner => !isOwner,
        _ => true,
    };

    private void HandleClientRpc(Reader r)
    {
        int objectId = r.ReadPackedInt32();
        byte comp = r.ReadByte();
        uint hash = r.ReadUInt32();
        // An unknown object or component is ignored, and so is the result of the RPC lookup.
        if (_spawned.TryGetValue(objectId, out var obj))
            obj.BehaviourAt(comp)?.TryInvokeClientRpc(hash, r);
    }

    private void HandleReconcile(Reader r)
    {
        int objectId = r.ReadPackedInt32();
        byte comp = r.ReadByte();
        uint tick = r.ReadUInt32();
        // Updates for an unknown object or component are ignored.
        if (_spawned.TryGetValue(objectId, out var obj))
            obj.BehaviourAt(comp)?.ReceiveReconcile(r, tick);
    }

    /// <summary>
    /// The caller's payload is appended raw after the header, on the channel the caller picks.
    /// </summary>
    internal void SendReplicate(int objectId, byte component, Writer payload, Channel channel)
    {
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.Replicate);
        w.WritePackedInt32(objectId);
        w.WriteByte(component);
        w.WriteRaw(payload.GetArraySegment());
        _m.TransportManager.SendToServer(channel, w);
    }

    /// <summary>
    /// Same header as a replicate packet, plus the RPC hash, followed by the raw argument bytes.
    /// </summary>
    internal void SendServerRpc(int objectId, byte component, uint hash, Writer args, Channel channel)
    {
        using var w = _m.Writers.Retrieve();
        w.WriteByte((byte)PacketId.ServerRpc);
        w.WritePackedInt32(objectId);
        w.WriteByte(component);
        w.WriteUInt32(hash);
        w.WriteRaw(args.GetArraySegment());
        _m.TransportManager.SendToServer(channel, w);
    }

    // ----- Broadcast receivers (hash -> readers) -----

    private sealed class BroadcastReceiver
    {
        private readonly Func<Reader, object?> _read;
        public readonly List<Action<object?>> Handlers;
        public BroadcastReceiver(Func<Reader, object?> read) { _read = read; Handlers = new(); }
        /// <summary>
        /// The message is deserialized once per packet, and the same instance goes to every
        /// handler.
        /// </summary>
        public void Invoke(Reader r)
        {
            var msg = _read(r);
            foreach (var h in Handlers) h(msg);
        }
    }

    private readonly record struct PendingPing(double SentSeconds, uint SentTick);

    // ----- Client-side session state -----

    private readonly Dictionary<int, NetworkObject> _spawned = new();
    private readonly Dictionary<uint, BroadcastReceiver> _broadcasts = new();
    private readonly Dictionary<int, List<ReferenceFixupRegistration>> _pendingReferenceFixups = new();
    /// <summary>
    /// Pending pings keyed by ping id, holding at most MaxPendingPingCount entries; an entry leaves
    /// on its pong, on expiry after 120 ticks, on eviction, or on reset.
    /// </summary>
    private readonly Dictionary<uint, PendingPing> _pendingPings = new();
    internal int PendingPingCount => _pendingPings.Count;
    internal bool IsPingPending(uint pingId) => _pendingPings.ContainsKey(pingId);
    private readonly Stopwatch _pingClock = Stopwatch.StartNew();
    /// <summary>
    /// Ids start at 1 and only grow within a connection; they are not reset when the session
    /// resets.
    /// </summary>
    private uint _nextPingId = 1;
    private int _ticksSincePing;
    private const int PingIntervalTicks = 15;
    internal const int MaxPendingPingCount = 16;
    internal const uint PendingPingLifetimeTicks = 2 * 60;

    private readonly record struct SyncRevisionKey(int ObjectId, byte ComponentIndex, byte SyncIndex);
    private readonly Dictionary<SyncRevisionKey, uint> _appliedSyncRevisions = new();
    /// <summary>
    /// StartConnection's reset sets this to true before any session, and only a Welcome clears it.
    /// </summary>
    private bool _syncAckBlocked;
    private bool _subscribed;

    private sealed class SpawnReferenceResolver(
        ClientManager client,
        NetworkObject source) : IDeferredNetworkReferenceResolver
    {
        private readonly List<ReferenceFixupRegistration> _stagedFixups = [];

        /// <summary>
        /// Counts only active registrations, since code reading a value may dispose a registration
        /// it has just received.
        /// </summary>
        public int ActiveFixupCount => _stagedFixups.Count(registration => registration.IsActive);

        /// <summary>
        /// The spawning object resolves by its own id before it appears in the spawned dictionary.
        /// </summary>
        public NetworkObject? ResolveNetworkObject(int objectId) =>
            objectId == source.ObjectId ? source :
            client._spawned.TryGetValue(objectId, out NetworkObject? target) ? target : null;

        public NetworkConnection? ResolveNetworkConnection(int clientId) =>
            client.LocalConnection?.ClientId == clientId ? client.LocalConnection : null;

        public IDisposable DeferNetworkObjectReference(int objectId, Action<NetworkObject> apply)
        {
            ArgumentNullException.ThrowIfNull(apply);
            // Per-spawn cap on staged registrations, counting inactive ones too.
            if (_stagedFixups.Count >= MaxPendingReferenceFixups)
                throw new InvalidDataException(
                    $"One spawn exceeds the unresolved network reference limit of {MaxPendingReferenceFixups}.");
            var registration = new ReferenceFixupRegistration(
                client, source.ObjectId, source, objectId, apply);
            _stagedFixups.Add(registration);
            return registration;
        }

        /// <summary>
        /// Hands the staged registrations to the caller and empties the list, so a later
        /// CancelStagedFixups does not touch committed ones.
        /// </summary>
        public IReadOnlyList<ReferenceFixupRegistration> TakeStagedFixups()
        {
            var fixups = _stagedFixups.ToArray();
            _stagedFixups.Clear();
            return fixups;
        }

        public void CancelStagedFixups()
        {
            foreach (var registration in _stagedFixups) registration.CancelDetached();
            _stagedFixups.Clear();
        }
    }

    /// <summary>
    /// Returned to deferring code as an IDisposable handle. It is active while its callback is
    /// held, and committed while it sits in its target's pending list.
    /// </summary>
    private sealed class ReferenceFixupRegistration(
        ClientManager client,
        int sourceObjectId,
        NetworkObject sourceObject,
        int targetObjectId,
        Action<NetworkObject> apply) : IDisposable
    {
        private ClientManager? _client = client;
        private Action<NetworkObject>? _apply = apply;

        public int SourceObjectId { get; } = sourceObjectId;
        public NetworkObject SourceObject { get; } = sourceObject;
        public int TargetObjectId { get; } = targetObjectId;
        public bool IsActive => _apply is not null;
        public bool IsCommitted { get; private set; }

        public void MarkCommitted() => IsCommitted = true;
        public void DetachFromPendingCollection() => IsCommitted = false;

        public void Complete(NetworkObject target)
        {
            // The callback is cleared before it runs, so it fires at most once, and a Dispose or
            // re-entry during it finds the registration inactive.
            var apply = _apply;
            _apply = null;
            _client = null;
            IsCommitted = false;
            apply?.Invoke(target);
        }

        public void CancelDetached()
        {
            _apply = null;
            _client = null;
            IsCommitted = false;
        }

        /// <summary>
        /// After completion or cancellation the client reference is null, so disposing does
        /// nothing.
        /// </summary>
        public void Dispose() => _client?.CancelReferenceFixup(this);
    }
}
