using System;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Ring buffer of state snapshots, one per simulation tick, so a server can rewind
    /// to the tick a client actually acted on.
    /// </summary>
    public sealed class RollbackBuffer {
        private readonly uint[] _ticks;
        /// <summary>
        /// Arrays are kept by reference, so a caller that changes a stored array after Store
        /// changes the retained snapshot.
        /// </summary>
        private readonly byte[][] _states;
        private int _head;
        private int _count;

        /// <summary>Creates a buffer retaining the most recent <paramref name="capacity"/> states.</summary>
        public RollbackBuffer(int capacity = 64) {
            if (capacity < 1) {
                capacity = 1;
            }

            _ticks = new uint[capacity];
            _states = new byte[capacity][];
        }

        /// <summary>Maximum number of retained states.</summary>
        public int Capacity {
            get { return _ticks.Length; }
        }

        /// <summary>States currently retained.</summary>
        public int Count {
            get { return _count; }
        }

        /// <summary>
        /// Records a snapshot for a tick. Re-storing the newest tick replaces it;
        /// storing past capacity overwrites the oldest.
        /// </summary>
        public void Store(uint tick, byte[] state) {
            // Harmless when empty, because _count > 0 is tested before this index is used.
            int newest = (_head - 1 + _ticks.Length) % _ticks.Length;
            // Only the newest tick is replaced in place. Any other tick, even one already
            // retained, is written as a new entry.
            if (_count > 0 && _ticks[newest] == tick) {
                _states[newest] = state;
                return;
            }

            // Tick order is not checked. TryGetLatestAtOrBefore therefore compares every entry
            // instead of relying on position.
            _ticks[_head] = tick;
            _states[_head] = state;
            _head = (_head + 1) % _ticks.Length;
            if (_count < _ticks.Length) {
                _count++;
            }
        }

        /// <summary>Returns the state recorded exactly for a tick, if retained.</summary>
        public bool TryGet(uint tick, out byte[] state) {
            for (int i = 0; i < _count; i++) {
                int index = Index(i);
                // Scans oldest first, so a tick stored twice returns its older entry.
                if (_ticks[index] == tick) {
                    state = _states[index];
                    return true;
                }
            }

            state = null;
            return false;
        }

        /// <summary>
        /// Returns the newest state at or before the requested tick — the rollback
        /// origin when the exact tick has aged out of the buffer.
        /// </summary>
        public bool TryGetLatestAtOrBefore(uint tick, out uint foundTick, out byte[] state) {
            bool found = false;
            foundTick = 0;
            state = null;
            for (int i = 0; i < _count; i++) {
                int index = Index(i);
                uint t = _ticks[index];
                // Picks the largest tick not above the request. Returns false when every retained
                // tick is newer.
                if (t <= tick && (!found || t > foundTick)) {
                    found = true;
                    foundTick = t;
                    state = _states[index];
                }
            }

            return found;
        }

        /// <summary>Returns the newest retained state.</summary>
        public bool TryGetNewest(out uint tick, out byte[] state) {
            if (_count == 0) {
                tick = 0;
                state = null;
                return false;
            }

            int index = (_head - 1 + _ticks.Length) % _ticks.Length;
            tick = _ticks[index];
            state = _states[index];
            return true;
        }

        /// <summary>Drops all retained states.</summary>
        public void Clear() {
            _head = 0;
            _count = 0;
            // Tick slots are left as they are, since _count 0 hides them. Clearing the states lets
            // those arrays be collected.
            Array.Clear(_states, 0, _states.Length);
        }

        /// <summary>
        /// Adding twice the length keeps the dividend non-negative, since _head - _count can be as
        /// low as -(capacity - 1).
        /// </summary>
        private int Index(int k) {
            // Logical 0 = oldest retained.
            return (_head - _count + k + _ticks.Length * 2) % _ticks.Length;
        }
    }
}
