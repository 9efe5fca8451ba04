using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// Sphere support function. Deterministically returns the center for the
/// zero direction instead of normalizing it.
/// </summary>
public readonly struct SphereSupport3D : ISupport3D
{
    private readonly FixVec3 _center;
    private readonly Fixed32 _radius;

    public SphereSupport3D(FixVec3 center, Fixed32 radius)
    {
        _center = center;
        _radius = radius;
    }

    public FixVec3 Support(FixVec3 d)
    {
        if (FixMath.LengthSquaredRaw(d) == 0)
            return _center;
        // A zero radius always yields the center. Otherwise the point lies radius along the
        // normalized direction of d.
        return _center + d.Normalized() * _radius;
    }
}
