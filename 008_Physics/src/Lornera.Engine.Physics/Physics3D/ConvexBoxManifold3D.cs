/*
 * Builds a fixed-point contact manifold between a convex hull and one face of a box chosen by a
 * separating-axis test. TryBuild first tries a one-point contact at a unique deepest hull vertex
 * through TryBuildVertex. If that fails, it takes the hull's unique support edge or its most
 * opposed face and clips it against the four side planes of the reference face, using
 * ClipSegmentAgainstPlane or ClipAgainstPlane. Each surviving point is paired with a point on the
 * face. Clip vertices carry the hull vertex, hull edge and box sides they came from; these become
 * 12-bit tokens packed into each point's feature id. Ids shared by several points are cleared and
 * points are sorted by content. Products are accumulated in Int128, and overflow, a non-unique
 * feature or a malformed topology makes the build return false rather than a partial manifold.
 */
using System;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    internal static partial class ConvexBoxManifold3D
    {
        /// <summary>
        /// Height tolerance for keeping clipped points: TryBuild drops any point whose separation
        /// above the reference face exceeds ContactSlop.Raw times Fixed32.One.Raw, the product
        /// scale DirectionValue yields for a unit normal.
        /// </summary>
        private static readonly Fixed32 ContactSlop = Fixed32.FromDouble(0.005);
        /// <summary>
        /// Minimum opposition between the incident hull face and the reference normal: the selected
        /// face's dot with the normal must be at most the negated raw value of this, otherwise
        /// TryBuild returns false.
        /// </summary>
        private static readonly Fixed32 FaceAlignment = Fixed32.FromDouble(0.95);
        /// <summary>
        /// Size of each clip buffer: a face has at most 64 corners, and each of the four side clips
        /// can add at most one vertex to a convex polygon, so 68 holds any result; ClipAgainstPlane
        /// returns 0 rather than write past it.
        /// </summary>
        private const int PolygonCapacity = 68;
        /// <summary>
        /// Feature kind tags in bits 10 and 11: vertex, edge, and face (both bits). The feature
        /// index goes in bits 0 to 9, which is why indices are checked below 1 &lt;&lt; 10, so a
        /// full token fits in 12 bits.
        /// </summary>
        private const uint VertexToken = 1024u;
        private const uint EdgeToken = 2048u;
        private const uint FaceToken = 3072u;
        /// <summary>
        /// Support and side-plane tolerance in raw units of distance. It is multiplied by
        /// Fixed32.One.Raw for dot products with a unit direction, or by the L1 norm of a side
        /// normal for plane distances.
        /// </summary>
        private const int SupportSlopRaw = 8;
        /// <summary>
        /// Allowed raw difference between a witness depth and the SAT penetration;
        /// TrySolverPenetration also uses it as its right-shift count.
        /// </summary>
        private const int DepthAgreementRaw = 16;
        /// <summary>
        /// A point of a polygon being clipped. VertexIndex is the hull vertex it is, or -1 once a
        /// clip creates it. EdgeIndex is the hull edge it lies on, or -1 when unknown. BoundaryMask
        /// holds the box side planes it lies on: 1 for +U, 2 for -U, 4 for +V, 8 for -V.
        /// </summary>
        private readonly struct ClipVertex
        {
            public readonly FixVec3 Position;
            public readonly int VertexIndex;
            public readonly int EdgeIndex;
            public readonly int BoundaryMask;

            public ClipVertex(FixVec3 position, int vertexIndex, int edgeIndex, int boundaryMask)
            {
                Position = position;
                VertexIndex = vertexIndex;
                EdgeIndex = edgeIndex;
                BoundaryMask = boundaryMask;
            }
        }

        /// <summary>
        /// A clipped hull point paired with its matching point on the reference face, already
        /// ordered as body A then body B, plus the combined feature id.
        /// </summary>
        private readonly struct ContactCandidate
        {
            public readonly FixVec3 PointA;
            public readonly FixVec3 PointB;
            public readonly FixVec3 IncidentPoint;
            public readonly uint FeatureId;

            /// <summary>
            /// Midpoint of the two witness points; TryBuild passes it to ContactPointSelection3D as
            /// the candidate's position.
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
                return new ManifoldPoint3D(PointA, PointB, FeatureId);
            }
        }

        /// <summary>
        /// Manifold between a hull and a box whose face <paramref name="boxAxisIndex"/> is the
        /// separating-axis reference; <paramref name="normalAB"/> points out of that box face
        /// toward the hull. The hull's support feature against the face decides the shape:
        /// a unique vertex gives one point, a unique edge two clipped points, a face the
        /// clipped polygon reduced to four points.
        /// </summary>
        public static bool TryBuild(
            HullTopology3D topology,
            FixVec3 convexCenter,
            FixQuat convexOrientation,
            FixVec3 boxCenter,
            FixVec3 boxHalf,
            FixQuat boxOrientation,
            int boxAxisIndex,
            FixVec3 normalAB,
            Fixed32 penetration,
            bool convexIsA,
            out ContactManifold3D manifold)
        {
            manifold = default;
            // A non-positive penetration means no overlap; the unsigned cast rejects negative axes
            // as well as values above 2. All later indexing into topology arrays relies on
            // IsCanonicalTopology having passed.
            if (penetration.Raw <= 0 || (uint)boxAxisIndex > 2u || !IsCanonicalTopology(topology))
                return false;

            Span<FixVec3> edges = stackalloc FixVec3[3];
            Span<FixVec3> faceNormals = stackalloc FixVec3[3];
            // edges[i] receives the world direction of the box's local axis i, used for the face
            // center, side planes and face coordinates.
            Sat3D.BuildFrame(boxOrientation, edges, faceNormals);
            FixVec3 referenceNormal = normalAB;
            // referenceSign selects which of the two faces on the chosen axis looks toward the
            // hull: +1 when the axis points along the normal, so faceCenter lands on that face.
            int referenceSign = DotNumerator(edges[boxAxisIndex], referenceNormal) >= 0 ? 1 : -1;
            // U and V are the other two axes in cyclic order: axis 2 gives U = 0 and V = 1, and
            // axis 0 gives 1 and 2.
            int uAxis = (boxAxisIndex + 1) % 3;
            int vAxis = (boxAxisIndex + 2) % 3;
            Fixed32 extentU = Extent(boxHalf, uAxis);
            Fixed32 extentV = Extent(boxHalf, vAxis);
            Fixed32 extentN = Extent(boxHalf, boxAxisIndex);
            FixVec3 faceCenter = boxCenter + edges[boxAxisIndex] * (referenceSign > 0 ? extentN : -extentN);
            // Each side plane is a point plus an outward normal. A point at boxCenter plus or
            // minus the half extent along U or V lies on the plane of that face edge, so these
            // four planes bound the reference face sideways. A point is inside a side when its
            // distance along the outward normal is not positive.
            FixVec3 positiveUPoint = boxCenter + edges[uAxis] * extentU;
            FixVec3 negativeUPoint = boxCenter - edges[uAxis] * extentU;
            FixVec3 positiveVPoint = boxCenter + edges[vAxis] * extentV;
            FixVec3 negativeVPoint = boxCenter - edges[vAxis] * extentV;
            FixVec3 positiveUNormal = edges[uAxis];
            FixVec3 negativeUNormal = -edges[uAxis];
            FixVec3 positiveVNormal = edges[vAxis];
            FixVec3 negativeVNormal = -edges[vAxis];

            // A single hull vertex over the face is tried first. If it fails for any reason, the
            // edge and face paths below take over: no unique vertex, a depth mismatch, or a
            // projection outside the face.
            if (TryBuildVertex(
                    topology, convexCenter, convexOrientation, faceCenter, referenceNormal,
                    positiveUPoint, positiveUNormal, negativeUPoint, negativeUNormal,
                    positiveVPoint, positiveVNormal, negativeVPoint, negativeVNormal,
                    boxAxisIndex, referenceSign, uAxis, vAxis, penetration, convexIsA, out manifold))
                return true;

            // Hull vertices rotated into world orientation but still relative to convexCenter;
            // TryWorldPoint adds the center later. The size is the vertex count, which
            // IsCanonicalTopology limits to 64.
            Span<FixVec3> offsets = stackalloc FixVec3[topology.Vertices.Length];
            for (int index = 0; index < offsets.Length; index++)
            {
                if (!LocalHullSupport3D.TryRotate(convexOrientation, topology.Vertices[index], out offsets[index]))
                    return false;
            }
            // The hull's deepest feature lies along the negated normal, because referenceNormal
            // points from the box face toward the hull.
            if (!TryNegate(referenceNormal, out FixVec3 supportDirection))
                return false;

            // Two buffers used in turn; after every clip pass and Swap, input holds the current
            // polygon.
            Span<ClipVertex> input = stackalloc ClipVertex[PolygonCapacity];
            Span<ClipVertex> output = stackalloc ClipVertex[PolygonCapacity];
            int count;
            int incidentFace = -1;
            // Edge contact needs exactly two featured vertices at the support level, joined by a
            // hull edge. Anything else, including three or more such vertices, goes to the face
            // path.
            bool edgeContact = TryUniqueSupportEdge(
                topology, offsets, supportDirection, out int firstVertex, out int secondVertex, out int edgeIndex);
            if (edgeContact)
            {
                if (!TryWorldPoint(convexCenter, offsets[firstVertex], out FixVec3 start) ||
                    !TryWorldPoint(convexCenter, offsets[secondVertex], out FixVec3 end))
                    return false;
                ClipVertex first = new ClipVertex(start, firstVertex, -1, 0);
                ClipVertex second = new ClipVertex(end, secondVertex, -1, 0);
                // The segment is clipped to the four sides in a fixed order, and each clip tags
                // the ends it touches with its bit. A segment wholly outside a side, or touching
                // it only from outside, fails the whole build.
                if (!ClipSegmentAgainstPlane(topology, ref first, ref second, positiveUPoint, positiveUNormal, 1) ||
                    !ClipSegmentAgainstPlane(topology, ref first, ref second, negativeUPoint, negativeUNormal, 2) ||
                    !ClipSegmentAgainstPlane(topology, ref first, ref second, positiveVPoint, positiveVNormal, 4) ||
                    !ClipSegmentAgainstPlane(topology, ref first, ref second, negativeVPoint, negativeVNormal, 8))
                    return false;
                input[0] = first;
                input[1] = second;
                // Clipping can collapse both ends to one position; only one point is kept then.
                count = first.Position.Equals(second.Position) ? 1 : 2;
            }
            else
            {
                // The hull face most opposed to the normal is the incident face. If its dot is
                // above -FaceAlignment, the face is too tilted and no manifold is built.
                if (!TrySelectIncidentFace(topology, convexOrientation, referenceNormal, out incidentFace, out long alignment) ||
                    alignment > -FaceAlignment.Raw)
                    return false;
                // Corners start as original hull vertices with no edge and no side bits. Their
                // vertex indices let CommonEdge name the hull edge for points created on the sides
                // between them.
                int[] loop = topology.Faces[incidentFace].VertexIndices;
                for (int corner = 0; corner < loop.Length; corner++)
                {
                    if (!TryWorldPoint(convexCenter, offsets[loop[corner]], out FixVec3 position))
                        return false;
                    input[corner] = new ClipVertex(position, loop[corner], -1, 0);
                }
                count = loop.Length;
                // The first clip needs no guard, because a canonical face has at least three
                // corners. Later clips are skipped once the polygon is empty, since
                // ClipAgainstPlane reads input[inputCount - 1] and cannot take zero.
                count = ClipAgainstPlane(topology, input, count, output, positiveUPoint, positiveUNormal, 1);
                Swap(ref input, ref output);
                if (count > 0) { count = ClipAgainstPlane(topology, input, count, output, negativeUPoint, negativeUNormal, 2); Swap(ref input, ref output); }
                if (count > 0) { count = ClipAgainstPlane(topology, input, count, output, positiveVPoint, positiveVNormal, 4); Swap(ref input, ref output); }
                if (count > 0) { count = ClipAgainstPlane(topology, input, count, output, negativeVPoint, negativeVNormal, 8); Swap(ref input, ref output); }
                // An empty polygon means the incident face misses the reference face rectangle.
                if (count == 0)
                    return false;
            }

            // Points higher than this above the face are not in contact; points below it are kept
            // however deep they are.
            System.Int128 slop = (System.Int128)ContactSlop.Raw * Fixed32.One.Raw;
            Span<ContactCandidate> candidates = stackalloc ContactCandidate[PolygonCapacity];
            Span<FixVec3> positions = stackalloc FixVec3[PolygonCapacity];
            Span<System.Int128> separations = stackalloc System.Int128[PolygonCapacity];
            int kept = 0;
            for (int index = 0; index < count; index++)
            {
                ClipVertex vertex = input[index];
                // Signed numerator of the height above the reference face; a negative value means
                // the point is below the face, inside the box.
                System.Int128 separation = DirectionValue(vertex.Position, faceCenter, referenceNormal);
                if (separation > slop)
                    continue;
                // The matching box point is the projection into the face rectangle, clamped to its
                // extents. It therefore lies on the face even when clip rounding leaves the hull
                // point slightly outside a side.
                FixVec3 onFace = PointOnReferenceFace(
                    vertex.Position, faceCenter, edges[uAxis], edges[vAxis], extentU, extentV, referenceNormal, separation);
                // The clip vertex's side bits seed the mask, and the face point adds each side it
                // lies within tolerance of. An impossible combination, such as both U sides, makes
                // the box token 0.
                uint boxToken = TryBoxBoundaryMask(
                        onFace, positiveUPoint, positiveUNormal, negativeUPoint, negativeUNormal,
                        positiveVPoint, positiveVNormal, negativeVPoint, negativeVNormal,
                        vertex.BoundaryMask, out int boundaryMask)
                    ? BoxFeatureToken(boundaryMask, boxAxisIndex, referenceSign, uAxis, vAxis)
                    : 0u;
                // In the edge path incidentFace is -1, so a point that is neither a featured hull
                // vertex nor on a known edge gets token 0 here.
                uint convexToken = ConvexFeatureToken(topology, vertex, incidentFace);
                // A missing token on either body makes the whole id 0. Otherwise body A's token
                // sits in the low 12 bits and body B's above it. Example: hull A at vertex feature
                // 5 gives 1029, box B at face axis 2 positive gives 3077, so the id is 1029 |
                // (3077 << 12).
                uint featureId = boxToken == 0u || convexToken == 0u
                    ? 0u
                    : convexIsA ? convexToken | (boxToken << 12) : boxToken | (convexToken << 12);
                // PointA belongs to body A and PointB to body B, so the hull point and the face
                // point trade places with convexIsA.
                candidates[kept] = new ContactCandidate(
                    convexIsA ? vertex.Position : onFace,
                    convexIsA ? onFace : vertex.Position,
                    vertex.Position,
                    featureId);
                // positions and separations run parallel to candidates and are the only inputs the
                // selection step sees.
                positions[kept] = candidates[kept].SortPoint;
                separations[kept++] = separation;
            }
            if (kept == 0)
                return false;

            // The manifold normal points from A to B. referenceNormal already points from box to
            // hull, so it is flipped when the hull is A.
            FixVec3 manifoldNormal = convexIsA ? -referenceNormal : referenceNormal;
            // Only the edge path with both ends kept builds a two-point manifold with a depth per
            // point. A single surviving end, or any face-path result, goes through point selection
            // instead.
            if (edgeContact && kept == 2)
            {
                // Both ends of a supporting edge sit at the face depth: keep each one's own depth.
                ManifoldPoint3D first = candidates[0].ToPoint();
                ManifoldPoint3D second = candidates[1].ToPoint();
                // Each pair's own depth along the normal must agree with the SAT penetration
                // within DepthAgreementRaw, or the build fails.
                if (!TrySolverPenetration(first.PointA, first.PointB, manifoldNormal, penetration.Raw, out Fixed32 firstDepth) ||
                    !TrySolverPenetration(second.PointA, second.PointB, manifoldNormal, penetration.Raw, out Fixed32 secondDepth))
                    return false;
                Span<ManifoldPoint3D> pair = stackalloc ManifoldPoint3D[2] { first, second };
                // Duplicate ids are cleared before comparing, so the order uses the final ids.
                // Each depth follows its point when the two are swapped.
                DisableFeatureCollisions(pair, 2);
                bool swap = Compare(pair[0], pair[1]) > 0;
                manifold = ContactManifold3D.TwoPoint(manifoldNormal, penetration,
                    swap ? pair[1] : pair[0], swap ? secondDepth : firstDepth,
                    swap ? pair[0] : pair[1], swap ? firstDepth : secondDepth);
                return true;
            }

            Span<int> chosen = stackalloc int[ContactPointSelection3D.MaxPoints];
            // Select picks up to MaxPoints candidate indices from positions and separations; each
            // chosen point keeps its candidate's feature id.
            int selected = ContactPointSelection3D.Select(positions, separations, kept, chosen);
            Span<ManifoldPoint3D> points = stackalloc ManifoldPoint3D[ContactPointSelection3D.MaxPoints];
            for (int index = 0; index < selected; index++)
                points[index] = candidates[chosen[index]].ToPoint();
            // Shared ids are cleared among the chosen points only. The points are then sorted so
            // the manifold order depends on their content, not on clip order.
            DisableFeatureCollisions(points, selected);
            Sort(points, selected);
            // Slots past selected are left default.
            manifold = new ContactManifold3D(
                manifoldNormal, penetration, selected,
                points[0],
                selected > 1 ? points[1] : default,
                selected > 2 ? points[2] : default,
                selected > 3 ? points[3] : default);
            return true;
        }

        // The point where a hull polygon side crosses a box side plane: it keeps the hull edge
        // the two ends share and the box sides both ends already lay on, plus this side.
        private static ClipVertex Intersect(
            HullTopology3D topology,
            ClipVertex from,
            ClipVertex to,
            System.Int128 fromDistance,
            System.Int128 toDistance,
            int boundaryBit)
        {
            // The crossing parameter is fromDistance / (fromDistance - toDistance). Callers only
            // pass ends on opposite sides of the plane, so the denominator is not zero. Each
            // coordinate is interpolated in raw units through InterpolateRaw.
            System.Int128 denominator = fromDistance - toDistance;
            FixVec3 position = new FixVec3(
                Fixed32.FromRaw(InterpolateRaw(from.Position.X.Raw, to.Position.X.Raw, fromDistance, denominator)),
                Fixed32.FromRaw(InterpolateRaw(from.Position.Y.Raw, to.Position.Y.Raw, fromDistance, denominator)),
                Fixed32.FromRaw(InterpolateRaw(from.Position.Z.Raw, to.Position.Z.Raw, fromDistance, denominator)));
            return new ClipVertex(
                position, -1, CommonEdge(topology, from, to), (from.BoundaryMask & to.BoundaryMask) | boundaryBit);
        }

        /// <summary>
        /// Any axis other than 0 or 1 reads Z.
        /// </summary>
        private static Fixed32 Extent(FixVec3 half, int axis)
            => axis == 0 ? half.X : axis == 1 ? half.Y : half.Z;

        /// <summary>
        /// Builds a one-point manifold when three conditions hold: a single featured hull vertex is
        /// the unique deepest point, its depth below the reference face matches the penetration,
        /// and its projection onto the face plane falls within the face rectangle, within
        /// tolerance. The box feature comes from the sides that projection touches.
        /// </summary>
        private static bool TryBuildVertex(
            HullTopology3D topology,
            FixVec3 convexCenter,
            FixQuat convexOrientation,
            FixVec3 referenceFaceCenter,
            FixVec3 referenceNormal,
            FixVec3 positiveUPoint,
            FixVec3 positiveUNormal,
            FixVec3 negativeUPoint,
            FixVec3 negativeUNormal,
            FixVec3 positiveVPoint,
            FixVec3 positiveVNormal,
            FixVec3 negativeVPoint,
            FixVec3 negativeVNormal,
            int boxAxisIndex,
            int referenceSign,
            int referenceUIndex,
            int referenceVIndex,
            Fixed32 penetration,
            bool convexIsA,
            out ContactManifold3D manifold)
        {
            manifold = default;
            // Repeats the vertex checks it depends on, so the 64-entry offset buffer below always
            // fits.
            if (penetration.Raw <= 0 ||
                topology.Vertices == null ||
                topology.VertexFeatureIndices == null ||
                topology.Vertices.Length == 0 ||
                topology.Vertices.Length > 64 ||
                topology.VertexFeatureIndices.Length != topology.Vertices.Length ||
                !HasCanonicalVertexFeatures(topology))
            {
                return false;
            }

            // A fixed 64-entry buffer sliced to the vertex count.
            Span<FixVec3> offsets = stackalloc FixVec3[64];
            offsets = offsets.Slice(0, topology.Vertices.Length);
            for (int index = 0; index < topology.Vertices.Length; index++)
            {
                if (!LocalHullSupport3D.TryRotate(convexOrientation, topology.Vertices[index], out offsets[index]))
                    return false;
            }

            if (!TryNegate(referenceNormal, out FixVec3 localSupportDirection) ||
                !TryUniqueSupportVertex(
                    topology,
                    offsets,
                    localSupportDirection,
                    out int hullVertex,
                    out int hullFeature) ||
                !TryWorldPoint(convexCenter, offsets[hullVertex], out FixVec3 convexPoint))
            {
                return false;
            }

            // The raw length of the normal turns separation numerators into raw distances for the
            // depth checks.
            long normalLength = FixMath.LengthRaw(referenceNormal);
            if (normalLength <= 0L)
                return false;

            System.Int128 separationNumerator = DirectionValue(
                convexPoint,
                referenceFaceCenter,
                referenceNormal);
            // The vertex must be below the face by the SAT penetration, within DepthAgreementRaw
            // raw units. Example: normalLength 65536 and penetration raw 500 expect a numerator
            // near -32,768,000; an exact match gives error 0, well within 16 * 65536.
            if (!TryWitnessDepth(separationNumerator, normalLength, penetration.Raw) ||
                !TryProjectToPlane(
                    convexPoint,
                    referenceNormal,
                    separationNumerator,
                    out FixVec3 incidentPoint))
            {
                return false;
            }

            // The depth is measured again from the projected point, so projection rounding cannot
            // move the face point off the plane by more than the tolerance. The two witness points
            // must also differ.
            System.Int128 convexSeparationNumerator = DirectionValue(
                convexPoint,
                incidentPoint,
                referenceNormal);
            if (convexPoint.Equals(incidentPoint) ||
                !TryWitnessDepth(
                    convexSeparationNumerator,
                    normalLength,
                    penetration.Raw))
            {
                return false;
            }

            // The projected point must be inside all four side planes, within tolerance. Sides it
            // is within tolerance of make the box feature an edge or a corner instead of the face.
            if (!TryBoxBoundaryMask(
                incidentPoint,
                positiveUPoint,
                positiveUNormal,
                negativeUPoint,
                negativeUNormal,
                positiveVPoint,
                positiveVNormal,
                negativeVPoint,
                negativeVNormal,
                seedMask: 0,
                out int boundaryMask))
            {
                return false;
            }

            uint boxToken = BoxFeatureToken(
                boundaryMask,
                boxAxisIndex,
                referenceSign,
                referenceUIndex,
                referenceVIndex);
            if (boxToken == 0u)
                return false;

            // hullFeature is below 1 << 10, as TryUniqueSupportVertex checks, so it fits under the
            // vertex tag.
            uint convexToken = VertexToken | (uint)hullFeature;
            uint featureId = convexIsA
                ? convexToken | (boxToken << 12)
                : boxToken | (convexToken << 12);
            FixVec3 pointA = convexIsA ? convexPoint : incidentPoint;
            FixVec3 pointB = convexIsA ? incidentPoint : convexPoint;

            // Only the first point slot is used; the normal follows the same A-to-B rule as
            // TryBuild.
            manifold = new ContactManifold3D(
                convexIsA ? -referenceNormal : referenceNormal,
                penetration,
                1,
                new ManifoldPoint3D(pointA, pointB, featureId),
                default,
                default,
                default);
            return true;
        }

        /// <summary>
        /// Vertices with feature -1 are skipped, and the rest must carry 0, 1, 2, ... in vertex
        /// order, with the total equal to BoundaryVertexCount. Example: [0, -1, 1, 2] with count 3
        /// passes; [1, 0] fails at once. Any other negative value fails, since it never equals
        /// expected.
        /// </summary>
        private static bool HasCanonicalVertexFeatures(HullTopology3D topology)
        {
            if ((uint)topology.BoundaryVertexCount > (uint)topology.Vertices.Length)
                return false;

            int expected = 0;
            for (int index = 0; index < topology.VertexFeatureIndices.Length; index++)
            {
                int feature = topology.VertexFeatureIndices[index];
                if (feature == -1)
                    continue;
                if (feature != expected++)
                    return false;
            }

            return expected == topology.BoundaryVertexCount;
        }

        /// <summary>
        /// Accepts only topologies whose sizes are within fixed limits and whose edges and faces
        /// are consistent. Later indexing by this class then stays in range, and feature indices
        /// fit their token fields.
        /// </summary>
        private static bool IsCanonicalTopology(HullTopology3D topology)
        {
            if (topology.Vertices == null ||
                topology.Planes == null ||
                topology.Faces == null ||
                topology.Edges == null ||
                topology.VertexFeatureIndices == null ||
                topology.Vertices.Length < 4 ||
                topology.Vertices.Length > 64 ||
                topology.Planes.Length < 4 ||
                topology.Planes.Length > 124 ||
                topology.Faces.Length != topology.Planes.Length ||
                topology.Edges.Length < 6 ||
                topology.Edges.Length > 186 ||
                topology.VertexFeatureIndices.Length != topology.Vertices.Length ||
                topology.BoundaryVertexCount < 4 ||
                topology.BoundaryVertexCount > 1024 ||
                topology.Edges.Length >= 1024 ||
                topology.Faces.Length >= 1024 ||
                !HasCanonicalVertexFeatures(topology))
            {
                return false;
            }

            // Each edge must join two distinct featured vertices stored as VertexA < VertexB.
            // Edges must also be strictly ascending by CompareTo, which rules out duplicates.
            for (int edgeIndex = 0; edgeIndex < topology.Edges.Length; edgeIndex++)
            {
                ConvexEdge3D edge = topology.Edges[edgeIndex];
                if ((uint)edge.VertexA >= (uint)topology.Vertices.Length ||
                    (uint)edge.VertexB >= (uint)topology.Vertices.Length ||
                    edge.VertexA >= edge.VertexB ||
                    topology.VertexFeatureIndices[edge.VertexA] < 0 ||
                    topology.VertexFeatureIndices[edge.VertexB] < 0 ||
                    (edgeIndex > 0 && topology.Edges[edgeIndex - 1].CompareTo(edge) >= 0))
                {
                    return false;
                }
            }

            // Each face must own the plane of the same index and list 3 to 64 corners, with one
            // edge per corner.
            for (int faceIndex = 0; faceIndex < topology.Faces.Length; faceIndex++)
            {
                ConvexFace3D face = topology.Faces[faceIndex];
                if (face.VertexIndices == null ||
                    face.EdgeIndices == null ||
                    face.PlaneIndex != faceIndex ||
                    face.VertexIndices.Length < 3 ||
                    face.VertexIndices.Length > 64 ||
                    face.EdgeIndices.Length != face.VertexIndices.Length)
                {
                    return false;
                }
                // Corner edge i must join corner i and the next corner, wrapping at the end. The
                // first corner must hold the smallest vertex index, and no vertex may repeat
                // within a face.
                for (int corner = 0; corner < face.VertexIndices.Length; corner++)
                {
                    int vertex = face.VertexIndices[corner];
                    int next = face.VertexIndices[(corner + 1) % face.VertexIndices.Length];
                    int edge = face.EdgeIndices[corner];
                    if ((uint)vertex >= (uint)topology.Vertices.Length ||
                        (uint)next >= (uint)topology.Vertices.Length ||
                        topology.VertexFeatureIndices[vertex] < 0 ||
                        (corner > 0 && vertex < face.VertexIndices[0]) ||
                        (uint)edge >= (uint)topology.Edges.Length)
                    {
                        return false;
                    }

                    for (int previous = 0; previous < corner; previous++)
                    {
                        if (face.VertexIndices[previous] == vertex)
                            return false;
                    }

                    ConvexEdge3D coordinates = topology.Edges[edge];
                    if (!coordinates.Contains(vertex) || !coordinates.Contains(next))
                        return false;
                }
            }

            // Every edge must border exactly two faces, as on a closed surface. This scan costs
            // the edge count times the total of face edge lists.
            for (int edgeIndex = 0; edgeIndex < topology.Edges.Length; edgeIndex++)
            {
                int faceCount = 0;
                for (int faceIndex = 0; faceIndex < topology.Faces.Length; faceIndex++)
                {
                    foreach (int edge in topology.Faces[faceIndex].EdgeIndices)
                    {
                        if (edge == edgeIndex)
                            faceCount++;
                    }
                }
                if (faceCount != 2)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the largest projection onto outward over all vertices, then counts featured
        /// vertices within SupportSlopRaw raw units of it, for a unit outward. Success needs
        /// exactly one such vertex, with a feature index in range that fits 10 bits.
        /// </summary>
        private static bool TryUniqueSupportVertex(
            HullTopology3D topology,
            Span<FixVec3> offsets,
            FixVec3 outward,
            out int vertexIndex,
            out int featureIndex)
        {
            vertexIndex = -1;
            featureIndex = -1;
            System.Int128 best = System.Int128.MinValue;
            for (int index = 0; index < offsets.Length; index++)
            {
                System.Int128 value = DotNumerator(offsets[index], outward);
                if (value > best) best = value;
            }

            // The slop is in dot-product units: a raw distance times Fixed32.One.Raw for a unit
            // direction.
            System.Int128 slop = (System.Int128)SupportSlopRaw * Fixed32.One.Raw;
            int count = 0;
            for (int index = 0; index < offsets.Length; index++)
            {
                int feature = topology.VertexFeatureIndices[index];
                // Featureless vertices can set the maximum but never count as support. A
                // featureless deepest vertex with no featured vertex near it makes the search
                // fail.
                if (feature < 0) continue;

                System.Int128 distance = best - DotNumerator(offsets[index], outward);
                if (distance < 0 || distance > slop)
                    continue;

                count++;
                if (featureIndex < 0 || feature < featureIndex)
                {
                    vertexIndex = index;
                    featureIndex = feature;
                }
            }

            return count == 1 &&
                (uint)featureIndex < (uint)topology.BoundaryVertexCount &&
                featureIndex < (1 << 10);
        }

        /// <summary>
        /// Same tolerance scan as TryUniqueSupportVertex, but success needs exactly two featured
        /// vertices. They are returned with the smaller feature first, and a hull edge joining them
        /// must exist.
        /// </summary>
        private static bool TryUniqueSupportEdge(
            HullTopology3D topology,
            Span<FixVec3> offsets,
            FixVec3 outward,
            out int firstVertex,
            out int secondVertex,
            out int edgeIndex)
        {
            firstVertex = -1;
            secondVertex = -1;
            edgeIndex = -1;
            System.Int128 best = System.Int128.MinValue;
            for (int index = 0; index < offsets.Length; index++)
            {
                System.Int128 value = DotNumerator(offsets[index], outward);
                if (value > best) best = value;
            }

            System.Int128 slop = (System.Int128)SupportSlopRaw * Fixed32.One.Raw;
            int firstFeature = -1;
            int secondFeature = -1;
            int count = 0;
            for (int index = 0; index < offsets.Length; index++)
            {
                int feature = topology.VertexFeatureIndices[index];
                if (feature < 0) continue;

                System.Int128 distance = best - DotNumerator(offsets[index], outward);
                if (distance < 0 || distance > slop)
                    continue;

                count++;
                // Keeps the two lowest features in ascending order; since count must be 2
                // afterwards, these are the only two.
                if (firstFeature < 0 || feature < firstFeature)
                {
                    secondVertex = firstVertex;
                    secondFeature = firstFeature;
                    firstVertex = index;
                    firstFeature = feature;
                }
                else if (secondFeature < 0 || feature < secondFeature)
                {
                    secondVertex = index;
                    secondFeature = feature;
                }
            }

            if (count != 2 ||
                firstVertex < 0 ||
                secondVertex < 0 ||
                (uint)firstFeature >= (uint)topology.BoundaryVertexCount ||
                (uint)secondFeature >= (uint)topology.BoundaryVertexCount ||
                firstFeature >= (1 << 10) ||
                secondFeature >= (1 << 10))
            {
                return false;
            }

            // A FindEdge result outside the edge array fails the edge contact.
            edgeIndex = topology.FindEdge(firstVertex, secondVertex);
            return (uint)edgeIndex < (uint)topology.Edges.Length &&
                edgeIndex < (1 << 10);
        }

        /// <summary>
        /// Clips one segment to the inner side of a plane using a band of SupportSlopRaw around it.
        /// Ends in the band count as on the side and get boundaryBit; ends beyond it are outside.
        /// Returns false when the segment is wholly outside or only touches the band from outside.
        /// </summary>
        private static bool ClipSegmentAgainstPlane(
            HullTopology3D topology,
            ref ClipVertex first,
            ref ClipVertex second,
            FixVec3 planePoint,
            FixVec3 planeNormal,
            int boundaryBit)
        {
            System.Int128 firstDistance = DirectionValue(first.Position, planePoint, planeNormal);
            System.Int128 secondDistance = DirectionValue(second.Position, planePoint, planeNormal);
            // The band is SupportSlopRaw times the L1 norm of the normal's raw components. The L1
            // norm is at least the length, so the band in distance is at least SupportSlopRaw raw
            // units.
            System.Int128 slop =
                (Abs(planeNormal.X.Raw) + Abs(planeNormal.Y.Raw) + Abs(planeNormal.Z.Raw)) *
                SupportSlopRaw;
            bool firstNegative = firstDistance < -slop;
            bool firstPositive = firstDistance > slop;
            bool secondNegative = secondDistance < -slop;
            bool secondPositive = secondDistance > slop;
            bool firstInside = !firstNegative && !firstPositive;
            bool secondInside = !secondNegative && !secondPositive;
            if (firstInside && secondInside)
            {
                first = new ClipVertex(
                    first.Position,
                    first.VertexIndex,
                    first.EdgeIndex,
                    first.BoundaryMask | boundaryBit);
                second = new ClipVertex(
                    second.Position,
                    second.VertexIndex,
                    second.EdgeIndex,
                    second.BoundaryMask | boundaryBit);
                return true;
            }
            if (firstPositive && secondPositive)
                return false;
            if (firstInside)
            {
                if (secondPositive)
                    return false;
                first = new ClipVertex(
                    first.Position,
                    first.VertexIndex,
                    first.EdgeIndex,
                    first.BoundaryMask | boundaryBit);
                return true;
            }
            if (secondInside)
            {
                if (firstPositive)
                    return false;
                second = new ClipVertex(
                    second.Position,
                    second.VertexIndex,
                    second.EdgeIndex,
                    second.BoundaryMask | boundaryBit);
                return true;
            }
            // Both ends strictly inside: nothing to clip, and no bit is added.
            if (firstNegative && secondNegative)
                return true;

            // Ends on opposite sides beyond the band: the outside end is replaced by the crossing
            // point.
            ClipVertex intersection = Intersect(
                topology,
                first,
                second,
                firstDistance,
                secondDistance,
                boundaryBit);
            if (firstNegative)
                second = intersection;
            else
                first = intersection;
            return true;
        }

        /// <summary>
        /// Starts from seedMask and adds the bit of each side the point is within tolerance of.
        /// Fails if the point is beyond the tolerance outside any side, or if the mask is not a
        /// face, edge or corner shape.
        /// </summary>
        private static bool TryBoxBoundaryMask(
            FixVec3 point,
            FixVec3 positiveUPoint,
            FixVec3 positiveUNormal,
            FixVec3 negativeUPoint,
            FixVec3 negativeUNormal,
            FixVec3 positiveVPoint,
            FixVec3 positiveVNormal,
            FixVec3 negativeVPoint,
            FixVec3 negativeVNormal,
            int seedMask,
            out int boundaryMask)
        {
            boundaryMask = seedMask;
            return TryClassifySide(point, positiveUPoint, positiveUNormal, 1, ref boundaryMask) &&
                TryClassifySide(point, negativeUPoint, negativeUNormal, 2, ref boundaryMask) &&
                TryClassifySide(point, positiveVPoint, positiveVNormal, 4, ref boundaryMask) &&
                TryClassifySide(point, negativeVPoint, negativeVNormal, 8, ref boundaryMask) &&
                IsValidBoundaryMask(boundaryMask);
        }

        /// <summary>
        /// Zero bits means the face interior and one bit an edge. Two bits are valid only as one U
        /// side and one V side, a corner. Example: 1 | 8 is a corner, while 1 | 2 or any three bits
        /// are rejected.
        /// </summary>
        private static bool IsValidBoundaryMask(int boundaryMask)
        {
            int count = BitCount(boundaryMask);
            if (count <= 1)
                return true;

            bool uPositive = (boundaryMask & 1) != 0;
            bool uNegative = (boundaryMask & 2) != 0;
            bool vPositive = (boundaryMask & 4) != 0;
            bool vNegative = (boundaryMask & 8) != 0;
            return count == 2 && uPositive != uNegative && vPositive != vNegative;
        }

        /// <summary>
        /// Uses the same band as ClipSegmentAgainstPlane: beyond it on the outside fails, within it
        /// sets the bit, and below it leaves the mask alone.
        /// </summary>
        private static bool TryClassifySide(
            FixVec3 point,
            FixVec3 sidePoint,
            FixVec3 outward,
            int boundaryBit,
            ref int boundaryMask)
        {
            System.Int128 distance = DirectionValue(point, sidePoint, outward);
            System.Int128 slop =
                (Abs(outward.X.Raw) + Abs(outward.Y.Raw) + Abs(outward.Z.Raw)) *
                SupportSlopRaw;
            if (distance > slop)
                return false;
            if (distance >= -slop)
                boundaryMask |= boundaryBit;
            return true;
        }

        /// <summary>
        /// separation is a DirectionValue numerator and normalLength the raw normal length, so
        /// -separation / normalLength is the raw depth. The check multiplies both sides by
        /// normalLength instead of dividing, so no rounding enters.
        /// </summary>
        private static bool TryWitnessDepth(
            System.Int128 separation,
            long normalLength,
            int contactDepth)
        {
            if (separation >= 0 || normalLength <= 0L)
                return false;
            System.Int128 agreementError = Abs(
                -separation - (System.Int128)contactDepth * normalLength);
            return agreementError <= (System.Int128)DepthAgreementRaw * normalLength;
        }

        /// <summary>
        /// Depth measured from the point pair itself: the raw B - A delta dotted with the normal,
        /// each product shifted right by DepthAgreementRaw bits. Example: normal raw (0, 0, 65536)
        /// and delta z -100 give -6,553,600 &gt;&gt; 16 = -100, so depth 100. With contactDepth 95,
        /// the difference 5 is within 16 and penetration is raw 100.
        /// </summary>
        private static bool TrySolverPenetration(
            FixVec3 pointA,
            FixVec3 pointB,
            FixVec3 normal,
            int contactDepth,
            out Fixed32 penetration)
        {
            penetration = default;
            long deltaX = (long)pointB.X.Raw - pointA.X.Raw;
            long deltaY = (long)pointB.Y.Raw - pointA.Y.Raw;
            long deltaZ = (long)pointB.Z.Raw - pointA.Z.Raw;
            // Each delta must fit in int, the raw range of a coordinate.
            if (deltaX < int.MinValue || deltaX > int.MaxValue ||
                deltaY < int.MinValue || deltaY > int.MaxValue ||
                deltaZ < int.MinValue || deltaZ > int.MaxValue)
            {
                return false;
            }

            System.Int128 projected =
                (((System.Int128)deltaX * normal.X.Raw) >> DepthAgreementRaw) +
                (((System.Int128)deltaY * normal.Y.Raw) >> DepthAgreementRaw) +
                (((System.Int128)deltaZ * normal.Z.Raw) >> DepthAgreementRaw);
            // A non-negative projection means B is not behind A along the normal, so there is no
            // depth.
            if (projected >= 0)
                return false;

            System.Int128 solverDepth = -projected;
            if (solverDepth > int.MaxValue ||
                Abs(solverDepth - contactDepth) > DepthAgreementRaw)
            {
                return false;
            }

            penetration = Fixed32.FromRaw((int)solverDepth);
            return true;
        }

        /// <summary>
        /// Adds in long and fails instead of wrapping when any coordinate leaves the int raw range.
        /// </summary>
        private static bool TryWorldPoint(
            FixVec3 center,
            FixVec3 offset,
            out FixVec3 point)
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
        /// int.MinValue has no int negation, so such a component fails instead of wrapping.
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
        /// With separation equal to (point - origin) dot normal, subtracting normal * separation /
        /// |normal|² per component gives the foot of the perpendicular on the plane through origin.
        /// Int128 division truncates toward zero. A result outside int fails here, unlike the
        /// saturating ProjectToPlane.
        /// </summary>
        private static bool TryProjectToPlane(
            FixVec3 point,
            FixVec3 normal,
            System.Int128 separation,
            out FixVec3 projected)
        {
            System.Int128 lengthSquared = DotNumerator(normal, normal);
            if (lengthSquared <= 0 ||
                !TryProjectRaw(point.X.Raw, normal.X.Raw, separation, lengthSquared, out int x) ||
                !TryProjectRaw(point.Y.Raw, normal.Y.Raw, separation, lengthSquared, out int y) ||
                !TryProjectRaw(point.Z.Raw, normal.Z.Raw, separation, lengthSquared, out int z))
            {
                projected = default;
                return false;
            }

            projected = new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
            return true;
        }

        private static bool TryProjectRaw(
            int point,
            int normal,
            System.Int128 separation,
            System.Int128 lengthSquared,
            out int projected)
        {
            System.Int128 value =
                point - ((System.Int128)normal * separation) / lengthSquared;
            if (value < int.MinValue || value > int.MaxValue)
            {
                projected = 0;
                return false;
            }

            projected = (int)value;
            return true;
        }

        private static System.Int128 Abs(System.Int128 value)
        {
            return value < 0 ? -value : value;
        }

        /// <summary>
        /// Rotates each plane's unit normal into world space and keeps the one with the smallest
        /// dot against the reference normal, the most opposed. Ties keep the lower index.
        /// bestAlignment is returned for the caller's threshold test.
        /// </summary>
        private static bool TrySelectIncidentFace(
            HullTopology3D topology,
            FixQuat orientation,
            FixVec3 referenceNormal,
            out int best,
            out long bestAlignment)
        {
            best = -1;
            bestAlignment = long.MaxValue;
            for (int index = 0; index < topology.Planes.Length; index++)
            {
                ConvexPlane3D plane = topology.Planes[index];
                FixVec3 localNormal = new FixVec3(
                    Fixed32.FromRaw(plane.UnitX),
                    Fixed32.FromRaw(plane.UnitY),
                    Fixed32.FromRaw(plane.UnitZ));
                if (!LocalHullSupport3D.TryRotate(orientation, localNormal, out FixVec3 worldNormal))
                    return false;

                long alignment = FixMath.DotRaw(worldNormal, referenceNormal);
                if (alignment < bestAlignment)
                {
                    bestAlignment = alignment;
                    best = index;
                }
            }
            return best >= 0;
        }

        /// <summary>
        /// Sutherland–Hodgman clip of a closed polygon to distance &lt;= 0, with no tolerance band.
        /// Starting with the last vertex as previous handles the closing side. A crossing emits the
        /// intersection before an inside current vertex is kept. Example: a square with one corner
        /// outside yields five vertices. Returns 0 on output overflow and needs inputCount &gt;= 1.
        /// </summary>
        private static int ClipAgainstPlane(
            HullTopology3D topology,
            Span<ClipVertex> input,
            int inputCount,
            Span<ClipVertex> output,
            FixVec3 planeCenter,
            FixVec3 planeNormal,
            int boundaryBit)
        {
            int outputCount = 0;
            ClipVertex previous = input[inputCount - 1];
            System.Int128 previousDistance = DirectionValue(previous.Position, planeCenter, planeNormal);
            bool previousInside = previousDistance <= 0;

            for (int index = 0; index < inputCount; index++)
            {
                ClipVertex current = input[index];
                System.Int128 currentDistance = DirectionValue(current.Position, planeCenter, planeNormal);
                bool currentInside = currentDistance <= 0;
                if (currentInside != previousInside)
                {
                    if (outputCount >= output.Length)
                        return 0;
                    output[outputCount++] = Intersect(
                        topology,
                        previous,
                        current,
                        previousDistance,
                        currentDistance,
                        boundaryBit);
                }
                if (currentInside)
                {
                    if (outputCount >= output.Length)
                        return 0;
                    output[outputCount++] = current;
                }
                previous = current;
                previousDistance = currentDistance;
                previousInside = currentInside;
            }
            return outputCount;
        }

        /// <summary>
        /// Names the hull edge a crossing point lies on when its two ends make it known. That is a
        /// shared edge, two original vertices joined through FindEdge, or a vertex lying on the
        /// other end's edge. Otherwise it returns -1, and ConvexFeatureToken falls back to the
        /// face.
        /// </summary>
        private static int CommonEdge(
            HullTopology3D topology,
            ClipVertex left,
            ClipVertex right)
        {
            if (left.EdgeIndex >= 0 && left.EdgeIndex == right.EdgeIndex)
                return left.EdgeIndex;
            if (left.VertexIndex >= 0 && right.VertexIndex >= 0)
                return topology.FindEdge(left.VertexIndex, right.VertexIndex);
            if (left.VertexIndex >= 0 &&
                right.EdgeIndex >= 0 &&
                topology.Edges[right.EdgeIndex].Contains(left.VertexIndex))
            {
                return right.EdgeIndex;
            }
            if (right.VertexIndex >= 0 &&
                left.EdgeIndex >= 0 &&
                topology.Edges[left.EdgeIndex].Contains(right.VertexIndex))
            {
                return left.EdgeIndex;
            }
            return -1;
        }

        /// <summary>
        /// Computes from + (to - from) * numerator / denominator with Int128 truncation, then
        /// clamps between the ends so rounding never leaves the segment. Example: from 100, to 200,
        /// numerator 1 and denominator 4 give 125.
        /// </summary>
        private static int InterpolateRaw(
            int from,
            int to,
            System.Int128 numerator,
            System.Int128 denominator)
        {
            System.Int128 value = from + (((System.Int128)to - from) * numerator) / denominator;
            int minimum = Math.Min(from, to);
            int maximum = Math.Max(from, to);
            if (value < minimum) value = minimum;
            if (value > maximum) value = maximum;
            return (int)value;
        }

        /// <summary>
        /// Prefers the hull vertex feature, then the hull edge, then the incident face. A face
        /// index of 256 or more, or the -1 used on the edge path, gives 0.
        /// </summary>
        private static uint ConvexFeatureToken(
            HullTopology3D topology,
            ClipVertex vertex,
            int faceIndex)
        {
            if (vertex.VertexIndex >= 0)
            {
                int feature = topology.VertexFeatureIndices[vertex.VertexIndex];
                if (feature >= 0)
                    return VertexToken | (uint)feature;
            }
            if (vertex.EdgeIndex >= 0)
                return EdgeToken | (uint)vertex.EdgeIndex;
            return (uint)faceIndex < (1 << 8)
                ? FaceToken | (uint)faceIndex
                : 0u;
        }

        /// <summary>
        /// Maps a side mask on the reference face to a box feature. Mask 0 is the face, numbered
        /// axis * 2 plus 1 for the positive side, 0 to 5. One bit is the box edge along the other
        /// in-face axis. A U-and-V pair is a corner, numbered by the signs of x, y and z as bits 1,
        /// 2 and 4, 0 to 7. Other masks give 0.
        /// </summary>
        private static uint BoxFeatureToken(
            int boundaryMask,
            int faceAxis,
            int faceSign,
            int uAxis,
            int vAxis)
        {
            if (boundaryMask == 0)
            {
                return (uint)(FaceToken | (faceAxis * 2 + (faceSign > 0 ? 1 : 0)));
            }

            int boundaryCount = BitCount(boundaryMask);
            if (boundaryCount == 1)
            {
                int sideBit = FirstBit(boundaryMask);
                // A U side bit (1 or 2) means the edge runs along V, and a V side bit means it
                // runs along U; the even bit of each pair is the positive side.
                int parallelAxis = sideBit < 2 ? vAxis : uAxis;
                int signX = 0;
                int signY = 0;
                int signZ = 0;
                SetSign(faceAxis, faceSign, ref signX, ref signY, ref signZ);
                SetSign(sideBit < 2 ? uAxis : vAxis, (sideBit & 1) == 0 ? 1 : -1, ref signX, ref signY, ref signZ);
                // Example: face axis 2 positive, U = 0, V = 1, mask 1. The edge runs along axis 1
                // with x and z positive, so the index is 4 + 3 = 7 and the token 2055.
                return (uint)(EdgeToken | BoxEdgeIndex(parallelAxis, signX, signY, signZ));
            }

            bool uPositive = (boundaryMask & 1) != 0;
            bool uNegative = (boundaryMask & 2) != 0;
            bool vPositive = (boundaryMask & 4) != 0;
            bool vNegative = (boundaryMask & 8) != 0;
            if (boundaryCount != 2 || uPositive == uNegative || vPositive == vNegative)
                return 0u;

            int x = 0;
            int y = 0;
            int z = 0;
            SetSign(faceAxis, faceSign, ref x, ref y, ref z);
            SetSign(uAxis, uPositive ? 1 : -1, ref x, ref y, ref z);
            SetSign(vAxis, vPositive ? 1 : -1, ref x, ref y, ref z);
            // Example: mask 1 | 8 with face axis 2 positive, U = 0 and V = 1 gives signs (+, -,
            // +), options 5, token 1029.
            int options = (x > 0 ? 1 : 0) | (y > 0 ? 2 : 0) | (z > 0 ? 4 : 0);
            return (uint)(VertexToken | options);
        }

        /// <summary>
        /// Numbers the twelve box edges as parallelAxis * 4 plus two bits for the signs of the
        /// other two axes, lower axis in the low bit.
        /// </summary>
        private static int BoxEdgeIndex(int parallelAxis, int signX, int signY, int signZ)
        {
            int option = parallelAxis switch
            {
                0 => (signY > 0 ? 1 : 0) | (signZ > 0 ? 2 : 0),
                1 => (signX > 0 ? 1 : 0) | (signZ > 0 ? 2 : 0),
                _ => (signX > 0 ? 1 : 0) | (signY > 0 ? 2 : 0)
            };
            return parallelAxis * 4 + option;
        }

        private static void SetSign(int axis, int sign, ref int x, ref int y, ref int z)
        {
            if (axis == 0) x = sign;
            else if (axis == 1) y = sign;
            else z = sign;
        }

        /// <summary>
        /// Counts only the four side bits.
        /// </summary>
        private static int BitCount(int value)
        {
            int count = 0;
            for (int bit = 0; bit < 4; bit++)
                count += (value >> bit) & 1;
            return count;
        }

        /// <summary>
        /// Index of the lowest side bit set, or -1 when none is.
        /// </summary>
        private static int FirstBit(int value)
        {
            for (int bit = 0; bit < 4; bit++)
            {
                if ((value & (1 << bit)) != 0)
                    return bit;
            }
            return -1;
        }

        private static bool PreferFeature(uint candidate, uint current)
        {
            return current == 0u ? candidate != 0u : candidate != 0u && candidate < current;
        }

        /// <summary>
        /// Clears every id held by two or more points, for all of them, so no two points report the
        /// same nonzero feature. Id 0 is left as it is. Each point is compared with every other,
        /// which stays small for a few manifold points.
        /// </summary>
        private static void DisableFeatureCollisions(Span<ManifoldPoint3D> points, int count)
        {
            for (int index = 0; index < count; index++)
            {
                uint feature = points[index].FeatureId;
                if (feature == 0u)
                    continue;

                bool ambiguous = false;
                for (int other = 0; other < count; other++)
                    ambiguous |= index != other && points[other].FeatureId == feature;

                if (ambiguous)
                {
                    for (int other = 0; other < count; other++)
                    {
                        if (points[other].FeatureId != feature)
                            continue;

                        points[other] = new ManifoldPoint3D(
                            points[other].PointA,
                            points[other].PointB,
                            0u);
                    }
                }
            }
        }

        /// <summary>
        /// Insertion sort by Compare; it is stable and suits the few points of a manifold.
        /// </summary>
        private static void Sort(Span<ManifoldPoint3D> values, int count)
        {
            for (int index = 1; index < count; index++)
            {
                ManifoldPoint3D value = values[index];
                int cursor = index - 1;
                while (cursor >= 0 && Compare(values[cursor], value) > 0)
                {
                    values[cursor + 1] = values[cursor];
                    cursor--;
                }
                values[cursor + 1] = value;
            }
        }

        /// <summary>
        /// Orders by feature id, then by PointA and PointB as raw x, y, z. The result does not
        /// depend on the order the points were produced in.
        /// </summary>
        private static int Compare(ManifoldPoint3D left, ManifoldPoint3D right)
        {
            int integer = left.FeatureId.CompareTo(right.FeatureId);
            if (integer != 0) return integer;
            integer = ComparePosition(left.PointA, right.PointA);
            return integer != 0 ? integer : ComparePosition(left.PointB, right.PointB);
        }

        private static int ComparePosition(FixVec3 left, FixVec3 right)
        {
            int integer = left.X.Raw.CompareTo(right.X.Raw);
            if (integer != 0) return integer;
            integer = left.Y.Raw.CompareTo(right.Y.Raw);
            return integer != 0 ? integer : left.Z.Raw.CompareTo(right.Z.Raw);
        }

        private static UInt128 DistanceSquared(FixVec3 left, FixVec3 right)
        {
            long dx = (long)left.X.Raw - right.X.Raw;
            long dy = (long)left.Y.Raw - right.Y.Raw;
            long dz = (long)left.Z.Raw - right.Z.Raw;
            return (UInt128)((System.Int128)dx * dx + (System.Int128)dy * dy + (System.Int128)dz * dz);
        }

        /// <summary>
        /// Sums in long so the sum cannot overflow; the arithmetic shift rounds toward negative
        /// infinity, so raw -3 and 0 give -2.
        /// </summary>
        private static FixVec3 Midpoint(FixVec3 left, FixVec3 right)
        {
            return new FixVec3(
                Fixed32.FromRaw((int)(((long)left.X.Raw + right.X.Raw) >> 1)),
                Fixed32.FromRaw((int)(((long)left.Y.Raw + right.Y.Raw) >> 1)),
                Fixed32.FromRaw((int)(((long)left.Z.Raw + right.Z.Raw) >> 1)));
        }

        /// <summary>
        /// (point - origin) dot direction from raw components in Int128. For a unit direction this
        /// is a raw distance times Fixed32.One.Raw, positive on the side the direction points to.
        /// </summary>
        private static System.Int128 DirectionValue(FixVec3 point, FixVec3 origin, FixVec3 direction)
        {
            return ((System.Int128)point.X.Raw - origin.X.Raw) * direction.X.Raw +
                ((System.Int128)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
                ((System.Int128)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;
        }

        /// <summary>
        /// Solves the 2x2 Gram system of the face axes for the raw coordinates of point -
        /// faceCenter along U and V, so the axes need not be exactly orthogonal or unit. The
        /// component along the normal drops out. Coordinates are clamped to the half extents and
        /// recomposed, keeping the result in the face rectangle. Example: orthogonal axes of raw
        /// length Fixed32.One.Raw make uRaw equal to the raw U offset.
        /// </summary>
        private static FixVec3 PointOnReferenceFace(
            FixVec3 point,
            FixVec3 faceCenter,
            FixVec3 axisU,
            FixVec3 axisV,
            Fixed32 extentU,
            Fixed32 extentV,
            FixVec3 faceNormal,
            System.Int128 separationNumerator)
        {
            System.Int128 uu = DotNumerator(axisU, axisU);
            System.Int128 uv = DotNumerator(axisU, axisV);
            System.Int128 vv = DotNumerator(axisV, axisV);
            System.Int128 determinant = uu * vv - uv * uv;
            // Parallel or zero axes give no 2D frame, so the point is projected onto the plane
            // instead, without clamping.
            if (determinant <= 0)
                return ProjectToPlane(point, faceNormal, separationNumerator);

            System.Int128 localU = DotDeltaNumerator(point, faceCenter, axisU);
            System.Int128 localV = DotDeltaNumerator(point, faceCenter, axisV);
            System.Int128 uRaw = (localU * vv - localV * uv) * Fixed32.One.Raw / determinant;
            System.Int128 vRaw = (localV * uu - localU * uv) * Fixed32.One.Raw / determinant;
            uRaw = Clamp(uRaw, -extentU.Raw, extentU.Raw);
            vRaw = Clamp(vRaw, -extentV.Raw, extentV.Raw);
            return new FixVec3(
                Fixed32.FromRaw(ComposeFaceRaw(faceCenter.X.Raw, axisU.X.Raw, axisV.X.Raw, uRaw, vRaw)),
                Fixed32.FromRaw(ComposeFaceRaw(faceCenter.Y.Raw, axisU.Y.Raw, axisV.Y.Raw, uRaw, vRaw)),
                Fixed32.FromRaw(ComposeFaceRaw(faceCenter.Z.Raw, axisU.Z.Raw, axisV.Z.Raw, uRaw, vRaw)));
        }

        private static FixVec3 ProjectToPlane(FixVec3 point, FixVec3 planeNormal, System.Int128 separationNumerator)
        {
            System.Int128 lengthSquared = DotNumerator(planeNormal, planeNormal);
            return new FixVec3(
                Fixed32.FromRaw(ProjectRaw(point.X.Raw, planeNormal.X.Raw, separationNumerator, lengthSquared)),
                Fixed32.FromRaw(ProjectRaw(point.Y.Raw, planeNormal.Y.Raw, separationNumerator, lengthSquared)),
                Fixed32.FromRaw(ProjectRaw(point.Z.Raw, planeNormal.Z.Raw, separationNumerator, lengthSquared)));
        }

        /// <summary>
        /// Dot of raw components in Int128; the result carries the square of the raw scale.
        /// </summary>
        private static System.Int128 DotNumerator(FixVec3 left, FixVec3 right)
        {
            return (System.Int128)left.X.Raw * right.X.Raw +
                (System.Int128)left.Y.Raw * right.Y.Raw +
                (System.Int128)left.Z.Raw * right.Z.Raw;
        }

        /// <summary>
        /// Same sum as DirectionValue, used here for face-local coordinates.
        /// </summary>
        private static System.Int128 DotDeltaNumerator(FixVec3 point, FixVec3 origin, FixVec3 direction)
        {
            return ((System.Int128)point.X.Raw - origin.X.Raw) * direction.X.Raw +
                ((System.Int128)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
                ((System.Int128)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;
        }

        private static System.Int128 Clamp(System.Int128 value, int minimum, int maximum)
        {
            return value < minimum ? minimum : value > maximum ? maximum : value;
        }

        /// <summary>
        /// Computes center + (axisU * uRaw + axisV * vRaw) / Fixed32.One.Raw, saturated to int
        /// rather than failing.
        /// </summary>
        private static int ComposeFaceRaw(int center, int axisU, int axisV, System.Int128 uRaw, System.Int128 vRaw)
        {
            System.Int128 value = center + (((System.Int128)axisU * uRaw + (System.Int128)axisV * vRaw) / Fixed32.One.Raw);
            return value > int.MaxValue ? int.MaxValue : value < int.MinValue ? int.MinValue : (int)value;
        }

        /// <summary>
        /// Saturating form of TryProjectRaw.
        /// </summary>
        private static int ProjectRaw(
            int point,
            int normal,
            System.Int128 separation,
            System.Int128 lengthSquared)
        {
            System.Int128 value = point - ((System.Int128)normal * separation) / lengthSquared;
            return value > int.MaxValue ? int.MaxValue : value < int.MinValue ? int.MinValue : (int)value;
        }

        /// <summary>
        /// Swaps the span references only; no elements are copied.
        /// </summary>
        private static void Swap(ref Span<ClipVertex> left, ref Span<ClipVertex> right)
        {
            Span<ClipVertex> value = left;
            left = right;
            right = value;
        }
    }
}
