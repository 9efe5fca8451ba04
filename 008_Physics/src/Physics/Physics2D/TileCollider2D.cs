using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Swept-along-axes deterministic movement of a circle or box against a supplied
/// walkability predicate. The game's tile blockmap stays the source of truth for
/// its grid: callers pass a delegate so the engine never sees a specific tilemap type.
/// </summary>
public sealed class TileCollider2D
{
    private readonly System.Func<int, int, bool> _isWalkable;
    /// <summary>
    /// Every world coordinate is divided by this, so it must be nonzero.
    /// </summary>
    private readonly Fixed32 _cellSize;

    public TileCollider2D(System.Func<int, int, bool> isWalkable, Fixed32 cellSize)
    {
        _isWalkable = isWalkable;
        _cellSize = cellSize;
    }

    /// <summary>
    /// Moves an axis-aligned box from <paramref name="position"/> (center) by
    /// <paramref name="delta"/>, stopping at walls. X resolves first, then Y
    /// from the corrected X.
    /// </summary>
    public FixVec2 MoveBox(FixVec2 position, FixVec2 halfExtents, FixVec2 delta)
    {
        var nx = ResolveAxis(position.X, position.Y, halfExtents, delta.X, axisX: true);
        // Y runs at the corrected X, so a diagonal move into a wall slides along it.
        var ny = ResolveAxis(nx, position.Y, halfExtents, delta.Y, axisX: false);
        return new FixVec2(nx, ny);
    }

    /// <summary>Circle variant: same algorithm with a uniform half-extent.</summary>
    public FixVec2 MoveCircle(FixVec2 position, Fixed32 radius, FixVec2 delta)
    {
        // The circle collides as its bounding square, so its corners block as a box's would.
        return MoveBox(position, new FixVec2(radius, radius), delta);
    }

    public bool IsBlockedAt(FixVec2 worldPoint)
    {
        // Flooring sends negative coordinates to negative cells: x = -0.5 with cell size 1 is cell
        // -1.
        int gx = (worldPoint.X / _cellSize).FloorToInt();
        int gy = (worldPoint.Y / _cellSize).FloorToInt();
        return !_isWalkable(gx, gy);
    }

    private int Div(Fixed32 v) => (v / _cellSize).FloorToInt();

    /// <summary>
    /// Walks from <paramref name="baseX"/> by <paramref name="move"/> along the
    /// chosen axis, returning a corrected position with the leading edge flush
    /// against the first wall tile. Every cell the box spans on the perpendicular
    /// axis is checked.
    /// </summary>
    private Fixed32 ResolveAxis(Fixed32 baseX, Fixed32 baseY,
        FixVec2 half, Fixed32 move, bool axisX)
    {
        // A zero move checks no cells, so an overlapping box stays put on this axis.
        if (move.Raw == 0)
            return axisX ? baseX : baseY;

        var start = axisX ? baseX : baseY;
        var end = start + move;
        // Box extent along the perpendicular axis.
        var wingLo = (axisX ? baseY : baseX) - (axisX ? half.Y : half.X);
        var wingHi = (axisX ? baseY : baseX) + (axisX ? half.Y : half.X);
        var wLo = Div(wingLo);
        var wHi = Div(wingHi - Fixed32.FromRaw(1)); // a far edge on a cell line does not reach into that cell

        // Step one cell at a time along the move path.
        Fixed32 halfExtent = axisX ? half.X : half.Y;
        bool pos = move.Raw > 0;

        var target = end + (pos ? halfExtent : -halfExtent);
        var tLo = Div(target);
        // The walk starts at the leading edge's own cell, so a blocked cell there snaps the box
        // flush against it.
        var mLo = Div(start + (pos ? halfExtent : -halfExtent));

        while (pos ? mLo <= tLo : mLo >= tLo)
        {
            for (int w = wLo; w <= wHi; w++)
            {
                bool walkable = axisX ? _isWalkable(mLo, w) : _isWalkable(w, mLo);
                if (!walkable)
                {
                    // Place the leading edge on the wall's near edge.
                    if (!pos)
                        return Fixed32.FromInt(mLo + 1) * _cellSize + halfExtent;
                    // Cell size 1, half-extent 0.5, wall at cell 3, moving +X: the center ends at
                    // 2.5 and the edge at 3.0.
                    return Fixed32.FromInt(mLo) * _cellSize - halfExtent;
                }
            }

            mLo += pos ? 1 : -1;
        }

        return end;
    }
}
