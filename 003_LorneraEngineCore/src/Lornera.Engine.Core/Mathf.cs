namespace Lornera.Engine.Core;

/// <summary>Float helpers for presentation code (UI, noise, geometry). Simulation uses <see cref="Fixed32"/>.</summary>
public static class Mathf
{
    public static float Abs(float v) => System.MathF.Abs(v);
    public static float Floor(float v) => System.MathF.Floor(v);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

    /// <summary>a + (b - a) · t, unclamped.</summary>
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
