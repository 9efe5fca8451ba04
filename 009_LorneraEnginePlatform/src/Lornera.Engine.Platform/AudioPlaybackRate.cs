namespace Lornera.Engine.Platform;

/// <summary>
/// Backend-neutral playback-rate validation for sound and voice tempo.
/// Non-finite rates become neutral; finite rates are clamped to the
/// supported range.
/// </summary>
public static class AudioPlaybackRate
{
    public const float Minimum = 0.25f;
    public const float Neutral = 1f;
    public const float Maximum = 4f;

    public static float Sanitize(float value)
    {
        // NaN and infinities map to Neutral rather than to a bound. Finite values are clamped,
        // e.g. 10 becomes 4, and 0.1 or -2 become 0.25.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return Neutral;
        }

        return value < Minimum ? Minimum : value > Maximum ? Maximum : value;
    }
}
