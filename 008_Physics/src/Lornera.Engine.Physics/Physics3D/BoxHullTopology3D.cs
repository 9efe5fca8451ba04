/*
 * Builds a convex hull for an axis-aligned box and maps the hull's own vertex, edge and face
 * numbering onto fixed box feature numbers, then uses that map to rewrite contact feature ids.
 * TryCreate lays out the eight corners and hands them to ConvexRayPlaneBuilder3D.Prepare. It
 * checks the result has 8 boundary vertices, 12 edges and 6 faces, and derives each box index from
 * exact coordinates and plane normals. TryRemapManifold later takes a manifold computed against
 * Topology, swaps the box's 12-bit half of every feature id through TryRemapToken, re-sorts the
 * points and rebuilds the manifold. The three feature arrays are filled once and only read
 * afterwards.
 */
namespace Lornera.Engine.Physics.Physics3D;

using Lornera.Engine.Core;

internal readonly struct BoxHullTopology3D
{
    /// <summary>
    /// A token keeps its kind in bits 10 and up and a local index in the low 10 bits; these three
    /// are kinds 1, 2 and 3 shifted left by 10, matching the cases in TryRemapToken.
    /// </summary>
    private const uint VertexToken = 1024u;
    private const uint EdgeToken = 2048u;
    private const uint FaceToken = 3072u;

    /// <summary>
    /// Indexed by the hull's vertex feature number, holding box corner indices 0..7; the edge and
    /// face arrays are indexed by hull edge and face position and hold 0..11 and 0..5.
    /// </summary>
    private readonly byte[] _vertexFeatures;
    private readonly byte[] _edgeFeatures;
    private readonly byte[] _faceFeatures;

    public HullTopology3D Topology { get; }

    private BoxHullTopology3D(
        HullTopology3D topology,
        byte[] vertexFeatures,
        byte[] edgeFeatures,
        byte[] faceFeatures)
    {
        Topology = topology;
        _vertexFeatures = vertexFeatures;
        _edgeFeatures = edgeFeatures;
        _faceFeatures = faceFeatures;
    }

    /// <summary>
    /// Pairs a point with its own penetration, since ManifoldPoint3D carries none, so both move
    /// together through the sort.
    /// </summary>
    private readonly struct RemappedPoint
    {
        public readonly ManifoldPoint3D Point;
        public readonly Fixed32 Penetration;

        public RemappedPoint(ManifoldPoint3D point, Fixed32 penetration)
        {
            Point = point;
            Penetration = penetration;
        }
    }

    /// <summary>
    /// Cooks a box of the given half extents as a convex hull and records, for every hull
    /// vertex, edge and face, the box feature index it stands for (vertex = sign bits,
    /// edge = axis * 4 + sign bits, face = axis * 2 + sign), so hull manifolds can carry
    /// the same feature ids as the box manifold.
    /// </summary>
    public static bool TryCreate(FixVec3 halfExtents, out BoxHullTopology3D topology)
    {
        topology = default;
        // Zero or negative extents are rejected up front, so every later TrySign comparison has a
        // strictly positive half.
        if (halfExtents.X.Raw <= 0 || halfExtents.Y.Raw <= 0 || halfExtents.Z.Raw <= 0)
        {
            return false;
        }

        var corners = new FixVec3[8];
        // Bits 0, 1 and 2 of i pick the positive side on X, Y and Z; for example i = 6 gives (-hx,
        // +hy, +hz), and TryBoxVertexIndex uses the same bit layout.
        for (int i = 0; i < 8; i++)
        {
            if (!TrySigned(halfExtents.X.Raw, (i & 1) != 0 ? 1 : -1, out int x)
                || !TrySigned(halfExtents.Y.Raw, (i & 2) != 0 ? 1 : -1, out int y)
                || !TrySigned(halfExtents.Z.Raw, (i & 4) != 0 ? 1 : -1, out int z))
            {
                return false;
            }

            corners[i] = RawVector(x, y, z);
        }

        HullTopology3D hull = ConvexRayPlaneBuilder3D.Prepare(corners);
        // Any shape other than an exact box fails here, so the loops below can rely on the counts
        // 8, 12 and 6.
        if (hull.BoundaryVertexCount != 8 || hull.Edges.Length != 12 || hull.Faces.Length != 6)
        {
            return false;
        }

        var vertexFeatures = new byte[8];
        for (int i = 0; i < hull.Vertices.Length; i++)
        {
            int feature = hull.VertexFeatureIndices[i];
            // A vertex with no feature number, or one not lying exactly on a corner, aborts
            // creation instead of leaving a gap in the map.
            if (feature < 0 || !TryBoxVertexIndex(hull.Vertices[i], halfExtents, out int index))
            {
                return false;
            }

            vertexFeatures[feature] = (byte)index;
        }

        var edgeFeatures = new byte[hull.Edges.Length];
        for (int i = 0; i < hull.Edges.Length; i++)
        {
            ConvexEdge3D edge = hull.Edges[i];
            if (!TryBoxEdgeIndex(hull.Vertices[edge.VertexA], hull.Vertices[edge.VertexB], halfExtents, out int index))
            {
                return false;
            }

            edgeFeatures[i] = (byte)index;
        }

        var faceFeatures = new byte[hull.Faces.Length];
        for (int i = 0; i < hull.Faces.Length; i++)
        {
            // The face index comes only from the face's plane normal, which must be a unit axis.
            if (!TryBoxFaceIndex(hull.Planes[hull.Faces[i].PlaneIndex], out int index))
            {
                return false;
            }

            faceFeatures[i] = (byte)index;
        }

        topology = new BoxHullTopology3D(hull, vertexFeatures, edgeFeatures, faceFeatures);
        return true;
    }

    /// <summary>
    /// Rewrites the box half of every feature id in a manifold built against <see cref="Topology"/>
    /// into box feature tokens, then restores ascending feature order.
    /// </summary>
    public bool TryRemapManifold(in ContactManifold3D source, bool boxIsA, out ContactManifold3D manifold)
    {
        manifold = default;
        // Manifolds hold at most four points; an empty or larger count is refused.
        if (source.Count < 1 || source.Count > 4)
        {
            return false;
        }

        Span<RemappedPoint> points = stackalloc RemappedPoint[4];
        for (int i = 0; i < source.Count; i++)
        {
            ManifoldPoint3D point = source.GetPoint(i);
            // The box's token sits in bits 0..11 when it is body A and in bits 12..23 when it is
            // body B; the other body's half is left as it is.
            int shift = boxIsA ? 0 : 12;
            if (point.FeatureId == 0u)
            {
                // A point without a stable feature stays without one (never warm-started).
                points[i] = new RemappedPoint(point, source.GetPenetration(i));
                continue;
            }

            if (!TryRemapToken((point.FeatureId >> shift) & 0xFFFu, out uint boxToken))
            {
                return false;
            }

            // Clears only the box's 12 bits, then writes the remapped token into them.
            uint feature = (point.FeatureId & ~(0xFFFu << shift)) | (boxToken << shift);
            points[i] = new RemappedPoint(new ManifoldPoint3D(point.PointA, point.PointB, feature), source.GetPenetration(i));
        }

        // Insertion sort by feature id, stable for equal keys, so points with id 0 come first in
        // their original order.
        for (int i = 1; i < source.Count; i++)
        {
            RemappedPoint key = points[i];
            int j = i - 1;
            while (j >= 0 && points[j].Point.FeatureId > key.Point.FeatureId)
            {
                points[j + 1] = points[j];
                j--;
            }

            points[j + 1] = key;
        }

        // After sorting, equal ids sit next to each other, so one pass finds two points claiming
        // the same nonzero feature and the remap is refused; repeated zero ids are allowed.
        for (int i = 1; i < source.Count; i++)
        {
            if (points[i].Point.FeatureId != 0u && points[i].Point.FeatureId == points[i - 1].Point.FeatureId)
            {
                return false;
            }
        }

        // One or two points keep each point's own penetration; for three or four the public
        // constructor stores source.Penetration for every point, and slot 3 is default when only
        // three are used.
        manifold = source.Count switch
        {
            1 => ContactManifold3D.PersistentSingle(source.Normal, source.Penetration, points[0].Point, points[0].Penetration),
            2 => ContactManifold3D.TwoPoint(source.Normal, source.Penetration,
                points[0].Point, points[0].Penetration, points[1].Point, points[1].Penetration),
            _ => new ContactManifold3D(source.Normal, source.Penetration, source.Count,
                points[0].Point, points[1].Point, points[2].Point,
                source.Count > 3 ? points[3].Point : default),
        };
        return true;
    }

    private bool TryRemapToken(uint token, out uint remapped)
    {
        // An unknown kind or an index past the matching array falls through to failure with
        // remapped set to 0.
        int localIndex = (int)(token & 1023u);

        switch (token >> 10)
        {
            case 1:
                if ((uint)localIndex < _vertexFeatures.Length)
                {
                    remapped = VertexToken | _vertexFeatures[localIndex];
                    return true;
                }

                break;
            case 2:
                if ((uint)localIndex < _edgeFeatures.Length)
                {
                    remapped = EdgeToken | _edgeFeatures[localIndex];
                    return true;
                }

                break;
            case 3:
                if ((uint)localIndex < _faceFeatures.Length)
                {
                    remapped = FaceToken | _faceFeatures[localIndex];
                    return true;
                }

                break;
        }

        remapped = 0;
        return false;
    }

    /// <summary>
    /// Each coordinate must equal exactly plus or minus the matching half extent; positive sides
    /// set bits 1, 2 and 4, giving a corner index 0..7.
    /// </summary>
    private static bool TryBoxVertexIndex(FixVec3 vertex, FixVec3 half, out int index)
    {
        index = 0;

        if (!TrySign(vertex.X.Raw, half.X.Raw, out int signX)
            || !TrySign(vertex.Y.Raw, half.Y.Raw, out int signY)
            || !TrySign(vertex.Z.Raw, half.Z.Raw, out int signZ))
        {
            return false;
        }

        index = (signX > 0 ? 1 : 0) | (signY > 0 ? 2 : 0) | (signZ > 0 ? 4 : 0);
        return true;
    }

    private static bool TryBoxEdgeIndex(FixVec3 start, FixVec3 end, FixVec3 half, out int index)
    {
        index = -1;

        if (!TryBoxVertexIndex(start, half, out int startIndex)
            || !TryBoxVertexIndex(end, half, out int endIndex))
        {
            return false;
        }

        // A box edge's endpoints differ in exactly one sign bit, and that bit names the axis;
        // identical or diagonal endpoints fail. Example: corners 5 and 4 differ by 1, so axis 0;
        // the Y and Z bits of 5 are 0 and 1, giving otherBits 2 and index 2.
        int difference = startIndex ^ endIndex;
        int axis = difference switch
        {
            1 => 0,
            2 => 1,
            4 => 2,
            _ => -1
        };

        if (axis < 0)
        {
            return false;
        }

        // Packs the sign bits of the two axes the edge does not run along, lower axis first, taken
        // from startIndex; both endpoints share these bits.
        int otherBits = axis switch
        {
            0 => ((startIndex >> 1) & 1) | (((startIndex >> 2) & 1) << 1),
            1 => (startIndex & 1) | (((startIndex >> 2) & 1) << 1),
            _ => (startIndex & 1) | (((startIndex >> 1) & 1) << 1)
        };

        index = axis * 4 + otherBits;
        return true;
    }

    private static bool TryBoxFaceIndex(ConvexPlane3D plane, out int index)
    {
        index = -1;
        // The normal must have exactly one nonzero component, and it must be exactly plus or minus
        // Fixed32.One in raw units.
        int nonzeroCount = (plane.UnitX != 0 ? 1 : 0)
            + (plane.UnitY != 0 ? 1 : 0)
            + (plane.UnitZ != 0 ? 1 : 0);

        if (nonzeroCount != 1)
        {
            return false;
        }

        int axis;
        int unitSign;

        if (plane.UnitX != 0)
        {
            axis = 0;
            unitSign = plane.UnitX;
        }
        else if (plane.UnitY != 0)
        {
            axis = 1;
            unitSign = plane.UnitY;
        }
        else
        {
            axis = 2;
            unitSign = plane.UnitZ;
        }

        if (unitSign != Fixed32.One.Raw && unitSign != -Fixed32.One.Raw)
        {
            return false;
        }

        // Example: a normal of raw -One on Y gives axis 1 and index 2; +One on Z gives index 5.
        index = axis * 2 + (unitSign > 0 ? 1 : 0);
        return true;
    }

    /// <summary>
    /// Raw equality is exact, so a vertex one raw unit away from a corner is rejected.
    /// </summary>
    private static bool TrySign(int coordinate, int half, out int sign)
    {
        if (coordinate == half)
        {
            sign = 1;
            return true;
        }

        if (coordinate == -half)
        {
            sign = -1;
            return true;
        }

        sign = 0;
        return false;
    }

    private static bool TrySigned(int magnitude, int sign, out int value)
    {
        // Widened to long so negation cannot overflow before the range check.
        long signed = sign < 0 ? -(long)magnitude : magnitude;

        if (signed < int.MinValue || signed > int.MaxValue)
        {
            value = 0;
            return false;
        }

        value = (int)signed;
        return true;
    }

    private static FixVec3 RawVector(int x, int y, int z)
    {
        return new FixVec3(Fixed32.FromRaw(x), Fixed32.FromRaw(y), Fixed32.FromRaw(z));
    }
}
