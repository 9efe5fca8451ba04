/*
 * Finds the support point of a capsule: the segment endpoint farthest along the direction, pushed
 * out by the radius along the normalized direction.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;
public readonly struct CapsuleSupport3D : ISupport3D
{
    private readonly FixVec3 _p0, _p1;
    private readonly Fixed32 _radius;

    public CapsuleSupport3D(FixVec3 p0, FixVec3 p1, Fixed32 radius)
    {
        _p0 = p0;
        _p1 = p1;
        _radius = radius;
    }

    public FixVec3 Support(FixVec3 d)
    {
        // When the two dots are equal, _p0 is chosen.
        FixVec3 a = FixMath.DotRaw(d, _p1) > FixMath.DotRaw(d, _p0) ? _p1 : _p0;
        // A zero direction skips normalizing and returns the bare endpoint.
        return FixMath.LengthSquaredRaw(d) == 0L
            ? a
            : a + d.Normalized() * _radius;
    }
}
