/*
 * Immutable result of one raycast hit: the body struck, the hit point and surface normal, the
 * fraction along the ray, and an integer user value.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>A single raycast hit (fixed-point).</summary>
public readonly struct RaycastHit2D
{
    public readonly BodyId2D Body;
    public readonly FixVec2  Point;
    public readonly FixVec2  Normal;
    public readonly Fixed32  Fraction;
    public readonly int      UserData;

    /// <summary>
    /// Returns Fraction unchanged, so Distance and Fraction always read the same value.
    /// </summary>
    public Fixed32 Distance => Fraction;

    public RaycastHit2D(BodyId2D body, FixVec2 point, FixVec2 normal, Fixed32 fraction, int userData)
    {
        Body     = body;
        Point    = point;
        Normal   = normal;
        Fraction = fraction;
        UserData = userData;
    }
}
