namespace Lornera.Engine.Framework;

/// <summary>
/// Handle of one timer or coroutine in a <see cref="WorldScheduler"/>. A slot's generation
/// changes when it is reused, so a handle to finished work stays harmlessly stale.
/// </summary>
public readonly struct WorldTaskHandle : IEquatable<WorldTaskHandle>
{
    private readonly WorldScheduler? _scheduler;
    private readonly int _index;
    private readonly uint _generation;

    internal WorldTaskHandle(WorldScheduler scheduler, int index, uint generation)
    {
        _scheduler = scheduler;
        _index = index;
        _generation = generation;
    }

    internal bool TryUnpack(WorldScheduler scheduler, out int index, out uint generation)
    {
        index = _index;
        generation = _generation;
        // A default handle has generation 0 and no scheduler, so it never unpacks; a handle from
        // another scheduler is rejected too.
        return _generation != 0 && ReferenceEquals(_scheduler, scheduler);
    }

    /// <summary>
    /// Two handles are equal only for the same scheduler instance, slot and generation.
    /// </summary>
    public bool Equals(WorldTaskHandle other) =>
        ReferenceEquals(_scheduler, other._scheduler) && _index == other._index && _generation == other._generation;

    public override bool Equals(object? obj) => obj is WorldTaskHandle other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(_scheduler, _index, _generation);
}
