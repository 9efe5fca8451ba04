/*
 * Narrow-phase contact generation for circles, convex polygons and capsules in fixed-point
 * arithmetic. Collide switches on both shape types and sends circle and polygon pairs to their own
 * routines. Every other pair goes to CollideWithCapsule, which returns false when it has no
 * routine for the pair. The routines orient the normal from shape a toward shape b and fill one or
 * two contact points, each with a separation that is negative when the shapes overlap. Segment
 * math works on raw values with 16 fractional bits, widened to long and Int128 so intermediate
 * products do not overflow.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Narrow-phase collision dispatcher for supported shape pairs. Returns false for unsupported pairs.
/// </summary>
internal static class Collide2D {
    /// <summary>
    /// Each routine returns false before writing to m, so a miss hands back the default manifold.
    /// </summary>
    public static bool Collide(Shape2D a, in Transform2D xfA, Shape2D b, in Transform2D xfB, out Manifold2D m) {
        m = default;
        bool hit;
        switch (a.Type) {
            case ShapeType2D.Circle:
                switch (b.Type) {
                    case ShapeType2D.Circle: hit = CircleCircle(WorldCenter(a, xfA), a.Radius,
                        WorldCenter(b, xfB), b.Radius, ref m); break;
                    case ShapeType2D.Polygon: hit = PolygonCircle(b, xfB,
                        WorldCenter(a, xfA), a.Radius, ref m, flip: true); break;
                    default: hit = CollideWithCapsule(a, xfA, b, xfB, ref m); break;
                }
                break;
            case ShapeType2D.Polygon:
                switch (b.Type) {
                    case ShapeType2D.Circle: hit = PolygonCircle(a, xfA,
                        WorldCenter(b, xfB), b.Radius, ref m, flip: false); break;
                    case ShapeType2D.Polygon: hit = Polygons(a, xfA, b, xfB, ref m); break;
                    default: hit = CollideWithCapsule(a, xfA, b, xfB, ref m); break;
                }
                break;
            default: hit = CollideWithCapsule(a, xfA, b, xfB, ref m); break;
        }

        // Hits are canonicalized once more so the reported normal is near unit length: it is
        // renormalized if needed, or replaced by +Y when it cannot be normalized.
        if (hit) m.Normal = CanonicalizeNormal(m.Normal);
        return hit;
    }

    /// <summary>
    /// A normal already within tolerance is returned as is. Otherwise it is renormalized, and if
    /// TryNormalizeDirection fails the result is +Y.
    /// </summary>
    internal static FixVec2 CanonicalizeNormal(FixVec2 normal) {
        if (IsCanonicalNormal(normal)) return normal;
        return RayCast2D.TryNormalizeDirection(normal, out FixVec2 normalized)
            ? normalized
            : new FixVec2(Fixed32.Zero, Fixed32.One);
    }

    /// <summary>
    /// Used where a normal came from a division or normalization. If that result drifted off unit
    /// length, the raw direction it came from is normalized instead, and the caller's fallback is
    /// used only when that also fails.
    /// </summary>
    private static FixVec2 CanonicalizeDerivedNormal(FixVec2 derived, FixVec2 direction, FixVec2 fallback) {
        if (IsCanonicalNormal(derived)) return derived;
        return RayCast2D.TryNormalizeDirection(direction, out FixVec2 normalized) ? normalized : fallback;
    }

    /// <summary>
    /// Accepts lengths within 64 raw units of One by comparing the squared length against the
    /// squares of the bounds, so no square root is needed. Int128 is required because two squared
    /// int raws can sum to 2^63, which is past long range.
    /// </summary>
    internal static bool IsCanonicalNormal(FixVec2 normal) {
        int unitRaw = Fixed32.One.Raw;
        const int toleranceRaw = 64;
        System.Int128 lengthSquared = (System.Int128)normal.X.Raw * normal.X.Raw + (System.Int128)normal.Y.Raw * normal.Y.Raw;
        System.Int128 lower = (System.Int128)(unitRaw - toleranceRaw) * (unitRaw - toleranceRaw);
        System.Int128 upper = (System.Int128)(unitRaw + toleranceRaw) * (unitRaw + toleranceRaw);
        return lengthSquared >= lower && lengthSquared <= upper;
    }

    // --- Circle/circle ---
    private static FixVec2 WorldCenter(Shape2D s, in Transform2D xf) => xf.P;

    /// <summary>
    /// The test rejects when the squared distance exceeds (ra+rb)^2. Example: centers (0,0) and
    /// (1.5,0), both radii 1. Then lenSq is 2.25, which is within 4, so dist is 1.5, the normal is
    /// (1,0), the contact point on b's surface is (0.5,0) and the separation is -0.5.
    /// </summary>
    private static bool CircleCircle(FixVec2 pa, Fixed32 ra, FixVec2 pb, Fixed32 rb, ref Manifold2D m) {
        FixVec2 d = pb - pa;
        Fixed32 rr = ra + rb;
        Fixed32 lenSq = d.LengthSquared;
        if (lenSq > rr * rr) return false;
        Fixed32 dist = Fixed32.Sqrt(lenSq);
        FixVec2 normal = new(Fixed32.Zero, Fixed32.One);
        // A positive distance guards the division. Coincident centers fall back to the +Y normal.
        FixVec2 nrm = dist.Raw > 0
            ? CanonicalizeDerivedNormal(new FixVec2(d.X / dist, d.Y / dist), d, normal)
            : normal;  // degenerate: pick +Y
        m.Normal = nrm;
        m.Count = 1;
        m.P0.Position = pb - nrm * rb;
        m.P0.Separation = dist - rr;
        return true;
    }

    // --- Polygon vs. circle ---
    private static bool PolygonCircle(Shape2D poly, in Transform2D xf, FixVec2 center, Fixed32 radius,
                                      ref Manifold2D m, bool flip) {
        // The center is moved into the polygon's frame so the stored Verts and Normals can be used
        // untransformed. Only the final normal is rotated back.
        FixVec2 local = xf.InvRotate(center - xf.P);

        int vc = poly.Verts.Length;
        int bestEdge = 0;
        Fixed32 bestSep = Fixed32.MinValue;
        // Each value is the center's signed distance from an edge line. The largest value picks
        // the edge the center is farthest outside of; it is negative only when the center is
        // inside every edge.
        for (int i = 0; i < vc; i++) {
            Fixed32 sep = poly.Normals[i].Dot(local - poly.Verts[i]);
            if (sep > bestSep) { bestSep = sep; bestEdge = i; }
        }
        // A distance beyond the radius along any edge normal is a separating axis.
        if (bestSep > radius) return false;

        FixVec2 v1 = poly.Verts[bestEdge], v2 = poly.Verts[(bestEdge + 1) % vc];
        FixVec2 nrm;
        Fixed32 sep2;
        // When the center is inside, the radius is added to the depth. Example: a center 0.25
        // inside the face with radius 1 gives -1.25.
        if (bestSep.Raw < 0) {
            // Center inside polygon; preserve negative penetration depth.
            nrm = poly.Normals[bestEdge];
            sep2 = bestSep - radius;
        } else {
            // Vertex/edge region test.
            Fixed32 dot1 = (local - v1).Dot(v2 - v1);
            Fixed32 dot2 = (local - v2).Dot(v1 - v2);
            if (dot1.Raw <= 0) {
                if ((local - v1).LengthSquared > radius * radius) return false;
                FixVec2 dVec = local - v1;
                // A center exactly on the vertex gives no direction, so the face normal is reused.
                nrm = dVec.X.Raw == 0 && dVec.Y.Raw == 0
                    ? poly.Normals[bestEdge]
                    : CanonicalizeDerivedNormal(dVec.Normalized(), dVec, poly.Normals[bestEdge]);
                sep2 = Fixed32.Sqrt(dVec.LengthSquared) - radius;
            } else if (dot2.Raw <= 0) {
                if ((local - v2).LengthSquared > radius * radius) return false;
                FixVec2 dVec = local - v2;
                nrm = dVec.X.Raw == 0 && dVec.Y.Raw == 0
                    ? poly.Normals[bestEdge]
                    : CanonicalizeDerivedNormal(dVec.Normalized(), dVec, poly.Normals[bestEdge]);
                sep2 = Fixed32.Sqrt(dVec.LengthSquared) - radius;
            } else {
                // This is the face region. Example: a square with half-extent 1 and a local center
                // (1.5,0) with radius 1 gives bestSep 0.5 and a separation of -0.5.
                nrm = poly.Normals[bestEdge];
                sep2 = bestSep - radius;
            }
        }

        // wn points from the polygon toward the circle. flip negates only the reported normal, so
        // the contact point stays on the circle's surface facing the polygon.
        FixVec2 wn = CanonicalizeNormal(xf.Rotate(nrm));
        m.Normal = flip ? -wn : wn;
        m.Count = 1;
        m.P0.Position = center - wn * radius;
        m.P0.Separation = sep2;
        return true;
    }

    // --- Polygon vs. polygon (SAT) ---
    private static bool Polygons(Shape2D a, in Transform2D xfA, Shape2D b, in Transform2D xfB, ref Manifold2D m) {
        // Each search finds the edge of one polygon that the other penetrates least. A positive
        // result on either side is a separating axis, so the second search is skipped when the
        // first already separates.
        int edgeA = FindMaxSeparation(out Fixed32 sA, a, xfA, b, xfB);
        if (sA.Raw > 0) return false;
        int edgeB = FindMaxSeparation(out Fixed32 sB, b, xfB, a, xfA);
        if (sB.Raw > 0) return false;

        Shape2D pa, pb; Transform2D xfPA, xfPB; int bestEdge; bool flip;
        // b becomes the reference only when its separation beats a's by more than 0.001, so near
        // ties consistently keep a as the reference.
        Fixed32 tolerance = Fixed32.FromDouble(0.001);
        if (sB > sA + tolerance) {
            pa = b; xfPA = xfB; pb = a; xfPB = xfA; bestEdge = edgeB; flip = true;
        } else {
            pa = a; xfPA = xfA; pb = b; xfPB = xfB; bestEdge = edgeA; flip = false;
        }

        int vc = pa.Verts.Length;
        // n, v1 and v2 describe the reference face in world space.
        FixVec2 n = xfPA.Rotate(pa.Normals[bestEdge]);
        FixVec2 v1 = xfPA.Apply(pa.Verts[bestEdge]);
        FixVec2 v2 = xfPA.Apply(pa.Verts[(bestEdge + 1) % vc]);

        // The incident edge is the one on the other polygon whose normal is most opposed to n,
        // that is, the edge most nearly facing the reference face.
        int incVert = FindIncidentEdge(pb, xfPB, n);
        int icVc = pb.Verts.Length;
        FixVec2 c1 = xfPB.Apply(pb.Verts[incVert]);
        FixVec2 c2 = xfPB.Apply(pb.Verts[(incVert + 1) % icVc]);

        // sideNormal runs from v1 to v2. The two clips keep only the part of the incident edge
        // whose projection falls between the face's endpoints.
        FixVec2 sideNormal = (v2 - v1).Normalized();
        Fixed32 sideOffsetL = sideNormal.Dot(v1);
        Fixed32 sideOffsetR = sideNormal.Dot(v2);

        // Clip incident edge: first by left side (-side_normal).
        if (!ClipSegmentToLine(ref c1, ref c2, -sideNormal, -sideOffsetL)) return false;
        // Then right side.
        if (!ClipSegmentToLine(ref c1, ref c2, sideNormal, sideOffsetR)) return false;

        // Keep contact points at or below the reference face.
        Fixed32 angle = n.Dot(v1);
        // angle holds the reference face's offset n·v1, so sep1 and sep2 are the signed depths of
        // the clipped points against that face. Points above the face are dropped, and the first
        // kept point always fills P0.
        int count = 0;
        // Contacts are assembled locally and copied to m only once a point survives.
        Manifold2D mX = default;
        mX.Normal = flip ? -n : n;
        Fixed32 sep1 = n.Dot(c1) - angle;
        if (sep1.Raw <= 0) {
            mX.P0.Position = c1;
            mX.P0.Separation = sep1;
            count++;
        }
        Fixed32 sep2 = n.Dot(c2) - angle;
        if (sep2.Raw <= 0) {
            if (count == 0) { mX.P0.Position = c2; mX.P0.Separation = sep2; }
            else { mX.P1.Position = c2; mX.P1.Separation = sep2; }
            count++;
        }
        if (count == 0) return false;

        mX.Count = count;
        m = mX;
        return true;
    }

    /// <summary>
    /// For each edge of a, the deepest vertex of b gives the separation along that edge's normal,
    /// and the largest such value over a's edges is returned with its index. Positive means a gap,
    /// non-positive means the least penetration. The cost is the product of the two vertex counts.
    /// </summary>
    private static int FindMaxSeparation(out Fixed32 maxSep,
        Shape2D a, in Transform2D xfA, Shape2D b, in Transform2D xfB) {
        int vcA = a.Verts.Length;
        maxSep = Fixed32.MinValue;
        int best = 0;
        for (int i = 0; i < vcA; i++) {
            FixVec2 n = xfA.Rotate(a.Normals[i]);
            FixVec2 v1 = xfA.Apply(a.Verts[i]);
            Fixed32 sep = Fixed32.MaxValue;
            for (int j = 0; j < b.Verts.Length; j++) {
                FixVec2 v2 = xfB.Apply(b.Verts[j]);
                Fixed32 s = n.Dot(v2 - v1);
                if (s < sep) sep = s;
            }
            if (sep > maxSep) { maxSep = sep; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Chooses the edge whose world normal has the smallest dot product with the reference normal.
    /// </summary>
    private static int FindIncidentEdge(Shape2D inc, in Transform2D xf, FixVec2 refNormalW) {
        int icVc = inc.Verts.Length;
        int chosen = 0;
        Fixed32 minDot = Fixed32.MaxValue;
        for (int i = 0; i < icVc; i++) {
            FixVec2 rn = xf.Rotate(inc.Normals[i]);
            Fixed32 d = refNormalW.Dot(rn);
            if (d < minDot) { minDot = d; chosen = i; }
        }
        return chosen;
    }

    /// <summary>
    /// Keeps the part of the segment where normal·p - offset &lt;= 0. If exactly one end is
    /// outside, that end moves to t = d1/(d1-d2). The two values then have opposite signs, or one
    /// is zero and the other positive, so the denominator is never zero. Example: d1 = 2 and d2 =
    /// -2 give the midpoint.
    /// </summary>
    private static bool ClipSegmentToLine(ref FixVec2 v1, ref FixVec2 v2, FixVec2 normal, Fixed32 offset) {
        Fixed32 d1 = normal.Dot(v1) - offset;
        Fixed32 d2 = normal.Dot(v2) - offset;
        bool i1 = d1.Raw <= 0, i2 = d2.Raw <= 0;
        if (i1 && i2) return true;
        if (!i1 && !i2) return false;
        Fixed32 t = d1 / (d1 - d2);
        FixVec2 point = v1 + (v2 - v1) * t;
        if (!i1) v1 = point; else v2 = point;
        return true;
    }

    /// <summary>
    /// A capsule is the segment between its first two vertices, thickened by its radius. flip is
    /// set when the capsule is shape b, so the callee can orient the normal from a to b.
    /// </summary>
    private static bool CollideWithCapsule(Shape2D a, in Transform2D xfA, Shape2D b, in Transform2D xfB,
                                            ref Manifold2D m) {
        if (a.Type == ShapeType2D.Capsule && b.Type == ShapeType2D.Circle) {
            return CapsulePoint(SegA(a, xfA), SegB(a, xfA), a.Radius, WorldCenter(b, xfB), b.Radius,
                ref m, flip: false);
        }
        if (a.Type == ShapeType2D.Circle && b.Type == ShapeType2D.Capsule) {
            return CapsulePoint(SegA(b, xfB), SegB(b, xfB), b.Radius, WorldCenter(a, xfA), a.Radius,
                ref m, flip: true);
        }
        if (a.Type == ShapeType2D.Capsule && b.Type == ShapeType2D.Capsule) {
            return CapsuleCapsule(SegA(a, xfA), SegB(a, xfA), a.Radius,
                SegA(b, xfB), SegB(b, xfB), b.Radius, ref m);
        }
        if (a.Type == ShapeType2D.Capsule && b.Type == ShapeType2D.Polygon) {
            return CapsulePolygon(SegA(a, xfA), SegB(a, xfA), a.Radius, b, xfB, ref m, flip: false);
        }
        if (a.Type == ShapeType2D.Polygon && b.Type == ShapeType2D.Capsule) {
            return CapsulePolygon(SegA(b, xfB), SegB(b, xfB), b.Radius, a, xfA, ref m, flip: true);
        }
        return false;
    }

    /// <summary>
    /// Only Verts[0] and Verts[1] are read, so capsules need at least two vertices.
    /// </summary>
    private static FixVec2 SegA(Shape2D s, in Transform2D xf) => xf.Apply(s.Verts[0]);
    private static FixVec2 SegB(Shape2D s, in Transform2D xf) => xf.Apply(s.Verts[1]);

    /// <summary>
    /// Example: the segment (0,0)-(2,0) with radius 0.5 against a circle at (1,1) with radius 0.5.
    /// The closest point is (1,0) and the distance 1 equals rr, so it is a hit with separation 0,
    /// normal +Y and contact point (1,0.5) on the circle.
    /// </summary>
    private static bool CapsulePoint(FixVec2 a1, FixVec2 a2, Fixed32 ra,
                                     FixVec2 c, Fixed32 rb, ref Manifold2D m, bool flip) {
        FixVec2 closest = ClosestOnSegment(a1, a2, c);
        Fixed32 rr = ra + rb;
        long dist = FixMath.DistanceSquaredRaw(closest, c);
        if (dist > SquareRaw(rr.Raw)) return false;
        Fixed32 dist32 = Fixed32.FromRaw(unchecked((int)FixMath.SqrtRawQ16(dist)));
        FixVec2 normal = new(Fixed32.Zero, Fixed32.One);
        FixVec2 nrm = dist32.Raw > 0
            ? CanonicalizeDerivedNormal(FixMath.Direction(closest, c), c - closest, normal)
            : normal;
        // The normal points from the segment toward the circle. The contact point is the circle's
        // surface point facing the segment, whichever way the normal is reported.
        m.Normal = flip ? -nrm : nrm;
        m.Count = 1;
        m.P0.Position = c - nrm * rb;
        m.P0.Separation = dist32 - rr;
        return true;
    }

    /// <summary>
    /// The normal runs from a's closest core point toward b's, and the contact point lies on b's
    /// surface facing a.
    /// </summary>
    private static bool CapsuleCapsule(FixVec2 a1, FixVec2 a2, Fixed32 ra,
                                       FixVec2 b1, FixVec2 b2, Fixed32 rb, ref Manifold2D m) {
        ClosestBetweenSegments(a1, a2, b1, b2, out FixVec2 ca, out FixVec2 cb);
        Fixed32 rr = ra + rb;
        long dist = FixMath.DistanceSquaredRaw(ca, cb);
        if (dist > SquareRaw(rr.Raw)) return false;
        Fixed32 dist32 = Fixed32.FromRaw(unchecked((int)FixMath.SqrtRawQ16(dist)));
        FixVec2 normal = new(Fixed32.Zero, Fixed32.One);
        FixVec2 nrm = dist32.Raw > 0
            ? CanonicalizeDerivedNormal(FixMath.Direction(ca, cb), cb - ca, normal)
            : normal;
        m.Normal = nrm;
        m.Count = 1;
        m.P0.Position = cb - nrm * rb;
        m.P0.Separation = dist32 - rr;
        return true;
    }

    private static bool CapsulePolygon(FixVec2 a1, FixVec2 a2, Fixed32 ra,
                                       Shape2D poly, in Transform2D xf, ref Manifold2D m, bool flip) {
        // dist, ca and cb track the closest pair between the core segment and any polygon edge.
        // bestSep, bestN and bestPoint track the axis of least penetration.
        int vc = poly.Verts.Length;
        long dist = long.MaxValue;
        FixVec2 ca = a1, cb = a1;
        // Separating axes: the polygon's edge normals and the core segment's normal.
        Fixed32 bestSep = Fixed32.MinValue;
        FixVec2 bestN = new(Fixed32.Zero, Fixed32.One);
        FixVec2 bestPoint = a1;
        for (int i = 0; i < vc; i++) {
            FixVec2 v1 = xf.Apply(poly.Verts[i]);
            FixVec2 v2 = xf.Apply(poly.Verts[(i + 1) % vc]);
            ClosestBetweenSegments(a1, a2, v1, v2, out FixVec2 c1, out FixVec2 c2);
            long d = FixMath.DistanceSquaredRaw(c1, c2);
            if (d < dist) { dist = d; ca = c1; cb = c2; }
            FixVec2 en = xf.Rotate(poly.Normals[i]);
            // On each edge normal, the deeper of the two segment endpoints sets the separation.
            // bestPoint is that endpoint projected onto the edge line.
            Fixed32 s1 = en.Dot(a1 - v1);
            Fixed32 s2 = en.Dot(a2 - v1);
            Fixed32 sMin = s1 < s2 ? s1 : s2;
            if (sMin > bestSep) {
                bestSep = sMin;
                bestN = en;
                bestPoint = (s1 < s2 ? a1 : a2) - en * sMin;
            }
        }
        // su is the segment direction turned a quarter turn counterclockwise. A zero-length core
        // cannot be normalized, so only the polygon's own axes count then.
        if (RayCast2D.TryNormalizeDirection(new FixVec2(a1.Y - a2.Y, a2.X - a1.X), out FixVec2 su)) {
            Fixed32 k = su.Dot(a1);
            Fixed32 pMin = Fixed32.MaxValue, pMax = Fixed32.MinValue;
            FixVec2 vMin = a1, vMax = a1;
            for (int i = 0; i < vc; i++) {
                FixVec2 w = xf.Apply(poly.Verts[i]);
                Fixed32 p = su.Dot(w);
                if (p < pMin) { pMin = p; vMin = w; }
                if (p > pMax) { pMax = p; vMax = w; }
            }
            // Polygon on the -su side of the segment's line: pushed apart along +su.
            Fixed32 below = k - pMax;
            if (below > bestSep) { bestSep = below; bestN = su; bestPoint = vMax; }
            // Polygon on the +su side: pushed apart along -su.
            Fixed32 above = pMin - k;
            if (above > bestSep) { bestSep = above; bestN = -su; bestPoint = vMin; }
        }
        // A non-positive bestSep or a zero distance means the core segment touches or enters the
        // polygon, so the axis result is reported. bestN points from the polygon toward the
        // capsule, hence the negation when the capsule is a.
        if (bestSep.Raw <= 0 || dist == 0) {
            FixVec2 fn = CanonicalizeNormal(bestN);
            m.Normal = flip ? fn : -fn;
            m.Count = 1;
            m.P0.Position = bestPoint;
            m.P0.Separation = bestSep - ra;
            return true;
        }
        // Otherwise the core is outside, and the closest pair decides the hit as for a zero-radius
        // polygon: the normal runs from the core toward the polygon and the contact point lies on
        // the polygon's boundary.
        if (dist > SquareRaw(ra.Raw)) return false;
        Fixed32 dist32 = Fixed32.FromRaw(unchecked((int)FixMath.SqrtRawQ16(dist)));
        FixVec2 normal = new(Fixed32.Zero, Fixed32.One);
        FixVec2 nrm = dist32.Raw > 0
            ? CanonicalizeDerivedNormal(FixMath.Direction(ca, cb), cb - ca, normal)
            : normal;
        m.Normal = flip ? -nrm : nrm;
        m.Count = 1;
        m.P0.Position = cb;
        m.P0.Separation = dist32 - ra;
        return true;
    }

    /// <summary>
    /// Projects p onto the segment as a raw fraction clamped to [0, One.Raw]. A zero-length segment
    /// returns its start.
    /// </summary>
    private static FixVec2 ClosestOnSegment(FixVec2 a, FixVec2 b, FixVec2 p) {
        RawVec2 ab = Difference(b, a);
        long denom = DotRaw(ab, ab);
        if (denom == 0) return a;
        int fraction = ClampUnit(DivideRaw(DotRaw(Difference(p, a), ab), denom));
        return PointAlong(a, ab, fraction);
    }

    /// <summary>
    /// Finds the parameters s and t of the closest points on two segments. A segment of zero length
    /// is treated as a point, whose parameter is fixed at 0.
    /// </summary>
    private static void ClosestBetweenSegments(FixVec2 p1, FixVec2 q1, FixVec2 p2, FixVec2 q2,
        out FixVec2 c1, out FixVec2 c2) {
        RawVec2 d1 = Difference(q1, p1);
        RawVec2 d2 = Difference(q2, p2);
        RawVec2 r = Difference(p1, p2);
        long a = DotRaw(d1, d1);
        long e = DotRaw(d2, d2);
        long f = DotRaw(d2, r);
        if (a == 0 && e == 0) {
            c1 = p1;
            c2 = p2;
            return;
        }

        int s;
        int t;
        if (a == 0) {
            s = 0;
            t = ClampUnit(DivideRaw(f, e));
        } else {
            long c = DotRaw(d1, r);
            if (e == 0) {
                t = 0;
                s = ClampUnit(DivideRaw(-c, a));
            } else {
                long b = DotRaw(d1, d2);
                System.Int128 determinant = MultiplyRaw(a, e) - MultiplyRaw(b, b);
                // A zero determinant means the lines are parallel. s = 0 is taken and t is then
                // solved from it.
                s = determinant != 0 ? ClampUnit(DivideRaw(MultiplyRaw(b, f) - MultiplyRaw(c, e), determinant)) : 0;
                // t is solved for the clamped s. If t leaves [0,1], it is clamped and s is
                // recomputed against that endpoint.
                System.Int128 tNumerator = MultiplyRaw(b, s) + f;
                System.Int128 tRaw = DivideRaw(tNumerator, e);
                if (tRaw < 0) {
                    t = 0;
                    s = ClampUnit(DivideRaw(-c, a));
                } else if (tRaw > Fixed32.One.Raw) {
                    t = Fixed32.One.Raw;
                    s = ClampUnit(DivideRaw((System.Int128)b - c, a));
                } else {
                    t = (int)tRaw;
                }
            }
        }

        c1 = PointAlong(p1, d1, s);
        c2 = PointAlong(p2, d2, t);
    }

    /// <summary>
    /// Holds raw differences in long so subtracting two int raws cannot overflow, for example
    /// int.MaxValue minus int.MinValue.
    /// </summary>
    private readonly struct RawVec2 {
        internal readonly long X;
        internal readonly long Y;
        internal RawVec2(long x, long y) { X = x; Y = y; }
    }

    private static RawVec2 Difference(FixVec2 a, FixVec2 b) => new(
        (long)a.X.Raw - b.X.Raw,
        (long)a.Y.Raw - b.Y.Raw);

    /// <summary>
    /// Products are formed in Int128 and shifted right 16 bits back to raw scale before narrowing
    /// to long.
    /// </summary>
    private static long DotRaw(RawVec2 a, RawVec2 b) =>
        unchecked((long)(((System.Int128)a.X * b.X >> 16) + ((System.Int128)a.Y * b.Y >> 16)));

    private static System.Int128 MultiplyRaw(long a, long b) => (System.Int128)a * b >> 16;

    /// <summary>
    /// The numerator is shifted left 16 bits first so the quotient stays in raw scale. Example: raw
    /// 1.5 over raw 3 gives raw 0.5. Callers check that the denominator is non-zero before calling.
    /// </summary>
    private static System.Int128 DivideRaw(System.Int128 numerator, System.Int128 denominator) =>
        (numerator << 16) / denominator;

    /// <summary>
    /// Clamps a raw fraction to [0, One.Raw], so it always fits in int.
    /// </summary>
    private static int ClampUnit(System.Int128 raw) => raw <= 0
        ? 0
        : raw >= Fixed32.One.Raw ? Fixed32.One.Raw : (int)raw;

    /// <summary>
    /// Throws when the interpolated point does not fit Fixed32's int raw range instead of wrapping
    /// it.
    /// </summary>
    private static FixVec2 PointAlong(FixVec2 origin, RawVec2 delta, int fractionRaw) {
        System.Int128 x = origin.X.Raw + ((System.Int128)delta.X * fractionRaw >> 16);
        System.Int128 y = origin.Y.Raw + ((System.Int128)delta.Y * fractionRaw >> 16);
        if (x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue)
            throw new System.InvalidOperationException("Closest segment point exceeds the Fixed32 coordinate range.");
        return new FixVec2(Fixed32.FromRaw(unchecked((int)x)), Fixed32.FromRaw(unchecked((int)y)));
    }

    /// <summary>
    /// Squares a raw value, keeping the result at raw scale, for the squared-radius comparisons.
    /// </summary>
    private static long SquareRaw(long raw) =>
        unchecked((long)((System.Int128)raw * raw >> 16));
}
