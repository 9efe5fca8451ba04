using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// Result of an oriented-box separating axis contact query: the contact normal, the overlap depth,
/// and which kind of axis (and which box axes) produced it.
/// </summary>
internal readonly struct ObbSatContact3D
{
	public readonly FixVec3 Normal;
	public readonly Fixed32 Depth;
	public readonly ObbContactAxisKind3D AxisKind;
	/// <summary>
	/// Holds the index 0 to 2 of box A's face or edge, or -1 for a FaceB axis; AxisB is likewise -1
	/// for a FaceA axis.
	/// </summary>
	public readonly int AxisA;
	public readonly int AxisB;

	public ObbSatContact3D(FixVec3 normal, Fixed32 depth, ObbContactAxisKind3D axisKind, int axisA, int axisB)
	{
		Normal = normal;
		Depth = depth;
		AxisKind = axisKind;
		AxisA = axisA;
		AxisB = axisB;
	}
}
