/*
 * Tests two convex shapes for overlap and measures their penetration in fixed point. It runs GJK
 * on the Minkowski difference (the support of a along a direction minus the support of b against
 * it). When GJK ends with a tetrahedron around the origin, EPA expands it to the face nearest the
 * origin. RunGjk keeps the newest support point at simplex index 0, and UpdateSimplex with Line,
 * Triangle and Tetra shrinks the simplex and picks the next direction. Every subtraction, cross
 * and dot is widened to long and range-checked, so overflow aborts the query instead of wrapping.
 */
using System;
using System.Runtime.CompilerServices;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    public static class Gjk3D
    {
        /// <summary>
        /// EPA round count up to which the stack-buffered Epa is used; larger requests go to
        /// EpaGrowable.
        /// </summary>
        private const int MaxEpaIterations = 64;
        /// <summary>
        /// Four tetrahedron vertices plus one new support point per round, so the stack vertex
        /// buffer holds every vertex that MaxEpaIterations rounds can add.
        /// </summary>
        private const int MaxEpaVertices = MaxEpaIterations + 4;
        /// <summary>
        /// Fixed face capacity of the stack polytope; needing more makes Epa report failure instead
        /// of growing.
        /// </summary>
        private const int MaxEpaFaces = 512;
        /// <summary>
        /// Sized like the face buffer because every horizon edge becomes one new face.
        /// </summary>
        private const int MaxEpaHorizonEdges = MaxEpaFaces;

        /// <summary>
        /// Interface-typed entry point with 32 GJK iterations by default; running out of iterations
        /// is reported as no intersection.
        /// </summary>
        public static bool Intersect(ISupport3D a, ISupport3D b, int maxIterations = 32)
        {
            return IntersectCore<ISupport3D, ISupport3D>(a, b, maxIterations);
        }

        /// <summary>
        /// Struct-constrained overload: each shape type is its own generic argument, so Support is
        /// called on the struct without boxing it into the interface.
        /// </summary>
        public static bool Intersect<TA, TB>(TA a, TB b, int maxIterations = 32)
            where TA : struct, ISupport3D
            where TB : struct, ISupport3D
        {
            return IntersectCore(a, b, maxIterations);
        }

        /// <summary>
        /// True only when EPA produced a normal and depth. Separation, a GJK result with fewer than
        /// four points, and overflow all give false with zero outputs.
        /// </summary>
        public static bool TryPenetration(ISupport3D a, ISupport3D b, out FixVec3 normal, out Fixed32 depth, int maxIterations = 48)
        {
            return TryPenetrationCore<ISupport3D, ISupport3D>(a, b, out normal, out depth, maxIterations);
        }

        public static bool TryPenetration<TA, TB>(TA a, TB b, out FixVec3 normal, out Fixed32 depth, int maxIterations = 48)
            where TA : struct, ISupport3D
            where TB : struct, ISupport3D
        {
            return TryPenetrationCore(a, b, out normal, out depth, maxIterations);
        }

        /// <summary>
        /// Like TryPenetration, but it separates Separated from OverlapUnresolved, where GJK found
        /// overlap but no depth could be computed.
        /// </summary>
        internal static GjkPenetrationStatus3D ClassifyPenetration<TA, TB>(TA a, TB b, out FixVec3 normal, out Fixed32 depth, int maxIterations = 48)
            where TA : struct, ISupport3D
            where TB : struct, ISupport3D
        {
            return ClassifyPenetrationCore(a, b, out normal, out depth, maxIterations);
        }

        /// <summary>
        /// Only the yes/no answer matters here, so the final simplex and its point count are
        /// discarded.
        /// </summary>
        private static bool IntersectCore<TA, TB>(TA a, TB b, int maxIterations)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            Span<FixVec3> simplex = stackalloc FixVec3[4];
            simplex.Clear();
            return RunGjk(ref a, ref b, maxIterations, simplex, out _);
        }

        private static bool TryPenetrationCore<TA, TB>(TA a, TB b, out FixVec3 normal, out Fixed32 depth, int maxIterations)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            return ClassifyPenetrationCore(a, b, out normal, out depth, maxIterations) == GjkPenetrationStatus3D.Resolved;
        }

        private static GjkPenetrationStatus3D ClassifyPenetrationCore<TA, TB>(TA a, TB b, out FixVec3 normal, out Fixed32 depth, int maxIterations)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            normal = FixVec3.Zero;
            depth = Fixed32.Zero;

            Span<FixVec3> simplex = stackalloc FixVec3[4];
            simplex.Clear();

            // GJK uses a fixed limit of 32 iterations here; maxIterations is passed only to EPA.
            if (!RunGjk(ref a, ref b, 32, simplex, out int count))
            {
                return GjkPenetrationStatus3D.Separated;
            }

            // EPA needs a full tetrahedron to start from. GJK can also report overlap with fewer
            // points when its direction becomes zero, and that case is reported as unresolved.
            if (count < 4 || !Epa(ref a, ref b, simplex, maxIterations, out normal, out depth))
            {
                return GjkPenetrationStatus3D.OverlapUnresolved;
            }

            return GjkPenetrationStatus3D.Resolved;
        }

        /// <summary>
        /// Fails if the direction has an int.MinValue component, which cannot be negated for b, or
        /// if the raw difference leaves int range.
        /// </summary>
        private static bool TryMinkowskiSupport<TA, TB>(ref TA a, ref TB b, FixVec3 direction, out FixVec3 support)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            if (!TryNegate(direction, out var negatedDirection))
            {
                support = default;
                return false;
            }

            var supA = a.Support(direction);
            var supB = b.Support(negatedDirection);

            long x = (long)supA.X.Raw - supB.X.Raw;
            long y = (long)supA.Y.Raw - supB.Y.Raw;
            long z = (long)supA.Z.Raw - supB.Z.Raw;
            if (x < int.MinValue || x > int.MaxValue
                || y < int.MinValue || y > int.MaxValue
                || z < int.MinValue || z > int.MaxValue)
            {
                support = default;
                return false;
            }

            support = new FixVec3(
                Fixed32.FromRaw((int)x),
                Fixed32.FromRaw((int)y),
                Fixed32.FromRaw((int)z));
            return true;
        }

        /// <summary>
        /// The first point comes from the +X direction, and the search then heads from it toward
        /// the origin; if that point is the origin, +X is used again. On return, simplex[0..count)
        /// holds the last simplex.
        /// </summary>
        private static bool RunGjk<TA, TB>(ref TA a, ref TB b, int maxIterations, Span<FixVec3> simplex, out int count)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            count = 0;
            if (!TryMinkowskiSupport(ref a, ref b, new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero), out simplex[0]))
            {
                return false;
            }

            if (!TryNegate(simplex[0], out var direction))
            {
                return false;
            }

            if (FixMath.LengthSquaredRaw(direction) == 0)
            {
                direction = new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero);
            }

            count = 1;
            for (int iter = 0; iter < maxIterations; iter++)
            {
                if (!TryMinkowskiSupport(ref a, ref b, direction, out var point))
                {
                    return false;
                }

                // The farthest point toward the origin did not get past it, so the Minkowski
                // difference cannot contain the origin. A dot of exactly zero is not treated as
                // separation.
                if (FixMath.DotRaw(point, direction) < 0)
                {
                    return false;
                }

                // Shifts the older points up one slot so the new point becomes s[0], the vertex
                // every update case works from. count is at most 3 before the shift, because
                // UpdateSimplex either shrinks a tetrahedron or returns ContainsOrigin.
                for (int i = count; i > 0; i--)
                {
                    simplex[i] = simplex[i - 1];
                }
                simplex[0] = point;
                count++;

                var result = UpdateSimplex(simplex, ref count, ref direction);
                if (result == SimplexUpdateResult.Invalid)
                {
                    return false;
                }
                if (result == SimplexUpdateResult.ContainsOrigin)
                {
                    return true;
                }
                // A zero direction means the origin lies on the current point, edge or face, or
                // the fixed-point crosses truncated to zero. It is reported as overlap even when
                // count is below 4.
                if (FixMath.LengthSquaredRaw(direction) == 0)
                {
                    return true;
                }
            }

            // Running out of iterations is reported as no intersection.
            return false;
        }

        /// <summary>
        /// Negating int.MinValue overflows in two's complement, so a vector with such a component
        /// has no negation here.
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
        /// Computes ao, the vector from the newest point to the origin, then dispatches on n (2 or
        /// 3; anything else goes to Tetra). Each case may drop points by rewriting s and n, and it
        /// sets d to the next search direction.
        /// </summary>
        private static SimplexUpdateResult UpdateSimplex(Span<FixVec3> s, ref int n, ref FixVec3 d)
        {
            var a = s[0];
            if (!TryNegate(a, out var ao))
            {
                return SimplexUpdateResult.Invalid;
            }

            switch (n)
            {
                case 2:
                    return Line(s, ref n, ref d, a, ao);
                case 3:
                    return Triangle(s, ref n, ref d, a, ao);
                default:
                    return Tetra(s, ref n, ref d, a, ao);
            }
        }

        /// <summary>
        /// If the origin lies past a in the direction of b (ab·ao &gt; 0), both points stay and d
        /// becomes (ab × ao) × ab, perpendicular to ab and toward the origin. Otherwise only a
        /// remains and d points straight at the origin.
        /// </summary>
        private static SimplexUpdateResult Line(Span<FixVec3> s, ref int n, ref FixVec3 d, FixVec3 a, FixVec3 ao)
        {
            if (!TrySubtract(s[1], a, out var ab))
            {
                return SimplexUpdateResult.Invalid;
            }
            if (FixMath.DotRaw(ab, ao) > 0)
            {
                if (!TryCross(ab, ao, out var tmp) || !TryCross(tmp, ab, out d))
                {
                    return SimplexUpdateResult.Invalid;
                }
                // The triple product is zero when the origin is on the line through a and b, or
                // when truncation zeroes it. Any direction perpendicular to ab then works: ab × X
                // is tried first, then ab × Y when ab is parallel to X.
                if (FixMath.LengthSquaredRaw(d) == 0)
                {
                    if (!TryCross(ab, new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero), out d))
                    {
                        return SimplexUpdateResult.Invalid;
                    }
                    if (FixMath.LengthSquaredRaw(d) == 0
                        && !TryCross(ab, new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero), out d))
                    {
                        return SimplexUpdateResult.Invalid;
                    }
                }
            }
            else
            {
                s[0] = a;
                n = 1;
                d = ao;
            }
            return SimplexUpdateResult.Continue;
        }

        /// <summary>
        /// abc is the face normal, abc × ac points out of edge ac within the plane, and ab × abc
        /// points out of edge ab. The origin is tested against these edge regions first and then
        /// against the two sides of the face.
        /// </summary>
        private static SimplexUpdateResult Triangle(Span<FixVec3> s, ref int n, ref FixVec3 d, FixVec3 a, FixVec3 ao)
        {
            var b = s[1];
            var c = s[2];
            if (!TrySubtract(b, a, out var ab)
                || !TrySubtract(c, a, out var ac)
                || !TryCross(ab, ac, out var abc)
                || !TryCross(abc, ac, out var abc_ac))
            {
                return SimplexUpdateResult.Invalid;
            }

            if (FixMath.DotRaw(abc_ac, ao) > 0)
            {
                // The origin is beyond edge ac, so a and c are kept with a direction perpendicular
                // to ac; otherwise the region next to ab is resolved by Line.
                if (FixMath.DotRaw(ac, ao) > 0)
                {
                    s[1] = c;
                    n = 2;
                    if (!TryCross(ac, ao, out var tmp) || !TryCross(tmp, ac, out d))
                    {
                        return SimplexUpdateResult.Invalid;
                    }
                    return SimplexUpdateResult.Continue;
                }
                s[1] = b;
                n = 2;
                return Line(s, ref n, ref d, a, ao);
            }

            if (!TryCross(ab, abc, out var ab_abc))
            {
                return SimplexUpdateResult.Invalid;
            }
            if (FixMath.DotRaw(ab_abc, ao) > 0)
            {
                s[1] = b;
                n = 2;
                return Line(s, ref n, ref d, a, ao);
            }

            // The origin is above or below the face. When it is below, the normal is negated and b
            // and c are swapped, so the stored winding matches the new direction.
            if (FixMath.DotRaw(abc, ao) > 0)
            {
                d = abc;
            }
            else
            {
                if (!TryNegate(abc, out d))
                {
                    return SimplexUpdateResult.Invalid;
                }
                s[1] = c;
                s[2] = b;
            }
            n = 3;
            return SimplexUpdateResult.Continue;
        }

        /// <summary>
        /// Tetrahedron a, b, c, e with a newest; e is the fourth vertex because d already names the
        /// direction. Only the three faces touching a are tested, never face b, c, e. If the origin
        /// is outside one of them, that face goes to Triangle; if it is outside none, the origin is
        /// enclosed.
        /// </summary>
        private static SimplexUpdateResult Tetra(Span<FixVec3> s, ref int n, ref FixVec3 d, FixVec3 a, FixVec3 ao)
        {
            var b = s[1];
            var c = s[2];
            var e = s[3];
            if (!TrySubtract(b, a, out var ab)
                || !TrySubtract(c, a, out var ac)
                || !TrySubtract(e, a, out var ad)
                || !TryCross(ab, ac, out var abc)
                || !TryCross(ac, ad, out var acd)
                || !TryCross(ad, ab, out var adb))
            {
                return SimplexUpdateResult.Invalid;
            }

            // Each normal is flipped when it points toward the vertex off its face, so all three
            // point out of the tetrahedron whatever the point order.
            if (FixMath.DotRaw(abc, ad) > 0 && !TryNegate(abc, out abc))
            {
                return SimplexUpdateResult.Invalid;
            }
            if (FixMath.DotRaw(acd, ab) > 0 && !TryNegate(acd, out acd))
            {
                return SimplexUpdateResult.Invalid;
            }
            if (FixMath.DotRaw(adb, ac) > 0 && !TryNegate(adb, out adb))
            {
                return SimplexUpdateResult.Invalid;
            }

            if (FixMath.DotRaw(abc, ao) > 0)
            {
                s[1] = b;
                s[2] = c;
                n = 3;
                return Triangle(s, ref n, ref d, a, ao);
            }

            if (FixMath.DotRaw(acd, ao) > 0)
            {
                s[1] = c;
                s[2] = e;
                n = 3;
                return Triangle(s, ref n, ref d, a, ao);
            }

            if (FixMath.DotRaw(adb, ao) > 0)
            {
                s[1] = e;
                s[2] = b;
                n = 3;
                return Triangle(s, ref n, ref d, a, ao);
            }

            return SimplexUpdateResult.ContainsOrigin;
        }

        /// <summary>
        /// Differences are formed in long so they can be range-checked before narrowing.
        /// </summary>
        private static bool TrySubtract(FixVec3 left, FixVec3 right, out FixVec3 difference)
        {
            return TryVectorRaw(
                left.X.Raw - (long)right.X.Raw,
                left.Y.Raw - (long)right.Y.Raw,
                left.Z.Raw - (long)right.Z.Raw,
                out difference);
        }

        /// <summary>
        /// Each raw product is formed in long and shifted right by 16 before the subtraction, which
        /// treats raw values as having 16 fraction bits. For example, raw (65536,0,0) × (0,65536,0)
        /// gives z = (65536·65536 &gt;&gt; 16) − 0 = 65536. Small inputs can truncate to zero.
        /// </summary>
        private static bool TryCross(FixVec3 left, FixVec3 right, out FixVec3 cross)
        {
            long x = ((long)left.Y.Raw * right.Z.Raw >> 16) - ((long)left.Z.Raw * right.Y.Raw >> 16);
            long y = ((long)left.Z.Raw * right.X.Raw >> 16) - ((long)left.X.Raw * right.Z.Raw >> 16);
            long z = ((long)left.X.Raw * right.Y.Raw >> 16) - ((long)left.Y.Raw * right.X.Raw >> 16);

            return TryVectorRaw(x, y, z, out cross);
        }

        /// <summary>
        /// Narrows three long raw components to a FixVec3 and fails if any of them falls outside
        /// int range.
        /// </summary>
        private static bool TryVectorRaw(long x, long y, long z, out FixVec3 value)
        {
            if (x < int.MinValue || x > int.MaxValue
                || y < int.MinValue || y > int.MaxValue
                || z < int.MinValue || z > int.MaxValue)
            {
                value = default;
                return false;
            }

            value = new FixVec3(
                Fixed32.FromRaw((int)x),
                Fixed32.FromRaw((int)y),
                Fixed32.FromRaw((int)z));
            return true;
        }

        /// <summary>
        /// Each round takes the face nearest the origin and finds the Minkowski support along its
        /// outward normal. It stops once that support is within 16 raw units of the face plane.
        /// Otherwise it removes every face the new point sees and joins the horizon to it. Fails on
        /// overflow, on full buffers, or if no face remains.
        /// </summary>
        private static bool Epa<TA, TB>(ref TA a, ref TB b, ReadOnlySpan<FixVec3> tetrahedron, int maxIterations, out FixVec3 normal, out Fixed32 depth)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            normal = FixVec3.Zero;
            depth = Fixed32.Zero;

            if (maxIterations > MaxEpaIterations)
            {
                return EpaGrowable(ref a, ref b, tetrahedron, maxIterations, out normal, out depth);
            }

            Span<FixVec3> verts = stackalloc FixVec3[MaxEpaVertices];
            tetrahedron.CopyTo(verts);
            int vc = 4;

            // TryMakeFace turns each normal away from the origin, which lies inside the
            // tetrahedron, so the starting faces point outward whatever the index order.
            Span<Face> faces = stackalloc Face[MaxEpaFaces];
            int fc = 4;
            if (!TryMakeFace(verts, 0, 1, 2, out faces[0])
                || !TryMakeFace(verts, 0, 1, 3, out faces[1])
                || !TryMakeFace(verts, 0, 2, 3, out faces[2])
                || !TryMakeFace(verts, 1, 2, 3, out faces[3]))
            {
                return false;
            }

            Span<HorizonEdge> horizon = stackalloc HorizonEdge[MaxEpaHorizonEdges];

            for (int iter = 0; iter < maxIterations; iter++)
            {
                int minIdx = 0;
                var minDist = faces[0].Dist;
                for (int i = 1; i < fc; i++)
                {
                    if (faces[i].Dist.Raw < minDist.Raw)
                    {
                        minDist = faces[i].Dist;
                        minIdx = i;
                    }
                }
                var cn = faces[minIdx].Normal;

                if (!TryMinkowskiSupport(ref a, ref b, cn, out var w))
                {
                    return false;
                }

                if (!TryDotFixed(w, cn, out var dw))
                {
                    return false;
                }
                // The support reaches at most 16 raw units past the nearest face, so the polytope
                // has met the boundary along cn. The depth reported is the support distance dw,
                // not the face distance.
                if ((long)dw.Raw - minDist.Raw <= 16L)
                {
                    normal = cn;
                    depth = dw;
                    return true;
                }

                if (vc == verts.Length)
                {
                    return false;
                }
                int wi = vc;
                verts[vc++] = w;

                int hn = 0;
                // Removes the faces that w lies beyond, walking backwards so RemoveAt's shifting
                // skips no unvisited face. An edge shared by two removed faces enters the horizon
                // once in each direction and cancels, leaving only the boundary loop.
                for (int i = fc - 1; i >= 0; i--)
                {
                    var f = faces[i];
                    if (FixMath.DotRaw(f.Normal, w) - f.Dist.Raw > 0)
                    {
                        if (!AddEdge(horizon, ref hn, f.A, f.B)
                            || !AddEdge(horizon, ref hn, f.B, f.C)
                            || !AddEdge(horizon, ref hn, f.C, f.A))
                        {
                            return false;
                        }
                        RemoveAt(faces, ref fc, i);
                    }
                }

                // Each horizon edge yields one face, so this bound keeps every faces[fc] write
                // below in range.
                if (fc + hn > faces.Length)
                {
                    return false;
                }

                for (int i = 0; i < hn; i++)
                {
                    var e = horizon[i];
                    // The new face keeps the horizon edge's direction and adds w; TryMakeFace
                    // still reorients it by the origin.
                    if (!TryMakeFace(verts, e.A, e.B, wi, out faces[fc]))
                    {
                        return false;
                    }
                    fc++;
                }

                if (fc == 0)
                {
                    return false;
                }
            }

            // The rounds ran out without converging. The nearest face is still returned, with its
            // plane distance as depth, and this counts as success.
            int bestIdx = 0;
            var best = faces[0].Dist;
            for (int i = 1; i < fc; i++)
            {
                if (faces[i].Dist.Raw < best.Raw)
                {
                    best = faces[i].Dist;
                    bestIdx = i;
                }
            }
            normal = faces[bestIdx].Normal;
            depth = faces[bestIdx].Dist;
            return true;
        }

        /// <summary>
        /// Same expansion as Epa, but on heap lists and used when more rounds are requested than
        /// the stack buffers allow. With no capacity limits, it fails only on overflow or when no
        /// face remains.
        /// </summary>
        private static bool EpaGrowable<TA, TB>(ref TA a, ref TB b, ReadOnlySpan<FixVec3> tetrahedron, int maxIterations, out FixVec3 normal, out Fixed32 depth)
            where TA : ISupport3D
            where TB : ISupport3D
        {
            normal = FixVec3.Zero;
            depth = Fixed32.Zero;

            var verts = new System.Collections.Generic.List<FixVec3>(16)
            {
                tetrahedron[0], tetrahedron[1], tetrahedron[2], tetrahedron[3]
            };

            var faces = new System.Collections.Generic.List<Face>(24);
            if (!TryMakeFace(verts, 0, 1, 2, out var f0)
                || !TryMakeFace(verts, 0, 1, 3, out var f1)
                || !TryMakeFace(verts, 0, 2, 3, out var f2)
                || !TryMakeFace(verts, 1, 2, 3, out var f3))
            {
                return false;
            }

            faces.Add(f0);
            faces.Add(f1);
            faces.Add(f2);
            faces.Add(f3);

            for (int iter = 0; iter < maxIterations; iter++)
            {
                int minIdx = 0;
                var minDist = faces[0].Dist;
                for (int i = 1; i < faces.Count; i++)
                {
                    var f = faces[i];
                    if (f.Dist.Raw < minDist.Raw)
                    {
                        minDist = faces[i].Dist;
                        minIdx = i;
                    }
                }
                var cn = faces[minIdx].Normal;

                if (!TryMinkowskiSupport(ref a, ref b, cn, out var w))
                {
                    return false;
                }

                if (!TryDotFixed(w, cn, out var dw))
                {
                    return false;
                }
                if ((long)dw.Raw - minDist.Raw <= 16L)
                {
                    normal = cn;
                    depth = dw;
                    return true;
                }

                int wi = verts.Count;
                verts.Add(w);

                // A fresh horizon for each round; the list overload of AddEdge cancels reversed
                // duplicates the same way the span version does.
                var horizon = new System.Collections.Generic.List<(int A, int B)>(16);
                for (int i = faces.Count - 1; i >= 0; i--)
                {
                    var f = faces[i];
                    if (FixMath.DotRaw(f.Normal, w) - f.Dist.Raw > 0)
                    {
                        AddEdge(horizon, f.A, f.B);
                        AddEdge(horizon, f.B, f.C);
                        AddEdge(horizon, f.C, f.A);
                        faces.RemoveAt(i);
                    }
                }

                foreach (var e in horizon)
                {
                    if (!TryMakeFace(verts, e.A, e.B, wi, out var nf))
                    {
                        return false;
                    }
                    faces.Add(nf);
                }

                if (faces.Count == 0)
                {
                    return false;
                }
            }

            int bestIdx = 0;
            var best = faces[0].Dist;
            for (int i = 1; i < faces.Count; i++)
            {
                var f = faces[i];
                if (f.Dist.Raw < best.Raw)
                {
                    best = faces[i].Dist;
                    bestIdx = i;
                }
            }
            normal = faces[bestIdx].Normal;
            depth = faces[bestIdx].Dist;
            return true;
        }

        private readonly struct HorizonEdge
        {
            public readonly int A;
            public readonly int B;

            public HorizonEdge(int a, int b)
            {
                A = a;
                B = b;
            }
        }

        private struct Face
        {
            public int A;
            public int B;
            public int C;
            public FixVec3 Normal;
            public Fixed32 Dist;
        }

        /// <summary>
        /// Adds the directed edge x→y unless its reverse y→x is already present. In that case both
        /// faces sharing the edge were visible, so the edge is dropped. Returns false only when a
        /// new edge would not fit.
        /// </summary>
        private static bool AddEdge(Span<HorizonEdge> horizon, ref int count, int x, int y)
        {
            for (int i = 0; i < count; i++)
            {
                if (horizon[i].A == y && horizon[i].B == x)
                {
                    RemoveAt(horizon, ref count, i);
                    return true;
                }
            }
            if (count == horizon.Length)
            {
                return false;
            }
            horizon[count++] = new HorizonEdge(x, y);
            return true;
        }

        private static void AddEdge(System.Collections.Generic.List<(int A, int B)> horizon, int x, int y)
        {
            for (int i = 0; i < horizon.Count; i++)
            {
                if (horizon[i].A == y && horizon[i].B == x)
                {
                    horizon.RemoveAt(i);
                    return;
                }
            }
            horizon.Add((x, y));
        }

        /// <summary>
        /// Shifts the later live elements down one place and keeps their order. For example, count
        /// 4 and index 1 copy elements 2..3 into 1..2, and count becomes 3.
        /// </summary>
        private static void RemoveAt<T>(Span<T> values, ref int count, int index)
        {
            values.Slice(index + 1, count - index - 1).CopyTo(values.Slice(index));
            count--;
        }

        private static bool TryMakeFace(ReadOnlySpan<FixVec3> verts, int ia, int ib, int ic, out Face face)
        {
            return TryMakeFace(verts[ia], verts[ib], verts[ic], ia, ib, ic, out face);
        }

        private static bool TryMakeFace(System.Collections.Generic.List<FixVec3> verts, int ia, int ib, int ic, out Face face)
        {
            return TryMakeFace(verts[ia], verts[ib], verts[ic], ia, ib, ic, out face);
        }

        /// <summary>
        /// The normal is the unit vector of (b − a) × (c − a), turned away from the origin, and
        /// Dist = n·a is the plane's distance from the origin, never negative in the result.
        /// Swapping ib and ic on a flip keeps the winding consistent with the normal, which the
        /// horizon cancellation relies on.
        /// </summary>
        private static bool TryMakeFace(FixVec3 a, FixVec3 b, FixVec3 c, int ia, int ib, int ic, out Face face)
        {
            face = default;
            if (!TrySubtract(b, a, out var ab)
                || !TrySubtract(c, a, out var ac)
                || !TryCross(ab, ac, out var raw))
            {
                return false;
            }

            // Degenerate triangle: the zero normal and maximum distance keep it from being picked
            // as nearest while other faces exist. Since 0 − MaxValue is negative, it is also never
            // treated as visible.
            if (FixMath.LengthSquaredRaw(raw) == 0)
            {
                face = new Face
                {
                    A = ia,
                    B = ib,
                    C = ic,
                    Normal = FixVec3.Zero,
                    Dist = Fixed32.MaxValue
                };
                return true;
            }

            var n = raw.Normalized();
            if (!TryDotFixed(n, a, out var d))
            {
                return false;
            }
            // The normal points toward the origin, so it is flipped; an int.MinValue distance
            // cannot be negated, so that case fails.
            if (d.Raw < 0)
            {
                if (!TryNegate(n, out n) || d.Raw == int.MinValue)
                {
                    return false;
                }
                d = Fixed32.FromRaw(-d.Raw);
                int tmp = ic;
                ic = ib;
                ib = tmp;
            }

            face = new Face
            {
                A = ia,
                B = ib,
                C = ic,
                Normal = n,
                Dist = d
            };
            return true;
        }

        /// <summary>
        /// Narrows the long result of FixMath.DotRaw to a Fixed32, failing when it leaves int
        /// range.
        /// </summary>
        private static bool TryDotFixed(FixVec3 left, FixVec3 right, out Fixed32 dot)
        {
            long raw = FixMath.DotRaw(left, right);
            if (raw < int.MinValue || raw > int.MaxValue)
            {
                dot = default;
                return false;
            }

            dot = Fixed32.FromRaw((int)raw);
            return true;
        }

        /// <summary>
        /// Builds one face without vertex indices; on failure the normal and distance come back as
        /// zero.
        /// </summary>
        internal static bool TryMakeFaceForTest(FixVec3 a, FixVec3 b, FixVec3 c, out FixVec3 normal, out Fixed32 distance)
        {
            bool ok = TryMakeFace(a, b, c, 0, 1, 2, out var face);
            normal = ok ? face.Normal : FixVec3.Zero;
            distance = ok ? face.Dist : Fixed32.Zero;
            return ok;
        }

        /// <summary>
        /// Invalid signals overflow in a checked step, which RunGjk reports as no intersection.
        /// </summary>
        private enum SimplexUpdateResult : byte
        {
            Invalid = 0,
            Continue = 1,
            ContainsOrigin = 2
        }
    }
}
