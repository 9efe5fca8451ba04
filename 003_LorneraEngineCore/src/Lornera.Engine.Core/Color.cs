namespace Lornera.Engine.Core;

/// <summary>Linear RGBA colour with float channels (1 = full intensity).</summary>
public readonly record struct Color(float R, float G, float B, float A)
{
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color White => new(1f, 1f, 1f, 1f);

    /// <summary>The classic clear colour (100, 149, 237).</summary>
    public static Color CornflowerBlue => new(100f / 255f, 149f / 255f, 237f / 255f, 1f);

    /// <summary>Packs the channels, clamped to [0,1], as 8-bit R | G &lt;&lt; 8 | B &lt;&lt; 16 | A &lt;&lt; 24.</summary>
    public uint ToRgba8() => Channel(R) | Channel(G) << 8 | Channel(B) << 16 | Channel(A) << 24;

    private static uint Channel(float value) => float.IsNaN(value) ? 0u : (uint)MathF.Round(Math.Clamp(value, 0f, 1f) * 255f);

    /// <summary>Per-channel a + (b - a) · t, unclamped.</summary>
    public static Color Lerp(Color a, Color b, float t) =>
        new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, a.A + (b.A - a.A) * t);
}
