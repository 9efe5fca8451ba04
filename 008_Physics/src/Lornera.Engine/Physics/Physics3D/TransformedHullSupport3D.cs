/*
 * Gives the support point of a hull held in local coordinates. Each query rotates every vertex
 * with FixQuat.Rotate and offsets the winning vertex by the center. No range checks are made here.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal readonly struct TransformedHullSupport3D : ISupport3D
{
    private readonly FixVec3[] _vertices;
    private readonly FixVec3 _center;
    private readonly FixQuat _orientation;

    public TransformedHullSupport3D(FixVec3[] vertices, FixVec3 center, FixQuat orientation)
    {
        _vertices = vertices;
        _center = center;
        _orientation = orientation;
    }

    /// <summary>World-space hull vertex farthest along <paramref name="direction"/> (lowest index on ties).</summary>
    public FixVec3 Support(FixVec3 direction)
    {
        FixVec3 best = default;
        // long.MinValue lets the first vertex replace the default. An empty array returns just
        // _center.
        long bestDot = long.MinValue;
        for (int i = 0; i < _vertices.Length; i++)
        {
            // The rotation is redone for every vertex on each call; nothing is cached.
            FixVec3 rotated = _orientation.Rotate(_vertices[i]);
            long dot = FixMath.DotRaw(rotated, direction);
            if (dot > bestDot) { bestDot = dot; best = rotated; }
        }
        return _center + best;
    }
}
