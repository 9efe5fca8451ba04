using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Ray tests against single 2D shapes. The direction is a unit vector (see
/// <see cref="TryNormalizeDirection"/>); distances are measured along it. A ray starting inside a
/// shape hits at distance zero with the normal facing back along the ray.
/// </summary>
internal static class RayCast2D
{
    /// <summary>Unit vector along <paramref name="direction"/>; false for the zero vector.</summary>
    public static bool TryNormalizeDirection(FixVec2 direction, out FixVec2 unit)
    {
        if (FixMath.LengthSquaredRaw(direction) == 0)
        {
            unit = FixVec2.Zero;
            return false;
        }
        unit = FixMath.Normalize(direction);
        return FixMath.LengthSquaredRaw(unit) != 0;
    }

    public static bool Circle(FixVec2 origin, FixVec2 dir, FixVec2 center, Fixed32 radius,
        out Fixed32 distance, out FixVec2 normal)
    {
        FixVec2 m = origin - center;
        long b = FixMath.DotRaw(m, dir);
        long c = FixMath.LengthSquaredRaw(m) - (((long)radius.Raw * radius.Raw) >> 16);
        if (c <= 0) return Inside(dir, out distance, out normal);
        distance = Fixed32.Zero;
        normal = FixVec2.Zero;
        if (b > 0) return false;
        System.Int128 discriminant = ((System.Int128)b * b >> 16) - c;
        if (discriminant < 0 || discriminant > long.MaxValue) return false;
        long t = -b - FixMath.SqrtRawQ16((long)discriminant);
        if (t < 0) t = 0;
        distance = Fixed32.FromWideRaw(t);
        normal = FixMath.Direction(center, Along(origin, dir, distance));
        return true;
    }

    /// <summary>Convex polygon (CCW, outward normals) placed by <paramref name="xf"/>: clips the
    /// ray against every edge's half-plane.</summary>
    public static bool Polygon(FixVec2 origin, FixVec2 dir, Shape2D poly, in Transform2D xf,
        out Fixed32 distance, out FixVec2 normal)
    {
        distance = Fixed32.Zero;
        normal = FixVec2.Zero;
        FixVec2 o = xf.InvRotate(origin - xf.P);
        FixVec2 d = xf.InvRotate(dir);
        long lower = 0, upper = long.MaxValue;
        int entered = -1;
        for (int i = 0; i < poly.Verts.Length; i++)
        {
            long numerator = FixMath.DotRaw(poly.Normals[i], poly.Verts[i] - o);
            long denominator = FixMath.DotRaw(poly.Normals[i], d);
            if (denominator == 0)
            {
                if (numerator < 0) return false;
                continue;
            }
            long t = (numerator << 16) / denominator;
            if (denominator < 0 && t > lower) { lower = t; entered = i; }
            else if (denominator > 0 && t < upper) upper = t;
            if (upper < lower) return false;
        }
        if (entered < 0) return Inside(dir, out distance, out normal); // inside every edge's half-plane
        distance = Fixed32.FromWideRaw(lower);
        normal = xf.Rotate(poly.Normals[entered]);
        return true;
    }

    /// <summary>Capsule: the segment <paramref name="a"/>–<paramref name="b"/> swept by <paramref name="radius"/>.</summary>
    public static bool Capsule(FixVec2 origin, FixVec2 dir, FixVec2 a, FixVec2 b, Fixed32 radius,
        out Fixed32 distance, out FixVec2 normal)
    {
        FixVec2 u = FixMath.Direction(a, b);
        if (u == FixVec2.Zero) return Circle(origin, dir, a, radius, out distance, out normal);
        FixVec2 v = u.Perpendicular();
        Fixed32 length = FixMath.Distance(a, b);
        FixVec2 rel = origin - a;
        Fixed32 ox = rel.Dot(u), oy = rel.Dot(v);
        Fixed32 dx = dir.Dot(u), dy = dir.Dot(v);
        if (ox.Raw >= 0 && ox <= length && Fixed32.Abs(oy) <= radius)
            return Inside(dir, out distance, out normal);

        bool hit = false;
        distance = Fixed32.MaxValue;
        normal = FixVec2.Zero;
        // Flat sides y = ±radius in the capsule frame, entered from outside.
        if (dy.Raw != 0 && Fixed32.Abs(oy) > radius)
        {
            Fixed32 side = oy.Raw > 0 ? radius : -radius;
            long t = (((long)side.Raw - oy.Raw) << 16) / dy.Raw;
            long x = ox.Raw + ((t * dx.Raw) >> 16);
            if (t >= 0 && x >= 0 && x <= length.Raw)
            {
                hit = true;
                distance = Fixed32.FromWideRaw(t);
                normal = oy.Raw > 0 ? v : -v;
            }
        }
        // Rounded ends.
        if (Circle(origin, dir, a, radius, out Fixed32 ta, out FixVec2 na) && ta < distance)
        {
            hit = true; distance = ta; normal = na;
        }
        if (Circle(origin, dir, b, radius, out Fixed32 tb, out FixVec2 nb) && tb < distance)
        {
            hit = true; distance = tb; normal = nb;
        }
        return hit;
    }

    public static FixVec2 Along(FixVec2 origin, FixVec2 dir, Fixed32 distance) => origin + dir * distance;

    private static bool Inside(FixVec2 dir, out Fixed32 distance, out FixVec2 normal)
    {
        distance = Fixed32.Zero;
        normal = -dir;
        return true;
    }
}
