using System;

namespace Lornera.Engine.Net.Transport
{
    /// <summary>
    /// The packet I/O contract the network runtime drives. A transport may carry a local server
    /// role, a local client role, or both; events are raised only while the owner pumps
    /// <see cref="IterateIncoming"/> (or from a lifecycle call), never from a background thread.
    /// </summary>
    public interface ITransport
    {
        /// <summary>Data from the server, received by the local client.</summary>
        event Action<ClientReceivedData>? OnClientReceivedData;

        /// <summary>Data from a remote client, received by the local server.</summary>
        event Action<ServerReceivedData>? OnServerReceivedData;

        /// <summary>A remote client connected to or left the local server.</summary>
        event Action<RemoteConnectionStateArgs>? OnRemoteConnectionState;

        /// <summary>The local server's or client's own state changed.</summary>
        event Action<LocalConnectionStateArgs>? OnLocalConnectionState;

        /// <summary>The local server's (<paramref name="server"/> true) or client's state.</summary>
        LocalConnectionState GetConnectionState(bool server);

        /// <summary>The largest payload, in bytes, a single send on <paramref name="channel"/> may carry.</summary>
        int GetMTU(Channel channel);

        /// <summary>Starts the local server or client role. Returns false when the role cannot start.</summary>
        bool StartConnection(bool isServer);

        /// <summary>Stops the local server or client role. Returns false when it was not running.</summary>
        bool StopConnection(bool serverStop);

        /// <summary>Disconnects one remote client from the local server.</summary>
        bool StopConnection(int connectionId);

        /// <summary>Stops both roles and releases every resource.</summary>
        void Shutdown();

        /// <summary>Queues data from the local client to the server.</summary>
        void SendToServer(Channel channel, ArraySegment<byte> data);

        /// <summary>Queues data from the local server to one client. Sends to unknown ids are ignored.</summary>
        void SendToClient(Channel channel, ArraySegment<byte> data, int connectionId);

        /// <summary>Receives pending packets and raises their events for the server or client role.</summary>
        void IterateIncoming(bool server);

        /// <summary>Flushes queued sends for the server or client role.</summary>
        void IterateOutgoing(bool server);
    }
}
