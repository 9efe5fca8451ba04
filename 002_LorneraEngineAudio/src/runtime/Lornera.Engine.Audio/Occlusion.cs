namespace Lornera.Engine.Audio;

/// <summary>Muffle + gain attenuation an occlusion factor applies to a voice.</summary>
public static class AudioOcclusion
{
    /// <returns>(gainMultiplier, lowPassCutoffHz). 1.0 / 20 kHz are the unoccluded defaults.</returns>
    public static (float GainMul, float Cutoff) Compute(
        float occlusion, float minGain = 0.25f, float openCutoff = 20000f, float blockedCutoff = 700f)
    {
        // Clamping to [0, 1] keeps gain between minGain and 1.
        float o = occlusion < 0 ? 0 : occlusion > 1 ? 1 : occlusion;
        float gain = 1f + (minGain - 1f) * o;                  // linear 1 → minGain
        float a = o * o;                                       // ease-in the low-pass
        // The squared factor delays muffling. At 0.5, gain is already 0.625 but the cutoff has
        // only fallen from 20000 to 15175 Hz.
        float cutoff = openCutoff + (blockedCutoff - openCutoff) * a;  // eased 20 kHz → blocked
        return (gain, cutoff);
    }

    /// <summary>Convenience: map a count of solid blockers between listener and source
    /// to an occlusion factor in [0, 1] (each blocker contributes up to 50 %).</summary>
    public static float FromBlockerCount(int blockers, float perBlocker = 0.5f)
    {
        if (blockers <= 0) return 0f;
        // Example: 1 blocker gives 0.5; 2 or more give 1.
        float v = blockers * perBlocker;
        return v > 1f ? 1f : v;
    }
}
