/*
 * Keeps a bounded, contiguous history of simulation frames, each holding a tick, a private copy of
 * a snapshot and a caller-supplied hash, plus one optional initial snapshot held outside the ring.
 * Record accepts either the tick after the newest retained one or a tick already present, which it
 * replaces in place; any other tick throws. Before a new frame goes in, RequiredEvictionsFor works
 * out how many oldest frames must go so that both the slot count and the combined byte budget
 * hold, and only then does EvictOldest run. Snapshots are cloned on the way in and on the way out.
 */
using System;

namespace Lornera.Engine.Core {
    public sealed class SimulationHistory {
        public const int DefaultCapacity = 64;
        public const int MaximumCapacity = 4096;
        public const int DefaultMaxSnapshotBytes = 16 * 1024 * 1024;
        public const int MaximumSnapshotBytes = 64 * 1024 * 1024;
        public const long DefaultMaxRetainedBytes = 64L * 1024L * 1024L;
        public const long MaximumRetainedBytes = 256L * 1024L * 1024L;

        private struct Frame {
            public long Tick;
            public byte[] Snapshot;
            public uint Hash;
        }

        private readonly Frame[] _ring;

        private readonly int _maxSnapshotBytes;

        private readonly long _maxRetainedBytes;

        /// <summary>
        /// Held outside the ring and never evicted, but its length still counts in _retainedBytes,
        /// so it shrinks the room left for ring frames.
        /// </summary>
        private byte[] _initialSnapshot;

        private uint _initialHash;

        /// <summary>
        /// Sum of the lengths of every ring snapshot plus the initial snapshot; each path that
        /// adds, replaces, evicts or clears adjusts it, and none lets it exceed _maxRetainedBytes.
        /// </summary>
        private long _retainedBytes;

        /// <summary>
        /// Next slot to write; the newest frame sits just before it and the oldest _count slots
        /// before it.
        /// </summary>
        private int _head;

        private int _count;

        public SimulationHistory()
            : this(DefaultCapacity, DefaultMaxSnapshotBytes, DefaultMaxRetainedBytes) {
        }

        public SimulationHistory(int capacity)
            : this(capacity, DefaultMaxSnapshotBytes, DefaultMaxRetainedBytes) {
        }

        public SimulationHistory(int capacity, int maxSnapshotBytes)
            : this(capacity, maxSnapshotBytes, DefaultMaxRetainedBytes) {
        }

        /// <summary>
        /// All three limits are checked once and fixed for the object's life; a value outside its
        /// range throws rather than being clamped.
        /// </summary>
        public SimulationHistory(int capacity, int maxSnapshotBytes, long maxRetainedBytes) {
            if (capacity < 1 || capacity > MaximumCapacity) {
                throw new ArgumentOutOfRangeException(
                    "capacity",
                    string.Format(
                        "Simulation-history capacity must be from 1 through {0}.",
                        MaximumCapacity));
            }

            if (maxSnapshotBytes < 1 || maxSnapshotBytes > MaximumSnapshotBytes) {
                throw new ArgumentOutOfRangeException(
                    "maxSnapshotBytes",
                    string.Format(
                        "Maximum snapshot size must be from 1 through {0} bytes.",
                        MaximumSnapshotBytes));
            }

            if (maxRetainedBytes < 1 || maxRetainedBytes > MaximumRetainedBytes) {
                throw new ArgumentOutOfRangeException(
                    "maxRetainedBytes",
                    string.Format(
                        "Maximum retained size must be from 1 through {0} bytes.",
                        MaximumRetainedBytes));
            }

            _ring = new Frame[capacity];
            _maxSnapshotBytes = maxSnapshotBytes;
            _maxRetainedBytes = maxRetainedBytes;
        }

        /// <summary>Maximum number of retained simulation frames.</summary>
        public int Capacity {
            get { return _ring.Length; }
        }

        /// <summary>Maximum bytes accepted for one retained snapshot.</summary>
        public int MaxSnapshotBytes {
            get { return _maxSnapshotBytes; }
        }

        /// <summary>Maximum combined bytes retained by the ordinary ring and initial snapshot.</summary>
        public long MaxRetainedBytes64 {
            get { return _maxRetainedBytes; }
        }

        /// <summary>Combined bytes currently retained by the ordinary ring and initial snapshot.</summary>
        public long RetainedBytes64 {
            get { return _retainedBytes; }
        }

        /// <summary>Number of ordinary retained simulation frames.</summary>
        public int Count {
            get { return _count; }
        }

        /// <summary>Whether an immutable initial snapshot has been retained.</summary>
        public bool HasInitial {
            get { return _initialSnapshot != null; }
        }

        /// <summary>Newest retained simulation tick, or -1 when no frames exist.</summary>
        public int NewestTick {
            get {
                // Saturates: a tick above int.MaxValue reads as int.MaxValue, and the -1 empty
                // marker passes through unchanged.
                return ProjectLegacyTick(NewestTick64);
            }
        }

        /// <summary>Oldest retained simulation tick, or -1 when no frames exist.</summary>
        public int OldestTick {
            get {
                return ProjectLegacyTick(OldestTick64);
            }
        }

        /// <summary>Newest retained simulation tick, or -1 when no frames exist.</summary>
        public long NewestTick64 {
            get {
                return _count == 0 ? -1L : _ring[NewestIndex].Tick;
            }
        }

        /// <summary>Oldest retained simulation tick, or -1 when no frames exist.</summary>
        public long OldestTick64 {
            get {
                return _count == 0 ? -1L : _ring[OldestIndex].Tick;
            }
        }

        /// <summary>Stores an independent immutable copy of the initial snapshot.</summary>
        public void RecordInitial(byte[] snapshot, uint hash) {
            ValidateSnapshot(snapshot);
            // The old initial snapshot's length is taken out before the budget check, so a
            // same-size replacement succeeds even when the budget is full, e.g. retained 100 of
            // 100 with an old 40-byte initial leaves room for 40.
            int oldLength = _initialSnapshot != null ? _initialSnapshot.Length : 0;
            long retainedWithoutOld = _retainedBytes - oldLength;
            EnsureFitsBudget(retainedWithoutOld, snapshot.Length, "snapshot");
            // Cloned only after both checks, so a rejected call leaves the previous initial
            // snapshot and hash in place.
            byte[] copy = (byte[])snapshot.Clone();
            _initialSnapshot = copy;
            _initialHash = hash;
            _retainedBytes = retainedWithoutOld + copy.Length;
        }

        /// <summary>Copies the retained initial snapshot out, when present.</summary>
        public bool TryGetInitialSnapshot(out byte[] snapshot) {
            if (_initialSnapshot != null) {
                snapshot = (byte[])_initialSnapshot.Clone();
                return true;
            }

            // A miss yields an empty array rather than null, so callers can read Length without a
            // null check.
            snapshot = Array.Empty<byte>();
            return false;
        }

        /// <summary>Returns the retained initial hash, when present.</summary>
        public bool TryGetInitialHash(out uint hash) {
            if (_initialSnapshot != null) {
                hash = _initialHash;
                return true;
            }

            hash = 0;
            return false;
        }

        /// <summary>Records one independent snapshot for a simulation tick.</summary>
        public void Record(int tick, byte[] snapshot, uint hash) {
            Record((long)tick, snapshot, hash);
        }

        /// <summary>Records one independent full-width snapshot for a simulation tick.</summary>
        public void Record(long tick, byte[] snapshot, uint hash) {
            // Negative ticks are refused here and treated as absent by FindIndex.
            if (tick < 0L) {
                throw new ArgumentOutOfRangeException("tick", "Simulation ticks cannot be negative.");
            }

            ValidateSnapshot(snapshot);

            // Any retained tick, not only the newest, is overwritten in place; its slot does not
            // move, so the run of consecutive ticks stays intact.
            int existingIndex = FindIndex(tick);
            if (existingIndex >= 0) {
                Replace(existingIndex, tick, snapshot, hash);
                return;
            }

            // With frames present, only newest + 1 is accepted, so retained ticks form one
            // consecutive run in ring order. An empty ring accepts any non-negative tick as its
            // start, and the long.MaxValue test keeps newestTick + 1 from overflowing.
            if (_count != 0) {
                long newestTick = _ring[NewestIndex].Tick;
                if (newestTick == long.MaxValue || tick != newestTick + 1L) {
                    throw new InvalidOperationException(
                        string.Format(
                            "Simulation-history tick {0} is not the next chronological tick after {1}.",
                            tick,
                            newestTick));
                }
            }

            // Evictions are counted, and the copy made, before any frame is removed, so a snapshot
            // that cannot fit throws with the history untouched.
            int evictions = RequiredEvictionsFor(snapshot.Length);
            byte[] copy = (byte[])snapshot.Clone();

            for (int evicted = 0; evicted < evictions; evicted++) {
                EvictOldest();
            }

            // When the ring was full, eviction has just emptied the slot at _head: with capacity
            // 4, head 2 and count 4, the oldest index is (2 - 4 + 4) % 4 = 2.
            _ring[_head] = new Frame {
                Tick = tick,
                Snapshot = copy,
                Hash = hash
            };
            _head = (_head + 1) % _ring.Length;
            _count++;
            _retainedBytes += copy.Length;
        }

        /// <summary>Copies the snapshot recorded exactly for a simulation tick.</summary>
        public bool TryGetSnapshot(int tick, out byte[] snapshot) {
            return TryGetSnapshot((long)tick, out snapshot);
        }

        /// <summary>Copies the snapshot recorded exactly for a full-width simulation tick.</summary>
        public bool TryGetSnapshot(long tick, out byte[] snapshot) {
            int index = FindIndex(tick);
            if (index >= 0) {
                // A fresh clone per call, so changing the returned array cannot alter the stored
                // frame.
                snapshot = (byte[])_ring[index].Snapshot.Clone();
                return true;
            }

            snapshot = Array.Empty<byte>();
            return false;
        }

        /// <summary>Returns the hash recorded exactly for a simulation tick.</summary>
        public bool TryGetHash(int tick, out uint hash) {
            return TryGetHash((long)tick, out hash);
        }

        /// <summary>Returns the hash recorded exactly for a full-width simulation tick.</summary>
        public bool TryGetHash(long tick, out uint hash) {
            int index = FindIndex(tick);
            if (index >= 0) {
                hash = _ring[index].Hash;
                return true;
            }

            hash = 0;
            return false;
        }

        /// <summary>Whether the simulation tick is currently represented in the ring.</summary>
        public bool Has(int tick) {
            return Has((long)tick);
        }

        /// <summary>Whether the full-width simulation tick is currently represented in the ring.</summary>
        public bool Has(long tick) {
            return FindIndex(tick) >= 0;
        }

        /// <summary>Drops all retained frames and the initial snapshot while preserving capacity.</summary>
        public void Clear() {
            // Capacity and the three limits survive; Array.Clear also drops the ring's array
            // references.
            Array.Clear(_ring, 0, _ring.Length);
            _initialSnapshot = null;
            _initialHash = 0;
            _retainedBytes = 0L;
            _head = 0;
            _count = 0;
        }

        private void Replace(int index, long tick, byte[] snapshot, uint hash) {
            // Same accounting as RecordInitial: the replaced frame's bytes are excluded before the
            // budget check, and the frame's slot and tick stay put.
            int oldLength = _ring[index].Snapshot.Length;
            long retainedWithoutOld = _retainedBytes - oldLength;
            EnsureFitsBudget(retainedWithoutOld, snapshot.Length, "snapshot");
            byte[] copy = (byte[])snapshot.Clone();
            _ring[index] = new Frame {
                Tick = tick,
                Snapshot = copy,
                Hash = hash
            };
            _retainedBytes = retainedWithoutOld + copy.Length;
        }

        private int RequiredEvictionsFor(int incomingLength) {
            // Starts with one forced eviction when every slot is taken, then counts further oldest
            // frames until the incoming length fits the remaining room. Example: budget 100, a
            // non-full ring holding 30, 30 and 30, incoming 40: no slot eviction, 40 > 10 so one
            // 30 is counted off, 40 > 40 is false, result 1.
            int ringEvictions = _count == _ring.Length ? 1 : 0;
            long retained = _retainedBytes;

            for (int offset = 0; offset < ringEvictions; offset++) {
                retained -= _ring[(OldestIndex + offset) % _ring.Length].Snapshot.Length;
            }

            while (incomingLength > _maxRetainedBytes - retained) {
                // Every ring frame would already be gone and there is still no room, which means
                // the incoming snapshot plus the initial snapshot exceed the budget; it throws
                // before anything changes.
                if (ringEvictions == _count) {
                    throw new ArgumentException(
                        string.Format(
                            "Simulation snapshot cannot fit within the {0}-byte total history budget.",
                            _maxRetainedBytes),
                        "snapshot");
                }

                retained -= _ring[(OldestIndex + ringEvictions) % _ring.Length].Snapshot.Length;
                ringEvictions++;
            }

            return ringEvictions;
        }

        private void EvictOldest() {
            // _head is not moved: decrementing _count alone advances OldestIndex by one, and
            // resetting the frame drops its array reference.
            int oldest = OldestIndex;
            _retainedBytes -= _ring[oldest].Snapshot.Length;
            _ring[oldest] = default(Frame);
            _count--;
        }

        private void ValidateSnapshot(byte[] snapshot) {
            // A zero-length snapshot passes; only null and oversize arrays are refused.
            if (snapshot == null) {
                throw new ArgumentNullException("snapshot");
            }

            if (snapshot.Length > _maxSnapshotBytes) {
                throw new ArgumentException(
                    string.Format(
                        "Simulation snapshot exceeds the {0}-byte per-snapshot history limit.",
                        _maxSnapshotBytes),
                    "snapshot");
            }
        }

        private void EnsureFitsBudget(long retainedWithoutCandidate, int candidateLength, string parameterName) {
            if (candidateLength > _maxRetainedBytes - retainedWithoutCandidate) {
                throw new ArgumentException(
                    string.Format(
                        "Simulation snapshot cannot fit within the {0}-byte total history budget.",
                        _maxRetainedBytes),
                    parameterName);
            }
        }

        private int FindIndex(long tick) {
            if (tick < 0L) {
                return -1;
            }

            // Linear scan from oldest to newest, so a lookup costs up to Count comparisons.
            for (int offset = 0; offset < _count; offset++) {
                int index = (OldestIndex + offset) % _ring.Length;
                if (_ring[index].Tick == tick) {
                    return index;
                }
            }

            return -1;
        }

        private static int ProjectLegacyTick(long tick) {
            return tick <= int.MaxValue ? (int)tick : int.MaxValue;
        }

        private int OldestIndex {
            // Adding the length keeps the dividend non-negative because _count never exceeds it,
            // e.g. capacity 4, head 1, count 3 gives (1 - 3 + 4) % 4 = 2.
            get { return (_head - _count + _ring.Length) % _ring.Length; }
        }

        private int NewestIndex {
            // Only meaningful when _count is above zero; callers check that first.
            get { return (_head - 1 + _ring.Length) % _ring.Length; }
        }
    }
}
