using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// GJK support function for convex shapes.
/// </summary>
public interface ISupport3D
{
    /// <summary>Farthest point on the shape in world space along <paramref name="direction"/>.</summary>
    FixVec3 Support(FixVec3 direction);
}
