/*
 * Builds a two-point contact manifold when the separating axis is a face normal of one convex hull
 * and the other hull meets that face with a single edge. TryBuild rotates both hulls' vertices and
 * confirms that the face and one incident edge are the supporting features along the axis. It then
 * clips the edge against side axes built from the face polygon, using exact rational parameters
 * compared as continued fractions. Each clipped end records the reference feature it lies on
 * (face, side edge or corner), and that ownership is checked again on the rounded point. The ends
 * are then projected onto the face plane to make contact pairs whose feature ids pack one 12-bit
 * token per hull. Any failed check, overflow or degenerate geometry makes TryBuild return false,
 * and the two points are ordered by their content.
 */
using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static class ConvexFaceEdgeManifold3D
{
    /// <summary>
    /// Names the reference-face feature a clipped end lies on. Token packs a tag (1 vertex, 2 edge,
    /// 3 face) above ten index bits. EdgeA and EdgeB hold the face edges whose side bands contain
    /// the point, with -1 when unused. SideCount is 0 for a face, 1 for an edge and 2 for a corner.
    /// ValidateClippedPoint compares SideCount with how many face sides Contains matches.
    /// </summary>
    private readonly struct ReferenceOwnership
    {
        public readonly uint Token;
        public readonly int EdgeA;
        public readonly int EdgeB;
        public readonly int SideCount;

        private ReferenceOwnership(uint token, int edgeA, int edgeB, int sideCount)
        {
            Token = token;
            EdgeA = edgeA;
            EdgeB = edgeB;
            SideCount = sideCount;
        }

        public static ReferenceOwnership Face(int face)
        {
            // The index is ORed into the low ten bits, so it must be below 1024 or it would alter
            // the tag; TryBuild checks faceIndex against 1024 for this.
            return new ReferenceOwnership((uint)(FaceToken | face), -1, -1, 0);
        }

        public static ReferenceOwnership Edge(int edge)
        {
            // An edge owner stores its own edge as EdgeA, so Contains matches the one side it lies
            // on.
            return new ReferenceOwnership((uint)(EdgeToken | edge), edge, -1, 1);
        }

        public static ReferenceOwnership Vertex(int vertex, int edgeA, int edgeB)
        {
            // Sorting the pair makes a corner built from edges (3, 5) and from (5, 3) compare
            // equal in Equals.
            if (edgeB < edgeA)
            {
                int tmp = edgeB;
                edgeB = edgeA;
                edgeA = tmp;
            }

            return new ReferenceOwnership((uint)(VertexToken | vertex), edgeA, edgeB, 2);
        }

        public bool Contains(int edge)
        {
            // Face ownership holds -1 in both slots, so it matches no non-negative edge index.
            return edge == EdgeA || edge == EdgeB;
        }

        public bool Equals(ReferenceOwnership other)
        {
            // All four fields must match; UpdateLower and UpdateUpper treat unequal owners at the
            // same parameter as a tie that has to be merged.
            return Token == other.Token && EdgeA == other.EdgeA && EdgeB == other.EdgeB && SideCount == other.SideCount;
        }
    }

    /// <summary>
    /// Exact clip parameter t = Numerator / Denominator along the incident edge, from start (t = 0)
    /// to end (t = 1). TryFraction only builds values strictly between 0 and 1, so IsOne holds only
    /// for One. Every denominator used in this class is at least 1, which ComparePositiveFractions
    /// needs.
    /// </summary>
    private readonly struct Fraction
    {
        public readonly System.UInt128 Numerator;
        public readonly System.UInt128 Denominator;

        public Fraction(System.UInt128 numerator, System.UInt128 denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public bool IsZero => Numerator == 0;
        public bool IsOne => Numerator == Denominator;
        public static readonly Fraction Zero = new Fraction(0, 1);
        public static readonly Fraction One = new Fraction(1, 1);
    }

    /// <summary>
    /// Unnormalized Int128 vector perpendicular to one side of the reference face and lying in the
    /// face plane. Side tests therefore stay in exact integer arithmetic. Its Dot with an offset
    /// equals the offset's in-plane distance from the side line times the axis length.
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

        /// <summary>
        /// Computes (end − start) × normal, with the differences widened to long so extreme int
        /// coordinates cannot wrap. Each component is a difference of two products of a 33-bit and
        /// a 32-bit value, well inside Int128.
        /// </summary>
        public static SideAxis Cross(FixVec3 start, FixVec3 end, FixVec3 normal)
        {
            long dx = (long)end.X.Raw - start.X.Raw;
            long dy = (long)end.Y.Raw - start.Y.Raw;
            long dz = (long)end.Z.Raw - start.Z.Raw;
            return new SideAxis((System.Int128)dy * normal.Z.Raw - (System.Int128)dz * normal.Y.Raw,
                (System.Int128)dz * normal.X.Raw - (System.Int128)dx * normal.Z.Raw,
                (System.Int128)dx * normal.Y.Raw - (System.Int128)dy * normal.X.Raw);
        }

        public System.Int128 Dot(FixVec3 point, FixVec3 origin)
        {
            return (System.Int128)((long)point.X.Raw - origin.X.Raw) * _x +
                (System.Int128)((long)point.Y.Raw - origin.Y.Raw) * _y +
                (System.Int128)((long)point.Z.Raw - origin.Z.Raw) * _z;
        }

        /// <summary>
        /// Band half-width for Dot values: the axis's L1 length times rawDistance. The L1 length is
        /// never less than the Euclidean length, so a point within rawDistance raw units of the
        /// side line is always inside the band. The band reaches out to at most √3 times that
        /// distance.
        /// </summary>
        public System.Int128 Margin(int rawDistance)
        {
            return (Abs(_x) + Abs(_y) + Abs(_z)) * rawDistance;
        }

        public static SideAxis operator -(SideAxis axis)
        {
            // Used to flip an axis so that it points out of the face.
            return new SideAxis(-axis._x, -axis._y, -axis._z);
        }

        private static System.Int128 Abs(System.Int128 value)
        {
            return value < 0 ? -value : value;
        }
    }

    /// <summary>
    /// Feature-token tags sit above ten index bits; values 1, 2 and 3 match the cases IsTaggedToken
    /// decodes. Any token stays below 4096, so it fits the 12-bit fields packed in TryMakePoint.
    /// </summary>
    private const uint VertexToken = 1024u;
    private const uint EdgeToken = 2048u;
    private const uint FaceToken = 3072u;
    /// <summary>
    /// Tolerance in raw distance along a unit direction. The support tests multiply it by
    /// Fixed32.One.Raw because Dot yields raw offset times raw direction.
    /// </summary>
    private const int SupportSlopRaw = 8;
    /// <summary>
    /// Half-width, in raw distance, of the band in which a point counts as lying on a face side.
    /// TryClip and ValidateClippedPoint use the same value as a literal 8.
    /// </summary>
    private const int SideOwnershipSlopRaw = 8;
    /// <summary>
    /// Allowed raw error in the contact normal's length; IsUnitNormal compares squared lengths
    /// against it.
    /// </summary>
    private const int UnitNormalSlopRaw = 64;
    private const int NormalAlignmentSlopRaw = 2;
    /// <summary>
    /// Largest raw difference accepted between the deeper clipped end's depth and the
    /// separating-axis depth.
    /// </summary>
    private const int DepthAgreementRaw = 16;
    /// <summary>
    /// Upper bound on each point's raw penetration in TrySolverPenetration; a deeper point aborts
    /// the whole manifold.
    /// </summary>
    private const int MaximumPromotedDepthRaw = 524288;

    /// <summary>
    /// Two-point manifold for a face separating axis whose opposing hull touches with a
    /// single edge: the edge is clipped to the reference face's sides, and each clipped end
    /// is paired with its projection onto the face, carrying its own depth.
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
        // Every early return leaves manifold at its default value.
        manifold = default;
        // Only face axes qualify. The hull that owns the face becomes the reference and the other
        // becomes the incident hull; any other axis kind returns false.
        bool referenceIsA = contact.AxisKind == ConvexSatAxisKind3D.FaceA;
        if (!referenceIsA && contact.AxisKind != ConvexSatAxisKind3D.FaceB)
        {
            return false;
        }

        HullTopology3D reference = referenceIsA ? topologyA : topologyB;
        HullTopology3D incident = referenceIsA ? topologyB : topologyA;
        int faceIndex = referenceIsA ? contact.AxisA : contact.AxisB;
        // faceIndex must fit the ten index bits of a face token. The shape checks run before any
        // stackalloc, which bounds both vertex spans to 64 entries.
        if (contact.Depth.Raw <= 0 || !IsUnitNormal(contact.Normal) ||
            !IsTopologyShapeValid(reference) || !IsTopologyShapeValid(incident) ||
            (uint)faceIndex >= (uint)reference.Faces.Length || faceIndex >= 1024)
        {
            return false;
        }

        Span<FixVec3> referenceOffsets = stackalloc FixVec3[reference.Vertices.Length];
        Span<FixVec3> incidentOffsets = stackalloc FixVec3[incident.Vertices.Length];
        if (!TryRotate(reference.Vertices, referenceIsA ? orientationA : orientationB, referenceOffsets) ||
            !TryRotate(incident.Vertices, referenceIsA ? orientationB : orientationA, incidentOffsets))
        {
            return false;
        }

        // referenceOutward is contact.Normal for a face of A and its negation for a face of B.
        // Negation fails only on an int.MinValue component.
        FixVec3 referenceOutward = contact.Normal;
        if (!referenceIsA && !TryNegate(contact.Normal, out referenceOutward))
        {
            return false;
        }

        // The face's corners must all be among the reference hull's most extreme vertices along
        // referenceOutward. Along the opposite direction, the incident hull must present exactly
        // one edge; a lone vertex or a face there returns false.
        if (!TryNegate(referenceOutward, out FixVec3 inward) ||
            !IsSupportingFace(reference, referenceOffsets, faceIndex, referenceOutward) ||
            !TryUniqueSupportEdge(incident, incidentOffsets, inward, out int incidentEdge))
        {
            return false;
        }

        FixVec3 referenceCenter = referenceIsA ? centerA : centerB;
        FixVec3 incidentCenter = referenceIsA ? centerB : centerA;
        // The edge's endpoints become the world points start (t = 0) and end (t = 1); every clip
        // parameter below is measured from start.
        ConvexEdge3D edge = incident.Edges[incidentEdge];
        if (!TryWorldPoint(incidentCenter, incidentOffsets[edge.VertexA], out FixVec3 start) ||
            !TryWorldPoint(incidentCenter, incidentOffsets[edge.VertexB], out FixVec3 end))
        {
            return false;
        }

        // Face corners in loop order. The code treats side i as running from corner i to corner i
        // + 1, with the last side wrapping to corner 0.
        ConvexFace3D face = reference.Faces[faceIndex];
        int sides = face.VertexIndices.Length;
        Span<FixVec3> referencePoints = stackalloc FixVec3[sides];
        for (int i = 0; i < sides; i++)
        {
            if (!TryWorldPoint(referenceCenter, referenceOffsets[face.VertexIndices[i]], out referencePoints[i]))
            {
                return false;
            }
        }

        Span<SideAxis> sideAxes = stackalloc SideAxis[sides];
        for (int i = 0; i < sides; i++)
        {
            // The axis for side i is perpendicular to both that side and the outward normal.
            SideAxis axis = SideAxis.Cross(referencePoints[i], referencePoints[(i + 1) % sides], referenceOutward);
            // A zero axis means two consecutive corners coincide or the side is parallel to the
            // normal, so no side direction exists and the build fails.
            if (axis.IsZero)
            {
                return false;
            }

            // Side axes point out of the face whatever the loop's winding.
            sideAxes[i] = axis.Dot(referencePoints[(i + 2) % sides], referencePoints[i]) > 0 ? -axis : axis;
        }

        // Each end is first tagged with the face, side or corner it lies on, then the edge is
        // clipped. The clipped points are re-tested after TryPointOnSegment because its flooring
        // can move a point across a band edge.
        if (!TryClassifyEndpointOwnership(start, referencePoints, sideAxes, face, reference, faceIndex, referenceOutward, out ReferenceOwnership startOwnership) ||
            !TryClassifyEndpointOwnership(end, referencePoints, sideAxes, face, reference, faceIndex, referenceOutward, out ReferenceOwnership endOwnership) ||
            !TryClip(start, end, referencePoints, sideAxes, face, reference, startOwnership, endOwnership,
                out Fraction lower, out ReferenceOwnership lowerOwnership, out Fraction upper, out ReferenceOwnership upperOwnership) ||
            !TryPointOnSegment(start, end, lower, out FixVec3 lowerPoint) ||
            !TryPointOnSegment(start, end, upper, out FixVec3 upperPoint) ||
            !ValidateClippedPoint(lowerPoint, lowerOwnership, referencePoints, sideAxes, face, reference, referenceOutward) ||
            !ValidateClippedPoint(upperPoint, upperOwnership, referencePoints, sideAxes, face, reference, referenceOutward))
        {
            return false;
        }

        // The deeper clipped end must agree with the separating-axis depth.
        long normalLength = FixMath.LengthRaw(referenceOutward);
        // Each separation is the raw offset from corner 0 times the raw components of the normal;
        // a negative value means the point is below the face plane.
        System.Int128 lowerSeparation = DirectionValue(lowerPoint, referencePoints[0], referenceOutward);
        System.Int128 upperSeparation = DirectionValue(upperPoint, referencePoints[0], referenceOutward);
        // The smaller, deeper separation must match contact.Depth within DepthAgreementRaw.
        if (!TryWitnessDepth(System.Int128.Min(lowerSeparation, upperSeparation), normalLength, contact.Depth.Raw, out _))
        {
            return false;
        }

        // Feature numbers of the edge's endpoints. They become incident vertex tokens when a
        // clipped end is exactly at t = 0 or t = 1.
        int featureA = incident.VertexFeatureIndices[edge.VertexA];
        int featureB = incident.VertexFeatureIndices[edge.VertexB];
        // If both ends get the same feature id, for example the same incident and reference token
        // pair, the manifold is rejected.
        if (!TryMakePoint(lowerPoint, lower, lowerOwnership, incidentEdge, featureA, featureB, incident, reference,
                referenceIsA, referenceOutward, referencePoints[0], contact.Normal, out ManifoldPoint3D first, out Fixed32 firstDepth) ||
            !TryMakePoint(upperPoint, upper, upperOwnership, incidentEdge, featureA, featureB, incident, reference,
                referenceIsA, referenceOutward, referencePoints[0], contact.Normal, out ManifoldPoint3D second, out Fixed32 secondDepth) ||
            first.FeatureId == second.FeatureId)
        {
            return false;
        }

        // Points are ordered by feature id, then PointA, then PointB, so the output order depends
        // only on content and not on which end was the lower bound. Each point keeps its own depth
        // next to the axis depth.
        bool swap = Compare(first, second) > 0;
        manifold = ContactManifold3D.TwoPoint(
            contact.Normal,
            contact.Depth,
            swap ? second : first,
            swap ? secondDepth : firstDepth,
            swap ? first : second,
            swap ? firstDepth : secondDepth);
        return true;
    }

    /// <summary>
    /// Checks the structural rules the rest of the class relies on when it indexes without further
    /// bounds checks: array presence and sizes, boundary numbering, and sorted edges between
    /// boundary vertices.
    /// </summary>
    private static bool IsTopologyShapeValid(HullTopology3D topology)
    {
        if (topology.Vertices == null ||
            topology.Planes == null ||
            topology.Faces == null ||
            topology.Edges == null ||
            topology.VertexFeatureIndices == null ||
            topology.Vertices.Length == 0 ||
            topology.Planes.Length == 0 ||
            topology.Edges.Length == 0 ||
            topology.Vertices.Length > 64 ||
            topology.Edges.Length > 186 ||
            topology.Faces.Length != topology.Planes.Length ||
            topology.VertexFeatureIndices.Length != topology.Vertices.Length ||
            (uint)topology.BoundaryVertexCount > (uint)topology.Vertices.Length)
        {
            return false;
        }

        Span<bool> hasBoundaryEdge = stackalloc bool[64];
        hasBoundaryEdge.Clear();
        int boundaryCount = 0;
        // Boundary vertices must carry feature numbers 0, 1, 2, … in vertex order, and every other
        // vertex must carry -1; any other value fails. Example: features [-1, 0, -1, 1] pass,
        // while [1, 0] fails at the first entry.
        for (int i = 0; i < topology.VertexFeatureIndices.Length; i++)
        {
            int feature = topology.VertexFeatureIndices[i];
            if (feature != -1)
            {
                if (feature != boundaryCount++)
                {
                    return false;
                }
            }
        }

        if (boundaryCount != topology.BoundaryVertexCount)
        {
            return false;
        }

        // Each edge must join two boundary vertices with VertexA < VertexB. Edges must appear in
        // strictly ascending CompareTo order, so no edge is listed twice.
        for (int i = 0; i < topology.Edges.Length; i++)
        {
            ConvexEdge3D edge = topology.Edges[i];
            if (!IsVertexIndex(edge.VertexA, topology.Vertices.Length) ||
                !IsVertexIndex(edge.VertexB, topology.Vertices.Length) ||
                edge.VertexA >= edge.VertexB ||
                topology.VertexFeatureIndices[edge.VertexA] < 0 ||
                topology.VertexFeatureIndices[edge.VertexB] < 0 ||
                i > 0 && topology.Edges[i - 1].CompareTo(edge) >= 0)
            {
                return false;
            }

            hasBoundaryEdge[edge.VertexA] = true;
            hasBoundaryEdge[edge.VertexB] = true;
        }

        // A vertex must be a boundary vertex exactly when some edge touches it.
        for (int i = 0; i < topology.Vertices.Length; i++)
        {
            if (hasBoundaryEdge[i] != (topology.VertexFeatureIndices[i] >= 0))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Finds the incident edge that faces the reference face. It looks for the two boundary
    /// vertices within SupportSlopRaw of the hull's extreme value along outward and returns the
    /// edge joining them.
    /// </summary>
    private static bool TryUniqueSupportEdge(
        HullTopology3D topology,
        Span<FixVec3> offsets,
        FixVec3 outward,
        out int edgeIndex)
    {
        edgeIndex = -1;
        // The maximum runs over all vertices, including those with feature -1. Those vertices are
        // skipped only when counting, so a non-boundary maximum leaves no boundary vertex within
        // the slop.
        System.Int128 support = System.Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            System.Int128 value = Dot(offsets[i], outward);
            if (value > support)
            {
                support = value;
            }
        }

        // Dot values are raw offset times raw direction, so the raw slop is scaled by
        // Fixed32.One.Raw to compare as a distance along a unit direction.
        System.Int128 slop = (System.Int128)SupportSlopRaw * Fixed32.One.Raw;
        int supportCount = 0;
        int first = -1;
        int second = -1;
        for (int i = 0; i < offsets.Length; i++)
        {
            if (topology.VertexFeatureIndices[i] < 0)
            {
                continue;
            }

            System.Int128 value = Dot(offsets[i], outward);
            System.Int128 gap = support - value;
            if (gap < 0 || gap > slop)
            {
                continue;
            }

            // Only the first two hits are kept, but the count keeps growing, so three or more
            // near-support vertices are rejected below.
            supportCount++;
            if (supportCount == 1)
            {
                first = i;
            }
            else if (supportCount == 2)
            {
                second = i;
            }
        }

        // Exactly two vertices must be near the support, and their feature numbers must fit the
        // ten index bits of a vertex token.
        if (supportCount != 2 ||
            (uint)topology.VertexFeatureIndices[first] >= VertexToken ||
            (uint)topology.VertexFeatureIndices[second] >= VertexToken)
        {
            return false;
        }

        // The index FindEdge returns must lie inside Edges and below 1024 so it fits an edge
        // token.
        edgeIndex = topology.FindEdge(first, second);
        return (uint)edgeIndex < (uint)topology.Edges.Length && edgeIndex < 1024;
    }

    /// <summary>
    /// Returns true when every corner of the face lies within SupportSlopRaw of the hull's extreme
    /// value along outward, meaning the face supports the hull in that direction up to tolerance.
    /// Faces with fewer than three corners, or with a corner index outside the vertex list, fail.
    /// </summary>
    private static bool IsSupportingFace(HullTopology3D topology, Span<FixVec3> offsets, int faceIndex, FixVec3 outward)
    {
        System.Int128 support = System.Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            System.Int128 value = Dot(offsets[i], outward);
            if (value > support)
            {
                support = value;
            }
        }

        int[] vertexIndices = topology.Faces[faceIndex].VertexIndices;
        if (vertexIndices == null || vertexIndices.Length < 3)
        {
            return false;
        }

        System.Int128 slop = (System.Int128)SupportSlopRaw * Fixed32.One.Raw;
        for (int i = 0; i < vertexIndices.Length; i++)
        {
            if (!IsVertexIndex(vertexIndices[i], offsets.Length))
            {
                return false;
            }

            System.Int128 gap = support - Dot(offsets[vertexIndices[i]], outward);
            if (gap < 0 || gap > slop)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Accepts a normal whose Euclidean raw length lies within UnitNormalSlopRaw of
    /// Fixed32.One.Raw. It compares squared values, so no square root is needed.
    /// </summary>
    private static bool IsUnitNormal(FixVec3 normal)
    {
        int one = Fixed32.One.Raw;
        System.Int128 length = (System.Int128)normal.X.Raw * normal.X.Raw +
            (System.Int128)normal.Y.Raw * normal.Y.Raw +
            (System.Int128)normal.Z.Raw * normal.Z.Raw;
        System.Int128 lower = (System.Int128)(one - UnitNormalSlopRaw) * (one - UnitNormalSlopRaw);
        System.Int128 upper = (System.Int128)(one + UnitNormalSlopRaw) * (one + UnitNormalSlopRaw);
        return length >= lower && length <= upper;
    }

    private static bool IsAlignedNormal(FixVec3 source, FixVec3 normalized)
    {
        System.Int128 allowed = (Abs(source.X.Raw) + Abs(source.Y.Raw) + Abs(source.Z.Raw)) * NormalAlignmentSlopRaw;
        System.Int128 crossX = (System.Int128)source.Y.Raw * normalized.Z.Raw - (System.Int128)source.Z.Raw * normalized.Y.Raw;
        System.Int128 crossY = (System.Int128)source.Z.Raw * normalized.X.Raw - (System.Int128)source.X.Raw * normalized.Z.Raw;
        System.Int128 crossZ = (System.Int128)source.X.Raw * normalized.Y.Raw - (System.Int128)source.Y.Raw * normalized.X.Raw;
        return Dot(source, normalized) > 0 &&
            Abs(crossX) <= allowed &&
            Abs(crossY) <= allowed &&
            Abs(crossZ) <= allowed;
    }

    /// <summary>
    /// Counts the face sides whose band contains the point. None gives face ownership and one gives
    /// that side's edge. Two must be adjacent sides whose shared corner is near the point, and
    /// three or more fail. A point beyond a side is not rejected here; TryClip trims it.
    /// </summary>
    private static bool TryClassifyEndpointOwnership(
        FixVec3 point,
        Span<FixVec3> referencePoints,
        Span<SideAxis> sideAxes,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        int referenceFaceIndex,
        FixVec3 referenceOutward,
        out ReferenceOwnership ownership)
    {
        ownership = default;
        int first = -1;
        int second = -1;
        int sideCount = 0;
        for (int i = 0; i < sideAxes.Length; i++)
        {
            System.Int128 value = sideAxes[i].Dot(point, referencePoints[i]);
            System.Int128 margin = sideAxes[i].Margin(SideOwnershipSlopRaw);
            if (value >= -margin && value <= margin)
            {
                if (++sideCount > 2)
                {
                    return false;
                }

                if (first < 0)
                {
                    first = i;
                }
                else
                {
                    second = i;
                }
            }
        }

        if (sideCount == 0)
        {
            ownership = ReferenceOwnership.Face(referenceFaceIndex);
            return true;
        }

        // Side i maps to the face's edge EdgeIndices[i].
        int firstEdge = referenceFace.EdgeIndices[first];
        if (sideCount == 1)
        {
            ownership = ReferenceOwnership.Edge(firstEdge);
            return true;
        }

        int secondEdge = referenceFace.EdgeIndices[second];
        if (!TryAdjacentVertexOwnership(
            firstEdge,
            secondEdge,
            referenceFace,
            referenceTopology,
            out ownership,
            out int vertex))
        {
            return false;
        }

        FixVec3 vertexPoint = referencePoints[vertex];
        // Bands of two sides meeting at a shallow angle can overlap far from their corner. The
        // point must therefore also lie within 8√2 raw units of the corner across the normal.
        if (!IsTangentiallyNearVertex(point, vertexPoint, referenceOutward))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Merges two different single-edge owners found at the same clip parameter into the corner
    /// they share. Any other pair, such as a face with an edge or a corner with anything, fails.
    /// </summary>
    private static bool TryCombineOwnership(
        ReferenceOwnership first,
        ReferenceOwnership second,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        out ReferenceOwnership combined)
    {
        combined = default;
        if (first.SideCount != 1 || second.SideCount != 1 || first.EdgeA == second.EdgeA)
        {
            return false;
        }

        return TryAdjacentVertexOwnership(
            first.EdgeA,
            second.EdgeA,
            referenceFace,
            referenceTopology,
            out combined,
            out int _);
    }

    /// <summary>
    /// Resolves two face edges into the corner between them. Each edge must occur exactly once in
    /// EdgeIndices, either at consecutive positions or at the first and last positions. The corner
    /// at the later position (position 0 on wrap) must be an endpoint of both topology edges.
    /// sharedSide returns that loop position so callers can index referencePoints.
    /// </summary>
    private static bool TryAdjacentVertexOwnership(
        int firstEdge,
        int secondEdge,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        out ReferenceOwnership ownership,
        out int sharedSide)
    {
        ownership = default;
        sharedSide = -1;
        if (firstEdge == secondEdge ||
            referenceFace.VertexIndices == null ||
            referenceFace.EdgeIndices == null ||
            referenceFace.VertexIndices.Length < 3 ||
            referenceFace.EdgeIndices.Length != referenceFace.VertexIndices.Length ||
            (uint)firstEdge >= (uint)referenceTopology.Edges.Length ||
            (uint)secondEdge >= (uint)referenceTopology.Edges.Length)
        {
            return false;
        }

        int first = -1;
        int second = -1;
        for (int i = 0; i < referenceFace.EdgeIndices.Length; i++)
        {
            int edge = referenceFace.EdgeIndices[i];
            if (edge == firstEdge)
            {
                if (first >= 0)
                {
                    return false;
                }

                first = i;
            }

            if (edge == secondEdge)
            {
                if (second >= 0)
                {
                    return false;
                }

                second = i;
            }
        }

        if (first < 0 || second < 0)
        {
            return false;
        }

        if (second < first)
        {
            int tmp = second;
            second = first;
            first = tmp;
        }

        // Example with four sides: positions 1 and 2 share corner 2, and positions 0 and 3 wrap
        // and share corner 0.
        bool adjacent = second == first + 1;
        bool wrapAdjacent = first == 0 && second == referenceFace.EdgeIndices.Length - 1;
        if (!adjacent && !wrapAdjacent)
        {
            return false;
        }

        sharedSide = wrapAdjacent ? 0 : second;
        int vertex = referenceFace.VertexIndices[sharedSide];
        if (!IsVertexIndex(vertex, referenceTopology.VertexFeatureIndices.Length) ||
            !referenceTopology.Edges[firstEdge].Contains(vertex) ||
            !referenceTopology.Edges[secondEdge].Contains(vertex))
        {
            return false;
        }

        int vertexFeature = referenceTopology.VertexFeatureIndices[vertex];
        // A negative feature (a non-boundary vertex) casts to a large uint and fails, as does any
        // number too large for ten bits.
        if ((uint)vertexFeature >= VertexToken)
        {
            return false;
        }

        ownership = ReferenceOwnership.Vertex(vertexFeature, firstEdge, secondEdge);
        return true;
    }

    /// <summary>
    /// Measures the point's offset from the corner perpendicular to normal. The test |d × n|² ≤
    /// 128·|n|² means the in-plane distance is at most 8√2 raw units, whatever the normal's length.
    /// Offsets along the normal are ignored.
    /// </summary>
    private static bool IsTangentiallyNearVertex(FixVec3 point, FixVec3 vertex, FixVec3 normal)
    {
        long dx = (long)point.X.Raw - vertex.X.Raw;
        long dy = (long)point.Y.Raw - vertex.Y.Raw;
        long dz = (long)point.Z.Raw - vertex.Z.Raw;
        System.Int128 crossX = (System.Int128)dy * normal.Z.Raw - (System.Int128)dz * normal.Y.Raw;
        System.Int128 crossY = (System.Int128)dz * normal.X.Raw - (System.Int128)dx * normal.Z.Raw;
        System.Int128 crossZ = (System.Int128)dx * normal.Y.Raw - (System.Int128)dy * normal.X.Raw;
        System.Int128 crossLengthSquared = crossX * crossX + crossY * crossY + crossZ * crossZ;
        System.Int128 normalLengthSquared = Dot(normal, normal);
        return normalLengthSquared > 0 &&
            crossLengthSquared <= (System.Int128)2 * 8 * 8 * normalLengthSquared;
    }

    /// <summary>
    /// Cuts the range [0, 1] of start→end down to the part on the interior side of every face side,
    /// tracking the reference feature each bound lies on. Side axes point out of the face, so a
    /// positive value means beyond side i. The flags named Inside mark that positive side and the
    /// flags named Outside mark the interior side. Returns false when the range empties or
    /// collapses to a point, or when owners at a shared bound cannot be merged.
    /// </summary>
    private static bool TryClip(
        FixVec3 start,
        FixVec3 end,
        Span<FixVec3> referencePoints,
        Span<SideAxis> sideAxes,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        ReferenceOwnership startOwnership,
        ReferenceOwnership endOwnership,
        out Fraction lower,
        out ReferenceOwnership lowerReferenceOwnership,
        out Fraction upper,
        out ReferenceOwnership upperReferenceOwnership)
    {
        lower = Fraction.Zero;
        upper = Fraction.One;
        lowerReferenceOwnership = startOwnership;
        upperReferenceOwnership = endOwnership;
        for (int i = 0; i < sideAxes.Length; i++)
        {
            SideAxis axis = sideAxes[i];
            FixVec3 origin = referencePoints[i];
            System.Int128 startValue = axis.Dot(start, origin);
            System.Int128 endValue = axis.Dot(end, origin);
            // Same band half-width as SideOwnershipSlopRaw, so band membership here agrees with
            // the endpoint classification.
            System.Int128 margin = axis.Margin(8);
            bool startOutside = startValue < -margin;
            bool startInside = startValue > margin;
            bool endOutside = endValue < -margin;
            bool endInside = endValue > margin;
            bool startBand = !startOutside && !startInside;
            bool endBand = !endOutside && !endInside;
            // Both ends lie on side i, so the edge runs along that side. Nothing is cut, but both
            // end owners must include that side's edge.
            if (startBand && endBand)
            {
                int edge = referenceFace.EdgeIndices[i];
                if (!startOwnership.Contains(edge) || !endOwnership.Contains(edge))
                {
                    return false;
                }

                continue;
            }

            // Start lies on side i, so t = 0 can only tie the lower bound, merging owners while
            // lower is still 0. If end lies beyond the side, only t = 0 touches the face; the
            // upper bound then drops to 0 and the emptiness check below fails.
            if (startBand)
            {
                if (!UpdateLower(Fraction.Zero, startOwnership, referenceFace, referenceTopology, ref lower, ref lowerReferenceOwnership))
                {
                    return false;
                }

                if (endInside && !UpdateUpper(Fraction.Zero, startOwnership, referenceFace, referenceTopology, ref upper, ref upperReferenceOwnership))
                {
                    return false;
                }
            }

            // Mirror of the start case: t = 1 can only tie the upper bound. If start lies beyond
            // the side, the lower bound rises to 1 and the range collapses.
            if (endBand)
            {
                if (!UpdateUpper(Fraction.One, endOwnership, referenceFace, referenceTopology, ref upper, ref upperReferenceOwnership))
                {
                    return false;
                }

                if (startInside && !UpdateLower(Fraction.One, endOwnership, referenceFace, referenceTopology, ref lower, ref lowerReferenceOwnership))
                {
                    return false;
                }
            }

            if (startBand || endBand)
            {
                if (ComparePositiveFractions(lower.Numerator, lower.Denominator, upper.Numerator, upper.Denominator) >= 0)
                {
                    return false;
                }

                continue;
            }

            // Both ends lie beyond side i, so no part of the edge reaches the face.
            if (startInside && endInside)
            {
                return false;
            }

            // Both ends lie on the interior side, so this side cuts nothing.
            if (startOutside && endOutside)
            {
                continue;
            }

            // Start lies beyond and end inside, so the crossing t = s / (s + |e|) becomes a lower
            // bound owned by side i's edge. Example: s = 3 and e = -1 give t = 3/4, where 3 +
            // t·(-1 − 3) = 0.
            if (startInside && endOutside)
            {
                if (!TryCrossingFraction(startValue, endValue, out Fraction candidate) ||
                    !UpdateLower(candidate, ReferenceOwnership.Edge(referenceFace.EdgeIndices[i]), referenceFace, referenceTopology, ref lower, ref lowerReferenceOwnership))
                {
                    return false;
                }
            }
            else if (startOutside && endInside)
            {
                // Start lies inside and end beyond, so the crossing t = |s| / (|s| + e) becomes an
                // upper bound. Example: s = -1 and e = 3 give t = 1/4.
                if (!TryFraction(Magnitude(startValue), (System.UInt128)endValue, out Fraction candidate) ||
                    !UpdateUpper(candidate, ReferenceOwnership.Edge(referenceFace.EdgeIndices[i]), referenceFace, referenceTopology, ref upper, ref upperReferenceOwnership))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            // The kept range must stay non-empty after every side.
            if (ComparePositiveFractions(lower.Numerator, lower.Denominator, upper.Numerator, upper.Denominator) >= 0)
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryCrossingFraction(System.Int128 startValue, System.Int128 endValue, out Fraction fraction)
    {
        fraction = default;
        // Requires opposite signs with start positive; a zero value on either end yields no
        // crossing.
        if (startValue <= 0 || endValue >= 0)
        {
            return false;
        }

        return TryFraction((System.UInt128)startValue, Magnitude(endValue), out fraction);
    }

    /// <summary>
    /// Builds numerator / (numerator + otherMagnitude), which lies strictly between 0 and 1 when
    /// both parts are positive. A zero part, or a sum past UInt128.MaxValue, fails.
    /// </summary>
    private static bool TryFraction(System.UInt128 numerator, System.UInt128 otherMagnitude, out Fraction fraction)
    {
        fraction = default;
        if (numerator == 0 || otherMagnitude == 0 || numerator > System.UInt128.MaxValue - otherMagnitude)
        {
            return false;
        }

        System.UInt128 denominator = numerator + otherMagnitude;
        if (denominator == 0 || numerator >= denominator)
        {
            return false;
        }

        fraction = new Fraction(numerator, denominator);
        return true;
    }

    /// <summary>
    /// Raises lower to candidate when candidate is larger and ignores a smaller candidate. At an
    /// equal parameter with a different owner, the two owners are merged into their shared corner,
    /// and a failed merge fails the clip.
    /// </summary>
    private static bool UpdateLower(
        Fraction candidate,
        ReferenceOwnership candidateOwnership,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        ref Fraction lower,
        ref ReferenceOwnership lowerReferenceOwnership)
    {
        int comparison = ComparePositiveFractions(candidate.Numerator, candidate.Denominator, lower.Numerator, lower.Denominator);
        if (comparison > 0)
        {
            lower = candidate;
            lowerReferenceOwnership = candidateOwnership;
        }
        else if (comparison == 0 && !lowerReferenceOwnership.Equals(candidateOwnership) &&
            !TryCombineOwnership(lowerReferenceOwnership, candidateOwnership, referenceFace, referenceTopology, out lowerReferenceOwnership))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Lowers upper to candidate when candidate is smaller and ignores a larger one. A tie with a
    /// different owner must merge into a shared corner, or the clip fails.
    /// </summary>
    private static bool UpdateUpper(
        Fraction candidate,
        ReferenceOwnership candidateOwnership,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        ref Fraction upper,
        ref ReferenceOwnership upperReferenceOwnership)
    {
        int comparison = ComparePositiveFractions(candidate.Numerator, candidate.Denominator, upper.Numerator, upper.Denominator);
        if (comparison < 0)
        {
            upper = candidate;
            upperReferenceOwnership = candidateOwnership;
        }
        else if (comparison == 0 && !upperReferenceOwnership.Equals(candidateOwnership) &&
            !TryCombineOwnership(upperReferenceOwnership, candidateOwnership, referenceFace, referenceTopology, out upperReferenceOwnership))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Re-tests a rounded clipped point against its recorded owner. Each owned side's band must
    /// contain the point, and every other side must have it strictly on the interior side beyond
    /// the band. A corner owner must again resolve to the same adjacent pair and lie near that
    /// corner.
    /// </summary>
    private static bool ValidateClippedPoint(
        FixVec3 point,
        ReferenceOwnership ownership,
        Span<FixVec3> referencePoints,
        Span<SideAxis> sideAxes,
        ConvexFace3D referenceFace,
        HullTopology3D referenceTopology,
        FixVec3 referenceOutward)
    {
        int hitCount = 0;
        for (int i = 0; i < sideAxes.Length; i++)
        {
            System.Int128 value = sideAxes[i].Dot(point, referencePoints[i]);
            System.Int128 margin = sideAxes[i].Margin(8);
            int edge = referenceFace.EdgeIndices[i];
            if (ownership.Contains(edge))
            {
                hitCount++;
                if (value < -margin || value > margin)
                {
                    return false;
                }
            }
            else if (value >= -margin)
            {
                return false;
            }
        }

        // A mismatch means the owner's edges do not each appear exactly once among the face's
        // sides.
        if (hitCount != ownership.SideCount)
        {
            return false;
        }

        if (ownership.SideCount != 2)
        {
            return true;
        }

        if (!TryAdjacentVertexOwnership(ownership.EdgeA, ownership.EdgeB, referenceFace, referenceTopology, out ReferenceOwnership adjacent, out int vertex) ||
            !ownership.Equals(adjacent))
        {
            return false;
        }

        if (!IsTangentiallyNearVertex(point, referencePoints[vertex], referenceOutward))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Turns a clipped incident point into a contact pair. The point must lie below the reference
    /// plane, and its projection onto that plane becomes the reference-side point. The feature id
    /// packs A's token in the low 12 bits and B's token in the next 12.
    /// </summary>
    private static bool TryMakePoint(
        FixVec3 incidentPoint,
        Fraction parameter,
        ReferenceOwnership referenceOwnership,
        int incidentEdge,
        int incidentFeatureA,
        int incidentFeatureB,
        HullTopology3D incidentTopology,
        HullTopology3D referenceTopology,
        bool referenceIsA,
        FixVec3 referenceOutward,
        FixVec3 referencePlanePoint,
        FixVec3 contactNormal,
        out ManifoldPoint3D point,
        out Fixed32 penetration)
    {
        point = default;
        penetration = default;
        System.Int128 incidentSeparation = DirectionValue(incidentPoint, referencePlanePoint, referenceOutward);
        // Projection truncates, so the projected point is re-checked to differ from the incident
        // point and to lie above it along the normal.
        if (incidentSeparation >= 0 || !TryProjectToPlane(incidentPoint, referenceOutward, incidentSeparation, out FixVec3 referencePoint) ||
            incidentPoint.Equals(referencePoint) || DirectionValue(incidentPoint, referencePoint, referenceOutward) >= 0)
        {
            return false;
        }

        uint referenceToken = referenceOwnership.Token;
        // A parameter of exactly 0 or 1 means the end is an edge endpoint, so a vertex token is
        // used; any interior clip parameter uses the edge token.
        uint incidentToken = parameter.IsZero
            ? VertexToken | (uint)incidentFeatureA
            : parameter.IsOne
                ? VertexToken | (uint)incidentFeatureB
                : EdgeToken | (uint)incidentEdge;
        if (!IsTaggedToken(referenceToken, referenceTopology) || !IsTaggedToken(incidentToken, incidentTopology))
        {
            return false;
        }

        // Example: reference A with face 5 gives token 3072|5 = 3077, and incident edge 7 of B
        // gives 2048|7 = 2055. The feature id is then 3077 | (2055 << 12).
        uint feature = referenceIsA
            ? referenceToken | (incidentToken << 12)
            : incidentToken | (referenceToken << 12);
        FixVec3 pointA = referenceIsA ? referencePoint : incidentPoint;
        FixVec3 pointB = referenceIsA ? incidentPoint : referencePoint;
        // The depth is measured along contact.Normal rather than referenceOutward, so every point
        // uses the normal's own direction.
        if (!TrySolverPenetration(pointA, pointB, contactNormal, out penetration))
        {
            return false;
        }

        point = new ManifoldPoint3D(pointA, pointB, feature);
        return true;
    }

    /// <summary>
    /// Per-point depth: (pointB − pointA)·normal, with each product shifted right 16 bits, which
    /// floors, must be negative. Its negation becomes the depth, capped by MaximumPromotedDepthRaw.
    /// A point difference outside the int range fails.
    /// </summary>
    private static bool TrySolverPenetration(FixVec3 pointA, FixVec3 pointB, FixVec3 normal, out Fixed32 penetration)
    {
        penetration = default;
        long dx = (long)pointB.X.Raw - pointA.X.Raw;
        long dy = (long)pointB.Y.Raw - pointA.Y.Raw;
        long dz = (long)pointB.Z.Raw - pointA.Z.Raw;
        if (dx < int.MinValue || dx > int.MaxValue || dy < int.MinValue || dy > int.MaxValue || dz < int.MinValue || dz > int.MaxValue)
        {
            return false;
        }

        System.Int128 separation = ((System.Int128)dx * normal.X.Raw >> 16) +
            ((System.Int128)dy * normal.Y.Raw >> 16) +
            ((System.Int128)dz * normal.Z.Raw >> 16);
        if (separation >= 0)
        {
            return false;
        }

        System.Int128 depth = -separation;
        if (depth > MaximumPromotedDepthRaw || depth > int.MaxValue)
        {
            return false;
        }

        penetration = Fixed32.FromRaw((int)depth);
        return true;
    }

    /// <summary>
    /// Decodes the tag above ten bits and checks the index against the hull. Vertex numbers must be
    /// below BoundaryVertexCount, and edges and faces below their array lengths. Any bit set above
    /// the tag pushes the tag past 3, so the token fails.
    /// </summary>
    private static bool IsTaggedToken(uint token, HullTopology3D topology)
    {
        int tag = (int)(token >> 10);
        int index = (int)(token & 1023);
        return tag switch
        {
            1 => index < topology.BoundaryVertexCount,
            2 => index < topology.Edges.Length,
            3 => index < topology.Faces.Length,
            _ => false,
        };
    }

    /// <summary>
    /// The separation and the expected depth are both scaled by normalLength, so the test reads
    /// |witness − contactDepth·normalLength| ≤ DepthAgreementRaw·normalLength. A non-negative
    /// separation, meaning the end is not below the face, fails.
    /// </summary>
    private static bool TryWitnessDepth(System.Int128 separation, long normalLength, int contactDepth, out System.Int128 witnessDepth)
    {
        witnessDepth = 0;
        if (separation >= 0 || normalLength <= 0)
        {
            return false;
        }

        witnessDepth = -separation;
        return Abs(witnessDepth - (System.Int128)contactDepth * normalLength) <=
            (System.Int128)DepthAgreementRaw * normalLength;
    }

    /// <summary>
    /// Returns the exact endpoints for t = 0 and t = 1. Otherwise each coordinate is start +
    /// floor((end − start)·t), so an interior point may be off the true segment by under one raw
    /// unit per axis.
    /// </summary>
    private static bool TryPointOnSegment(FixVec3 start, FixVec3 end, Fraction parameter, out FixVec3 point)
    {
        point = default;
        if (parameter.IsZero)
        {
            point = start;
            return true;
        }

        if (parameter.IsOne)
        {
            point = end;
            return true;
        }

        if (!TryCoordinate(start.X.Raw, (long)end.X.Raw - start.X.Raw, parameter, out int x) ||
            !TryCoordinate(start.Y.Raw, (long)end.Y.Raw - start.Y.Raw, parameter, out int y) ||
            !TryCoordinate(start.Z.Raw, (long)end.Z.Raw - start.Z.Raw, parameter, out int z))
        {
            return false;
        }

        point = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
        return true;
    }

    private static bool TryCoordinate(int start, long direction, Fraction parameter, out int raw)
    {
        raw = 0;
        if (!TryScaleParameter(direction, parameter.Numerator, parameter.Denominator, out long scaled))
        {
            return false;
        }

        // start plus the scaled offset is summed in long; a result outside int fails rather than
        // wrapping.
        long value = start + scaled;
        if (value < int.MinValue || value > int.MaxValue)
        {
            return false;
        }

        raw = (int)value;
        return true;
    }

    /// <summary>
    /// Computes floor(direction · numerator / denominator) without a wide product, using binary
    /// long multiplication over the bits of |direction| from the top down. Each step doubles, then
    /// optionally adds numerator, keeping quotient·denominator + remainder equal to the processed
    /// prefix times numerator, with remainder &lt; denominator.
    /// </summary>
    private static bool TryScaleParameter(long direction, System.UInt128 numerator, System.UInt128 denominator, out long scaled)
    {
        scaled = 0;
        if (denominator == 0 || numerator > denominator)
        {
            return false;
        }

        // Magnitude of direction, built so that long.MinValue maps to 2^63 without overflow.
        ulong magnitude = direction < 0 ? unchecked((ulong)(-(direction + 1)) + 1UL) : (ulong)direction;
        ulong quotient = 0;
        System.UInt128 remainder = 0;
        ulong bit = magnitude == 0 ? 0UL : 1UL << (63 - System.Numerics.BitOperations.LeadingZeroCount(magnitude));
        while (bit != 0)
        {
            quotient <<= 1;
            // Comparing remainder with denominator − remainder tests 2·remainder ≥ denominator
            // without forming 2·remainder, which could overflow UInt128.
            System.UInt128 complement = denominator - remainder;
            if (remainder >= complement)
            {
                remainder -= complement;
                quotient++;
            }
            else
            {
                remainder += remainder;
            }

            if ((magnitude & bit) != 0)
            {
                // Likewise tests remainder + numerator ≥ denominator without forming the sum;
                // numerator ≤ denominator keeps the subtraction non-negative.
                complement = denominator - numerator;
                if (remainder >= complement)
                {
                    remainder -= complement;
                    quotient++;
                }
                else
                {
                    remainder += numerator;
                }
            }

            bit >>= 1;
        }

        if (quotient > long.MaxValue)
        {
            return false;
        }

        // Example: direction 5 and t = 1/2 end with quotient 2 and remainder 1, so 2.5 floors to
        // 2.
        if (direction >= 0)
        {
            scaled = (long)quotient;
            return true;
        }

        // For a negative direction the magnitude is rounded up before negating, so the result is
        // still the floor: -5 · 1/2 gives 3, then -3.
        ulong rounded = quotient + (remainder == 0 ? 0UL : 1UL);
        if (rounded > (ulong)long.MaxValue + 1UL)
        {
            return false;
        }

        scaled = rounded == (ulong)long.MaxValue + 1UL ? long.MinValue : -(long)rounded;
        return true;
    }

    /// <summary>
    /// Compares two non-negative fractions exactly by expanding both as continued fractions. When
    /// the integer parts match, the comparison moves to the reciprocals of the remainders, which
    /// reverses the order at each step. Example: 1/3 and 2/5 both have part 0, then 3/1 and 5/2
    /// give 3 &gt; 2, reversed once, so 1/3 &lt; 2/5. Denominators must be nonzero.
    /// </summary>
    private static int ComparePositiveFractions(
        System.UInt128 leftNumerator,
        System.UInt128 leftDenominator,
        System.UInt128 rightNumerator,
        System.UInt128 rightDenominator)
    {
        bool reciprocal = false;
        while (true)
        {
            System.UInt128 leftQuotient = leftNumerator / leftDenominator;
            System.UInt128 rightQuotient = rightNumerator / rightDenominator;
            if (leftQuotient != rightQuotient)
            {
                int value = leftQuotient < rightQuotient ? -1 : 1;
                return reciprocal ? -value : value;
            }

            System.UInt128 leftRemainder = leftNumerator % leftDenominator;
            System.UInt128 rightRemainder = rightNumerator % rightDenominator;
            // A zero remainder ends the expansion, and that side is the smaller one because the
            // other still has a positive fractional part.
            if (leftRemainder == 0 || rightRemainder == 0)
            {
                int value = leftRemainder == rightRemainder ? 0 : leftRemainder == 0 ? -1 : 1;
                return reciprocal ? -value : value;
            }

            leftNumerator = leftDenominator;
            leftDenominator = leftRemainder;
            rightNumerator = rightDenominator;
            rightDenominator = rightRemainder;
            reciprocal = !reciprocal;
        }
    }

    /// <summary>
    /// Rotates each local vertex into offsets, which must hold at least vertices.Length entries;
    /// any failed rotation fails the whole build.
    /// </summary>
    private static bool TryRotate(FixVec3[] vertices, FixQuat orientation, Span<FixVec3> offsets)
    {
        for (int i = 0; i < vertices.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientation, vertices[i], out offsets[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds in long so an out-of-range sum fails instead of wrapping.
    /// </summary>
    private static bool TryWorldPoint(FixVec3 center, FixVec3 offset, out FixVec3 point)
    {
        long x = (long)center.X.Raw + offset.X.Raw;
        long y = (long)center.Y.Raw + offset.Y.Raw;
        long z = (long)center.Z.Raw + offset.Z.Raw;
        if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue || z < int.MinValue || z > int.MaxValue)
        {
            point = default;
            return false;
        }

        point = new FixVec3(Fixed32.FromRaw((int)x), Fixed32.FromRaw((int)y), Fixed32.FromRaw((int)z));
        return true;
    }

    private static bool TryNegate(FixVec3 value, out FixVec3 negated)
    {
        // int.MinValue has no int negation, so such a component fails.
        if (value.X.Raw == int.MinValue || value.Y.Raw == int.MinValue || value.Z.Raw == int.MinValue)
        {
            negated = default;
            return false;
        }

        negated = new FixVec3(Fixed32.FromRaw(-value.X.Raw), Fixed32.FromRaw(-value.Y.Raw), Fixed32.FromRaw(-value.Z.Raw));
        return true;
    }

    /// <summary>
    /// Moves the point by −n·separation/|n|² on each axis. The caller passes separation as (point −
    /// plane point)·n, so the result lies on the plane up to truncating division.
    /// </summary>
    private static bool TryProjectToPlane(FixVec3 point, FixVec3 planeNormal, System.Int128 separation, out FixVec3 projected)
    {
        System.Int128 lengthSquared = Dot(planeNormal, planeNormal);
        if (lengthSquared <= 0 ||
            !TryProjectRaw(point.X.Raw, planeNormal.X.Raw, separation, lengthSquared, out int x) ||
            !TryProjectRaw(point.Y.Raw, planeNormal.Y.Raw, separation, lengthSquared, out int y) ||
            !TryProjectRaw(point.Z.Raw, planeNormal.Z.Raw, separation, lengthSquared, out int z))
        {
            projected = default;
            return false;
        }

        projected = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
        return true;
    }

    private static bool TryProjectRaw(int point, int normal, System.Int128 separation, System.Int128 lengthSquared, out int projected)
    {
        // Int128 division truncates toward zero, so the result can stop up to one raw unit short
        // of the plane on each axis.
        System.Int128 value = point - (System.Int128)normal * separation / lengthSquared;
        if (value < int.MinValue || value > int.MaxValue)
        {
            projected = 0;
            return false;
        }

        projected = (int)value;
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
    /// Computes (point − origin)·direction in raw units times raw units; its sign gives the side of
    /// the plane through origin.
    /// </summary>
    private static System.Int128 DirectionValue(FixVec3 point, FixVec3 origin, FixVec3 direction)
    {
        return (System.Int128)((long)point.X.Raw - origin.X.Raw) * direction.X.Raw +
            (System.Int128)((long)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
            (System.Int128)((long)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;
    }

    private static System.Int128 Dot(FixVec3 value, FixVec3 direction)
    {
        return (System.Int128)value.X.Raw * direction.X.Raw +
            (System.Int128)value.Y.Raw * direction.Y.Raw +
            (System.Int128)value.Z.Raw * direction.Z.Raw;
    }

    private static bool IsVertexIndex(int index, int length)
    {
        return (uint)index < (uint)length;
    }

    /// <summary>
    /// Feature id decides first; coordinates only break ties between points with equal ids.
    /// </summary>
    private static int Compare(ManifoldPoint3D left, ManifoldPoint3D right)
    {
        int feature = left.FeatureId.CompareTo(right.FeatureId);
        if (feature != 0)
        {
            return feature;
        }

        int comparison = Compare(left.PointA, right.PointA);
        return comparison == 0 ? Compare(left.PointB, right.PointB) : comparison;
    }

    /// <summary>
    /// Orders by raw X, then Y, then Z.
    /// </summary>
    private static int Compare(FixVec3 left, FixVec3 right)
    {
        int x = left.X.Raw.CompareTo(right.X.Raw);
        if (x != 0)
        {
            return x;
        }

        int y = left.Y.Raw.CompareTo(right.Y.Raw);
        return y == 0 ? left.Z.Raw.CompareTo(right.Z.Raw) : y;
    }

    private static System.UInt128 Magnitude(System.Int128 value)
    {
        // Absolute value as UInt128, mapping Int128.MinValue to 2^127 without overflow.
        return value < 0 ? unchecked((System.UInt128)(-(value + 1)) + 1UL) : (System.UInt128)value;
    }

    private static System.Int128 Abs(System.Int128 value)
    {
        return value < 0 ? -value : value;
    }
}
