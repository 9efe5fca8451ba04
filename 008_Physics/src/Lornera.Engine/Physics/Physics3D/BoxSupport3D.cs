/*
 * Finds the support point of an oriented box: the center plus each axis times its half extent,
 * with each half extent's sign chosen to match the query direction. Aabb builds a box on the unit
 * world axes.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;
public readonly struct BoxSupport3D : ISupport3D
{
    private readonly FixVec3 _c, _ax, _ay, _az;
    private readonly Fixed32 _hx, _hy, _hz;

    public BoxSupport3D(FixVec3 center, FixVec3 axisX, FixVec3 axisY, FixVec3 axisZ, FixVec3 halfExtents)
    {
        _c = center;
        _ax = axisX;
        _ay = axisY;
        _az = axisZ;
        _hx = halfExtents.X;
        _hy = halfExtents.Y;
        _hz = halfExtents.Z;
    }

    public static BoxSupport3D Aabb(FixVec3 center, FixVec3 halfExtents) =>
        new BoxSupport3D(center,
            new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero),
            new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero),
            new FixVec3(Fixed32.Zero, Fixed32.Zero, Fixed32.One),
            halfExtents);

    public FixVec3 Support(FixVec3 d)
    {
        // A zero dot product picks the positive half extent, so a zero direction returns the
        // corner c + ax*hx + ay*hy + az*hz.
        return _c
            + _ax * (FixMath.DotRaw(d, _ax) >= 0L ? _hx : -_hx)
            + _ay * (FixMath.DotRaw(d, _ay) >= 0L ? _hy : -_hy)
            + _az * (FixMath.DotRaw(d, _az) >= 0L ? _hz : -_hz);
    }
}
