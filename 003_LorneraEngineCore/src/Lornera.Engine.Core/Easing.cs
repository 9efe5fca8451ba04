namespace Lornera.Engine.Core;

/// <summary>Easing curves for <see cref="Tweener"/>.</summary>
public enum EaseKind
{
    Linear,
    QuadIn,
    QuadOut,
    QuadInOut,
    CubicOut,
    BackOut,
}

/// <summary>
/// Every curve maps 0 to 0 and 1 to 1. BackOut overshoots above 1 before settling, e.g. t = 0.8
/// gives about 1.046. Linear, and any unlisted kind, returns t unchanged.
/// </summary>
public static class Easing
{
    /// <summary>Eased progress for <paramref name="t"/> in [0, 1].</summary>
    public static float Apply(float t, EaseKind kind) => kind switch
    {
        EaseKind.QuadIn => t * t,
        EaseKind.QuadOut => t * (2f - t),
        EaseKind.QuadInOut => t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t),
        EaseKind.CubicOut => 1f - (1f - t) * (1f - t) * (1f - t),
        EaseKind.BackOut => 1f + 2.70158f * (t - 1f) * (t - 1f) * (t - 1f) + 1.70158f * (t - 1f) * (t - 1f),
        _ => t,
    };

    /// <summary>Interpolates from <paramref name="from"/> to <paramref name="to"/> at eased progress <paramref name="t"/>.</summary>
    public static float Lerp(float from, float to, float t, EaseKind kind) => Mathf.Lerp(from, to, Apply(t, kind));
}
