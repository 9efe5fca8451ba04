namespace Lornera.Engine.Net.Runtime;

/// <summary>Resolves object and connection references while decoding.</summary>
public interface INetworkReferenceResolver
{
    /// <summary>
    /// A null result means the id cannot be resolved at this point in decoding.
    /// </summary>
    NetworkObject? ResolveNetworkObject(int objectId);
    NetworkConnection? ResolveNetworkConnection(int clientId);
}

/// <summary>
/// Deferral lets a reference to a not-yet-present object be applied later instead of failing now.
/// </summary>
internal interface IDeferredNetworkReferenceResolver : INetworkReferenceResolver
{
    /// <summary>Registers a callback applied when the object appears; disposing the result cancels it.</summary>
    IDisposable DeferNetworkObjectReference(int objectId, Action<NetworkObject> apply);
}
