using System;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Platform;

/// <summary>The listener: where the player's ears are, so sound directions are defined. Position plus the two
/// axes the renderer/camera already has.</summary>
public readonly struct AudioListener
{
    public readonly Vector3 Position;
    public readonly Vector3 Forward;
    public readonly Vector3 Up;

    public AudioListener(Vector3 position, Vector3 forward, Vector3 up)
    {
        Position = position;
        // A zero axis must not be handed into normalization and produce NaN.
        Forward = forward.LengthSquared() > 1e-12f ? Vector3.Normalize(forward) : -Vector3.UnitZ;
        Up = up.LengthSquared() > 1e-12f ? Vector3.Normalize(up) : Vector3.UnitY;
    }

    /// <summary>Derived from forward and up rather than stored, so the three can never disagree.</summary>
    public Vector3 Right
    {
        get
        {
            Vector3 r = Vector3.Cross(Forward, Up);
            // A Forward parallel to Up gives a zero cross product. With the defaults this is
            // cross(-Z, Y) = +X.
            return r.LengthSquared() > 1e-12f ? Vector3.Normalize(r) : Vector3.UnitX;
        }
    }

    public static readonly AudioListener Default = new(Vector3.Zero, -Vector3.UnitZ, Vector3.UnitY);
}

/// <summary>Per-speaker gains for one voice — what a PCM mixer consumes. Plain numbers, no device type,
/// so it is testable and reusable by every audio backend.</summary>
public readonly struct VoiceMix
{
    public readonly float Left;
    public readonly float Right;

    public VoiceMix(float left, float right)
    {
        Left = left;
        Right = right;
    }

    /// <summary>The average of the two channel levels.</summary>
    public float Gain => (Left + Right) * 0.5f;
}

/// <summary>Positional audio math. Pure, so the panning law and the attenuation curves are unit-testable
/// headlessly, leaving the real devices to be thin consumers of it.</summary>
public static class SpatialMixer
{
    /// <summary>The Doppler frequency multiplier for a moving source and listener. Positions are where the
    /// parties are; velocities are how fast they are moving — any units, so long as they agree with the speed
    /// of sound.
    ///
    /// <c>f = (c + Vl·û) / (c + Vs·û)</c>, with û the unit vector from listener to source: a sound rises in pitch
    /// as the parties approach, falls as they separate, and is unchanged for motion across the line between them.
    /// Speeds along û are clamped to 90% of the speed of sound first, so the formula never divides by zero, and
    /// the result is clamped to 0.5..2.0 (an octave either way). Non-finite input yields 1.
    ///
    /// Static for one frame's worth of motion, so play the result on a pitch shift rather than baking it in.</summary>
    public static float Doppler(Vector3 listenerPosition, Vector3 listenerVelocity,
                                Vector3 sourcePosition, Vector3 sourceVelocity,
                                float speedOfSound = 343f)
    {
        static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
        if (!IsFinite(listenerPosition) || !IsFinite(listenerVelocity) || !IsFinite(sourcePosition) ||
            !IsFinite(sourceVelocity) || float.IsNaN(speedOfSound) || float.IsInfinity(speedOfSound))
            return 1f;

        Vector3 toSource = sourcePosition - listenerPosition;
        float distance = toSource.Length();
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < NoDopplerDistance) return 1f;

        Vector3 u = toSource / distance;
        // This keeps the denominator away from zero for tiny or negative speeds.
        float c = speedOfSound <= 1f ? 1f : speedOfSound;   // a speed of sound below 1 is a caller mistake
        float listenerSpeed = Vector3.Dot(listenerVelocity, u);
        // Positive when the source moves toward the listener, matching the positive listener term
        // for approach. A source approaching at 34.3 with c = 343 gives 343 / 308.7 ≈ 1.111.
        float sourceSpeed = -Vector3.Dot(sourceVelocity, u);
        if (float.IsNaN(listenerSpeed) || float.IsInfinity(listenerSpeed) ||
            float.IsNaN(sourceSpeed) || float.IsInfinity(sourceSpeed)) return 1f;

        // At c = 343 the limit is 308.7, so the denominator stays at least 0.1c. The unclamped
        // extreme, (1.9c)/(0.1c) = 19, is cut to 2.
        float limit = c * SupersonicMargin;
        listenerSpeed = Clamp(listenerSpeed, -limit, limit);
        sourceSpeed = Clamp(sourceSpeed, -limit, limit);
        float f = (c + listenerSpeed) / (c - sourceSpeed);
        return float.IsNaN(f) || float.IsInfinity(f) ? 1f : Clamp(f, MinDoppler, MaxDoppler);
    }

    private static bool IsFinite(Vector3 value)
        => !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
           !float.IsNaN(value.Y) && !float.IsInfinity(value.Y) &&
           !float.IsNaN(value.Z) && !float.IsInfinity(value.Z);

    /// <summary>Gain from distance for the named falloff models: full level up to the reference distance,
    /// silence from the far clamp on.</summary>
    public static float Attenuation(AttenuationModel model, float distance, float minDistance, float maxDistance)
    {
        if (model == AttenuationModel.None) return 1f;
        // These two checks leave min < distance < max below, so every division has a nonzero
        // denominator. When min ≥ max the result is always 1 or 0.
        if (distance <= minDistance) return 1f;
        if (distance >= maxDistance) return 0f;
        return model switch
        {
            AttenuationModel.Linear => 1f - (distance - minDistance) / (maxDistance - minDistance),
            AttenuationModel.Inverse => PowerLaw(distance, minDistance, maxDistance, 1f),
            AttenuationModel.InverseSquare => PowerLaw(distance, minDistance, maxDistance, 2f),
            AttenuationModel.Logarithmic => PowerLaw(distance, minDistance, maxDistance, 1f),
            _ => 1f,
        };
    }

    /// <summary>Gain from distance with a custom rolloff exponent. The reference distance and the far clamp
    /// behave exactly as they do for the named models.</summary>
    public static float Attenuation(float distance, float minDistance, float maxDistance, float rolloff)
    {
        if (distance <= minDistance) return 1f;
        if (distance >= maxDistance) return 0f;
        return PowerLaw(distance, minDistance, maxDistance, rolloff);
    }

    /// <summary>Gain from distance taken from a response curve instead of a fixed law. The curve is sampled at 0
    /// for the reference distance and at 1 for the far clamp, and linearly in between. Unlike the models above
    /// this is not forced to 0 at maximum distance. The value is clamped to 0..1 so a sloppy authored breakpoint
    /// cannot amplify the voice. A missing curve means full level.</summary>
    public static float Attenuation(ResponseCurve curve, float distance, float minDistance, float maxDistance)
    {
        if (curve == null) return 1f;
        if (distance <= minDistance) return Clamp01(curve.Evaluate(0f));
        if (distance >= maxDistance) return Clamp01(curve.Evaluate(1f));
        // On this branch 0 < t < 1; the endpoints are sampled by the branches above.
        float t = (distance - minDistance) / (maxDistance - minDistance); // < 1 on this branch, by construction
        return Clamp01(curve.Evaluate(t));
    }

    private static float PowerLaw(float d, float min, float max, float exp)
    {
        // Normalised so min→1 and max→0 tie exactly.
        float a = (float)Math.Pow(min / d, exp), b = (float)Math.Pow(min / max, exp);
        return (a - b) / (1f - b);
    }

    private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

    /// <summary>Equal-power panning onto the listener's right axis: a source dead ahead gives ~0.707 to each ear
    /// (constant total power), a source to the right gives most of it to the right ear. sin/cos of the angle is
    /// what keeps the total power constant while the balance moves.</summary>
    public static VoiceMix Compute(in AudioListener listener, Vector3 sourcePosition, float volume,
        AttenuationModel model = AttenuationModel.InverseSquare, float minDistance = 1f, float maxDistance = 50f)
    {
        Vector3 toSource = sourcePosition - listener.Position;
        float distance = toSource.Length();
        float gain = Attenuation(model, distance, minDistance, maxDistance) * volume;
        // A silent voice needs no panning. At the listener's position there is no direction, so
        // both ears get the full gain.
        if (gain <= 0f || distance <= 1e-5f) return new VoiceMix(gain, gain);

        Vector3 u = toSource / distance;
        float pan = Clamp(Vector3.Dot(listener.Right, u), -1f, 1f);   // -1 = hard left, +1 = hard right
        // pan -1 gives angle 0 (all left), 0 gives π/4 (cos = sin ≈ 0.707), and +1 gives π/2 (all
        // right).
        double angle = (pan + 1f) * 0.25 * Math.PI;                   // 0 .. pi/2 across the field
        return new VoiceMix((float)(Math.Cos(angle) * gain), (float)(Math.Sin(angle) * gain));
    }

    /// <summary>
    /// Internal so the device can clamp its master level with the same rule.
    /// </summary>
    internal static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    private const float NoDopplerDistance = 0.0001f;    // closer than this there is no direction to apply it along
    private const float SupersonicMargin = 0.9f;        // never let the formula reach c
    private const float MinDoppler = 0.5f;              // an octave down
    private const float MaxDoppler = 2.0f;
}
