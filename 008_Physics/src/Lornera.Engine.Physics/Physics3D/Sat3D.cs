using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// The 15-axis separating axis theorem (SAT) collision detection for oriented boxes, using pure
/// integer / fixed-point arithmetic. The 15 axes are: 3 face normals of box A, 3 face normals of
/// box B, and the 9 pairwise cross products of their edge directions.
/// </summary>
public static class Sat3D
{
	/// <summary>
	/// Returns <c>true</c> when two oriented boxes (each given by center, half-extents, and orientation)
	/// overlap, and <c>false</c> when the 15 tested axes find at least one separating axis.
	/// </summary>
	/// <remarks>
	/// Tests the 3 face normals of A, the 3 face normals of B, and the 9 pairwise edge cross products
	/// (15 axes total), with early exit on the first found separation. Every test is an exact 128-bit
	/// projection: on each axis <c>L</c> with box A edges <c>u0, u1, u2</c>, box B edges <c>v0, v1, v2</c>
	/// and center delta <c>d</c>,
	/// <code>
	/// rA = |L.u0| * halfA.X + |L.u1| * halfA.Y + |L.u2| * halfA.Z   // box A radius on L
	/// rB = |L.v0| * halfB.X + |L.v1| * halfB.Y + |L.v2| * halfB.Z   // box B radius on L
	/// overlap = rA + rB - |L . d|
	/// overlap &gt;= 0   -&gt; the axis intervals overlap on L
	/// </code>
	/// All products are 128-bit, so no overflow occurs over the full range of fixed-point centers and
	/// half-extents, and there is no iteration cap. Because the axis is unnormalized, testing <c>L</c>
	/// or a multiple of it changes only overall scale, never the verdict.
	/// </remarks>
	/// <param name="centerA">Center of the first box.</param>
	/// <param name="halfA">Half-extents (radii) of the first box, indexed like <c>FixVec3</c> components.</param>
	/// <param name="orientA">Orientation of the first box.</param>
	/// <param name="centerB">Center of the second box.</param>
	/// <param name="halfB">Half-extents (radii) of the second box.</param>
	/// <param name="orientB">Orientation of the second box.</param>
	/// <returns><c>true</c> if no separating axis exists (the boxes intersect); otherwise <c>false</c>.</returns>
	public static bool ObbIntersect(
		FixVec3 centerA, FixVec3 halfA, FixQuat orientA,
		FixVec3 centerB, FixVec3 halfB, FixQuat orientB)
	{
		// Stack buffers keep the test allocation-free; BuildWideFrame fills them for each box.
		Span<FixVec3> edgesA = stackalloc FixVec3[3];
		Span<FixVec3> edgesB = stackalloc FixVec3[3];
		Span<WideAxis> facesA = stackalloc WideAxis[3];
		Span<WideAxis> facesB = stackalloc WideAxis[3];
		BuildWideFrame(orientA, edgesA, facesA);
		BuildWideFrame(orientB, edgesB, facesB);
		// CenterDelta holds centerB - centerA in raw units.
		CenterDelta delta = new CenterDelta(centerA, centerB);

		for (int i = 0; i < 3; i++)
		{
			// Face normals are exact products of orthonormal fixed-point bases. Keep them unnormalized:
			// scaling all axes by the same positive constant does not change their disjointness verdict.
			if (OverlapNumerator(delta, facesA[i], halfA, edgesA, halfB, edgesB) < 0)
				return false;
		}

		for (int i = 0; i < 3; i++)
		{
			if (OverlapNumerator(delta, facesB[i], halfA, edgesA, halfB, edgesB) < 0)
				return false;
		}

		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				WideAxis axis = WideAxis.Cross(edgesA[i], edgesB[j]);
				// A zero cross product from parallel edges projects everything to zero and cannot
				// separate, so it is skipped.
				if (!axis.IsZero && OverlapNumerator(delta, axis, halfA, edgesA, halfB, edgesB) < 0)
					return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Detects overlap between two oriented boxes and returns the world-space normal pointing along the
	/// minimum-translation axis, plus the depth (the overlap along that axis).
	/// </summary>
	/// <remarks>
	/// The same 15 SAT axes as <see cref="ObbIntersect"/>, but the selected axis is normalized and the
	/// fully accumulated overlap is returned. Touching boxes (zero overlap on some axis) report no
	/// contact. For contact clipping the selected normal must NOT jitter — differing normals between
	/// consecutive samples produce a jittering contact manifold.
	///
	/// Axes with equal depth are tie-broken by axis kind (face normals before edge-edge axes), then by
	/// the sign-canonical normalized axis, then by a body-order rank, so the chosen normal is
	/// deterministic and different machines always agree. An edge-edge axis nearly parallel to a face
	/// normal only replaces the best face axis when its depth is smaller by more than
	/// <c>EdgeFaceBiasRaw</c> raw units.
	///
	/// Like <see cref="ObbIntersect"/>, this is the exact 128-bit test with no iteration cap.
	/// </remarks>
	/// <param name="centerA">Center of the first box.</param>
	/// <param name="halfA">Half-extents of the first box.</param>
	/// <param name="orientA">Orientation of the first box.</param>
	/// <param name="centerB">Center of the second box.</param>
	/// <param name="halfB">Half-extents of the second box.</param>
	/// <param name="orientB">Orientation of the second box.</param>
	/// <param name="normal">
	/// Output: unit normal pointing from A toward B along the deterministically selected minimum
	/// separating axis.
	/// </param>
	/// <param name="depth">
	/// Output: the overlap depth, computed by projecting both boxes onto the chosen normal and summing
	/// the radii minus the absolute center distance (at least one raw unit).
	/// </param>
	/// <returns><c>true</c> if the boxes overlap (no separating axis); otherwise <c>false</c>.</returns>
	public static bool ObbContact(
		FixVec3 centerA, FixVec3 halfA, FixQuat orientA,
		FixVec3 centerB, FixVec3 halfB, FixQuat orientB,
		out FixVec3 normal, out Fixed32 depth)
	{
		if (!ObbContactDetailed(
			centerA, halfA, orientA,
			centerB, halfB, orientB,
			out ObbSatContact3D contact))
		{
			normal = default;
			depth = Fixed32.Zero;
			return false;
		}

		normal = contact.Normal;
		depth = contact.Depth;
		return true;
	}

	internal static bool ObbContactDetailed(
		FixVec3 centerA, FixVec3 halfA, FixQuat orientA,
		FixVec3 centerB, FixVec3 halfB, FixQuat orientB,
		out ObbSatContact3D contact)
	{
		contact = default;
		Span<FixVec3> edgesA = stackalloc FixVec3[3];
		Span<FixVec3> edgesB = stackalloc FixVec3[3];
		Span<WideAxis> facesA = stackalloc WideAxis[3];
		Span<WideAxis> facesB = stackalloc WideAxis[3];
		BuildWideFrame(orientA, edgesA, facesA);
		BuildWideFrame(orientB, edgesB, facesB);
		CenterDelta delta = new CenterDelta(centerA, centerB);
		// Lexicographic order of the two bodies' raw fields. It decides the face reference ranks
		// and the normal's sign when the center delta is perpendicular to the chosen axis.
		int comparedBodies = CompareBody(centerA, halfA, orientA, centerB, halfB, orientB);

		// A bestLength of zero marks that no candidate has been taken yet.
		Int128 bestNumerator = 0;
		UInt128 bestLength = 0;
		WideAxis bestAxis = default;
		AxisOrder bestOrder = default;
		ObbContactAxisKind3D bestKind = ObbContactAxisKind3D.FaceA;
		int bestAxisA = -1;
		int bestAxisB = -1;

		for (int i = 0; i < 3; i++)
		{
			// Face A gets rank 0 when A sorts at or before B, so on an exact tie with a coplanar
			// face of B, the face of the lower-sorting body wins.
			if (!Consider(
				delta,
				facesA[i],
				halfA,
				edgesA,
				halfB,
				edgesB,
				ObbContactAxisKind3D.FaceA,
				axisA: i,
				axisB: -1,
				referenceRank: comparedBodies > 0 ? 1 : 0,
				redundantWithFace: false,
				faceBiasOverlap: 0,
				faceBiasLength: 0,
				ref bestNumerator,
				ref bestLength,
				ref bestAxis,
				ref bestOrder,
				ref bestKind,
				ref bestAxisA,
				ref bestAxisB))
			{
				// Zero or negative overlap on any axis means the boxes are separated or only
				// touching, which ends the query with no contact.
				return false;
			}
		}

		for (int i = 0; i < 3; i++)
		{
			// These ranks mirror face A's: B's faces get rank 0 only when A sorts after B.
			if (!Consider(
				delta,
				facesB[i],
				halfA,
				edgesA,
				halfB,
				edgesB,
				ObbContactAxisKind3D.FaceB,
				axisA: -1,
				axisB: i,
				referenceRank: comparedBodies <= 0 ? 1 : 0,
				redundantWithFace: false,
				faceBiasOverlap: 0,
				faceBiasLength: 0,
				ref bestNumerator,
				ref bestLength,
				ref bestAxis,
				ref bestOrder,
				ref bestKind,
				ref bestAxisA,
				ref bestAxisB))
			{
				return false;
			}
		}

		// Snapshot of the best face axis, taken before any edge axis can replace it. The edge-face
		// bias always compares against this snapshot, never against a later edge winner.
		Int128 faceBiasNumerator = bestNumerator;
		UInt128 faceBiasLength = bestLength;
		for (int i = 0; i < 3; i++)
		{
			for (int j = 0; j < 3; j++)
			{
				WideAxis axis = WideAxis.Cross(edgesA[i], edgesB[j]);
				// Parallel edges give a zero axis. Consider would see zero overlap on it and
				// report no contact, so it must be skipped here.
				if (axis.IsZero)
					continue;

				bool redundantWithFace = IsNearlyParallel(axis, facesA) || IsNearlyParallel(axis, facesB);
				if (!Consider(
					delta,
					axis,
					halfA,
					edgesA,
					halfB,
					edgesB,
					ObbContactAxisKind3D.Edge,
					axisA: i,
					axisB: j,
					referenceRank: 0,
					redundantWithFace,
					faceBiasNumerator,
					faceBiasLength,
					ref bestNumerator,
					ref bestLength,
					ref bestAxis,
					ref bestOrder,
					ref bestKind,
					ref bestAxisA,
					ref bestAxisB))
				{
					return false;
				}
			}
		}

		FixVec3 outputNormal = bestAxis.Normalized();
		Int128 comparison = bestAxis.Dot(delta);
		// Orient the normal from A toward B. When the center delta is perpendicular to the axis,
		// the sign comes from body order, so it is still deterministic.
		if (comparison < 0 || (comparison == 0 && comparedBodies > 0))
			outputNormal = -outputNormal;

		int depthRaw = DepthRaw(bestNumerator, bestLength);
		contact = new ObbSatContact3D(outputNormal, Fixed32.FromRaw(depthRaw), bestKind, bestAxisA, bestAxisB);
		return true;
	}

	/// <summary>
	/// Fixed32 form of the box frame for callers: edges as rotated, and face normals normalized
	/// from the exact wide products.
	/// </summary>
	internal static void BuildFrame(FixQuat orientation, Span<FixVec3> edges, Span<FixVec3> faceNormals)
	{
		Span<WideAxis> wideFaceNormals = stackalloc WideAxis[3];
		BuildWideFrame(orientation, edges, wideFaceNormals);
		faceNormals[0] = wideFaceNormals[0].Normalized();
		faceNormals[1] = wideFaceNormals[1].Normalized();
		faceNormals[2] = wideFaceNormals[2].Normalized();
	}

	internal static FixVec3 CrossNormal(FixVec3 left, FixVec3 right)
		=> WideAxis.Cross(left, right).Normalized();

	private static void BuildWideFrame(FixQuat orientation, Span<FixVec3> edges, Span<WideAxis> faceNormals)
	{
		// Face normal i is edge (i+1) crossed with edge (i+2), so for an orthonormal frame it is
		// parallel to edge i. It is kept at raw-squared scale without truncation.
		edges[0] = orientation.Rotate(new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero));
		edges[1] = orientation.Rotate(new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero));
		edges[2] = orientation.Rotate(new FixVec3(Fixed32.Zero, Fixed32.Zero, Fixed32.One));
		faceNormals[0] = WideAxis.Cross(edges[1], edges[2]);
		faceNormals[1] = WideAxis.Cross(edges[2], edges[0]);
		faceNormals[2] = WideAxis.Cross(edges[0], edges[1]);
	}

	private static bool Consider(
		CenterDelta delta,
		WideAxis axis,
		FixVec3 halfA,
		Span<FixVec3> edgesA,
		FixVec3 halfB,
		Span<FixVec3> edgesB,
		ObbContactAxisKind3D kind,
		int axisA,
		int axisB,
		int referenceRank,
		bool redundantWithFace,
		Int128 faceBiasOverlap,
		UInt128 faceBiasLength,
		ref Int128 bestOverlap,
		ref UInt128 bestLength,
		ref WideAxis bestAxis,
		ref AxisOrder bestOrder,
		ref ObbContactAxisKind3D bestKind,
		ref int bestAxisA,
		ref int bestAxisB)
	{
		// Touching counts as no contact here (overlap <= 0), unlike ObbIntersect, which rejects
		// only negative overlap.
		Int128 overlap = OverlapNumerator(delta, axis, halfA, edgesA, halfB, edgesB);
		if (overlap <= (Int128)0)
			return false;

		UInt128 length = axis.LengthScaled;
		AxisOrder order = new AxisOrder(kind, axis, referenceRank);
		bool better = bestLength == 0;
		if (!better)
		{
			// Depths are compared as exact fractions overlap / length rather than truncated raw
			// depths, so axes differing by less than one raw unit still order correctly.
			int comparison = ComparePositiveFractions(
				(UInt128)overlap,
				length,
				(UInt128)bestOverlap,
				bestLength);
			better = comparison < 0 || (comparison == 0 && order.CompareTo(bestOrder) < 0);
			if (better && kind == ObbContactAxisKind3D.Edge && redundantWithFace && faceBiasLength != 0)
			{
				// Face candidates carry a small bias making equal geometric answers choose the coordinate
				// face, not a structurally different but coplanar edge axis. A strictly meaningful edge
				// axis still wins.
				int edgeDepth = DepthRaw(overlap, length);
				int faceDepth = DepthRaw(faceBiasOverlap, faceBiasLength);
				// For example, with a face depth of 1000 raw, an edge depth of 991 wins and 992
				// does not.
				if (edgeDepth + EdgeFaceBiasRaw >= faceDepth)
					better = false;
			}
		}

		if (!better)
			return true;

		bestOverlap = overlap;
		bestLength = length;
		bestAxis = axis;
		bestOrder = order;
		bestKind = kind;
		bestAxisA = axisA;
		bestAxisB = axisB;
		return true;
	}

	private const long OneRaw = 65536L;
	private const int EdgeFaceBiasRaw = 8;

	// An edge axis counts as parallel to a face normal when the squared cosine between them is at least
	// ParallelSquaredThreshold / ParallelScale (a cosine of 0.999).
	private const ulong ParallelScale = 1_000_000;
	private const ulong ParallelSquaredThreshold = 998_001;

	// Compare overlap / length without losing the remainder that integer division truncates away.
	private static int ComparePositiveFractions(
		UInt128 leftNumerator,
		UInt128 leftDenominator,
		UInt128 rightNumerator,
		UInt128 rightDenominator)
	{
		// Continued-fraction comparison. Both fractions are positive with non-zero denominators,
		// and the remainders shrink each round as in Euclid's algorithm, so the loop ends. For
		// example, 7/3 against 9/4 ties on 2; then 3/1 against 4/1 gives -1, which is reversed to
		// 1 (2.33 > 2.25).
		bool reciprocal = false;
		while (true)
		{
			UInt128 leftWhole = leftNumerator / leftDenominator;
			UInt128 rightWhole = rightNumerator / rightDenominator;
			if (leftWhole != rightWhole)
			{
				int whole = leftWhole < rightWhole ? -1 : 1;
				return reciprocal ? -whole : whole;
			}

			UInt128 leftRemainder = leftNumerator % leftDenominator;
			UInt128 rightRemainder = rightNumerator % rightDenominator;
			// A zero remainder means that fraction equals its whole part, so it is the smaller one
			// unless both remainders are zero.
			if (leftRemainder == 0 || rightRemainder == 0)
			{
				int fractional = leftRemainder == rightRemainder
					? 0
					: (leftRemainder == 0 ? -1 : 1);
				return reciprocal ? -fractional : fractional;
			}

			// Comparing a/b with c/d is the reverse of comparing b/a with d/c when both fractions are positive.
			leftNumerator = leftDenominator;
			leftDenominator = leftRemainder;
			rightNumerator = rightDenominator;
			rightDenominator = rightRemainder;
			reciprocal = !reciprocal;
		}
	}

	private static Int128 OverlapNumerator(
		CenterDelta delta,
		WideAxis axis,
		FixVec3 halfA,
		Span<FixVec3> edgesA,
		FixVec3 halfB,
		Span<FixVec3> edgesB)
	{
		Int128 radiusA = RadiusNumerator(halfA, edgesA, axis);
		Int128 radiusB = RadiusNumerator(halfB, edgesB, axis);
		// Radii carry an extra 2^16 from the roughly unit raw edge vectors. Multiplying the
		// distance by OneRaw puts all three terms on that scale.
		Int128 distance = Abs(axis.Dot(delta)) * OneRaw;
		return radiusA + radiusB - distance;
	}

	private static Int128 RadiusNumerator(FixVec3 half, Span<FixVec3> edges, WideAxis axis)
		=> (Int128)half.X.Raw * Abs(axis.Dot(edges[0]))
			+ (Int128)half.Y.Raw * Abs(axis.Dot(edges[1]))
			+ (Int128)half.Z.Raw * Abs(axis.Dot(edges[2]));

	private static int DepthRaw(Int128 overlap, UInt128 length)
	{
		if (overlap <= 0 || length == 0)
			return 0;
		// Truncates toward zero. For example, an axis of length 2^32 (two unit raw vectors
		// crossed) has LengthScaled 2^48, and an overlap of d raw units then has numerator d *
		// 2^48.
		Int128 depth = overlap / (Int128)length;
		// A positive overlap always reports at least one raw unit; very deep overlaps saturate to
		// Int32 rather than overflowing.
		if (depth <= 0)
			return 1;
		if (depth > int.MaxValue)
			return int.MaxValue;
		return (int)depth;
	}

	private static bool IsNearlyParallel(WideAxis axis, Span<WideAxis> faces)
	{
		FixVec3 value = axis.Normalized();
		UInt128 valueLengthSquared = LengthSquared(value);
		for (int i = 0; i < faces.Length; i++)
		{
			FixVec3 face = faces[i].Normalized();
			UInt128 dot = (UInt128)Abs((Int128)value.X.Raw * face.X.Raw
				+ (Int128)value.Y.Raw * face.Y.Raw
				+ (Int128)value.Z.Raw * face.Z.Raw);
			// Cross-multiplied form of dot^2 / (|value|^2 * |face|^2) >= 0.998001, so no division
			// or square root is needed.
			UInt128 numerator = dot * dot * ParallelScale;
			UInt128 denominator = valueLengthSquared * LengthSquared(face) * ParallelSquaredThreshold;
			if (numerator >= denominator)
				return true;
		}

		return false;
	}

	private static UInt128 LengthSquared(FixVec3 value)
		=> (UInt128)((Int128)value.X.Raw * value.X.Raw
			+ (Int128)value.Y.Raw * value.Y.Raw
			+ (Int128)value.Z.Raw * value.Z.Raw);

	/// <summary>
	/// Total order over all ten raw fields: center, half-extents, then orientation. It returns 0
	/// only when the two boxes match in every field.
	/// </summary>
	private static int CompareBody(
		FixVec3 centerA, FixVec3 halfA, FixQuat orientA,
		FixVec3 centerB, FixVec3 halfB, FixQuat orientB)
	{
		int value = Compare(centerA.X.Raw, centerB.X.Raw);
		if (value != 0) return value;
		value = Compare(centerA.Y.Raw, centerB.Y.Raw);
		if (value != 0) return value;
		value = Compare(centerA.Z.Raw, centerB.Z.Raw);
		if (value != 0) return value;
		value = Compare(halfA.X.Raw, halfB.X.Raw);
		if (value != 0) return value;
		value = Compare(halfA.Y.Raw, halfB.Y.Raw);
		if (value != 0) return value;
		value = Compare(halfA.Z.Raw, halfB.Z.Raw);
		if (value != 0) return value;
		value = Compare(orientA.X.Raw, orientB.X.Raw);
		if (value != 0) return value;
		value = Compare(orientA.Y.Raw, orientB.Y.Raw);
		if (value != 0) return value;
		value = Compare(orientA.Z.Raw, orientB.Z.Raw);
		return value != 0 ? value : Compare(orientA.W.Raw, orientB.W.Raw);
	}

	private static int Compare(int left, int right)
		=> left < right ? -1 : (left > right ? 1 : 0);

	private static Int128 Abs(Int128 value) => value < 0 ? -value : value;

	private static int ClampRaw(Int128 value)
	{
		if (value > int.MaxValue) return int.MaxValue;
		if (value < int.MinValue) return int.MinValue;
		return (int)value;
	}

	/// <summary>
	/// Rounds half away from zero alike for both signs, so 5/2 gives 3 and -5/2 gives -3. An axis
	/// and its negation therefore normalize to exact negatives, which keeps AxisOrder's sign
	/// canonicalization consistent.
	/// </summary>
	private static Int128 DivideRoundedOdd(Int128 numerator, UInt128 denominator)
	{
		if (numerator >= 0)
			return (numerator + (Int128)(denominator >> 1)) / (Int128)denominator;
		return -((-numerator + (Int128)(denominator >> 1)) / (Int128)denominator);
	}

	/// <summary>
	/// Floor square root computed digit by digit in base 4; for example, 10 gives 3.
	/// </summary>
	private static UInt128 IntegerSqrt(UInt128 value)
	{
		UInt128 result = 0;
		// Start from the largest power of four below 2^128, then lower it to the highest one not
		// above value.
		UInt128 powerOfFour = (UInt128)1 << 126;
		while (powerOfFour > value) powerOfFour >>= 2;
		while (powerOfFour != 0)
		{
			if (value >= result + powerOfFour)
			{
				value -= result + powerOfFour;
				result = (result >> 1) + powerOfFour;
			}
			else
			{
				result >>= 1;
			}

			powerOfFour >>= 2;
		}

		return result;
	}

	/// <summary>
	/// Raw differences are kept in long so that opposite-sign int raws cannot overflow.
	/// </summary>
	private readonly struct CenterDelta
	{
		public readonly long X;
		public readonly long Y;
		public readonly long Z;

		public CenterDelta(FixVec3 from, FixVec3 to)
		{
			X = (long)to.X.Raw - from.X.Raw;
			Y = (long)to.Y.Raw - from.Y.Raw;
			Z = (long)to.Z.Raw - from.Z.Raw;
		}
	}

	/// <summary>
	/// Unnormalized axis with Int128 components, so cross products of raw vectors stay exact.
	/// </summary>
	private readonly struct WideAxis
	{
		public readonly Int128 X;
		public readonly Int128 Y;
		public readonly Int128 Z;

		public WideAxis(Int128 x, Int128 y, Int128 z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public bool IsZero => X == 0 && Y == 0 && Z == 0;

		// LengthScaled is the raw length multiplied by 2^16 (the square root of the squared length shifted by 32).
		public UInt128 LengthSquared => (UInt128)(X * X + Y * Y + Z * Z);
		public UInt128 LengthScaled => IntegerSqrt(LengthSquared << 32);

		public static WideAxis Cross(FixVec3 left, FixVec3 right) => new WideAxis(
			(Int128)left.Y.Raw * right.Z.Raw - (Int128)left.Z.Raw * right.Y.Raw,
			(Int128)left.Z.Raw * right.X.Raw - (Int128)left.X.Raw * right.Z.Raw,
			(Int128)left.X.Raw * right.Y.Raw - (Int128)left.Y.Raw * right.X.Raw);

		public Int128 Dot(FixVec3 value) => X * value.X.Raw + Y * value.Y.Raw + Z * value.Z.Raw;
		public Int128 Dot(CenterDelta value) => X * value.X + Y * value.Y + Z * value.Z;

		public FixVec3 Normalized()
		{
			UInt128 lengthScaled = LengthScaled;
			if (lengthScaled == 0)
				return FixVec3.Zero;

			// X << 32 over length * 2^16 gives X / length in Q16.16, so each component of the unit
			// axis is about 65536 at most in magnitude.
			return new FixVec3(
				Fixed32.FromRaw(ClampRaw(DivideRoundedOdd(X << 32, lengthScaled))),
				Fixed32.FromRaw(ClampRaw(DivideRoundedOdd(Y << 32, lengthScaled))),
				Fixed32.FromRaw(ClampRaw(DivideRoundedOdd(Z << 32, lengthScaled))));
		}
	}

	/// <summary>
	/// Tie-break order: face axes before edge axes, then the sign-canonical normalized components,
	/// then the reference rank; lower values sort first.
	/// </summary>
	private readonly struct AxisOrder : IComparable<AxisOrder>
	{
		private readonly int _kind;
		private readonly int _x;
		private readonly int _y;
		private readonly int _z;
		private readonly int _reference;

		public AxisOrder(ObbContactAxisKind3D kind, WideAxis axis, int reference)
		{
			FixVec3 normalized = axis.Normalized();
			// Opposite signs describe the identical line. Use a stable sign convention solely for
			// structural determinism among axes whose depths are equal.
			if (normalized.X.Raw < 0
				|| (normalized.X.Raw == 0 && normalized.Y.Raw < 0)
				|| (normalized.X.Raw == 0 && normalized.Y.Raw == 0 && normalized.Z.Raw < 0))
			{
				normalized = -normalized;
			}

			_kind = kind == ObbContactAxisKind3D.Edge ? 1 : 0;
			_x = normalized.X.Raw;
			_y = normalized.Y.Raw;
			_z = normalized.Z.Raw;
			_reference = reference;
		}

		public int CompareTo(AxisOrder other)
		{
			int value = Compare(_kind, other._kind);
			if (value != 0) return value;
			value = Compare(_x, other._x);
			if (value != 0) return value;
			value = Compare(_y, other._y);
			if (value != 0) return value;
			value = Compare(_z, other._z);
			return value != 0 ? value : Compare(_reference, other._reference);
		}
	}
}
