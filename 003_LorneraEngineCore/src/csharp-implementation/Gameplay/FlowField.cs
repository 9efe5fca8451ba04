using System;
using System.Collections.Generic;
using Lornera.Engine.Core.Collections;

namespace Lornera.Engine.Core
{
    /// <summary>Many walkers, one goal: a Dijkstra distance field flooded outward from the goal over
    /// the grid's blocked cells (10 per straight step, 14 per diagonal, no corner-cutting), and a
    /// per-cell unit direction pointing DOWNHILL toward the goal. One search serves the whole crowd;
    /// each walker then just reads its own cell's direction.</summary>
    public sealed class FlowField
    {
        private readonly GridPathfinder _grid;
        private readonly int _w, _h;
        private readonly int[] _dist;      // distance to the goal, int.MaxValue if unreachable
        private readonly sbyte[] _dx, _dy; // unit direction toward the goal, per cell
        /// <summary>
        /// Entries pack (distance &lt;&lt; 32) | cell, so comparing the longs compares distance
        /// first. Distances are non-negative, so the sign bit stays clear.
        /// </summary>
        private readonly BinaryHeap<long> _open = new((IComparer<long>)null, 16); // best-first frontier

        public FlowField(GridPathfinder grid)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            _w = grid.Width; _h = grid.Height;
            int n = checked((int)((long)_w * _h));
            _dist = new int[n]; _dx = new sbyte[n]; _dy = new sbyte[n];
        }

        /// <summary>The distance from a cell to the goal of the last <see cref="Build"/>;
        /// int.MaxValue when out of bounds or unreachable.</summary>
        public int DistanceTo(int x, int y)
        {
            if (!_grid.InBounds(x, y)) return int.MaxValue;
            return _dist[y * _w + x];
        }

        /// <summary>The downhill direction at a cell, and a clean "no usable direction" signal (false)
        /// where there isn't one: out of bounds, unreachable from the goal, the goal itself, or no
        /// strictly-lower neighbour.</summary>
        public bool TryGetDirection(int x, int y, out int dirX, out int dirY)
        {
            dirX = dirY = 0;
            if (!_grid.InBounds(x, y)) return false;
            int idx = y * _w + x;
            if (_dist[idx] == int.MaxValue) return false;   // unreachable from the goal
            if (_dx[idx] == 0 && _dy[idx] == 0) return false; // no downhill step / unusable direction
            dirX = _dx[idx]; dirY = _dy[idx];
            return true;
        }

        /// <summary>Rebuilds the field for a goal cell. A blocked or out-of-bounds goal leaves every
        /// cell unreachable.</summary>
        public void Build(int goalX, int goalY)
        {
            int n = _dist.Length;
            // Every cell is reset on each Build, so a rebuild costs O(cells) however little the
            // goal moved. The field reflects blocked cells as of this call, so call Build again
            // after SetBlocked.
            for (int i = 0; i < n; i++) { _dist[i] = int.MaxValue; _dx[i] = 0; _dy[i] = 0; }
            if (!_grid.InBounds(goalX, goalY) || _grid.IsBlocked(goalX, goalY)) return;
            int goalIdx = goalY * _w + goalX;
            _dist[goalIdx] = 0;
            _open.Clear();
            _open.Push(((long)0 << 32) | (uint)goalIdx);
            while (!_open.IsEmpty)
            {
                long e = _open.Pop();
                int d = (int)(e & 0xFFFFFFFFL);
                // A cell can be pushed several times as its distance improves. Only the entry
                // matching its current distance is expanded.
                if ((int)(e >> 32) > _dist[d]) continue;   // stale node
                int cx = d % _w, cy = d / _w;
                int nbrCount = _grid.AllowDiagonal ? 8 : 4;
                for (int k = 0; k < nbrCount; k++)
                {
                    int nx = cx + DX[k], ny = cy + DY[k];
                    if (!_grid.InBounds(nx, ny) || _grid.IsBlocked(nx, ny)) continue;
                    // A diagonal is skipped only when both orthogonal cells are blocked. One
                    // blocked corner still lets it pass, the same rule as GridPathfinder.
                    if (k >= 4 && _grid.IsBlocked(cx, ny) && _grid.IsBlocked(nx, cy)) continue;
                    int nd = _dist[d] + (k < 4 ? 10 : 14);
                    int ni = ny * _w + nx;
                    if (nd >= _dist[ni]) continue;
                    _dist[ni] = nd;
                    _open.Push(((long)nd << 32) | (uint)ni);
                }
            }
            // Each reachable cell points DOWNHILL: among its neighbours holding a strictly lower
            // distance, take the unit step to the lowest one (ties → lowest slot, the same fixed
            // order as A*).
            for (int i = 0; i < n; i++)
            {
                // The goal and unreachable cells keep (0, 0), which TryGetDirection reports as no
                // direction.
                if (_dist[i] == int.MaxValue || _dist[i] == 0) continue;
                int cx = i % _w, cy = i / _w;
                int best = _dist[i], sbx = 0, sby = 0;
                int nbrCount = _grid.AllowDiagonal ? 8 : 4;
                for (int k = 0; k < nbrCount; k++)
                {
                    int nx = cx + DX[k], ny = cy + DY[k];
                    // Blocked neighbours need no test: their distance stays int.MaxValue, never
                    // below best.
                    if (!_grid.InBounds(nx, ny)) continue;
                    if (k >= 4 && _grid.IsBlocked(cx, ny) && _grid.IsBlocked(nx, cy)) continue;
                    int nd = _dist[ny * _w + nx];
                    if (nd < best) { best = nd; sbx = DX[k]; sby = DY[k]; }
                }
                _dx[i] = (sbyte)sbx; _dy[i] = (sbyte)sby;
            }
        }

        /// <summary>
        /// The first four entries are straight moves and the last four are diagonals. The k &lt; 4
        /// cost and k &gt;= 4 corner checks depend on that order, and ties go to the earliest
        /// entry.
        /// </summary>
        private static readonly int[] DX = { 1, -1,  0,  0, 1, 1, -1, -1 };
        private static readonly int[] DY = { 0,  0,  1, -1, 1, -1, 1, -1 };
    }
}
