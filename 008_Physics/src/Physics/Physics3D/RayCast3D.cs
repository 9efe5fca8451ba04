/*
 * Intersects one ray with one sphere, box, capsule or convex hull in Q16.16 fixed point and
 * returns the first hit's distance, point and outward normal. Box and hull tests move the ray into
 * the shape's local frame and clip it against slabs or planes. The capsule test combines a side
 * test with two calls to Sphere for its end caps. Shared helpers turn a raw distance into a hit
 * point, saturate 64-bit intermediates back into 32-bit raw values and fall back to the reversed
 * ray direction when no normal can be built.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// Ray tests against single shapes. The direction is a unit vector (see
/// <see cref="TryNormalizeDirection"/>); <see cref="RayHit3D.Distance"/> is measured along it.
/// A ray starting inside a shape hits at distance zero with the normal facing back along the ray.
/// </summary>
internal static class RayCast3D
{
    /// <summary>Unit vector along <paramref name="direction"/>; false for the zero vector.</summary>
    public static bool TryNormalizeDirection(FixVec3 direction, out FixVec3 unit)
    {
        if (FixMath.LengthSquaredRaw(direction) == 0)
        {
            unit = FixVec3.Zero;
            return false;
        }
        unit = FixMath.Normalize(direction);
        // A nonzero input can still normalize to a zero vector, and that is also reported as
        // failure.
        return FixMath.LengthSquaredRaw(unit) != 0;
    }

    public static RayHit3D Sphere(FixVec3 origin, FixVec3 dir, FixVec3 center, Fixed32 radius)
    {
        FixVec3 m = origin - center;
        long b = FixMath.DotRaw(m, dir);
        // The squared radius is shifted right by 16 so that both terms are Q16 raw values, as
        // LengthSquaredRaw returns.
        long c = FixMath.LengthSquaredRaw(m) - (((long)radius.Raw * radius.Raw) >> 16);
        if (c <= 0) return Inside(origin, dir);
        // Here the origin is outside the sphere, so a positive projection means the ray points
        // away from it.
        if (b > 0) return RayHit3D.Miss;
        // The direction has unit length, so the quadratic reduces to t = -b - sqrt(b² - c). For
        // example, origin (0,0,-5), dir (0,0,1) and radius 1 give b = -5, c = 24 and a
        // discriminant of 1, so t = 4 at the point (0,0,-1).
        Int128 discriminant = (((Int128)b * b) >> 16) - c;
        // SqrtRawQ16 takes a long, so a discriminant wider than that counts as a miss.
        if (discriminant < 0 || discriminant > long.MaxValue) return RayHit3D.Miss;
        long t = -b - FixMath.SqrtRawQ16((long)discriminant);
        if (t < 0) t = 0;
        FixVec3 point = Along(origin, dir, t);
        return new RayHit3D(true, Fixed32.FromRaw(Narrow(t)), point, Unit(point - center, dir));
    }

    public static RayHit3D Obb(FixVec3 origin, FixVec3 dir, FixVec3 center, FixQuat orientation, FixVec3 half)
    {
        // The conjugate of a unit quaternion undoes its rotation, which brings the ray into box
        // space.
        FixQuat inverse = new FixQuat(-orientation.X, -orientation.Y, -orientation.Z, orientation.W);
        FixVec3 o = inverse.Rotate(origin - center);
        FixVec3 d = inverse.Rotate(dir);
        long tMin = 0, tMax = long.MaxValue;
        int enterAxis = -1, enterSign = 0;
        for (int axis = 0; axis < 3; axis++)
        {
            int oRaw = Component(o, axis), dRaw = Component(d, axis), hRaw = Component(half, axis);
            if (dRaw == 0)
            {
                if (oRaw < -hRaw || oRaw > hRaw) return RayHit3D.Miss;
                continue;
            }
            // The slab method works in Q16 raw units: (Δraw << 16) / dRaw is the distance to each
            // face. For example, o.x = -3, d.x = 1 and half 1 give t1 = 2 and t2 = 4, entering
            // through the -X face at distance 2.
            long t1 = (((long)-hRaw - oRaw) << 16) / dRaw;
            long t2 = (((long)hRaw - oRaw) << 16) / dRaw;
            int sign = -1; // entering through the -axis face
            if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1; }
            // tMin starts at 0, so only a face crossed ahead of the origin becomes the entry face.
            // If no slab sets it, every slab already contains the origin.
            if (t1 > tMin) { tMin = t1; enterAxis = axis; enterSign = sign; }
            if (t2 < tMax) tMax = t2;
            if (tMin > tMax) return RayHit3D.Miss;
        }
        if (enterAxis < 0) return Inside(origin, dir);
        FixVec3 local = new FixVec3(
            enterAxis == 0 ? Fixed32.FromInt(enterSign) : Fixed32.Zero,
            enterAxis == 1 ? Fixed32.FromInt(enterSign) : Fixed32.Zero,
            enterAxis == 2 ? Fixed32.FromInt(enterSign) : Fixed32.Zero);
        return new RayHit3D(true, Fixed32.FromRaw(Narrow(tMin)), Along(origin, dir, tMin), orientation.Rotate(local));
    }

    /// <summary>Capsule whose segment runs along the body's local Y axis, ±<paramref name="halfHeight"/>.</summary>
    public static RayHit3D Capsule(FixVec3 origin, FixVec3 dir, FixVec3 center, FixQuat orientation,
        Fixed32 radius, Fixed32 halfHeight)
    {
        FixVec3 axis = orientation.Rotate(new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero));
        FixVec3 p0 = center - axis * halfHeight;
        FixVec3 p1 = center + axis * halfHeight;
        FixVec3 m = origin - center;
        Fixed32 along = m.Dot(axis);
        FixVec3 mPerp = m - axis * along;
        long rSq = ((long)radius.Raw * radius.Raw) >> 16;
        // This tests only the cylinder part. An origin inside an end cap is caught by the Sphere
        // calls below, which return a zero-distance hit.
        if (Fixed32.Abs(along) <= halfHeight && FixMath.LengthSquaredRaw(mPerp) <= rSq)
            return Inside(origin, dir);

        RayHit3D best = RayHit3D.Miss;
        FixVec3 dPerp = dir - axis * dir.Dot(axis);
        long a = FixMath.LengthSquaredRaw(dPerp);
        // When a is 0 the ray runs parallel to the axis, so only the caps can be hit.
        if (a > 0)
        {
            long b = FixMath.DotRaw(mPerp, dPerp);
            long c = FixMath.LengthSquaredRaw(mPerp) - rSq;
            Int128 discriminant = (((Int128)b * b) >> 16) - (((Int128)a * c) >> 16);
            if (discriminant >= 0 && discriminant <= long.MaxValue)
            {
                // This solves a·t² + 2b·t + c = 0 for the nearer root. It divides by a because
                // dPerp is not a unit vector.
                long t = ((-b - FixMath.SqrtRawQ16((long)discriminant)) << 16) / a;
                if (t >= 0)
                {
                    FixVec3 point = Along(origin, dir, t);
                    Fixed32 s = (point - center).Dot(axis);
                    // A side hit counts only between the segment ends. Beyond them, the cap
                    // spheres decide.
                    if (Fixed32.Abs(s) <= halfHeight)
                        best = new RayHit3D(true, Fixed32.FromRaw(Narrow(t)), point, Unit(point - (center + axis * s), dir));
                }
            }
        }
        // Nearer replaces the current best only on a strictly smaller distance, so on a tie the
        // side hit wins over p0, and p0 wins over p1.
        best = Nearer(best, Sphere(origin, dir, p0, radius));
        return Nearer(best, Sphere(origin, dir, p1, radius));
    }

    /// <summary>Convex hull given by its exact local planes (outward normals), at a world transform.</summary>
    public static RayHit3D Convex(FixVec3 origin, FixVec3 dir, FixVec3 center, FixQuat orientation, ConvexPlane3D[] planes)
    {
        if (planes == null || planes.Length == 0) return RayHit3D.Miss;
        FixQuat inverse = new FixQuat(-orientation.X, -orientation.Y, -orientation.Z, orientation.W);
        FixVec3 o = inverse.Rotate(origin - center);
        FixVec3 d = inverse.Rotate(dir);
        long tMin = 0, tMax = long.MaxValue;
        int enter = -1;
        for (int k = 0; k < planes.Length; k++)
        {
            ConvexPlane3D plane = planes[k];
            // Exact plane terms against raw coordinates: value > Offset lies outside.
            Int128 distance = plane.X * o.X.Raw + plane.Y * o.Y.Raw + plane.Z * o.Z.Raw - plane.Offset;
            Int128 rate = plane.X * d.X.Raw + plane.Y * d.Y.Raw + plane.Z * d.Z.Raw;
            if (rate == 0)
            {
                if (distance > 0) return RayHit3D.Miss;
                continue;
            }
            // Distance and rate carry the same plane scale, so their ratio times 65536 is the Q16
            // raw hit distance, clamped into the long range.
            Int128 wide = -distance * 65536 / rate;
            long t = wide > long.MaxValue ? long.MaxValue : wide < long.MinValue ? long.MinValue : (long)wide;
            if (rate < 0)
            {
                // A negative rate means the ray enters through this face. The second test records
                // an outside face whose entry distance rounds down to 0 or below, so that an
                // origin outside is never reported as inside.
                if (t > tMin || (enter < 0 && distance > 0)) { tMin = Math.Max(t, 0); enter = k; }
            }
            else if (t < tMax) tMax = t;
            if (tMin > tMax) return RayHit3D.Miss;
        }
        // No entering face was recorded, so the origin lies inside every plane.
        if (enter < 0) return Inside(origin, dir);
        ConvexPlane3D hitPlane = planes[enter];
        FixVec3 normal = orientation.Rotate(new FixVec3(
            Fixed32.FromRaw(hitPlane.UnitX), Fixed32.FromRaw(hitPlane.UnitY), Fixed32.FromRaw(hitPlane.UnitZ)));
        return new RayHit3D(true, Fixed32.FromRaw(Narrow(tMin)), Along(origin, dir, tMin), normal);
    }

    private static RayHit3D Inside(FixVec3 origin, FixVec3 dir) => new(true, Fixed32.Zero, origin, -dir);

    private static RayHit3D Nearer(RayHit3D best, RayHit3D candidate)
        => candidate.Hit && (!best.Hit || candidate.Distance < best.Distance) ? candidate : best;

    /// <summary>
    /// Multiplies raw by raw and shifts right by 16 to get a Q16 product, then saturates each
    /// coordinate.
    /// </summary>
    private static FixVec3 Along(FixVec3 origin, FixVec3 dir, long tRaw)
        => new(Fixed32.FromRaw(Narrow(origin.X.Raw + ((dir.X.Raw * tRaw) >> 16))),
               Fixed32.FromRaw(Narrow(origin.Y.Raw + ((dir.Y.Raw * tRaw) >> 16))),
               Fixed32.FromRaw(Narrow(origin.Z.Raw + ((dir.Z.Raw * tRaw) >> 16))));

    /// <summary>
    /// A zero vector, such as a hit point at the sphere center, gets the reversed ray direction as
    /// its normal.
    /// </summary>
    private static FixVec3 Unit(FixVec3 v, FixVec3 dir)
        => TryNormalizeDirection(v, out FixVec3 unit) ? unit : -dir;

    private static int Component(FixVec3 v, int axis) => axis == 0 ? v.X.Raw : axis == 1 ? v.Y.Raw : v.Z.Raw;

    private static int Narrow(long raw) => raw > int.MaxValue ? int.MaxValue : raw < int.MinValue ? int.MinValue : (int)raw;
}
