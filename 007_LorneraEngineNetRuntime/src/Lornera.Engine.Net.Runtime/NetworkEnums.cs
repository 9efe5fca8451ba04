namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// These byte values go on the wire, so renumbering one breaks peers built against the old values.
/// </summary>
internal enum PacketId : byte
{
    Handshake = 1,
    Welcome = 2,
    Broadcast = 3,
    Spawn = 4,
    Despawn = 5,
    SyncUpdate = 6,
    ServerRpc = 7,
    ObserversRpc = 8,
    TargetRpc = 9,
    OwnershipChange = 10,
    Ping = 11,
    Pong = 12,
    Disconnect = 13,
    Replicate = 14,
    Reconcile = 15,
    SyncAck = 16,

    // The names the server and client write.
    Auth = Handshake,
    HandshakeAccept = Welcome,
    State = SyncUpdate,
    Ownership = OwnershipChange,
    Kick = Disconnect,
}

/// <summary>
/// ReliableDelta is 0 and UnreliableFull is 1; Reliable is only another name for 0.
/// </summary>
internal enum SyncUpdateMode : byte
{
    ReliableDelta,
    UnreliableFull,
    Reliable = ReliableDelta,
}

/// <summary>The mode byte of a state packet as the server writes it; read back as <see cref="SyncUpdateMode"/>.</summary>
internal enum WireFlags : byte
{
    /// <summary>
    /// Defined from SyncUpdateMode so the byte the server writes casts back to the same mode;
    /// change both enums together.
    /// </summary>
    ReliableDelta = SyncUpdateMode.ReliableDelta,
    UnreliableKeyframe = SyncUpdateMode.UnreliableFull,
}

/// <summary>How a SyncVar may be written and by whom.</summary>
public enum WritePermission : byte
{
    ServerOnly,           // server is the sole writer
    ClientUnsynchronized, // owner may write locally; server's value wins on arrival
}

/// <summary>Which observers receive a SyncVar.</summary>
public enum ReadPermission : byte
{
    Observers,            // every observer
    OwnerOnly,            // owning connection only
    ExcludeOwner,         // every observer except owner
}
