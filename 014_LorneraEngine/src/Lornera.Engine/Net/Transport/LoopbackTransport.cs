using System;
using System.Collections.Concurrent;

namespace Lornera.Engine.Net.Transport
{
    /// <summary>
    /// In-process transport where the client and server run against the same
    /// <see cref="ITransport"/> instance and packets never leave the process.
    /// <para>
    /// It honours the same lifecycle contract as a real transport: remote connection state is
    /// raised as paired Started/Stopped events, data is attributed per connection id, and events
    /// only advance when the owner pumps <c>IterateIncoming</c>.
    /// </para>
    /// </summary>
    /// <remarks>
    /// Not thread-safe across concurrent start/stop; all appends and iteration must come from
    /// one thread.
    /// </remarks>
    public sealed class LoopbackTransport : ITransport
    {
        /// <summary>The connection id the server assigns to the single local client.</summary>
        public const int LocalClientId = 1;

        /// <summary>
        /// Nothing put on these queues is seen until IterateIncoming pumps that side; the server
        /// also has its own queue for remote connection events.
        /// </summary>
        private readonly ConcurrentQueue<(Channel Channel, byte[] Payload)> _toServer = new ConcurrentQueue<(Channel, byte[])>();
        private readonly ConcurrentQueue<(Channel Channel, byte[] Payload)> _toClient = new ConcurrentQueue<(Channel, byte[])>();
        private readonly ConcurrentQueue<RemoteConnectionStateArgs> _serverRemoteEvents = new ConcurrentQueue<RemoteConnectionStateArgs>();

        private LocalConnectionState _serverState = LocalConnectionState.Stopped;
        private LocalConnectionState _clientState = LocalConnectionState.Stopped;
        // True while the server has dispatched a remote Started for the local client without its Stopped.
        private bool _serverAnnouncedClient;

        /// <inheritdoc />
        public event Action<ClientReceivedData> OnClientReceivedData;
        /// <inheritdoc />
        public event Action<ServerReceivedData> OnServerReceivedData;
        /// <inheritdoc />
        public event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
        /// <inheritdoc />
        public event Action<LocalConnectionStateArgs> OnLocalConnectionState;

        /// <inheritdoc />
        public LocalConnectionState GetConnectionState(bool server) => server ? _serverState : _clientState;

        /// <inheritdoc />
        public int GetMTU(Channel channel) => 65535;

        /// <inheritdoc />
        public bool StartConnection(bool server)
        {
            if (server)
            {
                // Repeated starts succeed without raising a second Started event.
                if (_serverState == LocalConnectionState.Started) return true;
                _serverState = LocalConnectionState.Started;
                OnLocalConnectionState?.Invoke(new LocalConnectionStateArgs(LocalConnectionState.Started, true));
                return true;
            }

            // A client can only connect while a server is listening, so the server must be
            // started first.
            if (_serverState != LocalConnectionState.Started) return false;
            // An already started client returns true without draining or queuing another Started,
            // which keeps the server's remote events alternating.
            if (_clientState == LocalConnectionState.Started) return true;

            // A new client generation must not inherit packets sent to an ended generation.
            Drain(_toServer);
            Drain(_toClient);

            _clientState = LocalConnectionState.Started;
            OnLocalConnectionState?.Invoke(new LocalConnectionStateArgs(LocalConnectionState.Started, false));
            // This is queued, not raised: the server learns of the client on its next
            // IterateIncoming(true), while the client's local Started above is immediate.
            _serverRemoteEvents.Enqueue(new RemoteConnectionStateArgs(RemoteConnectionState.Started, LocalClientId));
            return true;
        }

        /// <inheritdoc />
        public bool StopConnection(bool server)
        {
            if (server)
            {
                if (_serverState == LocalConnectionState.Stopped) return false;
                _serverState = LocalConnectionState.Stopped;
                // Stopping the server tears the client down too, as a real transport would reject it.
                StopClientGeneration(notifyServer: false);
                // The client was stopped without queuing a remote Stopped, and anything still
                // queued is now discarded, so a Started that was never dispatched leaves no
                // Stopped to pair.
                Drain(_serverRemoteEvents);
                // Only a client the server has already seen as Started gets a Stopped, raised here
                // directly because the queue was just emptied.
                if (_serverAnnouncedClient)
                {
                    _serverAnnouncedClient = false;
                    OnRemoteConnectionState?.Invoke(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, LocalClientId));
                }
                OnLocalConnectionState?.Invoke(new LocalConnectionStateArgs(LocalConnectionState.Stopped, true));
                return true;
            }
            return StopClientGeneration(notifyServer: true);
        }

        /// <inheritdoc />
        public bool StopConnection(int connectionId)
        {
            // Only one client ever exists here, so any id other than its own cannot find one.
            if (connectionId != LocalClientId) return false;
            return StopClientGeneration(notifyServer: true);
        }

        private bool StopClientGeneration(bool notifyServer)
        {
            if (_clientState == LocalConnectionState.Stopped) return false;
            _clientState = LocalConnectionState.Stopped;
            Drain(_toServer);
            Drain(_toClient);
            if (notifyServer)
                _serverRemoteEvents.Enqueue(new RemoteConnectionStateArgs(RemoteConnectionState.Stopped, LocalClientId));
            // The local Stopped is raised immediately, whereas the remote Stopped waits for the
            // server pump.
            OnLocalConnectionState?.Invoke(new LocalConnectionStateArgs(LocalConnectionState.Stopped, false));
            return true;
        }

        /// <inheritdoc />
        public void Shutdown()
        {
            // The client stops first so its local Stopped comes before the server's; the server
            // stop then discards the queued remote Stopped and raises its own if one is needed.
            StopConnection(server: false);
            StopConnection(server: true);
            // These clear leftovers even when both sides were already stopped, such as packets
            // from SendToClient, which does not check client state.
            Drain(_toServer);
            Drain(_toClient);
            Drain(_serverRemoteEvents);
        }

        /// <inheritdoc />
        public void SendToServer(Channel channel, ArraySegment<byte> data)
        {
            // Sends from a stopped client are dropped silently.
            if (_clientState != LocalConnectionState.Started) return;
            _toServer.Enqueue((channel, Copy(data)));
        }

        /// <inheritdoc />
        public void SendToClient(Channel channel, ArraySegment<byte> data, int connectionId)
        {
            // There is no client-state check, so anything queued while the client is stopped is
            // discarded when the next client starts.
            if (connectionId != LocalClientId) return;
            _toClient.Enqueue((channel, Copy(data)));
        }

        /// <inheritdoc />
        public void IterateIncoming(bool server)
        {
            if (server)
            {
                // Announce pending arrivals before dispatching data, so a same-tick start + packet
                // presents started-first.
                while (_serverRemoteEvents.TryDequeue(out RemoteConnectionStateArgs remoteEvent))
                {
                    // Events for the single client strictly alternate Started/Stopped.
                    _serverAnnouncedClient = !_serverAnnouncedClient;
                    OnRemoteConnectionState?.Invoke(remoteEvent);
                }
                while (_toServer.TryDequeue(out (Channel Channel, byte[] Payload) packet))
                    OnServerReceivedData?.Invoke(new ServerReceivedData(new ArraySegment<byte>(packet.Payload), packet.Channel, LocalClientId));
            }
            else
            {
                // The client side has no remote events to announce, only data.
                while (_toClient.TryDequeue(out (Channel Channel, byte[] Payload) packet))
                    OnClientReceivedData?.Invoke(new ClientReceivedData(new ArraySegment<byte>(packet.Payload), packet.Channel));
            }
        }

        /// <inheritdoc />
        public void IterateOutgoing(bool server)
        {
            // Nothing is buffered here: sends are synchronous enqueue operations.
        }

        // Delivery makes its own copy rather than holding the caller's segment, which send
        // buffers may reuse.
        private static byte[] Copy(ArraySegment<byte> data)
        {
            // Each packet gets its own array, so handlers never share a buffer; a zero-length
            // segment yields an empty array.
            byte[] copy = new byte[data.Count];
            Buffer.BlockCopy(data.Array, data.Offset, copy, 0, data.Count);
            return copy;
        }

        private static void Drain<T>(ConcurrentQueue<T> queue)
        {
            // Dropped items are discarded without dispatch, and no event is raised for them.
            while (queue.TryDequeue(out _))
            {
            }
        }
    }
}
