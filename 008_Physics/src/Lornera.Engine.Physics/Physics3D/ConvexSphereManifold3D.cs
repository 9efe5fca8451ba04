/*
 * Builds a single-point contact manifold between a convex hull and a rounded surface, which is
 * either a whole sphere or one spherical cap of a capsule, from a contact normal and depth
 * computed elsewhere. The core rotates the hull vertices once into a stack buffer and picks the
 * hull vertex, edge or face that supports the normal. It then derives a point on the hull and a
 * matching point on the sphere, and cross-checks depths and the feature choice with Int128
 * arithmetic on raw fixed-point values. Any inconsistency, overflow or malformed topology makes
 * the entry points return false with a default manifold.
 */
using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static class ConvexSphereManifold3D
{
    /// <summary>
    /// Hull-side feature tokens are OR-ed with an index below 1024, so the kind occupies bits 10
    /// and 11 and the whole token fits in 12 bits. A vertex token carries the vertex's boundary
    /// feature number, not its position in the vertex array.
    /// </summary>
    private const uint VertexToken = 1024u;
    private const uint EdgeToken = 2048u;
    private const uint FaceToken = 3072u;
    /// <summary>
    /// Rounded-side token passed by TryBuild; it meets the core's rule that rounded-surface tokens
    /// lie in 3072..4095.
    /// </summary>
    private const uint SphereToken = 3072u;
    /// <summary>
    /// Raw-unit slop shared by the support-tie test, the edge-interior margin, the face-interior
    /// margin and the cap-ownership margin.
    /// </summary>
    private const int SupportSlopRaw = 8;
    /// <summary>
    /// Allowed deviation of a normal's raw length from Fixed32.One.Raw. The same value also caps
    /// the hull vertex count and sizes every stackalloc buffer here.
    /// </summary>
    private const int UnitNormalSlopRaw = 64;
    /// <summary>
    /// Multiplier for the raw cross-product bound in IsAlignedNormal.
    /// </summary>
    private const int NormalAlignmentSlopRaw = 2;
    /// <summary>
    /// Largest raw difference allowed between two independently computed depths before the contact
    /// is rejected.
    /// </summary>
    private const int DepthAgreementRaw = 16;
    /// <summary>
    /// Upper bound on any accepted depth, in raw units.
    /// </summary>
    private const int MaximumPromotedDepthRaw = 524288;

    /// <summary>
    /// Full-sphere entry: the sphere is the rounded side, and no capsule cap check runs.
    /// </summary>
    public static bool TryBuild(
        HullTopology3D topology,
        FixVec3 convexCenter,
        FixQuat convexOrientation,
        FixVec3 sphereCenter,
        Fixed32 sphereRadius,
        FixVec3 contactNormal,
        Fixed32 contactDepth,
        bool convexIsA,
        out ContactManifold3D manifold)
    {
        return TryBuildSphericalSurface(
            topology,
            convexCenter,
            convexOrientation,
            sphereCenter,
            sphereRadius,
            contactNormal,
            contactDepth,
            convexIsA,
            SphereToken,
            out manifold);
    }

    /// <summary>
    /// Sphere-like entry for callers that supply their own rounded-surface token; the core rejects
    /// any token outside 3072..4095.
    /// </summary>
    internal static bool TryBuildSphericalSurface(
        HullTopology3D topology,
        FixVec3 convexCenter,
        FixQuat convexOrientation,
        FixVec3 sphereCenter,
        Fixed32 sphereRadius,
        FixVec3 contactNormal,
        Fixed32 contactDepth,
        bool convexIsA,
        uint roundedSurfaceToken,
        out ContactManifold3D manifold)
    {
        return TryBuildSphericalSurfaceCore(
            topology,
            convexCenter,
            convexOrientation,
            sphereCenter,
            sphereRadius,
            contactNormal,
            contactDepth,
            convexIsA,
            roundedSurfaceToken,
            false,
            default,
            default,
            -1,
            out manifold);
    }

    /// <summary>
    /// Capsule entry: the cap at endpoint0 (capIndex 0) or endpoint1 (capIndex 1) is treated as a
    /// sphere of capsuleRadius. The core also requires that cap to be the end nearer the hull along
    /// the outward direction, both before and after the normal is refined.
    /// </summary>
    internal static bool TryBuildCapsuleSurface(
        HullTopology3D topology,
        FixVec3 convexCenter,
        FixQuat convexOrientation,
        FixVec3 endpoint0,
        FixVec3 endpoint1,
        int capIndex,
        Fixed32 capsuleRadius,
        FixVec3 contactNormal,
        Fixed32 contactDepth,
        bool convexIsA,
        uint roundedSurfaceToken,
        out ContactManifold3D manifold)
    {
        return TryBuildSphericalSurfaceCore(
            topology,
            convexCenter,
            convexOrientation,
            capIndex == 0 ? endpoint0 : endpoint1,
            capsuleRadius,
            contactNormal,
            contactDepth,
            convexIsA,
            roundedSurfaceToken,
            true,
            endpoint0,
            endpoint1,
            capIndex,
            out manifold);
    }

    /// <summary>
    /// endpoint0, endpoint1 and capIndex are read only when requireCanonicalCap is set.
    /// </summary>
    private static bool TryBuildSphericalSurfaceCore(
        HullTopology3D topology,
        FixVec3 convexCenter,
        FixQuat convexOrientation,
        FixVec3 sphereCenter,
        Fixed32 sphereRadius,
        FixVec3 contactNormal,
        Fixed32 contactDepth,
        bool convexIsA,
        uint roundedSurfaceToken,
        bool requireCanonicalCap,
        FixVec3 endpoint0,
        FixVec3 endpoint1,
        int capIndex,
        out ContactManifold3D manifold)
    {
        manifold = default;
        // token >> 10 == 3 together with token <= 4095 admits exactly 3072..4095. The uint cast
        // turns a negative capIndex into a large value, so only 0 and 1 pass. IsTopologyValid also
        // bounds the vertex count by the stack buffer size, which the slicing below relies on.
        if (sphereRadius.Raw <= 0 || contactDepth.Raw <= 0 ||
            contactDepth.Raw > MaximumPromotedDepthRaw ||
            roundedSurfaceToken >> 10 != 3u ||
            roundedSurfaceToken > 4095u ||
            (requireCanonicalCap && (uint)capIndex >= 2u) ||
            !IsTopologyValid(topology))
        {
            return false;
        }

        // A non-unit input normal is normalized for the vertex and edge paths. The face path keeps
        // the supplied contactDepth instead of recomputing it, and it returns false unless the
        // normal was already unit.
        bool inputWasUnit = IsUnitNormal(contactNormal);
        FixVec3 referenceOutward = inputWasUnit
            ? contactNormal
            : FixMath.Normalize(contactNormal);
        if (!IsUnitNormal(referenceOutward))
        {
            return false;
        }

        // referenceNormal is the hull's outward direction toward the sphere: the contact normal as
        // given when the hull is body A, and negated otherwise. Negation fails only when a
        // component equals int.MinValue.
        FixVec3 referenceNormal;
        if (convexIsA)
        {
            referenceNormal = referenceOutward;
        }
        else if (!TryNegate(referenceOutward, out referenceNormal))
        {
            return false;
        }

        // Holds the hull vertices rotated into world orientation but not yet translated by
        // convexCenter.
        Span<FixVec3> offsets = stackalloc FixVec3[UnitNormalSlopRaw];
        offsets = offsets.Slice(0, topology.Vertices.Length);
        if (!TryRotate(topology.Vertices, convexOrientation, offsets) ||
            !TrySelectReferenceFeature(topology, convexOrientation, offsets, referenceNormal, out ReferenceFeature feature))
        {
            return false;
        }
        // First cap check, against the reference normal; it is repeated after refinement against
        // the final outward direction.
        if (requireCanonicalCap &&
            !HasCanonicalCapOwnership(endpoint0, endpoint1, referenceNormal, capIndex))
        {
            return false;
        }

        // roundedPoint ends on the hull and witnessPoint on the sphere. feasibleOutward is the
        // hull-outward direction actually used, and manifoldNormal is that direction oriented for
        // the A/B pair. Face contacts keep the input normal as manifoldNormal.
        FixVec3 roundedPoint;
        FixVec3 manifoldNormal = referenceOutward;
        FixVec3 feasibleOutward;
        FixVec3 witnessPoint;
        uint featureToken;
        bool refineFromQueryPair = false;
        // Face path: the sphere's deepest point is projected onto the face plane and must land
        // strictly inside the face polygon.
        if (feature.Kind == ReferenceFeatureKind.Face)
        {
            if (!inputWasUnit)
            {
                return false;
            }

            // The witness is the sphere center moved one radius along -referenceNormal, that is,
            // toward the hull.
            if (!TrySpherePointTowardHull(sphereCenter, sphereRadius, referenceNormal, out witnessPoint))
            {
                return false;
            }

            int faceIndex = feature.Index;
            ConvexFace3D face = topology.Faces[faceIndex];
            // The face must point at its own plane and have between 3 and UnitNormalSlopRaw vertex
            // indices, which is the size of facePoints.
            if (face.PlaneIndex != faceIndex ||
                face.VertexIndices == null ||
                face.VertexIndices.Length < 3 ||
                face.VertexIndices.Length > UnitNormalSlopRaw)
            {
                return false;
            }

            Span<FixVec3> facePoints = stackalloc FixVec3[UnitNormalSlopRaw];
            facePoints = facePoints.Slice(0, face.VertexIndices.Length);
            int previousIndex = face.VertexIndices[0];
            for (int i = 0; i < face.VertexIndices.Length; i++)
            {
                int vertexIndex = face.VertexIndices[i];
                // Each index must address a rotated vertex, must not be smaller than the face's
                // first index, and must not repeat an earlier one; the inner loop catches repeats.
                if ((uint)vertexIndex >= (uint)offsets.Length || i > 0 && vertexIndex < previousIndex)
                {
                    return false;
                }
                for (int j = 0; j < i; j++)
                {
                    if (face.VertexIndices[j] == vertexIndex)
                    {
                        return false;
                    }
                }
                if (!TryWorldPoint(convexCenter, offsets[vertexIndex], out facePoints[i]))
                {
                    return false;
                }
            }

            feasibleOutward = feature.Outward;
            // planeSeparation is dot(witness − first face vertex, outward) in raw-squared scale.
            // TryProjectToPlane divides by |outward|², which puts the projected point on the face
            // plane.
            System.Int128 planeSeparation = DirectionValue(witnessPoint, facePoints[0], feasibleOutward);
            if (!TryProjectToPlane(witnessPoint, feasibleOutward, planeSeparation, out roundedPoint) ||
                !IsStrictlyInside(facePoints, feasibleOutward, roundedPoint))
            {
                return false;
            }
            // Example: face 5 gives 3072 | 5 = 3077.
            featureToken = FaceToken | (uint)faceIndex;
        }
        else if (feature.Kind == ReferenceFeatureKind.Edge)
        {
            // Edge path: the point on the edge nearest the sphere center must lie strictly between
            // the endpoints. The outward direction then runs from that point to the center and
            // must agree in sign with referenceNormal.
            ConvexEdge3D edge = topology.Edges[feature.Index];
            if (!TryWorldPoint(convexCenter, offsets[edge.VertexA], out FixVec3 edgeStart) ||
                !TryWorldPoint(convexCenter, offsets[edge.VertexB], out FixVec3 edgeEnd) ||
                !TryClosestInteriorPointOnEdge(edgeStart, edgeEnd, sphereCenter, out roundedPoint) ||
                !TryCanonicalRoundedOutward(sphereCenter, roundedPoint, referenceNormal, out feasibleOutward) ||
                !TrySpherePointTowardHull(sphereCenter, sphereRadius, feasibleOutward, out witnessPoint) ||
                !TryOrientedNormal(feasibleOutward, convexIsA, out manifoldNormal))
            {
                return false;
            }
            // Vertex and edge contacts recompute their outward direction, so their depth is
            // derived analytically and the feature is reselected below.
            refineFromQueryPair = true;
            featureToken = EdgeToken | (uint)feature.Index;
        }
        else
        {
            // Vertex path: the hull point is the vertex itself. feature.Index holds its boundary
            // feature number, while VertexIndex addresses offsets.
            if (feature.Kind != ReferenceFeatureKind.Vertex ||
                !TryWorldPoint(convexCenter, offsets[feature.VertexIndex], out roundedPoint) ||
                !TryCanonicalRoundedOutward(sphereCenter, roundedPoint, referenceNormal, out feasibleOutward) ||
                !TrySpherePointTowardHull(sphereCenter, sphereRadius, feasibleOutward, out witnessPoint) ||
                !TryOrientedNormal(feasibleOutward, convexIsA, out manifoldNormal))
            {
                return false;
            }
            refineFromQueryPair = true;
            featureToken = VertexToken | (uint)feature.Index;
        }

        // Selection is rerun with the recomputed outward direction and must return the same kind
        // and index. Otherwise the contact would name a feature that does not support its own
        // normal.
        if (refineFromQueryPair &&
            (!TrySelectReferenceFeature(topology, convexOrientation, offsets, feasibleOutward, out ReferenceFeature confirmed) ||
                confirmed.Kind != feature.Kind ||
                confirmed.Index != feature.Index))
        {
            return false;
        }
        if (requireCanonicalCap &&
            !HasCanonicalCapOwnership(endpoint0, endpoint1, feasibleOutward, capIndex))
        {
            return false;
        }

        // separation is (distance from roundedPoint to the sphere center along the outward
        // direction − radius), scaled by normalLength; a negative value means overlap. Example:
        // center 1000 raw units out, radius 1200, normal length L gives −200·L, so the depth is
        // 200.
        long normalLength = FixMath.LengthRaw(feasibleOutward);
        System.Int128 separation = DirectionValue(sphereCenter, roundedPoint, feasibleOutward) -
            (System.Int128)sphereRadius.Raw * normalLength;
        // Depth measured from the sphere-side witness, in the same scale; it must also agree with
        // the stored depth.
        System.Int128 angularSeparation = DirectionValue(witnessPoint, roundedPoint, feasibleOutward);
        // Face contacts keep contactDepth after checking that it agrees within DepthAgreementRaw.
        // Vertex and edge contacts replace it with the analytic depth. A witness equal to the hull
        // point is rejected.
        Fixed32 storedDepth = contactDepth;
        if (normalLength <= 0 ||
            ((refineFromQueryPair ? !TryAnalyticDepth(separation, normalLength, out storedDepth) :
                !TryWitnessDepth(separation, normalLength, contactDepth.Raw)) ||
            !TryWitnessDepth(angularSeparation, normalLength, storedDepth.Raw) ||
            witnessPoint.Equals(roundedPoint) ||
            !TryWitnessDepth(DirectionValue(witnessPoint, roundedPoint, feasibleOutward),
                normalLength, storedDepth.Raw)))
        {
            return false;
        }
        // Packs two 12-bit tokens with body A's in the low bits. Example: hull as A on face 5 with
        // token 3072 gives 3077 | (3072 << 12) = 12,585,989.
        uint roundedFeature = convexIsA
            ? featureToken | (roundedSurfaceToken << 12)
            : roundedSurfaceToken | (featureToken << 12);
        // The hull point belongs to whichever body the hull is, and the sphere witness to the
        // other.
        FixVec3 pointA = convexIsA ? roundedPoint : witnessPoint;
        FixVec3 pointB = convexIsA ? witnessPoint : roundedPoint;
        // Final check in the solver's frame: B − A along manifoldNormal must be negative, and its
        // magnitude must agree with storedDepth within DepthAgreementRaw.
        if (!TrySolverPenetration(pointA, pointB, manifoldNormal,
                storedDepth.Raw, out Fixed32 solverPenetration))
        {
            return false;
        }

        // The manifold carries both the stored depth and the separately measured solver
        // penetration.
        manifold = ContactManifold3D.PersistentSingle(
            manifoldNormal,
            storedDepth,
            new ManifoldPoint3D(pointA, pointB, roundedFeature),
            solverPenetration);
        return true;
    }

    /// <summary>
    /// Accepts topology with non-null arrays, 1..UnitNormalSlopRaw vertices, equal nonzero face and
    /// plane counts up to 1024, 1..1024 edges, and one feature slot per vertex numbered
    /// canonically.
    /// </summary>
    private static bool IsTopologyValid(HullTopology3D topology)
    {
        if (topology.Vertices == null || topology.Planes == null || topology.Faces == null ||
            topology.Edges == null || topology.VertexFeatureIndices == null ||
            topology.Vertices.Length == 0 || topology.Vertices.Length > UnitNormalSlopRaw ||
            topology.Planes.Length == 0 || topology.Faces.Length != topology.Planes.Length ||
            topology.Faces.Length > 1024 ||
            topology.Edges.Length == 0 || topology.Edges.Length > 1024 ||
            topology.VertexFeatureIndices.Length != topology.Vertices.Length ||
            !HasCanonicalVertexFeatures(topology))
        {
            return false;
        }

        // Marks vertices that at least one edge touches; the buffer size matches the vertex bound.
        Span<bool> referenced = stackalloc bool[UnitNormalSlopRaw];
        referenced.Clear();
        for (int edgeIndex = 0; edgeIndex < topology.Edges.Length; edgeIndex++)
        {
            ConvexEdge3D edge = topology.Edges[edgeIndex];
            // Each edge has VertexA < VertexB and two boundary endpoints. Edges must be strictly
            // ascending by CompareTo, which also rejects duplicate edges.
            if ((uint)edge.VertexA >= (uint)topology.Vertices.Length ||
                (uint)edge.VertexB >= (uint)topology.Vertices.Length ||
                edge.VertexA >= edge.VertexB ||
                topology.VertexFeatureIndices[edge.VertexA] < 0 ||
                topology.VertexFeatureIndices[edge.VertexB] < 0 ||
                edgeIndex > 0 && topology.Edges[edgeIndex - 1].CompareTo(edge) >= 0)
            {
                return false;
            }
            referenced[edge.VertexA] = true;
            referenced[edge.VertexB] = true;
        }
        for (int vertexIndex = 0; vertexIndex < topology.Vertices.Length; vertexIndex++)
        {
            // A vertex must lie on an edge exactly when it has a feature number, so the numbering
            // and the edge list describe the same vertex set.
            if (referenced[vertexIndex] != (topology.VertexFeatureIndices[vertexIndex] >= 0))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Classifies the support region along referenceOutward by how many boundary vertices tie for
    /// the maximum: one gives a vertex, two give an edge, and any other count falls through to face
    /// selection.
    /// </summary>
    private static bool TrySelectReferenceFeature(
        HullTopology3D topology,
        FixQuat orientation,
        Span<FixVec3> offsets,
        FixVec3 referenceOutward,
        out ReferenceFeature feature)
    {
        feature = default;

        // The maximum is taken over all vertices, including those without a feature number, so a
        // non-boundary support vertex can leave zero candidates.
        System.Int128 supportDot = System.Int128.MinValue;
        for (int vertexIndex = 0; vertexIndex < offsets.Length; vertexIndex++)
        {
            System.Int128 value = Dot(offsets[vertexIndex], referenceOutward);
            if (value > supportDot)
            {
                supportDot = value;
            }
        }

        // In Dot's scale, a raw offset times a near-unit raw normal, this margin corresponds to
        // about SupportSlopRaw raw units of distance.
        System.Int128 margin =
            (System.Int128)SupportSlopRaw * Fixed32.One.Raw;
        int candidateCount = 0;
        int firstVertex = -1;
        int secondVertex = -1;
        for (int vertexIndex = 0; vertexIndex < offsets.Length; vertexIndex++)
        {
            if (topology.VertexFeatureIndices[vertexIndex] < 0)
            {
                continue;
            }
            System.Int128 distance = supportDot - Dot(offsets[vertexIndex], referenceOutward);
            if (distance < 0 || distance > margin)
            {
                continue;
            }
            // Only the first two candidates are remembered; the count keeps running so that three
            // or more can be detected.
            if (candidateCount == 0)
            {
                firstVertex = vertexIndex;
            }
            else if (candidateCount == 1)
            {
                secondVertex = vertexIndex;
            }
            candidateCount++;
        }

        if (candidateCount == 1)
        {
            int vertexFeature = topology.VertexFeatureIndices[firstVertex];
            // The feature number must fit the 10 index bits of a token.
            if ((uint)vertexFeature >= VertexToken)
            {
                return false;
            }
            feature = ReferenceFeature.Vertex(vertexFeature, firstVertex);
            return true;
        }

        if (candidateCount == 2)
        {
            // Any result outside the edge array, including a negative one through the uint cast,
            // fails.
            int edgeIndex = topology.FindEdge(firstVertex, secondVertex);
            if ((uint)edgeIndex >= (uint)topology.Edges.Length ||
                edgeIndex >= 1024)
            {
                return false;
            }
            feature = ReferenceFeature.Edge(edgeIndex);
            return true;
        }

        // The assignment inside the condition runs only when face selection succeeds, so feature
        // stays default on failure.
        return TrySelectReferenceFace(
            topology,
            orientation,
            offsets,
            referenceOutward,
            out int faceIndex,
            out FixVec3 faceOutward)
            && (feature = ReferenceFeature.Face(faceIndex, faceOutward)).Kind == ReferenceFeatureKind.Face;
    }

    /// <summary>
    /// Feature numbers must be -1 or run 0, 1, 2, … in vertex order, and their count must equal
    /// BoundaryVertexCount. Example: [0, -1, 1, 2] passes with a count of 3, while [1, 0] or [0,
    /// -2] fails.
    /// </summary>
    private static bool HasCanonicalVertexFeatures(HullTopology3D topology)
    {
        if ((uint)topology.BoundaryVertexCount > (uint)topology.Vertices.Length)
        {
            return false;
        }

        int expected = 0;
        for (int vertexIndex = 0; vertexIndex < topology.VertexFeatureIndices.Length; vertexIndex++)
        {
            int featureIndex = topology.VertexFeatureIndices[vertexIndex];
            if (featureIndex == -1)
            {
                continue;
            }
            if (featureIndex != expected++)
            {
                return false;
            }
        }
        return expected == topology.BoundaryVertexCount;
    }

    /// <summary>
    /// Picks the plane whose rotated normal has the largest dot with referenceOutward. The best
    /// must be unique, nearly parallel to referenceOutward, and spanned by vertices on the support
    /// plane.
    /// </summary>
    private static bool TrySelectReferenceFace(
        HullTopology3D topology,
        FixQuat orientation,
        Span<FixVec3> offsets,
        FixVec3 referenceOutward,
        out int faceIndex,
        out FixVec3 faceOutward)
    {
        faceIndex = -1;
        faceOutward = default;

        System.Int128 bestFaceDot = System.Int128.MinValue;
        bool faceTied = false;
        for (int candidatePlaneIndex = 0; candidatePlaneIndex < topology.Planes.Length; candidatePlaneIndex++)
        {
            // Every plane normal must rotate successfully and stay unit, or selection fails for
            // the whole hull.
            if (!LocalHullSupport3D.TryRotate(orientation, PlaneNormal(topology.Planes[candidatePlaneIndex]), out FixVec3 outward) ||
                !IsUnitNormal(outward))
            {
                return false;
            }
            System.Int128 value = Dot(outward, referenceOutward);
            // A tie counts only against the current best. Example: dots 5, 7, 7 leave it tied,
            // while 7, 7, 9 clear the tie.
            if (value == bestFaceDot)
            {
                faceTied = true;
            }
            else if (value > bestFaceDot)
            {
                bestFaceDot = value;
                faceIndex = candidatePlaneIndex;
                faceOutward = outward;
                faceTied = false;
            }
        }
        return faceIndex >= 0 &&
            !faceTied &&
            IsAlignedNormal(faceOutward, referenceOutward) &&
            IsSupportingFace(topology, offsets, faceIndex, faceOutward);
    }

    /// <summary>
    /// Returns true when the capsule axis from endpoint0 to endpoint1 points away from the hull
    /// (cap 0) or toward it (cap 1) by more than the margin. An axis nearly perpendicular to the
    /// outward direction fails for both caps.
    /// </summary>
    private static bool HasCanonicalCapOwnership(
        FixVec3 endpoint0,
        FixVec3 endpoint1,
        FixVec3 faceOutward,
        int expectedCap)
    {
        System.Int128 axialDot =
            (System.Int128)((long)endpoint1.X.Raw - endpoint0.X.Raw) * faceOutward.X.Raw +
            (System.Int128)((long)endpoint1.Y.Raw - endpoint0.Y.Raw) * faceOutward.Y.Raw +
            (System.Int128)((long)endpoint1.Z.Raw - endpoint0.Z.Raw) * faceOutward.Z.Raw;
        // Example: with outward (One, 0, 0) and an axis x-difference of 100 raw, axialDot is
        // 100·One against a margin of 8·One, so cap 0 passes. A difference of 5 fails both caps.
        System.Int128 margin =
            (Abs(faceOutward.X.Raw) + Abs(faceOutward.Y.Raw) + Abs(faceOutward.Z.Raw)) *
            SupportSlopRaw;
        return expectedCap == 0 ? axialDot > margin : axialDot < -margin;
    }

    /// <summary>
    /// A face supports the hull along outward when every one of its vertices lies within the
    /// support margin of the extreme vertex.
    /// </summary>
    private static bool IsSupportingFace(
        HullTopology3D topology,
        Span<FixVec3> offsets,
        int faceIndex,
        FixVec3 outward)
    {
        ConvexFace3D face = topology.Faces[faceIndex];
        if (face.VertexIndices == null || face.VertexIndices.Length < 3)
        {
            return false;
        }

        System.Int128 supportDot = System.Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            System.Int128 value = Dot(offsets[i], outward);
            if (value > supportDot)
            {
                supportDot = value;
            }
        }

        System.Int128 margin =
            (System.Int128)SupportSlopRaw * Fixed32.One.Raw;

        for (int i = 0; i < face.VertexIndices.Length; i++)
        {
            int vertexIndex = face.VertexIndices[i];
            if ((uint)vertexIndex >= (uint)offsets.Length)
            {
                return false;
            }
            System.Int128 distance = supportDot - Dot(offsets[vertexIndex], outward);
            if (distance < 0 || distance > margin)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The cross of each edge with the normal must give a negative side value for every other face
    /// vertex, which requires convex, counter-clockwise winding about faceNormal. The point must
    /// also fall inside every edge by at least the scaled margin.
    /// </summary>
    private static bool IsStrictlyInside(Span<FixVec3> facePoints, FixVec3 faceNormal, FixVec3 point)
    {
        for (int edgeIndex = 0; edgeIndex < facePoints.Length; edgeIndex++)
        {
            SideAxis boundaryAxis = SideAxis.Cross(
                facePoints[edgeIndex],
                facePoints[(edgeIndex + 1) % facePoints.Length],
                faceNormal);
            // A zero axis means a degenerate edge or an edge parallel to the normal.
            if (boundaryAxis.IsZero)
            {
                return false;
            }
            int oppositeIndex = (edgeIndex + 1) % facePoints.Length;
            for (int vertexIndex = 0; vertexIndex < facePoints.Length; vertexIndex++)
            {
                if (vertexIndex == edgeIndex || vertexIndex == oppositeIndex)
                {
                    continue;
                }
                if (boundaryAxis.Dot(facePoints[vertexIndex], facePoints[edgeIndex]) >= 0)
                {
                    return false;
                }
            }
            // Margin scales with the axis components so the test is in the same units as the side
            // value.
            if (boundaryAxis.Dot(point, facePoints[edgeIndex]) >=
                -boundaryAxis.Margin(SupportSlopRaw))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Offsets the center by radius along −hullOutward, normalized through directionLength, one
    /// axis at a time.
    /// </summary>
    private static bool TrySpherePointTowardHull(
        FixVec3 center,
        Fixed32 radius,
        FixVec3 hullOutward,
        out FixVec3 point)
    {
        point = default;
        long directionLength = FixMath.LengthRaw(hullOutward);
        if (directionLength <= 0 ||
            !TrySphereCoordinate(center.X.Raw, hullOutward.X.Raw, radius.Raw, directionLength, out int x) ||
            !TrySphereCoordinate(center.Y.Raw, hullOutward.Y.Raw, radius.Raw, directionLength, out int y) ||
            !TrySphereCoordinate(center.Z.Raw, hullOutward.Z.Raw, radius.Raw, directionLength, out int z))
        {
            return false;
        }
        point = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
        return true;
    }

    /// <summary>
    /// The direction is divided by its length at 16 extra fractional bits, then scaled by the
    /// radius. Example: direction 65536, length 65536, radius 32768 gives scaled 65536 and offset
    /// 32768, so the coordinate is center − 32768.
    /// </summary>
    private static bool TrySphereCoordinate(
        int center,
        int direction,
        int radius,
        long directionLength,
        out int coordinate)
    {
        System.Int128 scaled = ((System.Int128)direction << 16) / directionLength;
        System.Int128 offset = scaled * radius >> 16;
        System.Int128 value = (System.Int128)center - offset;
        if (value < int.MinValue || value > int.MaxValue)
        {
            coordinate = 0;
            return false;
        }
        coordinate = (int)value;
        return true;
    }

    /// <summary>
    /// Projects point onto the segment, rejecting a projection within the margin of either end so
    /// that endpoint contacts fall to the vertex path. Example: start 0, end x 100, point x 30
    /// gives denominator 10000, projection 3000 and margin 800; 3000 lies inside (800, 9200), so x
    /// = 30.
    /// </summary>
    private static bool TryClosestInteriorPointOnEdge(
        FixVec3 start,
        FixVec3 end,
        FixVec3 point,
        out FixVec3 closest)
    {
        closest = default;
        long directionX = (long)end.X.Raw - start.X.Raw;
        long directionY = (long)end.Y.Raw - start.Y.Raw;
        long directionZ = (long)end.Z.Raw - start.Z.Raw;
        System.Int128 denominator =
            (System.Int128)directionX * directionX +
            (System.Int128)directionY * directionY +
            (System.Int128)directionZ * directionZ;
        if (denominator <= 0)
        {
            return false;
        }
        System.Int128 projection =
            (System.Int128)((long)point.X.Raw - start.X.Raw) * directionX +
            (System.Int128)((long)point.Y.Raw - start.Y.Raw) * directionY +
            (System.Int128)((long)point.Z.Raw - start.Z.Raw) * directionZ;
        System.Int128 margin = (Abs(directionX) + Abs(directionY) + Abs(directionZ)) *
            SupportSlopRaw;
        if (projection <= margin || projection >= denominator - margin) return false;
        if (!TryPointOnSegmentCoordinate(start.X.Raw, directionX, projection, denominator, out int x) ||
            !TryPointOnSegmentCoordinate(start.Y.Raw, directionY, projection, denominator, out int y) ||
            !TryPointOnSegmentCoordinate(start.Z.Raw, directionZ, projection, denominator, out int z))
        {
            return false;
        }
        closest = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
        return true;
    }

    private static bool TryPointOnSegmentCoordinate(
        int start,
        long direction,
        System.Int128 numerator,
        System.Int128 denominator,
        out int coordinate)
    {
        // Int128 division truncates toward zero.
        System.Int128 value = start + (System.Int128)direction * numerator / denominator;
        if (value < int.MinValue || value > int.MaxValue)
        {
            coordinate = 0;
            return false;
        }
        coordinate = (int)value;
        return true;
    }

    /// <summary>
    /// Outward is the normalized direction from the hull point to the sphere center. It must be
    /// unit and on the positive side of candidate, so a center behind the feature is rejected.
    /// </summary>
    private static bool TryCanonicalRoundedOutward(
        FixVec3 center,
        FixVec3 closest,
        FixVec3 candidate,
        out FixVec3 outward)
    {
        long directionX = (long)center.X.Raw - closest.X.Raw;
        long directionY = (long)center.Y.Raw - closest.Y.Raw;
        long directionZ = (long)center.Z.Raw - closest.Z.Raw;
        // The direction must fit int raw values before it becomes a FixVec3.
        if (directionX < int.MinValue || directionX > int.MaxValue ||
            directionY < int.MinValue || directionY > int.MaxValue ||
            directionZ < int.MinValue || directionZ > int.MaxValue)
        {
            outward = default;
            return false;
        }

        outward = FixMath.Normalize(new FixVec3(
            Fixed32.FromRaw((int)directionX),
            Fixed32.FromRaw((int)directionY),
            Fixed32.FromRaw((int)directionZ)));
        return IsUnitNormal(outward) && Dot(outward, candidate) > 0;
    }

    /// <summary>
    /// Orients a hull-outward vector the same way referenceNormal was derived: unchanged for A and
    /// negated for B.
    /// </summary>
    private static bool TryOrientedNormal(FixVec3 convexOutward, bool convexIsA, out FixVec3 manifoldNormal)
    {
        if (convexIsA)
        {
            manifoldNormal = convexOutward;
            return true;
        }
        return TryNegate(convexOutward, out manifoldNormal);
    }

    private static bool TrySolverPenetration(
        FixVec3 pointA,
        FixVec3 pointB,
        FixVec3 normal,
        int contactDepth,
        out Fixed32 penetration)
    {
        penetration = default;
        long directionX = (long)pointB.X.Raw - pointA.X.Raw;
        long directionY = (long)pointB.Y.Raw - pointA.Y.Raw;
        long directionZ = (long)pointB.Z.Raw - pointA.Z.Raw;
        if (directionX < int.MinValue || directionX > int.MaxValue ||
            directionY < int.MinValue || directionY > int.MaxValue ||
            directionZ < int.MinValue || directionZ > int.MaxValue)
        {
            return false;
        }
        // Each product is shifted right by 16 separately, so this is the separation in raw units
        // along the normal.
        System.Int128 separation =
            ((System.Int128)directionX * normal.X.Raw >> 16) +
            ((System.Int128)directionY * normal.Y.Raw >> 16) +
            ((System.Int128)directionZ * normal.Z.Raw >> 16);
        if (separation >= 0)
        {
            return false;
        }
        System.Int128 depth = -separation;
        if (depth > MaximumPromotedDepthRaw || depth > int.MaxValue ||
            Abs(depth - contactDepth) > DepthAgreementRaw)
        {
            return false;
        }
        penetration = Fixed32.FromRaw((int)depth);
        return true;
    }

    /// <summary>
    /// Both values are scaled by normalLength. The test is |(−separation / normalLength) −
    /// contactDepth| ≤ DepthAgreementRaw. Example: length L, depth 1000, separation −1010·L gives a
    /// difference of 10·L, which passes.
    /// </summary>
    private static bool TryWitnessDepth(System.Int128 separation, long normalLength, int contactDepth)
    {
        if (separation >= 0 || normalLength <= 0)
        {
            return false;
        }
        System.Int128 depthArea = (System.Int128)contactDepth * normalLength;
        return Abs(-separation - depthArea) <= (System.Int128)DepthAgreementRaw * normalLength;
    }

    /// <summary>
    /// Divides out the normal length, truncating toward zero, and requires a result in (0,
    /// MaximumPromotedDepthRaw].
    /// </summary>
    private static bool TryAnalyticDepth(System.Int128 separation, long normalLength, out Fixed32 depth)
    {
        depth = default;
        if (separation >= 0 || normalLength <= 0)
        {
            return false;
        }
        System.Int128 value = -separation / normalLength;
        if (value <= 0 || value > MaximumPromotedDepthRaw || value > int.MaxValue)
        {
            return false;
        }
        depth = Fixed32.FromRaw((int)value);
        return true;
    }

    /// <summary>
    /// Subtracts normal·separation/|normal|² on each axis. With separation = dot(point − origin,
    /// normal), the result lies on the plane through origin.
    /// </summary>
    private static bool TryProjectToPlane(
        FixVec3 point,
        FixVec3 normal,
        System.Int128 separation,
        out FixVec3 projected)
    {
        System.Int128 normalLengthSquared = Dot(normal, normal);
        if (normalLengthSquared <= 0 ||
            !TryProjectRaw(point.X.Raw, normal.X.Raw, separation, normalLengthSquared, out int x) ||
            !TryProjectRaw(point.Y.Raw, normal.Y.Raw, separation, normalLengthSquared, out int y) ||
            !TryProjectRaw(point.Z.Raw, normal.Z.Raw, separation, normalLengthSquared, out int z))
        {
            projected = default;
            return false;
        }
        projected = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
        return true;
    }

    /// <summary>
    /// The Int128 product and division truncate toward zero; results outside int fail.
    /// </summary>
    private static bool TryProjectRaw(
        int point,
        int normal,
        System.Int128 separation,
        System.Int128 normalLengthSquared,
        out int projected)
    {
        System.Int128 value = point - normal * separation / normalLengthSquared;
        if (value < int.MinValue || value > int.MaxValue)
        {
            projected = 0;
            return false;
        }
        projected = (int)value;
        return true;
    }

    /// <summary>
    /// Writes offsets in vertex order; the caller sliced offsets to the vertex count.
    /// </summary>
    private static bool TryRotate(
        FixVec3[] vertices,
        FixQuat orientation,
        Span<FixVec3> offsets)
    {
        for (int vertexIndex = 0; vertexIndex < vertices.Length; vertexIndex++)
        {
            if (!LocalHullSupport3D.TryRotate(orientation, vertices[vertexIndex], out offsets[vertexIndex]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Translates by the hull center in long, rejecting any coordinate outside int.
    /// </summary>
    private static bool TryWorldPoint(FixVec3 center, FixVec3 offset, out FixVec3 point)
    {
        long x = (long)center.X.Raw + offset.X.Raw;
        long y = (long)center.Y.Raw + offset.Y.Raw;
        long z = (long)center.Z.Raw + offset.Z.Raw;
        if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue ||
            z < int.MinValue || z > int.MaxValue)
        {
            point = default;
            return false;
        }
        point = new FixVec3(Fixed32.FromRaw((int)x), Fixed32.FromRaw((int)y), Fixed32.FromRaw((int)z));
        return true;
    }

    /// <summary>
    /// −int.MinValue overflows int, so any such component fails.
    /// </summary>
    private static bool TryNegate(FixVec3 value, out FixVec3 negated)
    {
        if (value.X.Raw == int.MinValue || value.Y.Raw == int.MinValue || value.Z.Raw == int.MinValue)
        {
            negated = default;
            return false;
        }
        negated = new FixVec3(
            Fixed32.FromRaw(-value.X.Raw),
            Fixed32.FromRaw(-value.Y.Raw),
            Fixed32.FromRaw(-value.Z.Raw));
        return true;
    }

    /// <summary>
    /// Accepts raw length within UnitNormalSlopRaw of Fixed32.One.Raw by comparing squared lengths,
    /// which avoids a square root.
    /// </summary>
    private static bool IsUnitNormal(FixVec3 normal)
    {
        int one = Fixed32.One.Raw;
        System.Int128 lengthSquared = Dot(normal, normal);
        System.Int128 lower = (System.Int128)(one - UnitNormalSlopRaw) * (one - UnitNormalSlopRaw);
        System.Int128 upper = (System.Int128)(one + UnitNormalSlopRaw) * (one + UnitNormalSlopRaw);
        return lengthSquared >= lower && lengthSquared <= upper;
    }

    /// <summary>
    /// Requires a positive dot and every raw cross-product component within NormalAlignmentSlopRaw
    /// times the L1 raw size of source.
    /// </summary>
    private static bool IsAlignedNormal(FixVec3 source, FixVec3 normalized)
    {
        System.Int128 crossMargin =
            (Abs(source.X.Raw) + Abs(source.Y.Raw) + Abs(source.Z.Raw)) *
            NormalAlignmentSlopRaw;
        System.Int128 crossX =
            (System.Int128)source.Y.Raw * normalized.Z.Raw -
            (System.Int128)source.Z.Raw * normalized.Y.Raw;
        System.Int128 crossY =
            (System.Int128)source.Z.Raw * normalized.X.Raw -
            (System.Int128)source.X.Raw * normalized.Z.Raw;
        System.Int128 crossZ =
            (System.Int128)source.X.Raw * normalized.Y.Raw -
            (System.Int128)source.Y.Raw * normalized.X.Raw;
        return Dot(source, normalized) > 0 &&
            Abs(crossX) <= crossMargin &&
            Abs(crossY) <= crossMargin &&
            Abs(crossZ) <= crossMargin;
    }

    /// <summary>
    /// Reads the plane's raw unit components directly; IsUnitNormal is checked after rotation.
    /// </summary>
    private static FixVec3 PlaneNormal(ConvexPlane3D plane)
    {
        return new FixVec3(
            Fixed32.FromRaw(plane.UnitX),
            Fixed32.FromRaw(plane.UnitY),
            Fixed32.FromRaw(plane.UnitZ));
    }

    /// <summary>
    /// Raw dot of (point − origin) with direction, without rescaling, so results are distance ×
    /// |direction| in raw-squared scale.
    /// </summary>
    private static System.Int128 DirectionValue(FixVec3 point, FixVec3 origin, FixVec3 direction) =>
        (System.Int128)((long)point.X.Raw - origin.X.Raw) * direction.X.Raw +
        (System.Int128)((long)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
        (System.Int128)((long)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;

    /// <summary>
    /// Raw products without a shift, in the same squared scale as DirectionValue.
    /// </summary>
    private static System.Int128 Dot(FixVec3 left, FixVec3 right) =>
        (System.Int128)left.X.Raw * right.X.Raw +
        (System.Int128)left.Y.Raw * right.Y.Raw +
        (System.Int128)left.Z.Raw * right.Z.Raw;

    private static System.Int128 Abs(System.Int128 value) => value < 0 ? -value : value;
    /// <summary>
    /// Widens before negating so long.MinValue does not overflow.
    /// </summary>
    private static System.Int128 Abs(long value) => value < 0 ? -(System.Int128)value : value;

    private enum ReferenceFeatureKind : byte { Vertex = 0, Edge = 1, Face = 2 }

    /// <summary>
    /// Index is the boundary feature number for a vertex, the edge index for an edge, or the face
    /// index for a face. VertexIndex is set only for vertices, and Outward only for faces.
    /// </summary>
    private readonly struct ReferenceFeature
    {
        public readonly ReferenceFeatureKind Kind;
        public readonly int Index;
        public readonly int VertexIndex;
        public readonly FixVec3 Outward;
        private ReferenceFeature(ReferenceFeatureKind kind, int index, int vertexIndex, FixVec3 outward)
        {
            Kind = kind;
            Index = index;
            VertexIndex = vertexIndex;
            Outward = outward;
        }
        public static ReferenceFeature Vertex(int featureIndex, int vertexIndex) =>
            new(ReferenceFeatureKind.Vertex, featureIndex, vertexIndex, default);
        public static ReferenceFeature Edge(int edgeIndex) =>
            new(ReferenceFeatureKind.Edge, edgeIndex, -1, default);
        public static ReferenceFeature Face(int faceIndex, FixVec3 outward) =>
            new(ReferenceFeatureKind.Face, faceIndex, -1, outward);
    }

    /// <summary>
    /// Edge × face-normal in Int128, used as an in-plane side axis for IsStrictlyInside.
    /// </summary>
    private readonly struct SideAxis
    {
        private readonly System.Int128 _x;
        private readonly System.Int128 _y;
        private readonly System.Int128 _z;
        private SideAxis(System.Int128 x, System.Int128 y, System.Int128 z)
        {
            _x = x;
            _y = y;
            _z = z;
        }
        public bool IsZero => _x == 0 && _y == 0 && _z == 0;
        public static SideAxis Cross(FixVec3 start, FixVec3 end, FixVec3 normal)
        {
            long edgeX = (long)end.X.Raw - start.X.Raw;
            long edgeY = (long)end.Y.Raw - start.Y.Raw;
            long edgeZ = (long)end.Z.Raw - start.Z.Raw;
            return new SideAxis(
                (System.Int128)edgeY * normal.Z.Raw - (System.Int128)edgeZ * normal.Y.Raw,
                (System.Int128)edgeZ * normal.X.Raw - (System.Int128)edgeX * normal.Z.Raw,
                (System.Int128)edgeX * normal.Y.Raw - (System.Int128)edgeY * normal.X.Raw);
        }
        public System.Int128 Dot(FixVec3 point, FixVec3 origin) =>
            (System.Int128)((long)point.X.Raw - origin.X.Raw) * _x +
            (System.Int128)((long)point.Y.Raw - origin.Y.Raw) * _y +
            (System.Int128)((long)point.Z.Raw - origin.Z.Raw) * _z;
        /// <summary>
        /// Converts a raw distance to the axis's scale using the L1 size of its components.
        /// </summary>
        public System.Int128 Margin(int rawDistance) =>
            (Abs(_x) + Abs(_y) + Abs(_z)) * rawDistance;
    }
}
