namespace Lornera.Engine.Net.Runtime;

/// <summary>Decides whether a connecting client is accepted, given its handshake payload.</summary>
public interface IAuthenticator
{
    /// <summary>
    /// Returns true to accept the connecting client and false to reject it.
    /// </summary>
    bool Authenticate(NetworkConnection connection, byte[] payload);
}
