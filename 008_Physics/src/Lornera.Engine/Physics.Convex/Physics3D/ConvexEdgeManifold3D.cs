/*
 * Builds a one-point contact manifold for two convex hulls whose SAT separating axis comes from
 * one edge on each hull. TryBuild checks the contact and indices, orders the pair by identity and
 * hands it to TryBuildCanonical. That method rotates each hull's vertices into stack buffers and
 * rebuilds the edge cross axis in wide integers. It then checks that each edge lies on its hull's
 * extreme face along that axis and moves the edge endpoints into world space. TryClosestWitnesses
 * finds the closest points of the two edge segments as Int128 fractions, and TryPointOnSegment
 * turns them back into fixed-point coordinates. Any overflow, degenerate edge or failed check
 * returns false.
 */
using System;
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static class ConvexEdgeManifold3D
{
    /// <summary>
    /// Tag set on each edge index in the feature id. Bit 11 sits above the 10 bits an index below
    /// 1024 can use, so each tagged index fits in 12 bits.
    /// </summary>
    private const uint EdgeToken = 2048U;

    /// <summary>
    /// One-point manifold for an edge-edge separating axis: the closest points of the two
    /// supporting edges, tagged with both edge ids. The pair is solved in a canonical order
    /// (lower identity first) so both argument orders give the same witnesses.
    /// </summary>
    public static bool TryBuild(
        HullTopology3D topologyA,
        FixVec3 centerA,
        FixQuat orientationA,
        int identityA,
        HullTopology3D topologyB,
        FixVec3 centerB,
        FixQuat orientationB,
        int identityB,
        in ConvexSatContact3D contact,
        out ContactManifold3D manifold)
    {
        // Every false return leaves this default manifold in place.
        manifold = default;
        // The 64-vertex cap matches the stackalloc buffers in TryBuildCanonical. The 1024 cap
        // keeps each index inside its packed feature field. The unsigned casts also reject
        // negative indices.
        if (contact.AxisKind != ConvexSatAxisKind3D.Edge ||
            contact.Depth.Raw <= 0 ||
            topologyA.Vertices is null || topologyB.Vertices is null ||
            topologyA.Vertices.Length > 64 || topologyB.Vertices.Length > 64 ||
            (uint)contact.AxisA >= (uint)topologyA.Edges.Length ||
            (uint)contact.AxisB >= (uint)topologyB.Edges.Length ||
            contact.AxisA >= 1024 || contact.AxisB >= 1024)
        {
            return false;
        }

        FixVec3 pointA;
        FixVec3 pointB;
        // Equal identities take the A-first path.
        if (identityA <= identityB)
        {
            if (!TryBuildCanonical(
                    topologyA, centerA, orientationA, contact.AxisA,
                    topologyB, centerB, orientationB, contact.AxisB,
                    contact.Normal, out pointA, out pointB))
            {
                return false;
            }
        }
        else if (!TryBuildCanonical(
                     topologyB, centerB, orientationB, contact.AxisB,
                     topologyA, centerA, orientationA, contact.AxisA,
                     -contact.Normal, out pointB, out pointA))
        {
            return false;
        }

        // A's tagged edge fills the low 12 bits and B's the next 12, taken in argument order. For
        // example, AxisA 3 and AxisB 5 give 0x803 | (0x805 << 12) = 0x805803.
        uint feature = (EdgeToken | (uint)contact.AxisA) | ((EdgeToken | (uint)contact.AxisB) << 12);
        manifold = ContactManifold3D.PersistentSingle(
            contact.Normal, contact.Depth, new ManifoldPoint3D(pointA, pointB, feature), contact.Depth);
        return true;
    }

    private static bool TryBuildCanonical(
        HullTopology3D topologyA,
        FixVec3 centerA,
        FixQuat orientationA,
        int edgeIndexA,
        HullTopology3D topologyB,
        FixVec3 centerB,
        FixQuat orientationB,
        int edgeIndexB,
        FixVec3 normalAtoB,
        out FixVec3 pointA,
        out FixVec3 pointB)
    {
        pointA = default;
        pointB = default;
        // The slices below are valid only because TryBuild capped both vertex counts at 64.
        Span<FixVec3> rotatedA = stackalloc FixVec3[64];
        Span<FixVec3> rotatedB = stackalloc FixVec3[64];
        rotatedA = rotatedA[..topologyA.Vertices.Length];
        rotatedB = rotatedB[..topologyB.Vertices.Length];
        if (!TryRotate(topologyA.Vertices, orientationA, rotatedA) ||
            !TryRotate(topologyB.Vertices, orientationB, rotatedB))
        {
            return false;
        }

        ConvexEdge3D edgeA = topologyA.Edges[edgeIndexA];
        ConvexEdge3D edgeB = topologyB.Edges[edgeIndexB];
        // Directions are taken between rotated offsets. The difference of two ints always fits in
        // a long.
        WideVector directionA = WideVector.Between(rotatedA[edgeA.VertexA], rotatedA[edgeA.VertexB]);
        WideVector directionB = WideVector.Between(rotatedB[edgeB.VertexA], rotatedB[edgeB.VertexB]);
        // The cross product is zero when either edge is degenerate or the edges are parallel,
        // leaving no unique edge axis.
        WideAxis axis = WideAxis.Cross(directionA, directionB);
        if (directionA.IsZero || directionB.IsZero || axis.IsZero)
        {
            return false;
        }

        // The axis is only known up to sign. A zero dot means it is perpendicular to the contact
        // normal and cannot be that axis. A negative dot flips it to point from the first hull
        // toward the second.
        Int128 orientation = axis.Dot(normalAtoB);
        if (orientation == Int128.Zero)
        {
            return false;
        }

        if (orientation < Int128.Zero)
        {
            axis = -axis;
        }

        // The first edge must lie on its hull's maximal face along the axis and the second on its
        // minimal face. Offsets are relative to each center, so translation does not change which
        // vertices are extreme.
        if (!IsPositiveSupportEdge(rotatedA, edgeA, axis) ||
            !IsNegativeSupportEdge(rotatedB, edgeB, axis))
        {
            return false;
        }

        // World endpoints are center plus rotated offset, rejected if any coordinate leaves int
        // range.
        if (!TryWorldPoint(centerA, rotatedA[edgeA.VertexA], out FixVec3 aStart) ||
            !TryWorldPoint(centerA, rotatedA[edgeA.VertexB], out FixVec3 aEnd) ||
            !TryWorldPoint(centerB, rotatedB[edgeB.VertexA], out FixVec3 bStart) ||
            !TryWorldPoint(centerB, rotatedB[edgeB.VertexB], out FixVec3 bEnd))
        {
            return false;
        }

        return TryClosestWitnesses(aStart, aEnd, bStart, bEnd, out pointA, out pointB);
    }

    /// <summary>
    /// Fills offsets in vertex order and stops at the first failed rotation. The caller then
    /// discards the partly filled buffer.
    /// </summary>
    private static bool TryRotate(
        FixVec3[] vertices,
        FixQuat orientation,
        Span<FixVec3> offsets)
    {
        for (int index = 0; index < vertices.Length; index++)
        {
            if (!LocalHullSupport3D.TryRotate(orientation, vertices[index], out offsets[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Scans every vertex for the largest projection on the axis. The edge passes only if both
    /// endpoints hit that maximum exactly; there is no tolerance, so an edge with one lower
    /// endpoint fails.
    /// </summary>
    private static bool IsPositiveSupportEdge(
        Span<FixVec3> offsets,
        ConvexEdge3D edge,
        WideAxis axis)
    {
        Int128 best = Int128.MinValue;
        for (int index = 0; index < offsets.Length; index++)
        {
            Int128 value = axis.Dot(offsets[index]);
            if (value > best)
            {
                best = value;
            }
        }

        return axis.Dot(offsets[edge.VertexA]) == best &&
               axis.Dot(offsets[edge.VertexB]) == best;
    }

    /// <summary>
    /// Mirror of the positive test, using the smallest projection.
    /// </summary>
    private static bool IsNegativeSupportEdge(
        Span<FixVec3> offsets,
        ConvexEdge3D edge,
        WideAxis axis)
    {
        Int128 best = Int128.MaxValue;
        for (int index = 0; index < offsets.Length; index++)
        {
            Int128 value = axis.Dot(offsets[index]);
            if (value < best)
            {
                best = value;
            }
        }

        return axis.Dot(offsets[edge.VertexA]) == best &&
               axis.Dot(offsets[edge.VertexB]) == best;
    }

    /// <summary>
    /// Segment-segment closest points with parameters s on A and t on B, each kept as an exact
    /// fraction numerator/denominator in [0, 1].
    /// </summary>
    private static bool TryClosestWitnesses(
        FixVec3 startA,
        FixVec3 endA,
        FixVec3 startB,
        FixVec3 endB,
        out FixVec3 pointA,
        out FixVec3 pointB)
    {
        pointA = default;
        pointB = default;
        WideVector directionA = WideVector.Between(startA, endA);
        WideVector directionB = WideVector.Between(startB, endB);
        // r = startA - startB.
        WideVector offset = WideVector.Between(startB, startA);
        // In the usual notation a = d1·d1, b = d1·d2, e = d2·d2, c = d1·r and f = d2·r. Dot
        // products of 33-bit components fit easily in Int128.
        Int128 denominatorA = directionA.Dot(directionA);
        Int128 cross = directionA.Dot(directionB);
        Int128 denominatorB = directionB.Dot(directionB);
        Int128 directionOffset = directionA.Dot(offset);
        Int128 offsetDirection = directionB.Dot(offset);
        // A non-positive a or e means a zero-length segment. The determinant a·e - b·b is never
        // negative and is zero only for parallel segments.
        if (denominatorA <= Int128.Zero ||
            denominatorB <= Int128.Zero ||
            !TryMultiply(denominatorA, denominatorB, out Int128 discriminant) ||
            !TryMultiply(cross, cross, out Int128 crossSquared) ||
            !TrySubtract(discriminant, crossSquared, out Int128 determinant))
        {
            return false;
        }

        Int128 numeratorA;
        Int128 numeratorB;
        Int128 denominator;
        // Non-parallel case: s = (b·f - c·e)/det and t = (a·f - b·c)/det share one denominator.
        // Example: A (0,0,0)→(2,0,0), B (1,-1,1)→(1,1,1) gives a=4, b=0, e=4, c=-2, f=2, det=16.
        // Then s = 8/16 and t = 8/16, so the points are (1,0,0) and (1,0,1).
        if (determinant > Int128.Zero)
        {
            if (!TryMultiply(cross, offsetDirection, out Int128 candidateA) ||
                !TryMultiply(denominatorB, directionOffset, out Int128 candidateB) ||
                !TrySubtract(candidateA, candidateB, out numeratorA) ||
                !TryMultiply(denominatorA, offsetDirection, out Int128 cornerA) ||
                !TryMultiply(cross, directionOffset, out Int128 cornerB) ||
                !TrySubtract(cornerA, cornerB, out numeratorB))
            {
                return false;
            }

            denominator = determinant;
            // If s falls outside the segment, it is clamped to 0 or e/e. Then t is recomputed as
            // (b·s + f)/e, so both parameters use denominator e.
            if (!IsUnitParameter(numeratorA, denominator))
            {
                numeratorA = numeratorA < Int128.Zero ? Int128.Zero : denominatorB;
                if (!TryAdd(numeratorA == Int128.Zero ? Int128.Zero : cross, offsetDirection, out numeratorB))
                {
                    return false;
                }

                denominator = denominatorB;
            }
        }
        else
        {
            // Parallel segments: s is fixed at startA and t = f/e projects startA onto B.
            numeratorA = Int128.Zero;
            numeratorB = offsetDirection;
            denominator = denominatorB;
        }

        // If t falls outside, it is clamped to 0 or a/a. Then s is recomputed as (b·t - c)/a, the
        // closest point on A to that end of B.
        if (!IsUnitParameter(numeratorB, denominator))
        {
            int selectedB = numeratorB < Int128.Zero ? 0 : 1;
            if (!TrySubtract(selectedB == 0 ? Int128.Zero : cross, directionOffset, out numeratorA))
            {
                return false;
            }

            numeratorB = selectedB == 0 ? Int128.Zero : denominatorA;
            denominator = denominatorA;
            // If s is out of range too, both parameters become whole ends over denominator 1.
            if (!IsUnitParameter(numeratorA, denominator))
            {
                numeratorA = numeratorA < Int128.Zero ? Int128.Zero : Int128.One;
                numeratorB = selectedB;
                denominator = Int128.One;
            }
        }

        // Each point is start + direction·numerator/denominator, computed per coordinate.
        return TryPointOnSegment(startA, directionA, numeratorA, denominator, out pointA) &&
               TryPointOnSegment(startB, directionB, numeratorB, denominator, out pointB);
    }

    /// <summary>
    /// Forwards unchanged to the private closest-point routine.
    /// </summary>
    internal static bool TryClosestWitnessesForTest(
        FixVec3 startA,
        FixVec3 endA,
        FixVec3 startB,
        FixVec3 endB,
        out FixVec3 pointA,
        out FixVec3 pointB)
    {
        return TryClosestWitnesses(startA, endA, startB, endB, out pointA, out pointB);
    }

    /// <summary>
    /// Cross-multiplied range test for numerator/denominator in [0, 1]. It holds only for a
    /// positive denominator, and every caller passes det, a, e or 1.
    /// </summary>
    private static bool IsUnitParameter(Int128 numerator, Int128 denominator)
    {
        return numerator >= Int128.Zero && numerator <= denominator;
    }

    private static bool TryPointOnSegment(
        FixVec3 start,
        WideVector direction,
        Int128 parameterNumerator,
        Int128 parameterDenominator,
        out FixVec3 point)
    {
        if (parameterDenominator <= Int128.Zero ||
            !TryCoordinate(start.X.Raw, direction.X, parameterNumerator, parameterDenominator, out int x) ||
            !TryCoordinate(start.Y.Raw, direction.Y, parameterNumerator, parameterDenominator, out int y) ||
            !TryCoordinate(start.Z.Raw, direction.Z, parameterNumerator, parameterDenominator, out int z))
        {
            point = default;
            return false;
        }

        point = new FixVec3(
            Fixed32.FromRaw(x),
            Fixed32.FromRaw(y),
            Fixed32.FromRaw(z));
        return true;
    }

    /// <summary>
    /// The [0, 1] check is required by TryScaleParameter, which assumes numerator ≤ denominator.
    /// </summary>
    private static bool TryCoordinate(
        int start,
        long direction,
        Int128 parameterNumerator,
        Int128 parameterDenominator,
        out int raw)
    {
        if (parameterDenominator <= Int128.Zero ||
            parameterNumerator < Int128.Zero ||
            parameterNumerator > parameterDenominator ||
            !TryScaleParameter(direction, parameterNumerator, parameterDenominator, out long scaled))
        {
            raw = 0;
            return false;
        }

        // Adds the scaled step in long and fails if the result leaves the int raw range.
        long coordinate = start + scaled;
        if (coordinate < int.MinValue || coordinate > int.MaxValue)
        {
            raw = 0;
            return false;
        }

        raw = (int)coordinate;
        return true;
    }

    /// <summary>
    /// Computes floor(direction·numerator/denominator) without forming the full product. It walks
    /// direction's bits from the top, keeping quotient plus remainder/denominator with the
    /// remainder always in [0, denominator).
    /// </summary>
    private static bool TryScaleParameter(
        long direction,
        Int128 numerator,
        Int128 denominator,
        out long scaled)
    {
        // Absolute value of direction that stays in range even for long.MinValue.
        ulong absolute = direction < 0L ? (ulong)(-(direction + 1L)) + 1UL : (ulong)direction;
        ulong quotient = 0UL;
        Int128 remainder = Int128.Zero;
        // Starts at the highest set bit, so a zero direction skips the loop and yields 0.
        for (ulong bit = absolute == 0UL ? 0UL : 1UL << (63 - BitOperations.LeadingZeroCount(absolute)); bit != 0UL; bit >>= 1)
        {
            quotient <<= 1;
            // Doubles the fraction. Comparing remainder with denominator - remainder tests
            // 2·remainder ≥ denominator without overflowing, carrying one into the quotient.
            Int128 room = denominator - remainder;
            if (remainder >= room)
            {
                remainder -= room;
                quotient++;
            }
            else
            {
                remainder += remainder;
            }

            // Adds numerator/denominator for a set bit. Because numerator ≤ denominator, this
            // carries at most one.
            if ((absolute & bit) != 0UL)
            {
                room = denominator - numerator;
                if (remainder >= room)
                {
                    remainder -= room;
                    quotient++;
                }
                else
                {
                    remainder += numerator;
                }
            }
        }

        // Example: direction 3, numerator 1, denominator 2 ends with quotient 1 and remainder 1,
        // that is 1.5, giving 1.
        if (quotient > long.MaxValue)
        {
            scaled = 0L;
            return false;
        }

        if (direction >= 0L)
        {
            scaled = (long)quotient;
            return true;
        }

        // For a negative direction the magnitude is rounded up, so the signed result still rounds
        // down. For example, -3·1/2 gives -2.
        ulong magnitude = quotient + (remainder == Int128.Zero ? 0UL : 1UL);
        if (magnitude > 1UL << 63)
        {
            scaled = 0L;
            return false;
        }

        scaled = magnitude == 1UL << 63 ? long.MinValue : -(long)magnitude;
        return true;
    }

    private static bool TryWorldPoint(FixVec3 center, FixVec3 offset, out FixVec3 point)
    {
        long x = (long)center.X.Raw + offset.X.Raw;
        long y = (long)center.Y.Raw + offset.Y.Raw;
        long z = (long)center.Z.Raw + offset.Z.Raw;
        if (x < int.MinValue || x > int.MaxValue ||
            y < int.MinValue || y > int.MaxValue ||
            z < int.MinValue || z > int.MaxValue)
        {
            point = default;
            return false;
        }

        point = new FixVec3(
            Fixed32.FromRaw((int)x),
            Fixed32.FromRaw((int)y),
            Fixed32.FromRaw((int)z));
        return true;
    }

    /// <summary>
    /// Checked Int128 product that returns false instead of wrapping.
    /// </summary>
    private static bool TryMultiply(Int128 left, Int128 right, out Int128 product)
    {
        // The zero shortcut also avoids dividing by a zero magnitude below.
        if (left == Int128.Zero || right == Int128.Zero)
        {
            product = Int128.Zero;
            return true;
        }

        bool negative = left < Int128.Zero != right < Int128.Zero;
        UInt128 magnitudeLeft = Magnitude(left);
        UInt128 magnitudeRight = Magnitude(right);
        // A negative product may reach magnitude 2^127 (Int128.MinValue), one more than a positive
        // product may reach.
        UInt128 magnitudeLimit = (UInt128)Int128.MaxValue + (UInt128)Int128.One;
        UInt128 limit = negative ? magnitudeLimit : (UInt128)Int128.MaxValue;
        if (magnitudeLeft > limit / magnitudeRight)
        {
            product = Int128.Zero;
            return false;
        }

        UInt128 magnitude = magnitudeLeft * magnitudeRight;
        if (!negative)
        {
            product = (Int128)magnitude;
            return true;
        }

        // Magnitude exactly 2^127 cannot be negated as Int128, so MinValue is returned directly.
        product = magnitude == magnitudeLimit ? Int128.MinValue : -(Int128)magnitude;
        return true;
    }

    /// <summary>
    /// The bounds are rearranged so the comparison itself cannot overflow.
    /// </summary>
    private static bool TryAdd(Int128 left, Int128 right, out Int128 sum)
    {
        if ((right > Int128.Zero && left > Int128.MaxValue - right) ||
            (right < Int128.Zero && left < Int128.MinValue - right))
        {
            sum = Int128.Zero;
            return false;
        }

        sum = left + right;
        return true;
    }

    /// <summary>
    /// Same rearranged bounds as TryAdd, with the sign of right reversed.
    /// </summary>
    private static bool TrySubtract(Int128 left, Int128 right, out Int128 difference)
    {
        if ((right > Int128.Zero && left < Int128.MinValue + right) ||
            (right < Int128.Zero && left > Int128.MaxValue + right))
        {
            difference = Int128.Zero;
            return false;
        }

        difference = left - right;
        return true;
    }

    /// <summary>
    /// Two's-complement magnitude that maps Int128.MinValue to 2^127 without overflow.
    /// </summary>
    private static UInt128 Magnitude(Int128 value)
    {
        return value >= Int128.Zero ? (UInt128)value : (UInt128)(~value) + UInt128.One;
    }

    /// <summary>
    /// Vector of raw fixed-point differences held in long, so no subtraction of two ints can
    /// overflow.
    /// </summary>
    private readonly struct WideVector
    {
        public readonly long X;
        public readonly long Y;
        public readonly long Z;

        public WideVector(long x, long y, long z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public bool IsZero => X == 0L && Y == 0L && Z == 0L;

        public static WideVector Between(FixVec3 from, FixVec3 to)
        {
            return new WideVector(
                (long)to.X.Raw - from.X.Raw,
                (long)to.Y.Raw - from.Y.Raw,
                (long)to.Z.Raw - from.Z.Raw);
        }

        public Int128 Dot(WideVector other)
        {
            return (Int128)X * other.X +
                   (Int128)Y * other.Y +
                   (Int128)Z * other.Z;
        }
    }

    /// <summary>
    /// Cross-product axis of two WideVectors; each component is a difference of long products, so
    /// it needs Int128.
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

        public bool IsZero => X == Int128.Zero && Y == Int128.Zero && Z == Int128.Zero;

        public static WideAxis Cross(WideVector left, WideVector right)
        {
            return new WideAxis(
                (Int128)left.Y * right.Z - (Int128)left.Z * right.Y,
                (Int128)left.Z * right.X - (Int128)left.X * right.Z,
                (Int128)left.X * right.Y - (Int128)left.Y * right.X);
        }

        /// <summary>
        /// Projects a raw fixed-point offset onto the axis. Only signs and equalities of the result
        /// are used, so the axis is never normalized.
        /// </summary>
        public Int128 Dot(FixVec3 value)
        {
            return X * value.X.Raw +
                   Y * value.Y.Raw +
                   Z * value.Z.Raw;
        }

        public static WideAxis operator -(WideAxis value) => new(-value.X, -value.Y, -value.Z);
    }
}
