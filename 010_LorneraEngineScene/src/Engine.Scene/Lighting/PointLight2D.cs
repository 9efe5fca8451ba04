using System;
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

// Per-frame, deterministic point light record at the scene layer. Designed so a
// pure-function update can derive a frame's light list without side effects: an
// optional sinusoidal flicker is computed purely from a caller-supplied
// (deterministic) time value, with no internal Stopwatch or DateTime read.
public readonly struct PointLight2D
{
    public Vector2 Position { get; }
    public float Radius { get; }
    public Color Color { get; }
    public float Intensity { get; }
    public float FalloffExponent { get; }
    public float FlickerAmount { get; }
    public float FlickerFrequency { get; }
    public float FlickerPhase { get; }

    // Returns the AppliedIntensity factor at a deterministic time:
    // 1 + FlickerAmount * sin((t * Freq + Phase) mod 2π). With FlickerAmount = 0
    // (default) the result is 1 at every sample so unflickered lights are unaffected.
    public float FlickerAt(double timeSeconds)
    {
        // This runs before the zero-amount shortcut, so a non-finite time throws even for a light
        // with no flicker.
        if (!double.IsFinite(timeSeconds))
        {
            throw new ArgumentOutOfRangeException(nameof(timeSeconds));
        }

        // With no flicker the phase is never computed, so a huge finite time cannot reach the
        // overflow check.
        if (FlickerAmount == 0f)
        {
            return 1f;
        }

        var argument = timeSeconds * FlickerFrequency + FlickerPhase;
        // A finite time can still overflow here: timeSeconds 1e308 with frequency 10 gives
        // infinity, which is rejected rather than passed to Math.Sin.
        if (!double.IsFinite(argument))
        {
            throw new ArgumentOutOfRangeException(
                nameof(timeSeconds), "Flicker phase overflowed.");
        }

        // The remainder brings the argument into [-π, π] first. The result stays within [1 -
        // FlickerAmount, 1 + FlickerAmount]; for example, amount 0.5 gives 0.5 to 1.5.
        return 1f + FlickerAmount * (float)Math.Sin(Math.IEEERemainder(argument, 2.0 * Math.PI));
    }

    public PointLight2D(Vector2 position, float radius, Color color, float intensity = 1f,
        float falloffExponent = 2f, float flickerAmount = 0f, float flickerFrequency = 0f, float flickerPhase = 0f)
    {
        if (!float.IsFinite(position.X) || !float.IsFinite(position.Y))
        {
            throw new ArgumentException("Light position must be finite.", nameof(position));
        }

        if (!float.IsFinite(radius) || radius <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(radius));
        }

        Ambient2D.ValidateColor(color, nameof(color));

        if (!float.IsFinite(intensity) || intensity < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(intensity));
        }

        if (!float.IsFinite(falloffExponent) || falloffExponent <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(falloffExponent));
        }

        // Capping at 1 keeps the flicker factor at 0 or above, so a light never turns negative.
        if (!float.IsFinite(flickerAmount) || flickerAmount < 0f || flickerAmount > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(flickerAmount));
        }

        if (!float.IsFinite(flickerFrequency) || flickerFrequency < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(flickerFrequency));
        }

        if (!float.IsFinite(flickerPhase))
        {
            throw new ArgumentOutOfRangeException(nameof(flickerPhase));
        }

        Position = position;
        Radius = radius;
        Color = color;
        Intensity = intensity;
        FalloffExponent = falloffExponent;
        FlickerAmount = flickerAmount;
        FlickerFrequency = flickerFrequency;
        FlickerPhase = flickerPhase;
    }
}
