// STAND-IN. Part of the stand-in Hollow Crown server (stubs/hollowcrown-server/, see README "Stand-ins"):
// the server side of the WebSocket transport. The engine ships only WebSocketClientTransport (015); this
// carries the same framing, one binary WebSocket message per Lornera transport frame, over the BCL's
// HttpListener so the stand-in server's NetworkManager can accept those clients.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;
using Lornera.Engine.Net.Transport;
using Channel = Lornera.Engine.Net.Transport.Channel;

namespace HollowCrown.Server;

/// <summary>
/// An <see cref="ITransport"/> server role that accepts WebSocket clients at one ws:// address. Each
/// accepted socket gets a new connection id; its binary messages are frames on the reliable channel.
/// Events are raised only from <see cref="IterateIncoming"/> or a lifecycle call, on the caller's thread.
/// </summary>
public sealed class WebSocketServerTransport : ITransport, IDisposable
{
    /// <summary>The largest frame either side carries; the same limit as the client transport.</summary>
    public const int MaxFrameBytes = 32768;
    private const int OutboundQueueCapacity = 256;

    private readonly string _prefix;
    private readonly string _path;
    private readonly ConcurrentQueue<Inbound> _inbound = new();
    private readonly ConcurrentDictionary<int, Peer> _peers = new();
    private readonly object _lifecycleLock = new();
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private LocalConnectionState _state = LocalConnectionState.Stopped;
    private int _nextConnectionId;

    /// <param name="url">The ws:// address clients connect to, e.g. ws://127.0.0.1:7777/ws.</param>
    public WebSocketServerTransport(string url)
    {
        var uri = new Uri(url);
        if (uri.Scheme != "ws")
            throw new ArgumentException("The stand-in server listens on a plain ws:// address.", nameof(url));
        _prefix = $"http://{uri.Authority}/";
        _path = uri.AbsolutePath.TrimEnd('/');
    }

    public event Action<ClientReceivedData>? OnClientReceivedData;
    public event Action<ServerReceivedData>? OnServerReceivedData;
    public event Action<RemoteConnectionStateArgs>? OnRemoteConnectionState;
    public event Action<LocalConnectionStateArgs>? OnLocalConnectionState;

    public LocalConnectionState GetConnectionState(bool server)
    {
        if (!server)
            return LocalConnectionState.Stopped;
        lock (_lifecycleLock)
            return _state;
    }

    /// <summary>
    /// The channel argument is ignored here: both channels report the same limit, because every
    /// frame travels as one message on the same WebSocket.
    /// </summary>
    public int GetMTU(Channel channel) => MaxFrameBytes;

    public bool StartConnection(bool isServer)
    {
        if (!isServer)
            return false;

        lock (_lifecycleLock)
        {
            if (_state == LocalConnectionState.Started)
                return true;

            var listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException)
            {
                listener.Close();
                return false;
            }

            _inbound.Clear();
            _listener = listener;
            _cts = new CancellationTokenSource();
            _state = LocalConnectionState.Started;
            _ = AcceptLoopAsync(listener, _cts.Token);
        }

        OnLocalConnectionState?.Invoke(new LocalConnectionStateArgs(LocalConnectionState.Started, asServer: true));
        return true;
    }

    public bool StopConnection(bool serverStop)
    {
        if (!serverStop)
            return false;

        lock (_lifecycleLock)
        {
            if (_state == LocalConnectionState.Stopped)
                return false;

            _state = LocalConnectionState.Stopped;
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            try
            {
                _listener?.Close();
            }
            catch (ObjectDisposedException)
            {
                // Already closed.
            }
            _listener = null;
        }

        foreach (var peer in _peers.Values)
            StopPeer(peer, graceful: false);
        OnLocalConnectionState?.Invoke(new LocalConnectionStateArgs(LocalConnectionState.Stopped, asServer: true));
        return true;
    }

    public bool StopConnection(int connectionId)
    {
        if (!_peers.TryGetValue(connectionId, out var peer))
            return false;
        // Graceful: frames already queued (a kick notice, say) still go out before the close.
        StopPeer(peer, graceful: true);
        return true;
    }

    public void Shutdown() => StopConnection(serverStop: true);

    public void Dispose() => Shutdown();

    /// <summary>
    /// This stub drops the data, since it only carries the server role; the ITransport contract
    /// describes queuing it for the server.
    /// </summary>
    public void SendToServer(Channel channel, ArraySegment<byte> data)
    {
        // A server transport has no server peer.
    }

    /// <summary>
    /// The channel argument is ignored: every frame is sent in order over the one socket, including
    /// Unreliable ones.
    /// </summary>
    public void SendToClient(Channel channel, ArraySegment<byte> data, int connectionId)
    {
        if (!_peers.TryGetValue(connectionId, out var peer))
            return;

        // A frame the client would refuse, or a client that can't keep up, ends that connection only.
        if (data.Count > MaxFrameBytes || !peer.Outbound.Writer.TryWrite(data.ToArray()))
            StopPeer(peer, graceful: false);
    }

    public void IterateIncoming(bool server)
    {
        if (!server)
            return;

        while (_inbound.TryDequeue(out var item))
        {
            // Every frame is reported as Reliable, whatever channel the client sent it on.
            if (item.Data is { } data)
                OnServerReceivedData?.Invoke(new ServerReceivedData(new ArraySegment<byte>(data), Channel.Reliable, item.ConnectionId));
            else
                OnRemoteConnectionState?.Invoke(new RemoteConnectionStateArgs(item.State, item.ConnectionId));
        }
    }

    public void IterateOutgoing(bool server)
    {
        // Each connection's send loop drains its own queue.
    }

    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested || !listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }

            if (!context.Request.IsWebSocketRequest || context.Request.Url?.AbsolutePath.TrimEnd('/') != _path)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }

            _ = RunPeerAsync(context, ct);
        }
    }

    private async Task RunPeerAsync(HttpListenerContext context, CancellationToken ct)
    {
        System.Net.WebSockets.WebSocket socket;
        try
        {
            socket = (await context.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false)).WebSocket;
        }
        catch (Exception)
        {
            context.Response.Abort();
            return;
        }

        var peer = new Peer(Interlocked.Increment(ref _nextConnectionId), socket, ct);
        lock (peer.Gate)
        {
            _peers[peer.Id] = peer;
            _inbound.Enqueue(new Inbound(peer.Id, RemoteConnectionState.Started, null));
        }
        _ = SendLoopAsync(peer);

        var buffer = new byte[MaxFrameBytes];
        try
        {
            while (socket.State == WebSocketState.Open && !peer.Lifetime.IsCancellationRequested)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    if (count == MaxFrameBytes)
                        throw new InvalidDataException($"WebSocket message exceeds the {MaxFrameBytes}-byte inbound limit.");
                    result = await socket.ReceiveAsync(
                        new ArraySegment<byte>(buffer, count, MaxFrameBytes - count), peer.Lifetime.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return;
                    if (result.MessageType != WebSocketMessageType.Binary)
                        throw new InvalidDataException("Raw Lornera WebSocket messages must be binary.");
                    count += result.Count;
                }
                while (!result.EndOfMessage);

                lock (peer.Gate)
                {
                    if (!peer.Stopped)
                        _inbound.Enqueue(new Inbound(peer.Id, RemoteConnectionState.Started, buffer.AsSpan(0, count).ToArray()));
                }
            }
        }
        catch (Exception)
        {
            // A broken socket, a cancelled lifetime or a malformed message ends this connection only.
        }
        finally
        {
            StopPeer(peer, graceful: false);
        }
    }

    private static async Task SendLoopAsync(Peer peer)
    {
        try
        {
            await foreach (var frame in peer.Outbound.Reader.ReadAllAsync(peer.Lifetime.Token).ConfigureAwait(false))
                await peer.Socket.SendAsync(frame, WebSocketMessageType.Binary, endOfMessage: true, peer.Lifetime.Token).ConfigureAwait(false);

            // The queue was completed by a graceful stop: close the socket after the last frame.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await peer.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The connection is ending either way.
        }
        finally
        {
            peer.Lifetime.Cancel();
            peer.Socket.Abort();
        }
    }

    /// <summary>Ends one connection once: announces Stopped after any data it delivered and releases its socket.</summary>
    private void StopPeer(Peer peer, bool graceful)
    {
        lock (peer.Gate)
        {
            if (peer.Stopped)
                return;
            peer.Stopped = true;
            _peers.TryRemove(peer.Id, out _);
            _inbound.Enqueue(new Inbound(peer.Id, RemoteConnectionState.Stopped, null));
        }

        peer.Outbound.Writer.TryComplete();
        if (!graceful)
            peer.Lifetime.Cancel();
    }

    private readonly record struct Inbound(int ConnectionId, RemoteConnectionState State, byte[]? Data);

    private sealed class Peer(int id, System.Net.WebSockets.WebSocket socket, CancellationToken serverLifetime)
    {
        public int Id { get; } = id;
        public System.Net.WebSockets.WebSocket Socket { get; } = socket;
        public CancellationTokenSource Lifetime { get; } = CancellationTokenSource.CreateLinkedTokenSource(serverLifetime);
        public Channel<byte[]> Outbound { get; } = System.Threading.Channels.Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(OutboundQueueCapacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        public object Gate { get; } = new();
        public bool Stopped { get; set; }
    }
}
