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
}
