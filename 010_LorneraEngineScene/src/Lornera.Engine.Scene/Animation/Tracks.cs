using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>How a track interpolates between its keys (glTF sampler semantics).</summary>
public enum InterpolationMode
{
    Linear,
    Step,
    /// <summary>Cubic Hermite: each key stores in-tangent, value, out-tangent (3 values per key).</summary>
    CubicSpline,
}

/// <summary>Which part of a joint's local TRS a channel drives.</summary>
public enum AnimationPath
{
    Translation,
    Rotation,
    Scale,
}

/// <summary>Per-bone retarget policy: copy every track, or rotations only.</summary>
public enum RetargetMode
{
    Full,
    RotationOnly,
}

/// <summary>Shared key search for the keyframe tracks: times ascending, sampled clamped to the key range.</summary>
internal static class KeySearch
{
    /// <summary>Index of the key at or before <paramref name="t"/> and the 0..1 fraction toward the next key.</summary>
    public static int Locate(float[] times, float t, out float fraction)
    {
        fraction = 0f;
        int n = times.Length;
        if (n == 0 || t <= times[0]) return 0;
        if (t >= times[n - 1]) return n - 1;
        int i = Array.BinarySearch(times, t);
        if (i >= 0) return i;
        i = ~i - 1;
        float span = times[i + 1] - times[i];
        fraction = span > 0f ? (t - times[i]) / span : 0f;
        return i;
    }

    public static void Validate(float[] times, int valueCount, InterpolationMode mode)
    {
        ArgumentNullException.ThrowIfNull(times);
        int perKey = mode == InterpolationMode.CubicSpline ? 3 : 1;
        if (valueCount != times.Length * perKey)
            throw new ArgumentException($"A {mode} track needs {perKey} value(s) per key.");
        for (int i = 1; i < times.Length; i++)
            if (!(times[i] >= times[i - 1]))
                throw new ArgumentException("Track key times must be ascending.");
    }

    // Cubic Hermite basis for the CubicSpline mode (tangents pre-scaled by the key span).
    public static (float H00, float H10, float H01, float H11) Hermite(float t)
    {
        float t2 = t * t, t3 = t2 * t;
        return (2f * t3 - 3f * t2 + 1f, t3 - 2f * t2 + t, -2f * t3 + 3f * t2, t3 - t2);
    }
}

/// <summary>Keyframed Vector3 values (translation or scale) over time in seconds.</summary>
public sealed class Vector3Track
{
    public readonly float[] Times;
    public readonly Vector3[] Values;
    public readonly InterpolationMode Mode;

    public Vector3Track(float[] times, Vector3[] values, InterpolationMode mode = InterpolationMode.Linear)
    {
        ArgumentNullException.ThrowIfNull(values);
        KeySearch.Validate(times, values.Length, mode);
        Times = times;
        Values = values;
        Mode = mode;
    }

    public float Duration => Times.Length == 0 ? 0f : Times[^1];

    public Vector3 Sample(float t)
    {
        if (Times.Length == 0) return Vector3.Zero;
        int i = KeySearch.Locate(Times, t, out float f);
        if (Mode == InterpolationMode.CubicSpline)
        {
            if (f <= 0f || i + 1 >= Times.Length) return Values[i * 3 + 1];
            float span = Times[i + 1] - Times[i];
            var (h00, h10, h01, h11) = KeySearch.Hermite(f);
            return Values[i * 3 + 1] * h00 + Values[i * 3 + 2] * (h10 * span)
                 + Values[(i + 1) * 3 + 1] * h01 + Values[(i + 1) * 3] * (h11 * span);
        }
        if (Mode == InterpolationMode.Step || f <= 0f) return Values[i];
        return Vector3.Lerp(Values[i], Values[i + 1], f);
    }
}

/// <summary>Keyframed rotations over time in seconds; linear keys slerp along the shortest arc.</summary>
public sealed class QuaternionTrack
{
    public readonly float[] Times;
    public readonly Quaternion[] Values;
    public readonly InterpolationMode Mode;

    public QuaternionTrack(float[] times, Quaternion[] values, InterpolationMode mode = InterpolationMode.Linear)
    {
        ArgumentNullException.ThrowIfNull(values);
        KeySearch.Validate(times, values.Length, mode);
        Times = times;
        Values = values;
        Mode = mode;
    }

    public float Duration => Times.Length == 0 ? 0f : Times[^1];

    public Quaternion Sample(float t)
    {
        if (Times.Length == 0) return Quaternion.Identity;
        int i = KeySearch.Locate(Times, t, out float f);
        if (Mode == InterpolationMode.CubicSpline)
        {
            if (f <= 0f || i + 1 >= Times.Length) return Quaternion.Normalize(Values[i * 3 + 1]);
            float span = Times[i + 1] - Times[i];
            var (h00, h10, h01, h11) = KeySearch.Hermite(f);
            Quaternion q = Values[i * 3 + 1] * h00 + Values[i * 3 + 2] * (h10 * span)
                         + Values[(i + 1) * 3 + 1] * h01 + Values[(i + 1) * 3] * (h11 * span);
            return Quaternion.Normalize(q);
        }
        if (Mode == InterpolationMode.Step || f <= 0f) return Values[i];
        return Quaternion.Normalize(Quaternion.Slerp(Values[i], Values[i + 1], f));
    }
}

/// <summary>A keyframed scalar (blend-shape weight, IK weight, any named float) sampled linearly, clamped at the ends.</summary>
public sealed class FloatCurve
{
    public readonly float[] Times;
    public readonly float[] Values;

    public FloatCurve(float[] times, float[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        KeySearch.Validate(times, values.Length, InterpolationMode.Linear);
        Times = times;
        Values = values;
    }

    public float Evaluate(float t)
    {
        if (Times.Length == 0) return 0f;
        int i = KeySearch.Locate(Times, t, out float f);
        return f <= 0f ? Values[i] : Values[i] + (Values[i + 1] - Values[i]) * f;
    }
}
