/*
 * Holds an ambient light colour and intensity, and rejects any colour channel or intensity that is
 * NaN, infinite or negative when the value is built.
 */
using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

public readonly struct Ambient2D
{
    public Color Color { get; }
    public float Intensity { get; }

    public Ambient2D(Color color, float intensity = 1f)
    {
        ValidateColor(color, nameof(color));
        if (!float.IsFinite(intensity) || intensity < 0f) throw new ArgumentOutOfRangeException(nameof(intensity));
        Color = color;
        Intensity = intensity;
    }

    /// <summary>
    /// Checks all four channels, alpha included, and reports the failure under the caller's
    /// parameter name; zero is allowed, so black or fully transparent light passes.
    /// </summary>
    internal static void ValidateColor(Color color, string parameter)
    {
        if (!float.IsFinite(color.R) || !float.IsFinite(color.G) ||
            !float.IsFinite(color.B) || !float.IsFinite(color.A) ||
            color.R < 0f || color.G < 0f || color.B < 0f || color.A < 0f)
        {
            throw new ArgumentException("Light colors must be finite and non-negative.", parameter);
        }
    }
}
