using System;
using System.Collections.Generic;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Priority accumulator that decides how many entities may be synchronised each pass,
    /// so a crowded zone is trimmed evenly instead of filling the packet with entity one
    /// and starving entity ten thousand.
    ///
    /// <para>The invariant it keeps: an entity that loses the round is neither dropped nor
    /// reset to zero — its priority carries forward, so it keeps gaining on the entities
    /// that were just serviced.</para>
    /// </summary>
    public sealed class NetSendBudget {
        private readonly Dictionary<int, double> _accumulated = new Dictionary<int, double>();
        /// <summary>
        /// Reused across calls, so selection does not allocate a list each pass.
        /// </summary>
        private readonly List<KeyValuePair<int, double>> _scratch = new List<KeyValuePair<int, double>>();

        /// <summary>Adds <paramref name="basePriority"/> to an entity's accumulated total.</summary>
        public void Accumulate(int objectId, double basePriority) {
            double current;
            _accumulated[objectId] = (_accumulated.TryGetValue(objectId, out current) ? current : 0d) + basePriority;
        }

        /// <summary>
        /// Picks the <paramref name="count"/> highest-priority entities, clears their
        /// accumulated priority (so they win exactly once), and writes their ids to
        /// <paramref name="result"/>. Everything left unpicked keeps its accumulated
        /// priority.
        /// </summary>
        public void SelectTopN(int count, List<int> result) {
            // A non-positive count leaves result and all priorities untouched.
            if (count <= 0) {
                return;
            }

            _scratch.Clear();
            foreach (KeyValuePair<int, double> entry in _accumulated) {
                _scratch.Add(entry);
            }

            // Ties go to the lower id, so the pick does not depend on dictionary enumeration
            // order. With id 1 at 5, id 2 at 5 and id 3 at 3, count 2 picks 1 then 2, and id 3
            // keeps 3.
            _scratch.Sort((a, b) => {
                int byPriority = b.Value.CompareTo(a.Value);
                return byPriority != 0 ? byPriority : a.Key.CompareTo(b.Key);
            });

            int limit = count < _scratch.Count ? count : _scratch.Count;
            for (int i = 0; i < limit; i++) {
                int id = _scratch[i].Key;
                // Ids are appended to result, which is never cleared here.
                result.Add(id);
                // Reset to zero rather than removed, so the entity stays in the rotation and
                // regains priority on the next Accumulate.
                _accumulated[id] = 0d;
            }
        }

        /// <summary>
        /// Size-aware selection: picks the highest-priority entities whose object size
        /// (from <paramref name="byteCostOf"/>) still fits in <paramref name="byteBudget"/>,
        /// in descending priority with id ascending on ties.
        /// <para>
        /// Selection stops at the first object that no longer fits; it and every object after
        /// it keep their accumulated priority (not reset). The top-priority object is always
        /// selected, even when it alone exceeds the budget.
        /// </para>
        /// </summary>
        /// <param name="byteBudget">Per-call maximum byte allowance.</param>
        /// <param name="byteCostOf">Callback returning the estimated byte size of an object.</param>
        /// <param name="result">List to fill with selected object ids (highest priority first).</param>
        /// <returns>Total bytes committed (the size of all selected objects).</returns>
        public int SelectWithinByteBudget(int byteBudget, Func<int, int> byteCostOf, List<int> result) {
            _scratch.Clear();
            foreach (KeyValuePair<int, double> entry in _accumulated) {
                _scratch.Add(entry);
            }

            _scratch.Sort((a, b) => {
                int byPriority = b.Value.CompareTo(a.Value);
                return byPriority != 0 ? byPriority : a.Key.CompareTo(b.Key);
            });

            int bytesCommitted = 0;
            // The first pick ignores the budget, so the returned total can exceed byteBudget.
            bool firstSelection = true; // never starve the top priority object

            // An empty map selects nothing and returns 0.
            for (int i = 0; i < _scratch.Count; i++) {
                int id = _scratch[i].Key;
                int cost = byteCostOf(id);
                // Negative costs count as zero so they cannot enlarge the remaining budget.
                if (cost < 0) {
                    cost = 0;
                }

                // Stopping instead of skipping keeps strict priority order. With budget 100 and
                // costs 60, 50, 10, only the first is picked and 60 is returned, even though the
                // 10-byte object would fit.
                if (!firstSelection && bytesCommitted + cost > byteBudget) {
                    break;
                }

                result.Add(id);
                _accumulated[id] = 0d;
                bytesCommitted += cost;
                firstSelection = false;
            }

            return bytesCommitted;
        }

        /// <summary>Drops an entity's accumulated priority, e.g. when it leaves the world.</summary>
        public void Forget(int objectId) {
            _accumulated.Remove(objectId);
        }

        /// <summary>Read-only view of the current accumulated priority; 0 for an unknown id.</summary>
        public double PriorityOf(int objectId) {
            double value;
            return _accumulated.TryGetValue(objectId, out value) ? value : 0d;
        }
    }
}
