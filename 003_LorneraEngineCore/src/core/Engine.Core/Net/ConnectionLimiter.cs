using System.Collections.Generic;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Pre-authentication admission control: caps how many connections one source address
    /// may hold, and how fast new ones may be accepted overall.
    ///
    /// <para>Validators that run after a packet is parsed protect the simulation but not
    /// the host — a connection flood still exhausts sockets and buffers before any packet
    /// is read. This bounds that at the accept step, keyed on any address string.</para>
    /// </summary>
    public sealed class ConnectionLimiter {
        private readonly Dictionary<string, int> _active = new Dictionary<string, int>();
        /// <summary>
        /// Holds the tick of every accept still inside the window, oldest first. This relies on
        /// tick never decreasing between calls.
        /// </summary>
        private readonly Queue<int> _recentAcceptTicks = new Queue<int>();

        /// <summary>Maximum simultaneous connections from one source address.</summary>
        public int MaxConnectionsPerAddress { get; set; } = 4;

        /// <summary>Maximum new connections per <see cref="WindowTicks"/>.</summary>
        public int MaxNewConnectionsPerWindow { get; set; } = 20;

        /// <summary>Sliding-window length, in simulation ticks.</summary>
        public int WindowTicks { get; set; } = 60;

        /// <summary>Connections accepted in total; a monitoring counter.</summary>
        public long Accepted { get; private set; }

        /// <summary>Connections rejected; a monitoring counter.</summary>
        public long Rejected { get; private set; }

        /// <summary>Currently-active connections held by <paramref name="address"/>.</summary>
        public int ActiveFor(string address) {
            int count;
            // Dictionary keys cannot be null, so a null address throws here and in TryAccept and
            // Release.
            return _active.TryGetValue(address, out count) ? count : 0;
        }

        /// <summary>Total currently-active connections across all addresses.</summary>
        public int TotalActive {
            get {
                // Walks every address on each read.
                int total = 0;
                foreach (int count in _active.Values) {
                    total += count;
                }

                return total;
            }
        }

        /// <summary>
        /// Admits a new connection from <paramref name="address"/> at simulation
        /// <paramref name="tick"/>, updating the window and the address's active count.
        /// Returns false — and counts a rejection — when either the per-address concurrency
        /// cap or the global per-window rate would be exceeded.
        /// </summary>
        public bool TryAccept(string address, int tick) {
            // An accept at tick t leaves the window at t + WindowTicks. With 60, an accept at 100
            // stops counting at 160.
            while (_recentAcceptTicks.Count > 0 && _recentAcceptTicks.Peek() <= tick - WindowTicks) {
                _recentAcceptTicks.Dequeue();
            }

            // The global rate is checked before the per-address cap. Either refusal adds one to
            // Rejected.
            if (_recentAcceptTicks.Count >= MaxNewConnectionsPerWindow) {
                Rejected++;
                return false;
            }

            int active = ActiveFor(address);
            if (active >= MaxConnectionsPerAddress) {
                Rejected++;
                return false;
            }

            // Only admitted connections enter the queue, so refused attempts do not extend the
            // rate window.
            _active[address] = active + 1;
            _recentAcceptTicks.Enqueue(tick);
            Accepted++;
            return true;
        }

        /// <summary>Releases one of <paramref name="address"/>'s slots — call on disconnect.</summary>
        public void Release(string address) {
            int active;
            if (!_active.TryGetValue(address, out active)) {
                return;
            }

            // The entry is removed at zero so the map does not keep every address ever seen.
            // Releasing an unknown address does nothing.
            if (active <= 1) {
                _active.Remove(address);
            } else {
                _active[address] = active - 1;
            }
        }
    }
}
