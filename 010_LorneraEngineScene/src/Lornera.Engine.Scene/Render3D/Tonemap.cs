using System.Numerics;

namespace Lornera.Engine.Scene.Render3D;

/// <summary>
/// Pure tone-mapping math on the CPU, no GPU dependency: exposure, then ACES filmic or Reinhard
/// operators, producing linear values before the sRGB encode.
/// </summary>
public static class Tonemap
{
    /// <summary>Linear + exposure: the value entering the transfer function. A negative exposure
    /// is clamped to 0 so the linear value never goes negative.</summary>
    public static float ApplyExposure(float linear, float exposure)
    {
        // Exposure 2 doubles the linear value. Exposure 0 gives black.
        return linear * (exposure < 0f ? 0f : exposure);
    }

    /// <summary>ACES filmic analytic curve (Narkowicz):
    /// a=2.51, b=0.03, c=2.43, d=0.59, e=0.14, clamped to [0,1].
    /// Negative inputs clamp to 0. Returns the linear-space tonemapped value (before the sRGB encode).</summary>
    public static float Aces(float x)
    {
        if (x < 0f)
        {
            x = 0f;
        }

        // Aces(0) = 0. Aces(1) = 2.54 / 3.16, about 0.804.
        float v = (x * ((2.51f * x) + 0.03f)) / ((x * ((2.43f * x) + 0.59f)) + 0.14f);
        // The curve tends towards 2.51/2.43, about 1.033, for large x, so the result is clamped to
        // 1.
        return v < 0f ? 0f : v > 1f ? 1f : v;
    }

    /// <summary>Reinhard simple x/(1+x). Negative inputs clamp to 0.</summary>
    public static float Reinhard(float x)
    {
        // Reinhard(1) = 0.5, and the result approaches but never reaches 1.
        return (x < 0f ? 0f : x) / (1f + (x < 0f ? 0f : x));
    }

    /// <summary>Reinhard-extended with white-point: (x * (1 + x / (white*white))) / (1 + x), clamped to at most 1.
    /// A non-positive white point falls back to plain Reinhard.</summary>
    public static float ReinhardExtended(float x, float white)
    {
        if (x < 0f)
        {
            x = 0f;
        }
        if (white <= 0f)
        {
            return Reinhard(x);
        }

        // x equal to white maps exactly to 1. For example, x = white = 4 gives 4 * 1.25 / 5 = 1.
        // Brighter inputs would exceed 1 without the clamp.
        float v = (x * (1f + x / (white * white))) / (1f + x);
        return v > 1f ? 1f : v;
    }

    /// <summary>Apply <see cref="Aces"/> to a linear-RGB vector after exposure, per channel.</summary>
    public static Vector3 AcesRgb(Vector3 color, float exposure = 1f)
    {
        return new Vector3(Aces(ApplyExposure(color.X, exposure)), Aces(ApplyExposure(color.Y, exposure)), Aces(ApplyExposure(color.Z, exposure)));
    }
}
