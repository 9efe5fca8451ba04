using System.Numerics;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Net.Transport;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Canonical millimetre/snorm wire representation of <see cref="NetworkTransformPose"/>.
/// Positions use a 1 mm quantum; rotations are normalized quaternions encoded as
/// fixed-point components with sign-canonical orientation.
/// </summary>
internal static class NetworkTransformCodec
{
    /// <summary>Millimetre position quantum.</summary>
    internal const float PositionQuantum = 0.001f;

    /// <summary>
    /// ±1.0 maps to ±32767, which keeps every encoded component inside short range and symmetric.
    /// </summary>
    private const double RotationScale = 32767.0;
    /// <summary>
    /// Accepts the rounding drift of four snorm16 components. Each component is off by at most
    /// 0.5/32767 ≈ 1.53e-5, and a unit quaternion's absolute components sum to at most 2, so length
    /// squared moves by about 6.1e-5 at most, well inside ±0.0002.
    /// </summary>
    private const double MinQuantizedRotationLengthSquared = 0.9998d;
    private const double MaxQuantizedRotationLengthSquared = 1.0002d;

    public static NetworkTransformSnapshot Encode(
        uint tick,
        uint sequence,
        uint teleportEpoch,
        NetworkTransformPose pose,
        NetworkTransformSnapshotFlags flags)
    {
        // These checks mirror ValidateWire, so Encode never emits a snapshot that Decode would
        // reject.
        if (sequence == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sequence), "Sequence zero is reserved.");
        }

        if (teleportEpoch == 0)
        {
            throw new ArgumentOutOfRangeException(nameof(teleportEpoch), "Teleport epoch zero is reserved.");
        }

        if ((flags & ~NetworkTransformSnapshotFlags.KnownMask) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(flags), flags, "Unknown NetworkTransform snapshot flag.");
        }

        var normalized = NormalizePose(pose, nameof(pose));
        var x = QuantizeRotation(normalized.Rotation.X);
        var y = QuantizeRotation(normalized.Rotation.Y);
        var z = QuantizeRotation(normalized.Rotation.Z);
        var w = QuantizeRotation(normalized.Rotation.W);

        // q and -q are the same 3D orientation. Choose the opposite carrier when its
        // quantized representation is canonical so replays do not flip hemisphere.
        if (!IsCanonical(x, y, z, w))
        {
            // Encode never yields -32768, since components are within ±1 times 32767, so negation
            // cannot overflow. The cast is needed because unary minus on short produces int.
            x = (short)(-x);
            y = (short)(-y);
            z = (short)(-z);
            w = (short)(-w);
        }

        return new NetworkTransformSnapshot(
            tick,
            sequence,
            teleportEpoch,
            QuantizePosition(normalized.Position.X, nameof(normalized.Position) + ".X"),
            QuantizePosition(normalized.Position.Y, nameof(normalized.Position) + ".Y"),
            QuantizePosition(normalized.Position.Z, nameof(normalized.Position) + ".Z"),
            x,
            y,
            z,
            w,
            flags);
    }

    public static NetworkTransformPose Decode(NetworkTransformSnapshot snapshot)
    {
        ValidateWire(snapshot);

        var rotation = new Quaternion(
            (float)(snapshot.RotationX / RotationScale),
            (float)(snapshot.RotationY / RotationScale),
            (float)(snapshot.RotationZ / RotationScale),
            (float)(snapshot.RotationW / RotationScale));
        // Renormalizes away quantization error. ValidateWire has already guaranteed a length near
        // 1.
        rotation = Quaternion.Normalize(rotation);

        return new NetworkTransformPose(
            new Vector3(
                snapshot.PositionX * PositionQuantum,
                snapshot.PositionY * PositionQuantum,
                snapshot.PositionZ * PositionQuantum),
            rotation);
    }

    public static NetworkTransformPose NormalizePose(NetworkTransformPose pose, string parameterName)
    {
        if (!IsFinite(pose.Position))
        {
            throw new ArgumentOutOfRangeException(parameterName, "NetworkTransform position must be finite.");
        }

        var rotation = pose.Rotation;
        if (!IsFinite(rotation))
        {
            throw new ArgumentOutOfRangeException(parameterName, "NetworkTransform rotation must be finite.");
        }

        var lengthSquared = rotation.LengthSquared();
        // Below this bound, which is length 1e-6, normalizing would amplify float noise into an
        // arbitrary orientation.
        if (!float.IsFinite(lengthSquared) || lengthSquared < 1e-12f)
        {
            throw new ArgumentOutOfRangeException(parameterName, "NetworkTransform rotation must be non-zero.");
        }

        return new NetworkTransformPose(pose.Position, Quaternion.Normalize(rotation));
    }

    /// <summary>
    /// Rejects hostile wire values that can never decode to a canonical pose: reserved identity,
    /// unknown flags, negative orientation hemisphere, or a non-unit quantized quaternion.
    /// </summary>
    public static void ValidateWire(NetworkTransformSnapshot snapshot)
    {
        if (snapshot.Sequence == 0)
        {
            throw new InvalidDataException("NetworkTransform snapshot sequence zero is reserved.");
        }

        if (snapshot.TeleportEpoch == 0)
        {
            throw new InvalidDataException("NetworkTransform snapshot teleport epoch zero is reserved.");
        }

        if ((snapshot.Flags & ~NetworkTransformSnapshotFlags.KnownMask) != 0)
        {
            throw new InvalidDataException($"NetworkTransform snapshot has unknown flags 0x{(byte)snapshot.Flags:X2}.");
        }

        if (!IsCanonical(snapshot.RotationX, snapshot.RotationY, snapshot.RotationZ, snapshot.RotationW))
        {
            throw new InvalidDataException("NetworkTransform quaternion is not in canonical wire orientation.");
        }

        // Double division keeps the length test free of float rounding.
        var x = snapshot.RotationX / RotationScale;
        var y = snapshot.RotationY / RotationScale;
        var z = snapshot.RotationZ / RotationScale;
        var w = snapshot.RotationW / RotationScale;
        var lengthSquared = (x * x) + (y * y) + (z * z) + (w * w);
        if (lengthSquared is < MinQuantizedRotationLengthSquared or > MaxQuantizedRotationLengthSquared)
        {
            throw new InvalidDataException(
                $"NetworkTransform quaternion length squared {lengthSquared:R} is outside the canonical quantized range.");
        }
    }

    private static int QuantizePosition(float value, string component)
    {
        // This is a float division, so a huge finite input can become infinity. The finite test
        // catches that case.
        double scaled = value / PositionQuantum;
        if (!double.IsFinite(scaled) || scaled < int.MinValue || scaled > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(
                component,
                value,
                "NetworkTransform " + component + " exceeds the millimetre-quantized Int32 world range.");
        }

        // Range is about ±2,147,483.647 m. The check above lets, for example, 2147483647.5
        // through. It rounds to 2147483648, and the checked cast then throws OverflowException.
        return checked((int)Math.Round(scaled, MidpointRounding.AwayFromZero));
    }

    private static short QuantizeRotation(float value)
    {
        return checked((short)Math.Round(value * RotationScale, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Exactly one of q and -q passes, because the sign of the first non-zero component (W, then Z,
    /// Y, X) decides. All-zero passes here, but the length check in ValidateWire rejects it.
    /// </summary>
    private static bool IsCanonical(short x, short y, short z, short w)
    {
        if (w != 0)
        {
            return w > 0;
        }

        if (z != 0)
        {
            return z > 0;
        }

        if (y != 0)
        {
            return y > 0;
        }

        return x >= 0;
    }

    private static bool IsFinite(Vector3 value)
    {
        return float.IsFinite(value.X)
            && float.IsFinite(value.Y)
            && float.IsFinite(value.Z);
    }

    private static bool IsFinite(Quaternion value)
    {
        return float.IsFinite(value.X)
            && float.IsFinite(value.Y)
            && float.IsFinite(value.Z)
            && float.IsFinite(value.W);
    }
}

/// <summary>
/// Server-authoritative unreliable pose object with bounded client interpolation. Every captured
/// state rides the unreliable/latest timestamped wire object as one self-consistent value:
/// clients use timestamp+sequence as the ordering authority and never compose unrelated axes from
/// different snapshots.
/// </summary>
public sealed class NetworkTransformBehaviour : NetworkBehaviour
{
    /// <summary>
    /// This token is part of the compatibility contract. A change to the field order or widths
    /// needs a new token.
    /// </summary>
    internal const string WireLayoutToken =
        "network-transform:v1:tick-u32:sequence-u32:teleport-epoch-u32:position-mm-i32x3:rotation-snorm16x4:flags-u8";

    private readonly NetworkTransformOptions _options;
    private readonly SyncVar<NetworkTransformSnapshot> _snapshot;
    private readonly SnapshotTimeline<BufferedPose> _timeline;
    private uint _nextSequence;
    private uint _teleportEpoch;
    private uint _lastPublishedTick;
    private bool _hasPublished;

    private uint _lastReceivedTick;
    private uint _lastReceivedSequence;
    private uint _lastReceivedTeleportEpoch;
    private long _lastUnwrappedTick;
    private bool _hasReceived;

    private bool _serverTickSubscribed;
    private bool _clientTickSubscribed;

    private NetworkTransformPose _currentPose = NetworkTransformPose.Identity;

    /// <param name="options">Immutable interpolation/publication cadence; null uses the defaults.</param>
    public NetworkTransformBehaviour(NetworkTransformOptions? options = null)
    {
        _options = options ?? new NetworkTransformOptions();
        _timeline = new SnapshotTimeline<BufferedPose>(_options.SnapshotCapacity);
        _snapshot = new SyncVar<NetworkTransformSnapshot>(
            default,
            static (writer, value) => value.Write(writer),
            NetworkTransformSnapshot.Read);
        _snapshot.Settings = _options.SyncSettings;
        // Subscribed before RegisterSync so that no replicated value can arrive unobserved.
        _snapshot.OnChange += OnSnapshotChanged;
        RegisterSync(_snapshot);
    }

    /// <summary>
    /// Authoritative pose source for automatic tick publication. When null, the current local
    /// pose is published instead.
    /// </summary>
    public Func<NetworkTransformPose>? PoseSource { get; set; }

    /// <summary>
    /// Optional host application sink: receives the local pose after authoritative
    /// server poses and after each successful client interpolation step.
    /// </summary>
    public Action<NetworkTransformPose>? PoseSink { get; set; }

    /// <summary>Immutable publication/interpolation contract.</summary>
    public NetworkTransformOptions Options => _options;

    /// <summary>Current local pose (server: last captured/applied; client: last interpolated or latest).</summary>
    public NetworkTransformPose CurrentPose => _currentPose;

    /// <summary>Server-to-client buffer depth, including timed teleports.</summary>
    public int BufferedSnapshotCount => _timeline.Count;

    /// <summary>Most recently accepted server tick on a client; zero before the first snapshot.</summary>
    public uint LatestServerTick => _hasReceived ? _lastReceivedTick : 0;

    /// <summary>
    /// Canonical wire/compatibility contract: the sync settings and the fixed-point pose layout
    /// token of the replicated snapshot.
    /// </summary>
    public static NetworkBehaviourContract CreateContract(NetworkTransformOptions? options = null)
    {
        var resolved = options ?? new NetworkTransformOptions();
        return NetworkBehaviourContract.For<NetworkTransformBehaviour>(
            NetworkSyncContract.For<SyncVar<NetworkTransformSnapshot>>(resolved.SyncSettings, WireLayoutToken));
    }

    /// <summary>
    /// Applies a server-authored pose locally. Publication happens through
    /// <see cref="CaptureServerSnapshot"/> or automatic server tick capture.
    /// </summary>
    public void SetAuthoritativePose(NetworkTransformPose pose)
    {
        EnsureAuthoritativeCaller();
        var normalized = NetworkTransformCodec.NormalizePose(pose, nameof(pose));
        ApplyLocalPose(normalized);
    }

    /// <summary>
    /// Publishes the current (or <see cref="PoseSource"/>-current on a live server) pose as an
    /// unreliable timestamped snapshot. Coalesces when the current tick was already published.
    /// Returns true when a new wire snapshot was published.
    /// </summary>
    public bool CaptureServerSnapshot()
    {
        if (!IsServer)
        {
            throw new InvalidOperationException("NetworkTransform snapshots can only be captured by a live server object.");
        }

        return CaptureServerSnapshotCore(NetworkTransformSnapshotFlags.None, forceSameTick: false);
    }

    /// <summary>
    /// Server-authored discontinuity (portal, rebase, respawn, authored camera cut). Clears client
    /// interpolation history and publishes a timestamped teleport snapshot even on the same tick.
    /// </summary>
    public void Teleport(NetworkTransformPose pose)
    {
        EnsureAuthoritativeCaller();
        var normalized = NetworkTransformCodec.NormalizePose(pose, nameof(pose));
        ApplyLocalPose(normalized);
        if (IsServer)
        {
            Publish(normalized, NetworkTransformSnapshotFlags.Teleport, forceSameTick: true);
        }
    }

    /// <summary>
    /// Interpolates the render timeline on a client object. Returns false when no snapshot has
    /// arrived yet or the timeline cannot be sampled.
    /// </summary>
    public bool ApplyClientInterpolation(double renderAlpha = 0.0)
    {
        if (!double.IsFinite(renderAlpha) || renderAlpha is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(renderAlpha), renderAlpha, "Render alpha must be in 0..1.");
        }

        if (IsServer && !IsClient)
        {
            throw new InvalidOperationException("Client interpolation cannot be applied to a server-only object.");
        }

        if (!_hasReceived || Manager is null)
        {
            return false;
        }

        // Extrapolate the latest server tick by receive-local ticks since acceptance. This keeps
        // interpolation delay finite after the absolute uint tick domain wraps without treating
        // wrapped absolute ticks as arithmetic doubles across the boundary.
        var ticksSinceReceive = unchecked((int)(Manager.Time.Tick - _lastReceivedTick));
        var renderUnwrapped = _lastUnwrappedTick + ticksSinceReceive + renderAlpha;
        // The sample point sits InterpolationBackTicks behind the extrapolated server time, so
        // normally two buffered snapshots bracket it.
        var sampleTick = renderUnwrapped - _options.InterpolationBackTicks;
        if (!_timeline.Sample(sampleTick, out var from, out var to, out var amount))
        {
            return false;
        }

        // Across a teleport the previous pose is held until the sample reaches the teleport
        // snapshot, so no frame blends through the discontinuity.
        var pose = to.Flags.HasFlag(NetworkTransformSnapshotFlags.Teleport) && amount < 1.0
            ? from.Pose
            : Interpolate(from.Pose, to.Pose, (float)amount);

        ApplyLocalPose(pose);
        return true;
    }

    /// <summary>Jumps the client view to the newest buffered pose (for authored mount/respawn rebases).</summary>
    public bool SnapClientToLatest()
    {
        if (!_timeline.TryGetNewest(out _, out var newest))
        {
            return false;
        }

        ApplyLocalPose(newest.Pose);
        return true;
    }

    public override void OnStartServer()
    {
        // Force the first snapshot as a teleport so clients clear their interpolation timeline
        // before applying the authority pose.
        CaptureServerSnapshotCore(NetworkTransformSnapshotFlags.Teleport, forceSameTick: true);
        // The tick handler is attached only after the forced initial teleport, so the first tick
        // cannot publish ahead of it.
        if (_options.AutoCaptureServerTicks)
        {
            Manager!.Time.OnTick += OnServerTick;
            _serverTickSubscribed = true;
        }
    }

    public override void OnStartClient()
    {
        // On a host, or when snapshots arrived before start, this shows the newest pose instead of
        // identity.
        SnapClientToLatest();
        if (_options.AutoApplyClientTicks)
        {
            Manager!.Time.OnTick += OnClientTick;
            _clientTickSubscribed = true;
        }
    }

    public override void OnStopServer()
    {
        UnsubscribeServerTick();
    }

    public override void OnStopClient()
    {
        UnsubscribeClientTick();
    }

    internal override void ResetNetworkRuntimeState()
    {
        UnsubscribeServerTick();
        UnsubscribeClientTick();
        _timeline.Clear();
        _hasPublished = false;
        _hasReceived = false;
        _lastPublishedTick = 0;
        _lastReceivedTick = 0;
        _lastReceivedSequence = 0;
        _lastReceivedTeleportEpoch = 0;
        _lastUnwrappedTick = 0;
        // The base reset runs last, after this object has detached from ticks and cleared its
        // timeline.
        base.ResetNetworkRuntimeState();
    }

    private void OnServerTick()
    {
        CaptureServerSnapshotCore(NetworkTransformSnapshotFlags.None, forceSameTick: false);
    }

    private void OnClientTick()
    {
        ApplyClientInterpolation();
    }

    private bool CaptureServerSnapshotCore(NetworkTransformSnapshotFlags flags, bool forceSameTick)
    {
        // PoseSource output is validated and normalized before it is published. A non-finite or
        // zero rotation throws here.
        var pose = PoseSource is null ? _currentPose : NetworkTransformCodec.NormalizePose(PoseSource(), nameof(PoseSource));
        ApplyLocalPose(pose);
        return Publish(pose, flags, forceSameTick);
    }

    private bool Publish(NetworkTransformPose pose, NetworkTransformSnapshotFlags flags, bool forceSameTick)
    {
        var tick = Manager!.Time.Tick;
        // Ticks are coalesced so that at most one ordinary snapshot is published per tick. Forced
        // publishes (teleport, server start) bypass this.
        if (!forceSameTick && _hasPublished && tick == _lastPublishedTick)
        {
            return false;
        }

        // Zero is skipped on wrap because it is reserved, and on a client a zero sequence means a
        // reset, not a pose.
        _nextSequence++;
        if (_nextSequence == 0)
        {
            _nextSequence = 1;
        }

        // The first publish also bumps the epoch, because epoch zero is reserved and Encode
        // rejects it.
        if (flags.HasFlag(NetworkTransformSnapshotFlags.Teleport) || _teleportEpoch == 0)
        {
            _teleportEpoch++;
            if (_teleportEpoch == 0)
            {
                _teleportEpoch = 1;
            }
        }

        _snapshot.Value = NetworkTransformCodec.Encode(tick, _nextSequence, _teleportEpoch, pose, flags);
        _lastPublishedTick = tick;
        _hasPublished = true;
        return true;
    }

    /// <summary>
    /// Client-side acceptance of a replicated snapshot: enforces wire sequence, tick and
    /// teleport epoch monotonicity before buffering the decoded pose.
    /// </summary>
    private void OnSnapshotChanged(NetworkTransformSnapshot previous, NetworkTransformSnapshot value)
    {
        // The server already holds the authority pose, so its own replicated value is ignored.
        if (IsServer)
        {
            return;
        }

        // A sequence of zero only matches the default the SyncVar is created with. The client
        // returns to its empty, identity state.
        if (value.Sequence == 0)
        {
            _timeline.Clear();
            _hasReceived = false;
            ApplyLocalPose(NetworkTransformPose.Identity);
            return;
        }

        var decoded = NetworkTransformCodec.Decode(value);
        long unwrappedTick;
        if (_hasReceived)
        {
            // The signed difference orders sequences across the uint wrap. For example, 2 after
            // 4294967295 gives +3 and is accepted. A duplicate (0) or older value throws.
            if (unchecked((int)(value.Sequence - _lastReceivedSequence)) <= 0)
            {
                throw new InvalidDataException(
                    $"NetworkTransform sequence {value.Sequence} is not newer than {_lastReceivedSequence}.");
            }

            unchecked
            {
                // Signed forward delta after wrapping modulo the server tick cycle. The timeline
                // domain stays continuous even when absolute uint ticks wrap.
                var delta = (int)(value.Tick - _lastReceivedTick);
                // Delta zero is allowed because a forced teleport or start publish can reuse the
                // tick just published.
                if (delta < 0)
                {
                    throw new InvalidDataException(
                        $"NetworkTransform tick {value.Tick} moved backwards from {_lastReceivedTick}.");
                }

                // The checked add makes a long overflow throw instead of wrapping the continuous
                // timeline domain.
                unwrappedTick = checked(_lastUnwrappedTick + delta);
            }
        }
        else
        {
            // The first accepted snapshot anchors the unwrapped domain at its raw tick.
            unwrappedTick = value.Tick;
        }

        bool teleport;
        // A changed epoch means a teleport even without the flag. Later snapshots carry the new
        // epoch, so history is still cleared if the flagged snapshot itself was not received.
        if (_hasReceived && value.TeleportEpoch != _lastReceivedTeleportEpoch)
        {
            if (unchecked((int)(value.TeleportEpoch - _lastReceivedTeleportEpoch)) <= 0)
            {
                throw new InvalidDataException(
                    $"NetworkTransform teleport epoch {value.TeleportEpoch} is not newer than {_lastReceivedTeleportEpoch}.");
            }

            teleport = true;
        }
        else
        {
            teleport = !_hasReceived || value.Flags.HasFlag(NetworkTransformSnapshotFlags.Teleport);
        }

        if (teleport)
        {
            _timeline.Clear();
        }

        _timeline.Push(unwrappedTick, new BufferedPose(decoded, value.Flags));
        // Receive state is updated only after every check that can throw, so a rejected snapshot
        // leaves the timeline and counters unchanged.
        _lastReceivedTick = value.Tick;
        _lastReceivedSequence = value.Sequence;
        _lastReceivedTeleportEpoch = value.TeleportEpoch;
        _lastUnwrappedTick = unwrappedTick;
        _hasReceived = true;

        // Render immediately at discontinuities or when this is the only buffered snapshot.
        if (IsClient && (teleport || _timeline.Count == 1))
        {
            ApplyLocalPose(decoded);
        }
    }

    private void ApplyLocalPose(NetworkTransformPose pose)
    {
        _currentPose = pose;
        if (Manager is not null)
        {
            // Only X and Y reach the object's world position, which observer conditions use. Z
            // affects only the pose.
            NetworkObject.Position = new WorldPoint(pose.Position.X, pose.Position.Y);
        }

        PoseSink?.Invoke(pose);
    }

    private void EnsureAuthoritativeCaller()
    {
        // A host (client and server at once) passes. Only a pure client is refused.
        if (IsClient && !IsServer)
        {
            throw new InvalidOperationException("NetworkTransform is server-authoritative; a remote client cannot set it.");
        }
    }

    private void UnsubscribeServerTick()
    {
        if (!_serverTickSubscribed || Manager is null)
        {
            return;
        }

        Manager.Time.OnTick -= OnServerTick;
        _serverTickSubscribed = false;
    }

    private void UnsubscribeClientTick()
    {
        if (!_clientTickSubscribed || Manager is null)
        {
            return;
        }

        Manager.Time.OnTick -= OnClientTick;
        _clientTickSubscribed = false;
    }

    private static NetworkTransformPose Interpolate(NetworkTransformPose from, NetworkTransformPose to, float amount)
    {
        // The clamp guards against a sample amount outside 0..1 from the timeline.
        var t = Math.Clamp(amount, 0f, 1f);
        return new NetworkTransformPose(
            Vector3.Lerp(from.Position, to.Position, t),
            Quaternion.Normalize(Quaternion.Slerp(from.Rotation, to.Rotation, t)));
    }

    /// <summary>One timestamped authority pose retained for interpolation history.</summary>
    private readonly record struct BufferedPose(NetworkTransformPose Pose, NetworkTransformSnapshotFlags Flags);
}

/// <summary>
/// Filters which observers a <see cref="NetworkObject"/> is visible to.
/// </summary>
public abstract class ObserverCondition
{
    /// <summary>Returns true if the connection should observe the object.</summary>
    public abstract bool IsVisible(NetworkObject obj, NetworkConnection connection);
}

/// <summary>
/// Visible only to connections whose <see cref="NetworkConnection.ViewPosition"/> is within
/// a radius of the object's world position.
/// </summary>
public sealed class DistanceCondition : ObserverCondition
{
    private readonly float _radiusSquared;

    /// <param name="radius">Maximum world distance at which the object is visible.</param>
    public DistanceCondition(float radius)
    {
        Radius = radius;
        // The square is computed once. A negative radius squares to the same value as its
        // absolute.
        _radiusSquared = radius * radius;
    }

    /// <summary>Configured radius in world units.</summary>
    public float Radius { get; }

    /// <inheritdoc />
    public override bool IsVisible(NetworkObject obj, NetworkConnection connection)
    {
        // The boundary is inclusive: an observer exactly at the radius sees the object.
        return obj.Position.DistanceSquaredTo(connection.ViewPosition) <= _radiusSquared;
    }
}

/// <summary>
/// Visible only to the owning connection.
/// </summary>
public sealed class OwnerOnlyCondition : ObserverCondition
{
    /// <inheritdoc />
    public override bool IsVisible(NetworkObject obj, NetworkConnection connection)
    {
        // An object without an owner is visible to no connection.
        return obj.Owner is not null && obj.Owner.ClientId == connection.ClientId;
    }
}
