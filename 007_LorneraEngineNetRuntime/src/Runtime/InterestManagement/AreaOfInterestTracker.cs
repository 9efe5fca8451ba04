using System;
using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime
{
    /// <summary>
    /// Tracks, per client, which entities are inside its area of interest and reports
    /// the enter/leave deltas between consecutive updates.
    /// </summary>
    /// <remarks>
    /// Entity positions move every tick, so the visible set of a client is recomputed from
    /// the spatial index each update and diffed against the previous one held here; replicating
    /// "what changed" (rather than a full snapshot) is what keeps bandwidth bounded.
    /// — Per-client visible-sets are retained between updates but pooled (cleared, not freed)
    ///   once a client disconnects, so repeated connect/disconnect cycles do not allocate.
    /// </remarks>
    public sealed class AreaOfInterestTracker
    {
        private readonly Dictionary<int, HashSet<int>> _visible = new();
        private readonly List<int> _candidates = new();
        private readonly Stack<HashSet<int>> _setPool = new();

        /// <summary>
        /// Recomputes one client's visible set against its AOI circle around <paramref name="view"/>
        /// and writes the changes into <paramref name="delta"/>.
        /// </summary>
        public void Update(
            int clientId,
            WorldPoint view,
            float radius,
            SpatialHashGrid grid,
            Func<int, WorldPoint> positionOf,
            InterestDelta delta)
        {
            // Clears the caller's delta first, so it holds only this update's changes.
            delta.Reset();

            // On a client's first update the previous set is empty, so everything in range counts
            // as entered.
            if (!_visible.TryGetValue(clientId, out var previous))
            {
                previous = Rent();
                _visible[clientId] = previous;
            }

            var current = Rent();

            _candidates.Clear();
            grid.QueryRadius(view, radius, _candidates);

            // The squared comparison skips the square root, and the edge counts as inside: radius
            // 10 gives 100, and an offset of (6, 8) gives 36 + 64 = 100.
            float r2 = radius * radius;
            foreach (int entity in _candidates)
            {
                WorldPoint p = positionOf(entity);
                float dx = p.X - view.X, dy = p.Y - view.Y;
                if (dx * dx + dy * dy > r2) continue;            // grid cells overshoot the exact circle

                // Add returns false for a repeat, so a candidate listed twice is reported at most
                // once.
                if (current.Add(entity) && !previous.Contains(entity))
                    delta.Entered.Add(entity);
            }

            foreach (int entity in previous)
                if (!current.Contains(entity))
                    delta.Left.Add(entity);

            _visible[clientId] = current;
            // This set is cleared only after both diff loops finish reading it, and any set
            // returned earlier by Visible is emptied and reused here.
            previous.Clear();
            _setPool.Push(previous);
        }

        /// <summary>Entities currently visible to <paramref name="clientId"/>.</summary>
        public IReadOnlyCollection<int> Visible(int clientId)
            => _visible.TryGetValue(clientId, out var set) ? set : (IReadOnlyCollection<int>)Array.Empty<int>();

        /// <summary>Forgets a client's tracked set when it disconnects.</summary>
        public void Forget(int clientId)
        {
            if (_visible.Remove(clientId, out var set))
            {
                set.Clear();
                _setPool.Push(set);
            }
        }

        private HashSet<int> Rent() => _setPool.Count > 0 ? _setPool.Pop() : new HashSet<int>();
    }
}
