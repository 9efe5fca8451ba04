using Lornera.Engine.Core;

namespace Lornera.Engine.Core {
    /// <summary>
    /// Ring buffer of recent world-position samples for server-side lag compensation.
    ///
    /// <para>Without it the server resolves every hit at the position a target is
    /// standing at <i>now</i>, which a client whose input arrives late never sees.
    /// Rewinding to the firing client's <i>claimed</i> tick and testing there makes
    /// the client's screen believable. The tick axis is kept in the fixed-point domain,
    /// where it wraps every 65536 ticks, so ticks are compared by their difference.</para>
    /// </summary>
    public sealed class LagCompensationBuffer {
        private struct Sample {
            public uint Tick;
            public FixVec2 Pos;
        }

        // Preallocated and overwritten in place, so recording does not allocate.
        // Logical index 0 is the oldest live sample.
        private readonly Sample[] _ring;
        private int _start;
        private int _count;

        /// <summary>Creates a buffer holding up to <paramref name="capacity"/> samples.</summary>
        public LagCompensationBuffer(int capacity = 64) {
            _ring = new Sample[capacity < 2 ? 2 : capacity];
        }

        /// <summary>Samples currently held.</summary>
        public int Count {
            get { return _count; }
        }

        /// <summary>Maximum samples retained before the oldest is overwritten.</summary>
        public int Capacity {
            get { return _ring.Length; }
        }

        /// <summary>Records the body's world position for <paramref name="tick"/>.</summary>
        public void Record(uint tick, FixVec2 position) {
            int index;
            if (_count < _ring.Length) {
                index = (_start + _count) % _ring.Length;
                _count++;
            } else {
                // Full: overwrite the oldest sample and hand the slot to the end.
                index = _start;
                _start = (_start + 1) % _ring.Length;
            }

            _ring[index] = new Sample {Tick = tick, Pos = position};
        }

        private Sample Get(int k) {
            return _ring[(_start + k) % _ring.Length];
        }

        /// <summary>
        /// Interpolates the recorded position at fractional simulation tick
        /// <paramref name="tick"/>. Ticks outside the retained span return the nearest
        /// endpoint, so a stale claim resolves against the oldest known position rather
        /// than the present.
        /// </summary>
        public FixVec2 PositionAt(Fixed32 tick) {
            if (_count == 0) {
                return FixVec2.Zero;
            }

            Sample oldest = Get(0);
            Sample newest = Get(_count - 1);
            if ((tick - Fixed32.FromInt((int)oldest.Tick)).Raw <= 0) {
                return oldest.Pos;
            }

            if ((tick - Fixed32.FromInt((int)newest.Tick)).Raw >= 0) {
                return newest.Pos;
            }

            for (int i = 0; i < _count - 1; i++) {
                Sample a = Get(i);
                Sample b = Get(i + 1);
                Fixed32 ta = Fixed32.FromInt((int)a.Tick);
                Fixed32 tb = Fixed32.FromInt((int)b.Tick);
                if ((tick - ta).Raw >= 0 && (tick - tb).Raw <= 0) {
                    Fixed32 span = tb - ta;
                    Fixed32 t = span.Raw != 0 ? (tick - ta) / span : Fixed32.Zero;
                    return FixVec2.Lerp(a.Pos, b.Pos, t);
                }
            }

            return newest.Pos;
        }

        /// <summary>
        /// True if <paramref name="point"/> is within <paramref name="radius"/> of
        /// <paramref name="center"/>. Compares squared distances, so no square root is
        /// needed per candidate.
        /// </summary>
        public static bool WithinRadius(FixVec2 center, FixVec2 point, Fixed32 radius) {
            long d2 = FixMath.DistanceSquaredRaw(center, point);
            long r2 = ((long)radius.Raw * radius.Raw) >> 16;
            return d2 <= r2;
        }
    }
}
