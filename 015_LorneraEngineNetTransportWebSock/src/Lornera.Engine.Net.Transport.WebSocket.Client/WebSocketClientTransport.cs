/*
 * Runs a client-only transport that connects one WebSocket, receives binary messages up to a size
 * cap on a background task, and passes them to the caller through a queue that IterateIncoming
 * drains on the caller's thread. StartConnection starts RunAsync under a fresh
 * CancellationTokenSource. RunAsync connects, publishes a SocketSession under the lifecycle lock
 * and loops on receives; whatever ends the loop, it stops the session, answers a peer close and
 * queues a Stopped state. Outgoing frames are copied into the session's bounded channel, and the
 * session's own loop sends them. A full queue, an oversized frame or a send error goes through a
 * callback that records the error, aborts the socket and cancels the run.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace Lornera.Engine.Net.Transport.WebSocket.Client;

/// <summary>
/// A Lornera client transport that carries raw Lornera transport frames over a connected WebSocket.
/// </summary>
public sealed class WebSocketClientTransport : ITransport, IAsyncDisposable
{
    /// <summary>
    /// Capacity counts queued frames (byte arrays), not bytes.
    /// </summary>
    public const int DefaultOutboundQueueCapacity = 256;
    /// <summary>
    /// Caps both inbound messages and outbound frames, and is reported as the MTU.
    /// </summary>
    private const int MaxFrameBytes = 32768;

    private readonly Uri _uri;
    /// <summary>
    /// Public construction passes ConnectAsync; the internal constructor lets another connect
    /// function be supplied.
    /// </summary>
    private readonly Func<Uri, CancellationToken, Task<System.Net.WebSockets.WebSocket>> _connect;
    private readonly int _outboundQueueCapacity;
    /// <summary>
    /// Filled by the background receive task and drained by IterateIncoming, so events are raised
    /// on whichever thread calls IterateIncoming.
    /// </summary>
    private readonly ConcurrentQueue<InboundEnvelope> _inbound = new();
    /// <summary>
    /// Guards _session, _cts, _runTask and _state, which the run task and callers read and write
    /// from different threads.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps waiting DisposeAsync callers from resuming inline on
    /// the thread that completes this source.
    /// </summary>
    private readonly TaskCompletionSource _disposeCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private SocketSession? _session;
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    private LocalConnectionState _state = LocalConnectionState.Stopped;
    /// <summary>
    /// Written only by HandleSendFailure; nothing shown resets it when a new connection starts.
    /// </summary>
    private Exception? _lastSendError;
    private long _outboundQueueOverflows;
    /// <summary>
    /// Becomes 1 at most once, through the CompareExchange in DisposeAsync.
    /// </summary>
    private int _disposed;

    public WebSocketClientTransport(string url, int outboundQueueCapacity = DefaultOutboundQueueCapacity)
        : this(url, outboundQueueCapacity, ConnectAsync)
    {
    }

    internal WebSocketClientTransport(
        string url,
        int outboundQueueCapacity,
        Func<Uri, CancellationToken, Task<System.Net.WebSockets.WebSocket>> connect)
    {
        // Zero and negative capacities are rejected here, before any channel is built.
        if (outboundQueueCapacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(outboundQueueCapacity));

        // A malformed url throws here at construction, not later when connecting.
        _uri = new Uri(url);
        _outboundQueueCapacity = outboundQueueCapacity;
        _connect = connect ?? throw new ArgumentNullException(nameof(connect));
    }

    public int OutboundQueueCapacity => _outboundQueueCapacity;
    public Exception? LastSendError => Volatile.Read(ref _lastSendError);
    public long OutboundQueueOverflows => Interlocked.Read(ref _outboundQueueOverflows);

    public event Action<ClientReceivedData>? OnClientReceivedData;
    public event Action<ServerReceivedData>? OnServerReceivedData;
    public event Action<RemoteConnectionStateArgs>? OnRemoteConnectionState;
    public event Action<LocalConnectionStateArgs>? OnLocalConnectionState;

    /// <summary>
    /// There is no server side, so a server query reports Stopped.
    /// </summary>
    public LocalConnectionState GetConnectionState(bool server)
    {
        if (server)
            return LocalConnectionState.Stopped;

        lock (_lifecycleLock)
            return _state;
    }

    /// <summary>
    /// The channel is ignored; every channel gets the same 32768-byte limit.
    /// </summary>
    public int GetMTU(Channel channel) => MaxFrameBytes;

    public bool StartConnection(bool server)
    {
        if (server)
            return false;

        lock (_lifecycleLock)
        {
            // Refuses after disposal or while an earlier run task is still unfinished, so at most
            // one run is active; restarting after a run completes is allowed.
            if (Volatile.Read(ref _disposed) != 0 || _runTask is { IsCompleted: false })
                return false;

            // Started is set later by RunAsync, only once the socket is connected and the session
            // is published.
            _state = LocalConnectionState.Starting;
            _cts = new CancellationTokenSource();
            _runTask = RunAsync(_cts);
            return true;
        }
    }

    private async Task RunAsync(CancellationTokenSource lifetime)
    {
        // Yielding first means the caller gets the task back while still holding the lock, and the
        // connect runs outside it.
        await Task.Yield();

        System.Net.WebSockets.WebSocket? socket = null;
        SocketSession? session = null;
        var ct = lifetime.Token;

        try
        {
            // If the connect throws, session stays null, and cleanup queues a plain Stopped state
            // so the caller still learns the start failed.
            socket = await _connect(_uri, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The callback captures this run's lifetime, so a send failure cancels this run and
            // not a later one.
            session = new SocketSession(
                socket,
                _outboundQueueCapacity,
                ct,
                (failedSession, error, overflow) => HandleSendFailure(lifetime, failedSession, error, overflow));

            lock (_lifecycleLock)
            {
                // Abandons the session if a stop or dispose arrived during the connect, or if _cts
                // no longer belongs to this run. When ct is not cancelled, this exception falls to
                // the general catch rather than the cancellation one.
                if (!ReferenceEquals(_cts, lifetime) ||
                    lifetime.IsCancellationRequested ||
                    Volatile.Read(ref _disposed) != 0)
                    throw new OperationCanceledException(ct);

                _session = session;
                _state = LocalConnectionState.Started;
                // Queued inside the lock, so Started comes before any data or Stopped from this
                // session.
                session.EnqueueStarted(_inbound);
            }

            // One reusable receive buffer; each complete message is copied out into its own array.
            var messageBuffer = new byte[MaxFrameBytes];
            // Once the buffer is full, the next read goes into this one-byte probe. A zero-length
            // final fragment is accepted, but any further byte fails the message as oversized.
            var overflowProbe = new byte[1];
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                int messageBytes = 0;
                bool closeReceived = false;
                WebSocketReceiveResult result;
                do
                {
                    // Example: fragments of 30000 and 2768 bytes fill the buffer to 32768; if
                    // EndOfMessage is still false, the next read uses the probe.
                    bool atLimit = messageBytes == MaxFrameBytes;
                    result = await socket.ReceiveAsync(
                        atLimit
                            ? new ArraySegment<byte>(overflowProbe)
                            : new ArraySegment<byte>(messageBuffer, messageBytes, MaxFrameBytes - messageBytes),
                        ct).ConfigureAwait(false);

                    // A Close frame ends receiving, and the bytes of any partial message gathered
                    // so far are discarded.
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        closeReceived = true;
                        break;
                    }
                    // A text message ends the connection through the general catch below.
                    if (result.MessageType != WebSocketMessageType.Binary)
                        throw new InvalidDataException("Raw Lornera WebSocket messages must be binary.");

                    if (atLimit)
                    {
                        if (result.Count != 0)
                            throw new InvalidDataException(
                                $"WebSocket message exceeds the {MaxFrameBytes}-byte inbound limit.");
                    }
                    else if (checked(messageBytes + result.Count) <= MaxFrameBytes)
                    {
                        messageBytes += result.Count;
                    }
                    else
                    {
                        throw new InvalidDataException(
                            $"WebSocket message exceeds the {MaxFrameBytes}-byte inbound limit.");
                    }
                }
                while (!result.EndOfMessage);

                if (closeReceived)
                    break;

                // An empty message is delivered as an empty segment over the shared empty array.
                var payload = messageBytes == 0 ? Array.Empty<byte>() : new byte[messageBytes];
                if (messageBytes > 0)
                    Buffer.BlockCopy(messageBuffer, 0, payload, 0, messageBytes);

                // Every inbound message is reported on the Reliable channel, whatever channel the
                // sender used.
                session.EnqueueData(
                    _inbound,
                    new ClientReceivedData(new ArraySegment<byte>(payload), Channel.Reliable));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (WebSocketException)
        {
            // A broken or aborted connection is a peer-level transport outcome.
        }
        catch (Exception)
        {
            // Malformed input is connection-local and must not escape the receive thread.
        }

        if (session is not null)
        {
            // Aborts only if the socket is still Open, as after a local stop or malformed input.
            // After a peer close the state is CloseReceived, so it is not aborted and the close
            // can still be answered.
            session.StopImmediate(socket?.State == WebSocketState.Open);
            // Waits for the send loop to end before CloseOutputAsync, because a WebSocket allows
            // only one send in progress at a time.
            await session.SendCompletion.ConfigureAwait(false);
            // Completes the close handshake the peer started.
            if (socket is { State: WebSocketState.CloseReceived })
            {
                try
                {
                    await socket.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure,
                        null,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // The socket may already be terminal.
                }
            }
        }

        lock (_lifecycleLock)
        {
            // Resets the shared fields only while they still belong to this run.
            if (ReferenceEquals(_cts, lifetime))
            {
                _session = null;
                _cts = null;
                _state = LocalConnectionState.Stopped;
            }

            // Going through the session makes Stopped appear once, after this session's data.
            // Without a session, a plain Stopped is queued directly.
            if (session is not null)
                session.EnqueueStopped(_inbound);
            else
                _inbound.Enqueue(InboundEnvelope.LocalState(new LocalConnectionStateArgs(
                    LocalConnectionState.Stopped,
                    asServer: false)));
        }

        // The lifetime is disposed last. This is why the other Cancel calls catch
        // ObjectDisposedException.
        session?.Dispose();
        socket?.Dispose();
        lifetime.Dispose();
    }

    /// <summary>
    /// Signals the stop without waiting for RunAsync to finish, and returns true even if nothing
    /// was running.
    /// </summary>
    public bool StopConnection(bool server)
    {
        if (server)
            return false;

        CancellationTokenSource? lifetime;
        SocketSession? session;
        lock (_lifecycleLock)
        {
            lifetime = _cts;
            session = _session;
            // Setting Stopped at once makes SendToServer drop frames right away, while RunAsync is
            // still cleaning up.
            _state = LocalConnectionState.Stopped;
        }

        try
        {
            lifetime?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A previous cleanup owns the lifetime.
        }
        // Aborting the socket unblocks a pending receive or send.
        session?.StopImmediate(abort: true);
        return true;
    }

    public bool StopConnection(int connectionId) => false;
    public void Shutdown() => StopConnection(false);

    /// <summary>
    /// Sends only while Started and the socket is Open; otherwise the frame is dropped without an
    /// error.
    /// </summary>
    public void SendToServer(Channel channel, ArraySegment<byte> data)
    {
        SocketSession? session;
        lock (_lifecycleLock)
            session = _state == LocalConnectionState.Started ? _session : null;

        if (session is null || session.SocketState != WebSocketState.Open)
            return;

        // An oversized frame fails the whole connection through TryFail instead of just being
        // dropped.
        if (data.Count > MaxFrameBytes)
        {
            session.TryFail(new InvalidDataException(
                $"WebSocket frame is {data.Count} bytes; maximum is {MaxFrameBytes}."), overflow: false);
            return;
        }

        // Copies the frame, because the caller may reuse its buffer once this returns.
        var payload = data.ToArray();
        var result = session.TryEnqueue(payload);
        // Frames that hit a stopping session are dropped silently; only a full queue is treated as
        // a failure.
        if (result != EnqueueResult.Full)
            return;

        // A full queue ends the connection and adds one to OutboundQueueOverflows.
        session.TryFail(new InvalidOperationException(
            $"WebSocket outbound queue reached its {_outboundQueueCapacity}-frame capacity."), overflow: true);
    }

    public void SendToClient(Channel channel, ArraySegment<byte> data, int connectionId)
    {
        // A client transport has exactly one server peer.
    }

    public void IterateIncoming(bool server)
    {
        if (server)
            return;

        // Raises events in queue order and keeps going until the queue is empty, including items
        // added during the loop.
        while (_inbound.TryDequeue(out var envelope))
        {
            if (envelope.Kind == InboundKind.LocalState)
                OnLocalConnectionState?.Invoke(envelope.State);
            else
                OnClientReceivedData?.Invoke(envelope.Data);
        }
    }

    public void IterateOutgoing(bool server)
    {
        // Sends are drained by the session's own send loop.
    }

    public async ValueTask DisposeAsync()
    {
        // Later callers wait for the first call's outcome, including any exception it threw.
        if (Interlocked.CompareExchange(ref _disposed, 1, 0) != 0)
        {
            await _disposeCompletion.Task.ConfigureAwait(false);
            return;
        }

        try
        {
            CancellationTokenSource? lifetime;
            SocketSession? session;
            Task? run;
            lock (_lifecycleLock)
            {
                lifetime = _cts;
                session = _session;
                run = _runTask;
                _state = LocalConnectionState.Stopped;
            }

            try
            {
                lifetime?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // A previous cleanup owns the lifetime.
            }
            session?.StopImmediate(abort: true);
            // Awaiting the run means the session, socket and lifetime are disposed before
            // DisposeAsync returns.
            if (run is not null)
                await run.ConfigureAwait(false);
            _disposeCompletion.TrySetResult();
        }
        catch (Exception ex)
        {
            _disposeCompletion.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Runs on the send loop or on a SendToServer caller. Aborting the socket and cancelling the
    /// lifetime ends the receive loop, and RunAsync then performs the normal cleanup.
    /// </summary>
    private void HandleSendFailure(
        CancellationTokenSource lifetime,
        SocketSession session,
        Exception error,
        bool overflow)
    {
        Volatile.Write(ref _lastSendError, error);
        if (overflow)
            Interlocked.Increment(ref _outboundQueueOverflows);
        session.StopImmediate(abort: true);
        try
        {
            lifetime.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Disposal already owns shutdown.
        }
    }

    /// <summary>
    /// Disposes the ClientWebSocket if the connect fails or is cancelled, so only a connected
    /// socket is returned.
    /// </summary>
    private static async Task<System.Net.WebSockets.WebSocket> ConnectAsync(Uri uri, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(uri, ct).ConfigureAwait(false);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private enum EnqueueResult : byte
    {
        Enqueued,
        Full,
        Stopped
    }

    private enum InboundKind : byte
    {
        LocalState,
        Data
    }

    /// <summary>
    /// Holds either a state change or a data item; the member that does not apply is left at its
    /// default, and Kind tells which one is set.
    /// </summary>
    private readonly struct InboundEnvelope
    {
        private InboundEnvelope(InboundKind kind, LocalConnectionStateArgs state, ClientReceivedData data)
        {
            Kind = kind;
            State = state;
            Data = data;
        }

        public InboundKind Kind { get; }
        public LocalConnectionStateArgs State { get; }
        public ClientReceivedData Data { get; }
        public static InboundEnvelope LocalState(LocalConnectionStateArgs state) => new(InboundKind.LocalState, state, default);
        public static InboundEnvelope ReceivedData(ClientReceivedData data) => new(InboundKind.Data, default, data);
    }

    /// <summary>
    /// Owns one connection's outbound channel and send loop. Its linked token is cancelled with the
    /// run, or on its own by StopImmediate.
    /// </summary>
    private sealed class SocketSession : IDisposable
    {
        private readonly Channel<byte[]> _outbound;
        private readonly CancellationTokenSource _lifetime;
        private readonly Action<SocketSession, Exception, bool> _onSendFailure;
        private readonly object _inboundLock = new();
        private int _stopping;
        private int _failureReported;
        /// <summary>
        /// Set once Stopped has been queued; EnqueueData checks it under _inboundLock so no data
        /// follows Stopped.
        /// </summary>
        private bool _stoppedEnqueued;

        public SocketSession(
            System.Net.WebSockets.WebSocket socket,
            int queueCapacity,
            CancellationToken cancellationToken,
            Action<SocketSession, Exception, bool> onSendFailure)
        {
            Socket = socket;
            _onSendFailure = onSendFailure;
            _lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Wait mode makes TryWrite return false on a full queue instead of dropping an item.
            // SingleReader matches the one send loop, while SendToServer may write from many
            // threads.
            _outbound = System.Threading.Channels.Channel.CreateBounded<byte[]>(new BoundedChannelOptions(queueCapacity)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
            // The send loop starts as soon as the session is built and runs until the writer
            // completes or the token is cancelled.
            SendCompletion = SendLoopAsync();
        }

        public System.Net.WebSockets.WebSocket Socket { get; }
        public WebSocketState SocketState => Socket.State;
        public CancellationToken Token => _lifetime.Token;
        public Task SendCompletion { get; }

        public EnqueueResult TryEnqueue(byte[] payload)
        {
            if (Volatile.Read(ref _stopping) != 0)
                return EnqueueResult.Stopped;
            if (_outbound.Writer.TryWrite(payload))
                return EnqueueResult.Enqueued;
            // Checks again after a failed write to tell a full queue apart from a writer completed
            // by a concurrent stop.
            return Volatile.Read(ref _stopping) == 0 ? EnqueueResult.Full : EnqueueResult.Stopped;
        }

        public void TryFail(Exception error, bool overflow)
        {
            // Only the first failure is reported; later ones are ignored.
            if (Interlocked.CompareExchange(ref _failureReported, 1, 0) != 0)
                return;
            _onSendFailure(this, error, overflow);
        }

        public void StopImmediate(bool abort)
        {
            // The first call completes the writer and cancels the token; the abort runs on every
            // call that asks for it.
            if (Interlocked.Exchange(ref _stopping, 1) == 0)
            {
                _outbound.Writer.TryComplete();
                try
                {
                    _lifetime.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // Local cleanup already owns the lifetime.
                }
            }
            if (abort)
            {
                try
                {
                    Socket.Abort();
                }
                catch (Exception)
                {
                    // The socket may already be terminal.
                }
            }
        }

        public void EnqueueStarted(ConcurrentQueue<InboundEnvelope> inbound)
        {
            lock (_inboundLock)
                inbound.Enqueue(InboundEnvelope.LocalState(new LocalConnectionStateArgs(
                    LocalConnectionState.Started,
                    asServer: false)));
        }

        public void EnqueueData(ConcurrentQueue<InboundEnvelope> inbound, ClientReceivedData data)
        {
            lock (_inboundLock)
            {
                if (!_stoppedEnqueued)
                    inbound.Enqueue(InboundEnvelope.ReceivedData(data));
            }
        }

        public void EnqueueStopped(ConcurrentQueue<InboundEnvelope> inbound)
        {
            lock (_inboundLock)
            {
                if (_stoppedEnqueued)
                    return;
                _stoppedEnqueued = true;
                inbound.Enqueue(InboundEnvelope.LocalState(new LocalConnectionStateArgs(
                    LocalConnectionState.Stopped,
                    asServer: false)));
            }
        }

        private async Task SendLoopAsync()
        {
            try
            {
                // Drains whatever is queued without waiting, then waits for more. WaitToReadAsync
                // returns false once the writer is completed and the queue is empty, which ends
                // the loop.
                while (!Token.IsCancellationRequested)
                {
                    while (_outbound.Reader.TryRead(out var payload))
                    {
                        await Socket.SendAsync(
                            new ArraySegment<byte>(payload),
                            WebSocketMessageType.Binary,
                            endOfMessage: true,
                            Token).ConfigureAwait(false);
                    }

                    if (!await _outbound.Reader.WaitToReadAsync(Token).ConfigureAwait(false))
                        return;
                }
            }
            catch (OperationCanceledException) when (Token.IsCancellationRequested)
            {
                // Normal local or remote stop.
            }
            catch (Exception) when (Token.IsCancellationRequested)
            {
                // Cancellation during a socket future is a normal shutdown path.
            }
            catch (Exception ex)
            {
                // Any other send error reports a failure that is not counted as an overflow, which
                // tears down the connection.
                TryFail(ex, overflow: false);
            }
            finally
            {
                // Empties the queue so no frames are left behind after the loop ends.
                while (_outbound.Reader.TryRead(out _))
                {
                    // Return all queued backing arrays to the collector.
                }
            }
        }

        /// <summary>
        /// Disposes only the linked token source; the socket is disposed by RunAsync.
        /// </summary>
        public void Dispose() => _lifetime.Dispose();
    }
}
