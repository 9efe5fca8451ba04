using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// An interest region (a room, a match, a level): objects spawned into it reach only the connections
/// that joined it.
/// </summary>
public sealed class NetworkScope
{
    public NetworkScope(string id) => Id = id;

    public string Id { get; }

    /// <summary>Member objects by object id.</summary>
    public Dictionary<int, NetworkObject> Objects { get; } = new();

    /// <summary>Member connections by client id.</summary>
    public Dictionary<int, NetworkConnection> Connections { get; } = new();

    internal Dictionary<int, NetworkConnection>.ValueCollection ConnectionValues => Connections.Values;

    internal void AddConnection(NetworkConnection connection)
    {
        Connections[connection.ClientId] = connection;
        connection.Scope = this;
    }

    internal void RemoveConnection(NetworkConnection connection)
    {
        Connections.Remove(connection.ClientId);
        if (ReferenceEquals(connection.Scope, this)) connection.Scope = null!;
    }

    internal void AddObject(NetworkObject obj) => Objects[obj.ObjectId] = obj;

    internal void RemoveObject(NetworkObject obj) => Objects.Remove(obj.ObjectId);
}
