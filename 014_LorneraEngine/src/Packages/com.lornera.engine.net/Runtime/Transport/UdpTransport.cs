/*
 * Runs a connection-oriented transport over one non-blocking UDP socket, either as a listening
 * server with many peers or as a client with one server peer. The server answers connects with an
 * HMAC cookie challenge and spends each cookie only once. It also applies rate and count limits,
 * then issues a random 128-bit session id that wraps every later datagram. Send calls only queue
 * frames; IterateOutgoing batches them, retransmits unacknowledged reliable frames, sends
 * keepalives and removes dead peers. IterateIncoming validates each datagram as a whole before
 * applying it in reliable order. Events are queued and dispatched first in, first out, and
 * re-entrancy flags rather than locks guard the pumps.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;

namespace Lornera.Engine.Net.Transport
{
    /// <summary>
    /// Pure-managed UDP transport with per-connection peer/socket model.
    /// Both client and server create a socket: server binds to port for listening,
    /// client binds to ephemeral port and sends to the server.
    /// Every peer owns an endpoint-scoped connection identifier and a random session identity.
    /// Reliable channel has ordering and retransmit; unreliable is fire-and-forget.
    /// </summary>
    public sealed class UdpTransport : ITransport
    {
        // Packet types. 7 is reliable fragmentation; 8 is the address-return cookie challenge; 9 is handshake-derived keepalive;
        // 10 wraps each established reliable/ACK/keepalive/disconnect datagram with a handshake-derived session id.
        // 6 is a batched envelope of many small unreliable datagrams.
        private const byte PConnect = 3, PConnectAck = 4, PDisconnect = 5;
        /// <summary>
        /// Tags are the first byte of every frame, both inside a session envelope and inside a
        /// batch. An unknown tag makes ValidateFrameStructure reject the datagram and makes
        /// ProcessFrame fail the peer, so a new tag has to be handled in both.
        /// </summary>
        private const byte PUnreliable = 0, PReliable = 1, PAck = 2, PBatch = 6, PFragment = 7, PChallenge = 8, PKeepAlive = 9, PSession = 10;

        /// <summary>
        /// Upper bound for a whole datagram on the wire, envelope included. HandleDatagram drops
        /// anything longer, and the outgoing size limits below are derived from it.
        /// </summary>
        private const int MaxDatagram = 1200;
        /// <summary>
        /// Client connect retry period. IterateOutgoing resends the connect frame whenever at least
        /// 0.1 s has passed since the last one, until ConnectTimeout expires.
        /// </summary>
        private const double HandshakeResendSeconds = 0.1;
        /// <summary>Upper bound on datagrams drained from the socket in a single IterateIncoming call,
        /// so a burst cannot stall the calling thread indefinitely.</summary>
        private const int MaxDrainPerIterate = 4096;
        /// <summary>
        /// Carried in connect, challenge and ack frames and mixed into the cookie HMAC. On a
        /// mismatch, either side ignores the handshake frame.
        /// </summary>
        private const uint TransportProtocolVersion = 4;
        private const int CookieBytes = 16;
        private const int SessionIdBytes = 16;
        /// <summary>
        /// A session envelope is the PSession tag plus the 16-byte id, 17 bytes in all, so 1200 -
        /// 17 leaves 1183 bytes for the inner frame or batch.
        /// </summary>
        private const int SessionEnvelopeBytes = 1 + SessionIdBytes;
        private const int MaxInnerDatagram = MaxDatagram - SessionEnvelopeBytes;
        /// <summary>
        /// Connect and challenge layout: tag at 0, little-endian version at 1, nonce at 5, and the
        /// 16-byte cookie at 13, for 29 bytes in all. The cookie's first four bytes are its issue
        /// time, which ValidateCookie reads back.
        /// </summary>
        private const int ConnectFrameBytes = 1 + 4 + 8 + CookieBytes;
        /// <summary>
        /// Connect ack layout: tag, version and nonce as above, then the server-assigned connection
        /// id at 13 and the session id at 17. The client requires the exact length of 49 bytes.
        /// </summary>
        private const int ConnectAckBytes = ConnectFrameBytes + 4 + SessionIdBytes;
        /// <summary>
        /// The receiver accepts reliable sequence numbers at most 63 ahead of RecvExpected; see
        /// IsSequenceInReceiveWindow.
        /// </summary>
        private const int ReliableReceiveWindow = 64;
        /// <summary>
        /// Cap on unacknowledged reliable frames per peer, checked in SendOn. Going over it fails
        /// the peer instead of blocking.
        /// </summary>
        private const int MaxOutstandingReliableFrames = 256;
        /// <summary>
        /// Per-peer limits on the frames and bytes waiting in OutFrames, enforced by CanQueue for
        /// both channels.
        /// </summary>
        private const int MaxQueuedFrames = 1024;
        private const int MaxQueuedBytes = 1024 * 1024;
        /// <summary>
        /// Exactly 256 full fragments: 256 * 1171 = 299776. The largest reliable message therefore
        /// fills MaxFragmentCount chunks of MaxFragmentChunk bytes.
        /// </summary>
        private const int MaxReliableMessageBytes = 299776;
        private const int MaxFragmentCount = 256;
        /// <summary>
        /// Nesting limit for batches inside batches, enforced both when validating and when
        /// processing.
        /// </summary>
        private const int MaxBatchDepth = 4;
        /// <summary>
        /// Hard caps on the sliding handshake log and on the set of remembered cookies. They also
        /// clamp the configurable limits, so these queues and sets stay bounded.
        /// </summary>
        private const int MaxTrackedHandshakeAttempts = 65536;
        private const int MaxTrackedConsumedCookies = 65536;
        /// <summary>
        /// 1183 - 3 - 9 = 1171. A full fragment frame of 9 + 1171 = 1180 bytes, plus its 2-byte
        /// length prefix and the batch tag, fills a batch exactly.
        /// </summary>
        private const int MaxFragmentChunk = MaxInnerDatagram - 3 - 9; // batch tag and length prefix, then the fragment header

        /// <summary>
        /// Per-connection state on both sides: the server keeps one Peer per accepted endpoint in
        /// _peers, and the client keeps a single _serverPeer. It holds reliable send and receive
        /// sequencing, the outgoing queue, reusable send buffers and liveness times. Detached tells
        /// any loop still holding a reference that the peer is gone.
        /// </summary>
        private sealed class Peer
        {
            public readonly EndPoint EndPoint;
            public readonly ulong ClientNonce;
            /// <summary>
            /// Empty until the client's handshake completes; SendEstablishedSpan refuses to send
            /// while it is empty.
            /// </summary>
            public SessionId SessionId;
            public ushort NextSendSeq;   // reliable sequence allocator for this peer
            /// <summary>
            /// Message id shared by all fragments of one large reliable message, so the receiver
            /// can check that they belong together.
            /// </summary>
            public ushort NextMsgId;
            public ushort RecvExpected;  // next reliable sequence expected from this peer
            /// <summary>
            /// At most one partially received fragmented message; DeliverIncoming fails the peer if
            /// fragments of different messages interleave.
            /// </summary>
            public Reassembly ActiveReassembly;
            public UdpRtoEstimator Rto;
            /// <summary>
            /// Set whenever a reliable or fragment frame arrives, duplicates included, so a lost
            /// ACK gets repeated. It is cleared only after SendPendingAck actually sends.
            /// </summary>
            public bool AckPending;
            /// <summary>
            /// HasSentReliable stays false until Flush sends the first reliable frame, and any ACK
            /// before then fails the peer. LastSentReliableSequence is the highest sequence handed
            /// to the socket; an ACK at or beyond the next sequence is treated as malformed.
            /// </summary>
            public bool HasSentReliable;
            public ushort LastSentReliableSequence;
            /// <summary>
            /// Keyed by sequence number. A frame stays here from enqueue until a cumulative ACK
            /// covers it, whether or not Flush has sent it yet.
            /// </summary>
            public readonly Dictionary<ushort, Unacked> Unacked = new Dictionary<ushort, Unacked>();
            /// <summary>
            /// Out-of-order reliable frames inside the receive window, drained by ReliableInOrder
            /// once the gap fills.
            /// </summary>
            public readonly Dictionary<ushort, Incoming> RecvBuffer = new Dictionary<ushort, Incoming>();
            /// <summary>Small unreliable datagrams (unit deltas, state polls) awaiting a batched flush.</summary>
            public readonly List<byte[]> OutFrames = new List<byte[]>();
            /// <summary>
            /// Buffers reused on every send to this peer, so each is overwritten by the next send.
            /// A batch is built in BatchBuffer, then copied into SessionBuffer behind the envelope,
            /// and ACKs use the 3-byte AckBuffer.
            /// </summary>
            public readonly byte[] BatchBuffer = new byte[MaxInnerDatagram];
            public readonly byte[] SessionBuffer = new byte[MaxDatagram];
            /// <summary>
            /// Scratch lists let ResendReliable and the ACK handler collect keys first and change
            /// the Unacked dictionary only after enumerating it.
            /// </summary>
            public readonly List<ushort> ResendScratch = new List<ushort>();
            public readonly List<ushort> AckScratch = new List<ushort>();
            public readonly byte[] AckBuffer = new byte[3];
            /// <summary>
            /// Byte total of OutFrames, kept in step by SendOn and Flush for CanQueue.
            /// </summary>
            public int OutBytes;
            /// <summary>
            /// CreatedAt drives the client connect timeout, LastReceived drives the disconnect
            /// timeout, and LastSent drives the keepalive schedule.
            /// </summary>
            public double CreatedAt;
            public double LastReceived;
            public double LastSent;
            public double LastConnectSent = double.NegativeInfinity; // UDP datagrams can be lost or reordered; handshake retry is required.
            /// <summary>
            /// Set on any protocol violation or send-side overflow. The next IterateOutgoing then
            /// removes a server peer or stops the client.
            /// </summary>
            public bool Failed;
            /// <summary>
            /// Set once the peer leaves _peers or shutdown begins; sends and deliveries check it
            /// and then do nothing.
            /// </summary>
            public bool Detached;

            public Peer(EndPoint endPoint, double now, ulong clientNonce, SessionId sessionId)
            {
                this.EndPoint = endPoint;
                this.ClientNonce = clientNonce;
                this.SessionId = sessionId;
                this.CreatedAt = this.LastReceived = this.LastSent = now;
            }
        }

        /// <summary>
        /// Buffer for the one fragmented message in progress on a peer. NextIndex is the only
        /// fragment index accepted next, and TotalBytes is how far the buffer is filled.
        /// </summary>
        private sealed class Reassembly
        {
            public readonly ushort MsgId;
            public readonly ushort Count;
            public readonly byte[] Buffer;
            public readonly double CreatedAt;
            public int NextIndex;
            public int TotalBytes;

            public Reassembly(ushort msgId, ushort count, int capacity, double createdAt)
            {
                this.MsgId = msgId;
                this.Count = count;
                this.Buffer = new byte[capacity];
                this.CreatedAt = createdAt;
            }
        }

        /// <summary>
        /// A reliable payload parked in RecvBuffer until its turn. Only the second constructor sets
        /// the fragment fields, which lets DeliverIncoming route the payload.
        /// </summary>
        private readonly struct Incoming
        {
            public readonly byte[] Payload;
            public readonly bool IsFragment;
            public readonly ushort MsgId;
            public readonly ushort Index;
            public readonly ushort Count;

            public Incoming(byte[] payload)
            {
                this.Payload = payload;
                this.IsFragment = false;
                this.MsgId = this.Index = this.Count = 0;
            }

            public Incoming(byte[] payload, ushort msgId, ushort index, ushort count)
            {
                this.Payload = payload;
                this.IsFragment = true;
                this.MsgId = msgId;
                this.Index = index;
                this.Count = count;
            }
        }

        /// <summary>
        /// A sent-but-unacked reliable frame. Send order is represented by its dictionary key.
        /// Congestion timing is deliberately separate from connection liveness: only the RTO timer backs off.
        /// </summary>
        private readonly struct Unacked
        {
            public readonly byte[] Frame;
            public readonly double FirstSent;
            public readonly double LastSent;
            public readonly int ResendCount;
            /// <summary>
            /// WasSent stays false while the frame only sits in OutFrames. ResendReliable and the
            /// ACK handler skip such entries, so RTT and resend timing start from the real send.
            /// </summary>
            public readonly bool WasSent;

            private Unacked(byte[] frame, double firstSent, double lastSent, int resendCount, bool wasSent)
            {
                this.Frame = frame;
                this.FirstSent = firstSent;
                this.LastSent = lastSent;
                this.ResendCount = resendCount;
                this.WasSent = wasSent;
            }

            public static Unacked Queued(byte[] frame) => new(frame, 0, 0, 0, false);

            /// <summary>
            /// MarkSent sets both times. MarkResent keeps FirstSent for the RTT sample and
            /// increments ResendCount, which both Karn's rule and the resend limit read.
            /// </summary>
            public Unacked MarkSent(double sentAt) => new(this.Frame, sentAt, sentAt, this.ResendCount, true);
            public Unacked MarkResent(double sentAt) => new(this.Frame, this.FirstSent, sentAt, this.ResendCount + 1, true);
        }

        /// <summary>
        /// 128-bit session id held as two halves. All-zero means no session, and CreateSessionId
        /// never produces it.
        /// </summary>
        private readonly struct SessionId : IEquatable<SessionId>
        {
            public readonly ulong Low;
            public readonly ulong High;
            public bool IsEmpty => this.Low == 0UL && this.High == 0UL;
            public SessionId(ulong low, ulong high) { this.Low = low; this.High = high; }
            public bool Equals(SessionId other) => this.Low == other.Low && this.High == other.High;
            public override bool Equals(object obj) => obj is SessionId value && this.Equals(value);
            public override int GetHashCode() => unchecked(this.Low.GetHashCode() * 397 ^ this.High.GetHashCode());
        }

        /// <summary>
        /// One entry in the sliding handshake log. Its address is kept so the per-address count can
        /// be lowered when the entry expires.
        /// </summary>
        private readonly struct HandshakeAttempt
        {
            public readonly string Address;
            public readonly double At;
            public HandshakeAttempt(string address, double at) { this.Address = address; this.At = at; }
        }

        /// <summary>
        /// Identifies one spend of one cookie: source address and port, client nonce and the
        /// cookie's issue time. Because the issue time is part of the key, a client can keep its
        /// nonce across a fresh challenge, while replaying the same cookie collides.
        /// </summary>
        private readonly struct CookieUseKey : IEquatable<CookieUseKey>
        {
            private readonly string _address;
            private readonly int _port;
            private readonly ulong _nonce;
            private readonly uint _issuedAt;

            public CookieUseKey(string address, int port, ulong nonce, uint issuedAt) =>
                (this._address, this._port, this._nonce, this._issuedAt) = (address, port, nonce, issuedAt);

            public bool Equals(CookieUseKey other) =>
                this._port == other._port && this._nonce == other._nonce && this._issuedAt == other._issuedAt &&
                string.Equals(this._address, other._address, StringComparison.Ordinal);

            public override bool Equals(object obj) => obj is CookieUseKey other && this.Equals(other);

            public override int GetHashCode() => unchecked(
                ((StringComparer.Ordinal.GetHashCode(this._address) * 397 ^ this._port) * 397 ^ this._nonce.GetHashCode()) * 397 ^
                this._issuedAt.GetHashCode());
        }

        /// <summary>
        /// Records when a cookie key was spent, so TryConsumeCookie can expire keys oldest first.
        /// </summary>
        private readonly struct ConsumedCookie
        {
            public readonly CookieUseKey Key;
            public readonly double ConsumedAt;
            public ConsumedCookie(CookieUseKey key, double consumedAt) { this.Key = key; this.ConsumedAt = consumedAt; }
        }

        /// <summary>
        /// Shared one-byte keepalive frame; it is only ever read.
        /// </summary>
        private static readonly byte[] KeepAliveFrame = { PKeepAlive };
        /// <summary>
        /// Client side: the cookie from the latest matching challenge, copied into every later
        /// connect frame while _hasChallenge is set.
        /// </summary>
        private readonly byte[] _challengeCookie = new byte[CookieBytes];

        private readonly int _port;
        private readonly string _remoteHost;
        /// <summary>
        /// Re-entrancy guards. A nested DrainEvents, IterateIncoming or IterateOutgoing call made
        /// from an event handler returns at once while the outer call is still running.
        /// </summary>
        private bool _dispatchingEvents;
        private bool _iteratingIncoming;
        private bool _iteratingOutgoing;
        /// <summary>
        /// Cookie secret rotation state. The previous secret is consulted only when
        /// _hasPreviousCookieSecret is set.
        /// </summary>
        private double _lastCookieSecretRotation;
        private bool _hasPreviousCookieSecret;
        /// <summary>
        /// One socket serves whichever role was started; StartConnection refuses a second role
        /// while this socket exists.
        /// </summary>
        private Socket _socket;
        private EndPoint _serverEndpoint;
        private Peer _serverPeer;
        private LocalConnectionState _clientState;
        private LocalConnectionState _serverStateLocal;
        /// <summary>
        /// Client handshake nonce, never zero. The server echoes it in challenges and acks, and the
        /// client ignores handshake frames carrying any other nonce.
        /// </summary>
        private ulong _clientNonce;
        private bool _hasChallenge;
        /// <summary>
        /// Diagnostic counters, updated with AtomicSaturatingAdd and read through Interlocked, so
        /// the public properties can be polled from another thread.
        /// </summary>
        private long _rejectedConnections;
        private long _reliableQueueOverflows;
        private long _droppedOutOfWindowFrames;
        private long _reassemblyEvictions;
        private long _droppedHandshakePackets;
        private long _challengesSent;
        /// <summary>
        /// Traffic and RTT statistics, guarded by _statisticsGate. The RTT values are doubles
        /// stored as their bit patterns in longs.
        /// </summary>
        private long _packetsSent;
        private long _bytesSent;
        private long _packetsReceived;
        private long _bytesReceived;
        private long _retransmittedPackets;
        private long _retransmittedBytes;
        private long _rttSamples;
        private long _latestRttBits;
        private long _smoothedRttBits;
        private long _rttVariationBits;
        private long _rtoBits;
        /// <summary>
        /// Monotonic time source, used for every timeout in seconds and for cookie issue times in
        /// milliseconds.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Twice MaxDatagram, so a datagram slightly over the limit is still read whole and then
        /// dropped by HandleDatagram's length check.
        /// </summary>
        private readonly byte[] _recvBuf = new byte[MaxDatagram * 2];
        private readonly byte[] _cookieSecret = new byte[32];
        private readonly byte[] _previousCookieSecret = new byte[32];

        // Per-address accept throttling (server only).
        private readonly Dictionary<string, int> _activeByAddress = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Times of recent admissions, used by the rate window in TryConsumeConnectionRate.
        /// </summary>
        private readonly Queue<double> _recentConnections = new Queue<double>();
        private readonly Queue<HandshakeAttempt> _recentHandshakeAttempts = new Queue<HandshakeAttempt>();
        private readonly Dictionary<string, int> _recentHandshakeByAddress = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Spent cookie keys: the set answers whether a key is a duplicate, and the queue expires
        /// keys oldest first.
        /// </summary>
        private readonly Queue<ConsumedCookie> _consumedCookieOrder = new Queue<ConsumedCookie>();
        private readonly HashSet<CookieUseKey> _consumedCookies = new HashSet<CookieUseKey>();
        private readonly List<int> _peerRemovalScratch = new List<int>();
        private readonly Queue<PendingEvent> _pendingEvents = new Queue<PendingEvent>();
        private readonly object _statisticsGate = new object();
        /// <summary>
        /// Connection ids map to peers, and normalized remote endpoints map back to ids; both maps
        /// are changed together.
        /// </summary>
        private readonly Dictionary<int, Peer> _peers = new Dictionary<int, Peer>();
        private readonly Dictionary<EndPoint, int> _endpointToId = new Dictionary<EndPoint, int>();
        /// <summary>
        /// Next candidate connection id; it stays positive and wraps from int.MaxValue back to 1.
        /// </summary>
        private int _nextId = 1;

        /// <summary>
        /// Tunables are read on every use. Zero, negative or infinite TimeSpans fall back to the
        /// defaults shown here through PositiveSeconds and PositiveMilliseconds. Non-positive
        /// handshake and connection limits reject every attempt.
        /// </summary>
        public TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(1);
        /// <summary>
        /// A frame already resent this many times fails the peer the next time it falls due; values
        /// below zero act as zero.
        /// </summary>
        public int MaxReliableResends { get; set; } = 50;
        public TimeSpan ReassemblyTimeout { get; set; } = TimeSpan.FromSeconds(2);
        public int MaxConnectionsPerAddress { get; set; } = 4;
        public int MaxConnections { get; set; } = 1024;
        public int MaxNewConnectionsPerWindow { get; set; } = 20;
        public TimeSpan ConnectionRateWindow { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan CookieLifetime { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan CookieSecretRotation { get; set; } = TimeSpan.FromMinutes(1);
        public int MaxHandshakePacketsPerWindow { get; set; } = 512;
        public int MaxHandshakePacketsPerAddressPerWindow { get; set; } = 32;
        public TimeSpan HandshakeRateWindow { get; set; } = TimeSpan.FromSeconds(1);

        public UdpTransport(int port, string remoteHost = null)
        {
            _port = port;
            _remoteHost = remoteHost;
        }

        // ---------------------------------------------------------------- events
        public event Action<ClientReceivedData> OnClientReceivedData;
        public event Action<ServerReceivedData> OnServerReceivedData;
        public event Action<RemoteConnectionStateArgs> OnRemoteConnectionState;
        public event Action<LocalConnectionStateArgs> OnLocalConnectionState;

        /// <summary>
        /// Reliable messages can reach 299776 bytes through fragmentation. An unreliable payload of
        /// 1179 bytes, plus its tag, its length prefix and the batch tag, fills the 1183-byte inner
        /// datagram exactly.
        /// </summary>
        public int GetMTU(Channel channel) => channel == Channel.Reliable ? MaxReliableMessageBytes : MaxInnerDatagram - 4;
        public long RejectedConnections => System.Threading.Interlocked.Read(ref _rejectedConnections);
        public long ReliableQueueOverflows => System.Threading.Interlocked.Read(ref _reliableQueueOverflows);
        public long DroppedOutOfWindowFrames => System.Threading.Interlocked.Read(ref _droppedOutOfWindowFrames);
        public long ReassemblyEvictions => System.Threading.Interlocked.Read(ref _reassemblyEvictions);
        public long DroppedHandshakePackets => System.Threading.Interlocked.Read(ref _droppedHandshakePackets);
        public long ChallengesSent => System.Threading.Interlocked.Read(ref _challengesSent);
        /// <summary>
        /// Takes the lock so all counters are read from one consistent moment.
        /// </summary>
        public UdpTransportStatistics Statistics
        {
            get
            {
                lock (_statisticsGate)
                {
                    return new UdpTransportStatistics(
                        this._packetsSent, this._bytesSent,
                        this._packetsReceived, this._bytesReceived,
                        this._retransmittedPackets, this._retransmittedBytes,
                        this._rttSamples,
                        ReadDouble(ref _latestRttBits), ReadDouble(ref _smoothedRttBits),
                        ReadDouble(ref _rttVariationBits), ReadDouble(ref _rtoBits));
                }
            }
        }
        /// <summary>
        /// Leaves the atomic diagnostic counters, such as RejectedConnections, untouched.
        /// </summary>
        public void ResetStatistics()
        {
            lock (_statisticsGate)
            {
                this._packetsSent = this._bytesSent = 0; this._packetsReceived = this._bytesReceived = 0;
                this._retransmittedPackets = this._retransmittedBytes = 0; this._rttSamples = 0;
                this._latestRttBits = this._smoothedRttBits = this._rttVariationBits = this._rtoBits = 0L;
            }
        }

        /// <summary>
        /// Reports the socket's actual local port, which differs from the constructor port when the
        /// client binds to port 0. With no socket it falls back to the configured port.
        /// </summary>
        public int BoundPort => (_socket?.LocalEndPoint as IPEndPoint)?.Port ?? _port;

        // ---------------------------------------------------------------- start / stop
        public LocalConnectionState GetConnectionState(bool server)
        {
            return server ? _serverStateLocal : _clientState;
        }

        /// <summary>
        /// Returns false if either role already holds the socket or the requested role is not
        /// stopped. The server binds and raises Started at once. The client only moves to Starting,
        /// because Started waits for a valid connect ack in HandleDatagram.
        /// </summary>
        public bool StartConnection(bool server)
        {
            if (_socket != null /* both sides share Socket now */) return false;

            if ((server ? _serverStateLocal : _clientState) != LocalConnectionState.Stopped) return false;

            if (server)
            {
                _socket = CreateServerSocket(_port);
                // Fresh secrets on each start, so cookies issued in an earlier run cannot
                // validate.
                ResetCookieSecrets();
                _serverStateLocal = LocalConnectionState.Started;

                var pe = PendingEvent.Local(LocalConnectionState.Started, true);
                QueueEvent(in pe);
                DrainEvents();
            }
            else
            {
                // ResolveAddress may block on DNS, and it throws when no IPv4 or IPv6 address is
                // found.
                var address = ResolveAddress(_remoteHost ?? "127.0.0.1");

                _socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
                {
                    Blocking = false
                };
                // Port 0 lets the operating system pick an ephemeral port of the same family as
                // the server address.
                var local = new IPEndPoint(
                    address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any,
                    0);
                _socket.Bind(local);

                _serverEndpoint = new IPEndPoint(address, _port);
                var sendTime = _clock.Elapsed.TotalSeconds;
                // Client handshake uses a client-local nonce for the connection attempt.
                _serverPeer = new Peer(_serverEndpoint, sendTime, 0UL, default);
                this.PublishRtoState(in _serverPeer.Rto);
                _clientNonce = CreateNonce();
                // Clears any cookie left from a previous attempt, so the first connect goes out
                // without one and earns a fresh challenge.
                Array.Clear(_challengeCookie, 0, _challengeCookie.Length);
                _hasChallenge = false;
                _clientState = LocalConnectionState.Starting;

                var pe = PendingEvent.Local(LocalConnectionState.Starting, false);
                QueueEvent(in pe);
                DrainEvents();
            }
            return true;
        }

        /// <summary>
        /// Sends a best-effort disconnect to every server peer, or to the server once a session
        /// exists, then calls Shutdown. Shutdown stops both roles and closes the shared socket,
        /// whichever role was requested.
        /// </summary>
        public bool StopConnection(bool server)
        {
            var current = server ? _serverStateLocal : _clientState;
            if (current == LocalConnectionState.Stopped) return false;

            if (server)
            {
                if (_socket != null)
                {
                    foreach (var kv in _peers)
                    {
                        SendEstablished(kv.Value, new byte[] { PDisconnect });
                    }
                }
            }
            else if (_serverPeer != null && !_serverPeer.SessionId.IsEmpty)
            {
                SendEstablished(_serverPeer, new byte[] { PDisconnect });
            }

            Shutdown();
            return true;
        }

        /// <summary>
        /// Disconnects one server-side peer. The datagram goes out before RemovePeer marks the peer
        /// detached, because SendEstablishedSpan refuses detached peers.
        /// </summary>
        public bool StopConnection(int connectionId)
        {
            if (!_peers.TryGetValue(connectionId, out var p)) return false;
            SendEstablished(p, new byte[] { PDisconnect });
            RemovePeer(connectionId);
            return true;
        }

        /// <summary>
        /// Closes the socket first, so nothing further can be sent, and remembers which roles were
        /// running so each gets one Stopped event. It then marks every peer detached and queues a
        /// remote Stopped for each. Finally it clears all handshake and admission state and
        /// dispatches the events last.
        /// </summary>
        public void Shutdown()
        {
            bool wasClientStarted = _clientState != LocalConnectionState.Stopped;
            bool wasServerStarted = _serverStateLocal != LocalConnectionState.Stopped;

            _clientState = LocalConnectionState.Stopped;
            _serverStateLocal = LocalConnectionState.Stopped;
            try { _socket?.Close(); } catch { }
            _socket = null;

            if (wasClientStarted)
            {
                var pe = PendingEvent.Local(LocalConnectionState.Stopped, false);
                QueueEvent(in pe);
            }
            if (wasServerStarted)
            {
                var pe = PendingEvent.Local(LocalConnectionState.Stopped, true);
                QueueEvent(in pe);
            }
            foreach (var kv in _peers)
            {
                // Detached peers must drop any frame still referenced from `Flush`,
                // `ResendReliable`, or `Deliver`'s iteration stacks — those
                // captured locals can outlive `_peers.Clear()` below.
                kv.Value.Detached = true;
                var pe = PendingEvent.Remote(RemoteConnectionState.Stopped, kv.Key);
                QueueEvent(in pe);
            }
            if (_serverPeer != null) _serverPeer.Detached = true;
            _peers.Clear();
            _endpointToId.Clear();
            _activeByAddress.Clear();
            _recentConnections.Clear();
            _recentHandshakeAttempts.Clear();
            _recentHandshakeByAddress.Clear();
            _consumedCookieOrder.Clear();
            _consumedCookies.Clear();
            _serverPeer = null;
            _serverEndpoint = null;
            _hasChallenge = false;
            Array.Clear(_challengeCookie, 0, _challengeCookie.Length);
            DrainEvents();
        }

        // ---------------------------------------------------------------- send
        public void SendToServer(Channel channel, ArraySegment<byte> data)
        {
            // Data is dropped silently unless the client has finished the handshake.
            if (_clientState != LocalConnectionState.Started)
                return;

            if (_serverPeer == null || _serverEndpoint == null || _serverPeer.Detached) return;
            SendOn(_serverPeer, channel, data);
        }

        /// <summary>
        /// Unknown or detached connection ids are ignored without error.
        /// </summary>
        public void SendToClient(Channel channel, ArraySegment<byte> data, int connectionId)
        {
            if (_serverStateLocal != LocalConnectionState.Started) return;

            if (!_peers.TryGetValue(connectionId, out var p) ) return;
            if (p.Detached) return;
            SendOn(p, channel, data);
        }

        /// <summary>
        /// Only queues frames; nothing reaches the socket until IterateOutgoing calls Flush. Any
        /// reliable overflow marks the peer failed, so the next outgoing pass drops it. An
        /// unreliable payload that does not fit is simply discarded.
        /// </summary>
        private void SendOn(Peer peer, Channel channel, ArraySegment<byte> data)
        {
            if (channel == Channel.Reliable)
            {
                if (data.Count > MaxReliableMessageBytes)
                {
                    FailReliableQueue(peer);
                    return;
                }

                // Example: 2000 bytes needs ceil(2000 / 1171) = 2 chunks, so the budget checks use
                // 2 frames and 2000 + 2 * 9 = 2018 bytes. An empty message still counts as one
                // chunk, and the nine header bytes per chunk overstate a single unfragmented
                // frame, whose header is three bytes.
                var chunks = Math.Max(1, (data.Count + MaxFragmentChunk - 1) / MaxFragmentChunk);
                var totalBytes = checked(data.Count + chunks * 9);
                // All chunks are admitted or none, so a message is never left partly queued.
                if (peer.Unacked.Count + chunks > MaxOutstandingReliableFrames || !CanQueue(peer, chunks, totalBytes))
                {
                    FailReliableQueue(peer);
                    return;
                }

                // Payloads of up to 1171 bytes go out as one PReliable frame: tag, sequence, then
                // data.
                if (data.Count <= MaxFragmentChunk)
                {
                    // Sequence numbers are 16-bit and wrap; comparisons elsewhere use SeqGE and
                    // SeqLE.
                    var seq = peer.NextSendSeq; peer.NextSendSeq++;
                    var frame = new byte[3 + data.Count];
                    frame[0] = PReliable;
                    WriteU16(frame, 1, seq);
                    if (data.Count > 0) Buffer.BlockCopy(data.Array, data.Offset, frame, 3, data.Count);
                    // Tracked as unacknowledged from enqueue, with WasSent still false, so the
                    // outstanding cap counts queued frames too.
                    peer.Unacked[seq] = Unacked.Queued(frame);
                    peer.OutFrames.Add(frame);
                    peer.OutBytes += frame.Length;
                }
                else
                {
                    // Reliable fragmentation.
                    var msgId = peer.NextMsgId; peer.NextMsgId++;
                    int total = data.Count;
                    // Every chunk except the last carries exactly 1171 bytes, and the receiver
                    // enforces this. A 2000-byte message becomes fragments of 1171 and 829 bytes
                    // on consecutive sequence numbers sharing one message id.
                    int count = (total + MaxFragmentChunk - 1) / MaxFragmentChunk;
                    for (int i = 0; i < count; i++)
                    {
                        int off = i * MaxFragmentChunk;
                        int len = Math.Min(MaxFragmentChunk, total - off);
                        var seq = peer.NextSendSeq; peer.NextSendSeq++;
                        var frame = new byte[9 + len];
                        frame[0] = PFragment;
                        // Fragment header: tag at 0, sequence at 1, message id at 3, index at 5,
                        // count at 7, and data from 9.
                        WriteU16(frame, 1, seq); WriteU16(frame, 3, msgId); WriteU16(frame, 5, (ushort)i); WriteU16(frame, 7, (ushort)count);
                        Buffer.BlockCopy(data.Array, data.Offset + off, frame, 9, len);
                        peer.Unacked[seq] = Unacked.Queued(frame);
                        peer.OutFrames.Add(frame);
                        peer.OutBytes += frame.Length;
                    }
                }
            }
            else
            {
                // Unreliable datagrams are batched; the 1-byte tag plus the batch framing
                // must stay inside one session datagram.
                if (data.Count > GetMTU(Channel.Unreliable) || !CanQueue(peer, 1, data.Count + 1)) return;
                // Unreliable frames carry no sequence number and are not tracked after Flush sends
                // them.
                var frame = new byte[1 + data.Count];
                frame[0] = PUnreliable;
                if (data.Count > 0) Buffer.BlockCopy(data.Array, data.Offset, frame, 1, data.Count);
                peer.OutFrames.Add(frame);
                peer.OutBytes += frame.Length;
            }
        }

        /// <summary>
        /// Compares against the room that remains instead of adding to the current totals, so large
        /// requested sizes cannot overflow int.
        /// </summary>
        private static bool CanQueue(Peer peer, int frames, int bytes)
        {
            return frames >= 0 && bytes >= 0 &&
                   frames <= MaxQueuedFrames - peer.OutFrames.Count &&
                   bytes <= MaxQueuedBytes - peer.OutBytes;
        }

        /// <summary>
        /// Counts the overflow and fails the peer; IterateOutgoing then removes a server peer or
        /// stops the client.
        /// </summary>
        private void FailReliableQueue(Peer peer)
        {
            SaturatingIncrement(ref _reliableQueueOverflows);
            peer.Failed = true;
        }

        /// <summary>
        /// Packs OutFrames in order into batches of length-prefixed frames, each batch as full as
        /// the 1183-byte inner limit allows, and sends each in its own session envelope. Frames
        /// leave the queue only after their batch is sent, so a failed send keeps them for the next
        /// pass. Example: frames of 600 and 700 bytes would need 1 + 602 + 702 = 1305 bytes, so the
        /// first batch stops at 603 bytes and the 700-byte frame goes in a second batch.
        /// </summary>
        private void Flush(Peer peer)
        {
            var frames = peer.OutFrames;
            while (frames.Count > 0 && !peer.Detached)
            {
                var batch = peer.BatchBuffer;
                batch[0] = PBatch;
                int i = 1, count = 0;
                for (; count < frames.Count; count++)
                {
                    var f = frames[count];
                    int needed = 2 + f.Length;
                    if (i + needed > MaxInnerDatagram) break;
                    WriteU16(batch, i, (ushort)f.Length); i += 2;
                    Buffer.BlockCopy(f, 0, batch, i, f.Length); i += f.Length;
                }
                // A frame that cannot fit even on its own would block the queue forever, so the
                // peer is failed instead.
                if (count == 0)
                {
                    FailReliableQueue(peer);
                    return;
                }
                if (!SendEstablishedSpan(peer, batch, i)) return;
                // The send time is taken after the batch leaves, so RTT samples start from the
                // actual send.
                var now = _clock.Elapsed.TotalSeconds;
                int sentBytes = 0;
                for (int j = 0; j < count; j++)
                {
                    var f = frames[j];
                    sentBytes += f.Length;
                    // Only reliable and fragment frames get a send time recorded, found through
                    // the sequence at bytes 1 and 2. Frames are queued in sequence order, so
                    // LastSentReliableSequence ends up as the highest sequence sent.
                    if (f.Length < 3 || (f[0] != PReliable && f[0] != PFragment)) continue;
                    ushort seq = ReadU16(f, 1);
                    if (peer.Unacked.TryGetValue(seq, out var u)) peer.Unacked[seq] = u.MarkSent(now);
                    peer.HasSentReliable = true;
                    peer.LastSentReliableSequence = seq;
                }
                frames.RemoveRange(0, count);
                peer.OutBytes -= sentBytes;
                peer.LastSent = now;
            }
        }

        /// <summary>
        /// Sends an unwrapped datagram, used for handshake frames and admission-time disconnects.
        /// Socket errors, disposal and short sends all return false instead of throwing.
        /// </summary>
        private bool SendRaw(EndPoint ep, byte[] frame)
        {
            Socket s = _socket;
            if (s == null) return false;
            try
            {
                int sent = s.SendTo(frame, ep);
                if (sent != frame.Length)
                    return false;
                RecordSentDatagram(sent);
                return true;
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        private bool SendEstablished(Peer peer, byte[] frame, bool retransmission = false)
            => SendEstablishedSpan(peer, frame, frame.Length, retransmission);

        /// <summary>
        /// Copies the first length bytes of frame into SessionBuffer behind the PSession tag and
        /// the peer's session id, then sends them. It returns false when there is no session yet,
        /// the peer is detached, the frame is empty or longer than 1183 bytes, or the socket send
        /// fails.
        /// </summary>
        private bool SendEstablishedSpan(Peer peer, byte[] frame, int length, bool retransmission = false)
        {
            if (peer.SessionId.IsEmpty || peer.Detached || length <= 0 || length > MaxInnerDatagram) return false;
            var wrapped = peer.SessionBuffer;
            wrapped[0] = PSession;
            WriteSessionId(wrapped, 1, peer.SessionId);
            Buffer.BlockCopy(frame, 0, wrapped, SessionEnvelopeBytes, length);
            var socket = _socket;
            if (socket == null) return false;
            try
            {
                int wrappedLength = SessionEnvelopeBytes + length;
                int sent = socket.SendTo(wrapped, 0, wrappedLength, SocketFlags.None, peer.EndPoint);
                if (sent != wrappedLength) return false;
                RecordSentDatagram(sent, retransmission);
                return true;
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        // ---------------------------------------------------------------- incoming pump
        public void IterateIncoming(bool server)
        {
            // The client side runs while Starting as well as Started, because challenges and acks
            // arrive before the session exists; the server side runs only while Started.
            if (_socket == null) return;
            if (server ? _serverStateLocal != LocalConnectionState.Started : _clientState == LocalConnectionState.Stopped) return;

            if (_iteratingIncoming) return;
            _iteratingIncoming = true;
            try
            {
                // ReceiveFrom replaces ep with each sender's address; the initial wildcard only
                // fixes the address family.
                EndPoint ep = new IPEndPoint(
                    _socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

                // Drain the datagrams queued on the socket, bounded by MaxDrainPerIterate.
                // ReceiveFrom throws SocketException once nothing can be read, or
                // ObjectDisposedException if the socket was closed between iterations.
                for (int i = 0; i < MaxDrainPerIterate; i++)
                {
                    Socket s = _socket;
                    if (s == null) return;

                    int n;
                    try
                    {
                        // Checking Available first turns an empty socket into a normal return.
                        if (s.Available <= 0)
                            return;

                        n = s.ReceiveFrom(_recvBuf, ref ep);
                    }
                    catch (SocketException) { return; }       // drained
                    catch (ObjectDisposedException) { return; } // socket closed mid-drain

                    // Empty datagrams are skipped but still count toward the per-call limit.
                    if (n <= 0)
                        continue;

                    RecordReceivedDatagram(n);
                    HandleDatagram(server, ep, _recvBuf, n);
                }
            }
            finally { _iteratingIncoming = false; }
        }

        /// <summary>Parses one datagram. <paramref name="server"/> selects the server- or
        /// client-side branch. Events raised while parsing are queued into
        /// <see cref="_pendingEvents"/> and drained in order.</summary>
        private void HandleDatagram(bool server, EndPoint from, byte[] buf, int len)
        {
            // Tags not listed for a role are ignored without failing anything.
            if (len <= 0 || len > MaxDatagram) return;
            byte tag = buf[0];

            if (server)
            {
                switch (tag)
                {
                    // Server handshake. A well-formed connect first spends handshake budget, then
                    // must carry a valid cookie, or it only earns a challenge. A valid cookie from
                    // the endpoint's current client, recognized by its nonce, is a retransmit and
                    // just repeats the ack. A different nonce means a new client on the same
                    // address and port, which replaces the old peer. An unknown endpoint is
                    // admitted as a new peer.
                    case PConnect:
                        if (len != ConnectFrameBytes || ReadU32(buf, 1) != TransportProtocolVersion)
                            break;

                        ulong nonce = ReadU64(buf, 5);
                        // Zero is reserved; CreateNonce never returns it.
                        if (nonce == 0UL)
                            break;
                        // Dual-mode sockets report IPv4 sources as IPv4-mapped IPv6, so endpoints
                        // are normalized before any lookup or cookie computation.
                        EndPoint endpoint = NormalizeEndpoint(from);
                        double now = _clock.Elapsed.TotalSeconds;
                        if (!TryConsumeHandshakeBudget(endpoint, now))
                        {
                            SaturatingIncrement(ref _droppedHandshakePackets);
                            break;
                        }
                        // An attempt whose cookie does not validate gets a challenge and creates
                        // no state.
                        if (!ValidateCookie(endpoint, nonce, buf, 13, out uint cookieIssuedAt))
                        {
                            SendChallenge(endpoint, nonce);
                            break;
                        }

                        if (_endpointToId.TryGetValue(endpoint, out int activeEndpointId) && _peers.TryGetValue(activeEndpointId, out Peer activeEndpointPeer))
                        {
                            // Same nonce means a retransmitted connect, possibly because the ack
                            // was lost. The existing peer and session are kept, and only the
                            // cookie is recorded.
                            if (activeEndpointPeer.ClientNonce == nonce)
                            {
                                EnsureCookieConsumed(endpoint, nonce, cookieIssuedAt, now);
                            }
                            else if (!TryConsumeCookie(endpoint, nonce, cookieIssuedAt, now))
                            {
                                SaturatingIncrement(ref _droppedHandshakePackets);
                                break;
                            }
                            else
                            {
                                // Replacement: the old peer is detached and its id retired, and
                                // the new peer gets a new id and a session id that cannot equal
                                // the old one. Frames still carrying the old session therefore
                                // stop matching.
                                if (!TryAdmitReplacement(endpoint, now))
                                {
                                    SaturatingIncrement(ref _rejectedConnections);
                                    SendRaw(endpoint, new byte[] { PDisconnect });
                                    break;
                                }
                                int replacementId = NextConnectionId();
                                Peer replacement = new Peer(endpoint, now, nonce, CreateSessionId(activeEndpointPeer.SessionId));
                                this.PublishRtoState(in replacement.Rto);
                                activeEndpointPeer.Detached = true;
                                _peers.Remove(activeEndpointId);
                                _peers[replacementId] = replacement;
                                _endpointToId[endpoint] = replacementId;
                                // Stopped for the old id is queued before Started for the new one,
                                // so subscribers see them in that order.
                                var removed = PendingEvent.Remote(RemoteConnectionState.Stopped, activeEndpointId);
                                QueueEvent(in removed);
                                var added = PendingEvent.Remote(RemoteConnectionState.Started, replacementId);
                                QueueEvent(in added);
                                DrainEvents();
                                activeEndpointId = replacementId;
                                activeEndpointPeer = replacement;
                            }
                        }
                        else
                        {
                            // Drops an id that is still mapped but has no live peer before the
                            // endpoint is admitted again.
                            _endpointToId.Remove(endpoint);
                            if (!TryConsumeCookie(endpoint, nonce, cookieIssuedAt, now))
                            {
                                SaturatingIncrement(ref _droppedHandshakePackets);
                                break;
                            }
                            if (!TryAdmit(endpoint))
                            {
                                SaturatingIncrement(ref _rejectedConnections);
                                SendRaw(endpoint, new byte[] { PDisconnect });
                                break;
                            }
                            activeEndpointId = NextConnectionId();
                            activeEndpointPeer = new Peer(endpoint, now, nonce, CreateSessionId());
                            this.PublishRtoState(in activeEndpointPeer.Rto);
                            _peers[activeEndpointId] = activeEndpointPeer;
                            _endpointToId[endpoint] = activeEndpointId;

                            var pe = PendingEvent.Remote(RemoteConnectionState.Started, activeEndpointId);
                            QueueEvent(in pe);
                            DrainEvents();
                        }
                        // Handlers run by DrainEvents above may have removed this peer or stopped
                        // the server; in either case no ack is sent.
                        if (!IsActiveServerPeer(activeEndpointId, activeEndpointPeer))
                            break;
                        activeEndpointPeer.LastReceived = now;
                        var ack = new byte[ConnectAckBytes];
                        ack[0] = PConnectAck;
                        WriteU32(ack, 1, TransportProtocolVersion);
                        WriteU64(ack, 5, nonce);
                        WriteI32(ack, 13, activeEndpointId);
                        WriteSessionId(ack, SessionEnvelopeBytes, activeEndpointPeer.SessionId);
                        if (SendRaw(activeEndpointPeer.EndPoint, ack))
                            activeEndpointPeer.LastSent = now;
                        break;

                    // Established traffic is matched first by normalized endpoint, then by exact
                    // session id, and mismatches are ignored silently. The whole payload is
                    // checked for structure and ACK plausibility before any of it is processed. A
                    // bad frame deep inside a batch therefore fails the peer before any earlier
                    // frame in that datagram takes effect.
                    case PSession:
                    {
                        EndPoint ep = NormalizeEndpoint(from);
                        if (len <= SessionEnvelopeBytes || !_endpointToId.TryGetValue(ep, out int endpointId) || !this._peers.TryGetValue(endpointId, out Peer peer))
                            break;
                        SessionId receivedSession = ReadSessionId(buf, 1);
                        if (!receivedSession.Equals(peer.SessionId)) break;
                        int innerLen = len - SessionEnvelopeBytes;
                        if (!ValidateFrameStructure(buf, SessionEnvelopeBytes, innerLen) ||
                            !ValidateFrameSemantics(peer, buf, SessionEnvelopeBytes, innerLen))
                        {
                            peer.Failed = true;
                            break;
                        }
                        peer.LastReceived = _clock.Elapsed.TotalSeconds;
                        ProcessFrame(server, peer, endpointId, buf, SessionEnvelopeBytes, innerLen);
                        // ACKs for reliable frames in this datagram go out at once instead of
                        // waiting for IterateOutgoing.
                        SendPendingAck(peer);
                        break;
                    }

                    default:
                        break;
                }
            }
            else
            {
                // The client accepts datagrams only from the server's endpoint, compared after
                // normalization.
                if (_serverEndpoint == null || !EndpointEquals(from, _serverEndpoint)) return;
                switch (tag)
                {
                    // A challenge counts only during the handshake and only for the current nonce.
                    // The stored cookie goes out with the next connect retry, within 0.1 s.
                    case PChallenge:
                        if (_clientState != LocalConnectionState.Starting ||
                            len != ConnectFrameBytes ||
                            ReadU32(buf, 1) != TransportProtocolVersion ||
                            ReadU64(buf, 5) != _clientNonce)
                            break;
                        Buffer.BlockCopy(buf, 13, _challengeCookie, 0, CookieBytes);
                        _hasChallenge = true;
                        if (_serverPeer != null) _serverPeer.LastReceived = _clock.Elapsed.TotalSeconds;
                        break;

                    // A connect ack must match the nonce and carry a positive connection id and a
                    // non-empty session id. It moves the client to Started, after which
                    // SendToServer and SendEstablished work.
                    case PConnectAck:
                        if (len != ConnectAckBytes ||
                            ReadU32(buf, 1) != TransportProtocolVersion ||
                            ReadU64(buf, 5) != _clientNonce ||
                            ReadI32(buf, 13) <= 0)
                            break;
                        if (ReadSessionId(buf, SessionEnvelopeBytes).IsEmpty || _clientState != LocalConnectionState.Starting)
                            break;
                        if (_serverPeer != null)
                        {
                            _serverPeer.SessionId = ReadSessionId(buf, SessionEnvelopeBytes);
                            _serverPeer.LastReceived = _clock.Elapsed.TotalSeconds;
                        }
                        _clientState = LocalConnectionState.Started;

                        var pe = PendingEvent.Local(LocalConnectionState.Started, false);
                        QueueEvent(in pe);
                        DrainEvents();
                        break;

                    // A raw disconnect is honored only while Starting, where the server uses it to
                    // refuse admission; an established disconnect arrives inside PSession.
                    case PDisconnect:
                        if (_clientState != LocalConnectionState.Starting)
                            break;
                        StopConnection(false);
                        break;

                    case PSession:
                        if (len <= SessionEnvelopeBytes || _serverPeer == null || _clientState != LocalConnectionState.Started)
                            break;
                        SessionId receivedSession = ReadSessionId(buf, 1);
                        if (!receivedSession.Equals(_serverPeer.SessionId)) break;
                        int innerLen = len - SessionEnvelopeBytes;
                        if (!ValidateFrameStructure(buf, SessionEnvelopeBytes, innerLen) ||
                            !ValidateFrameSemantics(_serverPeer, buf, SessionEnvelopeBytes, innerLen))
                        {
                            _serverPeer.Failed = true;
                            break;
                        }
                        _serverPeer.LastReceived = _clock.Elapsed.TotalSeconds;
                        var serverPeer = _serverPeer;
                        // The client has no connection ids, so 0 is passed.
                        ProcessFrame(server, serverPeer, 0, buf, SessionEnvelopeBytes, innerLen);
                        SendPendingAck(serverPeer);
                        break;
                }
            }
        }

        /// <summary>
        /// Issues a cookie bound to this endpoint, the nonce and the current millisecond clock,
        /// without storing anything per client; validation later recomputes the HMAC.
        /// </summary>
        private void SendChallenge(EndPoint endpoint, ulong nonce)
        {
            RotateCookieSecretIfDue();
            var challenge = new byte[ConnectFrameBytes];
            challenge[0] = PChallenge;
            WriteU32(challenge, 1, TransportProtocolVersion);
            WriteU64(challenge, 5, nonce);
            // Milliseconds since the transport's clock started, truncated to 32 bits;
            // ValidateCookie subtracts in the same wrapped arithmetic.
            uint issuedAt = unchecked((uint)this._clock.ElapsedMilliseconds);
            Buffer.BlockCopy(ComputeCookie(endpoint, nonce, issuedAt, this._cookieSecret), 0, challenge, 13, CookieBytes);
            if (SendRaw(endpoint, challenge)) SaturatingIncrement(ref _challengesSent);
        }

        /// <summary>
        /// Reads the issue time from the cookie itself and rejects the cookie if it is older than
        /// CookieLifetime or from the future. Otherwise it recomputes the HMAC under the current
        /// secret and, if present, the previous one. Example: issued at 10000 ms and checked at
        /// 13000 ms gives an age of 3000 ms, within the 5000 ms default.
        /// </summary>
        private bool ValidateCookie(EndPoint endpoint, ulong nonce, byte[] frame, int offset, out uint issuedAt)
        {
            issuedAt = ReadU32(frame, offset);
            int ageMilliseconds = unchecked((int)(uint)this._clock.ElapsedMilliseconds - (int)issuedAt);
            double limit = PositiveMilliseconds(CookieLifetime, 5_000);
            if (ageMilliseconds < 0 || ageMilliseconds > limit) return false;
            RotateCookieSecretIfDue();
            if (CookieEquals(ComputeCookie(endpoint, nonce, issuedAt, this._cookieSecret), frame, offset))
                return true;
            return this._hasPreviousCookieSecret &&
                   CookieEquals(ComputeCookie(endpoint, nonce, issuedAt, this._previousCookieSecret), frame, offset);
        }

        /// <summary>
        /// Combines the differences of all 16 bytes before deciding, so the time taken does not
        /// depend on where the first mismatch lies. The expected value holds the 4-byte issue time
        /// followed by 12 HMAC bytes.
        /// </summary>
        private static bool CookieEquals(byte[] expected, byte[] actual, int actualOffset)
        {
            int difference = 0;
            for (int i = 0; i < CookieBytes; i++) difference |= expected[i] ^ actual[actualOffset + i];
            return difference == 0;
        }

        /// <summary>
        /// HMAC-SHA256 over the version, nonce, issue time, port and normalized address bytes,
        /// keyed by the given secret. The cookie is the plain issue time followed by the first 12
        /// digest bytes, so the time is readable but changing it, or the endpoint, breaks the
        /// digest.
        /// </summary>
        private static byte[] ComputeCookie(EndPoint endpoint, ulong nonce, uint issuedAt, byte[] secret)
        {
            byte[] addressBytes = endpoint is IPEndPoint ip ? NormalizeAddress(ip.Address).GetAddressBytes() : Array.Empty<byte>();
            int port = endpoint is IPEndPoint ipEndpoint ? ipEndpoint.Port : 0;
            byte[] material = new byte[4 + 8 + 4 + 4 + addressBytes.Length];
            WriteU32(material, 0, TransportProtocolVersion);
            WriteU64(material, 4, nonce);
            WriteU32(material, 12, issuedAt);
            WriteI32(material, 16, port);
            Buffer.BlockCopy(addressBytes, 0, material, 20, addressBytes.Length);
            using (var hmac = new HMACSHA256(secret))
            {
                byte[] digest = hmac.ComputeHash(material);
                byte[] cookie = new byte[CookieBytes];
                WriteU32(cookie, 0, issuedAt);
                Buffer.BlockCopy(digest, 0, cookie, 4, CookieBytes - 4);
                return cookie;
            }
        }

        /// <summary>
        /// Draws a new random current secret and forgets the previous one.
        /// </summary>
        private void ResetCookieSecrets()
        {
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(this._cookieSecret);
                Array.Clear(this._previousCookieSecret, 0, this._previousCookieSecret.Length);
                this._hasPreviousCookieSecret = false;
                this._lastCookieSecretRotation = this._clock.Elapsed.TotalSeconds;
            }
        }

        /// <summary>
        /// Rotates at most once per max(CookieSecretRotation, CookieLifetime) and keeps exactly one
        /// previous secret. The period is never shorter than a cookie's life, so a cookie issued
        /// just before a rotation still checks against the previous secret. With 60 s and 5 s, a
        /// cookie from 59.9 s stays valid until about 64.9 s.
        /// </summary>
        private void RotateCookieSecretIfDue()
        {
            double now = this._clock.Elapsed.TotalSeconds;
            double rotation = Math.Max(PositiveSeconds(CookieSecretRotation, 60), PositiveSeconds(CookieLifetime, 5));
            if (now - this._lastCookieSecretRotation < rotation) return;
            Buffer.BlockCopy(this._cookieSecret, 0, this._previousCookieSecret, 0, this._cookieSecret.Length);
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(this._cookieSecret);
                this._hasPreviousCookieSecret = true;
                this._lastCookieSecretRotation = now;
            }
        }

        /// <summary>
        /// Rate-limits unauthenticated validation/admission work independently of accepted
        /// connections. This protects listener CPU even when the normal connection budget is free.
        /// </summary>
        private bool TryConsumeHandshakeBudget(EndPoint endpoint, double now)
        {
            // Sliding window. Expired entries are dropped from the front and their per-address
            // counts lowered, then the attempt is refused if the global or per-address count is at
            // its limit. With the defaults, a 33rd connect from one address within a second is
            // dropped whatever its cookie.
            double window = PositiveSeconds(HandshakeRateWindow, 1);
            while (this._recentHandshakeAttempts.Count > 0 && now - this._recentHandshakeAttempts.Peek().At >= window)
            {
                var expired = this._recentHandshakeAttempts.Dequeue();
                if (this._recentHandshakeByAddress.TryGetValue(expired.Address, out int count))
                {
                    if (count <= 1) this._recentHandshakeByAddress.Remove(expired.Address);
                    else this._recentHandshakeByAddress[expired.Address] = count - 1;
                }
            }
            int maximum = Math.Min(MaxTrackedHandshakeAttempts, this.MaxHandshakePacketsPerWindow);
            int maximumPerAddress = Math.Min(MaxTrackedHandshakeAttempts, this.MaxHandshakePacketsPerAddressPerWindow);
            if (maximum <= 0 || maximumPerAddress <= 0 || this._recentHandshakeAttempts.Count >= maximum) return false;
            string address = AddressKey(endpoint);
            this._recentHandshakeByAddress.TryGetValue(address, out int perAddress);
            if (perAddress >= maximumPerAddress) return false;
            this._recentHandshakeAttempts.Enqueue(new HandshakeAttempt(address, now));
            this._recentHandshakeByAddress[address] = perAddress + 1;
            return true;
        }

        /// <summary>
        /// Spends a valid cookie only when it will create active state. Client retransmits and
        /// arbitrary datagrams with valid HMAC bytes therefore cannot bypass the accept limiter.
        /// </summary>
        private bool TryConsumeCookie(EndPoint endpoint, ulong nonce, uint issuedAt, double now)
        {
            // Keys are kept for CookieLifetime; after that, ValidateCookie rejects the cookie by
            // age anyway. A repeated key, or a full set of 65536 keys, refuses the spend.
            double lifetime = PositiveSeconds(CookieLifetime, 5);
            while (this._consumedCookieOrder.Count > 0 && now - this._consumedCookieOrder.Peek().ConsumedAt >= lifetime)
            {
                var expired = this._consumedCookieOrder.Dequeue();
                this._consumedCookies.Remove(expired.Key);
            }
            string address = AddressKey(endpoint);
            int port = endpoint is IPEndPoint ip ? ip.Port : 0;
            var key = new CookieUseKey(address, port, nonce, issuedAt);
            if (this._consumedCookies.Contains(key) || this._consumedCookies.Count >= MaxTrackedConsumedCookies) return false;
            this._consumedCookies.Add(key);
            this._consumedCookieOrder.Enqueue(new ConsumedCookie(key, now));
            return true;
        }

        /// <summary>
        /// An existing connection may receive reliable packets or keepalives before its client
        /// observes the connect acknowledgement. The cookie must still be unique to that attempt.
        /// </summary>
        private void EnsureCookieConsumed(EndPoint endpoint, ulong nonce, uint issuedAt, double now)
        {
            // Unlike TryConsumeCookie, an already recorded key is not an error here, because the
            // same client may resend the same connect.
            string address = AddressKey(endpoint);
            var key = new CookieUseKey(address, endpoint is IPEndPoint ip ? ip.Port : 0, nonce, issuedAt);
            if (!this._consumedCookies.Contains(key)) TryConsumeCookie(endpoint, nonce, issuedAt, now);
        }

        /// <summary>
        /// Checks both the source-derived active-connection cap and a short fixed-window admission
        /// cap. Returns false while leaving the cap counter untouched when another policy rejects
        /// the endpoint.
        /// </summary>
        private bool TryAdmit(EndPoint endpoint)
        {
            // Example: with the defaults, a fifth simultaneous connection from one address is
            // refused because active is already 4. The per-address count rises only when every
            // check passes, the rate window included.
            double now = _clock.Elapsed.TotalSeconds;

            string key = AddressKey(endpoint);
            _activeByAddress.TryGetValue(key, out int active);
            int maximumConnections = Math.Min(MaxTrackedHandshakeAttempts, this.MaxConnections);
            int maximumPerAddress = Math.Min(MaxTrackedHandshakeAttempts, this.MaxConnectionsPerAddress);
            if (maximumConnections <= 0 || maximumPerAddress <= 0 ||
                this._peers.Count >= maximumConnections || active >= maximumPerAddress ||
                !TryConsumeConnectionRate(now))
                return false;
            _activeByAddress[key] = active + 1;
            return true;
        }

        /// <summary>
        /// Admits a replacement only within the same connection and per-address admission budgets
        /// used for a new attempt. A same-port restart therefore cannot bypass abuse limits merely
        /// because it retires an existing peer in the current packet.
        /// </summary>
        private bool TryAdmitReplacement(EndPoint endpoint, double now)
        {
            // The peer about to be retired is still in _peers and still counted for its address,
            // so equality with the limits is allowed. The per-address count is left unchanged
            // because one peer replaces another.
            int maximumConnections = Math.Min(MaxTrackedHandshakeAttempts, this.MaxConnections);
            int maximumPerAddress = Math.Min(MaxTrackedHandshakeAttempts, this.MaxConnectionsPerAddress);
            _activeByAddress.TryGetValue(AddressKey(endpoint), out int activeForAddress);
            return maximumConnections > 0 && maximumPerAddress > 0 &&
                   _peers.Count <= maximumConnections && activeForAddress <= maximumPerAddress &&
                   TryConsumeConnectionRate(now);
        }

        /// <summary>
        /// Caps admissions within a sliding window; entries at least one window old are dropped
        /// first.
        /// </summary>
        private bool TryConsumeConnectionRate(double now)
        {
            double window = PositiveSeconds(ConnectionRateWindow, 1.0);
            while (_recentConnections.Count > 0 && now - _recentConnections.Peek() >= window)
                _recentConnections.Dequeue();
            int maximum = Math.Min(MaxTrackedHandshakeAttempts, this.MaxNewConnectionsPerWindow);
            if (maximum <= 0 || _recentConnections.Count >= maximum) return false;
            _recentConnections.Enqueue(now);
            return true;
        }

        /// <summary>
        /// String key for per-address accounting. IPv4-mapped addresses collapse to their IPv4
        /// form, so both socket families share one count.
        /// </summary>
        private static string AddressKey(EndPoint endpoint) =>
            endpoint is IPEndPoint ip ? NormalizeAddress(ip.Address).ToString() : endpoint.ToString() ?? string.Empty;

        private static bool EndpointEquals(EndPoint left, EndPoint right) =>
            NormalizeEndpoint(left).Equals(NormalizeEndpoint(right));

        /// <summary>
        /// Checking _peers.Count + 1 consecutive candidates finds a free id as long as fewer than
        /// that many ids are in use. Example: with ids 1 and 2 taken and _nextId at 1, the result
        /// is 3.
        /// </summary>
        private int NextConnectionId()
        {
            // Connection ids are local; skip ids in use without risking an endless loop
            // if the 31-bit id space is occupied.
            for (int i = 0; i <= _peers.Count; i++)
            {
                int id = this._nextId;
                this._nextId = this._nextId == int.MaxValue ? 1 : this._nextId + 1;
                if (id > 0 && !_peers.ContainsKey(id)) return id;
            }
            throw new InvalidOperationException("UDP connection id space is exhausted.");
        }

        /// <summary>
        /// Validates a frame and every following frame inside an outer batch without mutating session
        /// state, so malformed datagrams are rejected before any of them is processed.
        /// </summary>
        private static bool ValidateFrameStructure(byte[] buf, int off, int len, int depth = 0)
        {
            // Length rules: an ACK is 3 bytes, a keepalive or disconnect 1, a reliable frame at
            // least 3, and an unreliable frame any length. A fragment needs 2 to 256 chunks, an
            // index below the count, exactly 1171 bytes unless it is last, and a last chunk that
            // keeps the message within 299776 bytes. Unknown tags fail.
            if (len <= 0 || off < 0 || off > buf.Length - len) return false;
            byte tag = buf[off];
            if (tag == PBatch)
            {
                if (depth >= MaxBatchDepth) return false;
                int innerOffset = off + 1;
                int innerEnd = off + len;
                while (innerOffset < innerEnd)
                {
                    if (innerOffset > innerEnd - 2) return false;
                    int innerLength = ReadU16(buf, innerOffset);
                    innerOffset += 2;
                    if (innerLength <= 0 || innerLength > innerEnd - innerOffset ||
                        !ValidateFrameStructure(buf, innerOffset, innerLength, depth + 1)) return false;
                    innerOffset += innerLength;
                }
                return true;
            }
            if (tag == PUnreliable) return true;
            if (tag == PReliable) return len >= 3;
            if (tag == PAck) return len == 3;
            if (tag == PKeepAlive || tag == PDisconnect) return len == 1;
            if (tag != PFragment || len < 9 || len - 9 > MaxFragmentChunk) return false;
            ushort index = ReadU16(buf, off + 5);
            ushort count = ReadU16(buf, off + 7);
            int fragmentLength = len - 9;
            // Example: a count of 256 leaves 299776 - 255 * 1171 = 1171 bytes for the last chunk.
            int maximumFinalBytes = MaxReliableMessageBytes - (count - 1) * MaxFragmentChunk;
            return count >= 2 && count <= MaxFragmentCount && index < count &&
                   fragmentLength > 0 &&
                   (index < count - 1 ? fragmentLength == MaxFragmentChunk : maximumFinalBytes > 0 && fragmentLength <= maximumFinalBytes);
        }

        /// <summary>
        /// Assumes ValidateFrameStructure has already passed, so it reads lengths without bounds
        /// checks. Only ACKs are checked against session state: with LastSentReliableSequence at
        /// 10, an ACK of 11 or later is refused, as is any ACK arriving before a reliable frame was
        /// sent.
        /// </summary>
        private static bool ValidateFrameSemantics(Peer peer, byte[] buf, int off, int len)
        {
            byte tag = buf[off];
            if (tag == PBatch)
            {
                int innerOffset = off + 1;
                int innerEnd = off + len;
                while (innerOffset < innerEnd)
                {
                    int innerLength = ReadU16(buf, innerOffset);
                    innerOffset += 2;
                    if (!ValidateFrameSemantics(peer, buf, innerOffset, innerLength)) return false;
                    innerOffset += innerLength;
                }
                return true;
            }
            if (tag != PAck) return true;

            // Datagrams may be reordered. Reject only an authenticated ACK that exceeds the
            // session high watermark; older ACKs are eventual cumulative acknowledgements.
            ushort ackSequence = ReadU16(buf, off + 1);
            ushort next = (ushort)(peer.LastSentReliableSequence + 1);
            return peer.HasSentReliable && !SeqGE(ackSequence, next);
        }

        /// <summary>
        /// Applies one frame, recursing into batches. It rechecks lengths itself and fails the peer
        /// on any violation. A batch stops as soon as the peer fails or is detached, because a
        /// handler or a disconnect frame can end the connection partway through.
        /// </summary>
        private void ProcessFrame(bool server, Peer peer, int connId, byte[] buf, int off, int len, int depth = 0)
        {
            if (peer.Detached || len <= 0 || off < 0 || off > buf.Length - len) return;
            byte tag = buf[off];

            if (tag == PBatch)
            {
                if (depth >= MaxBatchDepth)
                {
                    peer.Failed = true;
                    return;
                }
                int i = off + 1, end = off + len;
                while (i < end)
                {
                    if (i > end - 2)
                    {
                        peer.Failed = true;
                        return;
                    }
                    int fl = ReadU16(buf, i); i += 2;
                    if (fl <= 0 || fl > end - i)
                    {
                        peer.Failed = true;
                        return;
                    }
                    ProcessFrame(server, peer, connId, buf, i, fl, depth + 1);
                    if (peer.Failed || peer.Detached) return;
                    i += fl;
                }
                return;
            }

            if (tag == PUnreliable)
            {
                // Copied out because _recvBuf is overwritten by the next receive.
                Deliver(server, peer, connId, new ArraySegment<byte>(CopyRange(buf, off + 1, len - 1)), Channel.Unreliable);
                return;
            }

            if (tag == PReliable)
            {
                if (len < 3)
                {
                    peer.Failed = true;
                    return;
                }
                ushort seq = ReadU16(buf, off + 1);
                // Older than RecvExpected means already delivered, so the frame is only
                // re-acknowledged; the sender evidently missed the earlier ACK.
                if (!SeqGE(seq, peer.RecvExpected))
                {
                    MarkAckPending(peer);
                    return;  // duplicate of an already delivered frame
                }
                if (!IsSequenceInReceiveWindow(peer, seq))
                {
                    MarkAckPending(peer);
                    return;
                }
                if (seq != peer.RecvExpected && peer.RecvBuffer.ContainsKey(seq))
                {
                    MarkAckPending(peer);
                    return;
                }
                ReliableInOrder(server, peer, connId, seq, new Incoming(CopyRange(buf, off + 3, len - 3)));
            }
            else if (tag == PFragment)
            {
                if (len < 9 || len - 9 > MaxFragmentChunk)
                {
                    peer.Failed = true;
                    return;
                }
                ushort seq = ReadU16(buf, off + 1);
                ushort msgId = ReadU16(buf, off + 3);
                ushort frag = ReadU16(buf, off + 5);
                ushort fragCount = ReadU16(buf, off + 7);
                int fragLength = len - 9;
                int maximumFinalBytes = MaxReliableMessageBytes - (fragCount - 1) * MaxFragmentChunk;
                if (fragCount < 2 || fragCount > MaxFragmentCount || frag >= fragCount || fragLength <= 0 ||
                    (frag < fragCount - 1 && fragLength != MaxFragmentChunk) ||
                    (frag == fragCount - 1 && (maximumFinalBytes <= 0 || fragLength > maximumFinalBytes)))
                {
                    peer.Failed = true;
                    return;
                }
                if (!SeqGE(seq, peer.RecvExpected))
                {
                    MarkAckPending(peer);
                    return; // duplicate of an already delivered frame
                }
                if (!IsSequenceInReceiveWindow(peer, seq))
                {
                    MarkAckPending(peer);
                    return;
                }
                if (seq != peer.RecvExpected && peer.RecvBuffer.ContainsKey(seq))
                {
                    MarkAckPending(peer);
                    return; // duplicate already awaiting assembly
                }
                ReliableInOrder(server, peer, connId, seq,
                    new Incoming(CopyRange(buf, off + 9, len - 9), msgId, frag, fragCount));
            }
            else if (tag == PAck)
            {
                if (len != 3)
                {
                    peer.Failed = true;
                    return;
                }
                // ACKs are cumulative: every sent, unacknowledged frame at or before ackSeq in
                // sequence order is released. Example: before seq 0 arrives, the receiver ACKs
                // 65535. A sender with LastSentReliableSequence 5 accepts that ACK, but SeqLE(0,
                // 65535) is false, so nothing is freed.
                ushort ackSeq = ReadU16(buf, off + 1);

                // Acknowledgement for something we never sent is malformed; the peer fails.
                ushort high = (ushort)(peer.LastSentReliableSequence + 1);
                if (!peer.HasSentReliable || SeqGE(ackSeq, high))
                {
                    peer.Failed = true;
                    return;
                }
                peer.AckScratch.Clear();
                // The RTT sample comes only from the frame exactly at ackSeq, measured from its
                // first send time.
                bool ambiguousAck = false;
                foreach (var kv in peer.Unacked)
                {
                    if (!kv.Value.WasSent || !SeqLE(kv.Key, ackSeq))
                        continue;
                    peer.AckScratch.Add(kv.Key);
                    if (kv.Value.ResendCount != 0) ambiguousAck = true;
                }
                // Karn's sampling rule: an acknowledgement covering retransmission is ambiguous.
                if (!ambiguousAck && peer.Unacked.TryGetValue(ackSeq, out var acknowledged) && acknowledged.WasSent &&
                    peer.Rto.TryAddAcknowledgement(acknowledged.FirstSent, acknowledged.ResendCount, this._clock.Elapsed.TotalSeconds, out double sampleSeconds))
                    this.PublishRttSample(in peer.Rto, sampleSeconds);
                // Entries are removed after enumeration because a Dictionary cannot change while
                // being enumerated.
                foreach (var seq in peer.AckScratch) peer.Unacked.Remove(seq);
            }
            else if (tag == PKeepAlive)
            {
                if (len != 1)
                {
                    peer.Failed = true;
                    return;
                }
            }
            else if (tag == PDisconnect)
            {
                if (len != 1)
                {
                    peer.Failed = true;
                    return;
                }
                // Marking the peer failed first stops any further frames in the same batch. The
                // server then removes the peer and raises its Stopped event, and the client shuts
                // down.
                peer.Failed = true;
                if (server)
                    RemovePeer(connId);
                else
                    StopConnection(false);
            }
            else
            {
                peer.Failed = true;
            }
        }

        /// <summary>
        /// Reliable delivery policy for the next 64 sequence numbers. Older data is treated as a
        /// duplicate and accepted here; frames beyond the window are counted and dropped.
        /// </summary>
        private bool IsSequenceInReceiveWindow(Peer peer, ushort sequence)
        {
            // Example: with RecvExpected at 100, sequence 163 is accepted (distance 63), while 164
            // is dropped and counted. SeqGE treats a distance below 32768 as ahead, so 2 counts as
            // ahead of 65534.
            if (!SeqGE(sequence, peer.RecvExpected)) return true;
            if (unchecked((ushort)(sequence - peer.RecvExpected)) < ReliableReceiveWindow) return true;
            SaturatingIncrement(ref _droppedOutOfWindowFrames);
            return false;
        }

        /// <summary>
        /// Delivers the expected sequence at once, then any buffered successors one by one, so the
        /// application sees reliable payloads in send order. Later sequences are parked in
        /// RecvBuffer. Delivery runs handlers inline, so the loop stops if a handler fails or
        /// detaches the peer.
        /// </summary>
        private void ReliableInOrder(bool server, Peer peer, int connId, ushort seq, in Incoming incoming)
        {
            if (SeqGE(seq, peer.RecvExpected))
            {
                if (seq == peer.RecvExpected)
                {
                    DeliverIncoming(server, peer, connId, in incoming);
                    if (peer.Failed || peer.Detached) return;
                    peer.RecvExpected++;
                    while (peer.RecvBuffer.TryGetValue(peer.RecvExpected, out var next))
                    {
                        peer.RecvBuffer.Remove(peer.RecvExpected);
                        DeliverIncoming(server, peer, connId, in next);
                        if (peer.Failed || peer.Detached) return;
                        peer.RecvExpected++;
                    }
                }
                else if (!peer.RecvBuffer.ContainsKey(seq))
                {
                    peer.RecvBuffer.Add(seq, incoming);
                }
            }
            // ACK everything up to RecvExpected-1 so the sender can free its buffer.
            MarkAckPending(peer);
        }

        private static void MarkAckPending(Peer peer)
        {
            peer.AckPending = true;
        }

        /// <summary>
        /// ACKs RecvExpected - 1, the last sequence delivered in order. When nothing has arrived
        /// yet this wraps to 65535, which the sender treats as acknowledging nothing. The flag
        /// stays set if the send fails, so the next pass retries.
        /// </summary>
        private void SendPendingAck(Peer peer)
        {
            if (!peer.AckPending || peer.Detached || peer.Failed) return;
            peer.AckBuffer[0] = PAck;
            WriteU16(peer.AckBuffer, 1, (ushort)(peer.RecvExpected - 1));
            if (!SendEstablished(peer, peer.AckBuffer)) return;
            peer.AckPending = false;
            peer.LastSent = _clock.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// A non-fragment payload is delivered directly, but only when no fragmented message is
        /// half built, because that message's remaining fragments must occupy the following
        /// sequence numbers. Fragments must start at index 0 and continue with the same message id
        /// and count and the next index; anything else fails the peer. The buffer is sized for
        /// count full chunks, capped at 299776, so a 2-fragment message reserves 2342 bytes.
        /// </summary>
        private void DeliverIncoming(bool server, Peer peer, int connId, in Incoming item)
        {
            if (!item.IsFragment)
            {
                if (peer.ActiveReassembly != null)
                { peer.Failed = true; return; }
                Deliver(server, peer, connId, new ArraySegment<byte>(item.Payload), Channel.Reliable);
                return;
            }
            double now = this._clock.Elapsed.TotalSeconds;
            // An expired partial message is discarded first. A later fragment of it then arrives
            // with a nonzero index while nothing is in progress, and the peer fails.
            ExpireReassembly(peer, now);
            var partial = peer.ActiveReassembly;
            if (partial == null)
            {
                if (item.Index != 0)
                {
                    peer.Failed = true;
                    return;
                }
                int expected = Math.Min(MaxReliableMessageBytes, item.Count * MaxFragmentChunk);
                partial = new Reassembly(item.MsgId, item.Count, expected, now);
                peer.ActiveReassembly = partial;
            }
            // Only one fragmented message may be in progress per peer. A fragment that continues
            // another message or arrives out of order is rejected rather than interleaved in memory.
            if (partial.MsgId != item.MsgId || partial.Count != item.Count || partial.NextIndex != item.Index)
            { peer.Failed = true; return; }
            // Written as a subtraction so the bounds check cannot overflow.
            if (partial.TotalBytes > partial.Buffer.Length - item.Payload.Length)
            { peer.Failed = true; return; }
            Buffer.BlockCopy(item.Payload, 0, partial.Buffer, partial.TotalBytes, item.Payload.Length);
            partial.TotalBytes += item.Payload.Length;
            partial.NextIndex++;
            if (partial.NextIndex == partial.Count)
            {
                peer.ActiveReassembly = null;
                // The reassembly buffer itself is handed out, not copied; the peer no longer
                // references it.
                Deliver(server, peer, connId, new ArraySegment<byte>(partial.Buffer, 0, partial.TotalBytes), Channel.Reliable);
            }
        }

        /// <summary>
        /// The timeout counts from when fragment 0 arrived, not from the latest fragment.
        /// </summary>
        private void ExpireReassembly(Peer peer, double now)
        {
            var partial = peer.ActiveReassembly;
            if (partial == null || now - partial.CreatedAt < PositiveSeconds(ReassemblyTimeout, 2.0)) return;
            peer.ActiveReassembly = null;
            SaturatingIncrement(ref _reassemblyEvictions);
        }

        /// <summary>
        /// Dispatches at once through DrainEvents, so subscribers run inside the incoming pump
        /// unless a drain is already under way.
        /// </summary>
        private void Deliver(bool server, Peer peer, int connId, ArraySegment<byte> data, Channel channel)
        {
            if (peer.Detached) return;
            var pe = server
                ? PendingEvent.ServerData(new ServerReceivedData(data, channel, connId))
                : PendingEvent.ClientData(new ClientReceivedData(data, channel));
            QueueEvent(in pe);
            DrainEvents();
        }

        // ---------------------------------------------------------------- outgoing pump
        public void IterateOutgoing(bool server)
        {
            // One timer pass. The client first handles connect retries and the connect timeout.
            // Then, for each peer: reassembly expiry, liveness timeout, pending ACK, batch flush,
            // retransmission and keepalive, in that order.
            if (_socket == null) return;
            if (server ? _serverStateLocal != LocalConnectionState.Started : _clientState == LocalConnectionState.Stopped) return;

            if (_iteratingOutgoing) return;
            _iteratingOutgoing = true;
            try
            {
                double now = _clock.Elapsed.TotalSeconds;

                // Client-side connect retry.
                if (!server && _clientState == LocalConnectionState.Starting && _serverEndpoint != null && _serverPeer != null)
                {
                    // ConnectTimeout counts from StartConnection, when _serverPeer was created;
                    // after it expires the client stops and raises Stopped.
                    if (now - _serverPeer.CreatedAt >= PositiveSeconds(ConnectTimeout, 5.0)) { StopConnection(false); return; }
                    // LastConnectSent starts at negative infinity, so the first connect goes out
                    // on the first pass.
                    if (now - _serverPeer.LastConnectSent >= HandshakeResendSeconds)
                    {
                        var p = new byte[ConnectFrameBytes];
                        p[0] = PConnect;
                        WriteU32(p, 1, TransportProtocolVersion);
                        WriteU64(p, 5, _clientNonce);
                        // Until a challenge arrives the cookie region stays zeroed. The server
                        // answers a connect whose cookie does not validate with a challenge, and
                        // the next retry copies that challenge's cookie here.
                        if (_hasChallenge)
                            Buffer.BlockCopy(_challengeCookie, 0, p, 13, CookieBytes);
                        SendRaw(_serverEndpoint, p);
                        _serverPeer.LastConnectSent = now;
                        _serverPeer.LastSent = now;
                    }
                }

                if (server)
                {
                    // Peers that fail or time out are collected here and removed after the loop,
                    // because RemovePeer changes _peers.
                    _peerRemovalScratch.Clear();
                    foreach (var kv in _peers)
                    {
                        var peer = kv.Value;
                        ExpireReassembly(peer, now);
                        if (peer.Failed || now - peer.LastReceived >= PositiveSeconds(DisconnectTimeout, 5.0))
                        {
                            _peerRemovalScratch.Add(kv.Key);
                            continue;
                        }
                        SendPendingAck(peer);
                        Flush(peer);
                        ResendReliable(peer, now);
                        SendKeepAliveIfDue(peer, now);
                        if (peer.Failed) _peerRemovalScratch.Add(kv.Key);
                    }
                    foreach (var id in _peerRemovalScratch) RemovePeer(id);
                    return;
                }

                // Client main peer.
                if (_serverPeer != null)
                {
                    ExpireReassembly(_serverPeer, now);
                    // Liveness is checked only once the client is Started; during the handshake,
                    // ConnectTimeout governs.
                    if (_clientState == LocalConnectionState.Started &&
                        (_serverPeer.Failed || now - _serverPeer.LastReceived >= PositiveSeconds(DisconnectTimeout, 5.0)))
                    {
                        StopConnection(false);
                        return;
                    }
                    SendPendingAck(_serverPeer);
                    Flush(_serverPeer);
                    ResendReliable(_serverPeer, now);
                    SendKeepAliveIfDue(_serverPeer, now);
                    if (_serverPeer.Failed) StopConnection(false);
                }
            }
            finally { _iteratingOutgoing = false; }
        }

        /// <summary>
        /// Resends every sent frame that has gone unacknowledged for at least the current RTO, and
        /// backs the RTO off once per pass if any frame was resent. A due frame already resent
        /// MaxReliableResends times fails the peer and ends the pass. A failed send leaves its
        /// entry unchanged, so it stays due.
        /// </summary>
        private void ResendReliable(Peer peer, double now)
        {
            peer.ResendScratch.Clear();
            double interval = peer.Rto.RtoSeconds;
            foreach (var kv in peer.Unacked)
            {
                if (kv.Value.WasSent && now - kv.Value.LastSent >= interval)
                    peer.ResendScratch.Add(kv.Key);
            }
            bool resent = false;
            foreach (var seq in peer.ResendScratch)
            {
                var u = peer.Unacked[seq];
                if (u.ResendCount >= Math.Max(0, MaxReliableResends))
                {
                    peer.Failed = true;
                    return;
                }
                if (SendEstablished(peer, u.Frame, true))
                {
                    peer.LastSent = now;
                    peer.Unacked[seq] = u.MarkResent(now);
                    resent = true;
                }
            }
            if (resent)
            {
                peer.Rto.BackOff();
                this.PublishRtoState(in peer.Rto);
            }
        }

        /// <summary>
        /// Any send that updates LastSent, ACKs and batches included, postpones the keepalive; the
        /// receiver only refreshes LastReceived from it.
        /// </summary>
        private void SendKeepAliveIfDue(Peer peer, double now)
        {
            if (now - peer.LastSent < PositiveSeconds(KeepAliveInterval, 1.0)) return;
            if (SendEstablished(peer, KeepAliveFrame)) peer.LastSent = now;
        }

        /// <summary>
        /// Returns the fallback for zero, negative, infinite or NaN values, so a bad TimeSpan
        /// setting cannot disable a timeout.
        /// </summary>
        private static double PositiveSeconds(TimeSpan value, double fallback) =>
            value > TimeSpan.Zero && !double.IsInfinity(value.TotalSeconds) && !double.IsNaN(value.TotalSeconds) ? value.TotalSeconds : fallback;

        private static double PositiveMilliseconds(TimeSpan value, double fallback) =>
            value > TimeSpan.Zero && !double.IsInfinity(value.TotalMilliseconds) && !double.IsNaN(value.TotalMilliseconds) ? value.TotalMilliseconds : fallback;

        /// <summary>
        /// Unknown ids are ignored, so removing a peer twice does nothing more. The per-address
        /// count drops by one, and its entry disappears at zero.
        /// </summary>
        private void RemovePeer(int id)
        {
            if (_peers.TryGetValue(id, out var p))
            {
                // Mark detached so any pending frame iteration that captured this Peer
                // (Flush/ResendReliable/Deliver loops) bails out at its next check and
                // stops sending on a closed/closing socket.
                p.Detached = true;
                _endpointToId.Remove(p.EndPoint);
                _peers.Remove(id);
                string key = AddressKey(p.EndPoint);
                if (_activeByAddress.TryGetValue(key, out int active))
                {
                    if (active <= 1) _activeByAddress.Remove(key);
                    else _activeByAddress[key] = active - 1;
                }
                var pe = PendingEvent.Remote(RemoteConnectionState.Stopped, id);
                QueueEvent(in pe);
                DrainEvents();
            }
        }

        /// <summary>
        /// A literal address is used as given; otherwise the DNS results are searched for IPv4
        /// first, then IPv6.
        /// </summary>
        private static IPAddress ResolveAddress(string host)
        {
            if (IPAddress.TryParse(host, out var literal)) return literal;

            var candidates = Dns.GetHostAddresses(host);
            foreach (var candidate in candidates)
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    return candidate;
            }
            foreach (var candidate in candidates)
            {
                if (candidate.AddressFamily == AddressFamily.InterNetworkV6)
                    return candidate;
            }
            throw new SocketException((int)SocketError.HostNotFound);
        }

        /// <summary>
        /// Prefers one dual-mode IPv6 socket that also receives IPv4 traffic. It falls back to an
        /// IPv4-only socket when IPv6 binding or dual mode fails, and exceptions from that fallback
        /// bind reach StartConnection.
        /// </summary>
        private static Socket CreateServerSocket(int port)
        {
            if (Socket.OSSupportsIPv6)
            {
                Socket dual = null;
                try
                {
                    dual = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp) { Blocking = false, DualMode = true };
                    dual.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
                    return dual;
                }
                catch (SocketException)
                {
                    dual?.Dispose();
                }
                catch (PlatformNotSupportedException)
                {
                    dual?.Dispose();
                }
            }
            var v4 = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { Blocking = false };
            v4.Bind(new IPEndPoint(IPAddress.Any, port));
            return v4;
        }

        private static IPAddress NormalizeAddress(IPAddress address) =>
            address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;

        private static EndPoint NormalizeEndpoint(EndPoint endpoint) =>
            endpoint is IPEndPoint ip ? new IPEndPoint(NormalizeAddress(ip.Address), ip.Port) : endpoint;

        /// <summary>
        /// True only if the server is running and this exact object still owns the id, which
        /// excludes a peer replaced or removed during event dispatch.
        /// </summary>
        private bool IsActiveServerPeer(int connectionId, Peer peer) =>
            !peer.Detached && this._serverStateLocal == LocalConnectionState.Started &&
            this._peers.TryGetValue(connectionId, out var active) && ReferenceEquals(active, peer);

        // ---------------------------------------------------------------- events dispatch
        //
        // Events are queued instead of invoking subscribers inline, drained after each batch,
        // and guarded against re-entrancy to keep the dispatch order deterministic.
        private void QueueEvent(in PendingEvent pending) => _pendingEvents.Enqueue(pending);

        /// <summary>
        /// Only the outermost call dispatches. Nested calls from handlers return at once, and the
        /// running loop picks up the events they queued, keeping first-in, first-out order. The
        /// flag is cleared in finally, so a throwing handler leaves later events queued for the
        /// next drain.
        /// </summary>
        private void DrainEvents()
        {
            if (_dispatchingEvents) return;
            _dispatchingEvents = true;
            try
            {
                while (_pendingEvents.Count > 0)
                {
                    var item = _pendingEvents.Dequeue();
                    switch (item.Kind)
                    {
                        case PendingEventKind.Local:
                            OnLocalConnectionState?.Invoke(item.LocalState);
                            break;
                        case PendingEventKind.Remote:
                            OnRemoteConnectionState?.Invoke(item.RemoteState);
                            break;
                        case PendingEventKind.ClientData:
                            OnClientReceivedData?.Invoke(item.ClientReceived);
                            break;
                        case PendingEventKind.ServerData:
                            OnServerReceivedData?.Invoke(item.ServerReceived);
                            break;
                    }
                }
            }
            finally
            {
                _dispatchingEvents = false;
            }
        }

        /// <summary>
        /// The single-writer adds rely on this lock, which also serializes them with Statistics and
        /// ResetStatistics.
        /// </summary>
        private void RecordSentDatagram(int bytes, bool retransmission = false)
        {
            lock (_statisticsGate)
            {
                SaturatingAddSingleWriter(ref this._packetsSent, 1);
                SaturatingAddSingleWriter(ref this._bytesSent, bytes);
                if (retransmission)
                {
                    SaturatingAddSingleWriter(ref this._retransmittedPackets, 1);
                    SaturatingAddSingleWriter(ref this._retransmittedBytes, bytes);
                }
            }
        }

        private void RecordReceivedDatagram(int bytes)
        {
            lock (_statisticsGate)
            {
                SaturatingAddSingleWriter(ref this._packetsReceived, 1);
                SaturatingAddSingleWriter(ref this._bytesReceived, bytes);
            }
        }

        /// <summary>
        /// Stores the latest sample and the estimator state in milliseconds. With several server
        /// peers these fields describe whichever peer reported last.
        /// </summary>
        private void PublishRttSample(in UdpRtoEstimator estimator, double sampleSeconds)
        {
            lock (_statisticsGate)
            {
                WriteDouble(ref this._latestRttBits, sampleSeconds * 1_000.0);
                WriteDouble(ref this._smoothedRttBits, estimator.SmoothedRttSeconds * 1_000.0);
                WriteDouble(ref this._rttVariationBits, estimator.RttVariationSeconds * 1_000.0);
                WriteDouble(ref this._rtoBits, estimator.RtoSeconds * 1_000.0);
                SaturatingAddSingleWriter(ref this._rttSamples, 1);
            }
        }

        /// <summary>
        /// Same as PublishRttSample but without counting a sample; it is used for a new peer and
        /// after a back-off.
        /// </summary>
        private void PublishRtoState(in UdpRtoEstimator estimator)
        {
            lock (_statisticsGate)
            {
                WriteDouble(ref this._latestRttBits, estimator.LatestRttSeconds * 1_000.0);
                WriteDouble(ref this._smoothedRttBits, estimator.SmoothedRttSeconds * 1_000.0);
                WriteDouble(ref this._rttVariationBits, estimator.RttVariationSeconds * 1_000.0);
                WriteDouble(ref this._rtoBits, estimator.RtoSeconds * 1_000.0);
            }
        }

        /// <summary>
        /// Clamps at long.MaxValue instead of wrapping. It is not atomic, so callers hold
        /// _statisticsGate.
        /// </summary>
        private static void SaturatingAddSingleWriter(ref long counter, long value) =>
            counter = counter > long.MaxValue - value ? long.MaxValue : counter + value;
        private static void SaturatingIncrement(ref long counter) => AtomicSaturatingAdd(ref counter, 1);

        /// <summary>
        /// Lock-free compare-and-swap loop that clamps at long.MaxValue, retrying if another thread
        /// changed the counter between the read and the swap. Example: observed long.MaxValue - 1
        /// plus 5 stores long.MaxValue.
        /// </summary>
        private static void AtomicSaturatingAdd(ref long counter, long value)
        {
            if (value <= 0) return;
            long observed, updated;
            do
            {
                observed = System.Threading.Interlocked.Read(ref counter);
                if (observed == long.MaxValue) return;
                updated = observed > long.MaxValue - value ? long.MaxValue : observed + value;
            }
            while (System.Threading.Interlocked.CompareExchange(ref counter, updated, observed) != observed);
        }

        /// <summary>
        /// Doubles are stored as their 64-bit patterns, so Interlocked can read and write them
        /// whole.
        /// </summary>
        private static double ReadDouble(ref long bits) =>
            BitConverter.Int64BitsToDouble(System.Threading.Interlocked.Read(ref bits));
        private static void WriteDouble(ref long bits, double value) =>
            System.Threading.Interlocked.Exchange(ref bits, BitConverter.DoubleToInt64Bits(value));

        // ---------------------------------------------------------------- helpers
        private static byte[] CopyRange(byte[] src, int offset, int count)
        {
            // A negative count yields an empty array.
            var dst = new byte[Math.Max(0, count)];
            if (count > 0) Buffer.BlockCopy(src, offset, dst, 0, count);
            return dst;
        }

        /// <summary>
        /// Every multi-byte protocol field is little-endian.
        /// </summary>
        private static void WriteU16(byte[] buffer, int offset, ushort value) =>
            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(offset, 2), value);

        private static ushort ReadU16(byte[] buffer, int offset) =>
            BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(offset, 2));

        private static void WriteU32(byte[] buffer, int offset, uint value) =>
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset, 4), value);

        private static uint ReadU32(byte[] buffer, int offset) =>
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(offset, 4));

        private static void WriteU64(byte[] buffer, int offset, ulong value) =>
            BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset, 8), value);

        private static ulong ReadU64(byte[] buffer, int offset) =>
            BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(offset, 8));

        private static void WriteI32(byte[] buffer, int offset, int value) =>
            BinaryPrimitives.WriteInt32LittleEndian(buffer.AsSpan(offset, 4), value);

        private static int ReadI32(byte[] buffer, int offset) =>
            BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset, 4));

        /// <summary>
        /// A cryptographically random 64-bit value, redrawn until it is neither zero nor the
        /// excluded value.
        /// </summary>
        private static ulong CreateNonce(ulong excluded = 0UL)
        {
            var bytes = new byte[8];
            using (var random = RandomNumberGenerator.Create())
            {
                ulong nonce;
                do
                {
                    random.GetBytes(bytes);
                    nonce = ReadU64(bytes, 0);
                }
                while (nonce == 0UL || nonce == excluded);
                return nonce;
            }
        }

        /// <summary>
        /// Redraws until the id is non-empty and differs from excluded, which guarantees a
        /// replacement peer a session id different from its predecessor's.
        /// </summary>
        private static SessionId CreateSessionId(SessionId excluded = default)
        {
            var bytes = new byte[SessionIdBytes];
            using (var random = RandomNumberGenerator.Create())
            {
                SessionId sessionId;
                do
                {
                    random.GetBytes(bytes);
                    sessionId = ReadSessionId(bytes, 0);
                }
                while (sessionId.IsEmpty || sessionId.Equals(excluded));
                return sessionId;
            }
        }

        private static void WriteSessionId(byte[] buffer, int offset, SessionId value)
        {
            WriteU64(buffer, offset, value.Low);
            WriteU64(buffer, offset + 8, value.High);
        }

        private static SessionId ReadSessionId(byte[] buffer, int offset) =>
            new SessionId(ReadU64(buffer, offset), ReadU64(buffer, offset + 8));

        /// <summary>
        /// Serial-number comparison on 16-bit sequences: the difference is read as signed, so a
        /// counts as at or after b when it lies less than 32768 ahead. Example: SeqGE(2, 65534)
        /// computes (short)4 &gt;= 0, which is true.
        /// </summary>
        private static bool SeqGE(ushort a, ushort b) => (short)(a - b) >= 0;
        private static bool SeqLE(ushort a, ushort b) => (short)(a - b) <= 0;

        /// <summary>
        /// Tagged union of the four event kinds; only the field matching Kind is set, and the
        /// others stay default.
        /// </summary>
        private readonly struct PendingEvent
        {
            public readonly PendingEventKind Kind;
            public readonly LocalConnectionStateArgs LocalState;
            public readonly RemoteConnectionStateArgs RemoteState;
            public readonly ClientReceivedData ClientReceived;
            public readonly ServerReceivedData ServerReceived;

            private PendingEvent(PendingEventKind kind,
                                 LocalConnectionStateArgs localState,
                                 RemoteConnectionStateArgs remoteState,
                                 ClientReceivedData clientReceived,
                                 ServerReceivedData serverReceived)
            {
                Kind = kind;
                LocalState = localState;
                RemoteState = remoteState;
                ClientReceived = clientReceived;
                ServerReceived = serverReceived;
            }

            public static PendingEvent Local(LocalConnectionState state, bool server) =>
                new PendingEvent(PendingEventKind.Local, new LocalConnectionStateArgs(state, server), default, default, default);

            public static PendingEvent Remote(RemoteConnectionState state, int connectionId) =>
                new PendingEvent(PendingEventKind.Remote, default, new RemoteConnectionStateArgs(state, connectionId), default, default);

            public static PendingEvent ClientData(ClientReceivedData data) =>
                new PendingEvent(PendingEventKind.ClientData, default, default, data, default);

            public static PendingEvent ServerData(ServerReceivedData data) =>
                new PendingEvent(PendingEventKind.ServerData, default, default, default, data);
        }

        private enum PendingEventKind : byte { Local, Remote, ClientData, ServerData }
    }
}
