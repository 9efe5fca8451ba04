using System;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// A bounded, tick-ordered history of values for interpolation. When full, the oldest entry is dropped.
/// </summary>
public sealed class SnapshotTimeline<T>
{
    private readonly (long Tick, T Value)[] _ring;
    private int _start;

    public SnapshotTimeline(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 2);
        _ring = new (long, T)[capacity];
    }

    public int Count { get; private set; }

    /// <summary>Appends a value at <paramref name="tick"/>, which must not be older than the newest; the same tick replaces it.</summary>
    public void Push(long tick, T value)
    {
        if (Count > 0)
        {
            ref var newest = ref _ring[(_start + Count - 1) % _ring.Length];
            if (tick < newest.Tick)
                throw new ArgumentOutOfRangeException(nameof(tick), tick, "Snapshot ticks must not move backwards.");
            if (tick == newest.Tick)
            {
                newest = (tick, value);
                return;
            }
        }

        if (Count == _ring.Length)
        {
            _start = (_start + 1) % _ring.Length;
            Count--;
        }

        _ring[(_start + Count) % _ring.Length] = (tick, value);
        Count++;
    }

    /// <summary>
    /// Finds the two entries around <paramref name="tick"/> and the blend amount between them.
    /// Outside the held range it clamps to the oldest or newest entry. False when empty.
    /// </summary>
    public bool Sample(double tick, out T from, out T to, out double amount)
    {
        from = to = default!;
        amount = 0;
        if (Count == 0) return false;

        var (firstTick, first) = _ring[_start];
        if (tick <= firstTick)
        {
            from = to = first;
            return true;
        }

        var previous = (Tick: firstTick, Value: first);
        for (int i = 1; i < Count; i++)
        {
            var current = _ring[(_start + i) % _ring.Length];
            if (tick <= current.Tick)
            {
                from = previous.Value;
                to = current.Value;
                amount = (tick - previous.Tick) / (current.Tick - previous.Tick);
                return true;
            }
            previous = current;
        }

        from = to = previous.Value;
        amount = 1;
        return true;
    }

    public bool TryGetNewest(out long tick, out T value)
    {
        if (Count == 0)
        {
            tick = 0;
            value = default!;
            return false;
        }

        (tick, value) = _ring[(_start + Count - 1) % _ring.Length];
        return true;
    }

    public void Clear()
    {
        Array.Clear(_ring);
        _start = 0;
        Count = 0;
    }
}
