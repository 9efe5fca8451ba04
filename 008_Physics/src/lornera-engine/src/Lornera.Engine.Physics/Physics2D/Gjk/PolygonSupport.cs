/*
 * Supplies GJK with the vertex of a world-space polygon that lies farthest along a direction. It
 * scans every vertex and compares raw dot products in 64-bit; on ties the earliest vertex wins,
 * and the array needs at least one vertex.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>World-space polygon (CCW) for GJK/EPA support.</summary>
public readonly struct PolygonSupport : ISupport2D
{
    private readonly FixVec2[] _verts;

    public PolygonSupport(FixVec2[] worldVerts)
    {
        _verts = worldVerts;
    }

    public FixVec2 Support(FixVec2 d)
    {
        int best = 0;
        long bestDot = Dot(_verts[0], d);
        for (int i = 1; i < _verts.Length; i++)
        {
            long dot = Dot(_verts[i], d);
            if (dot > bestDot)
            {
                bestDot = dot;
                best = i;
            }
        }

        return _verts[best];
    }

    private static long Dot(FixVec2 v, FixVec2 d)
    {
        return ((long)v.X.Raw * d.X.Raw >> 16) + ((long)v.Y.Raw * d.Y.Raw >> 16);
    }
}
