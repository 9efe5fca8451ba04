using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

internal struct ContactPoint2D
{
    public FixVec2 Position;
    public Fixed32 Separation; // negative when overlapping
}

internal struct Manifold2D
{
    public FixVec2 Normal;   // points from A to B
    /// <summary>
    /// Only the first Count of P0 and P1 are meaningful, so there are at most two.
    /// </summary>
    public int Count;
    public ContactPoint2D P0;
    public ContactPoint2D P1;
}
