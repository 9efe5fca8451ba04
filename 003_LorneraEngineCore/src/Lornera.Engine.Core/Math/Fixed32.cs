using System;
using System.Globalization;

namespace Lornera.Engine.Core
{
    /// <summary>
    /// Deterministic Q16.16 fixed-point scalar: <c>real = Raw / 65536</c>.
    /// </summary>
    /// <remarks>
    /// Multiplication floors (<c>((long)a * b) &gt;&gt; 16</c>), division truncates
    /// (<c>((long)a &lt;&lt; 16) / b</c>), and both wrap silently like <c>int</c>.
    /// <see cref="Sqrt"/> is <see cref="FixMath.SqrtRawQ16"/>; <see cref="Sin"/>, <see cref="Cos"/> and
    /// <see cref="Atan2"/> run on integers only, so lockstep peers get identical bits on every machine.
    /// Angles are radians.
    /// </remarks>
    public readonly struct Fixed32 : IEquatable<Fixed32>, IComparable<Fixed32>
    {
        private const int FractionBits = 16;
        private const int OneRaw = 1 << FractionBits;

        public static readonly Fixed32 Zero = new Fixed32(0);
        public static readonly Fixed32 One = new Fixed32(OneRaw);
        public static readonly Fixed32 Half = new Fixed32(OneRaw / 2);
        public static readonly Fixed32 TwoPi = new Fixed32(TwoPiRaw);
        public static readonly Fixed32 MaxValue = new Fixed32(int.MaxValue);
        public static readonly Fixed32 MinValue = new Fixed32(int.MinValue);

        public readonly int Raw;

        private Fixed32(int raw) => Raw = raw;

        // -------------------------------------------------------------- Conversions
        public static Fixed32 FromRaw(int raw) => new Fixed32(raw);

        /// <summary>Narrows a wide raw value (as the FixMath *Raw functions return), saturating at the range ends.</summary>
        public static Fixed32 FromWideRaw(long raw) =>
            new Fixed32(raw > int.MaxValue ? int.MaxValue : raw < int.MinValue ? int.MinValue : (int)raw);

        public static Fixed32 FromInt(int value) => new Fixed32(value << FractionBits);

        /// <summary>Conversion from double (config/authoring only), rounded to nearest as <see cref="Fixed64.FromDouble"/>.</summary>
        public static Fixed32 FromDouble(double value) => new Fixed32((int)Math.Round(value * OneRaw));

        public static Fixed32 FromFloat(float value) => FromDouble(value);

        /// <summary>Floor to integer (rounds toward minus infinity).</summary>
        public int FloorToInt() => Raw >> FractionBits;

        public float ToFloat() => Raw / (float)OneRaw;

        /// <summary>The raw Q16.16 value, widened.</summary>
        public static explicit operator long(Fixed32 v) => v.Raw;

        // -------------------------------------------------------------- Arithmetic
        public static Fixed32 operator +(Fixed32 a, Fixed32 b) => new Fixed32(unchecked(a.Raw + b.Raw));
        public static Fixed32 operator -(Fixed32 a, Fixed32 b) => new Fixed32(unchecked(a.Raw - b.Raw));
        public static Fixed32 operator -(Fixed32 a) => new Fixed32(unchecked(-a.Raw));
        public static Fixed32 operator *(Fixed32 a, Fixed32 b) => new Fixed32(unchecked((int)(((long)a.Raw * b.Raw) >> FractionBits)));
        public static Fixed32 operator /(Fixed32 a, Fixed32 b) => new Fixed32(unchecked((int)(((long)a.Raw << FractionBits) / b.Raw)));
        public static Fixed32 operator *(Fixed32 a, int b) => new Fixed32(unchecked(a.Raw * b));
        public static Fixed32 operator /(Fixed32 a, int b) => new Fixed32(a.Raw / b);

        // -------------------------------------------------------------- Comparison
        public static bool operator ==(Fixed32 a, Fixed32 b) => a.Raw == b.Raw;
        public static bool operator !=(Fixed32 a, Fixed32 b) => a.Raw != b.Raw;
        public static bool operator <(Fixed32 a, Fixed32 b) => a.Raw < b.Raw;
        public static bool operator >(Fixed32 a, Fixed32 b) => a.Raw > b.Raw;
        public static bool operator <=(Fixed32 a, Fixed32 b) => a.Raw <= b.Raw;
        public static bool operator >=(Fixed32 a, Fixed32 b) => a.Raw >= b.Raw;

        public bool Equals(Fixed32 other) => Raw == other.Raw;
        public override bool Equals(object? obj) => obj is Fixed32 other && Raw == other.Raw;
        public override int GetHashCode() => Raw;
        public int CompareTo(Fixed32 other) => Raw.CompareTo(other.Raw);
        public override string ToString() => (Raw / (double)OneRaw).ToString(CultureInfo.InvariantCulture);

        // -------------------------------------------------------------- Functions
        public static Fixed32 Abs(Fixed32 a) => a.Raw < 0 ? new Fixed32(unchecked(-a.Raw)) : a;
        public static Fixed32 Min(Fixed32 a, Fixed32 b) => a.Raw <= b.Raw ? a : b;
        public static Fixed32 Max(Fixed32 a, Fixed32 b) => a.Raw >= b.Raw ? a : b;
        public static Fixed32 Clamp(Fixed32 value, Fixed32 min, Fixed32 max) =>
            value.Raw < min.Raw ? min : value.Raw > max.Raw ? max : value;

        /// <summary>Square root through the shared <see cref="FixMath.SqrtRawQ16"/> (zero for negative input).</summary>
        public static Fixed32 Sqrt(Fixed32 a) => new Fixed32((int)FixMath.SqrtRawQ16(a.Raw));

        // -------------------------------------------------------------- Trigonometry (integer only)
        // The kernels work in Q2.30 inside a long; results are rounded back to Q16.16.
        private const int TwoPiRaw = 411775;              // 2π · 65536
        private const long PiQ30 = 3373259426L;           // π · 2^30
        private const long HalfPiQ30 = 1686629713L;       // π/2 · 2^30
        private const long OneQ30 = 1L << 30;

        /// <summary>atan(2^-i) · 2^30, the CORDIC angle steps.</summary>
        private static ReadOnlySpan<int> AtanTableQ30 => new[]
        {
            843314857, 497837829, 263043837, 133525159, 67021687, 33543516, 16775851, 8388437,
            4194283, 2097149, 1048576, 524288, 262144, 131072, 65536, 32768,
            16384, 8192, 4096, 2048, 1024, 512, 256, 128, 64, 32, 16, 8, 4, 2, 1,
        };

        public static Fixed32 Sin(Fixed32 angle) => FromQ30(SinQ30(ReduceQ30(angle.Raw)));

        public static Fixed32 Cos(Fixed32 angle)
        {
            long x = HalfPiQ30 - ReduceQ30(angle.Raw);   // cos a = sin(π/2 - a)
            if (x > PiQ30) x -= 2 * PiQ30;
            return FromQ30(SinQ30(x));
        }

        /// <summary>Angle of (x, y) in [-π, π]; zero for (0, 0).</summary>
        public static Fixed32 Atan2(Fixed32 y, Fixed32 x)
        {
            long vx = x.Raw, vy = y.Raw;
            if (vx == 0 && vy == 0) return Zero;

            long angle = 0;
            if (vx < 0)
            {
                // Rotate into the right half-plane by ∓π/2.
                long t = vx;
                if (vy >= 0) { vx = vy; vy = -t; angle = HalfPiQ30; }
                else { vx = -vy; vy = t; angle = -HalfPiQ30; }
            }

            // Scale up for precision: |components| below 2^33 become about 2^52.
            long max = Math.Max(Math.Abs(vx), Math.Abs(vy));
            int shift = 0;
            while ((max << shift) < (1L << 52)) shift++;
            vx <<= shift;
            vy <<= shift;

            var table = AtanTableQ30;
            for (int i = 0; i < table.Length; i++)
            {
                long dx = vy >> i, dy = vx >> i;
                if (vy > 0) { vx += dx; vy -= dy; angle += table[i]; }
                else if (vy < 0) { vx -= dx; vy += dy; angle -= table[i]; }
                else break;
            }

            return FromQ30(angle);
        }

        /// <summary>Reduces a Q16.16 angle modulo <see cref="TwoPi"/> into about [-π, π], in Q2.30.</summary>
        private static long ReduceQ30(int raw)
        {
            long r = raw % TwoPiRaw;
            if (r < 0) r += TwoPiRaw;
            long x = r << 14;
            if (x > PiQ30) x -= 2 * PiQ30;
            return x;
        }

        /// <summary>sin(x) for x in about [-3π/2, 3π/2], Q2.30 in and out: folded to [-π/2, π/2], then Taylor to x^11.</summary>
        private static long SinQ30(long x)
        {
            if (x > HalfPiQ30) x = PiQ30 - x;
            else if (x < -HalfPiQ30) x = -PiQ30 - x;
            if (x < 0) return -SinQ30(-x);   // odd symmetry, so sin(-a) == -sin(a) exactly

            long x2 = (x * x) >> 30;
            long s = OneQ30 - x2 / 110;
            s = OneQ30 - ((x2 * s) >> 30) / 72;
            s = OneQ30 - ((x2 * s) >> 30) / 42;
            s = OneQ30 - ((x2 * s) >> 30) / 20;
            s = OneQ30 - ((x2 * s) >> 30) / 6;
            return (x * s) >> 30;
        }

        private static Fixed32 FromQ30(long q30) => new Fixed32((int)((q30 + (1L << 13)) >> 14));
    }
}
