using System;
using System.Collections.Generic;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Base class for a networked component on a <see cref="NetworkObject"/>.
/// A generated derived class registers its <see cref="SyncVar{T}"/>s and RPC handlers.
/// Public surface: the identity flags (<see cref="IsServer"/>/<see cref="IsClient"/>/<see cref="IsOwner"/>) and lifecycle (<see cref="OnStartServer"/>/<see cref="OnStartClient"/>/<see cref="OnStopServer"/>/<see cref="OnStopClient"/>/<see cref="OnOwnershipServer"/>/<see cref="OnOwnershipClient"/>).
/// </summary>
public abstract class NetworkBehaviour
{
    private readonly List<SyncBase> _syncs = new();
    private Dictionary<uint, ServerRpcRegistration>? _serverRpcs;
    private Dictionary<uint, Action<Reader>>? _clientRpcs;
    private bool _rpcsInitialized;

    private readonly record struct ServerRpcRegistration(Action<Reader, NetworkConnection> Handler, bool AllowUnobserved);

    /// <summary>The bound object's lifecycle helper, or <see langword="null"/> until registration binds this behaviour.</summary>
    public NetworkObject? NetworkObject { get; private set; }

    /// <summary>This behaviour's zero-based index on its object.</summary>
    public byte ComponentIndex { get; private set; }

    /// <summary>The network manager this behaviour belongs to, or <see langword="null"/> before the object is bound.</summary>
    public NetworkManager? Manager => NetworkObject?.Manager;

    /// <summary>Whether this instance runs on the server (authority). Read-only.</summary>
    public bool IsServer => NetworkObject?.IsServer ?? false;

    /// <summary>Whether this instance runs on a client. Read-only.</summary>
    public bool IsClient => NetworkObject?.IsClient ?? false;

    /// <summary>Whether the local client owns this object. Read-only; server-assigned via <see cref="Lornera.Engine.Net.Runtime.ServerManager.SetOwnership"/> (<see langword="internal"/> write path).</summary>
    public bool IsOwner => NetworkObject?.IsOwner ?? false;

    /// <summary>The owning connection, or <see langword="null"/> for a server-owned object.</summary>
    public NetworkConnection? Owner => NetworkObject?.Owner;

    internal IReadOnlyList<SyncBase> Syncs => _syncs;

    internal bool HasDirtySync { get; private set; }

    internal void Bind(NetworkObject obj, byte index)
    {
        NetworkObject = obj;
        ComponentIndex = index;
    }

    /// <summary>Registers a synchronised variable for this behaviour and assigns its index. Call from generated or user code during construction.</summary>
    /// <param name="sync">The sync to register (<see cref="SyncVar{T}"/> or <see cref="SyncList{T}"/>).</param>
    protected void RegisterSync(SyncBase sync)
    {
        // Indices are bytes, and capping the count at 255 keeps every assigned index within
        // 0..254.
        if (_syncs.Count >= byte.MaxValue)
        {
            throw new InvalidOperationException($"NetworkBehaviour '{GetType().FullName}' exceeds the wire limit of {byte.MaxValue} SyncTypes.");
        }
        // Registration order fixes each sync's index.
        sync.Initialize(this, (byte)_syncs.Count);
        _syncs.Add(sync);
    }

    /// <summary>
    /// A bound behaviour also reports its object through MarkSyncObjectDirty. An unbound one only
    /// sets the local flag.
    /// </summary>
    internal void MarkSyncDirty()
    {
        HasDirtySync = true;
        var obj = NetworkObject;
        if (obj is not null && obj.Manager is not null)
        {
            obj.Manager.Server.MarkSyncObjectDirty(obj);
        }
    }

    /// <summary>
    /// Clears this behaviour's flag and the dirty state of every registered sync.
    /// </summary>
    internal void ClearSyncDirty()
    {
        HasDirtySync = false;
        foreach (var sync in _syncs)
        {
            sync.ClearDirty();
        }
    }

    /// <summary>
    /// Stops at the first dirty sync. The flag is cleared only when none remain dirty.
    /// </summary>
    internal void RecomputeDirty()
    {
        for (var i = 0; i < _syncs.Count; i++)
        {
            if (_syncs[i].IsDirty)
            {
                HasDirtySync = true;
                return;
            }
        }

        HasDirtySync = false;
    }

    /// <summary>Raised once when this behaviour becomes an active, networked instance on server or client. Override to run per-instance start logic before server/client specific hooks.</summary>
    public virtual void OnStartNetwork()
    {
    }

    /// <summary>Raised on the server once this behaviour is active and networked. Override to run server-side startup logic.</summary>
    public virtual void OnStartServer()
    {
    }

    /// <summary>Raised on the client once this behaviour is active and networked. Override to run client-side startup logic.</summary>
    public virtual void OnStartClient()
    {
    }

    /// <summary>Raised on the server just before this behaviour is retired. Override to run server-side teardown logic.</summary>
    public virtual void OnStopServer()
    {
    }

    /// <summary>Raised on the client just before this behaviour is retired. Override to run client-side teardown logic.</summary>
    public virtual void OnStopClient()
    {
    }

    /// <summary>Raised once when the behaviour is about to stop being networked, on server or client. Override to run final cleanup after the side-specific stop hook.</summary>
    public virtual void OnStopNetwork()
    {
    }

    /// <summary>Raised on the server after an ownership change with the previous owner's connection (<see langword="null"/> if it had none).</summary>
    /// <param name="prevOwner">The connection that owned the object before this change, or <see langword="null"/>.</param>
    public virtual void OnOwnershipServer(NetworkConnection? prevOwner)
    {
    }

    /// <summary>Raised on a client when ownership of this object is gained (<see cref="IsOwner"/> becomes <see langword="true"/>) or lost (<see langword="false"/>).</summary>
    /// <param name="isOwner">The new value of <see cref="IsOwner"/>.</param>
    public virtual void OnOwnershipClient(bool isOwner)
    {
    }

    internal void InternalOnStartServer()
    {
        OnStartNetwork();
        OnStartServer();
    }

    internal void InternalOnStartClient()
    {
        // On a host the object is both server and client, and InternalOnStartServer already ran
        // OnStartNetwork, so skipping it here keeps it to one call.
        if (!(NetworkObject!).IsServer)
        {
            OnStartNetwork();
        }

        OnStartClient();
    }

    internal void InternalOnStopNetwork()
    {
        // Order is server stop, then client stop, then OnStopNetwork last. A host object gets both
        // side-specific hooks.
        if ((NetworkObject!).IsServer)
        {
            OnStopServer();
        }

        if ((NetworkObject!).IsClient)
        {
            OnStopClient();
        }

        OnStopNetwork();
    }

    internal void InternalOnOwnershipServer(NetworkConnection? prev)
    {
        // The prediction hook runs before the user's OnOwnershipServer override.
        OnPredictionOwnerChangedServer();
        OnOwnershipServer(prev);
    }

    internal void InternalOnOwnershipClient()
    {
        OnOwnershipClient((NetworkObject!).IsOwner);
    }

    internal virtual void WritePredictionBaseline(Writer writer, bool includeForOwner)
    {
        // Non-prediction behaviours write one false flag, so the reader can confirm that no
        // prediction state follows.
        writer.WriteBool(false);
    }

    internal virtual void ReadPredictionBaseline(Reader reader, bool isOwner)
    {
        // A true flag means prediction data follows that this behaviour cannot parse, so the
        // stream is rejected.
        if (reader.ReadBool())
        {
            throw new System.IO.InvalidDataException($"Non-prediction behaviour {NetworkObject!.ObjectId}.{ComponentIndex} received prediction state.");
        }
    }

    internal virtual void OnPredictionOwnerChangedServer()
    {
    }

    /// <summary>Registers this instance's incoming-RPC handlers (server-, observers- and client-side). Generated behaviours override this; the base has no RPCs.</summary>
    protected virtual void RegisterRpcHandlers()
    {
    }

    internal void InitializeRpcs()
    {
        // Registration runs once per instance; later calls return immediately.
        if (_rpcsInitialized)
        {
            return;
        }

        try
        {
            RegisterRpcHandlers();
            _rpcsInitialized = true;
        }
        catch
        {
            // A failed registration drops any partly filled tables and leaves the flag false, so a
            // retry starts empty instead of hitting duplicate ids.
            _serverRpcs = null;
            _clientRpcs = null;
            throw;
        }
    }

    /// <summary>
    /// Resets dirty and per-sync runtime state only. Registered syncs and RPC tables are left in
    /// place.
    /// </summary>
    internal virtual void ResetNetworkRuntimeState()
    {
        HasDirtySync = false;
        foreach (var sync in _syncs)
        {
            sync.ResetNetworkRuntimeState();
        }
    }

    /// <summary>Registers an incoming server-side RPC handler: the generated shell wires each <c>[ServerRpc]</c> method through this.</summary>
    /// <param name="hash">The 32-bit method hash that identifies this <c>[ServerRpc]</c>.</param>
    /// <param name="handler">The handler delivering the decoded args (and the calling connection) to the user method.</param>
    /// <param name="allowUnobserved">Whether this RPC may be accepted from a connection with no observer relationship to the object.</param>
    protected void RegisterServerRpc(uint hash, Action<Reader, NetworkConnection> handler, bool allowUnobserved = false)
    {
        _serverRpcs ??= new Dictionary<uint, ServerRpcRegistration>();
        // TryAdd makes a repeated hash an error instead of silently replacing the earlier handler.
        if (!_serverRpcs.TryAdd(hash, new ServerRpcRegistration(handler, allowUnobserved)))
        {
            throw DuplicateRpcRegistration("server", hash);
        }
    }

    /// <summary>Registers an incoming client-side RPC handler: the generated shell wires each <c>[TargetRpc]</c> / <c>[ObserversRpc]</c> method through this.</summary>
    /// <param name="hash">The 32-bit method hash that identifies this incoming RPC.</param>
    /// <param name="handler">The handler delivering the decoded args to the user method.</param>
    protected void RegisterClientRpc(uint hash, Action<Reader> handler)
    {
        _clientRpcs ??= new Dictionary<uint, Action<Reader>>();
        if (!_clientRpcs.TryAdd(hash, handler))
        {
            throw DuplicateRpcRegistration("client", hash);
        }
    }

    private InvalidOperationException DuplicateRpcRegistration(string direction, uint hash)
        => new(
            $"NetworkBehaviour '{GetType().FullName}' registered duplicate {direction} RPC id 0x{hash:X8}. " +
            "Generated, inherited, and manually registered RPC handlers must use unique ids.");

    internal bool TryInvokeServerRpc(uint hash, Reader reader, NetworkConnection sender, bool senderIsObserver)
    {
        if (_serverRpcs is not null && _serverRpcs.TryGetValue(hash, out var registration))
        {
            // An unobserved sender is accepted only when this RPC was registered with
            // allowUnobserved.
            if (!senderIsObserver && !registration.AllowUnobserved)
            {
                return true; // Known RPC, but the sender does not observe the object: consumed without invoking.
            }

            registration.Handler(reader, sender);
            return true;
        }

        // False only for an unknown hash, so the caller can tell unknown ids apart from ones
        // consumed without invoking.
        return false;
    }

    internal bool TryInvokeClientRpc(uint hash, Reader reader)
    {
        if (_clientRpcs is not null && _clientRpcs.TryGetValue(hash, out var handler))
        {
            handler(reader);
            return true;
        }

        return false;
    }

    /// <summary>Invokes a <c>[ServerRpc]</c> (client &#8594; server): the generated proxy delegates the args writer here.</summary>
    /// <param name="hash">The RPC's 32-bit method hash.</param>
    /// <param name="args">The encoded args the proxy wrote into a writer; ownership transfers here.</param>
    /// <param name="channel">The transport channel to send on.</param>
    protected void SendServerRpc(uint hash, Writer args, Channel channel = Channel.ReliableOrdered)
    {
        // Requires a bound behaviour, because Manager and NetworkObject are dereferenced without
        // null checks. The args writer belongs to the callee afterwards.
        Manager.Client.SendServerRpc(NetworkObject!.ObjectId, ComponentIndex, hash, args, channel);
    }

    /// <summary>Invokes an <c>[ObserversRpc]</c> (server &#8594; all observers): the generated proxy delegates here.</summary>
    /// <param name="hash">The RPC's 32-bit method hash.</param>
    /// <param name="args">The encoded args the proxy wrote into a writer; ownership transfers here.</param>
    /// <param name="channel">The transport channel to broadcast on.</param>
    /// <param name="excludeOwner">Skip the object's owner connection.</param>
    /// <param name="bufferLast">Keep the most recent broadcast for connections that become observers later.</param>
    protected void SendObserversRpc(uint hash, Writer args, Channel channel = Channel.ReliableOrdered, bool excludeOwner = false, bool bufferLast = false)
    {
        Manager.Server.SendObserversRpc(NetworkObject!, ComponentIndex, hash, args, channel, excludeOwner, bufferLast);
    }

    /// <summary>Invokes a <c>[TargetRpc]</c> (server &#8594; exactly one client): the generated proxy delegates here.</summary>
    /// <param name="target">The client connection to deliver to.</param>
    /// <param name="hash">The RPC's 32-bit method hash.</param>
    /// <param name="args">The encoded args; ownership transfers here.</param>
    /// <param name="channel">The transport channel to send on.</param>
    protected void SendTargetRpc(NetworkConnection target, uint hash, Writer args, Channel channel = Channel.ReliableOrdered)
    {
        Manager.Server.SendTargetRpc(target, NetworkObject!, ComponentIndex, hash, args, channel);
    }

    /// <summary>Rents a pooled writer from this manager's pool. The caller disposes it.</summary>
    /// <returns>A rented writer ready to use.</returns>
    protected PooledWriter RetrieveWriter() => Manager.Writers.Retrieve();

    internal virtual void ReceiveReplicate(Reader reader)
    {
    }

    internal virtual void ReceiveReconcile(Reader reader, uint ackedTick)
    {
    }

    /// <summary>Client &#8594; server command, supplied by generated prediction-capable behaviours.</summary>
    /// <param name="payload">The prediction payload. Ownership transfers here.</param>
    /// <param name="channel">The replicate channel.</param>
    protected void SendReplicate(Writer payload, Channel channel = Channel.UnreliableSequenced)
    {
        // Defaults to UnreliableSequenced, unlike the RPC senders, which default to
        // ReliableOrdered.
        Manager.Client.SendReplicate(NetworkObject!.ObjectId, ComponentIndex, payload, channel);
    }

    /// <summary>Server &#8594; owner post-step authority, supplied by generated prediction-capable behaviours.</summary>
    /// <param name="owner">The owner that should consume the authority.</param>
    /// <param name="ackedTick">The last owner tick ingested on the server.</param>
    /// <param name="payload">The prediction authority payload. Ownership transfers here.</param>
    /// <param name="channel">The reconcile channel.</param>
    protected void SendReconcile(NetworkConnection owner, uint ackedTick, Writer payload, Channel channel = Channel.UnreliableSequenced)
    {
        Manager.Server.SendReconcile(owner, NetworkObject!.ObjectId, ComponentIndex, ackedTick, payload, channel);
    }
}
