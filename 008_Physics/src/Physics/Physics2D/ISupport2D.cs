using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// GJK support function for convex shapes.
/// </summary>
public interface ISupport2D
{
    /// <summary>Farthest point on the shape in world space along <paramref name="direction"/>.</summary>
    FixVec2 Support(FixVec2 direction);
}
