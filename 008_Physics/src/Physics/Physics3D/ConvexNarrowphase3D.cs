/*
 * Result codes for 3D convex narrowphase: the SAT outcome, which kind of axis decided it, and the
 * GJK penetration status.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal enum ConvexSatResult3D : byte
{
    Invalid,
    Separated,
    Overlap,
}

internal enum ConvexSatAxisKind3D : byte
{
    Unsupported,
    FaceA,
    FaceB,
    Edge,
}

internal enum GjkPenetrationStatus3D : byte
{
    Separated,
    OverlapUnresolved,
    Resolved,
}
