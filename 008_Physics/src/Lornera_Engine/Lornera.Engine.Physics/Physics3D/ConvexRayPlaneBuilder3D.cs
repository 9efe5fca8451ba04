/*
 * Builds a canonical convex polyhedron from fixed-point points, using exact integer arithmetic for
 * every plane test. Prepare sorts and deduplicates the points, then tests every point triple to
 * find the supporting planes. It sorts those planes and passes them to BuildContactTopology, which
 * turns each plane into a wound loop of corner indices, derives one shared sorted edge table and
 * checks that the result is a single closed convex solid. The returned HullTopology3D bundles
 * vertices, planes, faces, edges, per-vertex feature ids and a content hash. Any inconsistency
 * raises an ArgumentException that names source.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// One hull face: PlaneIndex equals the face's position in the sorted plane array, VertexIndices is
/// the corner loop starting at its lowest vertex index, and EdgeIndices[i] is the edge from corner
/// i to corner i+1.
/// </summary>
internal readonly struct ConvexFace3D
{
    public readonly int PlaneIndex;
    public readonly int[] VertexIndices;
    public readonly int[] EdgeIndices;

    public ConvexFace3D(int planeIndex, int[] vertexIndices, int[] edgeIndices)
    {
        PlaneIndex = planeIndex;
        VertexIndices = vertexIndices;
        EdgeIndices = edgeIndices;
    }
}

/// <summary>
/// Output of ConvexRayPlaneBuilder3D.Prepare. Vertices are the sorted unique input points, so a
/// vertex may appear here without being a corner of any face.
/// </summary>
internal readonly struct HullTopology3D
{
    public readonly FixVec3[] Vertices;
    public readonly ConvexPlane3D[] Planes;
    public readonly ConvexFace3D[] Faces;
    public readonly ConvexEdge3D[] Edges;
    /// <summary>
    /// Holds -1 for vertices on no face loop; every other vertex gets consecutive ordinals 0, 1, 2…
    /// in vertex order.
    /// </summary>
    public readonly int[] VertexFeatureIndices;
    public readonly int BoundaryVertexCount;
    /// <summary>
    /// Hashed from the sorted, deduplicated vertices, so reordering or duplicating input points
    /// gives the same value.
    /// </summary>
    public readonly ulong ContentHash;

    public HullTopology3D(
        FixVec3[] vertices,
        ConvexPlane3D[] planes,
        ConvexFace3D[] faces,
        ConvexEdge3D[] edges,
        int[] vertexFeatureIndices,
        ulong contentHash)
    {
        Vertices = vertices;
        Planes = planes;
        Faces = faces;
        Edges = edges;
        VertexFeatureIndices = vertexFeatureIndices;
        int boundaryCount = 0;
        for (int i = 0; i < vertexFeatureIndices.Length; i++)
            if (vertexFeatureIndices[i] >= 0) boundaryCount++;
        BoundaryVertexCount = boundaryCount;
        ContentHash = contentHash;
    }

    /// <summary>
    /// Binary search that relies on Edges being strictly ascending, which Prepare validates. It
    /// returns -1 for a self-edge or an absent pair.
    /// </summary>
    public int FindEdge(int vertexA, int vertexB)
    {
        if (vertexA == vertexB) return -1;
        var target = new ConvexEdge3D(vertexA, vertexB);
        int lo = 0, hi = Edges.Length - 1;
        while (lo <= hi)
        {
            int middle = lo + ((hi - lo) >> 1);
            int comparison = Edges[middle].CompareTo(target);
            if (comparison == 0) return middle;
            if (comparison < 0) lo = middle + 1; else hi = middle - 1;
        }
        return -1;
    }
}

/// <summary>Deterministic construction of a convex 3-D hull from explicit local vertices.</summary>
internal static class ConvexRayPlaneBuilder3D
{
    /// <summary>
    /// The face and edge caps are the Euler bounds for 64 vertices: 2·64−4 = 124 faces and 3·64−6 =
    /// 186 edges.
    /// </summary>
    internal const int MaxVertices = 64;
    internal const int MaxFaces = 124;
    internal const int MaxEdges = 186;

    /// <summary>
    /// A support vertex projected onto two axes of its plane, keeping its index into the vertex
    /// array.
    /// </summary>
    private readonly struct ProjectedVertex
    {
        public readonly int U;
        public readonly int V;
        public readonly int VertexIndex;

        public ProjectedVertex(int u, int v, int vertexIndex)
        {
            U = u;
            V = v;
            VertexIndex = vertexIndex;
        }
    }

    /// <summary>
    /// Orders projected points by U, then V, then vertex index, which is the lexicographic order
    /// the monotone-chain hull needs; the index makes the order total.
    /// </summary>
    private sealed class ProjectedVertexComparer : IComparer<ProjectedVertex>
    {
        public static readonly ProjectedVertexComparer Instance = new();

        public int Compare(ProjectedVertex left, ProjectedVertex right)
        {
            int comparison = left.U.CompareTo(right.U);
            if (comparison != 0) return comparison;
            comparison = left.V.CompareTo(right.V);
            return comparison != 0 ? comparison : left.VertexIndex.CompareTo(right.VertexIndex);
        }
    }

    /// <summary>
    /// Cost is cubic in the unique point count for the triples, times a linear sign scan for each
    /// triple; the 64-point cap bounds this.
    /// </summary>
    public static HullTopology3D Prepare(FixVec3[] source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));
        if (source.Length < 4 || source.Length > MaxVertices)
            throw new ArgumentException($"A convex hull requires 4..{MaxVertices} vertices.", nameof(source));

        // Works on a copy so the caller's array is never reordered.
        FixVec3[] sorted = (FixVec3[])source.Clone();
        Array.Sort(sorted, FixVec3RawComparer.Instance);
        // Sorting makes duplicates adjacent, so compaction needs a single pass; the earlier length
        // check guarantees at least one element.
        int uniqueCount = CompactUnique(sorted);
        if (uniqueCount < 4) throw new ArgumentException("A convex hull requires at least four unique vertices.", nameof(source));
        var vertices = new FixVec3[uniqueCount];
        Array.Copy(sorted, vertices, uniqueCount);
        var planes = new List<ConvexPlane3D>();
        // Every unordered triple a<b<c is visited exactly once; the plane through it is kept only
        // if all other points lie on one side.
        for (int ia = 0; ia < uniqueCount - 2; ia++)
        {
            FixVec3 a = sorted[ia];
            for (int ib = ia + 1; ib < uniqueCount - 1; ib++)
            {
                FixVec3 b = sorted[ib];
                Int128 abX = (Int128)b.X.Raw - a.X.Raw;
                Int128 abY = (Int128)b.Y.Raw - a.Y.Raw;
                Int128 abZ = (Int128)b.Z.Raw - a.Z.Raw;
                for (int ic = ib + 1; ic < uniqueCount; ic++)
                {
                    FixVec3 c = sorted[ic];
                    Int128 acX = (Int128)c.X.Raw - a.X.Raw;
                    Int128 acY = (Int128)c.Y.Raw - a.Y.Raw;
                    Int128 acZ = (Int128)c.Z.Raw - a.Z.Raw;
                    Int128 normalX = abY * acZ - abZ * acY;
                    Int128 normalY = abZ * acX - abX * acZ;
                    Int128 normalZ = abX * acY - abY * acX;
                    // A zero cross product means the three points are collinear and define no
                    // plane.
                    if (normalX == 0 && normalY == 0 && normalZ == 0) continue;

                    bool hasPositive = false;
                    bool hasNegative = false;
                    // The scan stops as soon as points are found on both sides, since the plane is
                    // then known to cut through the hull.
                    for (int vertexIndex = 0; vertexIndex < uniqueCount; vertexIndex++)
                    {
                        Int128 distance = SignedDistance(sorted[vertexIndex], a, normalX, normalY, normalZ);
                        hasPositive |= distance > 0;
                        hasNegative |= distance < 0;
                        if (hasPositive && hasNegative) break;
                    }
                    // Points on both sides means the plane is not a supporting plane; no side at
                    // all means every point is coplanar.
                    if (hasPositive && hasNegative || (!hasPositive && !hasNegative)) continue;
                    // After this flip every point satisfies n·(p−a) ≤ 0, so the normal points
                    // outward and offset is the maximum of n·p.
                    if (hasPositive) { normalX = -normalX; normalY = -normalY; normalZ = -normalZ; }
                    // Dividing by the GCD makes every triple on one face yield identical integers,
                    // e.g. (2,4,−6) and (−3,−6,9) after flipping both reduce to (1,2,−3). The
                    // normal is nonzero here, so the divisor is at least 1.
                    UInt128 divisor = GreatestCommonDivisor(GreatestCommonDivisor(Magnitude(normalX), Magnitude(normalY)), Magnitude(normalZ));
                    normalX /= (Int128)divisor; normalY /= (Int128)divisor; normalZ /= (Int128)divisor;
                    Int128 offset = normalX * a.X.Raw + normalY * a.Y.Raw + normalZ * a.Z.Raw;
                    // Also stores an approximate unit normal in Fixed32 raw units next to the
                    // exact integer one.
                    Normalize(normalX, normalY, normalZ, out int nx, out int ny, out int nz);
                    var plane = new ConvexPlane3D(normalX, normalY, normalZ, offset, nx, ny, nz);
                    // Linear duplicate check: a face with k coplanar corners is found by many
                    // triples but kept once.
                    if (!planes.Contains(plane)) planes.Add(plane);
                }
            }
        }

        // A solid needs at least four faces; fewer means the points are flat.
        if (planes.Count < 4) throw new ArgumentException("Convex hull vertices must enclose a three-dimensional volume.", nameof(source));
        if (planes.Count > MaxFaces) throw InvalidTopology($"has {planes.Count} faces, exceeding the {MaxFaces}-face bound");
        // Faces are indexed in this sorted plane order, which makes the topology independent of
        // input point order.
        planes.Sort();
        var sortedPlanes = planes.ToArray();
        ConvexFace3D[] faces = BuildContactTopology(vertices, sortedPlanes, out ConvexEdge3D[] edges, out int[] vertexFeatureIndices);
        return new HullTopology3D(vertices, sortedPlanes, faces, edges, vertexFeatureIndices, ContentHash(vertices));
    }

    /// <summary>
    /// Builds per-face loops, a deduplicated edge table and per-vertex feature ids, and rejects
    /// anything that is not one closed convex polyhedron.
    /// </summary>
    private static ConvexFace3D[] BuildContactTopology(
        FixVec3[] vertices,
        ConvexPlane3D[] planes,
        out ConvexEdge3D[] edges,
        out int[] vertexFeatureIndices)
    {
        var loops = new int[planes.Length][];
        // Capacity is only a starting size: each face contributes one entry per side, and shared
        // sides appear twice before compaction.
        var edgeBuffer = new List<ConvexEdge3D>(Math.Min(MaxEdges, planes.Length * 4));
        for (int faceIndex = 0; faceIndex < planes.Length; faceIndex++)
        {
            int[] loop = BuildFaceLoop(vertices, planes[faceIndex]);
            ValidateFaceLoop(vertices, planes[faceIndex], loop);
            loops[faceIndex] = loop;
            for (int i = 0; i < loop.Length; i++)
                edgeBuffer.Add(new ConvexEdge3D(loop[i], loop[(i + 1) % loop.Length]));
        }

        // Sorting brings the two copies of each shared edge together, so compaction leaves one
        // entry per edge in ascending order.
        edgeBuffer.Sort();
        int uniqueEdges = CompactUniqueEdges(edgeBuffer);
        // Six is the edge count of a tetrahedron, the smallest closed convex solid.
        if (uniqueEdges < 6 || uniqueEdges > MaxEdges)
            throw InvalidTopology($"has {uniqueEdges} edges, outside the supported 6..{MaxEdges} range");
        edges = new ConvexEdge3D[uniqueEdges];
        for (int i = 0; i < uniqueEdges; i++) edges[i] = edgeBuffer[i];

        var faces = new ConvexFace3D[planes.Length];
        var incidence = new int[edges.Length];
        var vertexSeen = new bool[vertices.Length];
        for (int faceIndex = 0; faceIndex < planes.Length; faceIndex++)
        {
            int[] loop = loops[faceIndex];
            var faceEdges = new int[loop.Length];
            for (int i = 0; i < loop.Length; i++)
            {
                int a = loop[i];
                int b = loop[(i + 1) % loop.Length];
                // Binary search works because edges is sorted; any miss means the compacted table
                // disagrees with a face side.
                int edgeIndex = FindEdge(edges, new ConvexEdge3D(a, b));
                if (edgeIndex < 0) throw InvalidTopology("contains a face side missing from the canonical edge table");
                faceEdges[i] = edgeIndex;
                incidence[edgeIndex]++;
                vertexSeen[a] = true;
            }
            faces[faceIndex] = new ConvexFace3D(faceIndex, loop, faceEdges);
        }
        // On a closed convex surface each edge borders exactly two faces; any other count means an
        // open or non-manifold shell.
        for (int edgeIndex = 0; edgeIndex < incidence.Length; edgeIndex++)
            if (incidence[edgeIndex] != 2) throw InvalidTopology($"edge {edgeIndex} belongs to {incidence[edgeIndex]} faces instead of exactly two");

        int boundaryVertices = 0;
        for (int i = 0; i < vertexSeen.Length; i++) if (vertexSeen[i]) boundaryVertices++;
        // Euler's formula V−E+F = 2 must hold; e.g. a cube gives 8−12+6 = 2. The E and F limits
        // are the bounds for a convex polyhedron with V corners.
        if (boundaryVertices < 4 || edges.Length > boundaryVertices * 3 - 6 || faces.Length > boundaryVertices * 2 - 4 ||
            boundaryVertices - edges.Length + faces.Length != 2)
            throw InvalidTopology("does not form one closed convex polyhedron");

        // Points strictly inside the hull, or inside a face or on an edge without being a corner,
        // get −1.
        vertexFeatureIndices = new int[vertices.Length];
        int boundaryOrdinal = 0;
        for (int i = 0; i < vertices.Length; i++)
            vertexFeatureIndices[i] = vertexSeen[i] ? boundaryOrdinal++ : -1;
        ValidateCanonicalTopology(vertices, planes, faces, edges, vertexFeatureIndices);
        return faces;
    }

    /// <summary>
    /// Returns the corners of the plane's face in winding order, with the lowest vertex index
    /// first.
    /// </summary>
    private static int[] BuildFaceLoop(FixVec3[] vertices, ConvexPlane3D plane)
    {
        // Projecting away the axis where the normal is largest keeps distinct points on the plane
        // distinct in 2-D.
        int dominantAxis = DominantAxis(plane);
        int supportCount = 0;
        for (int i = 0; i < vertices.Length; i++)
        {
            Int128 value = PlaneValue(plane, vertices[i]);
            // Because offset is the maximum of n·p over all points, a larger value would mean the
            // plane does not support the hull.
            if (value > plane.Offset) throw InvalidTopology("contains a vertex outside a supporting plane");
            if (value == plane.Offset) supportCount++;
        }
        if (supportCount < 3)
            throw InvalidTopology("contains a supporting plane with fewer than three vertices");
        var projected = new ProjectedVertex[supportCount];
        int write = 0;
        for (int i = 0; i < vertices.Length; i++)
            if (PlaneValue(plane, vertices[i]) == plane.Offset)
            {
                Project(vertices[i], dominantAxis, out int u, out int v);
                projected[write++] = new ProjectedVertex(u, v, i);
            }
        // Andrew's monotone chain requires the points sorted by U and then V.
        Array.Sort(projected, ProjectedVertexComparer.Instance);
        int[] loop = MonotoneHull(projected);
        // The projected turn equals the dominant-axis component of the 3-D cross product, so
        // reversing when that component of the normal is negative keeps the loop counter-clockwise
        // when seen from outside.
        if (Component(plane, dominantAxis) < 0) Array.Reverse(loop);
        return RotateToLowestVertex(loop);
    }

    /// <summary>
    /// Builds the lower chain and then the upper chain. Popping on a cross product ≤ 0 drops
    /// collinear points, so only strict corners remain.
    /// </summary>
    private static int[] MonotoneHull(ProjectedVertex[] points)
    {
        var ring = new ProjectedVertex[points.Length * 2];
        int size = 0;
        for (int i = 0; i < points.Length; i++)
        {
            while (size >= 2 && ProjectedCross(ring[size - 2], ring[size - 1], points[i]) <= 0) size--;
            ring[size++] = points[i];
        }
        // The upper chain may not pop below this mark, which keeps the finished lower chain
        // intact.
        int lowerSize = size + 1;
        for (int i = points.Length - 2; i >= 0; i--)
        {
            while (size >= lowerSize && ProjectedCross(ring[size - 2], ring[size - 1], points[i]) <= 0) size--;
            ring[size++] = points[i];
        }
        size--; // The first point intentionally repeats as the terminal point.
        if (size < 3) throw InvalidTopology("contains a degenerate projected face");
        var loop = new int[size];
        for (int i = 0; i < size; i++) loop[i] = ring[i].VertexIndex;
        return loop;
    }

    /// <summary>
    /// Rotates the loop while keeping its cyclic order, e.g. [5,2,7] becomes [2,7,5], so each face
    /// has one canonical form.
    /// </summary>
    private static int[] RotateToLowestVertex(int[] loop)
    {
        int lowest = 0;
        for (int i = 1; i < loop.Length; i++)
            if (loop[i] < loop[lowest]) lowest = i;
        if (lowest == 0) return loop;
        var rotated = new int[loop.Length];
        for (int i = 0; i < loop.Length; i++) rotated[i] = loop[(lowest + i) % loop.Length];
        return rotated;
    }

    /// <summary>
    /// Re-checks a built loop: indices in range, canonically rotated, no repeats, every corner on
    /// the plane, and every turn strictly convex and wound to match the outward normal.
    /// </summary>
    private static void ValidateFaceLoop(FixVec3[] vertices, ConvexPlane3D plane, int[] loop)
    {
        if (loop.Length < 3 || loop.Length > MaxVertices)
            throw InvalidTopology($"contains a face loop with {loop.Length} vertices");
        int dominantAxis = DominantAxis(plane);
        bool outwardPositive = Component(plane, dominantAxis) > 0;
        for (int i = 0; i < loop.Length; i++)
        {
            int vertexIndex = loop[i];
            if ((uint)vertexIndex >= (uint)vertices.Length) throw InvalidTopology("contains an out-of-range face vertex id");
            // Together with the duplicate check, this requires loop[0] to be the smallest index.
            if (i > 0 && vertexIndex < loop[0]) throw InvalidTopology("contains a face loop that is not canonically rotated");
            for (int previous = 0; previous < i; previous++) if (loop[previous] == vertexIndex) throw InvalidTopology("contains a duplicate vertex in one face loop");
            if (PlaneValue(plane, vertices[vertexIndex]) != plane.Offset) throw InvalidTopology("contains a face vertex outside its plane");
            FixVec3 previousVertex = vertices[loop[(i + loop.Length - 1) % loop.Length]];
            FixVec3 current = vertices[vertexIndex];
            FixVec3 next = vertices[loop[(i + 1) % loop.Length]];
            // A zero turn means three collinear corners, and the wrong sign means a reflex corner
            // or inward winding.
            Int128 turn = ProjectedCross(previousVertex, current, next, dominantAxis);
            if (turn == 0 || (turn > 0) != outwardPositive)
                throw InvalidTopology("contains a collinear, non-convex, or inward-wound face side");
        }
    }

    /// <summary>
    /// Final consistency pass over the assembled tables before they leave the builder.
    /// </summary>
    private static void ValidateCanonicalTopology(
        FixVec3[] vertices,
        ConvexPlane3D[] planes,
        ConvexFace3D[] faces,
        ConvexEdge3D[] edges,
        int[] vertexFeatureIndices)
    {
        if (faces.Length != planes.Length) throw InvalidTopology("does not align faces one-for-one with sorted planes");
        if (vertexFeatureIndices.Length != vertices.Length) throw InvalidTopology("contains a mis-sized boundary-vertex feature table");
        int boundaryVertexCount = 0;
        for (int i = 0; i < vertexFeatureIndices.Length; i++)
        {
            int boundaryIndex = vertexFeatureIndices[i];
            // Because of &&, the counter advances only for boundary vertices, so their ids must be
            // exactly 0, 1, 2… in vertex order.
            if (boundaryIndex >= 0 && boundaryIndex != boundaryVertexCount++) throw InvalidTopology("contains non-canonical boundary-vertex feature ids");
        }
        for (int faceIndex = 0; faceIndex < faces.Length; faceIndex++)
        {
            ConvexFace3D face = faces[faceIndex];
            if (face.PlaneIndex != faceIndex || face.VertexIndices.Length != face.EdgeIndices.Length)
                throw InvalidTopology("contains a misaligned face record");
            for (int side = 0; side < face.VertexIndices.Length; side++)
            {
                if (vertexFeatureIndices[face.VertexIndices[side]] < 0)
                    throw InvalidTopology("contains an unindexed boundary vertex");
                int edgeIndex = face.EdgeIndices[side];
                if ((uint)edgeIndex >= (uint)edges.Length) throw InvalidTopology("contains an out-of-range face edge id");
                var expected = new ConvexEdge3D(face.VertexIndices[side], face.VertexIndices[(side + 1) % face.VertexIndices.Length]);
                if (!edges[edgeIndex].Equals(expected)) throw InvalidTopology("contains a face edge id that does not match its side");
            }
        }
        for (int i = 0; i < edges.Length; i++)
        {
            ConvexEdge3D edge = edges[i];
            // Each stored edge must have VertexA < VertexB, and the table must be strictly
            // ascending so FindEdge's binary search is valid.
            if ((uint)edge.VertexA >= (uint)vertices.Length || (uint)edge.VertexB >= (uint)vertices.Length ||
                edge.VertexA >= edge.VertexB || i > 0 && edges[i - 1].CompareTo(edge) >= 0)
                throw InvalidTopology("contains a non-canonical edge table");
        }
    }

    /// <summary>
    /// In-place dedup of a sorted list. Entries at or after the returned count are stale, and an
    /// empty list returns 0.
    /// </summary>
    private static int CompactUniqueEdges(List<ConvexEdge3D> values)
    {
        if (values.Count == 0) return 0;
        int write = 1;
        for (int read = 1; read < values.Count; read++)
            if (!values[read].Equals(values[write - 1])) values[write++] = values[read];
        return write;
    }

    private static int FindEdge(ConvexEdge3D[] edges, ConvexEdge3D target)
    {
        int lo = 0, hi = edges.Length - 1;
        while (lo <= hi)
        {
            int middle = lo + ((hi - lo) >> 1);
            int comparison = edges[middle].CompareTo(target);
            if (comparison == 0) return middle;
            if (comparison < 0) lo = middle + 1; else hi = middle - 1;
        }
        return -1;
    }

    /// <summary>
    /// On ties the lower axis wins, because later axes replace it only when strictly larger.
    /// </summary>
    private static int DominantAxis(ConvexPlane3D plane)
    {
        int axis = 0;
        UInt128 largest = Magnitude(plane.X);
        UInt128 y = Magnitude(plane.Y);
        UInt128 z = Magnitude(plane.Z);
        if (y > largest) { axis = 1; largest = y; }
        if (z > largest) axis = 2;
        return axis;
    }

    private static Int128 Component(ConvexPlane3D plane, int axis) => axis == 0 ? plane.X : axis == 1 ? plane.Y : plane.Z;

    /// <summary>
    /// Exact n·p in Int128; it equals plane.Offset exactly when the point lies on the plane.
    /// </summary>
    private static Int128 PlaneValue(ConvexPlane3D plane, FixVec3 vertex) =>
        plane.X * vertex.X.Raw + plane.Y * vertex.Y.Raw + plane.Z * vertex.Z.Raw;

    /// <summary>
    /// Keeps the two remaining axes in cyclic order (Y,Z), (Z,X), (X,Y), so a projected turn has
    /// the sign of the matching normal component.
    /// </summary>
    private static void Project(FixVec3 vertex, int dominantAxis, out int u, out int v)
    {
        if (dominantAxis == 0) { u = vertex.Y.Raw; v = vertex.Z.Raw; }
        else if (dominantAxis == 1) { u = vertex.Z.Raw; v = vertex.X.Raw; }
        else { u = vertex.X.Raw; v = vertex.Y.Raw; }
    }

    private static Int128 ProjectedCross(FixVec3 origin, FixVec3 first, FixVec3 second, int dominantAxis)
    {
        Project(origin, dominantAxis, out int originU, out int originV);
        Project(first, dominantAxis, out int firstU, out int firstV);
        Project(second, dominantAxis, out int secondU, out int secondV);
        // Coordinates are widened to long before subtracting so raw int differences cannot
        // overflow, and the products are formed in Int128.
        return (Int128)((long)firstU - originU) * ((long)secondV - originV) -
               (Int128)((long)firstV - originV) * ((long)secondU - originU);
    }

    private static Int128 ProjectedCross(ProjectedVertex origin, ProjectedVertex first, ProjectedVertex second) =>
        (Int128)((long)first.U - origin.U) * ((long)second.V - origin.V) -
        (Int128)((long)first.V - origin.V) * ((long)second.U - origin.U);

    /// <summary>
    /// Every topology failure is reported against the source argument of Prepare.
    /// </summary>
    private static ArgumentException InvalidTopology(string detail) => new("Convex hull topology " + detail + ".", "source");

    /// <summary>
    /// Requires values sorted with at least one element, and compacts adjacent duplicates in place.
    /// </summary>
    private static int CompactUnique(FixVec3[] values)
    {
        int write = 1;
        for (int read = 1; read < values.Length; read++)
            if (!values[read].Equals(values[write - 1])) values[write++] = values[read];
        return write;
    }

    /// <summary>
    /// Exact n·(point − planePoint): positive on the normal's side, negative opposite, zero on the
    /// plane.
    /// </summary>
    private static Int128 SignedDistance(FixVec3 point, FixVec3 planePoint, Int128 normalX, Int128 normalY, Int128 normalZ) =>
        normalX * ((long)point.X.Raw - planePoint.X.Raw) +
        normalY * ((long)point.Y.Raw - planePoint.Y.Raw) +
        normalZ * ((long)point.Z.Raw - planePoint.Z.Raw);

    private static UInt128 GreatestCommonDivisor(UInt128 a, UInt128 b)
    {
        while (b != 0) { UInt128 temporary = b; b = a % b; a = temporary; }
        return a;
    }

    /// <summary>
    /// Negating value+1 avoids overflow on Int128.MinValue before adding back the 1.
    /// </summary>
    private static UInt128 Magnitude(Int128 value) => value < 0 ? unchecked((UInt128)(-(value + 1)) + 1) : (UInt128)value;

    /// <summary>
    /// 64-bit FNV-1a over the four little-endian bytes of each raw X, Y and Z, in vertex order.
    /// </summary>
    private static ulong ContentHash(FixVec3[] vertices)
    {
        ulong hash = 14695981039346656037UL;
        for (int i = 0; i < vertices.Length; i++)
        {
            hash = Fold(hash, unchecked((uint)vertices[i].X.Raw), 1099511628211UL);
            hash = Fold(hash, unchecked((uint)vertices[i].Y.Raw), 1099511628211UL);
            hash = Fold(hash, unchecked((uint)vertices[i].Z.Raw), 1099511628211UL);
        }
        return hash;
    }

    private static ulong Fold(ulong hash, uint value, ulong prime)
    {
        hash = unchecked((hash ^ (byte)value) * prime);
        hash = unchecked((hash ^ (byte)(value >> 8)) * prime);
        hash = unchecked((hash ^ (byte)(value >> 16)) * prime);
        return unchecked((hash ^ (byte)(value >> 24)) * prime);
    }

    /// <summary>
    /// Approximates the unit normal in Fixed32 raw units; each component is |c|/length·One, floored
    /// and then signed.
    /// </summary>
    private static void Normalize(Int128 x, Int128 y, Int128 z, out int nx, out int ny, out int nz)
    {
        UInt128 maximum = Magnitude(x);
        UInt128 ny2 = Magnitude(y); if (ny2 > maximum) maximum = ny2;
        UInt128 nz2 = Magnitude(z); if (nz2 > maximum) maximum = nz2;
        int shift = 0;
        // 2^46 caps each component so its square stays below 2^92 and the sum of three squares
        // below 2^94.
        while (maximum > 70368744177664UL) { maximum >>= 1; shift++; }

        long sx = (long)(x >> shift);
        long sy = (long)(y >> shift);
        long sz = (long)(z >> shift);
        UInt128 xx = Square(sx);
        UInt128 yy = Square(sy);
        UInt128 zz = Square(sz);
        UInt128 length2 = xx + yy + zz;
        // Multiplying by One² before dividing by the squared length and taking a square root
        // yields One-scaled results; e.g. (0,0,−3) gives nz = −One.Raw.
        UInt128 unitSquare = (UInt128)Fixed32.One.Raw * (uint)Fixed32.One.Raw;
        nx = SignedComponent(sx, xx, length2, unitSquare);
        ny = SignedComponent(sy, yy, length2, unitSquare);
        nz = SignedComponent(sz, zz, length2, unitSquare);
    }

    private static int SignedComponent(long value, UInt128 componentSquare, UInt128 square, UInt128 unitSquare)
    {
        int magnitude = (int)IntegerSqrt(componentSquare * unitSquare / square);
        return value >= 0 ? magnitude : -magnitude;
    }

    private static UInt128 Square(long value)
    {
        UInt128 magnitude = value < 0 ? unchecked((UInt128)(-(Int128)value)) : (UInt128)value;
        return magnitude * magnitude;
    }

    /// <summary>
    /// Digit-by-digit integer square root that returns the floor, e.g. 10 gives 3, with no floating
    /// point.
    /// </summary>
    private static UInt128 IntegerSqrt(UInt128 value)
    {
        UInt128 n = value;
        UInt128 x0 = 0;
        UInt128 one = (UInt128)1 << 126;
        while (one > n) one >>= 2;
        while (one != 0)
        {
            // On success this digit is set in the root; in both branches x0 is then halved to line
            // up with the next, smaller power of four.
            if (n >= x0 + one) { n -= x0 + one; x0 = (x0 >> 1) + one; }
            else x0 >>= 1;
            one >>= 2;
        }
        return x0;
    }

    /// <summary>Compares points by raw fixed-point component order.</summary>
    private sealed class FixVec3RawComparer : IComparer<FixVec3>
    {
        public static readonly FixVec3RawComparer Instance = new();
        /// <summary>
        /// Lexicographic X, then Y, then Z on raw values, so equal points sort next to each other
        /// for CompactUnique.
        /// </summary>
        public int Compare(FixVec3 left, FixVec3 right)
        {
            int comparison = left.X.Raw.CompareTo(right.X.Raw);
            if (comparison != 0) return comparison;
            comparison = left.Y.Raw.CompareTo(right.Y.Raw);
            return comparison != 0 ? comparison : left.Z.Raw.CompareTo(right.Z.Raw);
        }
    }
}
