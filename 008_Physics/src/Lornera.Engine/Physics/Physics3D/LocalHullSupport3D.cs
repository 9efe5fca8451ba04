/*
 * Gives the support point of a hull held in local coordinates: each query rotates every vertex by
 * the orientation and offsets the best one by the center. TryCreate checks up front that every
 * rotation and every center sum stays within the 32-bit raw range, so Support can ignore
 * TryRotate's result. The constructor is private, so other code builds instances through
 * TryCreate.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal readonly struct LocalHullSupport3D : ISupport3D
{
    private readonly FixVec3[] _vertices;
    private readonly FixVec3 _center;
    private readonly FixQuat _orientation;

    private LocalHullSupport3D(FixVec3[] vertices, FixVec3 center, FixQuat orientation)
    {
        _vertices = vertices;
        _center = center;
        _orientation = orientation;
    }

    public static bool TryCreate(
        FixVec3[] vertices, FixVec3 center, FixQuat orientation,
        out LocalHullSupport3D support)
    {
        // Null or empty input yields false and a default support.
        if (vertices == null || vertices.Length == 0) { support = default; return false; }
        for (int i = 0; i < vertices.Length; i++)
        {
            FixVec3 r;
            // A vertex fails if its rotation overflows, or if adding the center to the rotated
            // vertex would overflow.
            if (!TryRotate(orientation, vertices[i], out r) || !CanAdd(center, r))
            { support = default; return false; }
        }
        support = new LocalHullSupport3D(vertices, center, orientation);
        return true;
    }

    /// <summary>Rotated hull vertex farthest along <paramref name="direction"/> (lowest index on ties),
    /// offset by the center. Every rotation and sum was checked to fit in <see cref="TryCreate"/>.</summary>
    public FixVec3 Support(FixVec3 direction)
    {
        FixVec3 best = default;
        // long.MinValue ensures the first vertex always replaces the default.
        long bestDot = long.MinValue;
        for (int i = 0; i < _vertices.Length; i++)
        {
            // The rotation is redone for every vertex on each call; nothing is cached.
            TryRotate(_orientation, _vertices[i], out FixVec3 rotated);
            long dot = FixMath.DotRaw(rotated, direction);
            if (dot > bestDot) { bestDot = dot; best = rotated; }
        }
        return _center + best;
    }

    /// <summary>
    /// Each component is summed in long, so an overflow past the int range is detected rather than
    /// wrapped.
    /// </summary>
    private static bool CanAdd(FixVec3 l, FixVec3 r) =>
        IsRaw((long)l.X.Raw + r.X.Raw) &&
        IsRaw((long)l.Y.Raw + r.Y.Raw) &&
        IsRaw((long)l.Z.Raw + r.Z.Raw);

    /// <summary>
    /// Rotates v by the quaternion as v + w*t + q×t, where t = 2(q×v) and q is the quaternion's
    /// vector part. The work is done on raw values with 16 fraction bits, and each intermediate is
    /// checked to fit in an int.
    /// </summary>
    internal static bool TryRotate(FixQuat o, FixVec3 v, out FixVec3 rotated)
    {
        // Computes q×v component by component.
        long qxvX = MulRaw(o.Y.Raw, v.Z.Raw) - MulRaw(o.Z.Raw, v.Y.Raw);
        long qxvY = MulRaw(o.Z.Raw, v.X.Raw) - MulRaw(o.X.Raw, v.Z.Raw);
        long qxvZ = MulRaw(o.X.Raw, v.Y.Raw) - MulRaw(o.Y.Raw, v.X.Raw);
        int nx, ny, nz;
        // Forms t = 2(q×v). Both each difference and its doubling must fit in an int.
        if (!IsRaw(qxvX) || !IsRaw(qxvY) || !IsRaw(qxvZ) ||
            !TryRaw(qxvX * 2L, out nx) || !TryRaw(qxvY * 2L, out ny) || !TryRaw(qxvZ * 2L, out nz))
        { rotated = default; return false; }

        // Computes the w*t terms.
        long wx = MulRaw(nx, o.W.Raw);
        long wy = MulRaw(ny, o.W.Raw);
        long wz = MulRaw(nz, o.W.Raw);
        // Computes the cross product q×t.
        long crx = MulRaw(o.Y.Raw, nz) - MulRaw(o.Z.Raw, ny);
        long cry = MulRaw(o.Z.Raw, nx) - MulRaw(o.X.Raw, nz);
        long crz = MulRaw(o.X.Raw, ny) - MulRaw(o.Y.Raw, nx);

        int outX, outY, outZ, outNx, outNy, outNz;
        // Each sum is taken in long, then narrowed only if it fits: first v + w*t, then adding
        // q×t.
        if (!IsRaw(wx) || !IsRaw(wy) || !IsRaw(wz) ||
            !IsRaw(crx) || !IsRaw(cry) || !IsRaw(crz) ||
            !TryRaw(v.X.Raw + wx, out outX) ||
            !TryRaw(v.Y.Raw + wy, out outY) ||
            !TryRaw(v.Z.Raw + wz, out outZ) ||
            !TryRaw(outX + crx, out outNx) ||
            !TryRaw(outY + cry, out outNy) ||
            !TryRaw(outZ + crz, out outNz))
        { rotated = default; return false; }

        rotated = new FixVec3(
            Fixed32.FromRaw(outNx), Fixed32.FromRaw(outNy), Fixed32.FromRaw(outNz));
        return true;
    }

    /// <summary>
    /// Multiplies in 64 bits and shifts out 16 fraction bits. For example, 1.5 (98304) × 2.0
    /// (131072) gives 196608, which is 3.0. The arithmetic shift rounds toward negative infinity.
    /// </summary>
    private static long MulRaw(int left, int right) => ((long)left * right) >> 16;

    private static bool TryRaw(long value, out int raw)
    {
        if (!IsRaw(value)) { raw = 0; return false; }
        raw = (int)value;
        return true;
    }

    /// <summary>
    /// Checks that a value fits in the int range.
    /// </summary>
    private static bool IsRaw(long value) => value >= int.MinValue && value <= int.MaxValue;
}
