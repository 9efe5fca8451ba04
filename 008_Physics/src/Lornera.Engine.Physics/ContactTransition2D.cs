/*
 * Immutable record of a contact between bodies A and B that adds a ContactPhase to the same
 * normal, penetration and sensor fields that ContactEvent2D holds.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// A contact entry/exit record.
/// </summary>
public readonly struct ContactTransition2D
{
    public readonly BodyId2D     A;
    public readonly BodyId2D     B;
    public readonly FixVec2      Normal;
    public readonly Fixed32      Penetration;
    public readonly ContactPhase Phase;
    public readonly bool         IsSensor;

    /// <summary>
    /// Unlike the ContactEvent2D constructor, isSensor has no default here and must always be
    /// passed.
    /// </summary>
    public ContactTransition2D(BodyId2D a, BodyId2D b, FixVec2 normal, Fixed32 penetration,
        ContactPhase phase, bool isSensor)
    {
        A           = a;
        B           = b;
        Normal      = normal;
        Penetration = penetration;
        Phase       = phase;
        IsSensor    = isSensor;
    }
}
