namespace Lornera.Engine.Core;

/// <summary>A single value animation driven by the Tweener.</summary>
public sealed class Tween
{
    internal float Elapsed, Duration, From, To;
    internal EaseKind Ease;
    internal System.Action<float>? Apply;
    internal System.Action? OnComplete;

    public float Value { get; internal set; }
    public bool IsDone { get; internal set; }
    public float Progress => Duration > 0f ? Mathf.Clamp01(Elapsed / Duration) : 1f;
    public void Cancel() => IsDone = true;
}

/// <summary>
/// Tiny value tweener the UI animates with (button press / popup open / toast). Advance it with the
/// unscaled frame delta so menu motion still plays while the simulation is paused.
/// </summary>
public sealed class Tweener
{
    private readonly System.Collections.Generic.List<Tween> _active = new();
    public int Count => _active.Count;

    /// <summary>Animate a float from <paramref name="from"/> to <paramref name="to"/> over
    /// <paramref name="duration"/> seconds with the given easing, calling <paramref name="apply"/> each step.</summary>
    public Tween Add(float from, float to, float duration, System.Action<float> apply,
        EaseKind ease = EaseKind.Linear, System.Action? onComplete = null)
    {
        // A negative duration becomes 0, so the tween finishes on its first Update with Value set
        // to To.
        var tw = new Tween { From = from, To = to, Duration = duration < 0f ? 0f : duration, Ease = ease, Apply = apply, OnComplete = onComplete, Value = from };
        _active.Add(tw);
        return tw;
    }

    /// <summary>Advance every running tween by <paramref name="dt"/> seconds and drop finished ones.</summary>
    public void Update(float dt)
    {
        // Count is re-read on every pass, so a tween added from Apply or OnComplete during Update
        // is advanced in this same pass.
        for (int i = 0; i < _active.Count; i++)
        {
            var t = _active[i];
            if (t.IsDone) continue;
            t.Elapsed += dt;
            // Example: 0 to 10 over 0.5 s, linear, with dt 0.2 gives p 0.4 and Value 4. Elapsed
            // may overshoot Duration, but p is clamped.
            float p = t.Duration > 0f ? Mathf.Clamp01(t.Elapsed / t.Duration) : 1f;
            t.Value = Easing.Lerp(t.From, t.To, p, t.Ease);
            t.Apply?.Invoke(t.Value);
            // The last Apply sees the clamped end value before OnComplete runs, once.
            if (t.Elapsed >= t.Duration) { t.IsDone = true; t.OnComplete?.Invoke(); }
        }
        // Removed after the loop so indices don't shift mid-iteration. Cancelled tweens are
        // dropped here without Apply or OnComplete.
        _active.RemoveAll(t => t.IsDone);
    }

    /// <summary>
    /// Each tween is marked done first so callers holding a Tween see IsDone. OnComplete is not
    /// invoked.
    /// </summary>
    public void CancelAll() { for (int i = 0; i < _active.Count; i++) _active[i].IsDone = true; _active.Clear(); }
}
