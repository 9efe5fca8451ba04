namespace Lornera.Engine.Core
{
    /// <summary>
    /// Deterministic seeded random stream (SplitMix64). A mutable struct: pass it by <c>ref</c>.
    /// The same (seed, tick, stream, substream) always yields the same sequence on every machine.
    /// </summary>
    public struct DetRandom
    {
        private ulong _state;

        private DetRandom(ulong state) => _state = state;

        /// <summary>A stream keyed by a match seed, a tick (or other counter), an owner stream and a substream.</summary>
        public static DetRandom CreateSeeded(uint seed, long tick, uint stream, uint substream = 0)
        {
            ulong s = Mix(seed);
            s = Mix(s ^ (ulong)tick);
            s = Mix(s ^ stream);
            s = Mix(s ^ substream);
            return new DetRandom(s);
        }

        public uint NextUInt()
        {
            _state += 0x9E3779B97F4A7C15UL;
            return (uint)(Mix(_state) >> 32);
        }

        /// <summary>Uniform integer in [min, maxExclusive); <paramref name="min"/> when the range is empty.</summary>
        public int NextInt(int min, int maxExclusive)
        {
            if (maxExclusive <= min) return min;
            ulong range = (ulong)((long)maxExclusive - min);
            return (int)(min + (long)(((ulong)NextUInt() * range) >> 32));
        }

        /// <summary>Uniform value in [lo, hi); <paramref name="lo"/> when the range is empty.</summary>
        public Fixed32 Range(Fixed32 lo, Fixed32 hi) => Fixed32.FromRaw(NextInt(lo.Raw, hi.Raw));

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
