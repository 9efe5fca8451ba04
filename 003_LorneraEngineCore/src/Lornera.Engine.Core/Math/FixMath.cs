/*
 * Deterministic Q16.16 vector and quaternion math that works directly on the integer raws of
 * Fixed32 values. The private helpers form products and squares in 64-bit integers and shift them
 * back to the Q16.16 scale. The public Raw methods return those wide results, and the matching
 * methods without Raw pass them through Fixed32.FromWideRaw. Lengths and distances go from summed
 * squares through SqrtRawQ16 into the unit, scale and interpolation helpers that Normalize,
 * Direction, ClampMagnitude and MoveTowards divide with. No state is kept between calls.
 */
using System.Runtime.CompilerServices;

namespace Lornera.Engine.Core
{
    /// <summary>
    /// Deterministic vector and quaternion functions for gameplay.
    /// They use integer arithmetic over <see cref="Fixed32"/>; square roots follow
    /// the classic restoring bitwise rule, avoiding Newton initial guesses and
    /// divergent convergence paths.
    /// </summary>
    public static class FixMath
    {
        /// <summary>
        /// Raws are treated as value * 65536, and every shift below uses this count.
        /// </summary>
        const int FractionBits = 16;

        /// <summary>
        /// Keeping the product in a long lets several products be summed before anything is
        /// narrowed. The arithmetic shift rounds negative products toward minus infinity.
        /// </summary>
        static long MulRaw(Fixed32 a, Fixed32 b) => ((long)a.Raw * b.Raw) >> FractionBits;

        /// <summary>
        /// Never negative, and any |raw| below 256 squares to 0 because the low 16 bits are
        /// dropped, e.g. raw 255 gives 65025 &gt;&gt; 16 = 0.
        /// </summary>
        static long SquareRaw(int raw) => ((long)raw * raw) >> FractionBits;

        /// <summary>
        /// The difference of two ints can approach 2^32 in magnitude, so it is taken in long. Its
        /// square fits 64 unsigned bits but not 63 signed bits, so it is read as ulong before the
        /// logical shift, e.g. int.MaxValue and int.MinValue give abs = 2^32 - 1.
        /// </summary>
        static long DifferenceSquareRaw(int a, int b)
        {
            long delta = (long)a - b;
            long abs = delta < 0 ? -delta : delta;
            return (long)((ulong)(abs * abs) >> FractionBits);
        }

        /// <summary>
        /// Pre-shifting the numerator makes the quotient component / length in Q16.16, truncated
        /// toward zero, e.g. 196608 (3.0) over 327680 (5.0) gives 39321, just under 0.6.
        /// </summary>
        static int UnitRaw(long componentRaw, long lengthRaw) =>
            (int)((componentRaw << FractionBits) / lengthRaw);

        /// <summary>
        /// Multiplies before dividing so the fraction survives. Used when the length is too large
        /// to be an int raw.
        /// </summary>
        static FixVec2 Scale(FixVec2 v, int targetRaw, long lengthRaw) =>
            new FixVec2(
                Fixed32.FromRaw((int)((long)v.X.Raw * targetRaw / lengthRaw)),
                Fixed32.FromRaw((int)((long)v.Y.Raw * targetRaw / lengthRaw)));

        static FixVec3 Scale(FixVec3 v, int targetRaw, long lengthRaw) =>
            new FixVec3(
                Fixed32.FromRaw((int)((long)v.X.Raw * targetRaw / lengthRaw)),
                Fixed32.FromRaw((int)((long)v.Y.Raw * targetRaw / lengthRaw)),
                Fixed32.FromRaw((int)((long)v.Z.Raw * targetRaw / lengthRaw)));

        /// <summary>
        /// Computes origin + delta * distance / length, multiplying first, then casts the sum to an
        /// int raw.
        /// </summary>
        static int InterpolateRaw(int originRaw, long deltaRaw, int distanceRaw, long lengthRaw) =>
            (int)(originRaw + (deltaRaw * distanceRaw / lengthRaw));

        // -------------------------------------------------------------- Products

        public static long DotRaw(FixVec2 a, FixVec2 b) => MulRaw(a.X, b.X) + MulRaw(a.Y, b.Y);

        /// <summary>
        /// The sum stays at full width, so three large products can add past the int range before
        /// FromWideRaw narrows it.
        /// </summary>
        public static long DotRaw(FixVec3 a, FixVec3 b) => MulRaw(a.X, b.X) + MulRaw(a.Y, b.Y) + MulRaw(a.Z, b.Z);

        public static Fixed32 Dot(FixVec2 a, FixVec2 b) => Fixed32.FromWideRaw(DotRaw(a, b));

        public static Fixed32 Dot(FixVec3 a, FixVec3 b) => Fixed32.FromWideRaw(DotRaw(a, b));

        // -------------------------------------------------------------- Lengths

        public static long LengthSquaredRaw(FixVec2 v) =>
            SquareRaw(v.X.Raw) + SquareRaw(v.Y.Raw);

        public static long LengthSquaredRaw(FixVec3 v) =>
            SquareRaw(v.X.Raw) + SquareRaw(v.Y.Raw) + SquareRaw(v.Z.Raw);

        public static Fixed32 LengthSquared(FixVec2 v) => Fixed32.FromWideRaw(LengthSquaredRaw(v));

        public static Fixed32 LengthSquared(FixVec3 v) => Fixed32.FromWideRaw(LengthSquaredRaw(v));

        /// <summary>
        /// Example: (3, 4) squares to 589824 + 1048576 = 1638400 (25.0), and SqrtRawQ16 returns
        /// 327680 (5.0).
        /// </summary>
        public static long LengthRaw(FixVec2 v) => SqrtRawQ16(LengthSquaredRaw(v));

        public static long LengthRaw(FixVec3 v) => SqrtRawQ16(LengthSquaredRaw(v));

        public static Fixed32 Length(FixVec2 v) => Fixed32.FromWideRaw(LengthRaw(v));

        public static Fixed32 Length(FixVec3 v) => Fixed32.FromWideRaw(LengthRaw(v));

        // -------------------------------------------------------------- Distances

        public static long DistanceSquaredRaw(FixVec2 a, FixVec2 b) =>
            DifferenceSquareRaw(a.X.Raw, b.X.Raw) +
            DifferenceSquareRaw(a.Y.Raw, b.Y.Raw);

        /// <summary>
        /// Goes through DifferenceSquareRaw rather than subtracting vectors, so coordinates far
        /// apart never overflow an int before squaring.
        /// </summary>
        public static long DistanceSquaredRaw(FixVec3 a, FixVec3 b) =>
            DifferenceSquareRaw(a.X.Raw, b.X.Raw) +
            DifferenceSquareRaw(a.Y.Raw, b.Y.Raw) +
            DifferenceSquareRaw(a.Z.Raw, b.Z.Raw);

        public static long DistanceRaw(FixVec2 a, FixVec2 b) => SqrtRawQ16(DistanceSquaredRaw(a, b));

        public static long DistanceRaw(FixVec3 a, FixVec3 b) => SqrtRawQ16(DistanceSquaredRaw(a, b));

        public static Fixed32 Distance(FixVec2 a, FixVec2 b) => Fixed32.FromWideRaw(DistanceRaw(a, b));

        public static Fixed32 Distance(FixVec3 a, FixVec3 b) => Fixed32.FromWideRaw(DistanceRaw(a, b));

        // -------------------------------------------------------------- Direction

        /// <summary>
        /// Returns the unit vector in Q16.16 space. Zero only when the source vector is zero.
        /// </summary>
        public static FixVec2 Normalize(FixVec2 v)
        {
            // Every component is divided by the same truncated length, so the result is a little
            // shorter than one, e.g. (3, 4) gives raws (39321, 52428).
            long length = LengthRaw(v);
            // Also keeps UnitRaw from dividing by zero.
            if (length == 0) return FixVec2.Zero;
            return new FixVec2(
                Fixed32.FromRaw(UnitRaw(v.X.Raw, length)),
                Fixed32.FromRaw(UnitRaw(v.Y.Raw, length)));
        }

        /// <summary>
        /// Returns the unit vector in Q16.16 space. Zero only when the source vector is zero.
        /// </summary>
        public static FixVec3 Normalize(FixVec3 v)
        {
            long length = LengthRaw(v);
            if (length == 0) return FixVec3.Zero;
            return new FixVec3(
                Fixed32.FromRaw(UnitRaw(v.X.Raw, length)),
                Fixed32.FromRaw(UnitRaw(v.Y.Raw, length)),
                Fixed32.FromRaw(UnitRaw(v.Z.Raw, length)));
        }

        /// <summary>Unit vector from <paramref name="from"/> toward <paramref name="to"/>. Zero when they are equal.</summary>
        public static FixVec2 Direction(FixVec2 from, FixVec2 to)
        {
            // Dividing the long deltas by the distance gives the unit direction without building a
            // difference vector whose int components could overflow.
            long distance = DistanceRaw(from, to);
            if (distance == 0) return FixVec2.Zero;
            long dx = (long)to.X.Raw - from.X.Raw;
            long dy = (long)to.Y.Raw - from.Y.Raw;
            return new FixVec2(
                Fixed32.FromRaw(UnitRaw(dx, distance)),
                Fixed32.FromRaw(UnitRaw(dy, distance)));
        }

        /// <summary>
        /// Limits the length of a vector to <paramref name="maxLength"/>. Returns zero
        /// when <paramref name="maxLength"/> is not positive.
        /// </summary>
        public static FixVec2 ClampMagnitude(FixVec2 v, Fixed32 maxLength)
        {
            // Checked before the length so a non-positive limit never reaches the division.
            if (maxLength.Raw <= 0) return FixVec2.Zero;
            long length = LengthRaw(v);
            // Short vectors, including zero, come back unchanged, which also rules out a zero
            // divisor below.
            if (length == 0 || length <= maxLength.Raw) return v;
            // Fixed32.FromRaw needs an int raw. A length above int.MaxValue, possible when
            // components are near the int range, falls back to Scale's 64-bit arithmetic.
            if (length <= int.MaxValue)
            {
                // The ratio is below one here, because length exceeds maxLength.
                Fixed32 scale = maxLength / Fixed32.FromRaw((int)length);
                return v * scale;
            }

            return Scale(v, maxLength.Raw, length);
        }

        /// <summary>
        /// Limits the length of a vector to <paramref name="maxLength"/>. Returns zero
        /// when <paramref name="maxLength"/> is not positive.
        /// </summary>
        public static FixVec3 ClampMagnitude(FixVec3 v, Fixed32 maxLength)
        {
            if (maxLength.Raw <= 0) return FixVec3.Zero;
            long length = LengthRaw(v);
            // Same steps as the 2D overload, and the third component makes the long fallback
            // easier to reach.
            if (length == 0 || length <= maxLength.Raw) return v;
            if (length <= int.MaxValue)
            {
                Fixed32 scale = maxLength / Fixed32.FromRaw((int)length);
                return v * scale;
            }

            return Scale(v, maxLength.Raw, length);
        }

        /// <summary>
        /// Moves a point toward <paramref name="target"/> by at most
        /// <paramref name="maxDistance"/>, without overshooting it.
        /// </summary>
        public static FixVec2 MoveTowards(FixVec2 current, FixVec2 target, Fixed32 maxDistance)
        {
            // A zero or negative step leaves the point where it is.
            if (maxDistance.Raw <= 0) return current;
            long distance = DistanceRaw(current, target);
            // Snapping to the target when it is within reach is what prevents overshoot, and it
            // returns the target's exact raws.
            if (distance == 0 || distance <= maxDistance.Raw) return target;

            long delta = (long)target.X.Raw - current.X.Raw;
            long delta2 = (long)target.Y.Raw - current.Y.Raw;

            // The Fixed32 operator path is taken only when the distance and both deltas fit int
            // raws. Otherwise InterpolateRaw does the same ratio in long.
            if (distance <= int.MaxValue &&
                delta >= int.MinValue && delta <= int.MaxValue &&
                delta2 >= int.MinValue && delta2 <= int.MaxValue)
            {
                var divisor = Fixed32.FromRaw((int)distance);
                Fixed32 factor = maxDistance / divisor;
                var fixedDelta = new FixVec2(Fixed32.FromRaw((int)delta), Fixed32.FromRaw((int)delta2));
                // Example: current (0, 0), target (10, 0), maxDistance 2 gives distance 655360,
                // factor about 0.2 and a result near (2, 0).
                return current + (fixedDelta * factor);
            }

            return new FixVec2(
                Fixed32.FromRaw(InterpolateRaw(current.X.Raw, delta, maxDistance.Raw, distance)),
                Fixed32.FromRaw(InterpolateRaw(current.Y.Raw, delta2, maxDistance.Raw, distance)));
        }

        /// <summary>
        /// Moves a point toward <paramref name="target"/> by at most
        /// <paramref name="maxDistance"/>, without overshooting it.
        /// </summary>
        public static FixVec3 MoveTowards(FixVec3 current, FixVec3 target, Fixed32 maxDistance)
        {
            if (maxDistance.Raw <= 0) return current;
            long distance = DistanceRaw(current, target);
            // Reaching or passing the target returns it exactly, as in the 2D overload.
            if (distance == 0 || distance <= maxDistance.Raw) return target;

            long dx = (long)target.X.Raw - current.X.Raw;
            long dy = (long)target.Y.Raw - current.Y.Raw;
            long dz = (long)target.Z.Raw - current.Z.Raw;

            // All three deltas and the distance must fit an int before the Fixed32 path is used.
            if (distance <= int.MaxValue &&
                dx >= int.MinValue && dx <= int.MaxValue &&
                dy >= int.MinValue && dy <= int.MaxValue &&
                dz >= int.MinValue && dz <= int.MaxValue)
            {
                var divisor = Fixed32.FromRaw((int)distance);
                Fixed32 factor = maxDistance / divisor;
                var delta = new FixVec3(Fixed32.FromRaw((int)dx), Fixed32.FromRaw((int)dy), Fixed32.FromRaw((int)dz));
                return current + (delta * factor);
            }

            return new FixVec3(
                Fixed32.FromRaw(InterpolateRaw(current.X.Raw, dx, maxDistance.Raw, distance)),
                Fixed32.FromRaw(InterpolateRaw(current.Y.Raw, dy, maxDistance.Raw, distance)),
                Fixed32.FromRaw(InterpolateRaw(current.Z.Raw, dz, maxDistance.Raw, distance)));
        }

        /// <summary>
        /// Cross product `a × b` in Q16.16: each term is the product of two Q16.16
        /// values, brought back to Q16.16 with a single arithmetic shift.
        /// </summary>
        public static FixVec3 Cross(FixVec3 a, FixVec3 b)
        {
            // Both products of each component are subtracted in long before a single narrowing, so
            // cancelling terms never overflow first.
            return new FixVec3(
                Fixed32.FromWideRaw(MulRaw(a.Y, b.Z) - MulRaw(a.Z, b.Y)),
                Fixed32.FromWideRaw(MulRaw(a.Z, b.X) - MulRaw(a.X, b.Z)),
                Fixed32.FromWideRaw(MulRaw(a.X, b.Y) - MulRaw(a.Y, b.X)));
        }

        // -------------------------------------------------------------- Quaternions

        public static FixQuat Multiply(FixQuat a, FixQuat b)
        {
            // Hamilton product with W as the scalar part. The vector part includes the cross
            // product of a and b, so swapping the arguments flips those cross terms.
            return new FixQuat(
                Fixed32.FromWideRaw(MulRaw(a.W, b.X) + MulRaw(a.X, b.W) + MulRaw(a.Y, b.Z) - MulRaw(a.Z, b.Y)),
                Fixed32.FromWideRaw(MulRaw(a.W, b.Y) - MulRaw(a.X, b.Z) + MulRaw(a.Y, b.W) + MulRaw(a.Z, b.X)),
                Fixed32.FromWideRaw(MulRaw(a.W, b.Z) + MulRaw(a.X, b.Y) - MulRaw(a.Y, b.X) + MulRaw(a.Z, b.W)),
                Fixed32.FromWideRaw(MulRaw(a.W, b.W) - MulRaw(a.X, b.X) - MulRaw(a.Y, b.Y) - MulRaw(a.Z, b.Z)));
        }

        public static FixQuat Normalize(FixQuat q)
        {
            // W contributes to the length along with X, Y and Z.
            long lengthSquared = SquareRaw(q.X.Raw) + SquareRaw(q.Y.Raw) +
                                 SquareRaw(q.Z.Raw) + SquareRaw(q.W.Raw);
            long length = SqrtRawQ16(lengthSquared);
            // A zero length gives Identity rather than a zero quaternion, so the result stays
            // usable as a rotation.
            if (length == 0) return FixQuat.Identity;
            return new FixQuat(
                Fixed32.FromRaw(UnitRaw(q.X.Raw, length)),
                Fixed32.FromRaw(UnitRaw(q.Y.Raw, length)),
                Fixed32.FromRaw(UnitRaw(q.Z.Raw, length)),
                Fixed32.FromRaw(UnitRaw(q.W.Raw, length)));
        }

        /// <summary>
        /// Integer square root of a fixed-point raw value squared to recover the
        /// same raw scale. The correction is explicit, avoiding undefined behavior
        /// from left-shifting negative numbers in non-wrapping managed code.
        /// </summary>
        public static long SqrtRawQ16(long value)
        {
            // Zero and negative inputs both yield 0, so callers never check the sign.
            if (value <= 0) return 0;

            // The value is positive here, so the cast keeps its bits unchanged.
            var n = (ulong)value;
            const int resultBits = 40; // >> 16 compensates for the factor 2^16 of the product raw * raw.

            ulong result = 0;
            ulong remainder = 0;

            // Restoring digit-by-digit root. Each pass brings in two more input bits and doubles
            // the result, then subtracts 2 * result + 1 when the remainder allows it, which sets
            // the next result bit.
            for (int pair = resultBits - 1; pair >= 0; pair--)
            {
                // Pairs 39 down to 8 feed the 64 bits of n from the top, and pairs 7 to 0 feed
                // zeros. That multiplies the input by 2^16, so the output is floor(sqrt(value *
                // 2^16)), the raw of the root, e.g. 262144 (4.0) gives 131072 (2.0).
                ulong incoming = pair >= 8
                    ? (ulong)((long)n >>> ((pair - 8) * 2)) & 0x3UL
                    : 0UL;
                remainder = (remainder << 2) | incoming;
                result <<= 1;

                // Subtracting 2 * result + 1 is the change from result squared to (result + 1)
                // squared, at the current scale.
                ulong trial = (result << 1) | 1UL;
                if (remainder >= trial)
                {
                    remainder -= trial;
                    result += 1UL;
                }
            }

            // The result has at most 40 bits, so the cast to long is never negative.
            return (long)result;
        }
    }
}
