using System;
using System.Runtime.CompilerServices;

namespace Lornera.Engine.Core
{
    /// <summary>
    /// High-precision 32.32 fixed-point scalar.
    /// </summary>
    /// <remarks>
    /// <b>When to use:</b> where <see cref="Fixed32"/> is too coarse - values
    /// approaching/exceeding its ±32768 range, or long accumulated calculations
    /// whose products would overflow Q16.16. Gives a range of roughly
    /// ±2 147 483 648 with a fraction resolution of about 2.3e-10.
    ///
    /// <b>Representation:</b> the value is stored as a 64-bit integer whose low
    /// 32 bits are the fraction: <c>real = Raw / 2^32</c>. Multiplication and
    /// division are computed exactly with a 128-bit intermediate, so precision is
    /// maintained both in integer parts (no sudden loss above 32768) and in the
    /// fraction. Operations wrap silently outside the range, as usual.
    /// </remarks>
    public readonly struct Fixed64 : IEquatable<Fixed64>, IComparable<Fixed64>
    {
        public const int FractionBits = 32;
        /// <summary>
        /// real = Raw / 2^32, so One has raw 4294967296.
        /// </summary>
        private const long OneRaw = 1L << FractionBits;

        public static readonly Fixed64 Zero = new Fixed64(0L);
        public static readonly Fixed64 One = new Fixed64(OneRaw);
        public static readonly Fixed64 Half = new Fixed64(OneRaw / 2);
        public static readonly Fixed64 MinValue = new Fixed64(long.MinValue);
        public static readonly Fixed64 MaxValue = new Fixed64(long.MaxValue);

        public long Raw { get; }

        private Fixed64(long raw) => Raw = raw;

        // -------------------------------------------------------------- Conversions
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Fixed64 FromRaw(long raw) => new Fixed64(raw);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Fixed64 FromInt(int value) => new Fixed64((long)value << FractionBits);

        /// <summary>
        /// Wraps silently for values outside about ±2^31.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Fixed64 FromLong(long value) => new Fixed64(value << FractionBits);

        /// <summary>Widens a <see cref="Fixed32"/> (exact, no rounding).</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Fixed64 FromFixed32(Fixed32 v) => new Fixed64((long)v.Raw << 16);

        /// <summary>Narrows to <see cref="Fixed32"/>, truncating the extra fraction.</summary>
        public Fixed32 ToFixed32() => Fixed32.FromRaw((int)(Raw >> 16));

        /// <summary>Conversion from double (inspector/config only; can round).</summary>
        public static Fixed64 FromDouble(double value) =>
            new Fixed64((long)Math.Round(value * OneRaw));

        /// <summary>
        /// Goes through double, so only about 53 bits of the raw survive.
        /// </summary>
        public double ToDouble() => Raw * InvOne;

        /// <summary>Floor to integer (rounds toward minus infinity).</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public long FloorToLong() => Raw >> FractionBits;

        /// <summary>Rounding to the nearest integer.</summary>
        public long RoundToLong() => (Raw + (OneRaw >> 1)) >> FractionBits;

        private const double InvOne = 1.0 / OneRaw;

        // -------------------------------------------------------------- Arithmetic
        public static Fixed64 operator +(Fixed64 a, Fixed64 b) => new Fixed64(a.Raw + b.Raw);
        public static Fixed64 operator -(Fixed64 a, Fixed64 b) => new Fixed64(a.Raw - b.Raw);
        public static Fixed64 operator -(Fixed64 a) => new Fixed64(-a.Raw);

        /// <summary>Multiplication with a 128-bit intermediate - exact to the fraction.</summary>
        public static Fixed64 operator *(Fixed64 a, Fixed64 b)
        {
            Mul128(a.Raw, b.Raw, out ulong hi, out ulong lo);
            // (hi:lo) is the 128-bit product p scaled by 2^64. The result
            // (p >> 32) therefore equals ((hi << 32) | (lo >> 32)) truncated.
            return new Fixed64(((long)lo >>> FractionBits) | ((long)hi << FractionBits));
        }

        /// <summary>Division with a 128-bit intermediate.</summary>
        public static Fixed64 operator /(Fixed64 a, Fixed64 b)
        {
            if (b.Raw == 0) throw new DivideByZeroException();

            bool negative = (a.Raw < 0) ^ (b.Raw < 0);
            ulong nAbs = Magnitude(a.Raw);
            ulong dAbs = Magnitude(b.Raw);

            // (a << 32) / b, with a 96-bit dividend a<<32 computed as
            // high = a >> 32, low = (a << 32) mod 2^64.
            ulong nHi = nAbs >> FractionBits;
            ulong nLo = nAbs << FractionBits;

            // The integer quotient of |a| * 2^32 by |b| is already the 32.32 magnitude: 3.0 / 2.0
            // gives 3 * 2^64 / 2^33 = 1.5 * 2^32.
            ulong q = DivU96by64(nHi, nLo, dAbs);

            // Division works on magnitudes, so it truncates toward zero while * floors. A quotient
            // wider than 64 bits wraps.
            return new Fixed64(negative ? unchecked(-(long)q) : (long)q);
        }

        public static Fixed64 operator *(Fixed64 a, int b) => new Fixed64(a.Raw * b);
        /// <summary>
        /// Integer division truncates toward zero, and b = 0 throws DivideByZeroException.
        /// </summary>
        public static Fixed64 operator /(Fixed64 a, int b) => new Fixed64(a.Raw / b);

        // -------------------------------------------------------------- Comparison
        public static bool operator ==(Fixed64 a, Fixed64 b) => a.Raw == b.Raw;
        public static bool operator !=(Fixed64 a, Fixed64 b) => a.Raw != b.Raw;
        public static bool operator <(Fixed64 a, Fixed64 b) => a.Raw < b.Raw;
        public static bool operator >(Fixed64 a, Fixed64 b) => a.Raw > b.Raw;
        public static bool operator <=(Fixed64 a, Fixed64 b) => a.Raw <= b.Raw;
        public static bool operator >=(Fixed64 a, Fixed64 b) => a.Raw >= b.Raw;

        // -------------------------------------------------------------- Helpers
        public static Fixed64 Abs(Fixed64 v) => new Fixed64(v.Raw < 0 ? -v.Raw : v.Raw);

        public static Fixed64 Min(Fixed64 a, Fixed64 b) => a.Raw < b.Raw ? a : b;
        public static Fixed64 Max(Fixed64 a, Fixed64 b) => a.Raw > b.Raw ? a : b;

        public static Fixed64 Clamp(Fixed64 v, Fixed64 lo, Fixed64 hi)
        {
            if (v.Raw < lo.Raw) return lo;
            if (v.Raw > hi.Raw) return hi;
            return v;
        }

        /// <summary>
        /// t is not clamped, so values outside 0..1 extrapolate.
        /// </summary>
        public static Fixed64 Lerp(Fixed64 a, Fixed64 b, Fixed64 t) => a + (b - a) * t;

        /// <summary>
        /// Square root.
        ///
        /// Initial estimate: <c>sqrt(raw * One) = isqrt(raw) * 2^16</c>, which is in
        /// the correct order of magnitude for any value of the range, followed by
        /// fixed-point Newton iterations. Deterministic.
        /// </summary>
        public static Fixed64 Sqrt(Fixed64 v)
        {
            // Zero and negative inputs return Zero instead of throwing.
            if (v.Raw <= 0) return Zero;

            // isqrt(raw) << 16 approximates sqrt(raw * 2^32), which is the raw of sqrt(v).
            // Example: 4.0 has raw 2^34, isqrt gives 2^17, and 2^33 is exactly 2.0.
            long est = (long)Isqrt64((ulong)v.Raw) << 16;
            if (est <= 0) est = 1;

            var x = new Fixed64(est);
            // Newton: x = (x + v/x) / 2, always 6 iterations.
            for (int i = 0; i < 6; i++)
            {
                // A fixed count of six steps makes cost and result identical on every run, whether
                // or not x has settled.
                var next = (x + (v / x)) * Half;
                x = next;
            }
            return x;
        }

        // -------------------------------------------------------------- Equality
        public bool Equals(Fixed64 other) => Raw == other.Raw;

        public override bool Equals(object obj) => obj is Fixed64 other && other.Raw == Raw;

        public override int GetHashCode() => Raw.GetHashCode();

        public int CompareTo(Fixed64 other) => Raw.CompareTo(other.Raw);

        /// <summary>
        /// Formats through double, rounded to six decimals, so the text does not preserve the exact
        /// raw.
        /// </summary>
        public override string ToString() => ToDouble().ToString("0.######");

        // -------------------------------------------------------------- Internals
        private static ulong Magnitude(long v) => v >= 0 ? (ulong)v : (ulong)(-v);

        /// <summary>
        /// Signed multiplication of 64 bits -> 128 bits through four 32x32 -> 64 partial
        /// products. Deterministic and portable.
        /// </summary>
        private static void Mul128(long a, long b, out ulong hi, out ulong lo)
        {
            bool negative = (a < 0) ^ (b < 0);
            ulong ua = Magnitude(a);
            ulong ub = Magnitude(b);

            ulong ah = ua >> 32, al = ua & 0xFFFFFFFFUL;
            ulong bh = ub >> 32, bl = ub & 0xFFFFFFFFUL;

            ulong p0 = al * bl;
            ulong p1 = al * bh;
            ulong p2 = ah * bl;
            ulong p3 = ah * bh;

            // Each term is below 2^32, so mid stays under 3 * 2^32, and its bits above 32 carry
            // into hi.
            ulong mid = (p0 >> 32) + (p1 & 0xFFFFFFFFUL) + (p2 & 0xFFFFFFFFUL);
            lo = (p0 & 0xFFFFFFFFUL) | (mid << 32);
            hi = p3 + (p1 >> 32) + (p2 >> 32) + (mid >> 32);

            if (negative)
            {
                // Two's complement on the 128 bits.
                lo = ~lo + 1UL;
                // Adding one to ~lo carries into hi only when lo came out as zero.
                hi = ~hi + (lo == 0 ? 1UL : 0UL);
            }
        }

        /// <summary>
        /// Divides the 96-bit number (nHi:nLo) by <paramref name="d"/> and returns the
        /// 64-bit quotient. Binary long division, deterministic.
        /// The caller must guarantee that the quotient fits in 64 bits (otherwise it is
        /// the overflow that wraps in the arithmetic).
        /// </summary>
        private static ulong DivU96by64(ulong nHi, ulong nLo, ulong d)
        {
            ulong q = 0;
            ulong rHi = 0, rLo = 0; // remainder, begins empty
            const int TotalBits = 96;

            for (int i = TotalBits - 1; i >= 0; i--)
            {
                // Shift the remainder left and bring the next bit of the numerator in.
                rHi = (rHi << 1) | (rLo >> 63);
                rLo <<= 1;
                ulong bit = i >= 64
                    ? (nHi >> (i - 64)) & 1UL
                    : (nLo >> i) & 1UL;
                rLo |= bit;

                // When rHi == 0, rLo is the remainder and d has 64 bits, so rLo >= d
                // is sufficient for the comparison; rHi != 0 always implies rem >= d.
                if (rHi != 0 || rLo >= d)
                {
                    // rem -= d (subtraction over 128 bits with borrow).
                    ulong borrow = rLo < d ? 1UL : 0UL;
                    // Before the shift the remainder was below d, so now it is below 2d and one
                    // subtraction brings it under d. This also keeps rHi at most 1.
                    rLo -= d;
                    rHi -= borrow;

                    q = (q << 1) | 1UL;
                }
                else
                {
                    q <<= 1;
                }
            }
            // Only the low 64 of the 96 quotient bits are kept.
            return q;
        }

        /// <summary>Integer square root (floor) of a 64-bit number, non-recursive.</summary>
        private static ulong Isqrt64(ulong n)
        {
            // Bitwise root: bit starts at the highest power of four not above n, and each pass
            // decides one root bit. Example: n = 10 gives 3.
            ulong root = 0;
            // Highest power of four <= n.
            ulong bit = 1UL << 62;
            while (bit > n) bit >>= 2;

            while (bit != 0)
            {
                if (n >= root + bit)
                {
                    n -= root + bit;
                    root = (root >> 1) + bit;
                }
                else
                {
                    root >>= 1;
                }
                bit >>= 2;
            }
            return root;
        }
    }
}
