using System;
using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// A replicated entity: a network identity (object id, prefab id, owner) and the ordered
/// <see cref="NetworkBehaviour"/>s whose sync state and RPCs travel under it.
/// The server instance and each client replica are separate objects: the server instance is
/// <see cref="IsServer"/> from its spawn, a replica is <see cref="IsClient"/> from its client start.
/// Despawn returns the object to an unspawned state, so it can be spawned again.
/// </summary>
public class NetworkObject
{
    private readonly NetworkBehaviour[] _behaviours;

    /// <summary>Creates an object carrying <paramref name="behaviours"/>; their order fixes their component indices.</summary>
    public NetworkObject(params NetworkBehaviour[] behaviours)
    {
        ArgumentNullException.ThrowIfNull(behaviours);
        if (behaviours.Length > byte.MaxValue)
            throw new ArgumentException($"A NetworkObject carries at most {byte.MaxValue} behaviours.", nameof(behaviours));
        _behaviours = (NetworkBehaviour[])behaviours.Clone();
        for (int i = 0; i < _behaviours.Length; i++)
        {
            var behaviour = _behaviours[i] ?? throw new ArgumentNullException(nameof(behaviours));
            if (behaviour.NetworkObject is not null)
                throw new ArgumentException("A behaviour belongs to one NetworkObject only.", nameof(behaviours));
            behaviour.Bind(this, (byte)i);
        }
    }

    /// <summary>The network id; zero while unspawned.</summary>
    public int ObjectId { get; internal set; }

    /// <summary>The registered prefab this object was spawned as.</summary>
    public ushort PrefabId { get; internal set; }

    /// <summary>The owning connection on the server, or <see langword="null"/> for a server-owned object.</summary>
    public NetworkConnection? Owner { get; internal set; }

    /// <summary>The manager this object is spawned in, or <see langword="null"/> while unspawned.</summary>
    public NetworkManager? Manager { get; internal set; }

    /// <summary>The interest scope this object was spawned into, if any.</summary>
    public NetworkScope? Scope { get; internal set; }

    /// <summary>Whether this is a server instance.</summary>
    public bool IsServer { get; private set; }

    /// <summary>Whether this is a client replica.</summary>
    public bool IsClient { get; private set; }

    /// <summary>Whether the local client owns this replica.</summary>
    public bool IsOwner { get; internal set; }

    /// <summary>Whether the object currently holds a network identity (it is spawned somewhere).</summary>
    public bool HasLiveNetworkIdentity => ObjectId != 0;

    /// <summary>The ground position interest management measures from.</summary>
    public WorldPoint Position { get; set; }

    /// <summary>Per-object observer conditions, checked after the server's global ones. Set before spawning.</summary>
    public List<ObserverCondition>? ObjectConditions { get; set; }

    /// <summary>The behaviours in component-index order.</summary>
    public IReadOnlyList<NetworkBehaviour> Behaviours => _behaviours;

    /// <summary>Client ids currently observing this server object.</summary>
    internal HashSet<int> Observers { get; } = new();

    /// <summary>The last buffered observers RPC per component and RPC id, replayed to late observers.</summary>
    internal Dictionary<(byte Component, uint Hash), BufferedRpc>? BufferedRpcs { get; private set; }

    /// <summary>Returns the behaviour at <paramref name="componentIndex"/>, or <see langword="null"/>.</summary>
    public NetworkBehaviour? BehaviourAt(byte componentIndex) =>
        componentIndex < _behaviours.Length ? _behaviours[componentIndex] : null;

    internal void BufferRpc(byte component, uint hash, byte[] packet, bool excludeOwner) =>
        (BufferedRpcs ??= new())[(component, hash)] = new BufferedRpc(packet, excludeOwner);

    internal void InitializeBehaviours()
    {
        foreach (var behaviour in _behaviours)
            behaviour.InitializeRpcs();
    }

    internal void InvokeStartServer()
    {
        IsServer = true;
        foreach (var behaviour in _behaviours)
            behaviour.InternalOnStartServer();
    }

    internal void InvokeStartClient(bool isOwner)
    {
        IsClient = true;
        IsOwner = isOwner;
        foreach (var behaviour in _behaviours)
            behaviour.InternalOnStartClient();
    }

    internal void InvokeOwnershipServer(NetworkConnection? previousOwner)
    {
        foreach (var behaviour in _behaviours)
            behaviour.InternalOnOwnershipServer(previousOwner);
    }

    internal void InvokeOwnershipClient()
    {
        foreach (var behaviour in _behaviours)
            behaviour.InternalOnOwnershipClient();
    }

    /// <summary>Runs the stop hooks, then clears the identity and per-session state so the object can be spawned again.</summary>
    internal void InvokeStop()
    {
        try
        {
            foreach (var behaviour in _behaviours)
                behaviour.InternalOnStopNetwork();
        }
        finally
        {
            foreach (var behaviour in _behaviours)
                behaviour.ResetNetworkRuntimeState();
            IsServer = false;
            IsClient = false;
            IsOwner = false;
            ObjectId = 0;
            Owner = null;
            Manager = null;
            Scope = null;
            Observers.Clear();
            BufferedRpcs = null;
        }
    }

    /// <summary>One buffered observers-RPC packet.</summary>
    internal readonly record struct BufferedRpc(byte[] Packet, bool ExcludeOwner);
}
