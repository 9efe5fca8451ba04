/*
 * Builds a contact manifold between a convex hull and a capsule from a contact normal and depth
 * that were already found, using fixed-point integer arithmetic throughout. TryBuild turns the
 * capsule into a segment between two endpoints and then tries three routes in order. The first is
 * a cap contact handed to ConvexSphereManifold3D when the axis leans along the normal. The second
 * is a two-point tangent-face manifold when the capsule lies flat on exactly one hull face. The
 * third is a single cylinder-side point at the hull's support vertex or edge. A route returns
 * false instead of a result when its input is out of range or ambiguous, or an intermediate
 * overflows. Feature ids pack two 12-bit tokens, with shape A's token in the low bits.
 */
using System;
using System.Runtime.CompilerServices;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static partial class ConvexCapsuleManifold3D
{
    /// <summary>
    /// Token kinds sit above the low ten index bits of a 12-bit token; a vertex, edge or face index
    /// below 1024 is ORed into these bases.
    /// </summary>
    private const uint VertexToken = 1024u;
    private const uint EdgeToken = 2048u;
    private const uint FaceToken = 3072u;
    /// <summary>
    /// SideToken is FaceToken with index 2, the capsule surface used for the cylinder wall, beside
    /// the cap surfaces 0 and 1.
    /// </summary>
    private const uint SideToken = 3074u;
    /// <summary>
    /// Raw-unit tolerance for support ties, normal alignment, axis perpendicularity and endpoint
    /// bands; where it is compared to products it is scaled by the other vector's component sum.
    /// </summary>
    private const int SupportSlopRaw = 8;
    /// <summary>
    /// Largest raw difference allowed between each analytic face depth and the given contact depth
    /// before the tangent-face route declines.
    /// </summary>
    private const int DepthAgreementRaw = 16;
    /// <summary>
    /// Raw slack on unit length for orientations and normals; also reused as the maximum vertex
    /// count of a hull and of a face, which bounds the stack buffer in TryBuildCylinderSide.
    /// </summary>
    private const int UnitOrientationSlopRaw = 64;

    /// <summary>
    /// Returns true with the manifold of the first route that succeeds; on false, manifold is
    /// default. contactNormal is passed through unchanged to the sphere builders, while
    /// referenceOutward is that direction turned to point out of the convex hull.
    /// </summary>
    public static bool TryBuild(
        HullTopology3D topology,
        FixVec3 convexCenter,
        FixQuat convexOrientation,
        FixVec3 capsuleCenter,
        FixQuat capsuleOrientation,
        Fixed32 capsuleRadius,
        Fixed32 capsuleHalfHeight,
        FixVec3 contactNormal,
        Fixed32 contactDepth,
        bool convexIsA,
        out ContactManifold3D manifold)
    {
        manifold = default;

        // A non-unit orientation would scale the rotated half-axis, so it is refused along with a
        // non-positive radius or half height.
        if (capsuleRadius.Raw <= 0 || capsuleHalfHeight.Raw <= 0 || !IsUnitOrientation(capsuleOrientation))
            return false;

        FixVec3 referenceOutward;
        // When the convex is shape B the normal is flipped, so referenceOutward points out of the
        // hull either way; TryNegate fails only for an int.MinValue component.
        if (convexIsA)
            referenceOutward = contactNormal;
        else if (!TryNegate(contactNormal, out referenceOutward))
            return false;

        // Rotating (0, halfHeight, 0) gives the world half-axis: endpoint0 = center − axis and
        // endpoint1 = center + axis. Equal endpoints, which the rotation could produce by rounding
        // the axis to zero, are refused because every route needs a real segment.
        if (!LocalHullSupport3D.TryRotate(
            capsuleOrientation,
            new FixVec3(Fixed32.Zero, capsuleHalfHeight, Fixed32.Zero),
            out FixVec3 localAxis) ||
            !TryEndpoint(capsuleCenter, localAxis, subtract: true, out FixVec3 endpoint0) ||
            !TryEndpoint(capsuleCenter, localAxis, subtract: false, out FixVec3 endpoint1) ||
            endpoint0.Equals(endpoint1)) return false;

        // Cap route: capIndex names the end lying lower along referenceOutward, and FaceToken |
        // capIndex tags the capsule feature as cap 0 or 1. If the axis is perpendicular to the
        // normal within tolerance, or the sphere builder fails, control falls through.
        if (TrySelectCap(endpoint0, endpoint1, referenceOutward, out FixVec3 capCenter, out int capIndex) &&
            ConvexSphereManifold3D.TryBuildCapsuleSurface(
            topology,
            convexCenter,
            convexOrientation,
            endpoint0,
            endpoint1,
            capIndex,
            capsuleRadius,
            contactNormal,
            contactDepth,
            convexIsA,
            FaceToken | (uint)capIndex,
            out manifold))
            return true;

        // The tangent-face route is tried before the cylinder side, so a capsule resting flat on
        // one face gets two points instead of one.
        return TryBuildCanonicalTangentFace(
            topology,
            convexCenter,
            convexOrientation,
            capsuleCenter,
            endpoint0,
            endpoint1,
            capsuleRadius,
            contactDepth,
            convexIsA,
            referenceOutward,
            out manifold) ||
            TryBuildCylinderSide(
            topology,
            convexCenter,
            convexOrientation,
            endpoint0,
            endpoint1,
            capsuleRadius,
            contactNormal,
            contactDepth,
            convexIsA,
            referenceOutward,
            out manifold);
    }

    /// <summary>
    /// Accepts the flat-lying case only when it is unambiguous: exactly one face near aligned with
    /// referenceOutward, the axis parallel to that face, and the analytic depths under both ends
    /// and the center each within DepthAgreementRaw of contactDepth. Example: contactDepth raw 1000
    /// with depths 1010, 995 and 1003 passes; 1020 under one end declines.
    /// </summary>
    private static bool TryBuildCanonicalTangentFace(
        HullTopology3D topology, FixVec3 convexCenter, FixQuat convexOrientation,
        FixVec3 capsuleCenter, FixVec3 endpoint0, FixVec3 endpoint1, Fixed32 capsuleRadius,
        Fixed32 contactDepth, bool convexIsA, FixVec3 referenceOutward,
        out ContactManifold3D manifold)
    {
        manifold = default;
        if (contactDepth.Raw <= 0 ||
            !IsTopologyValid(topology) ||
            !IsUnitNormal(referenceOutward) ||
            !TrySelectNearAlignedFace(
            topology, convexOrientation, referenceOutward,
            out int faceIndex, out FixVec3 faceOutward) ||
            !HasCanonicalSideOwnership(endpoint0, endpoint1, faceOutward) ||
            !TryAnalyticFaceDepth(
            topology, convexCenter, convexOrientation, faceIndex, faceOutward,
            endpoint0, capsuleRadius, out Fixed32 depth0) ||
            !TryAnalyticFaceDepth(
            topology, convexCenter, convexOrientation, faceIndex, faceOutward,
            endpoint1, capsuleRadius, out Fixed32 depth1) ||
            !TryAnalyticFaceDepth(
            topology, convexCenter, convexOrientation, faceIndex, faceOutward,
            capsuleCenter, capsuleRadius, out Fixed32 depthCenter) ||
            Abs((long)depth0.Raw - contactDepth.Raw) > DepthAgreementRaw ||
            Abs((long)depth1.Raw - contactDepth.Raw) > DepthAgreementRaw ||
            Abs((long)depthCenter.Raw - contactDepth.Raw) > DepthAgreementRaw)
            return false;

        // The manifold normal is the face's own outward normal, not the incoming one, flipped when
        // the convex is B so it keeps the orientation of contactNormal.
        FixVec3 manifoldNormal;
        if (convexIsA)
            manifoldNormal = faceOutward;
        else if (!TryNegate(faceOutward, out manifoldNormal))
            return false;

        // The center depth becomes the manifold depth. A result without exactly two points is
        // discarded and manifold reset, so a false return never leaves a partial manifold behind.
        if (!TryBuildTangentFace(
            topology, convexCenter, convexOrientation, endpoint0, endpoint1, capsuleRadius,
            manifoldNormal, depthCenter, convexIsA, out manifold) ||
            manifold.Count != 2)
        {
            manifold = default;
            return false;
        }
        return true;
    }

    // A capsule lying flat on a hull face touches it along its whole segment: one point under
    // each end, tagged with the face and with the capsule's end (surface tokens 0 and 1).
    private static bool TryBuildTangentFace(
        HullTopology3D topology, FixVec3 convexCenter, FixQuat convexOrientation,
        FixVec3 endpoint0, FixVec3 endpoint1, Fixed32 capsuleRadius,
        FixVec3 manifoldNormal, Fixed32 contactDepth, bool convexIsA,
        out ContactManifold3D manifold)
    {
        // The face is found again from manifoldNormal turned back to the convex side; faceIndex
        // must stay below 1024 so FaceToken | faceIndex fits in a 12-bit token.
        manifold = default;
        FixVec3 faceOutward;
        if (convexIsA)
            faceOutward = manifoldNormal;
        else if (!TryNegate(manifoldNormal, out faceOutward))
            return false;
        if (!TrySelectNearAlignedFace(topology, convexOrientation, faceOutward, out int faceIndex, out FixVec3 outward) ||
            (uint)faceIndex >= 1024u ||
            !TryAnalyticFaceDepth(topology, convexCenter, convexOrientation, faceIndex, outward,
                endpoint0, capsuleRadius, out Fixed32 depth0) ||
            !TryAnalyticFaceDepth(topology, convexCenter, convexOrientation, faceIndex, outward,
                endpoint1, capsuleRadius, out Fixed32 depth1) ||
            !TryFacePoint(endpoint0, outward, capsuleRadius, depth0, 0u, faceIndex, convexIsA, out ManifoldPoint3D point0) ||
            !TryFacePoint(endpoint1, outward, capsuleRadius, depth1, 1u, faceIndex, convexIsA, out ManifoldPoint3D point1))
            return false;

        // The overall depth comes from the caller, while each point keeps the depth measured under
        // its own end.
        manifold = ContactManifold3D.TwoPoint(manifoldNormal, contactDepth, point0, depth0, point1, depth1);
        return true;
    }

    // The capsule's deepest point under one end and its projection onto the hull face.
    private static bool TryFacePoint(
        FixVec3 endpoint, FixVec3 faceOutward, Fixed32 capsuleRadius, Fixed32 depth,
        uint capsuleEnd, int faceIndex, bool convexIsA, out ManifoldPoint3D point)
    {
        // capsulePoint lies radius below the end along −faceOutward; convexPoint lies radius −
        // depth below, on the face plane. Example: radius 0.5 and depth 0.1 put the capsule point
        // 0.5 below the end and the convex point 0.4 below, 0.1 apart along the normal.
        point = default;
        if (!TryEndpoint(endpoint, faceOutward * capsuleRadius, subtract: true, out FixVec3 capsulePoint) ||
            !TryEndpoint(endpoint, faceOutward * (capsuleRadius - depth), subtract: true, out FixVec3 convexPoint))
            return false;

        uint convexToken = FaceToken | (uint)faceIndex;
        uint capsuleToken = FaceToken | capsuleEnd;
        // Whichever shape is A supplies the first point and the low 12 bits of the feature id.
        point = convexIsA
            ? new ManifoldPoint3D(convexPoint, capsulePoint, convexToken | (capsuleToken << 12))
            : new ManifoldPoint3D(capsulePoint, convexPoint, capsuleToken | (convexToken << 12));
        return true;
    }

    /// <summary>
    /// Scans every plane rotated to world space and returns the single face whose outward normal is
    /// near aligned with referenceOutward. A second match returns false, so ties between faces
    /// never pick one arbitrarily; a failed rotation or non-unit rotated normal also ends the scan
    /// with false, even after a match.
    /// </summary>
    private static bool TrySelectNearAlignedFace(
        HullTopology3D topology, FixQuat convexOrientation, FixVec3 referenceOutward,
        out int selectedFace, out FixVec3 faceOutward)
    {
        selectedFace = -1;
        faceOutward = default;
        for (int f = 0; f < topology.Planes.Length; f++)
        {
            if (!LocalHullSupport3D.TryRotate(
                convexOrientation, PlaneNormal(topology.Planes[f]), out FixVec3 outward) ||
                !IsUnitNormal(outward))
                return false;

            if (!IsNearAlignedNormal(outward, referenceOutward))
                continue;
            if (selectedFace >= 0)
                return false;
            selectedFace = f;
            faceOutward = outward;
        }
        return selectedFace >= 0;
    }

    /// <summary>
    /// Depth is radius minus the signed height of the endpoint above the face plane, taken through
    /// the face's first vertex. The height arrives as a raw product with the normal and is divided
    /// by the normal's raw length, so a slightly non-unit normal still yields a raw distance.
    /// Example: radius 0.5 with the end 0.4 above the plane gives 0.1; an end 0.5 or more above
    /// gives a non-positive numerator and false.
    /// </summary>
    private static bool TryAnalyticFaceDepth(
        HullTopology3D topology, FixVec3 convexCenter, FixQuat convexOrientation,
        int faceIndex, FixVec3 faceOutward, FixVec3 endpoint, Fixed32 capsuleRadius,
        out Fixed32 depth)
    {
        depth = default;
        if (topology.Faces is null || topology.Vertices is null ||
            unchecked((uint)faceIndex) >= (uint)topology.Faces.Length)
            return false;
        ConvexFace3D face = topology.Faces[faceIndex];
        // Repeats the face-size bounds of IsTopologyValid so this method holds on its own for any
        // face index.
        if (face.VertexIndices is null ||
            face.VertexIndices.Length < 3 ||
            face.VertexIndices.Length > UnitOrientationSlopRaw)
            return false;
        int vertexIndex = face.VertexIndices[0];
        if (unchecked((uint)vertexIndex) >= (uint)topology.Vertices.Length)
            return false;

        long normalLengthRaw = FixMath.LengthRaw(faceOutward);
        if (normalLengthRaw <= 0 ||
            !LocalHullSupport3D.TryRotate(
            convexOrientation, topology.Vertices[vertexIndex], out FixVec3 offset) ||
            !TryWorldPoint(convexCenter, offset, out FixVec3 vertex))
            return false;

        Int128 pointAlongNormal = DirectionValue(endpoint, vertex, faceOutward);
        Int128 numerator = (Int128)capsuleRadius.Raw * normalLengthRaw - pointAlongNormal;
        if (numerator <= 0) return false;
        // Int128 division truncates, and with a positive numerator that rounds the depth down.
        Int128 depthRaw = numerator / normalLengthRaw;
        if (depthRaw <= 0 || depthRaw > int.MaxValue) return false;
        depth = Fixed32.FromRaw((int)depthRaw);
        return true;
    }

    /// <summary>
    /// Near alignment needs a positive dot product and each cross-product component within
    /// SupportSlopRaw times the source's component sum. Example: source (One,0,0) and candidate
    /// (One,8,0) give xy = 8·One, equal to the tolerance, so it passes; (One,9,0) fails; (−One,0,0)
    /// fails the dot test.
    /// </summary>
    private static bool IsNearAlignedNormal(FixVec3 source, FixVec3 candidate)
    {
        Int128 tolerance = (Int128)(
            (Abs((long)source.X.Raw) + Abs((long)source.Y.Raw) + Abs((long)source.Z.Raw)) *
            SupportSlopRaw);
        Int128 yz = (Int128)source.Y.Raw * candidate.Z.Raw - (Int128)source.Z.Raw * candidate.Y.Raw;
        Int128 zx = (Int128)source.Z.Raw * candidate.X.Raw - (Int128)source.X.Raw * candidate.Z.Raw;
        Int128 xy = (Int128)source.X.Raw * candidate.Y.Raw - (Int128)source.Y.Raw * candidate.X.Raw;
        return Dot(source, candidate) > 0 &&
            Abs(yz) <= tolerance && Abs(zx) <= tolerance && Abs(xy) <= tolerance;
    }

    /// <summary>
    /// Side route: the hull's support feature toward the capsule, one vertex or one edge, picks the
    /// nearest interior point of the axis, and a sphere of capsule radius there goes to
    /// ConvexSphereManifold3D. The result is kept only if it has one point whose tokens name that
    /// same vertex or edge and SideToken, and its normal is perpendicular to the axis.
    /// </summary>
    private static bool TryBuildCylinderSide(
        HullTopology3D topology,
        FixVec3 convexCenter,
        FixQuat convexOrientation,
        FixVec3 endpoint0,
        FixVec3 endpoint1,
        Fixed32 capsuleRadius,
        FixVec3 contactNormal,
        Fixed32 contactDepth,
        bool convexIsA,
        FixVec3 referenceOutward,
        out ContactManifold3D manifold)
    {
        manifold = default;
        if (!IsTopologyValid(topology))
            return false;

        // IsTopologyValid caps the vertex count at UnitOrientationSlopRaw, which bounds this stack
        // allocation.
        Span<FixVec3> localOffsets = stackalloc FixVec3[topology.Vertices.Length];
        localOffsets = localOffsets.Slice(0, topology.Vertices.Length);
        if (!TryRotate(topology.Vertices, convexOrientation, localOffsets) ||
            !TrySelectSupportFeature(
            topology, localOffsets, referenceOutward,
            out SupportFeatureKind featureKind,
            out int featureIndex, out int vertexIndex))
            return false;

        FixVec3 closestOnAxis;
        uint convexToken;
        if (featureKind == SupportFeatureKind.Vertex)
        {
            // Vertex case: the world vertex is projected onto the axis, and a projection at or
            // near either end declines, leaving end contacts to the cap route.
            if (!TryWorldPoint(convexCenter, localOffsets[vertexIndex], out FixVec3 worldVertex) ||
                !TryClosestInteriorPointOnSegment(
                endpoint0, endpoint1, worldVertex, out closestOnAxis))
                return false;
            // featureIndex is the vertex's boundary identity from VertexFeatureIndices;
            // vertexIndex is its position in the offsets.
            convexToken = VertexToken | (uint)featureIndex;
        }
        else
        {
            // Edge case: the closest points between the hull edge and the axis must both lie
            // strictly inside their segments; an edge parallel to the axis has no unique pair and
            // declines.
            ConvexEdge3D edge = topology.Edges[featureIndex];
            if (!TryWorldPoint(
                convexCenter, localOffsets[edge.VertexA], out FixVec3 worldA) ||
                !TryWorldPoint(
                convexCenter, localOffsets[edge.VertexB], out FixVec3 worldB) ||
                !TryUniqueInteriorClosestPair(
                worldA, worldB, endpoint0, endpoint1, out _, out closestOnAxis))
                return false;
            convexToken = EdgeToken | (uint)featureIndex;
        }

        if (!ConvexSphereManifold3D.TryBuildSphericalSurface(
            topology, convexCenter, convexOrientation, closestOnAxis, capsuleRadius,
            contactNormal, contactDepth, convexIsA, SideToken, out ContactManifold3D sphere) ||
            sphere.Count != 1)
            return false;

        // Token reads the 12 bits at the convex and capsule shifts to confirm the sphere builder
        // resolved the same features chosen here.
        ManifoldPoint3D point = sphere.GetPoint(0);
        int convexShift = convexIsA ? 0 : 12;
        int capsuleShift = convexIsA ? 12 : 0;
        if (Token(point.FeatureId, convexShift) != convexToken ||
            Token(point.FeatureId, capsuleShift) != SideToken)
            return false;

        // The sphere normal is turned back to point out of the hull before the perpendicularity
        // check, which is the complement of TrySelectCap's test.
        FixVec3 sideOutward;
        if (convexIsA)
            sideOutward = sphere.Normal;
        else if (!TryNegate(sphere.Normal, out sideOutward))
            return false;

        if (!HasCanonicalSideOwnership(endpoint0, endpoint1, sideOutward))
            return false;

        manifold = sphere;
        return true;
    }

    /// <summary>
    /// Two passes: find the largest dot over all vertices, then count boundary vertices (identity ≥
    /// 0) within SupportSlopRaw·One of it, One.Raw standing for the direction's length in these
    /// raw-squared products. One vertex gives a vertex, two give the edge joining them if one
    /// exists; none, or three or more such as a whole face facing the capsule, give false.
    /// </summary>
    private static bool TrySelectSupportFeature(
        HullTopology3D topology,
        Span<FixVec3> offsets,
        FixVec3 direction,
        out SupportFeatureKind kind,
        out int featureIndex,
        out int vertexIndex)
    {
        kind = SupportFeatureKind.Vertex;
        featureIndex = -1;
        vertexIndex = -1;

        Int128 maximum = Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            Int128 value = Dot(offsets[i], direction);
            // The maximum includes vertices with identity −1, so boundary vertices only count when
            // they come within tolerance of that overall highest point.
            if (value > maximum) maximum = value;
        }

        Int128 tolerance = (Int128)SupportSlopRaw * Fixed32.One.Raw;
        int supportCount = 0, firstSupport = -1, secondSupport = -1;
        for (int i = 0; i < offsets.Length; i++)
        {
            if (topology.VertexFeatureIndices[i] < 0) continue;
            Int128 distance = maximum - Dot(offsets[i], direction);
            if (distance < 0 || distance > tolerance) continue;
            if (supportCount == 0) firstSupport = i;
            else if (supportCount == 1) secondSupport = i;
            supportCount++;
        }

        if (supportCount == 1)
        {
            int identity = topology.VertexFeatureIndices[firstSupport];
            // An identity of 1024 or more would spill into the token kind bits.
            if ((uint)identity >= VertexToken) return false;
            kind = SupportFeatureKind.Vertex;
            featureIndex = identity;
            vertexIndex = firstSupport;
            return true;
        }
        if (supportCount != 2) return false;

        // The edge index is checked against the edge count and the 1024 token limit; vertexIndex
        // stays −1 for an edge.
        int edgeIndex = topology.FindEdge(firstSupport, secondSupport);
        if ((uint)edgeIndex >= (uint)topology.Edges.Length || edgeIndex >= 1024) return false;
        kind = SupportFeatureKind.Edge;
        featureIndex = edgeIndex;
        return true;
    }

    /// <summary>
    /// Projects point onto start→end with parameter numerator / lengthSquared, requires 0 &lt; t
    /// &lt; 1 strictly, and requires the result to sit outside both endpoint bands. Example: start
    /// (0,0,0), end (100,0,0), point (30,5,0) give numerator 3000, lengthSquared 10000 and closest
    /// (30,0,0).
    /// </summary>
    private static bool TryClosestInteriorPointOnSegment(
        FixVec3 start,
        FixVec3 end,
        FixVec3 point,
        out FixVec3 closest)
    {
        closest = default;
        WideVector segment = WideVector.Between(start, end);
        WideVector toPoint = WideVector.Between(start, point);
        Int128 lengthSquaredRaw = segment.Dot(segment);
        Int128 numerator = toPoint.Dot(segment);
        if (lengthSquaredRaw <= 0 || numerator <= 0 || numerator >= lengthSquaredRaw ||
            !TryPointOnSegment(start, segment, numerator, lengthSquaredRaw, out closest) ||
            !IsOutsideEndpointBands(closest, start, end))
            return false;

        return true;
    }

    /// <summary>
    /// With r = startA − startB, the closest points of the two lines have parameter (ab·br − bb·ar)
    /// / (aa·bb − ab²) on A and (aa·br − ab·ar) / (aa·bb − ab²) on B. Products of dot products can
    /// exceed Int128, hence TryMultiply and TrySubtract. Parallel segments give a zero denominator
    /// and fail, as do parameters at or past 0 or 1 and points inside an endpoint band.
    /// </summary>
    private static bool TryUniqueInteriorClosestPair(
        FixVec3 startA,
        FixVec3 endA,
        FixVec3 startB,
        FixVec3 endB,
        out FixVec3 pointA,
        out FixVec3 pointB)
    {
        pointA = default;
        pointB = default;
        WideVector a = WideVector.Between(startA, endA);
        WideVector b = WideVector.Between(startB, endB);
        WideVector r = WideVector.Between(startB, startA);
        Int128 aa = a.Dot(a);
        Int128 ab = a.Dot(b);
        Int128 bb = b.Dot(b);
        Int128 ar = r.Dot(a);
        Int128 br = r.Dot(b);
        if (aa <= 0 || bb <= 0 ||
            !TryMultiply(aa, bb, out Int128 productAa) ||
            !TryMultiply(ab, ab, out Int128 abAb) ||
            !TrySubtract(productAa, abAb, out Int128 denominator) || denominator <= 0 ||
            !TryMultiply(ab, br, out Int128 abBr) ||
            !TryMultiply(bb, ar, out Int128 bbAr) ||
            !TrySubtract(abBr, bbAr, out Int128 numeratorA) ||
            !TryMultiply(aa, br, out Int128 aaBr) ||
            !TryMultiply(ab, ar, out Int128 abAr) ||
            !TrySubtract(aaBr, abAr, out Int128 numeratorB) ||
            numeratorA <= 0 || numeratorA >= denominator || numeratorB <= 0 || numeratorB >= denominator ||
            !TryPointOnSegment(startA, a, numeratorA, denominator, out pointA) ||
            !TryPointOnSegment(startB, b, numeratorB, denominator, out pointB) ||
            !IsOutsideEndpointBands(pointA, startA, endA) ||
            !IsOutsideEndpointBands(pointB, startB, endB))
            return false;
        return true;
    }

    /// <summary>
    /// Each coordinate is start + direction · numerator / denominator, rounded down by
    /// TryScaleParameter.
    /// </summary>
    private static bool TryPointOnSegment(
        FixVec3 start, WideVector direction, Int128 numerator, Int128 denominator,
        out FixVec3 point)
    {
        if (denominator <= 0 || numerator < 0 || numerator > denominator ||
            !TryCoordinate(start.X.Raw, direction.X, numerator, denominator, out int x) ||
            !TryCoordinate(start.Y.Raw, direction.Y, numerator, denominator, out int y) ||
            !TryCoordinate(start.Z.Raw, direction.Z, numerator, denominator, out int z))
        {
            point = default;
            return false;
        }
        point = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
        return true;
    }

    /// <summary>
    /// The sum is formed in long and fails if the coordinate leaves int range.
    /// </summary>
    private static bool TryCoordinate(
        int start, long direction, Int128 numerator, Int128 denominator, out int coordinate)
    {
        if (!TryScaleParameter(direction, numerator, denominator, out long scaled))
        {
            coordinate = 0;
            return false;
        }
        long value = start + scaled;
        if (value < int.MinValue || value > int.MaxValue)
        {
            coordinate = 0;
            return false;
        }
        coordinate = (int)value;
        return true;
    }

    /// <summary>
    /// Computes floor(direction · numerator / denominator) without forming the product, by
    /// shift-and-add over the bits of |direction| while keeping quotient · denominator + remainder
    /// equal to the partial product. Doubling and adding compare against headroom = denominator −
    /// x, so remainder never overflows, and since numerator ≤ denominator each step carries at most
    /// one into quotient.
    /// </summary>
    private static bool TryScaleParameter(
        long direction, Int128 numerator, Int128 denominator, out long scaled)
    {
        if (denominator <= 0 || numerator < 0 || numerator > denominator)
        {
            scaled = 0;
            return false;
        }

        // This takes the magnitude of long.MinValue without overflowing the negation.
        ulong magnitude = direction < 0 ? unchecked((ulong)(-(direction + 1L)) + 1UL) : unchecked((ulong)direction);
        ulong quotient = 0;
        Int128 remainder = 0;
        // The loop starts at the highest set bit; a zero direction skips it and yields 0.
        ulong highBit = magnitude == 0u ? 0UL : 1UL << (63 - System.Numerics.BitOperations.LeadingZeroCount(magnitude));
        for (ulong mask = highBit; mask != 0UL; mask >>= 1)
        {
            quotient <<= 1;
            Int128 headroom = denominator - remainder;
            if (remainder >= headroom)
            {
                remainder -= headroom;
                quotient++;
            }
            else remainder += remainder;

            if ((magnitude & mask) != 0UL)
            {
                headroom = denominator - numerator;
                if (remainder >= headroom)
                {
                    remainder -= headroom;
                    quotient++;
                }
                else remainder += numerator;
            }
        }

        if (quotient > long.MaxValue)
        {
            scaled = 0;
            return false;
        }
        if (direction >= 0)
        {
            scaled = (long)quotient;
            return true;
        }
        // For a negative direction, rounding the magnitude up keeps the signed result at the
        // floor. Example: direction −3, numerator 1, denominator 2 end with quotient 1 and
        // remainder 1, so the magnitude is 2 and the result −2 = floor(−1.5); direction 3 gives 1.
        ulong magnitude64 = quotient + (remainder == 0 ? 0UL : 1UL);
        if (magnitude64 > (ulong)long.MaxValue + 1UL)
        {
            scaled = 0;
            return false;
        }
        // A magnitude of 2^63 maps straight to long.MinValue, which cannot be reached by negating
        // a long.
        scaled = magnitude64 == (ulong)long.MaxValue + 1UL ? long.MinValue : -(long)magnitude64;
        return true;
    }

    /// <summary>
    /// Requires a Chebyshev distance strictly above SupportSlopRaw from both ends; a point 8 raw
    /// units from an end on every axis is inside the band and rejected.
    /// </summary>
    private static bool IsOutsideEndpointBands(FixVec3 point, FixVec3 start, FixVec3 end)
        => MaximumCoordinateDistance(point, start) > SupportSlopRaw &&
           MaximumCoordinateDistance(point, end) > SupportSlopRaw;

    private static long MaximumCoordinateDistance(FixVec3 left, FixVec3 right)
    {
        long x = Abs((long)left.X.Raw - right.X.Raw);
        long y = Abs((long)left.Y.Raw - right.Y.Raw);
        long z = Abs((long)left.Z.Raw - right.Z.Raw);
        return x > y ? (x > z ? x : z) : (y > z ? y : z);
    }

    /// <summary>
    /// The axis counts as perpendicular when |(endpoint1 − endpoint0)·outward| is at most
    /// SupportSlopRaw times outward's component sum. This is exactly the band where TrySelectCap
    /// declines, so for one vector a contact is either a cap or a side, never both.
    /// </summary>
    private static bool HasCanonicalSideOwnership(
        FixVec3 endpoint0,
        FixVec3 endpoint1,
        FixVec3 outward)
    {
        Int128 axisDotNormal =
            ((Int128)((long)endpoint1.X.Raw - endpoint0.X.Raw) * outward.X.Raw) +
            ((Int128)((long)endpoint1.Y.Raw - endpoint0.Y.Raw) * outward.Y.Raw) +
            ((Int128)((long)endpoint1.Z.Raw - endpoint0.Z.Raw) * outward.Z.Raw);
        Int128 tolerance = (Int128)(
            (Abs((long)outward.X.Raw) + Abs((long)outward.Y.Raw) + Abs((long)outward.Z.Raw)) *
            SupportSlopRaw);
        return Abs(axisDotNormal) <= tolerance;
    }

    /// <summary>
    /// Checks sizes and cross references so later indexing cannot go out of range: vertices 1 to
    /// 64, one face per plane, at most 1024 faces and edges, and one identity per vertex.
    /// </summary>
    private static bool IsTopologyValid(HullTopology3D topology)
    {
        if (topology.Vertices is null ||
            topology.Planes is null ||
            topology.Faces is null ||
            topology.Edges is null ||
            topology.VertexFeatureIndices is null ||
            topology.Vertices.Length == 0 ||
            topology.Vertices.Length > UnitOrientationSlopRaw ||
            topology.Planes.Length == 0 ||
            topology.Faces.Length != topology.Planes.Length ||
            topology.Faces.Length > VertexToken ||
            topology.Edges.Length == 0 ||
            topology.Edges.Length > VertexToken ||
            topology.VertexFeatureIndices.Length != topology.Vertices.Length ||
            (uint)topology.BoundaryVertexCount > (uint)topology.Vertices.Length)
            return false;

        // Identities other than −1 must run 0, 1, 2… in vertex order, and their count must equal
        // BoundaryVertexCount. Example: [0,−1,1,2] with count 3 passes; [0,2,…] fails; any
        // negative other than −1 also fails.
        int expectedVertex = 0;
        for (int i = 0; i < topology.VertexFeatureIndices.Length; i++)
        {
            int featureIndex = topology.VertexFeatureIndices[i];
            if (featureIndex == -1) continue;
            if (featureIndex != expectedVertex++) return false;
        }
        if (expectedVertex != topology.BoundaryVertexCount) return false;

        // Each edge joins two distinct boundary vertices, and edges must strictly increase by
        // CompareTo, which rules out duplicates.
        for (int i = 0; i < topology.Edges.Length; i++)
        {
            ConvexEdge3D edge = topology.Edges[i];
            if ((uint)edge.VertexA >= (uint)topology.Vertices.Length ||
                (uint)edge.VertexB >= (uint)topology.Vertices.Length ||
                edge.VertexA == edge.VertexB ||
                topology.VertexFeatureIndices[edge.VertexA] < 0 ||
                topology.VertexFeatureIndices[edge.VertexB] < 0 ||
                i > 0 && topology.Edges[i - 1].CompareTo(edge) >= 0)
                return false;
        }

        for (int faceIndex = 0; faceIndex < topology.Faces.Length; faceIndex++)
        {
            ConvexFace3D face = topology.Faces[faceIndex];
            if (face.PlaneIndex != faceIndex ||
                face.VertexIndices is null ||
                face.EdgeIndices is null ||
                face.VertexIndices.Length < 3 ||
                face.VertexIndices.Length > UnitOrientationSlopRaw ||
                face.EdgeIndices.Length != face.VertexIndices.Length ||
                !IsUnitNormal(PlaneNormal(topology.Planes[faceIndex])))
                return false;

            // Later vertices may not be smaller than the first, so each face list starts at its
            // smallest index.
            int minimumVertex = face.VertexIndices[0];
            for (int i = 0; i < face.VertexIndices.Length; i++)
            {
                int vertex = face.VertexIndices[i];
                int nextVertex = face.VertexIndices[(i + 1) % face.VertexIndices.Length];
                int edgeIndex = face.EdgeIndices[i];
                if ((uint)vertex >= (uint)topology.Vertices.Length ||
                    (uint)nextVertex >= (uint)topology.Vertices.Length ||
                    topology.VertexFeatureIndices[vertex] < 0 ||
                    (i > 0 && vertex < minimumVertex) ||
                    (uint)edgeIndex >= (uint)topology.Edges.Length)
                    return false;

                // This quadratic duplicate scan stays small because a face holds at most 64
                // vertices.
                for (int previous = 0; previous < i; previous++)
                    if (face.VertexIndices[previous] == vertex) return false;

                // Edge i must join vertex i and the next vertex, wrapping around; vertices [2,5,7]
                // need edges 2–5, 5–7 and 7–2.
                ConvexEdge3D edge = topology.Edges[edgeIndex];
                if (!edge.Contains(vertex) || !edge.Contains(nextVertex)) return false;
            }
        }

        return true;
    }

    /// <summary>
    /// offsets must hold at least as many entries as vertices.
    /// </summary>
    private static bool TryRotate(
        FixVec3[] vertices, FixQuat orientation, Span<FixVec3> offsets)
    {
        for (int i = 0; i < vertices.Length; i++)
            if (!LocalHullSupport3D.TryRotate(orientation, vertices[i], out offsets[i]))
                return false;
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
        point = new FixVec3(Fixed32.FromRaw((int)x), Fixed32.FromRaw((int)y), Fixed32.FromRaw((int)z));
        return true;
    }

    /// <summary>
    /// A zero factor returns early, which keeps the division below from dividing by zero.
    /// Magnitudes are compared against the limit for the result's sign: a negative product may
    /// reach 2^127 (Int128.MinValue), a positive one only Int128.MaxValue.
    /// </summary>
    private static bool TryMultiply(Int128 left, Int128 right, out Int128 product)
    {
        if (left == 0 || right == 0)
        {
            product = 0;
            return true;
        }

        bool negative = (left < 0) ^ (right < 0);
        UInt128 leftMagnitude = Magnitude(left);
        UInt128 rightMagnitude = Magnitude(right);
        UInt128 minimumMagnitude = (UInt128)Int128.MaxValue + 1;
        UInt128 maximumAllowed = negative ? minimumMagnitude : (UInt128)Int128.MaxValue;
        if (leftMagnitude > maximumAllowed / rightMagnitude)
        {
            product = default;
            return false;
        }
        UInt128 magnitude = leftMagnitude * rightMagnitude;
        if (!negative) product = (Int128)magnitude;
        else if (magnitude == minimumMagnitude) product = Int128.MinValue;
        else product = -(Int128)magnitude;
        return true;
    }

    /// <summary>
    /// The range is checked before subtracting because Int128 arithmetic would otherwise wrap.
    /// </summary>
    private static bool TrySubtract(Int128 left, Int128 right, out Int128 difference)
    {
        if ((right > 0 && left < Int128.MinValue + right) ||
            (right < 0 && left > Int128.MaxValue + right))
        {
            difference = default;
            return false;
        }
        difference = left - right;
        return true;
    }

    private static UInt128 Magnitude(Int128 value)
        => value < 0 ? unchecked((UInt128)(-(value + 1)) + 1) : (UInt128)value;

    /// <summary>
    /// Reads the 12-bit token at shift 0 (shape A) or 12 (shape B).
    /// </summary>
    private static uint Token(uint feature, int shift) => (feature >> shift) & 0xFFFu;

    /// <summary>
    /// Raw products of int components are each below 2^62, so the three-term sum fits Int128
    /// without checks.
    /// </summary>
    private static Int128 Dot(FixVec3 left, FixVec3 right)
        => (Int128)left.X.Raw * right.X.Raw +
           (Int128)left.Y.Raw * right.Y.Raw +
           (Int128)left.Z.Raw * right.Z.Raw;

    /// <summary>
    /// Differences are taken in long because subtracting two int raws can exceed int.
    /// </summary>
    private static Int128 DirectionValue(FixVec3 point, FixVec3 origin, FixVec3 direction)
        => ((Int128)((long)point.X.Raw - origin.X.Raw) * direction.X.Raw) +
           ((Int128)((long)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw) +
           ((Int128)((long)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw);

    /// <summary>
    /// Picks the end lying lower along referenceOutward. Example: an upright capsule with
    /// referenceOutward +Y has endpoint1 − endpoint0 pointing +Y, a positive dot, so endpoint0, the
    /// bottom end, is chosen. An axis within tolerance of perpendicular declines.
    /// </summary>
    private static bool TrySelectCap(
        FixVec3 endpoint0,
        FixVec3 endpoint1,
        FixVec3 referenceOutward,
        out FixVec3 capCenter,
        out int capIndex)
    {
        Int128 axisDotNormal =
            ((Int128)((long)endpoint1.X.Raw - endpoint0.X.Raw) * referenceOutward.X.Raw) +
            ((Int128)((long)endpoint1.Y.Raw - endpoint0.Y.Raw) * referenceOutward.Y.Raw) +
            ((Int128)((long)endpoint1.Z.Raw - endpoint0.Z.Raw) * referenceOutward.Z.Raw);
        Int128 tolerance =
            (Int128)(Abs((long)referenceOutward.X.Raw) + Abs((long)referenceOutward.Y.Raw) +
                     Abs((long)referenceOutward.Z.Raw)) * SupportSlopRaw;
        if (axisDotNormal > tolerance)
        {
            capCenter = endpoint0;
            capIndex = 0;
            return true;
        }
        if (axisDotNormal < -tolerance)
        {
            capCenter = endpoint1;
            capIndex = 1;
            return true;
        }

        capCenter = default;
        capIndex = 0;
        return false;
    }

    /// <summary>
    /// Computes center ± axis in long and fails if any coordinate leaves int range.
    /// </summary>
    private static bool TryEndpoint(
        FixVec3 center, FixVec3 axis, bool subtract, out FixVec3 endpoint)
    {
        long sign = subtract ? -1 : 1;
        long x = center.X.Raw + sign * axis.X.Raw;
        long y = center.Y.Raw + sign * axis.Y.Raw;
        long z = center.Z.Raw + sign * axis.Z.Raw;
        if (x < int.MinValue || x > int.MaxValue ||
            y < int.MinValue || y > int.MaxValue ||
            z < int.MinValue || z > int.MaxValue)
        {
            endpoint = default;
            return false;
        }
        endpoint = new FixVec3(
            Fixed32.FromRaw((int)x),
            Fixed32.FromRaw((int)y),
            Fixed32.FromRaw((int)z));
        return true;
    }

    /// <summary>
    /// −int.MinValue is not representable as an int, so such a component fails.
    /// </summary>
    private static bool TryNegate(FixVec3 value, out FixVec3 negated)
    {
        if (value.X.Raw == int.MinValue ||
            value.Y.Raw == int.MinValue ||
            value.Z.Raw == int.MinValue)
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
    /// Accepts a squared length between (One − 64)² and (One + 64)², so the length lies within 64
    /// raw units of One without taking a square root.
    /// </summary>
    private static bool IsUnitOrientation(FixQuat orientation)
    {
        int oneRaw = Fixed32.One.Raw;
        Int128 lengthSquared =
            (Int128)orientation.X.Raw * orientation.X.Raw +
            (Int128)orientation.Y.Raw * orientation.Y.Raw +
            (Int128)orientation.Z.Raw * orientation.Z.Raw +
            (Int128)orientation.W.Raw * orientation.W.Raw;
        Int128 minimum = (Int128)(oneRaw - UnitOrientationSlopRaw) * (oneRaw - UnitOrientationSlopRaw);
        Int128 maximum = (Int128)(oneRaw + UnitOrientationSlopRaw) * (oneRaw + UnitOrientationSlopRaw);
        return lengthSquared >= minimum && lengthSquared <= maximum;
    }

    /// <summary>
    /// Uses the same band as IsUnitOrientation, applied to a three-component vector.
    /// </summary>
    private static bool IsUnitNormal(FixVec3 normal)
    {
        int oneRaw = Fixed32.One.Raw;
        Int128 lengthSquared = Dot(normal, normal);
        Int128 minimum = (Int128)(oneRaw - UnitOrientationSlopRaw) * (oneRaw - UnitOrientationSlopRaw);
        Int128 maximum = (Int128)(oneRaw + UnitOrientationSlopRaw) * (oneRaw + UnitOrientationSlopRaw);
        return lengthSquared >= minimum && lengthSquared <= maximum;
    }

    private static FixVec3 PlaneNormal(ConvexPlane3D plane)
        => new(
            Fixed32.FromRaw(plane.UnitX),
            Fixed32.FromRaw(plane.UnitY),
            Fixed32.FromRaw(plane.UnitZ));

    private static Int128 Abs(Int128 value) => value < 0 ? -value : value;

    private static long Abs(long value) => value < 0 ? -value : value;

    private enum SupportFeatureKind : byte
    {
        Vertex,
        Edge,
    }

    /// <summary>
    /// Holds differences of int raws in long so they cannot overflow, and returns dot products in
    /// Int128.
    /// </summary>
    private readonly struct WideVector(long x, long y, long z)
    {
        public readonly long X = x;
        public readonly long Y = y;
        public readonly long Z = z;

        public static WideVector Between(FixVec3 from, FixVec3 to)
            => new((long)to.X.Raw - from.X.Raw,
                   (long)to.Y.Raw - from.Y.Raw,
                   (long)to.Z.Raw - from.Z.Raw);

        public Int128 Dot(WideVector other)
            => (Int128)X * other.X + (Int128)Y * other.Y + (Int128)Z * other.Z;
    }
}
