/*
 * Decides whether two convex hulls overlap by the separating-axis test in exact integer arithmetic
 * and, when they do, picks one contact axis with its depth. Classify rotates each hull's vertices
 * into offsets from its own center and measures every projection relative to hull A's center,
 * adding the center difference for B. It tries the face normals of A, then those of B, then the
 * cross product of every A edge with every B edge, and returns Separated at the first axis that
 * shows a gap. Consider rates each axis and keeps the shallowest supported one in shared ref
 * state, with ties settled by CandidateOrder. A final step can swap an edge axis back to the best
 * face axis when the two are close in depth and direction.
 */
using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static class ConvexSat3D
{
    /// <summary>
    /// ParallelSquaredThreshold / ParallelScale equals 0.999 squared, so IsNearlyParallel counts
    /// two directions as parallel when the absolute cosine between them is at least 0.999.
    /// </summary>
    private const ulong ParallelScale = 1_000_000UL;
    private const ulong ParallelSquaredThreshold = 998_001UL;
    /// <summary>
    /// An edge axis that IsNearlyParallel to a face normal replaces the best face axis only if its
    /// depth is more than this many raw units shallower.
    /// </summary>
    private const int EdgeFaceBiasRaw = 8;
    /// <summary>
    /// A face counts as the support face only if each of its vertices lies within this many raw
    /// position units of the support plane along the axis.
    /// </summary>
    private const int FaceWarpSlopRaw = 8;

    /// <summary>
    /// Returns Invalid for unusable input, Separated as soon as any tested axis shows a gap, and
    /// otherwise Overlap with contact filled in. Its normal is the direction that moves B away from
    /// A by the reported depth. Both identities are also used to break exact ties, so the same pair
    /// of hulls gives the same axis whichever order the candidates arrive in.
    /// </summary>
    public static ConvexSatResult3D Classify(
        HullTopology3D topologyA,
        FixVec3 centerA,
        FixQuat orientationA,
        int identityA,
        HullTopology3D topologyB,
        FixVec3 centerB,
        FixQuat orientationB,
        int identityB,
        out ConvexSatContact3D contact)
    {
        // Every return other than a ranked Overlap leaves contact at its default value.
        contact = default;
        // Equal identities would make the tie-breaks meaningless, and the 64-vertex limit matches
        // the stack buffers below. Faces and planes must pair one to one because a face axis index
        // is used as an index into both arrays.
        if (identityA == identityB
            || topologyA.Vertices is null
            || topologyA.Planes is null
            || topologyA.Faces is null
            || topologyA.Edges is null
            || topologyB.Vertices is null
            || topologyB.Planes is null
            || topologyB.Faces is null
            || topologyB.Edges is null
            || topologyA.Vertices.Length == 0
            || topologyB.Vertices.Length == 0
            || topologyA.Planes.Length == 0
            || topologyB.Planes.Length == 0
            || topologyA.Edges.Length == 0
            || topologyB.Edges.Length == 0
            || topologyA.Vertices.Length > 64
            || topologyB.Vertices.Length > 64
            || topologyA.Faces.Length != topologyA.Planes.Length
            || topologyB.Faces.Length != topologyB.Planes.Length)
        {
            return ConvexSatResult3D.Invalid;
        }

        // Fixed-size stack buffers avoid heap allocation; they are sliced down to the real vertex
        // counts once rotation succeeds.
        Span<FixVec3> offsetsA = stackalloc FixVec3[64];
        Span<FixVec3> offsetsB = stackalloc FixVec3[64];
        if (!TryRotate(topologyA.Vertices, orientationA, offsetsA) || !TryRotate(topologyB.Vertices, orientationB, offsetsB))
        {
            return ConvexSatResult3D.Invalid;
        }

        offsetsA = offsetsA[..topologyA.Vertices.Length];
        offsetsB = offsetsB[..topologyB.Vertices.Length];

        // The projections of hull B add this delta, so every projection is measured from hull A's
        // center.
        var centerDelta = new CenterDelta(centerA, centerB);
        var found = false;
        // Set when an overlapping axis is too long to measure; the scan still continues, so a
        // later separating axis still gives Separated.
        var unrankable = false;
        var selected = default(Candidate);
        // Holds the best face candidate, so the edge pass can fall back to it.
        var actualFace = default(Candidate);
        var foundActualFace = false;
        // Collects the rotated face normals of both hulls in canonical, reduced form for the
        // IsNearlyParallel test in the edge pass.
        Span<WideAxis> normals = stackalloc WideAxis[248];
        var normalCount = 0;
        // Face axes of A come first; a face candidate is only kept when face i of A is the support
        // face facing B.
        for (var i = 0; i < topologyA.Planes.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientationA, PlaneNormal(topologyA.Planes[i]), out var normal))
            {
                return ConvexSatResult3D.Invalid;
            }
            normals[normalCount++] = WideAxis.From(normal).Canonicalized(out _).Reduced();

            if (!Consider(
                WideAxis.From(normal),
                topologyA,
                offsetsA,
                topologyB,
                offsetsB,
                centerDelta,
                ConvexSatAxisKind3D.FaceA,
                i,
                -1,
                identityA,
                identityB,
                ref found,
                ref selected,
                ref unrankable,
                out var separated))
            {
                return ConvexSatResult3D.Invalid;
            }

            if (separated)
            {
                return ConvexSatResult3D.Separated;
            }

            // Faces are the only candidates that can be selected during the two face passes, so
            // once these passes end actualFace holds the best supported face.
            if (found && selected.SourceKind is ConvexSatAxisKind3D.FaceA or ConvexSatAxisKind3D.FaceB)
            {
                actualFace = selected;
                foundActualFace = true;
            }
        }

        // Face axes of B get the same treatment, with i passed as the B feature index and -1 for
        // A.
        for (var i = 0; i < topologyB.Planes.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientationB, PlaneNormal(topologyB.Planes[i]), out var normal))
            {
                return ConvexSatResult3D.Invalid;
            }
            normals[normalCount++] = WideAxis.From(normal).Canonicalized(out _).Reduced();

            if (!Consider(
                WideAxis.From(normal),
                topologyA,
                offsetsA,
                topologyB,
                offsetsB,
                centerDelta,
                ConvexSatAxisKind3D.FaceB,
                -1,
                i,
                identityA,
                identityB,
                ref found,
                ref selected,
                ref unrankable,
                out var separated))
            {
                return ConvexSatResult3D.Invalid;
            }

            if (separated)
            {
                return ConvexSatResult3D.Separated;
            }

            if (found && selected.SourceKind is ConvexSatAxisKind3D.FaceA or ConvexSatAxisKind3D.FaceB)
            {
                actualFace = selected;
                foundActualFace = true;
            }
        }

        if (found && selected.SourceKind is ConvexSatAxisKind3D.FaceA or ConvexSatAxisKind3D.FaceB)
        {
            actualFace = selected;
            foundActualFace = true;
        }

        // Every edge of A is crossed with every edge of B. Edge directions come from the rotated
        // offsets, and translation does not change a difference of two points.
        for (var i = 0; i < topologyA.Edges.Length; i++)
        {
            var edgeA = topologyA.Edges[i];
            var edgeDirectionA = EdgeDirection.Between(offsetsA[edgeA.VertexA], offsetsA[edgeA.VertexB]);
            for (var j = 0; j < topologyB.Edges.Length; j++)
            {
                var edgeB = topologyB.Edges[j];
                var edgeDirectionB = EdgeDirection.Between(offsetsB[edgeB.VertexA], offsetsB[edgeB.VertexB]);
                var cross = WideAxis.Cross(edgeDirectionA, edgeDirectionB);
                // Parallel edges give a zero cross product, which has no direction to test, so the
                // pair is skipped.
                if (cross.IsZero)
                {
                    continue;
                }

                // The previous selection is saved so the check below only acts when this edge axis
                // has just taken over.
                var previous = selected;
                var previousFound = found;
                if (!Consider(
                    cross,
                    topologyA,
                    offsetsA,
                    topologyB,
                    offsetsB,
                    centerDelta,
                    ConvexSatAxisKind3D.Edge,
                    i,
                    j,
                    identityA,
                    identityB,
                    ref found,
                    ref selected,
                    ref unrankable,
                    out var separated))
                {
                    return ConvexSatResult3D.Invalid;
                }

                if (separated)
                {
                    return ConvexSatResult3D.Separated;
                }

                // Example: a face depth of 100 and an edge depth of 93 give 93 + 8 >= 100, so the
                // face is restored; an edge depth of 91 gives 99 < 100, and the edge stays
                // selected.
                if (foundActualFace
                    && selected.SourceKind == ConvexSatAxisKind3D.Edge
                    && (!previousFound || !SameCandidate(previous, selected))
                    && IsNearlyParallel(selected.Axis, normals[..normalCount])
                    && (long)DepthRaw(selected.Overlap, selected.LengthScaled) + EdgeFaceBiasRaw
                        >= DepthRaw(actualFace.Overlap, actualFace.LengthScaled))
                {
                    selected = actualFace;
                    found = true;
                }
            }
        }

        // If nothing was recorded, Invalid is returned even when unrankable is set. That happens
        // when every axis was zero, unmeasurable, or an unsupported face.
        if (!found)
        {
            return ConvexSatResult3D.Invalid;
        }

        // When any overlapping axis could not be measured, the depths cannot be ranked together,
        // so the overlap is reported with a zero normal and zero depth.
        if (unrankable)
        {
            contact = new ConvexSatContact3D(FixVec3.Zero, Fixed32.Zero, ConvexSatAxisKind3D.Unsupported, -1, -1);
            return ConvexSatResult3D.Overlap;
        }

        // The depth is turned from axis units into raw position units, for example overlap 10 on
        // axis (3,4,0) gives 10*65536/(5*65536) = 2.
        var depthRaw = DepthRaw(selected.Overlap, selected.LengthScaled);
        contact = new ConvexSatContact3D(
            selected.Normal(),
            Fixed32.FromRaw(depthRaw),
            selected.AxisKind,
            selected.AxisA,
            selected.AxisB);
        return ConvexSatResult3D.Overlap;
    }

    /// <summary>
    /// Projects both hulls onto one axis and either flags a gap or offers the axis as a candidate
    /// into the shared found/selected state. It returns false in no case shown here, so callers
    /// only leave early through separated.
    /// </summary>
    private static bool Consider(
        WideAxis sourceAxis,
        HullTopology3D topologyA,
        Span<FixVec3> offsetsA,
        HullTopology3D topologyB,
        Span<FixVec3> offsetsB,
        CenterDelta delta,
        ConvexSatAxisKind3D kind,
        int axisA,
        int axisB,
        int identityA,
        int identityB,
        ref bool found,
        ref Candidate selected,
        ref bool unrankable,
        out bool separated)
    {
        separated = false;
        // A zero axis has no direction; it is skipped and records nothing.
        if (sourceAxis.IsZero)
        {
            return true;
        }

        // Flipping the sign so the first nonzero component is positive, then dividing by the gcd,
        // gives the same axis from A's faces, B's faces and edge crosses the same form.
        // displayUnchanged records whether the sign was flipped.
        var axis = sourceAxis.Canonicalized(out var displayUnchanged).Reduced();
        Project(offsetsA, default, axis, out var aMin, out var aMax);
        Project(offsetsB, delta, axis, out var bMin, out var bMax);
        // left is how far A's top end passes B's bottom end along the axis, and right is the
        // reverse; if either is not positive, the projections are apart and this axis separates
        // the hulls.
        var left = aMax - bMin;
        var right = bMax - aMin;
        if (left <= 0 || right <= 0)
        {
            separated = true;
            return true;
        }

        // lengthScaled is the axis length times 65536; it fails only when the squared length
        // overflows UInt128.
        var rooted = axis.TryLengthScaled(out var lengthScaled);
        if (!rooted)
        {
            unrankable = true;
            return true;
        }

        // The smaller of the two overlaps sets the push direction; on an exact tie, the lower
        // identity for A chooses the positive side.
        var positiveDirection = left < right || (left == right && identityA < identityB);
        var overlap = positiveDirection ? left : right;
        var axisKind = kind;
        // A face of A is kept only when the chosen direction matches the face normal's original
        // sign, so the face points toward B, and only when the face lies on A's extreme end in
        // that direction.
        if (kind == ConvexSatAxisKind3D.FaceA)
        {
            if (positiveDirection != displayUnchanged
                || !IsSupportFace(topologyA, offsetsA, default, axis, axisA, positiveDirection ? aMax : aMin, lengthScaled))
            {
                axisKind = ConvexSatAxisKind3D.Unsupported;
            }
        }
        else if (kind == ConvexSatAxisKind3D.FaceB)
        {
            // A face of B must instead point back toward A, so the sign test is reversed and the
            // face must lie on B's near end.
            if (positiveDirection == displayUnchanged
                || !IsSupportFace(topologyB, offsetsB, delta, axis, axisB, positiveDirection ? bMin : bMax, lengthScaled))
            {
                axisKind = ConvexSatAxisKind3D.Unsupported;
            }
        }
        else if (kind == ConvexSatAxisKind3D.Edge)
        {
            // An edge axis is marked Unsupported unless both edges sit exactly at their hull's
            // extreme end, but it still competes, ranked last with -1 feature indices.
            if (!IsSupportEdge(topologyA, offsetsA, default, axis, axisA, positiveDirection ? aMax : aMin)
                || !IsSupportEdge(topologyB, offsetsB, delta, axis, axisB, positiveDirection ? bMin : bMax))
            {
                axisKind = ConvexSatAxisKind3D.Unsupported;
            }
        }

        // Faces that fail the support test are dropped entirely rather than entered as Unsupported
        // candidates.
        if (kind is ConvexSatAxisKind3D.FaceA or ConvexSatAxisKind3D.FaceB && axisKind == ConvexSatAxisKind3D.Unsupported)
        {
            return true;
        }

        var candidateOrder = new CandidateOrder(axisKind, kind, axis, identityA, identityB, axisA, axisB);
        var candidate = new Candidate(
            axis,
            overlap,
            lengthScaled,
            positiveDirection,
            kind,
            axisKind,
            axisKind == ConvexSatAxisKind3D.Unsupported ? -1 : axisA,
            axisKind == ConvexSatAxisKind3D.Unsupported ? -1 : axisB,
            candidateOrder);
        // The first candidate is always taken; after that, a candidate replaces the selection only
        // when IsBetter ranks it ahead.
        if (!found || IsBetter(candidate, selected))
        {
            found = true;
            selected = candidate;
        }

        return true;
    }

    /// <summary>
    /// True only when both endpoints of the edge project exactly onto supportProjection, that is,
    /// the whole edge lies on the extreme end along the axis.
    /// </summary>
    private static bool IsSupportEdge(
        HullTopology3D topology,
        Span<FixVec3> offsets,
        CenterDelta centerDelta,
        WideAxis axis,
        int edgeIndex,
        Int128 supportProjection)
    {
        // The unsigned cast also rejects negative indices such as -1.
        if ((uint)edgeIndex >= (uint)topology.Edges.Length)
        {
            return false;
        }

        var edge = topology.Edges[edgeIndex];
        return axis.Dot(offsets[edge.VertexA], centerDelta) == supportProjection
            && axis.Dot(offsets[edge.VertexB], centerDelta) == supportProjection;
    }

    /// <summary>
    /// True when every vertex of the face lies close enough to the support plane; the tolerance is
    /// in raw distance units, not in axis units.
    /// </summary>
    private static bool IsSupportFace(
        HullTopology3D topology,
        Span<FixVec3> offsets,
        CenterDelta centerDelta,
        WideAxis axis,
        int faceIndex,
        Int128 supportProjection,
        UInt128 lengthScaled)
    {
        if ((uint)faceIndex >= (uint)topology.Faces.Length)
        {
            return false;
        }

        var faceVertices = topology.Faces[faceIndex].VertexIndices;
        // Fewer than three vertices cannot form a face, so the axis is not treated as supported.
        if (faceVertices.Length < 3)
        {
            return false;
        }

        for (var i = 0; i < faceVertices.Length; i++)
        {
            var deviation = axis.Dot(offsets[faceVertices[i]], centerDelta) - supportProjection;
            if (deviation < 0)
            {
                deviation = -deviation;
            }

            var deviationMagnitude = (UInt128)deviation;
            // Checking deviation * 65536 <= 8 * lengthScaled is the same as deviation / |axis| <=
            // 8, so each vertex may be at most 8 raw units off the plane. The first test stops the
            // shift from overflowing.
            if (deviationMagnitude > UInt128.MaxValue >> 16
                || deviationMagnitude << 16 > (UInt128)FaceWarpSlopRaw * lengthScaled)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Overlap divided by lengthScaled is proportional to the depth, so the shallower axis wins. It
    /// is compared exactly as a fraction, and equal depths fall back to CandidateOrder.
    /// </summary>
    private static bool IsBetter(Candidate candidate, Candidate current)
    {
        var comparison = ComparePositiveFractions(
            (UInt128)candidate.Overlap,
            candidate.LengthScaled,
            (UInt128)current.Overlap,
            current.LengthScaled);
        return comparison < 0 || (comparison == 0 && candidate.Order.CompareTo(current.Order) < 0);
    }

    /// <summary>
    /// Field-by-field equality that ignores LengthScaled, PositiveDirection and Order; it is used
    /// to tell whether the edge pass just changed the selection.
    /// </summary>
    private static bool SameCandidate(Candidate left, Candidate right)
    {
        return left.SourceKind == right.SourceKind
            && left.AxisKind == right.AxisKind
            && left.AxisA == right.AxisA
            && left.AxisB == right.AxisB
            && left.Overlap == right.Overlap
            && left.Axis.Equals(right.Axis);
    }

    /// <summary>
    /// Gives the lowest and highest projection of the offsets onto the axis, each measured from
    /// hull A's center through centerDelta.
    /// </summary>
    private static void Project(
        Span<FixVec3> offsets,
        CenterDelta centerDelta,
        WideAxis axis,
        out Int128 minimum,
        out Int128 maximum)
    {
        // Starting from the extreme values means the first vertex sets both bounds.
        minimum = Int128.MaxValue;
        maximum = Int128.MinValue;
        for (var i = 0; i < offsets.Length; i++)
        {
            var value = axis.Dot(offsets[i], centerDelta);
            if (value < minimum)
            {
                minimum = value;
            }
            if (value > maximum)
            {
                maximum = value;
            }
        }
    }

    private static bool TryRotate(FixVec3[] vertices, FixQuat orientation, Span<FixVec3> output)
    {
        for (var i = 0; i < vertices.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientation, vertices[i], out output[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static FixVec3 PlaneNormal(ConvexPlane3D plane)
    {
        return new FixVec3(
            Fixed32.FromRaw(plane.UnitX),
            Fixed32.FromRaw(plane.UnitY),
            Fixed32.FromRaw(plane.UnitZ));
    }

    /// <summary>
    /// Turns both directions into unit vectors and tests the squared cosine, so the sign of either
    /// direction does not matter.
    /// </summary>
    private static bool IsNearlyParallel(WideAxis axis, Span<WideAxis> faces)
    {
        var candidate = axis.Normalized();
        var candidateLengthSquared = LengthSquared(candidate);
        for (var i = 0; i < faces.Length; i++)
        {
            var face = faces[i].Normalized();
            var faceLengthSquared = LengthSquared(face);
            var dot = Magnitude(
                (Int128)candidate.X.Raw * (Int128)face.X.Raw
                + (Int128)candidate.Y.Raw * (Int128)face.Y.Raw
                + (Int128)candidate.Z.Raw * (Int128)face.Z.Raw);
            var dotSquared = dot * dot;
            // Example: unit vectors whose cosine is 0.9995 give a squared cosine of about 0.999,
            // which is at least 0.998001, so they count as parallel.
            if (dotSquared * (UInt128)ParallelScale >= candidateLengthSquared * faceLengthSquared * ParallelSquaredThreshold)
            {
                return true;
            }
        }

        return false;
    }

    private static UInt128 LengthSquared(FixVec3 value)
    {
        return (UInt128)((Int128)value.X.Raw * value.X.Raw
            + (Int128)value.Y.Raw * value.Y.Raw
            + (Int128)value.Z.Raw * value.Z.Raw);
    }

    /// <summary>
    /// Returns overlap * 65536 / lengthScaled, rounded down, which is overlap / |axis| in raw
    /// units. It clamps to int.MaxValue, and it returns 1 instead of 0 for any positive overlap, so
    /// a real overlap never reports zero depth.
    /// </summary>
    private static int DepthRaw(Int128 overlap, UInt128 lengthScaled)
    {
        if (overlap <= 0 || lengthScaled == 0)
        {
            return 0;
        }
        // Shifting left by 16 would overflow here, so the depth is clamped instead.
        if ((UInt128)overlap > UInt128.MaxValue >> 16)
        {
            return int.MaxValue;
        }

        var scaledOverlap = (UInt128)overlap << 16;
        var depth = scaledOverlap / lengthScaled;
        if (depth == 0)
        {
            return 1;
        }

        return depth <= int.MaxValue ? (int)depth : int.MaxValue;
    }

    /// <summary>
    /// Compares a/b with c/d without multiplying, by comparing whole parts and then the reciprocals
    /// of the remainders, like a continued fraction. Denominators must be nonzero. Example: 7/3 vs
    /// 5/2 have whole part 2; the remainders give 3/1 vs 2/1 with the order reversed, and 3 &gt; 2
    /// reversed gives -1, so 7/3 &lt; 5/2.
    /// </summary>
    private static int ComparePositiveFractions(
        UInt128 leftNumerator,
        UInt128 leftDenominator,
        UInt128 rightNumerator,
        UInt128 rightDenominator)
    {
        var reversed = false;
        while (true)
        {
            var leftWhole = leftNumerator / leftDenominator;
            var rightWhole = rightNumerator / rightDenominator;
            if (leftWhole != rightWhole)
            {
                var comparison = leftWhole < rightWhole ? -1 : 1;
                return reversed ? -comparison : comparison;
            }

            var leftRemainder = leftNumerator % leftDenominator;
            var rightRemainder = rightNumerator % rightDenominator;
            // If exactly one remainder is zero, that fraction is the whole number and the smaller
            // one; if both are zero, the fractions are equal.
            if (leftRemainder == 0 || rightRemainder == 0)
            {
                var comparison = leftRemainder == rightRemainder
                    ? 0
                    : leftRemainder == 0 ? -1 : 1;
                return reversed ? -comparison : comparison;
            }

            // Each value moves to the reciprocal of its fractional part, which reverses the order,
            // hence the flag.
            leftNumerator = leftDenominator;
            leftDenominator = leftRemainder;
            rightNumerator = rightDenominator;
            rightDenominator = rightRemainder;
            reversed = !reversed;
        }
    }

    /// <summary>
    /// Finds the square root rounded down, one bit at a time: bit starts at the highest power of
    /// four that fits, and each step either takes away result + bit or leaves value alone.
    /// </summary>
    private static UInt128 IntegerSqrt(UInt128 value)
    {
        UInt128 result = 0;
        UInt128 bit = (UInt128)1 << 126;
        while (bit > value)
        {
            bit >>= 2;
        }

        while (bit != 0)
        {
            if (value >= result + bit)
            {
                value -= result + bit;
                result = (result >> 1) + bit;
            }
            else
            {
                result >>= 1;
            }

            bit >>= 2;
        }

        return result;
    }

    private static UInt128 Magnitude(Int128 value)
    {
        return value < 0 ? (UInt128)(-value) : (UInt128)value;
    }

    /// <summary>
    /// Euclid's algorithm; the gcd of 0 and 0 is 0, which Primitive treats separately.
    /// </summary>
    private static UInt128 GreatestCommonDivisor(UInt128 left, UInt128 right)
    {
        while (right != 0)
        {
            var remainder = left % right;
            left = right;
            right = remainder;
        }

        return left;
    }

    /// <summary>
    /// Difference of the two centers, from A to B, with the subtraction done in long.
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
    /// Difference of two rotated vertex offsets, kept in long so the cross product can be formed in
    /// Int128.
    /// </summary>
    private readonly struct EdgeDirection
    {
        public readonly long X;
        public readonly long Y;
        public readonly long Z;

        public EdgeDirection(long x, long y, long z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static EdgeDirection Between(FixVec3 from, FixVec3 to)
        {
            return new EdgeDirection(
                (long)to.X.Raw - from.X.Raw,
                (long)to.Y.Raw - from.Y.Raw,
                (long)to.Z.Raw - from.Z.Raw);
        }
    }

    /// <summary>
    /// An integer direction with Int128 components, used so projections and cross products of raw
    /// values are exact.
    /// </summary>
    private readonly struct WideAxis : IEquatable<WideAxis>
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

        public static WideAxis From(FixVec3 value)
        {
            return new WideAxis(value.X.Raw, value.Y.Raw, value.Z.Raw);
        }

        /// <summary>
        /// The usual cross product, with each product widened to Int128 before subtracting.
        /// </summary>
        public static WideAxis Cross(EdgeDirection left, EdgeDirection right)
        {
            return new WideAxis(
                (Int128)left.Y * right.Z - (Int128)left.Z * right.Y,
                (Int128)left.Z * right.X - (Int128)left.X * right.Z,
                (Int128)left.X * right.Y - (Int128)left.Y * right.X);
        }

        /// <summary>
        /// Example: (-2,3,0) becomes (2,-3,0) with unchanged false; the zero vector counts as
        /// unchanged.
        /// </summary>
        public WideAxis Canonicalized(out bool unchanged)
        {
            unchanged = X > 0 || (X == 0 && Y > 0) || (X == 0 && Y == 0 && Z >= 0);
            return unchanged ? this : new WideAxis(-X, -Y, -Z);
        }

        /// <summary>
        /// Example: (4,-6,0) divides by gcd 2 to give (2,-3,0); the zero vector is returned as it
        /// is, since its gcd is 0.
        /// </summary>
        public WideAxis Reduced()
        {
            var scale = GreatestCommonDivisor(
                Magnitude(X),
                GreatestCommonDivisor(Magnitude(Y), Magnitude(Z)));
            return scale <= 1
                ? this
                : new WideAxis(X / (Int128)scale, Y / (Int128)scale, Z / (Int128)scale);
        }

        /// <summary>
        /// Works out the square root of x*x + y*y + z*z rounded down, then extends it by 16 more
        /// binary digits, one per loop, so the result is the length times 65536. Example: total 25
        /// gives root 5 and 5*65536 = 327680. The method fails on overflow or on a zero vector.
        /// </summary>
        public bool TryLengthScaled(out UInt128 lengthScaled)
        {
            var x = Magnitude(X);
            var y = Magnitude(Y);
            var z = Magnitude(Z);
            if (!TrySquare(x, out var xSquared)
                || !TrySquare(y, out var ySquared)
                || !TrySquare(z, out var zSquared)
                || !TryAdd(xSquared, ySquared, out var partial)
                || !TryAdd(partial, zSquared, out var total)
                || total == 0)
            {
                lengthScaled = 0;
                return false;
            }

            var root = IntegerSqrt(total);
            var remainder = total - root * root;
            // Each pass multiplies the remainder by four and adds one bit to the root, as in long
            // division for square roots.
            for (var i = 0; i < 16; i++)
            {
                remainder <<= 2;
                var trialSubtrahend = (root << 2) + 1;
                if (remainder >= trialSubtrahend)
                {
                    remainder -= trialSubtrahend;
                    root = (root << 1) + 1;
                }
                else
                {
                    root <<= 1;
                }
            }

            lengthScaled = root;
            return true;
        }

        /// <summary>
        /// Projects hull offset plus center delta onto the axis; pass a default CenterDelta for
        /// hull A.
        /// </summary>
        public Int128 Dot(FixVec3 offset, CenterDelta center)
        {
            return X * (center.X + offset.X.Raw)
                + Y * (center.Y + offset.Y.Raw)
                + Z * (center.Z + offset.Z.Raw);
        }

        /// <summary>
        /// Each component becomes component * 65536 / length, so a unit length maps to 65536 raw;
        /// an axis whose length cannot be measured gives FixVec3.Zero.
        /// </summary>
        public FixVec3 Normalized()
        {
            if (!TryLengthScaled(out var length) || length == 0)
            {
                return FixVec3.Zero;
            }

            return new FixVec3(
                Fixed32.FromRaw(NormalRaw(X, length)),
                Fixed32.FromRaw(NormalRaw(Y, length)),
                Fixed32.FromRaw(NormalRaw(Z, length)));
        }

        public bool Equals(WideAxis other) => X == other.X && Y == other.Y && Z == other.Z;

        /// <summary>
        /// The check value &gt; MaxValue / value catches overflow before the multiply; zero is
        /// always allowed.
        /// </summary>
        private static bool TrySquare(UInt128 value, out UInt128 square)
        {
            if (value != 0 && value > UInt128.MaxValue / value)
            {
                square = 0;
                return false;
            }

            square = value * value;
            return true;
        }

        private static bool TryAdd(UInt128 left, UInt128 right, out UInt128 sum)
        {
            if (left > UInt128.MaxValue - right)
            {
                sum = 0;
                return false;
            }

            sum = left + right;
            return true;
        }

        /// <summary>
        /// Because denominator already carries a factor of 65536, shifting by 32 leaves a result
        /// with 65536 as one unit. The result is rounded half away from zero and clamped to the int
        /// range.
        /// </summary>
        private static int NormalRaw(Int128 component, UInt128 denominator)
        {
            var scaled = component << 32;
            var divisor = (Int128)denominator;
            Int128 rounded = scaled >= 0
                ? (scaled + (divisor >> 1)) / divisor
                : -((-scaled + (divisor >> 1)) / divisor);
            if (rounded > int.MaxValue)
            {
                return int.MaxValue;
            }
            return rounded < int.MinValue ? int.MinValue : (int)rounded;
        }
    }

    /// <summary>
    /// One rated axis: its reduced direction, its overlap in axis units with the length that turns
    /// it into depth, which side of the axis to push toward, and its features.
    /// </summary>
    private readonly struct Candidate
    {
        public readonly WideAxis Axis;
        public readonly Int128 Overlap;
        public readonly UInt128 LengthScaled;
        public readonly bool PositiveDirection;
        public readonly ConvexSatAxisKind3D SourceKind;
        public readonly ConvexSatAxisKind3D AxisKind;
        public readonly int AxisA;
        public readonly int AxisB;
        public readonly CandidateOrder Order;

        public Candidate(
            WideAxis axis,
            Int128 overlap,
            UInt128 lengthScaled,
            bool positiveDirection,
            ConvexSatAxisKind3D sourceKind,
            ConvexSatAxisKind3D axisKind,
            int axisA,
            int axisB,
            CandidateOrder order)
        {
            Axis = axis;
            Overlap = overlap;
            LengthScaled = lengthScaled;
            PositiveDirection = positiveDirection;
            SourceKind = sourceKind;
            AxisKind = axisKind;
            AxisA = axisA;
            AxisB = axisB;
            Order = order;
        }

        /// <summary>
        /// The unit axis, flipped so that it points in the direction that moves B out of A.
        /// </summary>
        public FixVec3 Normal()
        {
            var normal = Axis.Normalized();
            return PositiveDirection ? normal : -normal;
        }
    }

    /// <summary>
    /// Total tie-break order for equally deep axes: supported faces come first, then edges, then
    /// unsupported axes. After that it compares the primitive axis and then the identity and
    /// feature pairs.
    /// </summary>
    private readonly struct CandidateOrder : IComparable<CandidateOrder>
    {
        private readonly int _kind;
        private readonly Int128 _x;
        private readonly Int128 _y;
        private readonly Int128 _z;
        private readonly int _identity0;
        private readonly int _feature0;
        private readonly int _identity1;
        private readonly int _feature1;

        public CandidateOrder(
            ConvexSatAxisKind3D kind,
            ConvexSatAxisKind3D sourceKind,
            WideAxis axis,
            int identityA,
            int identityB,
            int featureA,
            int featureB)
        {
            Primitive(axis, out _x, out _y, out _z);
            // Rank 0 for faces, 1 for supported edges, 2 for Unsupported, so lower ranks win.
            _kind = kind == ConvexSatAxisKind3D.FaceA || kind == ConvexSatAxisKind3D.FaceB
                ? 0
                : kind == ConvexSatAxisKind3D.Edge ? 1 : 2;
            // A face of B is keyed by B's identity and face index, and the unused second slot is
            // filled with int.MaxValue and -1.
            if (sourceKind == ConvexSatAxisKind3D.FaceB)
            {
                _identity0 = identityB;
                _feature0 = featureB;
                _identity1 = int.MaxValue;
                _feature1 = -1;
                return;
            }

            // Edge pairs put the lower identity first, so swapping A and B gives the same key.
            if (sourceKind == ConvexSatAxisKind3D.Edge && identityB < identityA)
            {
                _identity0 = identityB;
                _feature0 = featureB;
                _identity1 = identityA;
                _feature1 = featureA;
                return;
            }

            _identity0 = identityA;
            _feature0 = featureA;
            _identity1 = sourceKind == ConvexSatAxisKind3D.Edge ? identityB : int.MaxValue;
            _feature1 = sourceKind == ConvexSatAxisKind3D.Edge ? featureB : -1;
        }

        /// <summary>
        /// Lexicographic comparison over rank, x, y, z, then both identity and feature pairs.
        /// </summary>
        public int CompareTo(CandidateOrder other)
        {
            int result = Compare(_kind, other._kind);
            if (result != 0) { return result; }
            result = _x.CompareTo(other._x);
            if (result != 0) { return result; }
            result = _y.CompareTo(other._y);
            if (result != 0) { return result; }
            result = _z.CompareTo(other._z);
            if (result != 0) { return result; }
            result = Compare(_identity0, other._identity0);
            if (result != 0) { return result; }
            result = Compare(_feature0, other._feature0);
            if (result != 0) { return result; }
            result = Compare(_identity1, other._identity1);
            return result != 0 ? result : Compare(_feature1, other._feature1);
        }

        /// <summary>
        /// Divides the axis by the gcd of its components; the zero vector maps to zeros rather than
        /// dividing by zero.
        /// </summary>
        private static void Primitive(WideAxis axis, out Int128 x, out Int128 y, out Int128 z)
        {
            var scale = GreatestCommonDivisor(
                Magnitude(axis.X),
                GreatestCommonDivisor(Magnitude(axis.Y), Magnitude(axis.Z)));
            if (scale == 0)
            {
                x = y = z = 0;
                return;
            }

            var divisor = (Int128)scale;
            x = axis.X / divisor;
            y = axis.Y / divisor;
            z = axis.Z / divisor;
        }
    }

    /// <summary>
    /// Three-way comparison of two ints that returns -1, 0 or 1.
    /// </summary>
    private static int Compare(int left, int right) => left < right ? -1 : left > right ? 1 : 0;
}
