using System;
using System.Collections.Generic;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Tracks which network objects changed since the last sync pass, so a host flushes
    /// only those instead of re-serialising its whole world every tick.
    ///
    /// <para>Mark once, drain once, and a change is processed once per pass. Marks made
    /// while a drain is in progress are deferred into a separate set, so an entity
    /// re-marked by its own flush callback is queued for the next pass, never dropped and
    /// never re-entered into the set being iterated.</para>
    /// </summary>
    public sealed class DirtyTracker {
        private HashSet<int> _current = new HashSet<int>();
        private HashSet<int> _next = new HashSet<int>();
        private bool _draining;

        /// <summary>Ids currently marked and not yet drained.</summary>
        public int Count {
            // Marks deferred during a drain are not counted until that drain completes.
            get { return _current.Count; }
        }

        /// <summary>Marks an object dirty. Re-marking is idempotent within a pass.</summary>
        public void MarkDirty(int objectId) {
            if (_draining) {
                _next.Add(objectId);
            } else {
                _current.Add(objectId);
            }
        }

        /// <summary>True if the object is dirty and not yet drained.</summary>
        public bool IsDirty(int objectId) {
            // Ids marked during a drain report false until the drain finishes and swaps them in.
            return _current.Contains(objectId);
        }

        /// <summary>
        /// Invokes <paramref name="flush"/> once per dirty id, then clears. Ids marked
        /// during the drain (including re-marks from within <paramref name="flush"/>) are
        /// collected for the next pass.
        /// </summary>
        public void Drain(Action<int> flush) {
            // Set before iterating so marks made from flush go to _next. Adding to _current
            // mid-enumeration would invalidate the enumerator.
            _draining = true;
            foreach (int id in _current) {
                flush(id);
            }

            _draining = false;
            // Clear first, then swap. The emptied set becomes the new deferred set and the
            // deferred marks become the next pass, with no allocation.
            _current.Clear();

            HashSet<int> swap = _next;
            _next = _current;
            _current = swap;
        }

        /// <summary>Removes an id, e.g. when its object is destroyed before being flushed.</summary>
        public void Forget(int objectId) {
            _current.Remove(objectId);
            _next.Remove(objectId);
        }

        /// <summary>Discards all pending marks without flushing, e.g. on server shutdown.</summary>
        public void Clear() {
            _current.Clear();
            _next.Clear();
        }
    }
}
