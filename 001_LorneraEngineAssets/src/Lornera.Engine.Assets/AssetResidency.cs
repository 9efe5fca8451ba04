namespace Lornera.Engine.Assets;

/// <summary>
/// Tracks asset memory <i>residency</i>: the set of heavy assets currently held in memory, in LRU
/// order (least-recently used first), under a byte budget. When a <see cref="Touch"/> pushes usage
/// past the budget, the least-recently-used resident entries are evicted (oldest first, never the
/// one just touched) until usage fits.
/// </summary>
/// <remarks>
/// <para>This is the pluggable policy behind <i>"only keep assets we actually use"</i>: rather than
/// keeping every skybox/terrain/model map ever loaded, an application asks the engine to keep roughly
/// N bytes hot. When an entry is evicted, the <see cref="Evicted"/> callback fires so the owner can
/// release the heavy value (the engine notifies; it does not dispose).</para>
/// <para>Eviction is a <i>soft budget</i>: the entry just touched is never the victim, so a single
/// asset larger than the whole budget stays resident (its owner, e.g. a skybox, may rightly hold it).
/// A <c>Touch</c>/<c>Evict</c> re-entered from within an <see cref="Evicted"/> callback is permitted;
/// avoid unbounded recursion in the owner's eviction path.</para>
/// </remarks>
public class AssetResidency
{
    private readonly object _sync = new();
    private readonly LinkedList<string> _lru = new();
    private readonly Dictionary<string, Entry> _resident = new(StringComparer.Ordinal);
    private long _used;
    private long _budget;

    public AssetResidency(long budgetBytes)
    {
        // A negative budget is clamped to zero, where any positive usage triggers eviction down to
        // the protected entry.
        _budget = Math.Max(0, budgetBytes);
    }

    /// <summary>Configured byte budget (the soft threshold). Change it with <see cref="SetBudget"/>.</summary>
    public long Budget { get { lock (_sync) return _budget; } }

    /// <summary>Current total resident bytes.</summary>
    public long Used { get { lock (_sync) return _used; } }

    /// <summary>Number of resident entries.</summary>
    public int ResidentCount { get { lock (_sync) return _resident.Count; } }

    /// <summary>
    /// Fires (outside the internal lock) with each evicted key: once per eviction, detached one at a
    /// time, in oldest-first victim order; each subscriber receives every key in that resulting
    /// victim batch. Subscribers are exception-isolated from the policy and from other subscribers.
    /// Keys follow the caller's <see cref="Touch"/> naming and may identify another registry's
    /// asset; only the caller can decide whether it owns a key.
    /// </summary>
    public event Action<string> Evicted;

    public bool IsResident(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (_sync)
            return _resident.ContainsKey(key);
    }

    /// <summary>
    /// Record that <paramref name="key"/> is resident, of <paramref name="sizeBytes"/>, now most recently
    /// used. Re-touching an existing key re-sizes and re-marks it. May evict others to fit the budget.
    /// </summary>
    public void Touch(string key, long sizeBytes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (sizeBytes < 0) throw new ArgumentOutOfRangeException(nameof(sizeBytes));
        List<string> victims;
        lock (_sync)
        {
            if (_resident.TryGetValue(key, out var entry))
            {
                checked
                {
                    // The new total is computed checked before any mutation, so an overflowing
                    // size throws and leaves the entry and totals unchanged.
                    var newUsed = _used - entry.Size + sizeBytes;
                    _resident[key] = new Entry(sizeBytes, entry.Node);
                    _lru.Remove(entry.Node);
                    // The front of the list is the most recently used entry; victims are taken
                    // from Last.
                    _lru.AddFirst(entry.Node);
                    _used = newUsed;
                }
            }
            else
            {
                checked
                {
                    // Same order as above: an overflow throws before the node is added.
                    var newUsed = _used + sizeBytes;
                    var node = _lru.AddFirst(key);
                    _resident.Add(key, new Entry(sizeBytes, node));
                    _used = newUsed;
                }
            }
            // Victims are collected under the lock but notified after it, so Evicted handlers can
            // call Touch or Evict without deadlocking.
            victims = CollectVictims(protect: key);
        }
        Notify(victims);
    }

    /// <summary>Discard a resident entry (e.g. its handle was released). Returns false if it was not
    /// tracked. Deliberately raises <see cref="Evicted"/>: the notification is the release handshake —
    /// the owner frees the value it was told it had to release.</summary>
    public bool Evict(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        bool removed;
        lock (_sync)
            removed = RemoveCore(key);
        if (removed) NotifyOne(key);
        return removed;
    }

    /// <summary>Drop bookkeeping for an entry WITHOUT notifying <see cref="Evicted"/>. Returns false if
    /// it was not tracked. For owners cleaning up after their own release, where the notification would
    /// otherwise re-enter and try to release again.</summary>
    public bool Forget(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        lock (_sync)
            return RemoveCore(key);
    }

    /// <summary>Change the byte budget (settable live). Raising it never evicts; tightening triggers a re-balance.</summary>
    public void SetBudget(long bytes)
    {
        List<string> victims;
        lock (_sync)
        {
            _budget = Math.Max(0, bytes);
            // No key is protected here, so tightening can evict even the most recent entry. With
            // the budget lowered to 100 and entries of 60 (older) and 80, only the 60 goes.
            victims = CollectVictims(protect: null);
        }
        Notify(victims);
    }

    private List<string> CollectVictims(string protect)
    {
        List<string> victims = null;
        // With a budget of 100 and an existing 60, touching a new 80 gives 140. The 60 is evicted
        // and usage falls to 80. A single 150 entry stays because it is protected.
        while (_used > _budget && _lru.Count > 0)
        {
            // Victim = least-recently-used, unless that's the protected (just-touched) entry.
            var node = _lru.Last;
            if (node is null) break;
            if (string.Equals(node.Value, protect, StringComparison.Ordinal))
            {
                if (_lru.Count == 1) break;       // only the protected entry left — soft budget, stop
                // Skipping one node is enough because the protected key appears only once in the
                // list.
                node = node.Previous;      // next-most-recently-used is the candidate
                if (node is null) break;
            }
            var key = node.Value;
            RemoveCore(key);
            (victims ??= new List<string>()).Add(key);
        }
        return victims;
    }

    /// <summary>Removes the entry's bookkeeping; true if it was tracked. Caller holds the lock.</summary>
    private bool RemoveCore(string key)
    {
        if (!_resident.Remove(key, out var entry)) return false;
        _used -= entry.Size;
        _lru.Remove(entry.Node);
        return true;
    }

    private void Notify(List<string> victims)
    {
        if (victims is null) return;
        foreach (var key in victims)
            NotifyOne(key);
    }

    // Per-invocation isolation: one throwing observer can neither break the residency policy (these
    // run after the LRU state was committed) nor silently disable the others.
    private void NotifyOne(string key)
    {
        // The invocation list is a snapshot, so subscribers added or removed during a notification
        // take effect from the next key.
        foreach (Delegate d in Evicted?.GetInvocationList() ?? [])
        {
            try { ((Action<string>)d)(key); }
            catch { /* a misbehaving observer must not poison residency or skip the others */ }
        }
    }

    private readonly record struct Entry(long Size, LinkedListNode<string> Node);
}
