using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>
/// Fixed-step systems that run after the world's scripts on every simulation tick,
/// in the order they were added.
/// </summary>
public sealed class SystemScheduler
{
    private readonly List<Action<Fixed32>> _systems = new();

    public void Add(Action<Fixed32> system)
    {
        ArgumentNullException.ThrowIfNull(system);
        _systems.Add(system);
    }

    public void Update(Fixed32 fixedDelta)
    {
        // Count is read again on every pass, so a system added during Update runs in the same
        // tick, after the existing ones.
        for (int i = 0; i < _systems.Count; i++) _systems[i](fixedDelta);
    }
}
