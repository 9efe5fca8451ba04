using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Net.Runtime;

/// <summary>Object ids bucketed by ground position, over the core <see cref="Core.SpatialHashGrid{T}"/>; rebuilt each culling pass.</summary>
public sealed class SpatialHashGrid
{
    private readonly float _cellSize;
    private Core.SpatialHashGrid<int> _grid;

    public SpatialHashGrid(float cellSize)
    {
        _cellSize = cellSize;
        _grid = new Core.SpatialHashGrid<int>(cellSize);
    }

    public void Clear() => _grid = new Core.SpatialHashGrid<int>(_cellSize);

    public void Insert(int id, WorldPoint position) => _grid.Insert(id, new Vector2(position.X, position.Y));

    /// <summary>Appends the ids within <paramref name="radius"/> of <paramref name="center"/> to <paramref name="results"/>.</summary>
    public void QueryRadius(WorldPoint center, float radius, List<int> results) =>
        _grid.QueryCircle(new Vector2(center.X, center.Y), radius, results);
}
