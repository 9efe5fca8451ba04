namespace Lornera.Engine.Physics.Physics3D;

/// <summary>Collision shape kinds with deterministic narrow-phase algorithms in 3D.</summary>
public enum ShapeType3D : byte
{
    /// <summary>
    /// Values run 0 to 3 in declaration order, and no member aliases another.
    /// </summary>
    Sphere,
    Box,
    Convex,
    /// <summary>Capsule (segment swept by radius): closest-segment support, not SAT.</summary>
    Capsule,
}
