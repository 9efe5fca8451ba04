using System;
using System.Numerics;

namespace Lornera.Engine.Core;

/// <summary>Sphere volume.</summary>
public readonly struct BoundingSphere
{
    public readonly Vector3 Center;
    public readonly float Radius;

    /// <summary>
    /// A negative radius is clamped to 0, so callers can pass raw differences. The clamped sphere
    /// then reads as IsEmpty and is never culled.
    /// </summary>
    public BoundingSphere(Vector3 center, float radius)
    { Center = center; Radius = radius < 0f ? 0f : radius; }

    /// <summary>The enclosing sphere of an AABB (half-extent length radius).</summary>
    public static BoundingSphere FromAabb(in Aabb box)
        => new(box.Center, box.Extents.Length());

    /// <summary>Transform by a 3D matrix: center transformed, radius scaled by the matrix's max basis-vector length (conservative).</summary>
    public BoundingSphere Transform(in Matrix4x4 m)
    {
        Vector3 c = Vector3.Transform(Center, m);
        float sx = new Vector3(m.M11, m.M12, m.M13).Length();
        float sy = new Vector3(m.M21, m.M22, m.M23).Length();
        float sz = new Vector3(m.M31, m.M32, m.M33).Length();
        // Taking the largest axis scale keeps the sphere enclosing under non-uniform scale. For
        // example, scale (2,1,1) turns radius 3 into 6, which is wider than needed on Y and Z.
        float scale = sx > sy ? (sx > sz ? sx : sz) : (sy > sz ? sy : sz);
        return new BoundingSphere(c, Radius * scale);
    }

    /// <summary>True if the sphere has zero/negative radius (useless for culling).</summary>
    public bool IsEmpty => Radius <= 0f;
}

/// <summary>
/// View frustum: 6 planes (Gribb/Hartmann extraction from a view-projection).
/// Inward normals: a point is INSIDE a plane if plane.DotCoordinate(p) >= 0
/// (System.Numerics.Plane convention), and INSIDE the frustum if inside all 6.
/// </summary>
public readonly struct Frustum
{
    public readonly Plane Left, Right, Bottom, Top, Near, Far;

    private Frustum(Plane l, Plane r, Plane b, Plane t, Plane n, Plane f)
    { Left = l; Right = r; Bottom = b; Top = t; Near = n; Far = f; }

    /// <summary>Extract a frustum from a view-projection matrix (Gribb/Hartmann, normalized).</summary>
    public static Frustum FromViewProjection(in Matrix4x4 m)
    {
        // Each plane is normalized so that DotCoordinate gives a signed distance in world units.
        // The sphere test compares that distance directly with −r, which only holds while planes
        // stay normalized.
        Plane l = Plane.Normalize(new Plane(m.M14 + m.M11, m.M24 + m.M21, m.M34 + m.M31, m.M44 + m.M41));
        Plane r = Plane.Normalize(new Plane(m.M14 - m.M11, m.M24 - m.M21, m.M34 - m.M31, m.M44 - m.M41));
        Plane b = Plane.Normalize(new Plane(m.M14 + m.M12, m.M24 + m.M22, m.M34 + m.M32, m.M44 + m.M42));
        Plane t = Plane.Normalize(new Plane(m.M14 - m.M12, m.M24 - m.M22, m.M34 - m.M32, m.M44 - m.M42));
        // This assumes clip depth in [0,1]. A matrix mapping depth to [-1,1] would need w + z here
        // instead.
        Plane n = Plane.Normalize(new Plane(m.M13, m.M23, m.M33, m.M43)); // clip z in [0,1] → near plane = third column
        Plane f = Plane.Normalize(new Plane(m.M14 - m.M13, m.M24 - m.M23, m.M34 - m.M33, m.M44 - m.M43));
        return new Frustum(l, r, b, t, n, f);
    }

    /// <summary>
    /// Conservative sphere-frustum test: is the sphere inside (or
    /// straddling) all 6 half-spaces? Allocation-free and loop-free.
    /// </summary>
    public bool Intersects(in BoundingSphere s)
    {
        // Empty sphere: report visible so geometry is never wrongly dropped.
        if (s.IsEmpty) return true;
        Vector3 c = s.Center;
        float r = s.Radius;
        return Plane.DotCoordinate(Left, c) >= -r
            && Plane.DotCoordinate(Right, c) >= -r
            && Plane.DotCoordinate(Bottom, c) >= -r
            && Plane.DotCoordinate(Top, c) >= -r
            && Plane.DotCoordinate(Near, c) >= -r
            && Plane.DotCoordinate(Far, c) >= -r;
    }

    /// <summary>Conservative AABB-frustum test via the per-plane positive-vertex check. Loop-free.</summary>
    public bool Intersects(in Aabb box)
        => IsInsideOutward(Left, box) && IsInsideOutward(Right, box)
        && IsInsideOutward(Bottom, box) && IsInsideOutward(Top, box)
        && IsInsideOutward(Near, box) && IsInsideOutward(Far, box);

    // Tests the box corner farthest along the plane normal: if even that corner is behind the plane (dot<0), the whole box is outside.
    internal static bool IsInsideOutward(in Plane p, in Aabb b)
    {
        // Choosing Max wherever the normal component is non-negative gives the corner farthest
        // along the normal. Boxes lying outside near a frustum corner can still pass all six
        // planes.
        Vector3 v = new(p.Normal.X >= 0f ? b.Max.X : b.Min.X,
                        p.Normal.Y >= 0f ? b.Max.Y : b.Min.Y,
                        p.Normal.Z >= 0f ? b.Max.Z : b.Min.Z);
        return Plane.DotCoordinate(p, v) >= 0f;
    }
}
