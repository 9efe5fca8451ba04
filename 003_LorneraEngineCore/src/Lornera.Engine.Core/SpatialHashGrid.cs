using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Core;

/// <summary>
/// Uniform hash grid over 2D points for proximity queries (presentation/query only). Items are
/// bucketed by <c>floor(p / cellSize)</c>; query results follow cell scan order, then insertion order.
/// </summary>
public sealed class SpatialHashGrid<T>
{
    private readonly float _cellSize;
    private readonly Dictionary<(int X, int Y), List<(T Item, Vector2 Position)>> _cells = new();
    private int _minX = int.MaxValue, _minY = int.MaxValue, _maxX = int.MinValue, _maxY = int.MinValue;

    public SpatialHashGrid(float cellSize)
    {
        if (!(cellSize > 0f)) throw new System.ArgumentOutOfRangeException(nameof(cellSize), "Cell size must be positive.");
        _cellSize = cellSize;
    }

    public void Insert(T item, Vector2 position)
    {
        var cell = CellOf(position);
        if (!_cells.TryGetValue(cell, out var bucket)) _cells[cell] = bucket = new();
        bucket.Add((item, position));
        if (cell.X < _minX) _minX = cell.X;
        if (cell.X > _maxX) _maxX = cell.X;
        if (cell.Y < _minY) _minY = cell.Y;
        if (cell.Y > _maxY) _maxY = cell.Y;
    }

    /// <summary>Appends every item within <paramref name="radius"/> of <paramref name="center"/> to <paramref name="results"/>.</summary>
    public void QueryCircle(Vector2 center, float radius, List<T> results)
    {
        var lo = CellOf(center - new Vector2(radius));
        var hi = CellOf(center + new Vector2(radius));
        float r2 = radius * radius;
        for (int y = lo.Y; y <= hi.Y; y++)
            for (int x = lo.X; x <= hi.X; x++)
            {
                if (!_cells.TryGetValue((x, y), out var bucket)) continue;
                foreach (var (item, position) in bucket)
                    if (Vector2.DistanceSquared(center, position) <= r2) results.Add(item);
            }
    }

    /// <summary>The item closest to <paramref name="point"/>, searching rings of cells outward; false when the grid is empty.</summary>
    public bool Nearest(Vector2 point, out T? item, out float distance)
    {
        item = default;
        distance = float.PositiveInfinity;
        if (_cells.Count == 0) return false;

        var c = CellOf(point);
        int maxRing = System.Math.Max(
            System.Math.Max(System.Math.Abs(c.X - _minX), System.Math.Abs(c.X - _maxX)),
            System.Math.Max(System.Math.Abs(c.Y - _minY), System.Math.Abs(c.Y - _maxY)));
        float best = float.PositiveInfinity;
        bool found = false;
        for (int ring = 0; ring <= maxRing; ring++)
        {
            for (int y = c.Y - ring; y <= c.Y + ring; y++)
                for (int x = c.X - ring; x <= c.X + ring; x++)
                {
                    if (System.Math.Max(System.Math.Abs(x - c.X), System.Math.Abs(y - c.Y)) != ring) continue;
                    if (!_cells.TryGetValue((x, y), out var bucket)) continue;
                    foreach (var entry in bucket)
                    {
                        float d2 = Vector2.DistanceSquared(point, entry.Position);
                        if (d2 < best) { best = d2; item = entry.Item; found = true; }
                    }
                }

            // Anything in a farther ring is at least ring * cellSize away.
            if (found && best <= (ring * _cellSize) * (ring * _cellSize)) break;
        }

        distance = System.MathF.Sqrt(best);
        return found;
    }

    private (int X, int Y) CellOf(Vector2 p) =>
        ((int)System.MathF.Floor(p.X / _cellSize), (int)System.MathF.Floor(p.Y / _cellSize));
}
