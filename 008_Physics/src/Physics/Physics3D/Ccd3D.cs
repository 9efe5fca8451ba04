using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>
    /// Swept contact: earliest normalized time-of-impact of a moving sphere/capsule against a target.
    /// Sphere-sphere is solved in closed form; the other cases sample the motion forward in 16 steps,
    /// then bisect between the last miss and the first hit.
    /// </summary>
    public static class Ccd3D
    {
        // ---------------- point / sphere vs convex ----------------

        /// <summary>Swept sphere vs sphere (closed form): solve |(from - c) + d·t|² = (r_a + r_b)² for the
        /// earliest t ∈ [0,1] by solving the quadratic directly.</summary>
        public static bool SweptSphereVsSphere(FixVec3 from, FixVec3 to, Fixed32 radius, FixVec3 center, Fixed32 otherRadius, out Fixed32 toi)
        {
            // toi stays zero on every miss path, so callers should read it only when the method
            // returns true.
            toi = Fixed32.Zero;
            // Differences are taken in 64-bit raw units so coordinates near the Fixed32 range do
            // not wrap before squaring.
            long rx = (long)from.X.Raw - (long)center.X.Raw, ry = (long)from.Y.Raw - (long)center.Y.Raw, rz = (long)from.Z.Raw - (long)center.Z.Raw;
            long dx = (long)to.X.Raw - (long)from.X.Raw, dy = (long)to.Y.Raw - (long)from.Y.Raw, dz = (long)to.Z.Raw - (long)from.Z.Raw;
            long ra = radius.Raw, rb = otherRadius.Raw;
            // (ra + rb)² expanded term by term in raw Q16.16.
            long total = Mul(ra, ra) + 2L * Mul(ra, rb) + Mul(rb, rb);
            // Full quadratic: |R + d·t|² = total → a·t² + b·t + c = 0
            long a = Dot(dx, dy, dz, dx, dy, dz);
            long b = 2L * Dot(rx, ry, rz, dx, dy, dz);
            long c = Dot(rx, ry, rz, rx, ry, rz) - total;
            // c ≤ 0 means the start point is already within the summed radii, so contact is
            // reported at t = 0 before the motion is examined.
            if (c <= 0)
            {
                toi = Fixed32.Zero;
                return true;
            }
            // This also guards the division by 2a below.
            if (a == 0) return false; // no motion, no contact
            long disc = Mul(b, b) - 4L * Mul(a, c);
            // A negative discriminant means the line of motion never comes within the summed
            // radii.
            if (disc < 0) return false;
            long sq = FixMath.SqrtRawQ16(disc);
            // root = (-b - sqrt(disc)) / 2a → raw via (num<<16)/den
            long root = ((-b - sq) << 16) / (2L * a);
            // The smaller root is the entry time, and 65536 raw is t = 1. A root below zero or
            // above one lies outside this step. Example: from x = −3 to x = +3 against radii 1 + 1
            // at the origin gives a = 36, b = −36, c = 5 and roots 1/6 and 5/6, so toi = 1/6
            // (10922 raw).
            if (root < 0 || root > 65536L) return false;
            toi = Fixed32.FromRaw((int)root);
            return true;
        }

        /// <summary>Swept sphere vs capsule: sampled and bisected on the distance² to the capsule segment,
        /// against the summed radii.</summary>
        public static bool SweptSphereVsCapsule(FixVec3 from, FixVec3 to, Fixed32 radius, FixVec3 segA, FixVec3 segB, Fixed32 segRadius, out Fixed32 toi)
        {
            // Summing the radii reduces the test to the sphere's centre point against a segment
            // inflated by that sum.
            return SweepBisect(from, to, radius + segRadius, new SegmentDistanceSquared(segA, segB), out toi);
        }

        /// <summary>Swept sphere vs AABB: sampled and bisected on the distance² to the clamped box point.</summary>
        public static bool SweptSphereVsAabb(FixVec3 from, FixVec3 to, Fixed32 radius, FixVec3 min, FixVec3 max, out Fixed32 toi)
        {
            // Inside the box the clamped point equals the sample point, so distance² is zero and
            // counts as contact.
            return SweepBisect(from, to, radius, new AabbDistanceSquared(min, max), out toi);
        }

        // ---------------- capsule CCD ----------------

        /// <summary>Swept capsule-capsule contact time via sampling and bisection on the two-segment distance, reduced by the summed radii.</summary>
        public static bool SweptCapsuleVsCapsule(FixVec3 capA, FixVec3 capB, Fixed32 capRadius, FixVec3 move, FixVec3 otherA, FixVec3 otherB, Fixed32 otherRadius, out Fixed32 toi)
        {
            // The first capsule is translated by t·move, while the other capsule stays fixed for
            // the whole sweep.
            return SweepBisectGap(new CapsuleCapsuleGap(capA, capB, move, otherA, otherB, capRadius + otherRadius), out toi);
        }

        /// <summary>Swept capsule-AABB contact time via sampling and bisection on the capsule-AABB distance.</summary>
        public static bool SweptCapsuleVsAabb(FixVec3 capA, FixVec3 capB, Fixed32 capRadius, FixVec3 move, FixVec3 min, FixVec3 max, out Fixed32 toi)
        {
            // CapsuleAabbDistance is clamped at zero, so this gap never goes negative. Touching
            // and overlapping both read as zero and count as a hit.
            return SweepBisectGap(new CapsuleAabbGap(capA, capB, capRadius, move, min, max), out toi);
        }

        // ---------------- core ----------------

        /// <summary>Find the earliest sample k/16 where the swept point distance² ≤ r², then bisect
        /// 14 times between the last miss and the first hit.</summary>
        private static bool SweepBisect<TDistance>(FixVec3 from, FixVec3 to, Fixed32 radius, TDistance distanceSquared, out Fixed32 toi)
            where TDistance : struct, IDistanceSquared
        {
            toi = Fixed32.Zero;
            // rSq uses the same raw Q16.16 scale as the distance² helpers, and d == rSq (touching)
            // counts as contact.
            long rSq = Mul(radius.Raw, radius.Raw);
            Fixed32 lastMissT = Fixed32.Zero;
            // Seventeen samples cover t = 0, 1/16, …, 1 inclusive. Contact is found only if it
            // holds at one of them, so an overlap that begins and ends between two samples returns
            // false.
            for (int i = 0; i <= 16; i++)
            {
                Fixed32 t = Fixed32.FromInt(i) / Fixed32.FromInt(16);
                long d = distanceSquared.At(Lerp(from, to, t));
                if (d <= rSq)
                {
                    if (i == 0)
                    {
                        toi = Fixed32.Zero;
                        return true; // overlapping at start
                    }
                    // bisect within (lastMiss, t)
                    Fixed32 lo = lastMissT, hi = t;
                    // Each pass halves the bracket. Starting from 1/16 (4096 raw), twelve halvings
                    // reach one raw unit, so fourteen resolve toi to the fixed-point limit.
                    for (int b = 0; b < 14; b++)
                    {
                        Fixed32 mid = (lo + hi) * Fixed32.Half;
                        // hi always stays at a time known to be in contact, and lo at a time known
                        // to be clear.
                        if (distanceSquared.At(Lerp(from, to, mid)) <= rSq)
                        {
                            hi = mid;
                        }
                        else
                        {
                            lo = mid;
                        }
                    }
                    // Returning hi rather than lo keeps the reported time inside contact, never
                    // before it.
                    toi = hi;
                    return true;
                }
                lastMissT = t;
            }
            return false;
        }

        /// <summary>
        /// This is the same sample-then-bisect search as SweepBisect, but on a signed gap evaluated
        /// directly at t, where gap ≤ 0 means contact.
        /// </summary>
        private static bool SweepBisectGap<TGap>(TGap gap, out Fixed32 toi)
            where TGap : struct, IGap
        {
            toi = Fixed32.Zero;
            Fixed32 lastMissT = Fixed32.Zero;
            for (int i = 0; i <= 16; i++)
            {
                Fixed32 t = Fixed32.FromInt(i) / Fixed32.FromInt(16);
                Fixed32 gapAtT = gap.At(t);
                if (gapAtT.Raw <= 0)
                {
                    if (i == 0)
                    {
                        toi = Fixed32.Zero;
                        return true;
                    }
                    Fixed32 lo = lastMissT, hi = t;
                    for (int b = 0; b < 14; b++)
                    {
                        Fixed32 mid = (lo + hi) * Fixed32.Half;
                        if (gap.At(mid).Raw <= 0) hi = mid; else lo = mid;
                    }
                    toi = hi;
                    return true;
                }
                lastMissT = t;
            }
            return false;
        }

        // ---------------- point-to-segment distance² helper ----------------

        private static long DistanceSqToSegment(FixVec3 p, FixVec3 segA, FixVec3 segB)
        {
            FixVec3 closest = ClosestPoint3D.OnSegment(p, segA, segB);
            return FixMath.DistanceSquaredRaw(p, closest);
        }

        /// <summary>
        /// Struct implementations behind a struct-constrained generic let the search specialize per
        /// target shape without boxing.
        /// </summary>
        private readonly struct SegmentDistanceSquared : IDistanceSquared
        {
            private readonly FixVec3 _a;
            private readonly FixVec3 _b;

            public SegmentDistanceSquared(FixVec3 a, FixVec3 b)
            {
                _a = a;
                _b = b;
            }

            public long At(FixVec3 point)
            {
                return DistanceSqToSegment(point, _a, _b);
            }
        }

        private readonly struct AabbDistanceSquared : IDistanceSquared
        {
            private readonly FixVec3 _min;
            private readonly FixVec3 _max;

            public AabbDistanceSquared(FixVec3 min, FixVec3 max)
            {
                _min = min;
                _max = max;
            }

            public long At(FixVec3 point)
            {
                return FixMath.DistanceSquaredRaw(point, ClosestPoint3D.OnAabb(point, _min, _max));
            }
        }

        private readonly struct CapsuleCapsuleGap : IGap
        {
            private readonly FixVec3 _capsuleA;
            private readonly FixVec3 _capsuleB;
            private readonly FixVec3 _move;
            private readonly FixVec3 _otherA;
            private readonly FixVec3 _otherB;
            private readonly Fixed32 _contactDistance;

            public CapsuleCapsuleGap(FixVec3 capsuleA, FixVec3 capsuleB, FixVec3 move, FixVec3 otherA, FixVec3 otherB, Fixed32 contactDistance)
            {
                _capsuleA = capsuleA;
                _capsuleB = capsuleB;
                _move = move;
                _otherA = otherA;
                _otherB = otherB;
                _contactDistance = contactDistance;
            }

            /// <summary>
            /// Core-segment distance minus the summed radii is positive while separated, zero on
            /// touch and negative once overlapping.
            /// </summary>
            public Fixed32 At(Fixed32 time)
            {
                FixVec3 offset = _move * time;
                return ClosestPoint3D.BetweenSegments(_capsuleA + offset, _capsuleB + offset, _otherA, _otherB, out _, out _) - _contactDistance;
            }
        }

        private readonly struct CapsuleAabbGap : IGap
        {
            private readonly FixVec3 _capsuleA;
            private readonly FixVec3 _capsuleB;
            private readonly Fixed32 _radius;
            private readonly FixVec3 _move;
            private readonly FixVec3 _min;
            private readonly FixVec3 _max;

            public CapsuleAabbGap(FixVec3 capsuleA, FixVec3 capsuleB, Fixed32 radius, FixVec3 move, FixVec3 min, FixVec3 max)
            {
                _capsuleA = capsuleA;
                _capsuleB = capsuleB;
                _radius = radius;
                _move = move;
                _min = min;
                _max = max;
            }

            public Fixed32 At(Fixed32 time)
            {
                FixVec3 offset = _move * time;
                return ClosestPoint3D.CapsuleAabbDistance(_capsuleA + offset, _capsuleB + offset, _radius, _min, _max, out _, out _);
            }
        }

        // ---------------- raw fixed-point helpers ----------------

        private static FixVec3 Lerp(FixVec3 a, FixVec3 b, Fixed32 t)
        {
            return a + (b - a) * t;
        }

        private static long Dot(long ax, long ay, long az, long bx, long by, long bz)
        {
            // Each component product is formed in 64 bits before the >> 16, so each raw component
            // must stay below about 2^31.5 in magnitude.
            return (ax * bx >> 16) + (ay * by >> 16) + (az * bz >> 16);
        }

        private static long Mul(long a, long b)
        {
            // BigMul gives the full 128-bit product, and bits 16..79 are reassembled as product >>
            // 16. Example: Mul(65536, 65536) = 65536, i.e. 1.0 × 1.0 = 1.0. The result holds only
            // while the shifted product fits in 64 bits.
            long high = Math.BigMul(a, b, out long low);
            return (high << 48) | (long)((ulong)low >> 16);
        }

        private interface IDistanceSquared
        {
            long At(FixVec3 point);
        }

        private interface IGap
        {
            Fixed32 At(Fixed32 time);
        }
    }
}
