namespace Lornera.Engine.Net.Transport
{
    /// <summary>Lifecycle of the local server or client role.</summary>
    public enum LocalConnectionState : byte
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    }

    /// <summary>Lifecycle of a remote client as seen by the local server.</summary>
    public enum RemoteConnectionState : byte
    {
        Stopped = 0,
        Started = 1,
    }
}
