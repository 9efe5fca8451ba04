/*
 * Returns the stored world-space vertex with the largest dot product against the direction, found
 * by a linear scan.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;
public readonly struct HullSupport3D : ISupport3D
{
    private readonly FixVec3[] _verts;

    public HullSupport3D(FixVec3[] worldVerts) => _verts = worldVerts;

    public FixVec3 Support(FixVec3 d)
    {
        int best = 0;
        // At least one vertex is needed. Starting at index 0 with a strict > keeps the lowest
        // index on ties.
        long bestDot = FixMath.DotRaw(_verts[0], d);
        for (int i = 1; i < _verts.Length; i++)
        {
            long dot = FixMath.DotRaw(_verts[i], d);
            if (dot > bestDot) { bestDot = dot; best = i; }
        }
        return _verts[best];
    }
}
