/*
 * Builds a single persistent contact point when the separating axis is a face of one hull and the
 * other hull touches that face with exactly one vertex. TryBuild rotates both hulls' local
 * vertices and checks that the chosen face is extreme along its outward normal. It then finds the
 * incident hull's unique deepest boundary vertex, checks its penetration against the SAT depth,
 * projects it onto the face plane and classifies the projection as inside the face, on one side,
 * or at a corner. All arithmetic runs on raw Fixed32 integers widened to long and Int128.
 * Overflow, degenerate geometry or any ambiguous case makes TryBuild return false with a default
 * manifold.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static class ConvexVertexManifold3D
{
    /// <summary>
    /// Kind tokens sit in bits 10 and 11 above a 10-bit index, so every index must stay below 1024
    /// (VertexToken) for the kind to stay readable; one hull's token then fits in 12 bits.
    /// </summary>
    private const uint VertexToken = 1024u;
    private const uint EdgeToken = 2048u;
    private const uint FaceToken = 3072u;

    // Tolerance in raw Fixed32 units for support and face-boundary tests.
    private const int SupportSlopRaw = 8;

    // Stored unit normals may differ from their mathematical unit length
    // by up to this many raw units.
    private const int UnitNormalSlopRaw = 64;
    /// <summary>
    /// Allowed gap, in raw units of distance, between the incident vertex's measured penetration
    /// and the SAT depth before the manifold is refused.
    /// </summary>
    private const int DepthAgreementRaw = 16;

    /// <summary>
    /// A direction in the reference face plane, perpendicular to one side of the face, kept
    /// unnormalized in Int128 so products of long edge components with raw normal components cannot
    /// overflow.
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

        public bool IsZero => _x == System.Int128.Zero && _y == System.Int128.Zero
            && _z == System.Int128.Zero;

        /// <summary>
        /// Edge × normal: for a face side and the face normal this lies in the face plane,
        /// perpendicular to the side; its sign is corrected by the caller.
        /// </summary>
        public static SideAxis Cross(
            FixVec3 start,
            FixVec3 end,
            FixVec3 normal)
        {
            long edgeX = (long)end.X.Raw - start.X.Raw;
            long edgeY = (long)end.Y.Raw - start.Y.Raw;
            long edgeZ = (long)end.Z.Raw - start.Z.Raw;
            return new SideAxis(
                (System.Int128)edgeY * normal.Z.Raw
                    - (System.Int128)edgeZ * normal.Y.Raw,
                (System.Int128)edgeZ * normal.X.Raw
                    - (System.Int128)edgeX * normal.Z.Raw,
                (System.Int128)edgeX * normal.Y.Raw
                    - (System.Int128)edgeY * normal.X.Raw);
        }

        /// <summary>
        /// Signed distance of point from the side line through origin, scaled by the axis length;
        /// differences are taken in long so subtracting two int raws cannot wrap.
        /// </summary>
        public System.Int128 Dot(FixVec3 point, FixVec3 origin)
        {
            return (System.Int128)((long)point.X.Raw - origin.X.Raw) * _x
                + (System.Int128)((long)point.Y.Raw - origin.Y.Raw) * _y
                + (System.Int128)((long)point.Z.Raw - origin.Z.Raw) * _z;
        }

        /// <summary>
        /// The L1 length is never below the Euclidean length, so the band returned is at least
        /// rawDistance raw units of real distance and at most about 1.73 times that.
        /// </summary>
        public System.Int128 Margin(int rawDistance)
        {
            System.Int128 length = Abs(_x) + Abs(_y) + Abs(_z);
            return length * rawDistance;
        }

        public static SideAxis operator -(SideAxis axis)
        {
            return new SideAxis(-axis._x, -axis._y, -axis._z);
        }

        private static System.Int128 Abs(System.Int128 value)
        {
            return value < System.Int128.Zero ? -value : value;
        }
    }

    /// <summary>
    /// One-point manifold for a face separating axis whose opposing hull touches with a
    /// single vertex: the vertex paired with its projection onto the reference face, tagged
    /// with the vertex and with the face, edge or corner of the reference face it lands on.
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
        manifold = default;
        // Only face axes are handled; any other axis kind is rejected.
        bool referenceIsA = contact.AxisKind == ConvexSatAxisKind3D.FaceA;
        if (!referenceIsA && contact.AxisKind != ConvexSatAxisKind3D.FaceB)
            return false;

        HullTopology3D reference = referenceIsA ? topologyA : topologyB;
        HullTopology3D incident = referenceIsA ? topologyB : topologyA;
        int faceIndex = referenceIsA ? contact.AxisA : contact.AxisB;
        // The 64-vertex cap bounds the stackalloc spans below; faceIndex under VertexToken keeps
        // FaceToken | faceIndex readable; canonical numbering lets a boundary feature index serve
        // directly as a token index.
        if (contact.Depth.Raw <= 0 || !IsUnitNormal(contact.Normal) ||
            reference.Vertices is null || incident.Vertices is null ||
            reference.Vertices.Length > 64 || incident.Vertices.Length > 64 ||
            (uint)faceIndex >= (uint)reference.Faces.Length || faceIndex >= (int)VertexToken ||
            !HasCanonicalVertexFeatures(reference) || !HasCanonicalVertexFeatures(incident))
            return false;

        System.Span<FixVec3> referenceOffsets = stackalloc FixVec3[reference.Vertices.Length];
        System.Span<FixVec3> incidentOffsets = stackalloc FixVec3[incident.Vertices.Length];
        if (!TryRotate(reference.Vertices, referenceIsA ? orientationA : orientationB, referenceOffsets) ||
            !TryRotate(incident.Vertices, referenceIsA ? orientationB : orientationA, incidentOffsets))
            return false;

        // The code treats contact.Normal as pointing out of A's face, so when B holds the
        // reference face it is negated to point out of B's face.
        FixVec3 referenceOutward = contact.Normal;
        if (!referenceIsA && !TryNegate(contact.Normal, out referenceOutward))
            return false;
        // The incident vertex furthest along inward is the deepest one into the reference face,
        // and the face must lie at the reference hull's extreme along outward.
        if (!TryNegate(referenceOutward, out FixVec3 inward) ||
            !IsSupportingFace(reference, referenceOffsets, faceIndex, referenceOutward) ||
            !TryUniqueSupportVertex(incident, incidentOffsets, inward, out int vertex, out int vertexFeature))
            return false;

        FixVec3 referenceCenter = referenceIsA ? centerA : centerB;
        // Offsets are rotated but not translated, so each hull's own center is added to place a
        // vertex in world space.
        if (!TryWorldPoint(referenceIsA ? centerB : centerA, incidentOffsets[vertex], out FixVec3 incidentPoint))
            return false;

        ConvexFace3D face = reference.Faces[faceIndex];
        int sides = face.VertexIndices.Length;
        System.Span<FixVec3> facePoints = stackalloc FixVec3[sides];
        for (int i = 0; i < sides; i++)
        {
            if (!TryWorldPoint(referenceCenter, referenceOffsets[face.VertexIndices[i]], out facePoints[i]))
                return false;
        }

        System.Span<SideAxis> sideAxes = stackalloc SideAxis[sides];
        for (int i = 0; i < sides; i++)
        {
            // Side i runs from face vertex i to vertex i+1, wrapping at the end;
            // TryReferenceFeature relies on this pairing when mapping sides to EdgeIndices and to
            // shared corners.
            SideAxis axis = SideAxis.Cross(facePoints[i], facePoints[(i + 1) % sides], referenceOutward);
            if (axis.IsZero)
                return false;
            // Side axes point out of the face whatever the loop's winding.
            sideAxes[i] = axis.Dot(facePoints[(i + 2) % sides], facePoints[i]) > 0 ? -axis : axis;
        }

        long normalLength = FixMath.LengthRaw(referenceOutward);
        // Raw×raw value equal to the signed distance from the face plane times the normal's raw
        // length; negative means the vertex lies below the face.
        System.Int128 separation = DirectionValue(incidentPoint, facePoints[0], referenceOutward);
        if (!TryWitnessDepth(separation, normalLength, contact.Depth.Raw) ||
            !TryProjectToPlane(incidentPoint, referenceOutward, separation, out FixVec3 referencePoint) ||
            !TryReferenceFeature(referencePoint, facePoints, sideAxes, face, reference, referenceOutward, faceIndex,
                out uint referenceToken))
            return false;

        // Example: A is reference with face 5, giving 3072|5 = 3077, and incident feature 2 gives
        // 1024|2 = 1026; feature = 3077 | (1026 << 12). A's token always lands in the low 12 bits
        // and B's in bits 12 to 23, whichever hull is reference.
        uint incidentToken = VertexToken | (uint)vertexFeature;
        uint feature = referenceIsA
            ? referenceToken | (incidentToken << 12)
            : incidentToken | (referenceToken << 12);
        // The point pair is ordered A then B, so the reference and incident points swap places
        // when B is reference.
        manifold = ContactManifold3D.PersistentSingle(
            contact.Normal,
            contact.Depth,
            new ManifoldPoint3D(
                referenceIsA ? referencePoint : incidentPoint,
                referenceIsA ? incidentPoint : referencePoint,
                feature),
            contact.Depth);
        return true;
    }

    /// <summary>
    /// Fills offsets in vertex order and stops at the first failed rotation, leaving later entries
    /// unwritten.
    /// </summary>
    private static bool TryRotate(
        FixVec3[] vertices,
        FixQuat orientation,
        System.Span<FixVec3> offsets)
    {
        for (int i = 0; i < vertices.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientation, vertices[i], out offsets[i]))
                return false;
        }

        return true;
    }

    /// <summary>
    /// The non-negative feature indices, read in vertex order, must be exactly 0, 1, 2, … with no
    /// gaps and must number BoundaryVertexCount; -1 marks a vertex without a feature. Example: [0,
    /// -1, 1, 2] with count 3 passes, [0, 2, 1] fails at the second entry, and any other negative
    /// value fails.
    /// </summary>
    private static bool HasCanonicalVertexFeatures(HullTopology3D topology)
    {
        if ((uint)topology.BoundaryVertexCount
            > (uint)topology.Vertices.Length)
        {
            return false;
        }

        int expected = 0;
        for (int i = 0; i < topology.VertexFeatureIndices.Length; i++)
        {
            int feature = topology.VertexFeatureIndices[i];
            if (feature == -1)
                continue;
            if (feature != expected++)
                return false;
        }

        return expected == topology.BoundaryVertexCount;
    }

    /// <summary>
    /// Every vertex of the face must lie within slop below the hull's maximum projection on
    /// outward. The slop is SupportSlopRaw times One.Raw because these dot products carry one extra
    /// factor of the near-unit normal's raw length, so it amounts to about 8 raw units of distance.
    /// Faces with fewer than 3 vertices or out-of-range indices fail.
    /// </summary>
    private static bool IsSupportingFace(
        HullTopology3D topology,
        System.Span<FixVec3> offsets,
        int faceIndex,
        FixVec3 outward)
    {
        System.Int128 maxDot = System.Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            System.Int128 dot = Dot(offsets[i], outward);
            if (dot > maxDot)
                maxDot = dot;
        }

        System.Int128 slop = (System.Int128)SupportSlopRaw
            * Fixed32.One.Raw;
        int[] vertices = topology.Faces[faceIndex].VertexIndices;
        if (vertices == null || vertices.Length < 3)
            return false;

        for (int i = 0; i < vertices.Length; i++)
        {
            if ((uint)vertices[i] >= (uint)offsets.Length)
                return false;
            System.Int128 delta = maxDot
                - Dot(offsets[vertices[i]], outward);
            if (delta < System.Int128.Zero || delta > slop)
                return false;
        }
        return true;
    }

    /// <summary>
    /// The maximum projection is taken over all vertices, but only boundary vertices (feature ≥ 0)
    /// within slop of it are counted. Exactly one must qualify, otherwise the hull touches with an
    /// edge or face and false is returned; the kept lowest feature index is then that vertex's.
    /// </summary>
    private static bool TryUniqueSupportVertex(
        HullTopology3D topology,
        System.Span<FixVec3> offsets,
        FixVec3 outward,
        out int vertexIndex,
        out int featureIndex)
    {
        vertexIndex = -1;
        featureIndex = -1;
        System.Int128 maxDot = System.Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            System.Int128 dot = Dot(offsets[i], outward);
            if (dot > maxDot)
                maxDot = dot;
        }

        System.Int128 slop = (System.Int128)SupportSlopRaw
            * Fixed32.One.Raw;
        int count = 0;
        for (int i = 0; i < offsets.Length; i++)
        {
            int feature = topology.VertexFeatureIndices[i];
            if (feature < 0)
                continue;
            System.Int128 delta = maxDot - Dot(offsets[i], outward);
            if (delta < System.Int128.Zero || delta > slop)
                continue;
            count++;
            if (featureIndex < 0 || feature < featureIndex)
            {
                vertexIndex = i;
                featureIndex = feature;
            }
        }

        return count == 1
            && (uint)featureIndex
                < (uint)topology.BoundaryVertexCount
            && featureIndex < (int)VertexToken;
    }

    /// <summary>
    /// Each side band spans ±margin around the side line. A point above margin is outside the face
    /// and fails; below −margin it is clearly inside that side; inside the band it lies on that
    /// side. No sides gives the face token, one side gives that side's edge token, and two adjacent
    /// sides give their shared corner's vertex token; anything else fails.
    /// </summary>
    private static bool TryReferenceFeature(
        FixVec3 point,
        System.Span<FixVec3> facePoints,
        System.Span<SideAxis> sideAxes,
        ConvexFace3D face,
        HullTopology3D topology,
        FixVec3 faceNormal,
        int faceIndex,
        out uint feature)
    {
        feature = 0u;
        int negativeSide = -1;
        int positiveSide = -1;
        int offSideCount = 0;

        for (int i = 0; i < sideAxes.Length; i++)
        {
            System.Int128 signed = sideAxes[i].Dot(point, facePoints[i]);
            System.Int128 margin = sideAxes[i].Margin(SupportSlopRaw);
            if (signed > margin)
                return false;
            if (signed < -margin)
                continue;

            offSideCount++;
            if (offSideCount > 2)
                return false;
            if (negativeSide < 0)
                negativeSide = i;
            else
                positiveSide = i;
        }

        if (offSideCount == 0)
        {
            feature = (uint)(FaceToken | faceIndex);
            return true;
        }

        // With one side this is that side's edge; with two it is the lower-numbered side, because
        // sides are found in ascending order.
        int edgeSide = face.EdgeIndices[negativeSide];
        if (offSideCount == 1)
        {
            feature = (uint)(EdgeToken | edgeSide);
            return true;
        }

        int edgeCount = face.VertexIndices.Length;
        if (positiveSide < negativeSide)
        {
            int value = positiveSide;
            positiveSide = negativeSide;
            negativeSide = value;
        }
        // Sides k and k+1 share face vertex k+1, while sides 0 and n−1 share face vertex 0; in a
        // quad, sides 1 and 2 meet at face vertex 2, and sides 0 and 3 at vertex 0.
        bool adjacent = positiveSide == negativeSide + 1;
        bool wrapped = negativeSide == 0
            && positiveSide == edgeCount - 1;
        if (!adjacent && !wrapped)
            return false;

        int sharedFaceVertex = wrapped ? 0 : positiveSide;
        int sharedVertex = face.VertexIndices[sharedFaceVertex];
        int sharedEdgeSide = face.EdgeIndices[positiveSide];
        // The topology must agree that both edges end at the shared vertex, and the point must lie
        // near that vertex itself, not merely inside both bands further along.
        if (!topology.Edges[edgeSide].Contains(sharedVertex)
            || !topology.Edges[sharedEdgeSide].Contains(sharedVertex)
            || !IsTangentiallyNearVertex(
                point,
                facePoints[sharedFaceVertex],
                faceNormal))
        {
            return false;
        }

        int boundary = topology.VertexFeatureIndices[sharedVertex];
        // A feature of -1 becomes a huge uint here, so vertices without a boundary feature are
        // rejected along with indices at or above VertexToken.
        if ((uint)boundary >= VertexToken)
            return false;
        feature = (uint)(VertexToken | boundary);
        return true;
    }

    /// <summary>
    /// |d × n|² equals the tangential distance squared times |n|², so the allowance 2·8² accepts up
    /// to √2·8 raw units, the diagonal of the square where two 8-unit side bands cross.
    /// </summary>
    private static bool IsTangentiallyNearVertex(
        FixVec3 point,
        FixVec3 vertex,
        FixVec3 normal)
    {
        long dx = (long)point.X.Raw - vertex.X.Raw;
        long dy = (long)point.Y.Raw - vertex.Y.Raw;
        long dz = (long)point.Z.Raw - vertex.Z.Raw;

        System.Int128 crossX = (System.Int128)dy * normal.Z.Raw
            - (System.Int128)dz * normal.Y.Raw;
        System.Int128 crossY = (System.Int128)dz * normal.X.Raw
            - (System.Int128)dx * normal.Z.Raw;
        System.Int128 crossZ = (System.Int128)dx * normal.Y.Raw
            - (System.Int128)dy * normal.X.Raw;
        System.Int128 tangentSq = crossX * crossX
            + crossY * crossY + crossZ * crossZ;

        System.Int128 allowance = (System.Int128)2
            * SupportSlopRaw * SupportSlopRaw;
        System.Int128 normalSq = Dot(normal, normal);
        return normalSq > System.Int128.Zero
            && tangentSq <= allowance * normalSq;
    }

    /// <summary>
    /// Squared length is compared with squared bounds to avoid a square root; lengths from
    /// One.Raw−64 to One.Raw+64 raw units pass.
    /// </summary>
    private static bool IsUnitNormal(FixVec3 normal)
    {
        int one = Fixed32.One.Raw;
        System.Int128 lengthSq = Dot(normal, normal);
        int low = one - UnitNormalSlopRaw;
        int high = one + UnitNormalSlopRaw;
        System.Int128 lowSq = (System.Int128)low * low;
        System.Int128 highSq = (System.Int128)high * high;
        return lengthSq >= lowSq && lengthSq <= highSq;
    }

    /// <summary>
    /// Sums in long and rejects any component outside the int range instead of letting it wrap.
    /// </summary>
    private static bool TryWorldPoint(
        FixVec3 center,
        FixVec3 offset,
        out FixVec3 point)
    {
        long x = (long)center.X.Raw + offset.X.Raw;
        long y = (long)center.Y.Raw + offset.Y.Raw;
        long z = (long)center.Z.Raw + offset.Z.Raw;
        if (x < int.MinValue || x > int.MaxValue
            || y < int.MinValue || y > int.MaxValue
            || z < int.MinValue || z > int.MaxValue)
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
    /// int.MinValue has no positive counterpart in int, so such a component cannot be negated.
    /// </summary>
    private static bool TryNegate(FixVec3 value, out FixVec3 negated)
    {
        if (value.X.Raw == int.MinValue || value.Y.Raw == int.MinValue
            || value.Z.Raw == int.MinValue)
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
    /// -separation / normalLength is the penetration in raw units and must match contactDepth
    /// within DepthAgreementRaw. Example: with depth 100 and normal length N, separations from
    /// −116N to −84N pass; zero or positive separation means no penetration and fails.
    /// </summary>
    private static bool TryWitnessDepth(
        System.Int128 separation,
        long normalLength,
        int contactDepth)
    {
        if (separation >= System.Int128.Zero || normalLength <= 0L)
            return false;

        System.Int128 difference =
            -separation - (System.Int128)contactDepth * normalLength;
        if (difference < System.Int128.Zero)
            difference = -difference;
        return difference <= (System.Int128)DepthAgreementRaw * normalLength;
    }

    /// <summary>
    /// Subtracts the normal scaled by separation / |n|², moving the point along the normal onto the
    /// face plane.
    /// </summary>
    private static bool TryProjectToPlane(
        FixVec3 point,
        FixVec3 planeNormal,
        System.Int128 separation,
        out FixVec3 projected)
    {
        System.Int128 lengthSquared = Dot(planeNormal, planeNormal);
        if (lengthSquared <= System.Int128.Zero
            || !TryProjectRaw(
                point.X.Raw,
                planeNormal.X.Raw,
                separation,
                lengthSquared,
                out int x)
            || !TryProjectRaw(
                point.Y.Raw,
                planeNormal.Y.Raw,
                separation,
                lengthSquared,
                out int y)
            || !TryProjectRaw(
                point.Z.Raw,
                planeNormal.Z.Raw,
                separation,
                lengthSquared,
                out int z))
        {
            projected = default;
            return false;
        }

        projected = new FixVec3(
            Fixed32.FromRaw(x),
            Fixed32.FromRaw(y),
            Fixed32.FromRaw(z));
        return true;
    }

    private static bool TryProjectRaw(
        int point,
        int normal,
        System.Int128 separation,
        System.Int128 lengthSquared,
        out int projected)
    {
        // Example: normal (0, N, 0) and a point 3 raw units below the plane give separation −3N
        // and lengthSquared N², so translation on y is N·(−3N)/N² = −3 and y rises by 3. Int128
        // division truncates toward zero.
        System.Int128 translation =
            (System.Int128)normal * separation / lengthSquared;
        System.Int128 result = point - translation;
        if (result < int.MinValue || result > int.MaxValue)
        {
            projected = 0;
            return false;
        }

        projected = (int)result;
        return true;
    }

    private static System.Int128 DirectionValue(
        FixVec3 point,
        FixVec3 origin,
        FixVec3 direction)
    {
        // Raw dot of (point − origin) with direction, without rescaling, so the result carries the
        // direction's raw length as a factor.
        return (System.Int128)((long)point.X.Raw - origin.X.Raw)
            * direction.X.Raw
            + (System.Int128)((long)point.Y.Raw - origin.Y.Raw)
                * direction.Y.Raw
            + (System.Int128)((long)point.Z.Raw - origin.Z.Raw)
                * direction.Z.Raw;
    }

    /// <summary>
    /// Plain raw dot product with no rescaling; results are in raw×raw units, which is why the
    /// tolerances above are multiplied by One.Raw or by lengths.
    /// </summary>
    private static System.Int128 Dot(FixVec3 value, FixVec3 direction)
        => (System.Int128)value.X.Raw * direction.X.Raw
            + (System.Int128)value.Y.Raw * direction.Y.Raw
            + (System.Int128)value.Z.Raw * direction.Z.Raw;
}
