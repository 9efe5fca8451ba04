/*
 * Immutable record of one contact between bodies A and B, carrying the contact normal, the
 * penetration depth and a sensor flag; IsSensor is false when the caller omits it.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// A contact between a pair of bodies.
/// </summary>
public readonly struct ContactEvent2D
{
    public readonly BodyId2D A;
    public readonly BodyId2D B;
    public readonly FixVec2  Normal;
    public readonly Fixed32  Penetration;

    public readonly bool IsSensor;

    public ContactEvent2D(BodyId2D a, BodyId2D b, FixVec2 normal, Fixed32 penetration, bool isSensor = false)
    {
        A           = a;
        B           = b;
        Normal      = normal;
        Penetration = penetration;
        IsSensor    = isSensor;
    }
}
