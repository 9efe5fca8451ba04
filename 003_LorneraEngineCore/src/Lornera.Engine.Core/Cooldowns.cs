namespace Lornera.Engine.Core;

/// <summary>
/// Deterministic skill cooldowns — a skill is temporarily disabled after use. ECS-free: the owner
/// <see cref="Tick"/>s instances during fixed-tick AI. Durations/remainings are <see cref="Fixed32"/>, so
/// cooldown — and any behaviour gated on it — stays bit-identical.
/// </summary>
public sealed class Cooldowns
{
    /// <summary>
    /// Holds only keys that are cooling down. A missing key means ready, so IsReady and Remaining
    /// both depend on Tick removing expired entries.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, Fixed32> _remaining = new();

    /// <summary>Advance all timers; entries that expire are removed (deterministic, snapshot-safe).</summary>
    public void Tick(Fixed32 dt)
    {
        if (_remaining.Count == 0) return;
        System.Collections.Generic.List<string>? done = null;
        // The keys are copied first so the loop can rewrite and schedule removal of entries
        // without enumerating the live key collection.
        foreach (var key in new System.Collections.Generic.List<string>(_remaining.Keys))
        {
            var next = _remaining[key] - dt;
            // An entry expires at zero or below. Example: a 0.5 s cooldown ticked twice by 0.25 s
            // is ready after the second tick. Removal waits until the loop ends.
            if (next.Raw <= 0) (done ??= new()).Add(key);
            else _remaining[key] = next;
        }
        if (done != null) foreach (var key in done) _remaining.Remove(key);
    }

    /// <summary>True if the skill is off cooldown (usable now).</summary>
    public bool IsReady(string key) => !_remaining.ContainsKey(key);

    /// <summary>Seconds remaining (0 when ready).</summary>
    public Fixed32 Remaining(string key) => _remaining.TryGetValue(key, out var r) ? r : default;

    /// <summary>Put a skill on cooldown for <paramref name="duration"/> (seconds, fixed-point). A non-positive
    /// duration means the skill is instant/toggled and never enters cooldown.</summary>
    public void Start(string key, Fixed32 duration)
    {
        // A zero or negative duration also clears any cooldown already running for this key.
        if (duration.Raw <= 0) { _remaining.Remove(key); return; }
        _remaining[key] = duration;
    }

    /// <summary>
    /// Atomic "use if ready": if ready, starts the cooldown and returns true.
    /// </summary>
    public bool TryUse(string key, Fixed32 duration)
    {
        // The cooldown starts only when the skill is ready. A call during cooldown returns false
        // and leaves the remaining time unchanged.
        if (!IsReady(key)) return false;
        Start(key, duration);
        return true;
    }

    /// <summary>Read-only view of the active cooldowns (key → remaining seconds), for debug/HUD.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, Fixed32> Active => _remaining;

    public void Clear() => _remaining.Clear();
}
