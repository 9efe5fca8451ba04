/*
 * Holds validated settings for the transform's observer-side snapshot interpolation and its sync
 * traffic. The constructor rejects out-of-range values, so every instance it creates satisfies the
 * ranges below. SyncSettings maps the replication fields onto server-only-write SyncVar settings.
 */
namespace Lornera.Engine.Net.Runtime;

using global::Lornera.Engine.Net.Transport;

/// <summary>Configures the interpolation buffer on observers without changing the host simulation.</summary>
public sealed class NetworkTransformOptions
{
    public NetworkTransformOptions(int snapshotCapacity = 12,
        double interpolationBackTicks = 3.0,
        float sendRate = 0.0f,
        Channel channel = Channel.Reliable,
        ReadPermission readPermission = ReadPermission.Observers,
        bool autoCaptureServerTicks = true,
        bool autoApplyClientTicks = true)
    {
        // A capacity of at least 2 keeps two snapshots available to interpolate between.
        if (snapshotCapacity is < 2 or > 64)
        {
            throw new ArgumentOutOfRangeException(nameof(snapshotCapacity), snapshotCapacity,
                "NetworkTransform snapshot capacity must be 2..64.");
        }
        // The delay must fit inside the retained history. With the default capacity of 12 the
        // bound is 11 ticks, so the default of 3.0 passes, while 12.0 would throw.
        if (!double.IsFinite(interpolationBackTicks) ||
            interpolationBackTicks < 0 || interpolationBackTicks > snapshotCapacity - 1)
        {
            throw new ArgumentOutOfRangeException(nameof(interpolationBackTicks), interpolationBackTicks,
                "Interpolation delay must be finite and fit inside retained snapshot history.");
        }
        // The IsFinite check rejects NaN, which would otherwise slip past both comparisons.
        if (!float.IsFinite(sendRate) || sendRate < 0f || sendRate > 60f)
        {
            throw new ArgumentOutOfRangeException(nameof(sendRate), sendRate,
                "NetworkTransform send rate must be finite and in 0..60 seconds.");
        }
        if (channel is not Channel.Unreliable and not Channel.Reliable)
        {
            throw new ArgumentOutOfRangeException(nameof(channel), channel, "Unknown network channel.");
        }
        // Any value ordered above Observers is rejected.
        if (readPermission > ReadPermission.Observers)
        {
            throw new ArgumentOutOfRangeException(nameof(readPermission), readPermission, "Unknown read permission.");
        }
        SnapshotCapacity = snapshotCapacity;
        InterpolationBackTicks = interpolationBackTicks;
        SendRate = sendRate;
        Channel = channel;
        ReadPermission = readPermission;
        AutoCaptureServerTicks = autoCaptureServerTicks;
        AutoApplyClientTicks = autoApplyClientTicks;
    }

    public int SnapshotCapacity { get; }
    public double InterpolationBackTicks { get; }
    public float SendRate { get; }
    public Channel Channel { get; }
    public ReadPermission ReadPermission { get; }
    public bool AutoCaptureServerTicks { get; }
    public bool AutoApplyClientTicks { get; }

    /// <summary>
    /// Write permission is always ServerOnly; only read permission, rate and channel come from
    /// these options.
    /// </summary>
    internal SyncTypeSettings SyncSettings => new(WritePermission.ServerOnly, ReadPermission, SendRate, Channel);
}
