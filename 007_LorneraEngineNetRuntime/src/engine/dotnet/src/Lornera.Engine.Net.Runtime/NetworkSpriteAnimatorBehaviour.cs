/*
 * Validates the sprite animator's sync options and replicates a compact sprite animation state
 * (clip, frame, epoch, flags) from the server to observers. The server sets state through
 * SetAuthoritativeState, Restart or CaptureServerState. Each of these updates the local replica
 * and the StateSink, and the server also writes the registered SyncVar. On non-server peers, the
 * SyncVar's OnChange handler validates the incoming value and applies it. OnStartServer publishes
 * the first state and can subscribe to server ticks. OnStopServer and ResetNetworkRuntimeState
 * remove that subscription. The codec fixes a 9-byte layout and one validation rule shared by the
 * local and wire paths.
 */
namespace Lornera.Engine.Net.Runtime;

using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

public sealed class NetworkSpriteAnimatorOptions
{
    public NetworkSpriteAnimatorOptions(
        float sendRate = 0f,
        Channel channel = Channel.Reliable,
        ReadPermission readPermission = ReadPermission.Observers,
        bool autoCaptureServerTicks = true)
    {
        // float.IsFinite must come first because NaN fails every comparison and would otherwise
        // pass the range test.
        if (!float.IsFinite(sendRate) || sendRate < 0f || sendRate > 60f)
        {
            throw new ArgumentOutOfRangeException(nameof(sendRate),
                sendRate, "Sprite animator send rate must be finite and in 0..60 seconds.");
        }
        // An enum value cast from an integer can be neither named channel, so it is rejected here.
        if (channel is not Channel.Unreliable and not Channel.Reliable)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unknown network channel.");
        }
        // Any value ordered above Observers is rejected.
        if (readPermission > ReadPermission.Observers)
        {
            throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, "Unknown read permission.");
        }
        SendRate = sendRate;
        Channel = channel;
        ReadPermission = readPermission;
        AutoCaptureServerTicks = autoCaptureServerTicks;
    }

    public float SendRate { get; }
    public Channel Channel { get; }
    public ReadPermission ReadPermission { get; }
    public bool AutoCaptureServerTicks { get; }

    /// <summary>
    /// Builds new settings on each read with write permission fixed to ServerOnly; the constructor
    /// and CreateContract both use it, so the runtime SyncVar and the published contract describe
    /// the same settings.
    /// </summary>
    internal SyncTypeSettings SyncSettings =>
        new(WritePermission.ServerOnly, ReadPermission, SendRate, Channel);
}

/// <summary>Networks engine-neutral sprite clip/frame/flip state without assets or rendering.</summary>
public sealed class NetworkSpriteAnimatorBehaviour : NetworkBehaviour
{
    /// <summary>
    /// The token spells out the codec's field order and widths: 2 + 2 + 4 + 1 bytes, which equals
    /// WireSize 9.
    /// </summary>
    internal const string WireLayoutToken =
        "network-sprite-animator:v1:clip-u16:frame-u16:epoch-u32:flags-u8";

    private readonly NetworkSpriteAnimatorOptions _options;
    private readonly SyncVar<NetworkSpriteAnimatorState> _state;
    /// <summary>
    /// Records whether OnServerTick was added to Manager.Time.OnTick, so that unsubscribing removes
    /// it only once.
    /// </summary>
    private bool _serverTickSubscribed;
    /// <summary>
    /// Local replica. The server updates it in ApplyLocalState, and non-server peers update it in
    /// OnStateChanged.
    /// </summary>
    private NetworkSpriteAnimatorState _currentState = NetworkSpriteAnimatorState.None();

    public NetworkSpriteAnimatorBehaviour(NetworkSpriteAnimatorOptions? options = null)
    {
        _options = options ?? new NetworkSpriteAnimatorOptions();
        _state = new SyncVar<NetworkSpriteAnimatorState>(
            NetworkSpriteAnimatorState.None(),
            static (writer, state) => NetworkSpriteAnimatorCodec.Write(writer, state),
            static reader => NetworkSpriteAnimatorCodec.Read(reader));
        // Settings are assigned before RegisterSync, so the registered SyncVar already carries the
        // configured permissions, rate and channel.
        _state.Settings = _options.SyncSettings;
        _state.OnChange += OnStateChanged;
        RegisterSync(_state);
    }

    /// <summary>Optional game-layer provider for the authoritative server state.</summary>
    public Func<NetworkSpriteAnimatorState>? StateSource { get; set; }

    /// <summary>Optional game-layer replica applied on server, client-local and remote clients.</summary>
    public Action<NetworkSpriteAnimatorState>? StateSink { get; set; }
    public NetworkSpriteAnimatorOptions Options => _options;
    public NetworkSpriteAnimatorState CurrentState => _currentState;

    /// <summary>The exact wire contract projected into spawn, catch-up and delta manifests.</summary>
    public static NetworkBehaviourContract CreateContract(
        NetworkSpriteAnimatorOptions? options = null)
    {
        // A null argument resolves to the same defaults as the constructor, so the contract
        // matches a behaviour built without options.
        NetworkSpriteAnimatorOptions resolved = options ?? new NetworkSpriteAnimatorOptions();
        return NetworkBehaviourContract.For<NetworkSpriteAnimatorBehaviour>(
            NetworkSyncContract.For<SyncVar<NetworkSpriteAnimatorState>>(
                resolved.SyncSettings,
                WireLayoutToken));
    }

    public void SetAuthoritativeState(NetworkSpriteAnimatorState state)
    {
        // This passes on the server, on a host, and when neither IsClient nor IsServer is set. In
        // the last case only the local replica changes, and OnStartServer later publishes it
        // through its _currentState fallback.
        EnsureAuthoritativeCaller();
        // Validation runs before any mutation, so an invalid state leaves the replica, the sink
        // and the SyncVar untouched.
        NetworkSpriteAnimatorCodec.ValidateLocal(state, nameof(state));
        ApplyLocalState(state);
        if (IsServer)
        {
            _state.Value = state;
        }
    }

    public void Restart(ushort clipId, ushort frameIndex = 0,
        bool playing = true, bool flipX = false, bool flipY = false)
    {
        // The epoch increment wraps on purpose. Zero is reserved by the validator, so
        // uint.MaxValue + 1 wraps to 0 and then becomes 1.
        uint epoch = unchecked(_currentState.Epoch + 1u);
        if (epoch == 0)
        {
            epoch = 1;
        }
        // HasClip is always set, so a restarted state always passes the no-clip rule whatever the
        // other arguments are.
        NetworkSpriteAnimatorFlags flags = NetworkSpriteAnimatorFlags.HasClip |
            (playing ? NetworkSpriteAnimatorFlags.Playing : NetworkSpriteAnimatorFlags.None) |
            (flipX ? NetworkSpriteAnimatorFlags.FlipX : NetworkSpriteAnimatorFlags.None) |
            (flipY ? NetworkSpriteAnimatorFlags.FlipY : NetworkSpriteAnimatorFlags.None);
        SetAuthoritativeState(new NetworkSpriteAnimatorState(
            clipId, frameIndex, epoch, flags));
    }

    /// <summary>Commits one game-layer tick; returns true if the authoritative value changed.</summary>
    public bool CaptureServerState()
    {
        if (!IsServer)
        {
            throw new InvalidOperationException("Sprite animator state can only be captured by a live server object.");
        }
        // With no StateSource, the current replica is recommitted. It already equals _state.Value
        // after a server-side SetAuthoritativeState, so the method returns false.
        NetworkSpriteAnimatorState state = StateSource?.Invoke() ?? _currentState;
        NetworkSpriteAnimatorCodec.ValidateLocal(state, nameof(StateSource));
        // The sink receives the state on every capture, even when the method then reports no
        // change.
        ApplyLocalState(state);
        if (_state.Value == state)
        {
            return false;
        }
        _state.Value = state;
        return true;
    }

    /// <summary>
    /// Writes the initial state unconditionally, then subscribes to ticks only when
    /// AutoCaptureServerTicks is set.
    /// </summary>
    public override void OnStartServer()
    {
        NetworkSpriteAnimatorState state = StateSource?.Invoke() ?? _currentState;
        NetworkSpriteAnimatorCodec.ValidateLocal(state, nameof(StateSource));
        ApplyLocalState(state);
        _state.Value = state;
        if (_options.AutoCaptureServerTicks)
        {
            Manager.Time.OnTick += OnServerTick;
            _serverTickSubscribed = true;
        }
    }

    public override void OnStartClient()
    {
        // Replays the current replica to the sink. On a host the sink has already received it from
        // the server path, so it sees the value twice.
        StateSink?.Invoke(_currentState);
    }

    public override void OnStopServer() => UnsubscribeServerTick();

    internal override void ResetNetworkRuntimeState()
    {
        // The tick handler is removed before the base reset runs.
        UnsubscribeServerTick();
        base.ResetNetworkRuntimeState();
    }

    private void OnServerTick()
    {
        CaptureServerState();
    }

    private void OnStateChanged(NetworkSpriteAnimatorState previous,
        NetworkSpriteAnimatorState next)
    {
        // The server skips this because its own setters already applied the state locally.
        if (IsServer)
        {
            return;
        }
        // A malformed remote value throws InvalidDataException before the replica changes. The
        // replica is updated even when IsClient is false, but the sink is only called when
        // IsClient is true.
        NetworkSpriteAnimatorCodec.ValidateWire(next);
        _currentState = next;
        if (IsClient)
        {
            StateSink?.Invoke(next);
        }
    }

    private void ApplyLocalState(NetworkSpriteAnimatorState state)
    {
        _currentState = state;
        StateSink?.Invoke(state);
    }

    private void EnsureAuthoritativeCaller()
    {
        // A host, where both flags are true, is treated as authoritative.
        if (IsClient && !IsServer)
        {
            throw new InvalidOperationException(
                "Sprite animation sync is server-authoritative; a remote client cannot set it.");
        }
    }

    private void UnsubscribeServerTick()
    {
        // Makes repeated calls harmless, for example OnStopServer followed by a reset.
        if (!_serverTickSubscribed || Manager is null)
        {
            return;
        }
        Manager.Time.OnTick -= OnServerTick;
        _serverTickSubscribed = false;
    }
}

/// <summary>
/// Serializes the state as clip u16, frame u16, epoch u32 and flags u8, and holds the validity
/// rules for both directions.
/// </summary>
internal static class NetworkSpriteAnimatorCodec
{
    internal const int WireSize = 9;
    private const NetworkSpriteAnimatorFlags KnownFlags =
        NetworkSpriteAnimatorFlags.HasClip | NetworkSpriteAnimatorFlags.Playing |
        NetworkSpriteAnimatorFlags.FlipX | NetworkSpriteAnimatorFlags.FlipY;

    public static void Write(Lornera.Engine.Net.Serialization.Writer writer,
        NetworkSpriteAnimatorState state)
    {
        // Writing validates again, so an invalid state throws ArgumentException before any byte is
        // written.
        ValidateLocal(state, nameof(state));
        writer.WriteUInt16(state.ClipId);
        writer.WriteUInt16(state.FrameIndex);
        writer.WriteUInt32(state.Epoch);
        writer.WriteByte((byte)state.Flags);
    }

    public static NetworkSpriteAnimatorState Read(
        Lornera.Engine.Net.Serialization.Reader reader)
    {
        // C# evaluates arguments left to right, so the reads follow the same field order as Write.
        NetworkSpriteAnimatorState state = new(
            reader.ReadUInt16(),
            reader.ReadUInt16(),
            reader.ReadUInt32(),
            (NetworkSpriteAnimatorFlags)reader.ReadByte());
        // Reads use ValidateWire, so bad peer data surfaces as InvalidDataException rather than an
        // argument error.
        ValidateWire(state);
        return state;
    }

    public static void ValidateLocal(NetworkSpriteAnimatorState state, string parameterName)
    {
        string? problem = ValidationProblem(state);
        if (problem is not null)
        {
            throw new ArgumentException(problem, parameterName);
        }
    }

    public static void ValidateWire(NetworkSpriteAnimatorState state)
    {
        string? problem = ValidationProblem(state);
        if (problem is not null)
        {
            throw new InvalidDataException(problem);
        }
    }

    private static string? ValidationProblem(NetworkSpriteAnimatorState state)
    {
        if (state.Epoch == 0)
        {
            return "Sprite animator epoch zero is reserved.";
        }
        // Any bit outside KnownFlags fails, so a future flag cannot be silently dropped.
        if ((state.Flags & ~KnownFlags) != NetworkSpriteAnimatorFlags.None)
        {
            return $"Sprite animator state has unknown flags 0x{(byte)state.Flags:X2}.";
        }
        // A state without a clip must have zero clip and frame and no other flag set; only its
        // epoch may vary.
        if (!state.HasClip && (state.ClipId != 0 || state.FrameIndex != 0 ||
            (state.Flags &
              ~NetworkSpriteAnimatorFlags.HasClip) != NetworkSpriteAnimatorFlags.None))
        {
            return "Sprite animator state without a clip must use zero clip/frame and no playback/flip flags.";
        }
        return null;
    }
}
