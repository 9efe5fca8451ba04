using System;
using System.Collections.Generic;
using Lornera.Engine.Core;
using Lornera.Engine.Core.Collections;

namespace Lornera.Engine.Core
{
    /// <summary>A* over an open rectangular grid — pure geometry (no game concepts). Optional
    /// 8-connectivity with the no-corner-cutting rule, line-of-sight, and a straight-shortcut pass
    /// that turns the staircase into direct segments. Returns cell coordinates.</summary>
    public sealed class GridPathfinder
    {
        private readonly int _w, _h;
        private readonly bool[] _blocked;
        /// <summary>
        /// Shared scratch means two TryFindPath calls on one instance must not overlap.
        /// </summary>
        private readonly int[] _g, _from;       // A* scratch, reused across queries (the hot path never allocates)
        private readonly bool[] _closed;
        private readonly BinaryHeap<long> _open = new((IComparer<long>)null, 16); // (f << 32) | cell, lowest pops first

        public int Width => _w;
        public int Height => _h;
        public bool AllowDiagonal { get; set; }

        public bool InBounds(int x, int y) => x >= 0 && x < _w && y >= 0 && y < _h;
        /// <summary>
        /// No bounds check here. An x outside the width lands on a neighbouring row, so call
        /// InBounds first.
        /// </summary>
        public bool IsBlocked(int x, int y) => _blocked[y * _w + x];

        public void SetBlocked(int x, int y, bool blocked) => _blocked[y * _w + x] = blocked;
        /// <summary>Open the whole grid.</summary>
        public void ClearBlocked() => Array.Clear(_blocked, 0, _blocked.Length);

        /// <summary>A* from (sx,sy) to (gx,gy); true + cell list (start→goal, inclusive) if a route exists.</summary>
        public bool TryFindPath(int sx, int sy, int gx, int gy, List<(int x, int y)> path)
        {
            // The list is cleared even when no route exists. A start equal to the goal yields a
            // single-cell path.
            path.Clear();
            if (!InBounds(sx, sy) || !InBounds(gx, gy)) return false;
            int start = sy * _w + sx, goal = gy * _w + gx;
            // Blocked start or goal → no path.
            if (_blocked[start] || _blocked[goal]) return false;

            for (int i = 0; i < _g.Length; i++) { _g[i] = int.MaxValue; _from[i] = -1; _closed[i] = false; }
            _open.Clear();
            _g[start] = 0;
            _open.Push(Pack(Heuristic(sx, sy, gx, gy), start));

            while (!_open.IsEmpty)
            {
                // The low 32 bits are the cell; the f in the high bits only orders the heap.
                int cur = (int)(_open.Pop() & 0xFFFFFFFFL);  // min-f first; stale (closed) nodes are skipped
                if (_closed[cur]) continue;
                _closed[cur] = true;
                // Testing the goal when it is popped, not when pushed, guarantees the shortest
                // route with this consistent heuristic.
                if (cur == goal) { Reconstruct(start, goal, path); return true; }
                int cx = cur % _w, cy = cur / _w;
                int nbrCount = AllowDiagonal ? 8 : 4;
                for (int k = 0; k < nbrCount; k++)
                {
                    int nx = cx + DX[k], ny = cy + DY[k];
                    if (!InBounds(nx, ny)) continue;
                    int ni = ny * _w + nx;
                    if (_blocked[ni] || _closed[ni]) continue;
                    if (k >= 4 && _blocked[cy * _w + nx] && _blocked[ny * _w + cx]) continue; // no corner-cutting
                    // 14 per diagonal approximates 10·√2 and keeps costs integer.
                    int ng = _g[cur] + (k < 4 ? 10 : 14);
                    if (ng >= _g[ni]) continue;
                    _g[ni] = ng; _from[ni] = cur;
                    _open.Push(Pack(ng + Heuristic(nx, ny, gx, gy), ni));
                }
            }
            return false;
        }

        private static readonly int[] DX = { 1, -1,  0,  0, 1, 1, -1, -1 };
        private static readonly int[] DY = { 0,  0,  1, -1, 1, -1, 1, -1 };

        /// <summary>Bresenham LOS: false if any cell along the segment is blocked, or a diagonal step
        /// squeezes between two blocked cells.</summary>
        public bool HasLineOfSight(int x0, int y0, int x1, int y1)
        {
            if (!InBounds(x0, y0) || !InBounds(x1, y1)) return false;
            int steps = Math.Abs(x1 - x0), b = Math.Abs(y1 - y0);
            int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1;
            int err = steps - b;
            while (true)
            {
                if (_blocked[y0 * _w + x0]) return false;
                if (x0 == x1 && y0 == y1) break;
                int e2 = 2 * err;
                bool xStep = e2 > -b, yStep = e2 < steps;
                // A step that changes x and y together is a diagonal. It is refused only when both
                // side cells are blocked, the same rule A* uses. Both endpoints are tested too, so
                // a blocked target has no line of sight.
                if (xStep && yStep && _blocked[y0 * _w + (x0 + sx)] && _blocked[(y0 + sy) * _w + x0])
                    return false;
                if (xStep) { err -= b; x0 += sx; }
                if (yStep) { err += steps; y0 += sy; }
            }
            return true;
        }

        private int Heuristic(int x, int y, int gx, int gy)
        {
            // ×10-scaled octile/manhattan distance matching move costs.
            int dx = Math.Abs(x - gx), dy = Math.Abs(y - gy);
            if (AllowDiagonal)
            {
                int diag = Math.Min(dx, dy), straight = Math.Max(dx, dy) - diag;
                // With diagonals, dx 3 and dy 5 give 14·3 + 10·2 = 62. That is exactly the
                // cheapest unobstructed cost, so the heuristic never overestimates.
                return 14 * diag + 10 * straight;
            }
            return 10 * (dx + dy);
        }

        private void Reconstruct(int start, int goal, List<(int x, int y)> path)
        {
            for (int c = goal; c != -1; c = _from[c])
            {
                path.Add((c % _w, c / _w));
                if (c == start) break;
            }
            path.Reverse();
        }

        private static long Pack(int f, int cell) => ((long)f << 32) | (uint)cell;

        public GridPathfinder(int width, int height)
        {
            if (width < 1 || height < 1)
                throw new ArgumentOutOfRangeException(nameof(width), "Grid must be at least 1×1.");
            // Multiplied in long, so 50000 × 50000 is caught instead of wrapping to a negative
            // size.
            long cells = (long)width * height;
            if (cells > CapacityMath.MaxArrayLength)
                throw new ArgumentOutOfRangeException(nameof(width),
                    $"Grid dimensions require {cells} cells; the limit is {CapacityMath.MaxArrayLength}.");
            _w = width; _h = height;
            int n = (int)cells;
            _blocked = new bool[n]; _g = new int[n]; _from = new int[n]; _closed = new bool[n];
        }

        /// <summary>Drop redundant waypoints: keep a waypoint only where a straight LOS segment no longer clears.</summary>
        public void SmoothPath(IReadOnlyList<(int x, int y)> path, List<(int x, int y)> result)
        {
            // result must be a different list from path, or this Clear empties the input.
            result.Clear();
            if (path.Count == 0) return;
            result.Add(path[0]);
            int anchor = 0;
            // Waypoint i-1 is kept only when cell i is no longer visible from the current anchor.
            // A straight five-cell run collapses to its first and last cells.
            for (int i = 2; i < path.Count; i++)
            {
                if (!HasLineOfSight(path[anchor].x, path[anchor].y, path[i].x, path[i].y))
                {
                    result.Add(path[i - 1]);
                    anchor = i - 1;
                }
            }
            var last = result[result.Count - 1];
            var goal = path[path.Count - 1];
            // Skips adding the goal when it is already last, as with a one-cell path.
            if (last.x != goal.x || last.y != goal.y) result.Add(path[path.Count - 1]);
        }
    }
}
