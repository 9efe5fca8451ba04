namespace Lornera.Engine.Graphics;

/// <summary>
/// Tracks each resource's last access scope and reports when a transition is required, so
/// only needed barriers are emitted (performance rule). Store reads/writes only.
/// </summary>
public sealed class ResourceStateTracker
{
    private readonly Dictionary<int, ResourceAccess> _last = new();

    /// <summary>True when transitioning <paramref name="resource"/> to <paramref name="access"/> requires a barrier.</summary>
    public bool RequiresBarrier(int resource, ResourceAccess access)
    {
        // A None target never needs a barrier, so the lookup is skipped for it.
        if (access == ResourceAccess.None)
        {
            return false;
        }

        // First use, or a previous None, has no earlier scope to transition from, so no barrier is
        // needed.
        if (!_last.TryGetValue(resource, out ResourceAccess previous) || previous == ResourceAccess.None)
        {
            return false;
        }

        // Same read-only scope needs no transition; anything else (read↔write, write after write) does.
        return previous != ResourceAccess.Read || access != ResourceAccess.Read;
    }

    /// <summary>Records <paramref name="resource"/> as now used with <paramref name="access"/>, returning whether a barrier was required.</summary>
    public bool RecordAndCheck(int resource, ResourceAccess access)
    {
        // The check must run before recording; reversed, the new access would be compared with
        // itself.
        bool barrier = RequiresBarrier(resource, access);
        Record(resource, access);
        return barrier;
    }

    /// <summary>Records a use without reporting a barrier.</summary>
    public void Record(int resource, ResourceAccess access) => _last[resource] = access;

    /// <summary>The last recorded access scope for <paramref name="resource"/>.</summary>
    public ResourceAccess LastAccess(int resource) =>
        _last.TryGetValue(resource, out ResourceAccess a) ? a : ResourceAccess.None;

    /// <summary>Forgets all recorded states.</summary>
    public void Reset() => _last.Clear();
}
