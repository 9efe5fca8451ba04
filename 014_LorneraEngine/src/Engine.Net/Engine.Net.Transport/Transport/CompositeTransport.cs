/*
 * Combines several child transports behind one transport interface. Each child's server
 * connections get new composite ids, and two dictionaries map child (index, id) to composite id
 * and back. Client calls go only to the one child chosen at construction. Child callbacks
 * translate their events into a pending queue, which is drained to the composite's own events
 * except while a server start, stop or shutdown is fanning out to the children; those events are
 * held until the operation settles. Lifecycle fan-outs keep going after a child fails, collect the
 * exceptions, and rethrow them at the end. The composite server state is derived from the
 * children's states and published only when it changes.
 */
namespace Lornera.Engine.Net.Transport;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.ExceptionServices;

/// <summary>
/// Aggregates multiple transports into one <see cref="ITransport"/>.
/// Server connection ids are composite ids mapped to child connections,
/// while client operations are delegated to the explicit client transport.
/// </summary>
public sealed class CompositeTransport : ITransport, System.IDisposable
{
    /// <summary>
    /// These four events are raised only from DrainEvents, never directly from inside a child's
    /// callback.
    /// </summary>
    public event System.Action<ClientReceivedData>? OnClientReceivedData;
    public event System.Action<ServerReceivedData>? OnServerReceivedData;
    public event System.Action<RemoteConnectionStateArgs>? OnRemoteConnectionState;
    public event System.Action<LocalConnectionStateArgs>? OnLocalConnectionState;

    /// <summary>
    /// Position in this array is the transport index used in routes, keys and the per-child arrays
    /// below; it never changes after construction.
    /// </summary>
    private readonly ITransport[] _transports;
    private readonly ReadOnlyCollection<ITransport> _readOnlyTransports;
    /// <summary>
    /// Smallest MTU reported by any child, one slot per channel (Reliable 0, Unreliable 1, as in
    /// ChannelIndex); for example, children reporting 1200 and 1400 give 1200.
    /// </summary>
    private readonly int[] _commonMtu = new int[2];
    /// <summary>
    /// Keeps the exact delegates attached to each child so Unsubscribe can detach them; a slot is
    /// null before subscription and after unsubscription.
    /// </summary>
    private readonly ChildSubscription[] _subscriptions;
    /// <summary>
    /// Marks children already sent Shutdown so ShutdownChild calls each at most once; a start
    /// request clears the flag again.
    /// </summary>
    private readonly bool[] _shutdownIssued;
    /// <summary>
    /// Null means there is no client role, and every client operation then throws
    /// InvalidOperationException.
    /// </summary>
    private readonly int? _clientTransportIndex;
    private readonly bool _disposeTransports;

    /// <summary>
    /// Child (index, connection id) to composite id; RemoveRoute and HandleRemoteState keep it in
    /// step with _routeByComposite.
    /// </summary>
    private readonly Dictionary<ChildConnectionKey, int> _compositeByChild = new Dictionary<ChildConnectionKey, int>();
    /// <summary>
    /// Composite id to owning child and child connection id; its entry count is the active server
    /// connection count.
    /// </summary>
    private readonly Dictionary<int, CompositeConnectionRoute> _routeByComposite = new Dictionary<int, CompositeConnectionRoute>();
    /// <summary>
    /// Reused buffer of ids to release, so routes are removed after enumeration rather than while
    /// the dictionary is being enumerated.
    /// </summary>
    private readonly List<int> _routeRemovalScratch = new List<int>();
    /// <summary>
    /// Events waiting to be raised, delivered first in, first out.
    /// </summary>
    private readonly Queue<PendingEvent> _pendingEvents = new Queue<PendingEvent>();

    /// <summary>
    /// Working server state, which can be Starting or Stopping while an operation runs;
    /// _publishedServerState is what listeners last heard.
    /// </summary>
    private LocalConnectionState _serverState;
    private LocalConnectionState _publishedServerState;
    /// <summary>
    /// True while a server start, stop or shutdown loops over the children: child events are queued
    /// but not drained, and child server local-state notifications are ignored.
    /// </summary>
    private bool _serverLifecycleOperation;
    /// <summary>
    /// Re-entrancy guard: a listener that causes another child event during draining only adds to
    /// the queue, and the outer drain loop delivers it.
    /// </summary>
    private bool _dispatchingEvents;
    private int _disposeState; // 0 running, 1 disposing, 2 disposed
    /// <summary>
    /// Next candidate composite id; starts at 1 and wraps to 1 after int.MaxValue, so 0 and
    /// negative ids are never assigned.
    /// </summary>
    private int _nextConnectionId = 1;

    /// <summary>
    /// No client transport is designated, and the children are not disposed with the composite.
    /// </summary>
    public CompositeTransport(params ITransport[] transports)
        : this(transports, null, false) { }

    public CompositeTransport(IEnumerable<ITransport> transports, int? clientTransportIndex = null, bool disposeTransports = false)
    {
        if (transports is null)
            throw new ArgumentNullException(nameof(transports));
        // Duplicates are detected by reference, so two distinct instances that compare equal are
        // both accepted.
        var childList = new List<ITransport>();
        foreach (var transport in transports)
        {
            if (transport is null)
                throw new ArgumentException("A composite transport cannot contain a null child.", nameof(transports));
            for (int i = 0; i < childList.Count; i++)
                if (ReferenceEquals(childList[i], transport))
                    throw new ArgumentException("A child transport instance may appear only once in a composite.", nameof(transports));
            childList.Add(transport);
        }

        if (childList.Count == 0)
            throw new ArgumentException("A composite transport requires at least one child.", nameof(transports));
        // The unsigned cast rejects negatives in the same test: -1 becomes uint.MaxValue, which is
        // never below Count.
        if (clientTransportIndex.HasValue && ((uint)clientTransportIndex.Value >= (uint)childList.Count))
            throw new ArgumentOutOfRangeException(nameof(clientTransportIndex));

        _transports = childList.ToArray();
        _readOnlyTransports = Array.AsReadOnly(_transports);
        _subscriptions = new ChildSubscription[_transports.Length];
        _shutdownIssued = new bool[_transports.Length];
        _clientTransportIndex = clientTransportIndex;
        _disposeTransports = disposeTransports;

        // Runs before any handler is attached, so a child that is not fully stopped or reports a
        // bad MTU fails construction without leaving subscriptions behind.
        ValidateChildrenAndMtu();

        try
        {
            for (int i = 0; i < _transports.Length; i++)
                Subscribe(i);
        }
        catch (Exception ex)
        {
            // Remove any partial subscriptions before reporting the failure.
            var cleanup = new List<Exception> { ex };
            // Covers every slot; Unsubscribe returns at once for slots that were never filled.
            for (int i = 0; i < _subscriptions.Length; i++)
            {
                try { Unsubscribe(i); }
                catch (Exception cleanupEx) { AddError(ref cleanup!, cleanupEx); }
            }
            // The list already holds the original exception, so this always throws: that exception
            // alone with its stack trace kept, or an AggregateException if cleanup also failed.
            ThrowErrors(cleanup);
            throw;
        }
    }

    public IReadOnlyList<ITransport> Transports => _readOnlyTransports;
    public ITransport? ClientTransport => _clientTransportIndex.HasValue ? _transports[_clientTransportIndex.GetValueOrDefault()] : null;
    public int? ClientTransportIndex => _clientTransportIndex;
    public bool DisposesTransports => _disposeTransports;
    public bool IsDisposed => _disposeState == 2;
    /// <summary>
    /// Counts composite connections across all children together.
    /// </summary>
    public int ActiveServerConnectionCount => _routeByComposite.Count;

    /// <summary>
    /// Performs no disposal check.
    /// </summary>
    public bool TryGetRoute(int connectionId, out CompositeConnectionRoute route)
        => _routeByComposite.TryGetValue(connectionId, out route);

    /// <summary>
    /// A bad transport index throws, but an unknown child connection id just returns false.
    /// </summary>
    public bool TryGetConnectionId(int transportIndex, int transportConnectionId, out int connectionId)
    {
        ValidateTransportIndex(transportIndex);
        return _compositeByChild.TryGetValue(new ChildConnectionKey(transportIndex, transportConnectionId), out connectionId);
    }

    public LocalConnectionState GetConnectionState(bool server)
    {
        ThrowIfDisposed();
        // The server state is the composite's derived value, while the client state is read live
        // from the client child.
        return server ? _serverState : RequireClientTransport(nameof(GetConnectionState)).GetConnectionState(false);
    }

    public int GetMTU(Channel channel)
    {
        ThrowIfDisposed();
        // A payload within this size fits every child on that channel.
        return _commonMtu[ChannelIndex(channel)];
    }

    public int GetMTU(Channel channel, int connectionId)
    {
        ThrowIfDisposed();
        // Called only to reject unknown channels; the returned index is unused.
        ChannelIndex(channel);
        if (!_routeByComposite.TryGetValue(connectionId, out var route))
            throw new ArgumentOutOfRangeException(nameof(connectionId), $"Composite connection {connectionId} is not active.");
        // Uses the owning child's own MTU, which can be larger than the common MTU from
        // GetMTU(channel).
        return _transports[route.TransportIndex].GetMTU(channel);
    }

    public int GetClientMTU(Channel channel)
    {
        ThrowIfDisposed();
        ChannelIndex(channel);
        return RequireClientTransport(nameof(GetClientMTU)).GetMTU(channel);
    }

    public bool StartConnection(bool server)
    {
        ThrowIfDisposed();
        if (!server)
        {
            int clientIndex = RequireClientIndex(nameof(StartConnection));
            // Clears only the client child's shutdown flag so that a later ShutdownCore will shut
            // it down again.
            _shutdownIssued[clientIndex] = false;
            return _transports[clientIndex].StartConnection(false);
        }

        // Repeated starts return true without contacting any child.
        if (_serverState is LocalConnectionState.Starting or LocalConnectionState.Started)
            return true;

        // Set before calling children so events they raise synchronously are queued rather than
        // delivered, and their server-state callbacks are ignored.
        _serverLifecycleOperation = true;
        _serverState = LocalConnectionState.Starting;
        bool result = true;
        List<Exception>? errors = null;
        // Every child is started even after one fails, so all errors are gathered before the
        // rollback stops whichever children came up.
        for (int i = 0; i < _transports.Length; i++)
        {
            _shutdownIssued[i] = false;
            try
            {
                if (!_transports[i].StartConnection(true))
                    result = false;
            }
            catch (Exception ex)
            {
                result = false;
                AddError(ref errors, ex);
            }
        }

        if (!result)
        {
            // One refusal or exception from any child undoes the whole start.
            RollBackFailedServerStart(ref errors);
            _serverState = LocalConnectionState.Stopped;
            _serverLifecycleOperation = false;
            // Server events from the aborted start are dropped while queued client events stay.
            // Starting was never published, so listeners see no server state change for a failed
            // start.
            DiscardPendingServerEvents();
            DrainEventsAndCapture(ref errors);
            ThrowErrors(errors);
            return false;
        }

        // Started is published only once every child has started; this method never publishes
        // Starting.
        _serverState = LocalConnectionState.Started;
        _serverLifecycleOperation = false;
        PublishServerState(LocalConnectionState.Started);
        DrainEventsAndCapture(ref errors);
        ThrowErrors(errors);
        return true;
    }

    public bool StopConnection(bool server)
    {
        ThrowIfDisposed();
        if (!server)
            return RequireClientTransport(nameof(StopConnection)).StopConnection(false);

        // Stopping an already stopped server returns false without touching the children.
        if (_serverState == LocalConnectionState.Stopped)
            return false;

        _serverLifecycleOperation = true;
        _serverState = LocalConnectionState.Stopping;
        bool allSucceeded = true;
        List<Exception>? errors = null;
        for (int i = 0; i < _transports.Length; i++)
        {
            bool active = true;
            // If the state query throws, active stays true, so a stop is still attempted.
            try { active = _transports[i].GetConnectionState(true) != LocalConnectionState.Stopped; }
            catch (Exception ex) { AddError(ref errors, ex); }
            if (!active)
                continue;

            bool stopped = false;
            try { stopped = _transports[i].StopConnection(true); }
            catch (Exception ex) { AddError(ref errors, ex); }
            // A child that refuses or throws is force-shut down and the result becomes false, but
            // the remaining children are still stopped.
            if (!stopped)
            {
                allSucceeded = false;
                ShutdownChild(i, ref errors);
            }
        }

        // First drops the routes of children that now report Stopped, queuing Stopped events. If
        // the derived state is Stopped, any remaining routes are dropped too.
        ReleaseStoppedChildRoutes();
        // The result can be other than Stopped, for example while a child still reports Stopping.
        var finalState = ComputeServerState(ref errors);
        if (finalState == LocalConnectionState.Stopped)
            ReleaseAllRoutes(true);
        _serverLifecycleOperation = false;
        PublishServerState(finalState);
        DrainEventsAndCapture(ref errors);
        ThrowErrors(errors);
        return allSucceeded;
    }

    public bool StopConnection(int connectionId)
    {
        ThrowIfDisposed();
        if (!_routeByComposite.TryGetValue(connectionId, out var route))
            return false;

        // The route is removed only if the child reports success. RemoveRoute checks the stored
        // route, so if the child's own Stopped callback already removed it during this call, no
        // second Stopped event is queued.
        bool stopped = _transports[route.TransportIndex].StopConnection(route.TransportConnectionId);
        if (stopped)
        {
            RemoveRoute(connectionId, route, true);
            // Drains directly, so listener exceptions propagate to this caller.
            DrainEvents();
        }
        return stopped;
    }

    public void Shutdown()
    {
        // Returns only once disposal has finished; during Dispose (state 1) it still runs
        // ShutdownCore, which returns early if every child was already shut down.
        if (_disposeState == 2)
            return;
        List<Exception>? errors = null;
        ShutdownCore(ref errors);
        ThrowErrors(errors);
    }

    public void SendToServer(Channel channel, ArraySegment<byte> data)
    {
        ThrowIfDisposed();
        ChannelIndex(channel);
        // A default segment with no backing array is rejected, but an empty segment over a real
        // array is allowed.
        ValidateDataSegment(data);
        RequireClientTransport(nameof(SendToServer)).SendToServer(channel, data);
    }

    public void SendToClient(Channel channel, ArraySegment<byte> data, int connectionId)
    {
        ThrowIfDisposed();
        ChannelIndex(channel);
        ValidateDataSegment(data);
        if (!_routeByComposite.TryGetValue(connectionId, out var route))
            return; // Sends to inactive connections are no-ops.
        // The child receives its own connection id, not the composite one.
        _transports[route.TransportIndex].SendToClient(channel, data, route.TransportConnectionId);
    }

    public void IterateIncoming(bool server)
    {
        ThrowIfDisposed();
        if (!server)
        {
            RequireClientTransport(nameof(IterateIncoming)).IterateIncoming(false);
            return;
        }

        List<Exception>? errors = null;
        for (int i = 0; i < _transports.Length; i++)
        {
            // Checked before each child because a callback from an earlier child can stop the
            // server or dispose the composite, and then the remaining children are skipped.
            if (_disposeState != 0 || _serverState == LocalConnectionState.Stopped)
                break;
            // A throwing child does not prevent later children from being iterated; its exception
            // is rethrown after the loop.
            try { _transports[i].IterateIncoming(true); }
            catch (Exception ex) { AddError(ref errors, ex); }
        }
        ThrowErrors(errors);
    }

    public void IterateOutgoing(bool server)
    {
        ThrowIfDisposed();
        if (!server)
        {
            RequireClientTransport(nameof(IterateOutgoing)).IterateOutgoing(false);
            return;
        }

        List<Exception>? errors = null;
        for (int i = 0; i < _transports.Length; i++)
        {
            // Same early exit as in IterateIncoming.
            if (_disposeState != 0 || _serverState == LocalConnectionState.Stopped)
                break;
            try { _transports[i].IterateOutgoing(true); }
            catch (Exception ex) { AddError(ref errors, ex); }
        }
        ThrowErrors(errors);
    }

    public void Dispose()
    {
        // A second Dispose, or one made from a listener during disposal, returns. State 1 already
        // makes ThrowIfDisposed reject public calls.
        if (_disposeState != 0)
            return;

        _disposeState = 1;
        List<Exception>? errors = null;
        try
        {
            // Runs while the events are still attached, so listeners receive the final Stopped
            // notifications before the handlers are cleared.
            ShutdownCore(ref errors);
            for (int i = 0; i < _subscriptions.Length; i++)
            {
                try { Unsubscribe(i); }
                catch (Exception ex) { AddError(ref errors, ex); }
            }
            if (_disposeTransports)
            {
                for (int i = 0; i < _transports.Length; i++)
                {
                    // Only children that implement IDisposable are disposed, and only when the
                    // constructor asked for it.
                    if (_transports[i] is System.IDisposable disposable)
                    {
                        try { disposable.Dispose(); }
                        catch (Exception ex) { AddError(ref errors, ex); }
                    }
                }
            }
            OnClientReceivedData = null;
            OnServerReceivedData = null;
            OnRemoteConnectionState = null;
            OnLocalConnectionState = null;
        }
        finally
        {
            // The composite is marked disposed even if something escapes the guarded steps; the
            // collected errors are thrown only after that.
            _disposeState = 2;
        }
        ThrowErrors(errors);
    }

    private void ValidateChildrenAndMtu()
    {
        // Starts at int.MaxValue so the first child's MTU always replaces it in the minimum.
        _commonMtu[0] = int.MaxValue;
        _commonMtu[1] = int.MaxValue;
        for (int i = 0; i < _transports.Length; i++)
        {
            var child = _transports[i];
            LocalConnectionState serverState;
            LocalConnectionState clientState;
            try
            {
                serverState = child.GetConnectionState(true);
                clientState = child.GetConnectionState(false);
            }
            catch (Exception ex)
            {
                throw new ArgumentException($"Child transport {i} could not report its initial state.", "transports", ex);
            }
            if (serverState != LocalConnectionState.Stopped || clientState != LocalConnectionState.Stopped)
                throw new ArgumentException($"Child transport {i} must have stopped server and client roles before composition.", "transports");

            for (int channel = 0; channel < _commonMtu.Length; channel++)
            {
                var typedChannel = (Channel)channel;
                int mtu;
                try { mtu = child.GetMTU(typedChannel); }
                catch (Exception ex) { throw new ArgumentException($"Child transport {i} could not report its {typedChannel} MTU.", "transports", ex); }
                // Zero or negative MTUs are rejected; otherwise the smaller value wins, so 1400
                // and then 1200 leave 1200.
                if (mtu <= 0)
                    throw new ArgumentException($"Child transport {i} reported invalid {typedChannel} MTU {mtu}.", "transports");
                if (mtu < _commonMtu[channel])
                    _commonMtu[channel] = mtu;
            }
        }
    }

    private void Subscribe(int index)
    {
        var transport = _transports[index];
        // Each lambda captures its index, so a handler knows which child raised the event.
        var subscription = new ChildSubscription(
            data => HandleClientData(index, data),
            data => HandleServerData(index, data),
            state => HandleRemoteState(index, state),
            state => HandleLocalState(index, state));
        // Stored before any += so the constructor's cleanup can find and detach a partly attached
        // subscription.
        _subscriptions[index] = subscription;

        transport.OnClientReceivedData += subscription.ClientData;
        transport.OnServerReceivedData += subscription.ServerData;
        transport.OnRemoteConnectionState += subscription.RemoteState;
        transport.OnLocalConnectionState += subscription.LocalState;
    }

    private void Unsubscribe(int index)
    {
        var subscription = _subscriptions[index];
        // Null for slots never subscribed or already unsubscribed, so repeat calls return without
        // doing anything.
        if (subscription is null)
            return;
        var transport = _transports[index];
        List<Exception>? errors = null;
        // Each removal is guarded on its own so one failure does not leave the other handlers
        // attached; the slot is cleared even when a removal failed.
        try { transport.OnClientReceivedData -= subscription.ClientData; }
        catch (Exception ex) { AddError(ref errors, ex); }
        try { transport.OnServerReceivedData -= subscription.ServerData; }
        catch (Exception ex) { AddError(ref errors, ex); }
        try { transport.OnRemoteConnectionState -= subscription.RemoteState; }
        catch (Exception ex) { AddError(ref errors, ex); }
        try { transport.OnLocalConnectionState -= subscription.LocalState; }
        catch (Exception ex) { AddError(ref errors, ex); }
        _subscriptions[index] = null!;
        ThrowErrors(errors);
    }

    private void HandleClientData(int transportIndex, ClientReceivedData data)
    {
        // Client data is accepted only from the designated client child and is dropped after
        // disposal.
        if (_disposeState == 2 || _clientTransportIndex != transportIndex)
            return;
        // Invalid client data is dropped silently, whereas invalid server data closes its
        // connection.
        if (!IsValidInbound(data.Channel, data.Data, _transports[transportIndex]))
            return;
        var pending = PendingEvent.ClientData(data);
        QueueEvent(in pending);
        DrainEventsUnlessLifecycleOperation();
    }

    private void HandleServerData(int transportIndex, ServerReceivedData data)
    {
        if (_disposeState == 2 || _serverState == LocalConnectionState.Stopped)
            return;
        var key = new ChildConnectionKey(transportIndex, data.ConnectionId);
        // Data from a child connection with no route, such as one never announced as Started, is
        // dropped.
        if (!_compositeByChild.TryGetValue(key, out int compositeId))
            return;
        if (!IsValidInbound(data.Channel, data.Data, _transports[transportIndex]))
        {
            // Data on an unknown channel or larger than the child's MTU closes that composite
            // connection instead of being delivered.
            StopConnection(compositeId);
            return;
        }
        // The child's connection id is replaced by the composite id before listeners see the data.
        var pending = PendingEvent.ServerData(new ServerReceivedData(data.Data, data.Channel, compositeId));
        QueueEvent(in pending);
        DrainEventsUnlessLifecycleOperation();
    }

    private void HandleRemoteState(int transportIndex, RemoteConnectionStateArgs state)
    {
        if (_disposeState == 2 || _serverState == LocalConnectionState.Stopped)
            return;
        var key = new ChildConnectionKey(transportIndex, state.ConnectionId);
        if (state.State == RemoteConnectionState.Started)
        {
            // A second Started for a child connection that is already mapped ends the old
            // composite id first. Listeners then get Stopped for the old id followed by Started
            // for the new one.
            if (_compositeByChild.TryGetValue(key, out int staleConnectionId)
                && _routeByComposite.TryGetValue(staleConnectionId, out var staleRoute))
            {
                RemoveRoute(staleConnectionId, staleRoute, true);
            }

            // A reconnect from the same child connection always gets a new composite id.
            int connectionId = AllocateConnectionId();
            var route = new CompositeConnectionRoute(transportIndex, state.ConnectionId);
            _compositeByChild[key] = connectionId;
            _routeByComposite[connectionId] = route;
            var pendingStarted = PendingEvent.Remote(new RemoteConnectionStateArgs(RemoteConnectionState.Started, connectionId));
            QueueEvent(in pendingStarted);
        }
        else
        {
            // Any state other than Started removes the route; notices for unknown connections are
            // ignored.
            if (_compositeByChild.TryGetValue(key, out int connectionId)
                && _routeByComposite.TryGetValue(connectionId, out var route))
            {
                RemoveRoute(connectionId, route, true);
            }
        }
        DrainEventsUnlessLifecycleOperation();
    }

    private void HandleLocalState(int transportIndex, LocalConnectionStateArgs state)
    {
        if (_disposeState == 2)
            return;
        if (!state.AsServer)
        {
            // Client-role notifications are forwarded only from the client child.
            if (_clientTransportIndex != transportIndex)
                return;
            var pending = PendingEvent.Local(state);
            QueueEvent(in pending);
            DrainEventsUnlessLifecycleOperation();
            return;
        }

        // Child server notifications are ignored during composite lifecycle
        // operations and while the composite server is stopped.
        if (_serverLifecycleOperation || _serverState == LocalConnectionState.Stopped)
            return;
        // A child whose server stops on its own loses its connections, with Stopped events, before
        // the state is recomputed. If another child is still Started, the state stays Started and
        // nothing is published.
        if (state.State == LocalConnectionState.Stopped)
            ReleaseRoutes(transportIndex, true);
        List<Exception>? errors = null;
        PublishServerState(ComputeServerState(ref errors));
        DrainEventsAndCapture(ref errors);
        ThrowErrors(errors);
    }

    private bool IsValidInbound(Channel channel, ArraySegment<byte> data, ITransport child)
    {
        // Channels other than the two known ones are rejected, and size is checked against the
        // sending child's MTU, not the common one.
        if (channel is not Channel.Reliable and not Channel.Unreliable)
            return false;
        return data.Count <= child.GetMTU(channel);
    }

    private void RollBackFailedServerStart(ref List<Exception>? errors)
    {
        for (int i = 0; i < _transports.Length; i++)
        {
            bool active = true;
            try { active = _transports[i].GetConnectionState(true) != LocalConnectionState.Stopped; }
            catch (Exception ex) { AddError(ref errors, ex); }
            if (!active)
                continue;
            bool stopped = false;
            try { stopped = _transports[i].StopConnection(true); }
            catch (Exception ex) { AddError(ref errors, ex); }
            if (!stopped)
                ShutdownChild(i, ref errors);
        }
        // Routes are dropped without Stopped events; together with DiscardPendingServerEvents,
        // listeners hear nothing of connections from a failed start.
        ReleaseAllRoutes(false);
    }

    private void ShutdownCore(ref List<Exception>? errors)
    {
        // Returns when every child has already been shut down, so repeating Shutdown or Dispose
        // does not publish again.
        if (AllShutdownIssued())
            return;
        _serverLifecycleOperation = true;
        var previousPublished = _publishedServerState;
        _serverState = LocalConnectionState.Stopping;
        for (int i = 0; i < _transports.Length; i++)
            ShutdownChild(i, ref errors);
        ReleaseAllRoutes(true);
        _serverLifecycleOperation = false;
        _serverState = LocalConnectionState.Stopped;
        // Stopped is published only if listeners last saw a different state.
        if (previousPublished != LocalConnectionState.Stopped)
            PublishServerState(LocalConnectionState.Stopped);
        DrainEventsAndCapture(ref errors);
    }

    private void ShutdownChild(int index, ref List<Exception>? errors)
    {
        if (_shutdownIssued[index])
            return;
        // Flagged before the call so a child whose Shutdown throws is not retried.
        _shutdownIssued[index] = true;
        try { _transports[index].Shutdown(); }
        catch (Exception ex) { AddError(ref errors, ex); }
    }

    private bool AllShutdownIssued()
    {
        for (int i = 0; i < _shutdownIssued.Length; i++)
            if (!_shutdownIssued[i])
                return false;
        return true;
    }

    private void ReleaseStoppedChildRoutes()
    {
        for (int i = 0; i < _transports.Length; i++)
        {
            try
            {
                // Exceptions are ignored here; ComputeServerState queries the children again and
                // records errors there.
                if (_transports[i].GetConnectionState(true) == LocalConnectionState.Stopped)
                    ReleaseRoutes(i, true);
            }
            catch { }
        }
    }

    private LocalConnectionState ComputeServerState(ref List<Exception>? errors)
    {
        bool anyStarted = false, anyStarting = false, anyStopping = false;
        for (int i = 0; i < _transports.Length; i++)
        {
            LocalConnectionState childState;
            try { childState = _transports[i].GetConnectionState(true); }
            catch (Exception ex)
            {
                AddError(ref errors, ex);
                // A child whose state cannot be read counts as Stopping, so the composite is not
                // reported Stopped while that child's state is unknown.
                anyStopping = true;
                continue;
            }
            anyStarted |= childState == LocalConnectionState.Started;
            anyStarting |= childState == LocalConnectionState.Starting;
            anyStopping |= childState == LocalConnectionState.Stopping;
        }
        // Priority is Started, then Starting, then Stopping; for example, one Started child and
        // one Stopped child give Started.
        if (anyStarted) return LocalConnectionState.Started;
        if (anyStarting) return LocalConnectionState.Starting;
        if (anyStopping) return LocalConnectionState.Stopping;
        return LocalConnectionState.Stopped;
    }

    private void PublishServerState(LocalConnectionState state)
    {
        // The working state is always updated, even when no event follows because listeners
        // already heard this state.
        _serverState = state;
        if (_publishedServerState == state)
            return;
        _publishedServerState = state;
        var pending = PendingEvent.Local(new LocalConnectionStateArgs(state, true));
        QueueEvent(in pending);
    }

    private void ReleaseRoutes(int transportIndex, bool queueStopped)
    {
        _routeRemovalScratch.Clear();
        foreach (var pair in _routeByComposite)
            if (pair.Value.TransportIndex == transportIndex)
                _routeRemovalScratch.Add(pair.Key);
        // Sorting queues Stopped events in ascending id order whatever the dictionary's
        // enumeration order; ids 7, 2, 5 are released as 2, 5, 7.
        _routeRemovalScratch.Sort();
        for (int i = 0; i < _routeRemovalScratch.Count; i++)
        {
            int id = _routeRemovalScratch[i];
            if (_routeByComposite.TryGetValue(id, out var route))
                RemoveRoute(id, route, queueStopped);
        }
        _routeRemovalScratch.Clear();
    }

    private void ReleaseAllRoutes(bool queueStopped)
    {
        _routeRemovalScratch.Clear();
        foreach (var id in _routeByComposite.Keys)
            _routeRemovalScratch.Add(id);
        _routeRemovalScratch.Sort();
        for (int i = 0; i < _routeRemovalScratch.Count; i++)
        {
            int id = _routeRemovalScratch[i];
            if (_routeByComposite.TryGetValue(id, out var route))
                RemoveRoute(id, route, queueStopped);
        }
        _routeRemovalScratch.Clear();
    }

    private void RemoveRoute(int connectionId, CompositeConnectionRoute expected, bool queueStopped)
    {
        // Removes only if the stored route still matches the expected one, so a caller holding an
        // older route cannot remove a newer one that reuses the id.
        if (!_routeByComposite.TryGetValue(connectionId, out var actual)
            || actual.TransportIndex != expected.TransportIndex
            || actual.TransportConnectionId != expected.TransportConnectionId)
        {
            return;
        }
        _routeByComposite.Remove(connectionId);
        _compositeByChild.Remove(new ChildConnectionKey(actual.TransportIndex, actual.TransportConnectionId));
        if (queueStopped)
        {
            var pending = PendingEvent.Remote(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, connectionId));
            QueueEvent(in pending);
        }
    }

    private int AllocateConnectionId()
    {
        // count + 1 consecutive candidates cannot all be taken when only count ids are in use. For
        // example, with ids 1 and 2 used and the next id at 1, the tries are 1, 2, 3, and 3 is
        // returned.
        int maximumAttempts = _routeByComposite.Count + 1;
        for (int attempt = 0; attempt < maximumAttempts; attempt++)
        {
            int candidate = _nextConnectionId;
            _nextConnectionId = candidate == int.MaxValue ? 1 : candidate + 1;
            if (!_routeByComposite.ContainsKey(candidate))
                return candidate;
        }
        throw new InvalidOperationException("No composite connection ids are available.");
    }

    private void DiscardPendingServerEvents()
    {
        // Client events retain their original order. Server events from a failed
        // startup attempt are stale after rollback and must not surface.
        int count = _pendingEvents.Count;
        // Rotates the queue exactly once using the snapshot count, keeping events in their
        // original relative order.
        for (int i = 0; i < count; i++)
        {
            var pending = _pendingEvents.Dequeue();
            bool discard = pending.Kind is PendingEventKind.ServerData or PendingEventKind.RemoteState
                || (pending.Kind == PendingEventKind.LocalState && pending.LocalState.AsServer);
            if (!discard)
                _pendingEvents.Enqueue(pending);
        }
    }

    private void QueueEvent(in PendingEvent pending)
        => _pendingEvents.Enqueue(pending);

    private void DrainEventsUnlessLifecycleOperation()
    {
        if (!_serverLifecycleOperation)
            DrainEvents();
    }

    private void DrainEventsAndCapture(ref List<Exception>? errors)
    {
        try { DrainEvents(); }
        catch (Exception ex) { AddError(ref errors, ex); }
    }

    private void DrainEvents()
    {
        // A nested call returns at once; the outer loop below delivers whatever gets queued.
        if (_dispatchingEvents)
            return;
        _dispatchingEvents = true;
        try
        {
            while (_pendingEvents.Count > 0)
            {
                // Dequeued before invoking, so a throwing listener loses only its own event. The
                // rest stay queued until the next drain, and the finally block clears the guard.
                var pending = _pendingEvents.Dequeue();
                switch (pending.Kind)
                {
                    case PendingEventKind.ClientData:
                        OnClientReceivedData?.Invoke(pending.ClientReceived);
                        break;
                    case PendingEventKind.ServerData:
                        OnServerReceivedData?.Invoke(pending.ServerReceived);
                        break;
                    case PendingEventKind.RemoteState:
                        OnRemoteConnectionState?.Invoke(pending.RemoteState);
                        break;
                    case PendingEventKind.LocalState:
                        OnLocalConnectionState?.Invoke(pending.LocalState);
                        break;
                }
            }
        }
        finally
        {
            _dispatchingEvents = false;
        }
    }

    private ITransport RequireClientTransport(string operation)
        => _transports[RequireClientIndex(operation)];

    private int RequireClientIndex(string operation)
    {
        // Client operations never fall back to any child when no index was given.
        if (_clientTransportIndex is null)
            throw new InvalidOperationException($"{operation} is a client operation, but this CompositeTransport has no explicit client transport. Pass clientTransportIndex to the constructor.");
        return _clientTransportIndex.GetValueOrDefault();
    }

    private void ValidateTransportIndex(int transportIndex)
    {
        // The unsigned cast makes negative indices fail the same bound check.
        if ((uint)transportIndex >= (uint)_transports.Length)
            throw new ArgumentOutOfRangeException(nameof(transportIndex));
    }

    private void ThrowIfDisposed()
    {
        // Also rejects calls during disposal, not only after it.
        if (_disposeState != 0)
            throw new ObjectDisposedException(nameof(CompositeTransport));
    }

    private static int ChannelIndex(Channel channel) => channel switch
    {
        Channel.Reliable => 0,
        Channel.Unreliable => 1,
        _ => throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unknown transport channel.")
    };

    private static void ValidateDataSegment(ArraySegment<byte> data)
    {
        // A default ArraySegment has a null Array and is rejected here.
        if (data.Array is null)
            throw new ArgumentException("Transport data must be backed by an array; use Array.Empty<byte>() for an empty message.", nameof(data));
    }

    private static void AddError(ref List<Exception>? errors, Exception error)
    {
        errors ??= new List<Exception>();
        errors.Add(error);
    }

    private static void ThrowErrors(List<Exception>? errors)
    {
        if (errors is null || errors.Count == 0)
            return;
        // A single error is rethrown with its original stack trace; several are wrapped together.
        if (errors.Count == 1)
            ExceptionDispatchInfo.Capture(errors[0]).Throw();
        throw new AggregateException("Multiple composite transport operations failed.", errors);
    }

    /// <summary>
    /// Implements IEquatable so dictionary lookups compare the two ints directly.
    /// </summary>
    private readonly struct ChildConnectionKey : System.IEquatable<ChildConnectionKey>
    {
        public ChildConnectionKey(int transportIndex, int connectionId)
        {
            TransportIndex = transportIndex;
            ConnectionId = connectionId;
        }
        public int TransportIndex { get; }
        public int ConnectionId { get; }
        public bool Equals(ChildConnectionKey other)
            => TransportIndex == other.TransportIndex && ConnectionId == other.ConnectionId;
        public override bool Equals(object? obj) => obj is ChildConnectionKey other && Equals(other);
        /// <summary>
        /// Combines both fields; for example, (1, 5) hashes to 397 XOR 5 = 392.
        /// </summary>
        public override int GetHashCode() => (TransportIndex * 397) ^ ConnectionId;
    }

    /// <summary>
    /// Holds the delegate instances so the later -= removes exactly the references that +=
    /// attached.
    /// </summary>
    private sealed class ChildSubscription
    {
        public ChildSubscription(
            System.Action<ClientReceivedData> clientData,
            System.Action<ServerReceivedData> serverData,
            System.Action<RemoteConnectionStateArgs> remoteState,
            System.Action<LocalConnectionStateArgs> localState)
        {
            ClientData = clientData;
            ServerData = serverData;
            RemoteState = remoteState;
            LocalState = localState;
        }
        public System.Action<ClientReceivedData> ClientData { get; }
        public System.Action<ServerReceivedData> ServerData { get; }
        public System.Action<RemoteConnectionStateArgs> RemoteState { get; }
        public System.Action<LocalConnectionStateArgs> LocalState { get; }
    }

    private enum PendingEventKind : byte
    {
        ClientData,
        ServerData,
        RemoteState,
        LocalState
    }

    /// <summary>
    /// Tagged union: only the property matching Kind holds data; the others are default.
    /// </summary>
    private readonly struct PendingEvent
    {
        private PendingEvent(
            PendingEventKind kind,
            ClientReceivedData clientReceived,
            ServerReceivedData serverReceived,
            RemoteConnectionStateArgs remoteState,
            LocalConnectionStateArgs localState)
        {
            Kind = kind;
            ClientReceived = clientReceived;
            ServerReceived = serverReceived;
            RemoteState = remoteState;
            LocalState = localState;
        }
        public PendingEventKind Kind { get; }
        public ClientReceivedData ClientReceived { get; }
        public ServerReceivedData ServerReceived { get; }
        public RemoteConnectionStateArgs RemoteState { get; }
        public LocalConnectionStateArgs LocalState { get; }
        public static PendingEvent ClientData(ClientReceivedData data)
            => new PendingEvent(PendingEventKind.ClientData, data, default, default, default);
        public static PendingEvent ServerData(ServerReceivedData data)
            => new PendingEvent(PendingEventKind.ServerData, default, data, default, default);
        public static PendingEvent Remote(RemoteConnectionStateArgs state)
            => new PendingEvent(PendingEventKind.RemoteState, default, default, state, default);
        public static PendingEvent Local(LocalConnectionStateArgs state)
            => new PendingEvent(PendingEventKind.LocalState, default, default, default, state);
    }
}
