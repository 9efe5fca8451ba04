using System;
using Lornera.Engine.Net;

namespace Lornera.Engine.Net.Transport
{
    /// <summary>
    /// Data received on the client, already routed to one channel by the transport.
    /// <para>The <see cref="Data"/> segment is valid only for the duration of the event handler.</para>
    /// </summary>
    public readonly struct ClientReceivedData
    {
        /// <summary>
        /// This wraps the segment without copying it, so a handler that keeps the bytes after the
        /// event must copy them.
        /// </summary>
        public ClientReceivedData(ArraySegment<byte> data, Channel channel)
        {
            Data = data;
            Channel = channel;
        }

        public ArraySegment<byte> Data { get; }
        public Channel Channel { get; }
    }

    /// <summary>
    /// Data received on the server, already routed to one channel by the transport.
    /// The connection's lifetime is carried by paired <see cref="RemoteConnectionStateArgs"/>
    /// events rather than per-packet, so ids are never recycled silently.
    /// <para>The <see cref="Data"/> segment is valid only for the duration of the event handler.</para>
    /// </summary>
    public readonly struct ServerReceivedData
    {
        /// <summary>
        /// ConnectionId names the sending connection; LoopbackTransport always passes
        /// LocalClientId.
        /// </summary>
        public ServerReceivedData(ArraySegment<byte> data, Channel channel, int connectionId)
        {
            Data = data;
            Channel = channel;
            ConnectionId = connectionId;
        }

        public ArraySegment<byte> Data { get; }
        public Channel Channel { get; }
        public int ConnectionId { get; }
    }

    /// <summary>
    /// Change in a remote connection's lifecycle. <see cref="RemoteConnectionState.Started"/>
    /// and <see cref="RemoteConnectionState.Stopped"/> are always paired for the same id, and
    /// all data for that id is delivered strictly between the two.
    /// </summary>
    public readonly struct RemoteConnectionStateArgs
    {
        /// <summary>
        /// This carries no payload; the pairing depends on the raiser ordering Started before
        /// Stopped for each id.
        /// </summary>
        public RemoteConnectionStateArgs(RemoteConnectionState state, int connectionId)
        {
            State = state;
            ConnectionId = connectionId;
        }

        public RemoteConnectionState State { get; }
        public int ConnectionId { get; }
    }

    /// <summary>
    /// Change in the local client's or server's own connection state. A matching
    /// <see cref="LocalConnectionState.Started"/>/<see cref="LocalConnectionState.Stopped"/>
    /// pair is raised even on immediate, out-of-band stops (e.g. a transport-level rejection),
    /// so no higher layer is left waiting on an event that will never arrive.
    /// </summary>
    public readonly struct LocalConnectionStateArgs
    {
        /// <summary>
        /// asServer tells which side's state changed, so one handler can serve both the local
        /// client and the local server.
        /// </summary>
        public LocalConnectionStateArgs(LocalConnectionState state, bool asServer)
        {
            State = state;
            AsServer = asServer;
        }

        public LocalConnectionState State { get; }

        /// <summary>True for the local server's state, false for the local client's.</summary>
        public bool AsServer { get; }
    }
}
