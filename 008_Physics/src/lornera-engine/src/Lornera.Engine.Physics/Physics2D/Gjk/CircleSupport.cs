/*
 * Gives GJK the farthest point of a circle in a direction: the centre moved by the radius along
 * the normalized direction, so only the direction's angle matters, not its length.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

public readonly struct CircleSupport : ISupport2D
{
    private readonly FixVec2 _center;
    private readonly Fixed32 _radius;

    public CircleSupport(FixVec2 center, Fixed32 radius)
    {
        _center = center;
        _radius = radius;
    }

    public FixVec2 Support(FixVec2 direction)
    {
        FixVec2 unit = FixMath.Normalize(direction);
        return _center + unit * _radius;
    }
}
