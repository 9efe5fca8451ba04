using System;

namespace Lornera.Engine.Core {
    /// <summary>
    /// One sampled input and the simulation tick it was sampled at.
    /// </summary>
    public readonly struct TimedInput<T> {
        /// <summary>Simulation tick at which <see cref="Input"/> was sampled.</summary>
        public readonly int Tick;

        /// <summary>The sampled input.</summary>
        public readonly T Input;

        /// <summary>Pairs an input with its sample tick.</summary>
        public TimedInput(int tick, T input) {
            Tick = tick;
            Input = input;
        }
    }

    /// <summary>
    /// Ring buffer holding up to <c>Redundancy</c> recent client inputs for bundling into
    /// every outbound packet. It is keyed to the engine's integer simulation tick, which is
    /// deterministic across server and client.
    /// </summary>
    public sealed class InputRedundancyBuffer<T> {
        private readonly TimedInput<T>[] _ring;
        /// <summary>
        /// The next slot to write; the newest entry sits one before it.
        /// </summary>
        private int _head;
        private int _count;

        /// <summary>Creates a ring of <paramref name="redundancy"/> entries (minimum 1).</summary>
        public InputRedundancyBuffer(int redundancy = 3) {
            // At least one slot, so the modulo in Record and Bundle never divides by zero.
            _ring = new TimedInput<T>[redundancy < 1 ? 1 : redundancy];
        }

        /// <summary>Capacity of the ring.</summary>
        public int Redundancy {
            get { return _ring.Length; }
        }

        /// <summary>Entries currently held.</summary>
        public int Count {
            get { return _count; }
        }

        /// <summary>
        /// Records an input, overwriting the oldest once the ring is full.
        /// </summary>
        public void Record(int tick, T input) {
            _ring[_head] = new TimedInput<T>(tick, input);
            _head = (_head + 1) % _ring.Length;
            if (_count < _ring.Length) {
                _count++;
            }
        }

        /// <summary>
        /// Returns the held inputs oldest-first, ready to ride along in the next packet.
        /// </summary>
        public TimedInput<T>[] Bundle() {
            int capacity = _ring.Length;
            // A new array is allocated on every call. It is empty when nothing has been recorded.
            TimedInput<T>[] bundle = new TimedInput<T>[_count];
            // Steps back _count slots from the write head; adding capacity keeps the dividend
            // non-negative. With capacity 3 after five records, head is 2 and count is 3, so the
            // bundle reads slots 2, 0, 1: the third to fifth inputs.
            int start = (_head - _count + capacity) % capacity;
            for (int i = 0; i < _count; i++) {
                bundle[i] = _ring[(start + i) % capacity];
            }
            return bundle;
        }
    }

    /// <summary>
    /// Applies bundled inputs <b>exactly once each</b>, never going back in ticks. Without
    /// deduping, a redundancy-3 client would replay every input several times; without the
    /// ordering check, an older tick could land after a newer one and rewind the simulation.
    /// </summary>
    public sealed class InputApplyQueue<T> {
        /// <summary>The newest tick applied so far; -1 until the first input lands.</summary>
        public int LastAppliedTick { get; private set; } = -1;

        /// <summary>Creates a queue starting after <paramref name="startTick"/>.</summary>
        public InputApplyQueue(int startTick = -1) {
            // Overrides the property initialiser, so the first applied tick must be greater than
            // startTick.
            LastAppliedTick = startTick;
        }

        /// <summary>
        /// Applies every bundled input newer than <see cref="LastAppliedTick"/>, in bundle
        /// order, and returns how many were applied. Anything at or below it is skipped,
        /// which is what makes redundant re-sends harmless.
        ///
        /// <para>Because <see cref="InputRedundancyBuffer{T}.Bundle"/> is oldest-first, a
        /// bundle is usually already in tick order and this is a single forward pass; the
        /// skip also handles a peer that stamped the same tick on two inputs.</para>
        /// </summary>
        public int Apply(TimedInput<T>[] bundle, Action<int, T> apply) {
            if (bundle == null) {
                return 0;
            }

            int applied = 0;
            for (int i = 0; i < bundle.Length; i++) {
                TimedInput<T> timed = bundle[i];
                // Skipped inputs are dropped for good: an older tick arriving after a newer one is
                // never applied late. With LastAppliedTick 7, a bundle of ticks 6, 7, 8 applies
                // only 8 and returns 1.
                if (timed.Tick <= LastAppliedTick) {
                    continue;
                }

                apply(timed.Tick, timed.Input);
                // Updated inside the loop, so a repeated tick later in the same bundle is skipped
                // too.
                LastAppliedTick = timed.Tick;
                applied++;
            }

            return applied;
        }
    }
}
