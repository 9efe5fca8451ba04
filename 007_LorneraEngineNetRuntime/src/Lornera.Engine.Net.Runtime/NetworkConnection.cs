using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// A client connection on the server: a client id, the per-client interest scope, and the set of network objects
/// this client can currently observe.
/// </summary>
public sealed class NetworkConnection
{
    /// <summary>
    /// Only runtime code can create a connection. ClientId is fixed for its lifetime.
    /// IsLocalClient, IsAuthenticated, HasReceivedHandshake, Scope, RoundTripTime and
    /// LastAckedSyncTick are set internally, while ViewPosition and CustomData are settable by the
    /// host.
    /// </summary>
    internal NetworkConnection(int clientId) => ClientId = clientId;

    /// <summary>Gets the stable client id assigned by the transport. Unique among live connections.</summary>
    public int ClientId { get; }

    /// <summary>Whether this connection is the server's own host-local client.</summary>
    public bool IsLocalClient { get; internal set; }

    /// <summary>Whether this connection has passed handshake authentication.</summary>
    public bool IsAuthenticated { get; internal set; }

    /// <summary>Whether a client handshake request has been processed for this connection. Tracked separately from <see cref="IsAuthenticated"/>.</summary>
    internal bool HasReceivedHandshake { get; set; }

    /// <summary>The interest-management region assigned to this connection.</summary>
    public NetworkScope Scope { get; internal set; }

    /// <summary>The point this connection's interest is measured from — for a player, its head/camera position. Settable so the host publishes it.</summary>
    public WorldPoint ViewPosition { get; set; }

    /// <summary>Gets the smoothed round-trip time to this connection, in milliseconds; <c>0</c> until the transport provides one.</summary>
    public double RoundTripTime { get; internal set; }

    /// <summary>Gets the latest state-sync tick the client confirmed it has integrated.</summary>
    public uint LastAckedSyncTick { get; internal set; }

    /// <summary>Gets the head of this connection's observed-objects list.</summary>
    public NetworkObject? FirstObject { get; internal set; }

    /// <summary>Gets or sets an optional host-defined payload attached to this client connection.</summary>
    public object? CustomData { get; set; }

    /// <summary>Gets this connection's observer set: the <see cref="NetworkObject"/>s it can currently see.</summary>
    public HashSet<NetworkObject> Objects { get; } = new();

    /// <summary>Returns the diagnostic client id label.</summary>
    public override string ToString() => $"Conn({ClientId})";
}
