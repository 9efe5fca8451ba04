/*
 * Describes a machine's cores, memory, input devices and GPU tier, and turns them into a
 * recommended quality preset. RecommendedQuality maps the GPU tier to a baseline, promotes High to
 * Ultra on machines with at least 8 cores and 8 GiB, and otherwise drops one step on machines with
 * 2 or fewer cores or known memory under 2 GiB.
 */
using Lornera.Engine.Core;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Platform;

/// <summary>Immutable capability/configuration descriptor consumed by Core policies and Runtime.</summary>
public sealed class PlatformCapabilities
{
    public static readonly PlatformCapabilities Conservative = new()
    {
        CpuCores = 1,
        WorkerThreads = 0,
        GpuTier = GpuTier.Low,
        Kind = PlatformKind.Unknown,
    };

    public int CpuCores { get; init; } = 1;
    public int WorkerThreads { get; init; }
    /// <summary>
    /// Zero means unknown: the low-memory test skips it, and the Ultra test needs at least 8 GiB,
    /// so zero never earns Ultra.
    /// </summary>
    public long TotalMemoryBytes { get; init; }
    public bool SupportsThreads => WorkerThreads > 0;
    public bool HasKeyboardMouse { get; init; } = true;
    public bool HasTouch { get; init; }
    public bool HasGamepad { get; init; }
    public string Os { get; init; } = "";
    public string Locale { get; init; } = "en";
    public GpuTier GpuTier { get; init; }
    public PlatformKind Kind { get; init; }

    public QualityPreset RecommendedQuality()
    {
        QualityPreset baseline = GpuTier switch
        {
            GpuTier.High => QualityPreset.High,
            GpuTier.Medium => QualityPreset.Medium,
            GpuTier.Low => QualityPreset.Low,
            _ => QualityPreset.Medium,
        };

        bool canOfferUltra = CpuCores >= 8 && TotalMemoryBytes >= UltraMemoryBytes;
        bool requiresConservativePreset = CpuCores <= LowCpuCoreLimit ||
            (TotalMemoryBytes > 0 && TotalMemoryBytes < LowMemoryBytes);
        if (baseline == QualityPreset.High && canOfferUltra) return QualityPreset.Ultra;
        // Subtracting 1 steps down the preset enum's order, so Medium on a 2-core machine returns
        // Low, while Low stays Low.
        if (requiresConservativePreset && baseline > QualityPreset.Low) return baseline - 1;
        return baseline;
    }

    private const long UltraMemoryBytes = 8L * 1024 * 1024 * 1024, LowMemoryBytes = 2L * 1024 * 1024 * 1024;
    private const int LowCpuCoreLimit = 2;
}
