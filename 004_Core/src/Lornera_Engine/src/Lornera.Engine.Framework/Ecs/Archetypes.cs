namespace Lornera.Engine.Framework.Ecs;

using System.Collections.Generic;

/// <summary>Dense typed storage that keeps a change tick aligned with every row.</summary>
internal sealed class Column<T> : IColumn where T : struct
{
    // Change ticks are stored per packed row, parallel to the values.
    private T[] _data = new T[4];
    /// <summary>
    /// This array is parallel to the data and always has the same length, because Ensure resizes
    /// both together.
    /// </summary>
    private ulong[] _changeTick = new ulong[4];
    private int _count;

    public int Count => _count;

    public ref T Ref(int row) => ref _data[row];
    public ulong TickAt(int row) => _changeTick[row];

    public void Stamp(int row, ulong tick) => _changeTick[row] = tick;

    public void Append(T value)
    {
        this.Ensure();
        // A new row starts with tick 0 until it is stamped.
        _changeTick[_count] = 0;
        _data[_count++] = value;
    }

    public void AppendDefault()
    {
        this.Ensure();
        _changeTick[_count] = 0;
        _data[_count++] = default;
    }

    public void SwapRemove(int row)
    {
        // The last row moves into the removed row, so the index of that moved row changes.
        // Removing the last row works as well.
        this._data[row] = this._data[--this._count];
        // The vacated tail is cleared so it holds no stale value.
        this._data[this._count] = default;
        this._changeTick[row] = this._changeTick[this._count];
        this._changeTick[this._count] = 0;
    }

    public IColumn NewEmpty() => new Column<T>();

    public void CopyRowTo(int srcRow, IColumn dest)
    {
        // The destination must be a column of the same T, otherwise the cast throws. The source
        // row is not removed.
        Column<T> d = (Column<T>)dest;
        d.Ensure();
        d._changeTick[d._count] = this._changeTick[srcRow];
        d._data[d._count++] = this._data[srcRow];
    }

    private void Ensure()
    {
        if (_count == _data.Length)
        {
            // The arrays start at length 4 and double each time, so they grow 4, 8, 16.
            System.Array.Resize(ref _data, _data.Length * 2);
            System.Array.Resize(ref _changeTick, _data.Length);
        }
    }
}

/// <summary>An archetype: all live entities with an identical component set.</summary>
internal sealed class Archetype
{
    public readonly Dictionary<int, IColumn> Columns = new();
    public readonly List<int> Entities = new();

    /// <summary>Bit per registered component type id present in this archetype.</summary>
    public readonly ulong Signature;

    public Archetype(ulong signature)
    {
        this.Signature = signature;
    }

    public int Count => this.Entities.Count;
}
