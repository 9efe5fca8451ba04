/*
 * Runs the client side of an online match: it connects to a server, sends a hello, creates or
 * joins a lobby, and then rebuilds a local simulation from the server's match start. Server ticks
 * are replayed in order, and after each one the local state hash is checked against the server's.
 * Progress is held in `_state`. Registered network handlers move it forward, and any failure goes
 * through `Fail`, which records one message and sets a stop request. Callers must call `Connect`
 * once and then `Pump` every frame, because all timeouts, outgoing input and the deferred
 * connection stop depend on the elapsed time passed to `Pump`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lornera.Engine.Core;
using Lornera.Engine.Net.Runtime;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;
using Lornera.Engine.Net.Transport.WebSocket.Client;
using HollowCrown.Core;
using HollowCrown.Net;

namespace HollowCrown.Game;

public sealed class HollowCrownOnlineClient : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Seconds allowed for each handshake stage (Connecting, AwaitingHello, JoiningLobby).
    /// `_progressTimeout` is reset at every stage change and on every lobby baseline, so the limit
    /// applies per stage and not to the whole handshake.
    /// </summary>
    public const double ConnectionTimeoutSeconds = 10.0;
    /// <summary>
    /// Seconds an active match may go without a tick being accepted into the buffer before the
    /// session fails.
    /// </summary>
    public const double AuthoritativeTickTimeoutSeconds = 5.0;
    /// <summary>
    /// How far ahead of the next expected tick a tick may be buffered. With tick 10 expected, ticks
    /// 10 through 129 are accepted and tick 130 fails.
    /// </summary>
    public const int MaximumBufferedAuthoritativeTicks = 120;

    private readonly NetworkManager _network;
    private readonly ITransport _transport;
    /// <summary>
    /// True only for the URL constructor, so only a transport this class created is disposed in
    /// `DisposeAsync`.
    /// </summary>
    private readonly bool _ownsTransport;
    private readonly string _playerName;
    /// <summary>
    /// Null means this client creates a lobby after the hello; otherwise it holds the normalized
    /// code of the lobby to join.
    /// </summary>
    private readonly string? _joinLobbyCode;
    /// <summary>
    /// Ticks wait here, ordered by tick number, until every earlier tick has been applied; a tick
    /// that arrives out of order waits until the gap before it is filled.
    /// </summary>
    private readonly SortedDictionary<long, AuthoritativeTick> _pendingTicks =
        new SortedDictionary<long, AuthoritativeTick>();

    private HollowCrownOnlineState _state;
    private LobbyState? _lobby;
    private HollowCrownSimulation? _simulation;
    /// <summary>
    /// Indexed by maw id with slot 0 unused; true marks a human participant. Built from the match
    /// start roster and used to check tick inputs.
    /// </summary>
    private bool[] _humanMawIds = Array.Empty<bool>();
    /// <summary>
    /// Reused buffer sized to the match's human count and refilled on every replayed tick, so
    /// replay does not allocate per tick.
    /// </summary>
    private MawInput[] _replayInputs = Array.Empty<MawInput>();
    private int _localMawId;
    /// <summary>
    /// Pre-incremented before each send and reset to 0 at match start, so the first input of a
    /// match carries sequence 1.
    /// </summary>
    private uint _nextInputSequence;
    private double _progressTimeout;
    private double _authoritativeSilence;
    private bool _stopRequested;
    /// <summary>
    /// Set before the client stops its own connection and when it is disposed, so the resulting
    /// disconnect callback does not replace Failed with Disconnected.
    /// </summary>
    private bool _intentionalStop;
    /// <summary>
    /// 0 while live and 1 after disposal; set atomically in `DisposeAsync` and read with `Volatile`
    /// from callbacks.
    /// </summary>
    private int _disposed;

    public string ErrorMessage { get; private set; } = string.Empty;

    public HollowCrownOnlineClient(string serverUrl, string playerName, string? lobbyCode = null)
    {
        // The URL is checked before any transport exists, so a malformed address throws from the
        // constructor.
        var clientTransport = new WebSocketClientTransport(ValidateServerUrl(serverUrl), 256);
        _transport = clientTransport;
        // Message types are looked up in the assembly that holds `HelloRequest`.
        _network = new NetworkManager(clientTransport, new[] { typeof(HelloRequest).Assembly });
        _ownsTransport = true;

        // Name and code are normalized and checked before handlers are registered, so invalid
        // input throws before any subscription is made.
        _playerName = NormalizePlayerName(playerName);
        _joinLobbyCode = lobbyCode is null ? null : NormalizeLobbyCode(lobbyCode);
        RegisterHandlers();
    }

    /// <summary>
    /// Shares an existing manager; its transport is borrowed and is never shut down by this class.
    /// </summary>
    public HollowCrownOnlineClient(NetworkManager network, string playerName, string? lobbyCode = null)
    {
        _network = network ?? throw new ArgumentNullException(nameof(network));
        _transport = network.TransportManager.Transport;
        _ownsTransport = false;

        _playerName = NormalizePlayerName(playerName);
        _joinLobbyCode = lobbyCode is null ? null : NormalizeLobbyCode(lobbyCode);
        RegisterHandlers();
    }

    public HollowCrownOnlineState State => _state;
    public string PlayerName => _playerName;
    public bool IsCreatingLobby => _joinLobbyCode is null;
    public LobbyState? Lobby => _lobby;
    public HollowCrownSimulation? Simulation => _simulation;
    public int LocalMawId => _localMawId;
    /// <summary>
    /// Prefers the server-confirmed code. Before the first baseline it falls back to the requested
    /// join code, or to an empty string when creating a lobby.
    /// </summary>
    public string LobbyCode => _lobby?.LobbyCode ?? _joinLobbyCode ?? string.Empty;
    public HollowCrownErrorCode ErrorCode { get; private set; }
    public bool DesyncDetected { get; private set; }
    public bool IsConnected => _network.Client.IsAuthenticated;
    public int BufferedAuthoritativeTickCount => _pendingTicks.Count;

    /// <summary>
    /// Reads the latest server baseline rather than local intent; it is false before any baseline
    /// arrives or when the local maw id is not listed.
    /// </summary>
    public bool IsOwner => TryGetLocalLobbyMember(out LobbyMember member) && member.IsHost;

    public bool IsReady =>
        TryGetLocalLobbyMember(out LobbyMember member) && member.IsReady;

    /// <summary>
    /// Requires at least two members, with every human ready. Bots count as ready because
    /// `ValidateLobbyState` rejects any unready bot.
    /// </summary>
    public bool CanStartMatch =>
        _state == HollowCrownOnlineState.Lobby &&
        IsOwner &&
        _lobby is { Members.Count: >= 2 } lobby &&
        lobby.Members.All(member => member.IsBot || member.IsReady);

    /// <summary>
    /// Failed and Disconnected show the recorded error text, so the reason for the failure is what
    /// the player sees.
    /// </summary>
    public string StatusMessage => _state switch
    {
        HollowCrownOnlineState.Idle => "READY TO CONNECT",
        HollowCrownOnlineState.Connecting => "CONNECTING TO ALDERMERE",
        HollowCrownOnlineState.AwaitingHello => "PRESENTING YOUR CREST",
        HollowCrownOnlineState.JoiningLobby =>
            IsCreatingLobby ? "RAISING A PRIVATE ROOM" : "SEEKING THE ROOM",
        HollowCrownOnlineState.Lobby => "THE MUSTER AWAITS",
        HollowCrownOnlineState.Countdown => "THE HORN SOUNDS IN THREE SECONDS",
        HollowCrownOnlineState.InMatch => "AUTHORITATIVE MATCH LIVE",
        HollowCrownOnlineState.Results => "THE CROWN HAS BEEN CLAIMED",
        HollowCrownOnlineState.Failed => ErrorMessage,
        HollowCrownOnlineState.Disconnected => ErrorMessage,
        HollowCrownOnlineState.Disposed => "SESSION CLOSED",
        _ => string.Empty,
    };

    public event Action<HollowCrownSimulation>? MatchStarted;
    public event Action<HollowCrownSimulation>? AuthoritativeTickApplied;
    public event Action<HollowCrownOnlineState>? StateChanged;
    public event Action<LobbyState>? LobbyUpdated;

    /// <summary>
    /// Allowed only from Idle. A failed or disconnected client cannot reconnect, so a new instance
    /// is needed.
    /// </summary>
    public void Connect()
    {
        ThrowIfDisposed();
        if (_state is not (HollowCrownOnlineState.Idle))
            throw new InvalidOperationException("A Hollow Crown online client may connect only once.");

        ClearError();
        SetState(HollowCrownOnlineState.Connecting);
        _progressTimeout = 0.0;
        _network.StartClient();
        // If the client did not start, the session fails at once, and the stop request is carried
        // out by the next `Pump`.
        if (!_network.Client.IsStarted)
            Fail(HollowCrownErrorCode.None, "THE NETWORK GATE COULD NOT BE OPENED.");
    }

    /// <summary>
    /// Each frame runs in this order: send the local input, pump the network, turn client errors
    /// into failures, check timeouts and liveness, then carry out any stop requested during those
    /// steps.
    /// </summary>
    public void Pump(double elapsedSeconds, FixVec2 localDirection)
    {
        ThrowIfDisposed();
        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds < 0.0)
            throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        // Long stalls are clamped, so a 2-second hitch adds only 0.25 s to each timeout.
        elapsedSeconds = Math.Min(elapsedSeconds, 0.25);

        if (_state == HollowCrownOnlineState.InMatch &&
            _simulation is { Status: MatchStatus.Active } &&
            _network.Client.IsAuthenticated)
        {
            // Input is tagged with the tick it should apply to, the one after the local
            // simulation's tick: with TickIndex 41, it is sent for tick 42.
            long nextTick = _simulation.TickIndex + 1L;
            // A tick past the uint range is clamped rather than wrapped.
            uint inputTick = nextTick >= uint.MaxValue ? uint.MaxValue : (uint)nextTick;
            var request = new InputRequest(inputTick, ++_nextInputSequence,
                QuantizedMawInput.FromDirection(localDirection));
            // Sent unreliably every frame; a lost input is superseded by the next frame's send.
            _network.Client.Broadcast(request, Channel.UnreliableSequenced);
        }

        if (_network.Client.IsStarted)
        {
            // Exceptions thrown while pumping become a failure state instead of reaching the
            // caller.
            try { _network.Pump(); }
            catch (Exception exception)
            {
                Fail(HollowCrownErrorCode.None, "NETWORK PUMP FAILED: " + CompactError(exception.Message));
            }
        }

        if (_network.Client.LastError is { } protocolError &&
            _state is not (HollowCrownOnlineState.Failed or HollowCrownOnlineState.Disconnected))
        {
            Fail(HollowCrownErrorCode.None,
                "NETWORK PROTOCOL FAILED: " + CompactError(protocolError.Message));
        }

        // The stop is deferred to the end of the frame, so failures raised inside the pump or the
        // checks never stop the connection midway through processing.
        CheckConnectionState(elapsedSeconds);
        if (_stopRequested)
            StopClientAfterPump();
    }

    /// <summary>
    /// Sends no movement; useful outside matches, where no input is sent anyway.
    /// </summary>
    public void Pump(double elapsedSeconds) => Pump(elapsedSeconds, FixVec2.Zero);

    /// <summary>
    /// Silently ignored outside the lobby or before authentication. `IsReady` changes only when the
    /// server's next baseline reports it.
    /// </summary>
    public void SetReady(bool ready)
    {
        ThrowIfDisposed();
        if (_state != HollowCrownOnlineState.Lobby || !_network.Client.IsAuthenticated)
            return;

        ClearError();
        _network.Client.Broadcast(new ReadyRequest(ready), Channel.ReliableOrdered);
    }

    public void StartMatch()
    {
        ThrowIfDisposed();
        if (!CanStartMatch || !_network.Client.IsAuthenticated) return;

        ClearError();
        _network.Client.Broadcast(new StartMatchRequest(0), Channel.ReliableOrdered);
    }

    /// <summary>
    /// Only the owner may ask, and only from the results screen.
    /// </summary>
    public void ReturnToLobby()
    {
        ThrowIfDisposed();
        if (_state != HollowCrownOnlineState.Results || !IsOwner || !_network.Client.IsAuthenticated)
            return;

        ClearError();
        _network.Client.Broadcast(new ReturnToLobbyRequest(0), Channel.ReliableOrdered);
    }

    /// <summary>
    /// Called by both constructors. Only the two events are unsubscribed on disposal; the broadcast
    /// handlers stay registered on the network client.
    /// </summary>
    private void RegisterHandlers()
    {
        _network.Client.RegisterBroadcast<HelloAccepted>(HelloAccepted.Deserialize, OnHelloAccepted);
        _network.Client.RegisterBroadcast<LobbyState>(LobbyState.Deserialize, OnLobbyState);
        _network.Client.RegisterBroadcast<MatchStart>(MatchStart.Deserialize, OnMatchStart);
        _network.Client.RegisterBroadcast<AuthoritativeTick>(AuthoritativeTick.Deserialize, OnAuthoritativeTick);
        _network.Client.RegisterBroadcast<ErrorMessage>(HollowCrown.Net.ErrorMessage.Deserialize, OnError);
        _network.Client.OnAuthenticated += OnAuthenticated;
        _network.Client.OnDisconnected += OnDisconnected;
    }

    /// <summary>
    /// Acts only when Connecting, so a repeated authentication callback cannot resend the hello.
    /// </summary>
    private void OnAuthenticated()
    {
        if (Volatile.Read(ref _disposed) != 0 || _state != HollowCrownOnlineState.Connecting)
            return;
        SetState(HollowCrownOnlineState.AwaitingHello);
        _progressTimeout = 0.0;
        _network.Client.Broadcast(new HelloRequest(1, _playerName),
            Channel.ReliableOrdered);
    }

    /// <summary>
    /// The acceptance must arrive during the hello stage and name this connection's client id;
    /// anything else ends the session.
    /// </summary>
    private void OnHelloAccepted(HelloAccepted message)
    {
        if (_state != HollowCrownOnlineState.AwaitingHello)
        {
            ProtocolFailure("HELLO ACCEPTED OUTSIDE THE OPENING HANDSHAKE.");
            return;
        }
        var local = _network.Client.LocalConnection;
        if (local is null || message.ClientId != local.ClientId)
        {
            ProtocolFailure("HELLO ACCEPTED FOR THE WRONG CLIENT ID.");
            return;
        }

        SetState(HollowCrownOnlineState.JoiningLobby);
        _progressTimeout = 0.0;
        // With no join code, the client asks for a new lobby using the fixed settings shown;
        // otherwise it asks to join the normalized code.
        if (_joinLobbyCode is null)
        {
            _network.Client.Broadcast(
                new CreateLobbyRequest(8, 0, HollowCrownMatchMode.Eight),
                Channel.ReliableOrdered);
        }
        else
        {
            _network.Client.Broadcast(new JoinLobbyRequest(_joinLobbyCode), Channel.ReliableOrdered);
        }
    }

    /// <summary>
    /// Applies a server lobby baseline after validating it. A Results baseline is accepted only
    /// after `DrainAuthoritativeTicks` has already ended the local match. A Lobby baseline discards
    /// the simulation, buffered ticks and human mask, while Countdown and Results keep the finished
    /// or pending match.
    /// </summary>
    private void OnLobbyState(LobbyState message)
    {
        if (!ValidateLobbyState(message, out string error))
        {
            ProtocolFailure(error);
            return;
        }
        if (_state == HollowCrownOnlineState.InMatch)
        {
            ProtocolFailure("A LOBBY BASELINE ARRIVED DURING AN ACTIVE MATCH.");
            return;
        }
        if (message.Phase == LobbyPhase.Results &&
            !(_state == HollowCrownOnlineState.Results &&
              _simulation is { Status: MatchStatus.Ended }))
        {
            ProtocolFailure("RESULTS BASELINE ARRIVED BEFORE LOCAL MATCH COMPLETION.");
            return;
        }

        _lobby = message;
        // The local maw id follows the server baseline, so `IsOwner` and `IsReady` look up the id
        // the server assigned.
        _localMawId = message.LocalMawId;
        _progressTimeout = 0.0;
        if (message.Phase == LobbyPhase.Lobby)
        {
            _simulation = null;
            _pendingTicks.Clear();
            _humanMawIds = Array.Empty<bool>();
            SetState(HollowCrownOnlineState.Lobby);
        }
        else if (message.Phase == LobbyPhase.Countdown)
        {
            SetState(HollowCrownOnlineState.Countdown);
        }
        else if (message.Phase == LobbyPhase.Results)
        {
            SetState(HollowCrownOnlineState.Results);
        }
        else
        {
            ProtocolFailure("LOBBY BASELINE HAS AN INVALID PRE-MATCH PHASE.");
            return;
        }
        // Raised only after the state has been updated, so listeners see the new state.
        LobbyUpdated?.Invoke(message);
    }

    /// <summary>
    /// Accepted from Lobby or Countdown. It builds a fresh simulation from the server's seed,
    /// roster and mode, and any exception from the simulation constructor becomes a failure instead
    /// of escaping.
    /// </summary>
    private void OnMatchStart(MatchStart message)
    {
        if (_state is not (HollowCrownOnlineState.Countdown or HollowCrownOnlineState.Lobby))
        {
            ProtocolFailure("MATCH START ARRIVED OUTSIDE A LOBBY COUNTDOWN.");
            return;
        }
        if (!ValidateMatchStart(message, out MawParticipant[] participants,
            out bool[] humanMawIds, out string error))
        {
            ProtocolFailure(error);
            return;
        }

        HollowCrownSimulation simulation;
        try
        {
            simulation = new HollowCrownSimulation(message.Seed, participants, message.MatchMode);
        }
        catch (Exception exception)
        {
            ProtocolFailure("MATCH BOOTSTRAP FAILED: " + CompactError(exception.Message));
            return;
        }

        _simulation = simulation;
        _localMawId = message.LocalMawId;
        _humanMawIds = humanMawIds;
        // Sized to the roster's human count. Each tick must carry exactly that many inputs
        // (checked in `ValidateAuthoritativeTick`), so replay indexes stay within the buffer.
        _replayInputs = new MawInput[participants.Count(participant => !participant.IsBot)];
        _pendingTicks.Clear();
        _nextInputSequence = 0;
        _authoritativeSilence = 0.0;
        // Also clears `DesyncDetected` from any earlier match.
        ClearError();
        SetState(HollowCrownOnlineState.InMatch);
        MatchStarted?.Invoke(simulation);
    }

    /// <summary>
    /// Checks a server tick and buffers it, then applies every tick that is now consecutive.
    /// </summary>
    private void OnAuthoritativeTick(AuthoritativeTick message)
    {
        if (_state != HollowCrownOnlineState.InMatch || _simulation is null)
        {
            ProtocolFailure("AUTHORITATIVE TICK ARRIVED WITHOUT AN ACTIVE MATCH.");
            return;
        }
        if (!ValidateAuthoritativeTick(message, out string error))
        {
            ProtocolFailure(error);
            return;
        }

        // Worked example with TickIndex 10, so tick 11 is expected: tick 11 is applied at once,
        // tick 14 is buffered, tick 10 fails as stale, and tick 131 (a gap of 120) fails.
        long expected = _simulation.TickIndex + 1L;
        if (message.Tick < expected)
        {
            ProtocolFailure($"STALE AUTHORITATIVE TICK {message.Tick}; EXPECTED {expected}.");
            return;
        }
        if (message.Tick - expected >= MaximumBufferedAuthoritativeTicks)
        {
            ProtocolFailure("AUTHORITATIVE TICK GAP EXCEEDED THE REPLAY WINDOW.");
            return;
        }
        // The same tick number arriving twice is fatal rather than ignored.
        if (!_pendingTicks.TryAdd(message.Tick, message))
        {
            ProtocolFailure($"DUPLICATE AUTHORITATIVE TICK {message.Tick}.");
            return;
        }

        // The silence timer resets when a tick is buffered, even if the tick cannot be applied
        // yet.
        _authoritativeSilence = 0.0;
        DrainAuthoritativeTicks();
    }

    /// <summary>
    /// Repeatedly removes the tick right after the simulation's current one and stops at the first
    /// gap. The state check in the loop condition ends replay as soon as a failure (including one
    /// raised by an event listener) leaves InMatch.
    /// </summary>
    private void DrainAuthoritativeTicks()
    {
        HollowCrownSimulation simulation = _simulation!;
        while (_state == HollowCrownOnlineState.InMatch &&
            _pendingTicks.Remove(simulation.TickIndex + 1L, out AuthoritativeTick message))
        {
            // Human inputs are copied in the order the server listed them, and only that many
            // buffer slots are passed to the simulation.
            for (int index = 0; index < message.HumanInputs.Count; index++)
            {
                AuthoritativeMawInput input = message.HumanInputs[index];
                _replayInputs[index] = new MawInput(input.MawId, input.Input.ToDirection());
            }

            simulation.Tick(_replayInputs.AsSpan(0, message.HumanInputs.Count));
            uint localHash = simulation.StateHash();
            // A hash mismatch stops replay and records both hashes as 8-digit hex for comparison.
            if (localHash != message.StateHash)
            {
                DesyncDetected = true;
                Fail(HollowCrownErrorCode.None,
                    $"AUTHORITATIVE DESYNC AT TICK {message.Tick}: SERVER {message.StateHash:X8}, CLIENT {localHash:X8}.");
                return;
            }
            // Raised only after the tick's hash has matched.
            AuthoritativeTickApplied?.Invoke(simulation);
            if (simulation.Status == MatchStatus.Ended)
            {
                // Ending the match drops any ticks buffered beyond the final one.
                SetState(HollowCrownOnlineState.Results);
                _pendingTicks.Clear();
                return;
            }
        }
    }

    /// <summary>
    /// Records the server's code and detail. The error is fatal if the server says so, or if it
    /// arrives during any handshake stage. A fatal error goes straight to Failed, bypassing `Fail`,
    /// so the server's text is kept without being compacted. A non-fatal error leaves the state
    /// unchanged, and the next `SetReady`, `StartMatch` or `ReturnToLobby` clears it.
    /// </summary>
    private void OnError(ErrorMessage message)
    {
        if (!HollowCrownProtocol.IsValidErrorDetail(message.Detail))
        {
            ProtocolFailure("SERVER ERROR DETAIL EXCEEDED THE PROTOCOL LIMIT.");
            return;
        }

        ErrorCode = message.Code;
        ErrorMessage = string.IsNullOrWhiteSpace(message.Detail)
            ? "THE SERVER REFUSED THE REQUEST."
            : message.Detail;
        bool fatal = message.Fatal || _state is HollowCrownOnlineState.Connecting
            or HollowCrownOnlineState.AwaitingHello or HollowCrownOnlineState.JoiningLobby;
        if (fatal)
        {
            SetState(HollowCrownOnlineState.Failed);
            _stopRequested = true;
        }
    }

    /// <summary>
    /// Ignored after disposal, after a self-initiated stop, or once the session has failed. Any
    /// earlier error text is kept instead of the generic message.
    /// </summary>
    private void OnDisconnected()
    {
        if (Volatile.Read(ref _disposed) != 0 || _intentionalStop ||
            _state == HollowCrownOnlineState.Failed)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ErrorMessage))
            ErrorMessage = "THE SERVER CONNECTION CLOSED.";
        SetState(HollowCrownOnlineState.Disconnected);
    }

    /// <summary>
    /// Runs after the network pump. It advances whichever timer belongs to the current state, then
    /// checks that a session still in progress has a live connection.
    /// </summary>
    private void CheckConnectionState(double elapsedSeconds)
    {
        if (_state is HollowCrownOnlineState.Connecting or HollowCrownOnlineState.AwaitingHello
            or HollowCrownOnlineState.JoiningLobby)
        {
            _progressTimeout += elapsedSeconds;
            if (_progressTimeout >= ConnectionTimeoutSeconds)
            {
                Fail(HollowCrownErrorCode.None,
                    "THE SERVER DID NOT ANSWER BEFORE THE GATE CLOSED.");
            }
        }
        else if (_state == HollowCrownOnlineState.InMatch)
        {
            _authoritativeSilence += elapsedSeconds;
            if (_authoritativeSilence >= AuthoritativeTickTimeoutSeconds)
                Fail(HollowCrownErrorCode.None, "AUTHORITATIVE MATCH TICKS TIMED OUT.");
        }

        // Idle and terminal states skip the liveness checks, so a closed connection does not fail
        // twice.
        if (_state is HollowCrownOnlineState.Idle or HollowCrownOnlineState.Failed or
            HollowCrownOnlineState.Disconnected or HollowCrownOnlineState.Disposed)
        {
            return;
        }

        LocalConnectionState connectionState = _transport.GetConnectionState(false);
        if (!_network.Client.IsStarted || connectionState == LocalConnectionState.Stopped)
            Fail(HollowCrownErrorCode.None, "THE SERVER CONNECTION CLOSED.");

        // Send errors are only visible on the WebSocket transport; a borrowed manager with another
        // transport skips this check.
        if (_transport is WebSocketClientTransport clientTransport &&
            clientTransport.LastSendError is { } sendError)
        {
            Fail(HollowCrownErrorCode.None, "NETWORK SEND FAILED: " + CompactError(sendError.Message));
        }
    }

    /// <summary>
    /// Accepts only 1 to 24 members within the stated capacity. Maw ids must be between 1 and 24
    /// and unique, there must be exactly one host, bots must be ready, and the local maw id must
    /// belong to a human member.
    /// </summary>
    private bool ValidateLobbyState(LobbyState message, out string error)
    {
        error = string.Empty;
        if (!HollowCrownProtocol.IsValidLobbyCode(message.LobbyCode))
        {
            error = "SERVER SENT AN INVALID ROOM CODE.";
            return false;
        }
        if (message.MaxPlayers < 1 ||
            message.MaxPlayers > 24 ||
            message.Members is null || message.Members.Count < 1 ||
            message.Members.Count > 24 ||
            message.Members.Count > message.MaxPlayers)
        {
            error = "SERVER SENT AN INVALID ROOM CAPACITY.";
            return false;
        }
        if (message.Phase is not (LobbyPhase.Lobby or LobbyPhase.Countdown or LobbyPhase.Results))
        {
            error = "SERVER SENT AN INVALID LOBBY PHASE.";
            return false;
        }

        uint seenMaws = 0;
        int hostCount = 0;
        bool localHuman = false;
        for (int index = 0; index < message.Members.Count; index++)
        {
            LobbyMember member = message.Members[index];
            if (member.MawId < 1 || member.MawId > 24 ||
                !HollowCrownProtocol.IsValidPlayerName(member.Label))
            {
                error = "SERVER SENT AN INVALID ROOM MEMBER.";
                return false;
            }

            // Each maw id sets one bit of a 32-bit mask, and maw 24 uses bit 23. Two members both
            // claiming maw 3 collide on bit 2.
            uint maskBit = 1u << (member.MawId - 1);
            if ((seenMaws & maskBit) != 0)
            {
                error = "SERVER SENT DUPLICATE ROOM MAW IDS.";
                return false;
            }
            seenMaws |= maskBit;
            if (member.IsHost) hostCount++;
            if (member.IsBot && !member.IsReady)
            {
                error = "SERVER SENT AN UNREADY BOT.";
                return false;
            }
            if (member.MawId == message.LocalMawId) localHuman = !member.IsBot;
        }

        if (!localHuman || hostCount != 1)
        {
            error = "SERVER ROOM BASELINE HAS NO VALID LOCAL CREST OR OWNER.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// The roster must list maw ids 1..n in order, so index i holds maw i+1, and it must contain
    /// the local maw as a human. `humanMawIds` has n+1 slots so it can be indexed by maw id
    /// directly.
    /// </summary>
    private static bool ValidateMatchStart(MatchStart message,
        out MawParticipant[] participants, out bool[] humanMawIds, out string error)
    {
        participants = Array.Empty<MawParticipant>();
        humanMawIds = Array.Empty<bool>();
        error = string.Empty;

        if (message.StartTick < 0 || message.MatchMode is not (HollowCrownMatchMode.Eight or HollowCrownMatchMode.Twenty) ||
            message.Participants is null ||
            message.Participants.Count < 1 ||
            message.Participants.Count > 24)
        {
            error = "SERVER SENT AN INVALID MATCH BOOTSTRAP.";
            return false;
        }

        participants = new MawParticipant[message.Participants.Count];
        humanMawIds = new bool[message.Participants.Count + 1];
        bool localHuman = false;
        for (int index = 0; index < message.Participants.Count; index++)
        {
            MatchParticipant participant = message.Participants[index];
            int expectedMawId = index + 1;
            if (participant.MawId != expectedMawId ||
                !HollowCrownProtocol.IsValidPlayerName(participant.Label))
            {
                error = "SERVER MATCH ROSTER IS NOT ORDER-STABLE.";
                return false;
            }
            try
            {
                participants[index] = new MawParticipant(participant.Label, participant.IsBot);
            }
            catch (ArgumentException)
            {
                error = "SERVER MATCH ROSTER CONTAINS AN INVALID LABEL.";
                return false;
            }
            humanMawIds[expectedMawId] = !participant.IsBot;
            if (expectedMawId == message.LocalMawId) localHuman = !participant.IsBot;
        }

        if (!localHuman)
        {
            error = "SERVER MATCH ROSTER DOES NOT CONTAIN THE LOCAL HUMAN MAW.";
            return false;
        }
        return true;
    }

    /// <summary>
    /// A tick must be at least 1 and carry as many inputs as the roster has humans, and every input
    /// must target a human maw.
    /// </summary>
    private bool ValidateAuthoritativeTick(AuthoritativeTick message, out string error)
    {
        error = string.Empty;
        if (message.Tick < 1 || !HollowCrownProtocol.IsValidHumanInputs(message.HumanInputs))
        {
            error = "SERVER SENT AN INVALID AUTHORITATIVE TICK.";
            return false;
        }

        int expectedHumans = 0;
        for (int mawId = 1; mawId < _humanMawIds.Length; mawId++)
            if (_humanMawIds[mawId]) expectedHumans++;
        if (message.HumanInputs.Count != expectedHumans)
        {
            error = "AUTHORITATIVE TICK OMITTED A HUMAN INPUT.";
            return false;
        }
        for (int index = 0; index < message.HumanInputs.Count; index++)
        {
            int mawId = message.HumanInputs[index].MawId;
            // The unsigned casts reject negative ids and ids past the array in one comparison: -1
            // becomes a very large value.
            if ((uint)mawId >= (uint)_humanMawIds.Length || !_humanMawIds[mawId])
            {
                error = "AUTHORITATIVE TICK ASSIGNED INPUT TO A NON-HUMAN MAW.";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Linear search of the latest baseline for the local maw id. It returns false when no baseline
    /// exists.
    /// </summary>
    private bool TryGetLocalLobbyMember(out LobbyMember member)
    {
        IReadOnlyList<LobbyMember>? members = _lobby?.Members;
        if (members is not null)
        {
            for (int index = 0; index < members.Count; index++)
            {
                if (members[index].MawId == _localMawId)
                {
                    member = members[index];
                    return true;
                }
            }
        }
        member = default;
        return false;
    }

    private void ProtocolFailure(string message) =>
        Fail(HollowCrownErrorCode.None, message);

    /// <summary>
    /// The first failure wins. Later calls are ignored once the session is failed, disconnected or
    /// disposed, so the original cause stays visible.
    /// </summary>
    private void Fail(HollowCrownErrorCode code, string message)
    {
        if (_state is HollowCrownOnlineState.Failed or HollowCrownOnlineState.Disconnected or
            HollowCrownOnlineState.Disposed)
            return;
        ErrorCode = code;
        ErrorMessage = CompactError(message);
        SetState(HollowCrownOnlineState.Failed);
        _stopRequested = true;
    }

    private void StopClientAfterPump()
    {
        _stopRequested = false;
        // Marked intentional before stopping, so `OnDisconnected` does not turn the failure into a
        // disconnect.
        _intentionalStop = true;
        if (_network.Client.IsStarted)
            _network.Client.StopConnection();
    }

    private void ClearError()
    {
        ErrorCode = HollowCrownErrorCode.None;
        ErrorMessage = string.Empty;
        DesyncDetected = false;
    }

    /// <summary>
    /// Listeners are notified only on an actual change.
    /// </summary>
    private void SetState(HollowCrownOnlineState state)
    {
        if (_state == state) return;
        _state = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Requires an absolute ws or wss URL with a host, and returns the parsed absolute form.
    /// </summary>
    private static string ValidateServerUrl(string serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out Uri? uri) ||
            uri.Scheme is not ("ws" or "wss") || string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ArgumentException("The server URL must be an absolute ws:// or wss:// address.",
                nameof(serverUrl));
        }
        return uri.AbsoluteUri;
    }

    /// <summary>
    /// Null is treated as an empty string, and the name is trimmed and upper-cased before
    /// validation; the server sees this normalized form.
    /// </summary>
    private static string NormalizePlayerName(string playerName)
    {
        string normalized = (playerName ?? string.Empty).Trim().ToUpperInvariant();
        if (!HollowCrownProtocol.IsValidPlayerName(normalized))
        {
            throw new ArgumentException(
                "Player name must contain 1-24 printable characters.",
                nameof(playerName));
        }
        return normalized;
    }

    private static string NormalizeLobbyCode(string lobbyCode)
    {
        string normalized = (lobbyCode ?? string.Empty).Trim().ToUpperInvariant();
        if (!HollowCrownProtocol.IsValidLobbyCode(normalized))
            throw new ArgumentException("The lobby code is not valid.", nameof(lobbyCode));
        return normalized;
    }

    /// <summary>
    /// Collapses line breaks and limits messages to 160 characters, so a 300-character exception
    /// text keeps its first 160. Blank input becomes a generic message.
    /// </summary>
    private static string CompactError(string message)
    {
        string trimmed = string.IsNullOrWhiteSpace(message) ? "UNKNOWN NETWORK FAILURE." : message.Trim();
        trimmed = trimmed.Replace('\r', ' ').Replace('\n', ' ');
        return trimmed.Length <= 160 ? trimmed :
            trimmed[..160];
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }

    /// <summary>
    /// Blocks the caller until asynchronous disposal finishes.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Only the first call does anything. The transport is released in `finally`, so it is disposed
    /// even if stopping the connection throws. The state is set to Disposed directly, without
    /// raising `StateChanged`.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _intentionalStop = true;
        _network.Client.OnAuthenticated -= OnAuthenticated;
        _network.Client.OnDisconnected -= OnDisconnected;
        try
        {
            if (_network.Client.IsStarted)
                _network.Client.StopConnection();
        }
        finally
        {
            if (_ownsTransport)
            {
                if (_transport is IAsyncDisposable asyncTransport)
                    await asyncTransport.DisposeAsync().ConfigureAwait(false);
                else
                    _transport.Shutdown();
            }
            _pendingTicks.Clear();
            _simulation = null;
            _lobby = null;
            _state = HollowCrownOnlineState.Disposed;
        }
    }
}
