/*
 * Builds a contact manifold of up to four points for two overlapping oriented boxes, using
 * fixed-point arithmetic. TryBuild runs the detailed SAT query from Sat3D and branches on the kind
 * of axis it returns. For a face axis, BuildFacePoints clips the incident box's face against the
 * four side planes of the reference face, keeps points near or below that face, and lets
 * ContactPointSelection3D choose among them. For an edge–edge axis, the result is one pair of
 * closest points between the two support edges. Each point carries a feature id: its low 12 bits
 * name edges of box A and the next 12 bits name edges of box B. Intermediate values are kept in
 * Int128 as products of raw values, so rounding happens only when results are converted back to
 * Fixed32.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// Constructs up to four stable contact points between two intersecting
/// oriented boxes, using the SAT contact axis.
/// </summary>
internal static partial class BoxManifold3D
{
    /// <summary>
    /// At most eight vertices can arise here, because clipping a convex polygon by one plane adds
    /// at most one vertex and the four-corner incident face is clipped by four planes. The same
    /// capacity also sizes the candidate, position and separation arrays.
    /// </summary>
    private const int PolygonCapacity = 12;
    /// <summary>
    /// Bit offset of box B's edges within a feature id. EdgeMask gives one box's twelve edges
    /// (three axes times four edges) bits 0 to 11, so B's edges take bits 12 to 23.
    /// </summary>
    private const int ShapeBFeatureOffset = 12;
    /// <summary>
    /// Clipped incident points may sit up to this distance above the reference face and still
    /// become contacts. BuildFacePoints scales the value by One.Raw before comparing it.
    /// </summary>
    private static readonly Fixed32 ContactSlop = Fixed32.FromDouble(0.005d);

    /// <summary>
    /// A polygon vertex used during clipping, with a bitmask of the box edges it lies on. Clipping
    /// carries these masks along, so each surviving point records the incident and reference edges
    /// that produced it.
    /// </summary>
    private readonly struct ClipVertex(FixVec3 position, uint featureMask)
    {
        public readonly FixVec3 Position = position;
        public readonly uint FeatureMask = featureMask;
    }

    public static bool TryBuild(
        FixVec3 centerA,
        FixVec3 halfA,
        FixQuat orientA,
        FixVec3 centerB,
        FixVec3 halfB,
        FixQuat orientB,
        out ContactManifold3D manifold)
    {
        // The out parameter must be assigned on the false path as well, so it is cleared first.
        manifold = default;
        if (!Sat3D.ObbContactDetailed(
                centerA, halfA, orientA,
                centerB, halfB, orientB,
                out ObbSatContact3D contact))
        {
            return false;
        }

        Span<ManifoldPoint3D> points = stackalloc ManifoldPoint3D[4];
        int count;
        // BuildFacePoints expects the normal to point from the reference box toward the incident
        // one. For a face of B, the SAT normal is therefore negated and B's offset is given to the
        // reference side, so reference edge bits still land in B's half of the id.
        if (contact.AxisKind == ObbContactAxisKind3D.FaceA)
        {
            count = BuildFacePoints(
                centerA, halfA, orientA, contact.AxisA, contact.Normal, 0,
                centerB, halfB, orientB, ShapeBFeatureOffset, points);
        }
        else if (contact.AxisKind == ObbContactAxisKind3D.FaceB)
        {
            count = BuildFacePoints(
                centerB, halfB, orientB, contact.AxisB, -contact.Normal, ShapeBFeatureOffset,
                centerA, halfA, orientA, 0, points);
        }
        else
        {
            // An edge–edge axis yields exactly one point: the closest pair between the two support
            // edges.
            points[0] = BuildEdgePoint(
                centerA, halfA, orientA, contact.AxisA,
                centerB, halfB, orientB, contact.AxisB);
            count = 1;
        }

        // Clipping can keep nothing, for example when every clipped point lies more than
        // ContactSlop above the reference face. In that case one point is built instead from each
        // box's deepest corner along the normal, with feature id 0.
        if (count == 0)
        {
            points[0] = new ManifoldPoint3D(
                SupportPoint(centerA, halfA, orientA, contact.Normal),
                SupportPoint(centerB, halfB, orientB, -contact.Normal),
                featureId: 0);
            count = 1;
        }

        // Slots beyond count receive default, so unused manifold points never carry leftover stack
        // values.
        manifold = new ContactManifold3D(
            contact.Normal, contact.Depth, count,
            points[0],
            count > 1 ? points[1] : default,
            count > 2 ? points[2] : default,
            count > 3 ? points[3] : default);
        return true;
    }

    // Face contact: clip the incident box's face (the one most opposed to the normal) against
    // the side planes of the reference face, keep the clipped points at or below the reference
    // face, and pair each with its projection onto that face. The normal points from the
    // reference box toward the incident box.
    private static int BuildFacePoints(
        FixVec3 referenceCenter, FixVec3 referenceHalf, FixQuat referenceOrientation, int referenceAxis,
        FixVec3 normal, int referenceOffset,
        FixVec3 incidentCenter, FixVec3 incidentHalf, FixQuat incidentOrientation, int incidentOffset,
        Span<ManifoldPoint3D> points)
    {
        Span<FixVec3> referenceEdges = stackalloc FixVec3[3];
        Span<FixVec3> referenceNormals = stackalloc FixVec3[3];
        Span<FixVec3> incidentEdges = stackalloc FixVec3[3];
        Span<FixVec3> incidentNormals = stackalloc FixVec3[3];
        Sat3D.BuildFrame(referenceOrientation, referenceEdges, referenceNormals);
        Sat3D.BuildFrame(incidentOrientation, incidentEdges, incidentNormals);

        // faceSign picks the positive face of referenceAxis when that axis has a non-negative dot
        // with the normal, and the negative face otherwise. faceCenter is the box center pushed
        // out to that face by its half extent.
        int faceSign = DotNumerator(referenceEdges[referenceAxis], normal) >= 0 ? 1 : -1;
        FixVec3 faceNormal = faceSign > 0 ? referenceNormals[referenceAxis] : -referenceNormals[referenceAxis];
        FixVec3 faceCenter = referenceCenter + referenceEdges[referenceAxis] * Signed(Extent(referenceHalf, referenceAxis), faceSign);
        // The other two axes, in cyclic order, span the reference face; for referenceAxis 2 they
        // are u = 0 and v = 1.
        int uAxis = (referenceAxis + 1) % 3;
        int vAxis = (referenceAxis + 2) % 3;

        // The incident face is on the axis whose normal is most aligned with the contact normal in
        // absolute value. Starting at -1 lets axis 0 win even when every dot is zero, and the
        // strict > keeps the lowest axis on ties. incidentSign picks the face that opposes the
        // normal, so a positive dot selects the negative face.
        int incidentAxis = 0;
        Int128 bestAlignment = -1;
        int incidentSign = 1;
        for (int axis = 0; axis < 3; axis++)
        {
            Int128 alignment = DotNumerator(incidentNormals[axis], normal);
            Int128 magnitude = alignment < 0 ? -alignment : alignment;
            if (magnitude > bestAlignment)
            {
                bestAlignment = magnitude;
                incidentAxis = axis;
                incidentSign = alignment > 0 ? -1 : 1;
            }
        }

        int incidentU = (incidentAxis + 1) % 3;
        int incidentV = (incidentAxis + 2) % 3;
        FixVec3 incidentFace = incidentCenter + incidentEdges[incidentAxis] * Signed(Extent(incidentHalf, incidentAxis), incidentSign);
        // The two buffers ping-pong through the clips: each pass reads input and writes output,
        // then Swap exchanges them, so after the loop input holds the latest polygon.
        Span<ClipVertex> input = stackalloc ClipVertex[PolygonCapacity];
        Span<ClipVertex> output = stackalloc ClipVertex[PolygonCapacity];
        // Corners 0 to 3 take the (u,v) signs (+,+), (-,+), (-,-), (+,-), which walks once around
        // the face. Clipping needs this cyclic order because every consecutive pair, including
        // corner 3 back to corner 0, is treated as a polygon side.
        for (int corner = 0; corner < 4; corner++)
        {
            int uSign = corner == 0 || corner == 3 ? 1 : -1;
            int vSign = corner < 2 ? 1 : -1;
            FixVec3 position = incidentFace
                + incidentEdges[incidentU] * Signed(Extent(incidentHalf, incidentU), uSign)
                + incidentEdges[incidentV] * Signed(Extent(incidentHalf, incidentV), vSign);
            input[corner] = IncidentVertex(position, incidentAxis, incidentSign, incidentU, uSign, incidentV, vSign, incidentOffset);
        }

        int count = 4;
        // Sides 0 and 1 are the +u and -u planes of the reference face, and sides 2 and 3 are the
        // +v and -v planes. Each plane's outward normal is the signed reference edge, and its
        // point is the center moved out by that half extent. The loop stops once the polygon is
        // empty, because ClipAgainstPlane reads the last vertex and needs at least one.
        for (int side = 0; side < 4 && count > 0; side++)
        {
            int boundaryAxis = side < 2 ? uAxis : vAxis;
            int parallelAxis = side < 2 ? vAxis : uAxis;
            int boundarySign = (side & 1) == 0 ? 1 : -1;
            FixVec3 sideNormal = boundarySign > 0 ? referenceEdges[boundaryAxis] : -referenceEdges[boundaryAxis];
            FixVec3 sideCenter = referenceCenter + referenceEdges[boundaryAxis] * Signed(Extent(referenceHalf, boundaryAxis), boundarySign);
            // mask names the reference edge where this side plane meets the reference face, which
            // runs along parallelAxis. Every vertex created on this plane gains that bit.
            uint mask = ReferenceEdgeMask(referenceAxis, faceSign, boundaryAxis, boundarySign, parallelAxis, referenceOffset);
            count = ClipAgainstPlane(input, count, output, sideCenter, sideNormal, mask);
            Swap(ref input, ref output);
        }

        bool referenceIsA = referenceOffset == 0;
        // DirectionValue yields sums of raw-times-raw products, so the slop's raw value is
        // multiplied by One.Raw to compare on the same scale.
        Int128 slop = (Int128)ContactSlop.Raw * Fixed32.One.Raw;
        Span<ContactCandidate> candidates = stackalloc ContactCandidate[PolygonCapacity];
        Span<FixVec3> positions = stackalloc FixVec3[PolygonCapacity];
        Span<Int128> separations = stackalloc Int128[PolygonCapacity];
        int kept = 0;
        // A positive separation is height above the reference face and a negative one is
        // penetration; points higher than the slop are dropped. Each kept point is paired with its
        // clamped projection onto the face. The pair is ordered so that PointA always lies on box
        // A and PointB on box B, whichever box is the reference.
        for (int i = 0; i < count; i++)
        {
            ClipVertex vertex = input[i];
            Int128 separation = DirectionValue(vertex.Position, faceCenter, faceNormal);
            if (separation > slop) continue;
            FixVec3 onReference = PointOnReferenceFace(
                vertex.Position, faceCenter, referenceEdges[uAxis], referenceEdges[vAxis],
                Extent(referenceHalf, uAxis), Extent(referenceHalf, vAxis), faceNormal, separation);
            candidates[kept] = new ContactCandidate(
                referenceIsA ? onReference : vertex.Position,
                referenceIsA ? vertex.Position : onReference,
                vertex.Position,
                vertex.FeatureMask);
            // The midpoint of each pair and its separation are what ContactPointSelection3D.Select
            // receives; chosen receives the indices of the candidates it keeps.
            positions[kept] = candidates[kept].SortPoint;
            separations[kept++] = separation;
        }

        Span<int> chosen = stackalloc int[ContactPointSelection3D.MaxPoints];
        int selected = ContactPointSelection3D.Select(positions, separations, kept, chosen);
        for (int i = 0; i < selected; i++)
        {
            ContactCandidate candidate = candidates[chosen[i]];
            points[i] = new ManifoldPoint3D(candidate.PointA, candidate.PointB, candidate.FeatureMask);
        }

        // Selected points are reordered by feature id, then PointA, then PointB, so the output
        // order does not depend on the order in which Select returned them.
        Sort(points, selected);
        return selected;
    }

    // The point where the polygon side from one vertex to the next crosses a clip plane; it
    // keeps the incident edge the two vertices share and gains the plane's reference edge.
    private static ClipVertex Intersect(
        ClipVertex from, ClipVertex to, Int128 fromValue, Int128 toValue, uint planeFeatureMask)
    {
        // fromValue and toValue lie on opposite sides of the plane (one at or below zero, the
        // other above), so the denominator is never zero. fromValue / denominator is the fraction
        // along from→to where the plane value reaches zero; values -3 and 1 give -3 / -4 = 0.75.
        Int128 denominator = fromValue - toValue;
        FixVec3 position = new FixVec3(
            Fixed32.FromRaw(InterpolateRaw(from.Position.X.Raw, to.Position.X.Raw, fromValue, denominator)),
            Fixed32.FromRaw(InterpolateRaw(from.Position.Y.Raw, to.Position.Y.Raw, fromValue, denominator)),
            Fixed32.FromRaw(InterpolateRaw(from.Position.Z.Raw, to.Position.Z.Raw, fromValue, denominator)));
        // Each incident corner carries the bits of its two incident-face edges, and neighbouring
        // corners share one of those edges, so the AND leaves the shared bit.
        return new ClipVertex(position, (from.FeatureMask & to.FeatureMask) | planeFeatureMask);
    }

    private static Fixed32 Signed(Fixed32 value, int sign) => sign > 0 ? value : -value;

    /// <summary>
    /// Edge points are always computed with the box that CompareBox orders first in the first
    /// position. When A orders after B, the result is mirrored back by swapping PointA with PointB
    /// and swapping the two 12-bit feature halves, so exchanging the boxes gives the same pair
    /// mirrored.
    /// </summary>
    private static ManifoldPoint3D BuildEdgePoint(
        FixVec3 centerA, FixVec3 halfA, FixQuat orientationA, int axisA,
        FixVec3 centerB, FixVec3 halfB, FixQuat orientationB, int axisB)
    {
        if (CompareBox(centerA, halfA, orientationA, centerB, halfB, orientationB) > 0)
        {
            ManifoldPoint3D swapped = BuildCanonicalEdgePoint(
                centerB, halfB, orientationB, axisB,
                centerA, halfA, orientationA, axisA);
            return new ManifoldPoint3D(
                swapped.PointB, swapped.PointA, SwapFeatureHalves(swapped.FeatureId));
        }

        return BuildCanonicalEdgePoint(
            centerA, halfA, orientationA, axisA,
            centerB, halfB, orientationB, axisB);
    }

    private static ManifoldPoint3D BuildCanonicalEdgePoint(
        FixVec3 centerA, FixVec3 halfA, FixQuat orientationA, int axisA,
        FixVec3 centerB, FixVec3 halfB, FixQuat orientationB, int axisB)
    {
        Span<FixVec3> edgesA = stackalloc FixVec3[3];
        Span<FixVec3> edgesB = stackalloc FixVec3[3];
        Span<FixVec3> parallelA = stackalloc FixVec3[3];
        Sat3D.BuildFrame(orientationA, edgesA, parallelA);
        Sat3D.BuildFrame(orientationB, edgesB, parallelA);

        // The cross product of the two contact edges is kept unnormalised in Int128, and only the
        // signs of its dot products are used. It is flipped to point from A's center toward B's,
        // so A's support edge is searched toward B and B's support edge toward A.
        WideDirection direction = WideDirection.Cross(edgesA[axisA], edgesB[axisB]);
        if (direction.DotDelta(centerA, centerB) < 0)
        {
            direction = -direction;
        }

        WidePoint pointA = SupportEdgeCenter(
            centerA, halfA, edgesA, axisA, direction,
            out int signXA, out int signYA, out int signZA);
        WidePoint pointB = SupportEdgeCenter(
            centerB, halfB, edgesB, axisB, -direction,
            out int signXB, out int signYB, out int signZB);

        ClosestEdgeWitnesses(
            pointA, edgesA[axisA], Extent(halfA, axisA),
            pointB, edgesB[axisB], Extent(halfB, axisB),
            out FixVec3 witnessA, out FixVec3 witnessB);

        // Each box contributes the bit of its support edge, A's in the low half and B's shifted by
        // ShapeBFeatureOffset.
        uint featureId = EdgeMask(axisA, signXA, signYA, signZA, 0) |
                         EdgeMask(axisB, signXB, signYB, signZB, ShapeBFeatureOffset);
        return new ManifoldPoint3D(witnessA, witnessB, featureId);
    }

    /// <summary>
    /// Finds the midpoint of the box edge parallel to parallelAxis that lies farthest along
    /// direction. For each of the other two axes it steps by the signed half extent, choosing +
    /// when direction's dot with that edge axis is non-negative. The result is a WidePoint at
    /// raw×One.Raw scale, so the raw-by-raw extent products add without rounding. The parallelAxis
    /// sign stays 0, which EdgeMask never reads for that axis.
    /// </summary>
    private static WidePoint SupportEdgeCenter(
        FixVec3 center,
        FixVec3 half,
        Span<FixVec3> edges,
        int parallelAxis,
        WideDirection direction,
        out int signX, out int signY, out int signZ)
    {
        signX = signY = signZ = 0;
        Int128 x = (Int128)center.X.Raw * Fixed32.One.Raw;
        Int128 y = (Int128)center.Y.Raw * Fixed32.One.Raw;
        Int128 z = (Int128)center.Z.Raw * Fixed32.One.Raw;

        for (int axis = 0; axis < 3; axis++)
        {
            if (axis == parallelAxis)
            {
                continue;
            }

            int sign = direction.Dot(edges[axis]) >= 0 ? 1 : -1;
            SetSign(axis, sign, ref signX, ref signY, ref signZ);
            int extent = Extent(half, axis).Raw;
            x += (Int128)sign * edges[axis].X.Raw * extent;
            y += (Int128)sign * edges[axis].Y.Raw * extent;
            z += (Int128)sign * edges[axis].Z.Raw * extent;
        }

        return new WidePoint(x, y, z);
    }

    /// <summary>
    /// Finds the closest points between the segments centerA + t·directionA and centerB +
    /// s·directionB, with t limited to ±extentA and s to ±extentB. Setting both derivatives of the
    /// squared distance to zero gives t = (ab·eb − bb·ea)/D and s = (aa·eb − ab·ea)/D, where D =
    /// aa·bb − ab². Both parameters stay as numerators over one shared scale, so nothing is divided
    /// before PointOnEdge.
    /// </summary>
    private static void ClosestEdgeWitnesses(
        WidePoint centerA,
        FixVec3 directionA,
        Fixed32 extentA,
        WidePoint centerB,
        FixVec3 directionB,
        Fixed32 extentB,
        out FixVec3 pointA,
        out FixVec3 pointB)
    {
        Int128 aa = DotNumerator(directionA, directionA);
        Int128 ab = DotNumerator(directionA, directionB);
        Int128 bb = DotNumerator(directionB, directionB);
        WidePoint offset = centerA - centerB;
        Int128 ea = offset.Dot(directionA);
        Int128 eb = offset.Dot(directionB);

        Int128 denominator = aa * bb - ab * ab;
        Int128 tNumerator;
        Int128 sNumerator;
        Int128 scale;
        // By Cauchy–Schwarz, and with exact integer arithmetic, D is zero only when the directions
        // are parallel or one of them is zero. In that case t is fixed at -extentA and s is taken
        // to match it.
        if (denominator > 0)
        {
            tNumerator = ab * eb - bb * ea;
            sNumerator = aa * eb - ab * ea;
            scale = denominator;
            // If the unconstrained t leaves A's segment, t is set to the nearer end and s is
            // recomputed as (eb + t·ab)/bb, the best s for that t. Both numerators then share
            // scale bb, so tNumerator/scale equals the clipped value exactly.
            if (!IsWithin(tNumerator, scale, extentA.Raw))
            {
                int clippedT = tNumerator < 0 ? -extentA.Raw : extentA.Raw;
                tNumerator = (Int128)clippedT * bb;
                sNumerator = (Int128)clippedT * ab + eb;
                scale = bb;
            }
        }
        else
        {
            tNumerator = -(Int128)extentA.Raw * bb;
            sNumerator = -ab * extentA.Raw + eb;
            scale = bb;
        }

        // An s outside B's segment is clamped the same way and t is recomputed as (s·ab − ea)/aa.
        // If that t is also out of range, both parameters become end values expressed over scale
        // 1.
        if (sNumerator < -(Int128)extentB.Raw * scale ||
            sNumerator > (Int128)extentB.Raw * scale)
        {
            int clippedS = sNumerator < 0 ? -extentB.Raw : extentB.Raw;
            tNumerator = ab * clippedS - ea;
            sNumerator = (Int128)clippedS * aa;
            scale = aa;
            if (!IsWithin(tNumerator, scale, extentA.Raw))
            {
                tNumerator = tNumerator < 0 ? -extentA.Raw : extentA.Raw;
                sNumerator = clippedS;
                scale = 1;
            }
        }

        pointA = PointOnEdge(centerA, directionA, tNumerator, scale);
        pointB = PointOnEdge(centerB, directionB, sNumerator, scale);
    }

    /// <summary>
    /// Lifts ordinary FixVec3 centers to WidePoint scale so ClosestEdgeWitnesses can be called
    /// directly.
    /// </summary>
    internal static void ClosestEdgeWitnessesForTest(
        FixVec3 centerA,
        FixVec3 directionA,
        Fixed32 extentA,
        FixVec3 centerB,
        FixVec3 directionB,
        Fixed32 extentB,
        out FixVec3 pointA,
        out FixVec3 pointB)
    {
        ClosestEdgeWitnesses(
            WidePoint.FromRawPoint(centerA), directionA, extentA,
            WidePoint.FromRawPoint(centerB), directionB, extentB,
            out pointA, out pointB);
    }

    /// <summary>
    /// Checks -extent ≤ numerator/denominator ≤ extent by cross-multiplying, which is exact and
    /// avoids a division. This holds only for a positive denominator; a negative one flips the
    /// inequalities.
    /// </summary>
    private static bool IsWithin(Int128 numerator, Int128 denominator, int extent)
    {
        return numerator >= -(Int128)extent * denominator &&
               numerator <= (Int128)extent * denominator;
    }

    /// <summary>
    /// Evaluates center + direction·(numerator/denominator) in raw units. The center is at
    /// raw×One.Raw scale and the parameter is in raw units, so both terms are multiplied by the
    /// denominator and divided once by denominator×One.Raw, flooring and saturating to int.
    /// </summary>
    private static FixVec3 PointOnEdge(
        WidePoint center,
        FixVec3 direction,
        Int128 parameterNumerator,
        Int128 parameterDenominator)
    {
        Int128 scale = parameterDenominator * Fixed32.One.Raw;
        return new FixVec3(
            Fixed32.FromRaw(SaturateRational(
                center.X * parameterDenominator +
                (Int128)direction.X.Raw * parameterNumerator,
                scale)),
            Fixed32.FromRaw(SaturateRational(
                center.Y * parameterDenominator +
                (Int128)direction.Y.Raw * parameterNumerator,
                scale)),
            Fixed32.FromRaw(SaturateRational(
                center.Z * parameterDenominator +
                (Int128)direction.Z.Raw * parameterNumerator,
                scale)));
    }

    /// <summary>
    /// Orders boxes lexicographically by center, then half extents, then quaternion X, Y, Z, W raw
    /// values. It returns 0 only when every component matches, which gives BuildEdgePoint an order
    /// that does not depend on the order of its arguments.
    /// </summary>
    private static int CompareBox(
        FixVec3 centerA,
        FixVec3 halfA,
        FixQuat orientationA,
        FixVec3 centerB,
        FixVec3 halfB,
        FixQuat orientationB)
    {
        int result = ComparePosition(centerA, centerB);
        if (result != 0)
        {
            return result;
        }

        result = ComparePosition(halfA, halfB);
        if (result != 0)
        {
            return result;
        }

        result = orientationA.X.Raw.CompareTo(orientationB.X.Raw);
        if (result != 0)
        {
            return result;
        }

        result = orientationA.Y.Raw.CompareTo(orientationB.Y.Raw);
        if (result != 0)
        {
            return result;
        }

        result = orientationA.Z.Raw.CompareTo(orientationB.Z.Raw);
        return result != 0 ? result : orientationA.W.Raw.CompareTo(orientationB.W.Raw);
    }

    /// <summary>
    /// Axis 0 is X and axis 1 is Y; any other index, not only 2, maps to Z.
    /// </summary>
    private static Fixed32 Extent(FixVec3 half, int axis)
    {
        return axis switch
        {
            1 => half.Y,
            0 => half.X,
            _ => half.Z
        };
    }

    /// <summary>
    /// Floor division saturated to the int range. C# division truncates toward zero, so a negative
    /// remainder (with a positive denominator) means one is subtracted; -7 / 2 truncates to -3 with
    /// remainder -1 and becomes -4.
    /// </summary>
    private static int SaturateRational(Int128 numerator, Int128 denominator)
    {
        Int128 quotient = numerator / denominator;
        if (numerator % denominator < 0)
        {
            quotient--;
        }

        if (quotient > int.MaxValue)
        {
            return int.MaxValue;
        }

        return quotient < int.MinValue ? int.MinValue : (int)quotient;
    }

    /// <summary>
    /// Exchanges the A and B halves of a feature id: bits 0–11 move up by 12 and bits 12–23 move
    /// down, so 0x001 becomes 0x1000 and 0x1000 becomes 0x001. Bits above 23 are dropped.
    /// </summary>
    private static uint SwapFeatureHalves(uint feature)
    {
        return ((feature & 0x0FFFu) << ShapeBFeatureOffset) |
               ((feature >> ShapeBFeatureOffset) & 0x0FFFu);
    }

    /// <summary>
    /// A corner of the incident face lies on two incident-box edges, the ones parallel to u and to
    /// v. All three signs of the corner are set so that EdgeMask can read the two signs
    /// perpendicular to each edge.
    /// </summary>
    private static ClipVertex IncidentVertex(
        FixVec3 position,
        int faceAxis,
        int faceSign,
        int uAxis,
        int uSign,
        int vAxis,
        int vSign,
        int featureOffset)
    {
        GetSigns(faceAxis, faceSign, uAxis, uSign, vAxis, vSign, out int signX, out int signY, out int signZ);
        uint mask = EdgeMask(uAxis, signX, signY, signZ, featureOffset) |
                    EdgeMask(vAxis, signX, signY, signZ, featureOffset);
        return new ClipVertex(position, mask);
    }

    /// <summary>
    /// The reference edge where a side plane meets the reference face runs along parallelAxis and
    /// is fixed by the face sign and the boundary sign. parallelAxis gets sign 0, which EdgeMask
    /// never reads for that axis.
    /// </summary>
    private static uint ReferenceEdgeMask(
        int faceAxis,
        int faceSign,
        int boundaryAxis,
        int boundarySign,
        int parallelAxis,
        int featureOffset)
    {
        GetSigns(faceAxis, faceSign, boundaryAxis, boundarySign, parallelAxis, 0, out int signX, out int signY, out int signZ);
        return EdgeMask(parallelAxis, signX, signY, signZ, featureOffset);
    }

    private static void GetSigns(
        int firstAxis, int firstSign,
        int secondAxis, int secondSign,
        int thirdAxis, int thirdSign,
        out int signX, out int signY, out int signZ)
    {
        signX = signY = signZ = 0;
        SetSign(firstAxis, firstSign, ref signX, ref signY, ref signZ);
        SetSign(secondAxis, secondSign, ref signX, ref signY, ref signZ);
        SetSign(thirdAxis, thirdSign, ref signX, ref signY, ref signZ);
    }

    /// <summary>
    /// Any axis other than 0 and 1 writes signZ.
    /// </summary>
    private static void SetSign(int axis, int sign, ref int signX, ref int signY, ref int signZ)
    {
        if (axis == 0) signX = sign;
        else if (axis == 1) signY = sign;
        else signZ = sign;
    }

    /// <summary>
    /// One bit per box edge: the edge's axis picks a block of four bits, and the signs of the two
    /// perpendicular axes pick the bit inside it (a positive first sign adds 1, a positive second
    /// adds 2). For example, parallelAxis 2 with signX +1 and signY -1 gives bit 8 + 1 = 9, or bit
    /// 21 with ShapeBFeatureOffset. A zero sign counts as negative.
    /// </summary>
    private static uint EdgeMask(int parallelAxis, int signX, int signY, int signZ, int featureOffset)
    {
        int signBits = parallelAxis switch
        {
            0 => (signY > 0 ? 1 : 0) | (signZ > 0 ? 2 : 0),
            1 => (signX > 0 ? 1 : 0) | (signZ > 0 ? 2 : 0),
            _ => (signX > 0 ? 1 : 0) | (signY > 0 ? 2 : 0)
        };
        return 1u << (featureOffset + parallelAxis * 4 + signBits);
    }

    /// <summary>
    /// Performs one Sutherland–Hodgman pass: it keeps vertices whose plane value is non-positive,
    /// so a point on the plane counts as inside, and inserts a crossing point wherever consecutive
    /// vertices change side. previous starts at the last vertex so the closing side is handled,
    /// which requires inputCount ≥ 1. A convex input yields at most inputCount + 1 vertices.
    /// </summary>
    private static int ClipAgainstPlane(
        Span<ClipVertex> input,
        int inputCount,
        Span<ClipVertex> output,
        FixVec3 planeCenter,
        FixVec3 planeNormal,
        uint planeFeatureMask)
    {
        int count = 0;
        ClipVertex previous = input[inputCount - 1];
        Int128 previousValue = DirectionValue(previous.Position, planeCenter, planeNormal);
        bool previousInside = previousValue <= 0;

        for (int i = 0; i < inputCount; i++)
        {
            ClipVertex current = input[i];
            Int128 currentValue = DirectionValue(current.Position, planeCenter, planeNormal);
            bool currentInside = currentValue <= 0;

            if (currentInside != previousInside)
            {
                output[count++] = Intersect(
                    previous, current, previousValue, currentValue, planeFeatureMask);
            }

            if (currentInside)
            {
                output[count++] = current;
            }

            previous = current;
            previousValue = currentValue;
            previousInside = currentInside;
        }

        return count;
    }

    /// <summary>
    /// Computes from + (to − from)·numerator/denominator with Int128 truncation, then clamps to the
    /// range between the endpoints so rounding cannot move the crossing off the segment. For
    /// example, from 0, to 100, numerator -3 and denominator -4 give 75.
    /// </summary>
    private static int InterpolateRaw(int from, int to, Int128 numerator, Int128 denominator)
    {
        Int128 value = from + ((Int128)to - from) * numerator / denominator;
        int minimum = Math.Min(from, to);
        int maximum = Math.Max(from, to);
        if (value < minimum) value = minimum;
        if (value > maximum) value = maximum;
        return (int)value;
    }

    /// <summary>
    /// Returns (point − origin)·direction in raw×raw units; subtracting in long keeps the
    /// difference from overflowing int when the points are far apart.
    /// </summary>
    private static Int128 DirectionValue(FixVec3 point, FixVec3 origin, FixVec3 direction)
    {
        return (Int128)((long)point.X.Raw - origin.X.Raw) * direction.X.Raw +
               (Int128)((long)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
               (Int128)((long)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;
    }

    /// <summary>
    /// Subtracts normal·s/|n|², where s = (point − plane point)·normal is already in raw×raw units
    /// and |n|² comes from raw components. The result is therefore back in raw units, and each
    /// component saturates to int.
    /// </summary>
    private static FixVec3 ProjectToPlane(FixVec3 point, FixVec3 planeNormal, Int128 separationNumerator)
    {
        Int128 normalLengthSquared =
            (Int128)planeNormal.X.Raw * planeNormal.X.Raw +
            (Int128)planeNormal.Y.Raw * planeNormal.Y.Raw +
            (Int128)planeNormal.Z.Raw * planeNormal.Z.Raw;
        return new FixVec3(
            Fixed32.FromRaw(ProjectRaw(point.X.Raw, planeNormal.X.Raw, separationNumerator, normalLengthSquared)),
            Fixed32.FromRaw(ProjectRaw(point.Y.Raw, planeNormal.Y.Raw, separationNumerator, normalLengthSquared)),
            Fixed32.FromRaw(ProjectRaw(point.Z.Raw, planeNormal.Z.Raw, separationNumerator, normalLengthSquared)));
    }

    /// <summary>
    /// Expresses point − faceCenter in the (axisU, axisV) basis by solving the 2×2 normal
    /// equations, converts u and v to raw units, clamps them to the face's half extents and
    /// rebuilds the point. The result therefore stays within the reference face rectangle, up to
    /// rounding. When the Gram determinant is not positive (parallel or zero axes), the point is
    /// instead projected along faceNormal using the separation already computed.
    /// </summary>
    private static FixVec3 PointOnReferenceFace(
        FixVec3 point,
        FixVec3 faceCenter,
        FixVec3 axisU,
        FixVec3 axisV,
        Fixed32 extentU,
        Fixed32 extentV,
        FixVec3 faceNormal,
        Int128 separationNumerator)
    {
        Int128 aa = DotNumerator(axisU, axisU);
        Int128 ab = DotNumerator(axisU, axisV);
        Int128 bb = DotNumerator(axisV, axisV);
        Int128 denominator = aa * bb - ab * ab;
        if (denominator <= 0)
        {
            return ProjectToPlane(point, faceNormal, separationNumerator);
        }

        Int128 deltaU = DotDeltaNumerator(point, faceCenter, axisU);
        Int128 deltaV = DotDeltaNumerator(point, faceCenter, axisV);
        // Uses Cramer's rule, u = (Δu·bb − Δv·ab)/D, and multiplies by One.Raw before dividing so
        // u comes out in raw units. For orthonormal axes ab is 0 and u reduces to Δu·One.Raw/aa,
        // the raw coordinate along axisU.
        Int128 uRaw = (deltaU * bb - deltaV * ab) * Fixed32.One.Raw / denominator;
        Int128 vRaw = (deltaV * aa - deltaU * ab) * Fixed32.One.Raw / denominator;
        uRaw = Clamp(uRaw, -extentU.Raw, extentU.Raw);
        vRaw = Clamp(vRaw, -extentV.Raw, extentV.Raw);

        return new FixVec3(
            Fixed32.FromRaw(ComposeFaceRaw(faceCenter.X.Raw, axisU.X.Raw, axisV.X.Raw, uRaw, vRaw)),
            Fixed32.FromRaw(ComposeFaceRaw(faceCenter.Y.Raw, axisU.Y.Raw, axisV.Y.Raw, uRaw, vRaw)),
            Fixed32.FromRaw(ComposeFaceRaw(faceCenter.Z.Raw, axisU.Z.Raw, axisV.Z.Raw, uRaw, vRaw)));
    }

    /// <summary>
    /// Dot product of raw components, so each term carries two raw factors.
    /// </summary>
    private static Int128 DotNumerator(FixVec3 left, FixVec3 right)
    {
        return (Int128)left.X.Raw * right.X.Raw +
               (Int128)left.Y.Raw * right.Y.Raw +
               (Int128)left.Z.Raw * right.Z.Raw;
    }

    private static Int128 DotDeltaNumerator(FixVec3 point, FixVec3 origin, FixVec3 direction)
    {
        return (Int128)((long)point.X.Raw - origin.X.Raw) * direction.X.Raw +
               (Int128)((long)point.Y.Raw - origin.Y.Raw) * direction.Y.Raw +
               (Int128)((long)point.Z.Raw - origin.Z.Raw) * direction.Z.Raw;
    }

    private static Int128 Clamp(Int128 value, int minimum, int maximum)
    {
        return value < minimum ? minimum : value > maximum ? maximum : value;
    }

    /// <summary>
    /// Computes center + (axisU·u + axisV·v)/One.Raw. The products are raw×raw, so one division by
    /// One.Raw returns raw units; it truncates toward zero, and the sum saturates to int.
    /// </summary>
    private static int ComposeFaceRaw(int center, int axisU, int axisV, Int128 uRaw, Int128 vRaw)
    {
        Int128 raw = center + ((Int128)axisU * uRaw + (Int128)axisV * vRaw) / Fixed32.One.Raw;
        if (raw > int.MaxValue) return int.MaxValue;
        return raw < int.MinValue ? int.MinValue : (int)raw;
    }

    private static int ProjectRaw(
        int point,
        int normal,
        Int128 separationNumerator,
        Int128 lengthSquared)
    {
        Int128 projected = point - (Int128)normal * separationNumerator / lengthSquared;
        if (projected > int.MaxValue)
        {
            return int.MaxValue;
        }

        return projected < int.MinValue ? int.MinValue : (int)projected;
    }

    private static UInt128 DistanceSquared(FixVec3 left, FixVec3 right)
    {
        Int128 dx = left.X.Raw - (Int128)right.X.Raw;
        Int128 dy = left.Y.Raw - (Int128)right.Y.Raw;
        Int128 dz = left.Z.Raw - (Int128)right.Z.Raw;
        return (UInt128)(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Insertion sort over the first count entries; it is stable and needs no allocation for the
    /// few points a manifold holds.
    /// </summary>
    private static void Sort(Span<ManifoldPoint3D> values, int count)
    {
        for (int i = 1; i < count; i++)
        {
            ManifoldPoint3D key = values[i];
            int j = i - 1;
            while (j >= 0 && Compare(values[j], key) > 0)
            {
                values[j + 1] = values[j];
                j--;
            }

            values[j + 1] = key;
        }
    }

    private static int Compare(ManifoldPoint3D left, ManifoldPoint3D right)
    {
        int result = left.FeatureId.CompareTo(right.FeatureId);
        if (result != 0)
        {
            return result;
        }

        result = ComparePosition(left.PointA, right.PointA);
        return result != 0 ? result : ComparePosition(left.PointB, right.PointB);
    }

    /// <summary>
    /// Compares X, then Y, then Z raw values.
    /// </summary>
    private static int ComparePosition(FixVec3 left, FixVec3 right)
    {
        int result = left.X.Raw.CompareTo(right.X.Raw);
        if (result != 0)
        {
            return result;
        }

        result = left.Y.Raw.CompareTo(right.Y.Raw);
        return result != 0 ? result : left.Z.Raw.CompareTo(right.Z.Raw);
    }

    /// <summary>
    /// Averages each component in Int128 so the sum cannot overflow; the right shift floors, so -3
    /// and 0 give -2.
    /// </summary>
    private static FixVec3 Midpoint(FixVec3 left, FixVec3 right)
    {
        return new FixVec3(
            Fixed32.FromRaw(checked((int)(((Int128)left.X.Raw + right.X.Raw) >> 1))),
            Fixed32.FromRaw(checked((int)(((Int128)left.Y.Raw + right.Y.Raw) >> 1))),
            Fixed32.FromRaw(checked((int)(((Int128)left.Z.Raw + right.Z.Raw) >> 1))));
    }

    /// <summary>
    /// Returns the box corner farthest along direction. Every axis contributes its half extent with
    /// the sign of edge·direction (zero counts as positive), summed component by component in
    /// SupportRaw.
    /// </summary>
    private static FixVec3 SupportPoint(
        FixVec3 center,
        FixVec3 half,
        FixQuat orientation,
        FixVec3 direction)
    {
        Span<FixVec3> edges = stackalloc FixVec3[3];
        Span<FixVec3> parallel = stackalloc FixVec3[3];
        Sat3D.BuildFrame(orientation, edges, parallel);
        return new FixVec3(
            Fixed32.FromRaw(SupportRaw(center.X.Raw, half, edges, direction, 0)),
            Fixed32.FromRaw(SupportRaw(center.Y.Raw, half, edges, direction, 1)),
            Fixed32.FromRaw(SupportRaw(center.Z.Raw, half, edges, direction, 2)));
    }

    private static int SupportRaw(
        int center,
        FixVec3 half,
        Span<FixVec3> edges,
        FixVec3 direction,
        int component)
    {
        Int128 value = center;
        value += SupportComponent(edges[0], direction, half.X.Raw, component);
        value += SupportComponent(edges[1], direction, half.Y.Raw, component);
        value += SupportComponent(edges[2], direction, half.Z.Raw, component);
        if (value > int.MaxValue)
        {
            return int.MaxValue;
        }

        return value < int.MinValue ? int.MinValue : (int)value;
    }

    /// <summary>
    /// Edge raw times extent raw is a raw×raw product, so dividing by One.Raw gives the raw offset
    /// on the requested component. The division truncates toward zero.
    /// </summary>
    private static Int128 SupportComponent(
        FixVec3 edge,
        FixVec3 direction,
        int extentRaw,
        int component)
    {
        int sign = DirectionValue(edge, FixVec3.Zero, direction) >= 0 ? 1 : -1;
        int edgeRaw = component switch
        {
            0 => edge.X.Raw,
            1 => edge.Y.Raw,
            _ => edge.Z.Raw
        };
        return (Int128)sign * edgeRaw * extentRaw / Fixed32.One.Raw;
    }

    /// <summary>
    /// Exchanges which stack buffer each span refers to; no elements are copied.
    /// </summary>
    private static void Swap(ref Span<ClipVertex> left, ref Span<ClipVertex> right)
    {
        Span<ClipVertex> previous = left;
        left = right;
        right = previous;
    }

    /// <summary>
    /// A kept clip point awaiting selection, with PointA on box A and PointB on box B. SortPoint,
    /// the midpoint of the pair, is the position handed to Select.
    /// </summary>
    private readonly struct ContactCandidate(
        FixVec3 pointA,
        FixVec3 pointB,
        FixVec3 incidentPoint,
        uint featureMask)
    {
        public readonly FixVec3 PointA = pointA;
        public readonly FixVec3 PointB = pointB;
        public readonly FixVec3 IncidentPoint = incidentPoint;
        public readonly uint FeatureMask = featureMask;

        public FixVec3 SortPoint => Midpoint(PointA, PointB);
    }

    /// <summary>
    /// A point whose coordinates are at raw×One.Raw scale, so raw-by-raw products such as signed
    /// extents along edge axes can be added to a center without rounding.
    /// </summary>
    private readonly struct WidePoint(Int128 x, Int128 y, Int128 z)
    {
        public readonly Int128 X = x;
        public readonly Int128 Y = y;
        public readonly Int128 Z = z;

        public static WidePoint FromRawPoint(FixVec3 value)
        {
            return new WidePoint(
                (Int128)value.X.Raw * Fixed32.One.Raw,
                (Int128)value.Y.Raw * Fixed32.One.Raw,
                (Int128)value.Z.Raw * Fixed32.One.Raw);
        }

        public Int128 Dot(FixVec3 direction) =>
            X * direction.X.Raw + Y * direction.Y.Raw + Z * direction.Z.Raw;

        public static WidePoint operator -(WidePoint left, WidePoint right) =>
            new(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
    }

    /// <summary>
    /// An unnormalised cross product of raw vectors, kept exactly in Int128. The code only tests
    /// the signs of its dot products, so its length never matters.
    /// </summary>
    private readonly struct WideDirection
    {
        public readonly Int128 X;
        public readonly Int128 Y;
        public readonly Int128 Z;

        private WideDirection(Int128 x, Int128 y, Int128 z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static WideDirection Cross(FixVec3 left, FixVec3 right)
        {
            return new WideDirection(
                (Int128)left.Y.Raw * right.Z.Raw - (Int128)left.Z.Raw * right.Y.Raw,
                (Int128)left.Z.Raw * right.X.Raw - (Int128)left.X.Raw * right.Z.Raw,
                (Int128)left.X.Raw * right.Y.Raw - (Int128)left.Y.Raw * right.X.Raw);
        }

        /// <summary>
        /// DotDelta dots the direction with to − from, so it is positive when the direction points
        /// from `from` toward `to`.
        /// </summary>
        public Int128 Dot(FixVec3 value) => X * value.X.Raw + Y * value.Y.Raw + Z * value.Z.Raw;

        public Int128 DotDelta(FixVec3 from, FixVec3 to)
        {
            return X * ((Int128)to.X.Raw - from.X.Raw) +
                   Y * ((Int128)to.Y.Raw - from.Y.Raw) +
                   Z * ((Int128)to.Z.Raw - from.Z.Raw);
        }

        public static WideDirection operator -(WideDirection value) => new(-value.X, -value.Y, -value.Z);
    }
}
