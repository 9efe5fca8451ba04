/*
 * Declares an immutable record carrying a contact normal, a Fixed32 depth, an axis-kind tag and
 * two integer axis indices; it only stores values.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal readonly struct ConvexSatContact3D
{
    public readonly FixVec3 Normal;
    public readonly Fixed32 Depth;
    public readonly ConvexSatAxisKind3D AxisKind;
    public readonly int AxisA;
    public readonly int AxisB;

    public ConvexSatContact3D(FixVec3 normal, Fixed32 depth, ConvexSatAxisKind3D axisKind, int axisA, int axisB)
    {
        Normal = normal;
        Depth = depth;
        AxisKind = axisKind;
        AxisA = axisA;
        AxisB = axisB;
    }
}
