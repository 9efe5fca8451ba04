using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>
    /// Closest-point-on-convex queries used by the swept contact and character code.
    /// All logic-critical math is raw Q16.16 fixed‑point.
    /// </summary>
    public static class ClosestPoint3D
    {
        /// <summary>p clamped into the axis-aligned box [min,max].</summary>
        public static FixVec3 OnAabb(FixVec3 p, FixVec3 min, FixVec3 max)
        {
            return new FixVec3(
                Clamp(p.X, min.X, max.X),
                Clamp(p.Y, min.Y, max.Y),
                Clamp(p.Z, min.Z, max.Z));
        }

        /// <summary>p clamped into the oriented box defined by center+orientation and half-extents.</summary>
        public static FixVec3 OnObb(FixVec3 p, FixVec3 center, FixQuat orientation, FixVec3 halfExtents)
        {
            // Transform into the box's local space.
            FixQuat inv = new FixQuat(-orientation.X, -orientation.Y, -orientation.Z, orientation.W);
            // The conjugate equals the inverse only for a unit quaternion, so orientation must be
            // normalized.
            FixVec3 local = inv.Rotate(p - center);
            FixVec3 clampedLocal = new FixVec3(
                Clamp(local.X, -halfExtents.X, halfExtents.X),
                Clamp(local.Y, -halfExtents.Y, halfExtents.Y),
                Clamp(local.Z, -halfExtents.Z, halfExtents.Z));
            return center + orientation.Rotate(clampedLocal);
        }

        /// <summary>Closest point on segment [a,b] to p.</summary>
        public static FixVec3 OnSegment(FixVec3 p, FixVec3 a, FixVec3 b)
        {
            FixVec3 ab = b - a;
            long denom = FixMath.LengthSquaredRaw(ab);
            // A zero-length segment returns its start point.
            if (denom <= 0) return a;
            long num = FixMath.DotRaw(p - a, ab);
            // t is raw Q16.16 clamped to [0, 65536], i.e. [0,1]. A point projecting onto the
            // midpoint gives 32768.
            long t = (num << 16) / denom;
            if (t < 0) t = 0; else if (t > 65536L) t = 65536L;
            Fixed32 tt = Fixed32.FromRaw((int)t);
            return a + ab * tt;
        }

        /// <summary>Distance from capsule segment [a,b] with the given radius to an AABB, found by alternating
        /// closest points between segment and box (up to 8 rounds); clamped at zero.</summary>
        public static Fixed32 CapsuleAabbDistance(FixVec3 a, FixVec3 b, Fixed32 radius, FixVec3 min, FixVec3 max, out FixVec3 boxPoint, out FixVec3 segPoint)
        {
            // The search starts at the segment midpoint and alternates segment and box
            // projections. It stops on an exact raw repeat or after 8 rounds, returning the last
            // pair.
            segPoint = (a + b) * Fixed32.Half;
            boxPoint = OnAabb(segPoint, min, max);
            const int iterations = 8;
            for (int i = 0; i < iterations; i++)
            {
                FixVec3 newSeg = OnSegment(boxPoint, a, b);
                if (newSeg.X.Raw == segPoint.X.Raw && newSeg.Y.Raw == segPoint.Y.Raw && newSeg.Z.Raw == segPoint.Z.Raw)
                {
                    break;
                }
                segPoint = newSeg;
                boxPoint = OnAabb(segPoint, min, max);
            }
            Fixed32 d = FixMath.Distance(segPoint, boxPoint) - radius;
            // Overlap returns zero, not a negative depth.
            return d.Raw < 0 ? Fixed32.Zero : d;
        }

        /// <summary>Closest distance between two segments [p1,q1] and [p2,q2] (parametric solve), used for capsule-capsule CCD/gap evaluation.</summary>
        public static Fixed32 BetweenSegments(FixVec3 p1, FixVec3 q1, FixVec3 p2, FixVec3 q2, out FixVec3 c1, out FixVec3 c2)
        {
            FixVec3 d1 = q1 - p1;
            FixVec3 d2 = q2 - p2;
            FixVec3 r = p1 - p2;
            long a = FixMath.LengthSquaredRaw(d1);
            long e = FixMath.LengthSquaredRaw(d2);
            long f = FixMath.DotRaw(d2, r);
            // 16 raw of length² is 16/65536 = 1/4096, so segments shorter than 1/64 are treated as
            // points.
            if (a <= 16 && e <= 16)
            {
                c1 = p1;
                c2 = p2;
                return FixMath.Distance(p1, p2);
            }
            Fixed32 s;
            Fixed32 t;
            if (a <= 16)
            {
                s = Fixed32.Zero;
                // Only the second segment has length, so t is p1 projected onto it.
                t = Clamp01(f, e);
            }
            else
            {
                long c = FixMath.DotRaw(d1, r);
                if (e <= 16)
                {
                    t = Fixed32.Zero;
                    s = Clamp01(-c, a);
                }
                else
                {
                    long b = FixMath.DotRaw(d1, d2);
                    // Scale all terms down by the same shift so the products a*e - b*b and b*f - c*e
                    // stay in range; the ratio between them is kept up to rounding.
                    int normShift = NormShift(a, e, b, c, f);
                    long na = a >> normShift, ne = e >> normShift, nb = b >> normShift, nc = c >> normShift, nf = f >> normShift;
                    // den is |d1|²|d2|² − (d1·d2)², which is zero for parallel segments; s = 0 is
                    // then used and t chosen from it.
                    long den = na * ne - nb * nb;
                    s = den == 0 ? Fixed32.Zero : Clamp01(nb * nf - nc * ne, den);
                    // This uses the unshifted b and f. Comparing tNum against e clamps t to [0,1]
                    // without dividing, and s is recomputed for a clamped end.
                    long tNum = ((b * s.Raw) >> 16) + f; // t = (b*s + f) / e, in raw Q16.16 space
                    if (tNum < 0)
                    {
                        t = Fixed32.Zero;
                        s = Clamp01(-c, a);
                    }
                    else if (tNum > e)
                    {
                        t = Fixed32.One;
                        s = Clamp01(b - c, a);
                    }
                    else
                    {
                        t = Ratio(tNum, e);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return FixMath.Distance(c1, c2);
        }

        private static int NormShift(long a, long e, long b, long c, long f)
        {
            long m = Abs(a); m = Max(m, Abs(e)); m = Max(m, Abs(b)); m = Max(m, Abs(c)); m = Max(m, Abs(f));
            // Example: a largest magnitude of 2^23 gives k = 2.
            int k = 0;
            while ((m >> k) > (1L << 21)) k++; // bring below 2^21 so the cross products stay within 2^42
            return k;
        }

        private static long Abs(long v) { return v < 0 ? -v : v; }
        private static long Max(long x, long y) { return x > y ? x : y; }

        private static Fixed32 Ratio(long num, long den)
        {
            // This is used only with 0 ≤ num ≤ den, so the result lies in [0, 65536].
            return Fixed32.FromRaw((int)((num << 16) / den));
        }

        private static Fixed32 Clamp01(long num, long den)
        {
            // Every caller passes a nonzero den, and the quotient is clamped to [0, 65536].
            long r = (num << 16) / den;
            if (r < 0) r = 0; else if (r > 65536L) r = 65536L;
            return Fixed32.FromRaw((int)r);
        }

        private static Fixed32 Clamp(Fixed32 v, Fixed32 lo, Fixed32 hi)
        {
            // lo is tested first, so with lo > hi a value below lo returns lo and any other value
            // returns hi.
            return v.Raw < lo.Raw ? lo : (v.Raw > hi.Raw ? hi : v);
        }
    }
}
