/*
 * Builds a contact manifold between two convex hulls whose faces nearly touch, using only raw
 * Fixed32 integers widened to long or Int128. TryBuild rotates each hull's local vertices once.
 * TrySelectReference then projects both hulls onto every face normal and keeps the face axis with
 * the least depth. The other hull's face that best opposes it is clipped against each side plane
 * of that face, with two stack buffers swapped between passes. Each clipped vertex records the
 * incident vertex or edge and the reference edges it lies on, and these become a packed feature id
 * per contact. Points too far above the face are dropped, the rest are thinned by
 * ContactPointSelection3D, repeated ids are cleared, and the points are sorted into a fixed order.
 */
using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

internal static partial class ConvexConvexManifold3D
{
    /// <summary>
    /// Size of every clip buffer. An incident face with more vertices, or a clip pass that would
    /// emit more points, makes TryBuild fail instead of writing past the buffer.
    /// </summary>
    private const int PolygonCapacity = 128;
    /// <summary>
    /// Feature kind tags that are ORed with an index. 1024, 2048 and 3072 use only bits 10 and 11,
    /// so an index below 1024 sits in the low ten bits and the whole token fits in the twelve bits
    /// that each hull gets in a packed FeatureId.
    /// </summary>
    private const uint VertexToken = 1024U;
    private const uint EdgeToken = 2048U;
    private const uint FaceToken = 3072U;
    /// <summary>
    /// Clipped points more than this distance above the reference face are discarded; points
    /// slightly separated but within it still become contacts.
    /// </summary>
    private static readonly Fixed32 ContactSlop = Fixed32.FromDouble(0.005);
    /// <summary>
    /// Minimum raw dot product between the incident face normal and the flipped reference normal.
    /// Below it the faces are not parallel enough for a face contact.
    /// </summary>
    private static readonly Fixed32 FaceAlignment = Fixed32.FromDouble(0.95);
    /// <summary>
    /// A selected depth above this makes TryBuild fail before any clipping is done.
    /// </summary>
    private static readonly Fixed32 MaximumPromotedDepth = Fixed32.FromInt(8);

    /// <summary>
    /// Vector from A's center to B's center in raw units, held as long so that adding a vertex
    /// offset in Project cannot overflow int.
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
    /// Total order used to break exact depth ties between candidate faces: hull identity first,
    /// then the normalized normal's raw X, Y, Z, then face index. Ties are therefore settled the
    /// same way whatever order the faces are visited in.
    /// </summary>
    private readonly struct CandidateOrder :
        IComparable<CandidateOrder>
    {
        private readonly int _identity;
        private readonly int _x;
        private readonly int _y;
        private readonly int _z;
        private readonly int _face;

        public CandidateOrder(
            int identity,
            FixVec3 normal,
            int face)
        {
            // Normalizing makes the key depend on direction only, not on the rotated normal's
            // slight length error.
            FixVec3 normalized = FixMath.Normalize(normal);
            _identity = identity;
            _x = normalized.X.Raw;
            _y = normalized.Y.Raw;
            _z = normalized.Z.Raw;
            _face = face;
        }

        public int CompareTo(CandidateOrder other)
        {
            int comparison = _identity.CompareTo(other._identity);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = _x.CompareTo(other._x);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = _y.CompareTo(other._y);
            if (comparison != 0)
            {
                return comparison;
            }

            comparison = _z.CompareTo(other._z);
            return comparison != 0
                ? comparison
                : _face.CompareTo(other._face);
        }
    }

    /// <summary>
    /// Best reference face found so far. Depth is not stored directly; it is Overlap divided by
    /// AxisLength, which ConsiderFace compares by cross-multiplying.
    /// </summary>
    private readonly struct FaceCandidate
    {
        public readonly bool ReferenceIsA;
        public readonly int FaceIndex;
        public readonly FixVec3 ReferenceNormal;
        /// <summary>
        /// Overlap is a difference of raw dot products with the unnormalized world normal, so it
        /// carries a factor of that normal's raw length (AxisLength).
        /// </summary>
        public readonly Int128 Overlap;
        public readonly UInt128 AxisLength;
        public readonly CandidateOrder Order;

        public FaceCandidate(
            bool referenceIsA,
            int faceIndex,
            FixVec3 referenceNormal,
            Int128 overlap,
            UInt128 axisLength,
            CandidateOrder order)
        {
            ReferenceIsA = referenceIsA;
            FaceIndex = faceIndex;
            ReferenceNormal = referenceNormal;
            Overlap = overlap;
            AxisLength = axisLength;
            Order = order;
        }
    }

    /// <summary>
    /// One vertex of the polygon being clipped. VertexIndex is the incident hull vertex it came
    /// from, or -1 for a point made by Intersect. EdgeIndex is the incident edge it lies on, or -1.
    /// ReferenceEdgeA/B hold up to two reference edges in ascending order: -1 means empty, and -2
    /// in both means more than two.
    /// </summary>
    private readonly struct ClipVertex
    {
        public readonly FixVec3 Position;
        public readonly int VertexIndex;
        public readonly int EdgeIndex;
        public readonly int ReferenceEdgeA;
        public readonly int ReferenceEdgeB;

        public ClipVertex(
            FixVec3 position,
            int vertexIndex,
            int edgeIndex,
            int referenceEdgeA,
            int referenceEdgeB)
        {
            Position = position;
            VertexIndex = vertexIndex;
            EdgeIndex = edgeIndex;
            ReferenceEdgeA = referenceEdgeA;
            ReferenceEdgeB = referenceEdgeB;
        }
    }

    /// <summary>
    /// A contact before selection. PointA lies on hull A and PointB on hull B, whichever hull holds
    /// the reference face.
    /// </summary>
    private readonly struct ContactCandidate
    {
        public readonly FixVec3 PointA;
        public readonly FixVec3 PointB;
        public readonly FixVec3 IncidentPoint;
        public readonly uint FeatureId;
        /// <summary>
        /// Midpoint of the two contact points, used as the position when ContactPointSelection3D
        /// chooses among candidates.
        /// </summary>
        public FixVec3 SortPoint => Midpoint(PointA, PointB);

        public ContactCandidate(
            FixVec3 pointA,
            FixVec3 pointB,
            FixVec3 incidentPoint,
            uint featureId)
        {
            PointA = pointA;
            PointB = pointB;
            IncidentPoint = incidentPoint;
            FeatureId = featureId;
        }

        public ManifoldPoint3D ToPoint()
        {
            return new ManifoldPoint3D(
                PointA,
                PointB,
                FeatureId);
        }
    }

    /// <summary>
    /// Face-to-face manifold between two hulls: the reference face is the hull face axis
    /// with the least overlap, the incident face the other hull's face most opposed to it.
    /// The incident face is clipped against the reference face's side planes; points at or
    /// below the reference face are paired with their projections onto it. Fails when the
    /// two faces are not nearly parallel, so edge and vertex contacts use their own builders.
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
        out ContactManifold3D manifold)
    {
        // Both hulls need a vertex array, and each is capped at 64 vertices because both are
        // copied into stackalloc buffers.
        manifold = default;
        if (topologyA.Vertices is null || topologyB.Vertices is null ||
            topologyA.Vertices.Length > 64 || topologyB.Vertices.Length > 64)
        {
            return false;
        }

        // Offsets are rotated but not translated. Projection treats A's center as the origin and
        // adds CenterDelta for B, and world points add the center only where needed.
        Span<FixVec3> offsetsA = stackalloc FixVec3[topologyA.Vertices.Length];
        Span<FixVec3> offsetsB = stackalloc FixVec3[topologyB.Vertices.Length];
        for (int i = 0; i < offsetsA.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientationA, topologyA.Vertices[i], out offsetsA[i]))
            {
                return false;
            }
        }

        for (int i = 0; i < offsetsB.Length; i++)
        {
            if (!LocalHullSupport3D.TryRotate(orientationB, topologyB.Vertices[i], out offsetsB[i]))
            {
                return false;
            }
        }

        // Fails if any face normal of either hull separates them or is zero length, so a
        // successful return implies overlap on every face axis tried.
        if (!TrySelectReference(
                topologyA, orientationA, identityA, offsetsA,
                topologyB, orientationB, identityB, offsetsB,
                new CenterDelta(centerA, centerB), out FaceCandidate reference))
        {
            return false;
        }

        // Depth is taken from the separating-axis overlap, not from the clipped points.
        int depthRaw = DepthRaw(reference.Overlap, reference.AxisLength);
        if (depthRaw > MaximumPromotedDepth.Raw)
        {
            return false;
        }

        bool referenceIsA = reference.ReferenceIsA;
        HullTopology3D referenceTopology = referenceIsA ? topologyA : topologyB;
        HullTopology3D incidentTopology = referenceIsA ? topologyB : topologyA;
        FixVec3 referenceCenter = referenceIsA ? centerA : centerB;
        FixVec3 incidentCenter = referenceIsA ? centerB : centerA;
        FixQuat incidentOrientation = referenceIsA ? orientationB : orientationA;
        Span<FixVec3> referenceOffsets = referenceIsA ? offsetsA : offsetsB;
        Span<FixVec3> incidentOffsets = referenceIsA ? offsetsB : offsetsA;
        // Normalized so that DirectionValue against it and the feature projection below work in a
        // single unit scale.
        FixVec3 referenceNormal = FixMath.Normalize(reference.ReferenceNormal);

        // The incident face is the one whose outward normal points most against the reference
        // normal.
        int incidentFace = SelectIncidentFace(incidentTopology, incidentOrientation, -referenceNormal, out long alignment);
        if (incidentFace < 0 || alignment < FaceAlignment.Raw)
        {
            return false;
        }

        int[] incidentLoop = incidentTopology.Faces[incidentFace].VertexIndices;
        if (incidentLoop.Length > PolygonCapacity)
        {
            return false;
        }

        // Sutherland–Hodgman style clipping between two buffers: each pass reads input and writes
        // output, then Swap exchanges them.
        Span<ClipVertex> input = stackalloc ClipVertex[PolygonCapacity];
        Span<ClipVertex> output = stackalloc ClipVertex[PolygonCapacity];
        for (int i = 0; i < incidentLoop.Length; i++)
        {
            if (!TryWorldPoint(incidentCenter, incidentOffsets[incidentLoop[i]], out FixVec3 position))
            {
                return false;
            }

            // Original incident corners carry their vertex index and no edge. Edges and reference
            // edges are attached only as clipping creates or touches points.
            input[i] = new ClipVertex(position, incidentLoop[i], -1, -1, -1);
        }

        ConvexFace3D face = referenceTopology.Faces[reference.FaceIndex];
        int[] referenceLoop = face.VertexIndices;
        Span<FixVec3> referencePoints = stackalloc FixVec3[referenceLoop.Length];
        for (int i = 0; i < referenceLoop.Length; i++)
        {
            if (!TryWorldPoint(referenceCenter, referenceOffsets[referenceLoop[i]], out referencePoints[i]))
            {
                return false;
            }
        }

        // Stops as soon as the polygon is empty, which also keeps ClipAgainstPlane from being
        // called with zero vertices.
        int count = incidentLoop.Length;
        for (int side = 0; side < referenceLoop.Length && count > 0; side++)
        {
            FixVec3 start = referencePoints[side];
            FixVec3 end = referencePoints[(side + 1) % referenceLoop.Length];
            // A side direction crossed with the face normal lies in the face plane, perpendicular
            // to that side.
            FixVec3 sideNormal = Direction(start, end).Cross(referenceNormal);
            // Side planes face away from the face interior whatever the loop's winding.
            if (DirectionValue(referencePoints[(side + 2) % referenceLoop.Length], start, sideNormal) > 0)
            {
                sideNormal = -sideNormal;
            }

            // The side's edge index is passed so points created on, or lying on, this side plane
            // record that reference edge.
            count = ClipAgainstPlane(incidentTopology, input, count, output, start, sideNormal, face.EdgeIndices[side]);
            if (count < 0)
            {
                return false;
            }

            // After the swap, input always holds the latest clipped polygon, including when the
            // loop ends.
            Swap(ref input, ref output);
        }

        // separation below is a raw offset times a unit normal whose raw length is about One, so
        // the slop is scaled by One to compare in the same units.
        Int128 slop = (Int128)ContactSlop.Raw * Fixed32.One.Raw;
        Span<ContactCandidate> candidates = stackalloc ContactCandidate[PolygonCapacity];
        Span<FixVec3> positions = stackalloc FixVec3[PolygonCapacity];
        Span<Int128> separations = stackalloc Int128[PolygonCapacity];
        int kept = 0;
        for (int i = 0; i < count; i++)
        {
            ClipVertex vertex = input[i];
            // Signed height of the point above the reference face plane. Positive is outside the
            // reference hull and negative is penetrating.
            Int128 separation = DirectionValue(vertex.Position, referencePoints[0], referenceNormal);
            if (separation > slop)
            {
                continue;
            }

            // Moves the point back along the normal by its height, giving the matching point on
            // the reference face.
            FixVec3 onReference = ProjectToPlane(vertex.Position, referenceNormal, separation);
            uint incidentToken = IncidentFeatureToken(incidentTopology, vertex, incidentFace);
            uint referenceToken = ReferenceFeatureToken(referenceTopology, vertex.ReferenceEdgeA, vertex.ReferenceEdgeB, reference.FaceIndex);
            // A's token goes in the low twelve bits and B's is shifted up by twelve. For example,
            // reference A with an edge token 2048|5 and an incident vertex token 1024|3 gives 2053
            // | (1027 << 12). If either side has no token, the id is 0.
            uint feature = incidentToken == 0 || referenceToken == 0
                ? 0U
                : referenceIsA ? referenceToken | (incidentToken << 12) : incidentToken | (referenceToken << 12);
            // The reference hull gets the projected point and the incident hull gets the clipped
            // point itself.
            candidates[kept] = new ContactCandidate(
                referenceIsA ? onReference : vertex.Position,
                referenceIsA ? vertex.Position : onReference,
                vertex.Position,
                feature);
            positions[kept] = candidates[kept].SortPoint;
            separations[kept++] = separation;
        }

        // Every clipped point was farther above the face than the slop, so no contacts are formed.
        if (kept == 0)
        {
            return false;
        }

        Span<int> chosen = stackalloc int[ContactPointSelection3D.MaxPoints];
        // chosen receives indices into candidates. The positions and separations arrays are
        // aligned with candidates by the shared kept index.
        int selected = ContactPointSelection3D.Select(positions, separations, kept, chosen);
        Span<ManifoldPoint3D> points = stackalloc ManifoldPoint3D[ContactPointSelection3D.MaxPoints];
        for (int i = 0; i < selected; i++)
        {
            points[i] = candidates[chosen[i]].ToPoint();
        }

        // Ids are cleared before sorting so that sorting by id never sees duplicates.
        DisableFeatureCollisions(points, selected);
        Sort(points, selected);
        // The reference normal points out of the reference hull. It is negated when B is the
        // reference, so the manifold normal is always given in A's outward sense. Slots past
        // selected are default.
        manifold = new ContactManifold3D(
            referenceIsA ? referenceNormal : -referenceNormal,
            Fixed32.FromRaw(depthRaw),
            selected,
            points[0],
            selected > 1 ? points[1] : default,
            selected > 2 ? points[2] : default,
            selected > 3 ? points[3] : default);
        return true;
    }

    // The point where the incident polygon side from one vertex to the next crosses a
    // reference side plane: it lies on the incident edge the two share and on that plane's
    // reference edge (plus any reference edge both ends already lay on).
    private static ClipVertex Intersect(
        HullTopology3D incidentTopology,
        ClipVertex from,
        ClipVertex to,
        Int128 fromValue,
        Int128 toValue,
        int referenceEdge)
    {
        // Nonzero because the plane values have opposite inside/outside status, one at most zero
        // and the other above it. The crossing is at fraction fromValue/denominator; for example X
        // from 0 to 100 with values 2 and -6 gives 100*2/8 = 25.
        Int128 denominator = fromValue - toValue;
        FixVec3 position = new FixVec3(
            Fixed32.FromRaw(InterpolateRaw(from.Position.X.Raw, to.Position.X.Raw, fromValue, denominator)),
            Fixed32.FromRaw(InterpolateRaw(from.Position.Y.Raw, to.Position.Y.Raw, fromValue, denominator)),
            Fixed32.FromRaw(InterpolateRaw(from.Position.Z.Raw, to.Position.Z.Raw, fromValue, denominator)));
        int edgeA = -1;
        int edgeB = -1;
        AddCommonReferenceEdges(from, to, ref edgeA, ref edgeB);
        AddReferenceEdge(referenceEdge, ref edgeA, ref edgeB);
        // A crossing point is never an original incident vertex, so its VertexIndex is -1.
        return new ClipVertex(position, -1, CommonIncidentEdge(incidentTopology, from, to), edgeA, edgeB);
    }

    /// <summary>
    /// Tries every face of A, then every face of B, as a reference axis. Returns false as soon as
    /// any axis separates the hulls or has zero length, otherwise reports whether any face
    /// qualified.
    /// </summary>
    private static bool TrySelectReference(
        HullTopology3D topologyA,
        FixQuat orientationA,
        int identityA,
        Span<FixVec3> offsetsA,
        HullTopology3D topologyB,
        FixQuat orientationB,
        int identityB,
        Span<FixVec3> offsetsB,
        CenterDelta centerDelta,
        out FaceCandidate selected)
    {
        bool found = false;
        selected = default;
        for (int faceIndex = 0;
             faceIndex < topologyA.Faces.Length;
             faceIndex++)
        {
            // Plane normals are in local space and are rotated into world orientation; they are
            // not normalized here.
            FixVec3 normal = WorldPlaneNormal(
                topologyA.Planes[faceIndex],
                orientationA);
            if (!ConsiderFace(
                    offsetsA,
                    offsetsB,
                    centerDelta,
                    normal,
                    true,
                    faceIndex,
                    identityA,
                    ref found,
                    ref selected))
            {
                return false;
            }
        }

        for (int faceIndex = 0;
             faceIndex < topologyB.Faces.Length;
             faceIndex++)
        {
            FixVec3 normal = WorldPlaneNormal(
                topologyB.Planes[faceIndex],
                orientationB);
            if (!ConsiderFace(
                    offsetsA,
                    offsetsB,
                    centerDelta,
                    normal,
                    false,
                    faceIndex,
                    identityB,
                    ref found,
                    ref selected))
            {
                return false;
            }
        }

        return found;
    }

    /// <summary>
    /// Projects both hulls onto one face normal. Returns false when the hulls separate on it (or
    /// the normal is zero), which ends the search. Returns true otherwise, updating selected if
    /// this face gives a smaller depth.
    /// </summary>
    private static bool ConsiderFace(
        Span<FixVec3> offsetsA,
        Span<FixVec3> offsetsB,
        CenterDelta centerDelta,
        FixVec3 referenceNormal,
        bool referenceIsA,
        int faceIndex,
        int referenceIdentity,
        ref bool found,
        ref FaceCandidate selected)
    {
        UInt128 lengthSquared = LengthSquared(referenceNormal);
        if (lengthSquared == 0)
        {
            return false;
        }

        UInt128 axisLength = IntegerSqrt(lengthSquared);
        // A is projected with no offset, making its center the origin, and B is shifted by
        // centerDelta into the same frame.
        Project(
            offsetsA,
            new CenterDelta(default, default),
            referenceNormal,
            out Int128 minimumA,
            out Int128 maximumA);
        Project(
            offsetsB,
            centerDelta,
            referenceNormal,
            out Int128 minimumB,
            out Int128 maximumB);
        // Overlap along the normal and along its reverse. For example, A spanning [0,10] and B
        // spanning [8,20] gives 10-8 = 2 and 20-0 = 20.
        Int128 separationA = maximumA - minimumB;
        Int128 separationB = maximumB - minimumA;
        // A nonpositive overlap means a separating gap or an exact touch on this axis, and the
        // whole build fails.
        if (separationA <= 0 || separationB <= 0)
        {
            return false;
        }

        Int128 referenceOverlap = referenceIsA
            ? separationA
            : separationB;
        Int128 nonReferenceOverlap = referenceIsA
            ? separationB
            : separationA;
        // If the overlap on the face's own side is larger, the face points away from the other
        // hull and is skipped without failing.
        if (referenceOverlap > nonReferenceOverlap)
        {
            return true;
        }

        var order = new CandidateOrder(
            referenceIdentity,
            referenceNormal,
            faceIndex);
        bool better = !found;
        if (!better)
        {
            // Compares overlap/axisLength with selected.Overlap/selected.AxisLength without
            // division. For example, 300 with length 2 against 200 with length 1 gives 300 < 400,
            // so the depth of 150 beats 200.
            Int128 left = referenceOverlap * (Int128)selected.AxisLength;
            Int128 right = selected.Overlap * (Int128)axisLength;
            better = left < right ||
                (left == right && order.CompareTo(selected.Order) < 0);
        }

        if (better)
        {
            found = true;
            selected = new FaceCandidate(
                referenceIsA,
                faceIndex,
                referenceNormal,
                referenceOverlap,
                axisLength,
                order);
        }

        return true;
    }

    /// <summary>
    /// Finds the smallest and largest raw dot product of (centerDelta + offset) with the axis
    /// across all offsets. An empty span leaves MaxValue and MinValue.
    /// </summary>
    private static void Project(
        Span<FixVec3> offsets,
        CenterDelta centerDelta,
        FixVec3 axis,
        out Int128 minimum,
        out Int128 maximum)
    {
        minimum = Int128.MaxValue;
        maximum = Int128.MinValue;
        for (int i = 0; i < offsets.Length; i++)
        {
            Int128 value =
                ((Int128)centerDelta.X + offsets[i].X.Raw) * axis.X.Raw +
                ((Int128)centerDelta.Y + offsets[i].Y.Raw) * axis.Y.Raw +
                ((Int128)centerDelta.Z + offsets[i].Z.Raw) * axis.Z.Raw;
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

    /// <summary>
    /// Returns the face whose normalized world normal has the largest raw dot with desiredOutward;
    /// the first face wins ties. Returns -1 when there are no planes.
    /// </summary>
    private static int SelectIncidentFace(
        HullTopology3D topology,
        FixQuat orientation,
        FixVec3 desiredOutward,
        out long bestAlignment)
    {
        int bestFace = -1;
        bestAlignment = long.MinValue;
        for (int faceIndex = 0;
             faceIndex < topology.Planes.Length;
             faceIndex++)
        {
            FixVec3 normal = FixMath.Normalize(WorldPlaneNormal(
                topology.Planes[faceIndex],
                orientation));
            long alignment = FixMath.DotRaw(normal, desiredOutward);
            if (alignment > bestAlignment)
            {
                bestFace = faceIndex;
                bestAlignment = alignment;
            }
        }

        return bestFace;
    }

    /// <summary>
    /// Keeps the part of the polygon with a plane value of zero or less. The result is written to
    /// output, and the function returns its count, or -1 if it would exceed the buffer.
    /// </summary>
    private static int ClipAgainstPlane(
        HullTopology3D incidentTopology,
        Span<ClipVertex> input,
        int inputCount,
        Span<ClipVertex> output,
        FixVec3 planePoint,
        FixVec3 planeNormal,
        int referenceEdge)
    {
        int outputCount = 0;
        // Starts from the last vertex so the closing side, last to first, is also tested. This
        // needs inputCount to be at least 1.
        ClipVertex previous = input[inputCount - 1];
        Int128 previousValue = DirectionValue(
            previous.Position,
            planePoint,
            planeNormal);
        bool previousInside = previousValue <= 0;

        for (int i = 0; i < inputCount; i++)
        {
            ClipVertex current = input[i];
            Int128 currentValue = DirectionValue(
                current.Position,
                planePoint,
                planeNormal);
            bool currentInside = currentValue <= 0;

            // A side that crosses the plane contributes its crossing point before the current
            // vertex, which keeps the polygon's winding.
            if (currentInside != previousInside)
            {
                if (outputCount >= output.Length)
                {
                    return -1;
                }

                output[outputCount++] = Intersect(
                    incidentTopology,
                    previous,
                    current,
                    previousValue,
                    currentValue,
                    referenceEdge);
            }

            if (currentInside)
            {
                if (outputCount >= output.Length)
                {
                    return -1;
                }

                // A vertex exactly on the plane lies on this reference side, so it records the
                // side's edge.
                if (currentValue == 0)
                {
                    current = WithReferenceEdge(current, referenceEdge);
                }

                output[outputCount++] = current;
            }

            previous = current;
            previousValue = currentValue;
            previousInside = currentInside;
        }

        return outputCount;
    }

    /// <summary>
    /// Returns a copy of the vertex with one more reference edge, following AddReferenceEdge's
    /// rules.
    /// </summary>
    private static ClipVertex WithReferenceEdge(
        ClipVertex vertex,
        int referenceEdge)
    {
        int edgeA = vertex.ReferenceEdgeA;
        int edgeB = vertex.ReferenceEdgeB;
        AddReferenceEdge(referenceEdge, ref edgeA, ref edgeB);
        return new ClipVertex(
            vertex.Position,
            vertex.VertexIndex,
            vertex.EdgeIndex,
            edgeA,
            edgeB);
    }

    /// <summary>
    /// Finds the incident edge containing both clip points: a shared EdgeIndex, an edge looked up
    /// between two original vertices, or an edge of one point that contains the other's vertex.
    /// Returns -1 otherwise.
    /// </summary>
    private static int CommonIncidentEdge(
        HullTopology3D topology,
        ClipVertex left,
        ClipVertex right)
    {
        if (left.EdgeIndex >= 0 && left.EdgeIndex == right.EdgeIndex)
        {
            return left.EdgeIndex;
        }

        if (left.VertexIndex >= 0 && right.VertexIndex >= 0)
        {
            return topology.FindEdge(
                left.VertexIndex,
                right.VertexIndex);
        }

        if (left.VertexIndex >= 0 &&
            right.EdgeIndex >= 0 &&
            topology.Edges[right.EdgeIndex]
                .Contains(left.VertexIndex))
        {
            return right.EdgeIndex;
        }

        return right.VertexIndex >= 0 &&
            left.EdgeIndex >= 0 &&
            topology.Edges[left.EdgeIndex]
                .Contains(right.VertexIndex)
            ? left.EdgeIndex
            : -1;
    }

    /// <summary>
    /// Keeps only the reference edges recorded on both endpoints, since a point between them lies
    /// on those edges too.
    /// </summary>
    private static void AddCommonReferenceEdges(
        ClipVertex left,
        ClipVertex right,
        ref int edgeA,
        ref int edgeB)
    {
        AddIfCommon(
            left.ReferenceEdgeA,
            right,
            ref edgeA,
            ref edgeB);
        AddIfCommon(
            left.ReferenceEdgeB,
            right,
            ref edgeA,
            ref edgeB);
    }

    private static void AddIfCommon(
        int edge,
        ClipVertex other,
        ref int edgeA,
        ref int edgeB)
    {
        if (edge >= 0 &&
            (edge == other.ReferenceEdgeA ||
             edge == other.ReferenceEdgeB))
        {
            AddReferenceEdge(edge, ref edgeA, ref edgeB);
        }
    }

    /// <summary>
    /// Adds an edge to a set of at most two kept in ascending order. Negative edges and edges
    /// already present are ignored. A third distinct edge sets both slots to -2, and the set then
    /// stays at -2.
    /// </summary>
    private static void AddReferenceEdge(
        int edge,
        ref int edgeA,
        ref int edgeB)
    {
        if (edge < 0 || edgeA == -2)
        {
            return;
        }

        if (edge == edgeA || edge == edgeB)
        {
            return;
        }

        if (edgeA < 0)
        {
            edgeA = edge;
            return;
        }

        if (edgeB < 0)
        {
            edgeB = edge;
            if (edgeB < edgeA)
            {
                (edgeA, edgeB) = (edgeB, edgeA);
            }

            return;
        }

        edgeA = -2;
        edgeB = -2;
    }

    /// <summary>
    /// Computes from + (to - from) * numerator / denominator and clamps it into the endpoints'
    /// range, so rounding in the Int128 division cannot push the point outside the side.
    /// </summary>
    private static int InterpolateRaw(
        int from,
        int to,
        Int128 numerator,
        Int128 denominator)
    {
        Int128 value = from +
            ((Int128)to - from) * numerator / denominator;
        int minimum = Math.Min(from, to);
        int maximum = Math.Max(from, to);
        if (value < minimum)
        {
            value = minimum;
        }
        else if (value > maximum)
        {
            value = maximum;
        }

        return (int)value;
    }

    /// <summary>
    /// Names the incident feature for a clip point: its vertex's feature index, else its incident
    /// edge, else the incident face. It returns 0 when the face index is 1024 or more and cannot be
    /// tagged.
    /// </summary>
    private static uint IncidentFeatureToken(
        HullTopology3D topology,
        ClipVertex vertex,
        int faceIndex)
    {
        if (vertex.VertexIndex >= 0)
        {
            int feature = topology.VertexFeatureIndices[vertex.VertexIndex];
            if (feature >= 0)
            {
                return (uint)(VertexToken | feature);
            }
        }

        if (vertex.EdgeIndex >= 0)
        {
            return (uint)(EdgeToken | vertex.EdgeIndex);
        }

        return (uint)faceIndex < VertexToken
            ? (uint)(FaceToken | faceIndex)
            : 0U;
    }

    /// <summary>
    /// Names the reference feature from the recorded side edges: none means the face, one means
    /// that edge, and two mean the vertex they share. It returns 0 for a saturated set, two edges
    /// with no common vertex, or a vertex with a negative feature index.
    /// </summary>
    private static uint ReferenceFeatureToken(
        HullTopology3D topology,
        int edgeA,
        int edgeB,
        int faceIndex)
    {
        if (edgeA == -2)
        {
            return 0U;
        }

        if (edgeA < 0)
        {
            return (uint)faceIndex < VertexToken
                ? (uint)(FaceToken | faceIndex)
                : 0U;
        }

        if (edgeB < 0)
        {
            return (uint)(EdgeToken | edgeA);
        }

        int common = CommonVertex(
            topology.Edges[edgeA],
            topology.Edges[edgeB]);
        if (common < 0)
        {
            return 0U;
        }

        int feature = topology.VertexFeatureIndices[common];
        return feature < 0
            ? 0U
            : (uint)(VertexToken | feature);
    }

    /// <summary>
    /// Returns whichever endpoint of left is also on right, checking VertexA first, or -1.
    /// </summary>
    private static int CommonVertex(
        ConvexEdge3D left,
        ConvexEdge3D right)
    {
        if (right.Contains(left.VertexA))
        {
            return left.VertexA;
        }

        return right.Contains(left.VertexB)
            ? left.VertexB
            : -1;
    }

    private static bool PreferFeature(uint candidate, uint current)
    {
        return current == 0
            ? candidate != 0
            : candidate != 0 && candidate < current;
    }

    /// <summary>
    /// Sets to 0 every id that appears on more than one selected point, so every nonzero id in the
    /// manifold is unique.
    /// </summary>
    private static void DisableFeatureCollisions(
        Span<ManifoldPoint3D> points,
        int count)
    {
        for (int i = 0; i < count; i++)
        {
            uint feature = points[i].FeatureId;
            if (feature == 0)
            {
                continue;
            }

            bool repeated = false;
            for (int j = 0; j < count; j++)
            {
                repeated |= i != j && points[j].FeatureId == feature;
            }

            if (!repeated)
            {
                continue;
            }

            for (int j = 0; j < count; j++)
            {
                if (points[j].FeatureId == feature)
                {
                    points[j] = new ManifoldPoint3D(
                        points[j].PointA,
                        points[j].PointB,
                        0U);
                }
            }
        }
    }

    /// <summary>
    /// Insertion sort by Compare over the first count points, giving an order that does not depend
    /// on the order Select returned them in.
    /// </summary>
    private static void Sort(Span<ManifoldPoint3D> values, int count)
    {
        for (int i = 1; i < count; i++)
        {
            ManifoldPoint3D value = values[i];
            int previous = i - 1;
            while (previous >= 0 &&
                   Compare(values[previous], value) > 0)
            {
                values[previous + 1] = values[previous];
                previous--;
            }

            values[previous + 1] = value;
        }
    }

    /// <summary>
    /// Orders points by feature id, then by PointA, then by PointB, comparing raw coordinates.
    /// </summary>
    private static int Compare(
        ManifoldPoint3D left,
        ManifoldPoint3D right)
    {
        int comparison = left.FeatureId.CompareTo(right.FeatureId);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = ComparePosition(left.PointA, right.PointA);
        return comparison == 0
            ? ComparePosition(left.PointB, right.PointB)
            : comparison;
    }

    /// <summary>
    /// Lexicographic comparison of raw X, then Y, then Z.
    /// </summary>
    private static int ComparePosition(FixVec3 left, FixVec3 right)
    {
        int comparison = left.X.Raw.CompareTo(right.X.Raw);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.Y.Raw.CompareTo(right.Y.Raw);
        return comparison == 0
            ? left.Z.Raw.CompareTo(right.Z.Raw)
            : comparison;
    }

    private static UInt128 DistanceSquared(FixVec3 left, FixVec3 right)
    {
        Int128 dx = (long)left.X.Raw - right.X.Raw;
        Int128 dy = (long)left.Y.Raw - right.Y.Raw;
        Int128 dz = (long)left.Z.Raw - right.Z.Raw;
        return (UInt128)(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Averages each component in long and shifts right, which rounds toward negative infinity. For
    /// example, raw -3 and 0 give -2.
    /// </summary>
    private static FixVec3 Midpoint(FixVec3 left, FixVec3 right)
    {
        return new FixVec3(
            Fixed32.FromRaw((int)(((long)left.X.Raw + right.X.Raw) >> 1)),
            Fixed32.FromRaw((int)(((long)left.Y.Raw + right.Y.Raw) >> 1)),
            Fixed32.FromRaw((int)(((long)left.Z.Raw + right.Z.Raw) >> 1)));
    }

    /// <summary>
    /// Unit vector in raw units from one point to another, or zero when they coincide.
    /// </summary>
    private static FixVec3 Direction(FixVec3 from, FixVec3 to)
    {
        long length = FixMath.DistanceRaw(from, to);
        if (length == 0)
        {
            return FixVec3.Zero;
        }

        return new FixVec3(
            Fixed32.FromRaw(DirectionRaw(
                (long)to.X.Raw - from.X.Raw,
                length)),
            Fixed32.FromRaw(DirectionRaw(
                (long)to.Y.Raw - from.Y.Raw,
                length)),
            Fixed32.FromRaw(DirectionRaw(
                (long)to.Z.Raw - from.Z.Raw,
                length)));
    }

    /// <summary>
    /// Scales a raw difference by One over the length and clamps the result into int.
    /// </summary>
    private static int DirectionRaw(long value, long length)
    {
        Int128 raw = (Int128)value *
            Fixed32.One.Raw /
            length;
        return raw > int.MaxValue
            ? int.MaxValue
            : raw < int.MinValue
                ? int.MinValue
                : (int)raw;
    }

    /// <summary>
    /// Rotates the plane's stored unit normal into world orientation.
    /// </summary>
    private static FixVec3 WorldPlaneNormal(
        ConvexPlane3D plane,
        FixQuat orientation)
    {
        return orientation.Rotate(new FixVec3(
            Fixed32.FromRaw(plane.UnitX),
            Fixed32.FromRaw(plane.UnitY),
            Fixed32.FromRaw(plane.UnitZ)));
    }

    /// <summary>
    /// Adds an offset to a center and fails if any component leaves the int range instead of
    /// wrapping.
    /// </summary>
    private static bool TryWorldPoint(
        FixVec3 center,
        FixVec3 offset,
        out FixVec3 point)
    {
        long x = (long)center.X.Raw + offset.X.Raw;
        long y = (long)center.Y.Raw + offset.Y.Raw;
        long z = (long)center.Z.Raw + offset.Z.Raw;
        if (x is < int.MinValue or > int.MaxValue ||
            y is < int.MinValue or > int.MaxValue ||
            z is < int.MinValue or > int.MaxValue)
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
    /// Raw dot product of (point - origin) with direction in Int128. The result is in raw-squared
    /// units, and its sign tells the side of the plane.
    /// </summary>
    private static Int128 DirectionValue(
        FixVec3 point,
        FixVec3 origin,
        FixVec3 direction)
    {
        return ((Int128)point.X.Raw - origin.X.Raw) * direction.X.Raw +
            ((Int128)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
            ((Int128)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;
    }

    private static Int128 Dot(FixVec3 value, FixVec3 direction)
    {
        return (Int128)value.X.Raw * direction.X.Raw +
            (Int128)value.Y.Raw * direction.Y.Raw +
            (Int128)value.Z.Raw * direction.Z.Raw;
    }

    /// <summary>
    /// Computes point - normal * separation / |normal|², moving the point along the normal by the
    /// distance that separation encodes. A zero normal returns the point unchanged.
    /// </summary>
    private static FixVec3 ProjectToPlane(
        FixVec3 point,
        FixVec3 planeNormal,
        Int128 separation)
    {
        Int128 lengthSquared =
            (Int128)planeNormal.X.Raw * planeNormal.X.Raw +
            (Int128)planeNormal.Y.Raw * planeNormal.Y.Raw +
            (Int128)planeNormal.Z.Raw * planeNormal.Z.Raw;
        if (lengthSquared <= 0)
        {
            return point;
        }

        return new FixVec3(
            Fixed32.FromRaw(ProjectRaw(
                point.X.Raw,
                planeNormal.X.Raw,
                separation,
                lengthSquared)),
            Fixed32.FromRaw(ProjectRaw(
                point.Y.Raw,
                planeNormal.Y.Raw,
                separation,
                lengthSquared)),
            Fixed32.FromRaw(ProjectRaw(
                point.Z.Raw,
                planeNormal.Z.Raw,
                separation,
                lengthSquared)));
    }

    private static int ProjectRaw(
        int point,
        int normal,
        Int128 separation,
        Int128 lengthSquared)
    {
        // Each component is clamped into int after the Int128 arithmetic.
        Int128 value = (Int128)point -
            (Int128)normal * separation / lengthSquared;
        return value > int.MaxValue
            ? int.MaxValue
            : value < int.MinValue
                ? int.MinValue
                : (int)value;
    }

    /// <summary>
    /// Turns a scaled overlap into a raw depth. It returns 0 for no overlap or a zero axis, 1 when
    /// positive overlap rounds down to zero so a touching contact keeps a nonzero depth, and clamps
    /// large values to int.MaxValue.
    /// </summary>
    private static int DepthRaw(Int128 overlap, UInt128 axisLength)
    {
        if (overlap <= 0 || axisLength == 0)
        {
            return 0;
        }

        Int128 raw = overlap / (Int128)axisLength;
        if (raw <= 0)
        {
            return 1;
        }

        return raw > int.MaxValue ? int.MaxValue : (int)raw;
    }

    /// <summary>
    /// Squared raw length in Int128; the sum of squares is never negative, so the cast to UInt128
    /// keeps its value.
    /// </summary>
    private static UInt128 LengthSquared(FixVec3 axis)
    {
        return (UInt128)((Int128)axis.X.Raw * axis.X.Raw +
            (Int128)axis.Y.Raw * axis.Y.Raw +
            (Int128)axis.Z.Raw * axis.Z.Raw);
    }

    /// <summary>
    /// Floor square root by digit-by-digit pairs of bits. For example, 10 takes bit 4 and then bit
    /// 1, giving root 3 with remainder 1.
    /// </summary>
    private static UInt128 IntegerSqrt(UInt128 value)
    {
        UInt128 root = 0;
        UInt128 bit = (UInt128)1 << 126;
        while (bit > value)
        {
            bit >>= 2;
        }

        while (bit != 0)
        {
            UInt128 candidate = root + bit;
            if (value >= candidate)
            {
                value -= candidate;
                root = (root >> 1) + bit;
            }
            else
            {
                root >>= 1;
            }

            bit >>= 2;
        }

        return root;
    }

    /// <summary>
    /// Exchanges which buffer each span variable refers to, so the next clip pass reads the
    /// previous pass's output without copying.
    /// </summary>
    private static void Swap(
        ref Span<ClipVertex> left,
        ref Span<ClipVertex> right)
    {
        Span<ClipVertex> temporary = left;
        left = right;
        right = temporary;
    }
}
