using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>Joint flavours.</summary>
public enum JointType2D : byte
{
    /// <summary>Soft distance constraint holding two world anchors at a fixed separation.</summary>
    Distance,
    /// <summary>Hinge joint — anchors coincide and relative rotation is free.</summary>
    Revolute,
}
