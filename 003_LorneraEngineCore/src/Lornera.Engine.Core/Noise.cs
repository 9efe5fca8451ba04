/*
 * Provides seeded, stateless noise built on integer lattice hashing. Integer cell coordinates and
 * a seed are mixed into pseudo-random bits. Value1 and Value2 blend hashed corner values with a
 * smoothstep weight. Simplex2 skews the point onto a triangular lattice and adds three corner
 * contributions, each choosing a gradient from its hash bits. It then recentres the sum on 0.5 and
 * clamps it to [0,1]. Fbm2 and FbmSimplex2 add octaves of growing frequency and shrinking
 * amplitude, offset each octave's seed by its index, and divide by the total amplitude.
 */
using System;
using System.Numerics;

namespace Lornera.Engine.Core;

/// <summary>
/// Deterministic, allocation-free, stateless scalar noise primitives for 1D and 2D domains.
/// Equal inputs and seeds produce equal outputs across calls, platforms, and process runs.
/// </summary>
public static class Noise
{
    /// <summary>
    /// Simplex2 skews with F2 and unskews with G2.
    /// </summary>
    private const double SimplexF2 = 0.366025403784438646763723170752936183471402626905190314027903489;
    private const double SimplexG2 = 0.211324865405187117745425609749493861685162279159758311819029782;
    private const float SimplexScale = 99f;
    /// <summary>
    /// ValidateSimplexCoordinate applies this limit to every coordinate Simplex2 samples.
    /// </summary>
    private const float MaxSimplexCoordinate = 1_000_000_000f;
    public const int MaxSimplexOctaves = 32;

    /// <summary>
    /// unchecked lets the multiplications wrap instead of throwing in a checked build. &gt;&gt;&gt;
    /// is an unsigned shift. The low 24 bits divided by 2^24 give [0,1) in steps that float
    /// represents exactly.
    /// </summary>
    private static float Hash1(int x, int seed)
    {
        unchecked
        {
            int h = x * 374761393 + seed * 668265263;
            h = (h ^ (h >>> 13)) * 1274126177;
            uint bits = (uint)(h ^ (h >>> 16));
            return (bits & 0xFFFFFFu) / 16777216f;
        }
    }

    private static float Hash2(int x, int y, int seed)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >>> 13)) * 1274126177;
            uint bits = (uint)(h ^ (h >>> 16));
            return (bits & 0xFFFFFFu) / 16777216f;
        }
    }

    /// <summary>
    /// Uses the same mixing as Hash2 but keeps all 32 bits, so Hash2 equals (Hash2Bits &amp;
    /// 0xFFFFFF) / 2^24.
    /// </summary>
    private static uint Hash2Bits(int x, int y, int seed)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + seed * 1442695041;
            h = (h ^ (h >>> 13)) * 1274126177;
            return (uint)(h ^ (h >>> 16));
        }
    }

    /// <summary>
    /// Computes 3t² - 2t³, whose slope is zero at t=0 and t=1, so neighbouring cells join without a
    /// kink.
    /// </summary>
    private static float Smooth(float t) => t * t * (3f - 2f * t);

    /// <summary>Deterministic 1D value noise in <c>[0,1]</c>.</summary>
    public static float Value1(float x, int seed = 0)
    {
        // Floor rather than a cast keeps the fraction in [0,1) for negative x: -0.5 gives cell -1
        // and fraction 0.5. For x=2.25, f = Smooth(0.25) = 0.15625 between the hashes of cells 2
        // and 3.
        int i0 = (int)Mathf.Floor(x);
        float f = Smooth(x - i0);
        return Mathf.Lerp(Hash1(i0, seed), Hash1(i0 + 1, seed), f);
    }

    /// <summary>Deterministic 2D value noise in <c>[0,1]</c>.</summary>
    public static float Value2(float x, float y, int seed = 0)
    {
        int ix = (int)Mathf.Floor(x), iy = (int)Mathf.Floor(y);
        float u = Smooth(x - ix), v = Smooth(y - iy);
        // Blends bilinearly, first along x on both rows, then along y.
        float a = Mathf.Lerp(Hash2(ix, iy, seed), Hash2(ix + 1, iy, seed), u);
        float b = Mathf.Lerp(Hash2(ix, iy + 1, seed), Hash2(ix + 1, iy + 1, seed), u);
        return Mathf.Lerp(a, b, v);
    }

    /// <summary>Deterministic raw 2D simplex noise in <c>[0,1]</c>.</summary>
    /// <remarks>
    /// Callers must provide finite coordinates within <c>±1,000,000,000</c>;
    /// <c>FbmSimplex2</c> additionally validates parameters and intermediate coordinates.
    /// Coordinate wrapping is the caller's responsibility.
    /// </remarks>
    public static float Simplex2(float x, float y, int seed = 0)
    {
        ValidateSimplexCoordinate(x, nameof(x));
        ValidateSimplexCoordinate(y, nameof(y));

        // Skewing in double limits rounding for coordinates near the ±1e9 limit.
        double skew = ((double)x + y) * SimplexF2;
        int hexX = FloorToInt(x + skew);
        int hexY = FloorToInt(y + skew);
        // Each cell index fits in int, but their sum may not, so it is formed as a long.
        double unskew = (hexX + (long)hexY) * SimplexG2;

        float deltaX = (float)(x - (hexX - unskew));
        float deltaY = (float)(y - (hexY - unskew));
        int secondVertexX;
        int secondVertexY;
        // The sign of deltaX - deltaY decides which of the cell's two triangles holds the point.
        // The middle corner is (1,0) or (0,1), and the third corner is always (1,1).
        if (deltaX > deltaY)
        {
            secondVertexX = 1;
            secondVertexY = 0;
        }
        else
        {
            secondVertexX = 0;
            secondVertexY = 1;
        }

        float secondDeltaX = (float)(deltaX - secondVertexX + SimplexG2);
        float secondDeltaY = (float)(deltaY - secondVertexY + SimplexG2);
        float thirdDeltaX = (float)(deltaX - 1f + (2.0 * SimplexG2));
        float thirdDeltaY = (float)(deltaY - 1f + (2.0 * SimplexG2));

        // Scales the signed, zero-centred sum and shifts it to centre on 0.5. The clamp below
        // keeps any overshoot inside [0,1].
        float signed = SimplexScale * (
            SimplexContribution(hexX, hexY, deltaX, deltaY, seed) +
            SimplexContribution(hexX + secondVertexX, hexY + secondVertexY, secondDeltaX, secondDeltaY, seed) +
            SimplexContribution(hexX + 1, hexY + 1, thirdDeltaX, thirdDeltaY, seed)) * 0.5f + 0.5f;
        return signed < 0f ? 0f : signed > 1f ? 1f : signed;
    }

    /// <summary>Deterministic 2D fractional Brownian motion in <c>[0,1]</c>.</summary>
    public static float Fbm2(float x, float y, int octaves = 4, float lacunarity = 2f, float gain = 0.5f, int seed = 0)
    {
        // Fewer than one octave is treated as one. Example: three octaves with gain 0.5 weight 1,
        // 0.5 and 0.25, then divide by 1.75.
        if (octaves < 1) octaves = 1;
        float sum = 0f, amp = 1f, frequency = 1f, ampSum = 0f;
        for (int o = 0; o < octaves; o++)
        {
            sum += amp * Value2(x * frequency, y * frequency, seed + o);
            ampSum += amp;
            amp *= gain;
            frequency *= lacunarity;
        }
        return ampSum > 0f ? sum / ampSum : 0f;
    }

    /// <summary>
    /// Deterministic 2D simplex fractional Brownian motion in <c>[0,1]</c>.
    /// Octave seeds are derived as <c>unchecked(seed + octaveIndex)</c>.
    /// The coordinates of every contributing octave are validated before sampling.
    /// <paramref name="lacunarity"/> must be finite and strictly positive, and the
    /// octave frequencies must remain finite. <paramref name="gain"/> must be finite
    /// and in <c>[0,1]</c>; once the amplitude reaches zero, the remaining octaves are skipped.
    /// </summary>
    public static float FbmSimplex2(
        float x,
        float y,
        int octaves = 4,
        float lacunarity = 2f,
        float gain = 0.5f,
        int seed = 0)
    {
        ValidateSimplexCoordinate(x, nameof(x));
        ValidateSimplexCoordinate(y, nameof(y));
        if (octaves < 1 || octaves > MaxSimplexOctaves)
        {
            throw new ArgumentOutOfRangeException(
                nameof(octaves),
                octaves,
                $"Simplex fBm requires 1..{MaxSimplexOctaves} octaves.");
        }
        if (float.IsNaN(lacunarity) || float.IsInfinity(lacunarity) || lacunarity <= 0f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lacunarity),
                lacunarity,
                "Simplex fBm lacunarity must be finite and positive.");
        }
        if (float.IsNaN(gain) || float.IsInfinity(gain) || gain < 0f || gain > 1f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(gain),
                gain,
                "Simplex fBm gain must be finite and within [0,1].");
        }

        float amplitude = 1f;
        float frequency = 1f;
        // Repeats the sampling loop's amplitude and frequency steps without sampling, so every
        // argument that Simplex2 will get is checked before any work is done. The matching
        // zero-amplitude break keeps both passes aligned. With gain 0, only octave 0 runs.
        for (int octave = 0; octave < octaves; octave++)
        {
            if (amplitude == 0f)
            {
                break;
            }
            // Repeated multiplication can overflow. With lacunarity 1e10, the fifth octave's
            // frequency is 1e40, beyond float range, so it becomes infinity.
            if (float.IsNaN(frequency) || float.IsInfinity(frequency))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(lacunarity),
                    lacunarity,
                    "Simplex fBm octave frequencies must remain finite.");
            }

            ValidateSimplexCoordinate(x * frequency, nameof(x));
            ValidateSimplexCoordinate(y * frequency, nameof(y));
            amplitude *= gain;
            frequency *= lacunarity;
        }

        float sum = 0f, amp = 1f, frequencyScale = 1f, ampSum = 0f;
        for (int o = 0; o < octaves; o++)
        {
            if (amp == 0f)
            {
                break;
            }
            // unchecked lets seed + o wrap past int.MaxValue instead of throwing.
            sum += amp * Simplex2(x * frequencyScale, y * frequencyScale, unchecked(seed + o));
            ampSum += amp;
            amp *= gain;
            frequencyScale *= lacunarity;
        }

        // Octave 0 always runs with amplitude 1, so ampSum is at least 1 here.
        float result = sum / ampSum;
        return result < 0f ? 0f : result > 1f ? 1f : result;
    }

    private static float SimplexContribution(int latticeX, int latticeY, float deltaX, float deltaY, int seed)
    {
        // A corner adds nothing once the squared distance reaches 0.5. For an offset of (0.3,
        // 0.4), the falloff is 0.25 and its fourth power is 0.00390625.
        float radialFalloff = 0.5f - deltaX * deltaX - deltaY * deltaY;
        if (radialFalloff <= 0f)
        {
            return 0f;
        }
        float radialFalloff2 = radialFalloff * radialFalloff;
        return radialFalloff2 * radialFalloff2 *
               GradientDot(Hash2Bits(latticeX, latticeY, seed), deltaX, deltaY);
    }

    /// <summary>
    /// The low four bits of the hash pick one of sixteen fixed x/y weightings applied to the corner
    /// offset.
    /// </summary>
    private static float GradientDot(uint hash, float x, float y) => (hash & 15u) switch
    {
        0u => x,
        1u => 0.92387950f * x + 0.38268343f * y,
        2u => 0.70710677f * x + 0.70710677f * y,
        3u => 0.38268343f * x + 0.92387950f * y,
        4u => y,
        5u => -0.38268343f * x + 0.92387950f * y,
        6u => -0.70710677f * x + 0.70710677f * y,
        7u => -0.92387950f * x + 0.38268343f * y,
        8u => -x,
        9u => -0.92387950f * x - 0.38268343f * y,
        10u => -0.70710677f * x - 0.70710677f * y,
        11u => -0.38268343f * x - 0.92387950f * y,
        12u => -y,
        13u => 0.38268343f * x - 0.92387950f * y,
        14u => 0.70710677f * x - 0.70710677f * y,
        _ => 0.92387950f * x - 0.38268343f * y,
    };

    /// <summary>
    /// Math.Floor before the cast matters because a cast truncates toward zero, turning -0.5 into 0
    /// instead of -1.
    /// </summary>
    private static int FloorToInt(double value) =>
        (int)Math.Floor(value);

    private static void ValidateSimplexCoordinate(float value, string paramName)
    {
        // NaN is tested on its own because every comparison with NaN is false, so it would pass
        // the range test.
        if (float.IsNaN(value) || float.IsInfinity(value) ||
            value < -MaxSimplexCoordinate || value > MaxSimplexCoordinate)
        {
            throw new ArgumentOutOfRangeException(
                paramName,
                value,
                "Simplex coordinates must be finite and within ±1,000,000,000.");
        }
    }
}
