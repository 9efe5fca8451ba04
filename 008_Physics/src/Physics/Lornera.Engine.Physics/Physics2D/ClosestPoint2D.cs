using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Closest-point queries (Ericson, RTCD §5.1). Computed in fixed-point integer arithmetic,
/// independent of floating-point ordering, so it is bit-stable across platforms.
/// </summary>
public static class ClosestPoint2D
{
    /// <summary>Closest point to <paramref name="p"/> on an axis-aligned box (per-axis clamp).</summary>
    public static FixVec2 OnAabb(FixVec2 p, FixVec2 min, FixVec2 max)
    {
        var x = Clamp(p.X, min.X, max.X);
        var y = Clamp(p.Y, min.Y, max.Y);
        return new FixVec2(x, y);
    }

    /// <summary>Closest point to <paramref name="p"/> on a rotated box (center/angle/half-extents).</summary>
    public static FixVec2 OnObb(FixVec2 p, FixVec2 center, Fixed32 angle, FixVec2 half)
    {
        // Work in the box's local axes: d = p - center; l = R(-angle)·d; clamp; R(angle)·l + center.
        var c = Fixed32.Cos(angle);
        var s = Fixed32.Sin(angle);
        var d = p - center;
        // Rotates d by -angle into the box's local frame, where the box is axis-aligned.
        var local = new FixVec2(d.X * c + d.Y * s, -d.X * s + d.Y * c);
        var cl = new FixVec2(Clamp(local.X, -half.X, half.X), Clamp(local.Y, -half.Y, half.Y));
        return new FixVec2(
            center.X + cl.X * c - cl.Y * s,
            center.Y + cl.X * s + cl.Y * c);
    }

    /// <summary>Closest point to <paramref name="p"/> on the finite segment <paramref name="a"/>–<paramref name="b"/>.</summary>
    public static FixVec2 OnSegment(FixVec2 p, FixVec2 a, FixVec2 b)
    {
        var ab = b - a;
        var denom = FixMath.DistanceSquaredRaw(a, b);
        // A zero-length segment has no direction, so a is returned and the division below is
        // avoided.
        if (denom <= 0) return a;
        // Each product is taken in long and shifted down 16 bits so the raw values do not
        // overflow.
        var tRaw = (((long)(p.X - a.X).Raw * ab.X.Raw) >> 16)
                 + (((long)(p.Y - a.Y).Raw * ab.Y.Raw) >> 16);
        // The result is shifted up 16 bits before dividing so t keeps its fraction; it is then
        // clamped to [0, One].
        tRaw = (tRaw << 16) / denom;
        if (tRaw < 0) tRaw = 0;
        else if (tRaw > Fixed32.One.Raw) tRaw = Fixed32.One.Raw;
        return a + ab * Fixed32.FromRaw((int)tRaw);
    }

    /// <summary>True if <paramref name="p"/> is inside or on the face of the AABB.</summary>
    public static bool Contains(FixVec2 p, FixVec2 min, FixVec2 max)
        => p.X.Raw >= min.X.Raw && p.X.Raw <= max.X.Raw
        && p.Y.Raw >= min.Y.Raw && p.Y.Raw <= max.Y.Raw;

    /// <summary>
    /// Distance from the capsule segment <paramref name="a"/>–<paramref name="b"/> (radius
    /// <paramref name="radius"/>) to the AABB, clamped at zero. See RTCD §5.1.9.
    /// </summary>
    public static Fixed32 CapsuleAabbDistance(
        FixVec2 a, FixVec2 b, Fixed32 radius, FixVec2 min, FixVec2 max,
        out FixVec2 boxPoint, out FixVec2 segPoint)
    {
        segPoint = (a + b) * Fixed32.Half;
        boxPoint = OnAabb(segPoint, min, max);
        // Alternates between the two closest points until the segment point stops changing. After
        // 8 rounds the last pair is used as it stands.
        for (var i = 0; i < 8; i++)
        {
            var sp = OnSegment(boxPoint, a, b);
            if (sp.X.Raw == segPoint.X.Raw && sp.Y.Raw == segPoint.Y.Raw) break;
            segPoint = sp;
            boxPoint = OnAabb(segPoint, min, max);
        }
        var d = FixMath.Distance(segPoint, boxPoint) - radius;
        // Overlapping shapes return zero, so this gives no penetration depth.
        return d.Raw < 0 ? Fixed32.Zero : d;
    }

    private static Fixed32 Clamp(Fixed32 v, Fixed32 lo, Fixed32 hi)
        => v.Raw < lo.Raw ? lo : (v.Raw > hi.Raw ? hi : v);
}
