/*
 * Tests two convex shapes for overlap and measures their penetration in Q16.16 fixed point, using
 * only each shape's support function. GJK builds a simplex on the Minkowski difference A − B,
 * keeps the newest point first, and reduces the simplex until it either encloses the origin or
 * shows the origin is out of reach. When it encloses the origin, the resulting triangle seeds EPA.
 * EPA grows a counter-clockwise polygon outward toward the boundary of the difference until the
 * closest edge stops moving, which yields the normal and depth.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>GJK + EPA (Q16.16).</summary>
public static class Gjk2D
{
    public static bool Intersect(ISupport2D a, ISupport2D b, int maxIterations = 24)
    {
        return RunGjk(a, b, maxIterations, out _);
    }

    /// <summary>
    /// GJK always runs with 24 iterations here; maxIterations bounds only the EPA expansion. On
    /// false both outputs stay zero.
    /// </summary>
    public static bool TryPenetration(ISupport2D a, ISupport2D b,
        out FixVec2 normal, out Fixed32 depth, int maxIterations = 32)
    {
        normal = FixVec2.Zero;
        depth = Fixed32.Zero;
        if (!RunGjk(a, b, 24, out FixVec2[]? tri))
            return false;
        return Epa(a, b, tri, maxIterations, out normal, out depth);
    }

    private static bool RunGjk(ISupport2D a, ISupport2D b, int maxIterations, out FixVec2[] triangle)
    {
        // Support of A − B: the farthest point of A along dir minus the farthest point of B
        // against it.
        FixVec2 MinkowskiSupport(FixVec2 dir) => a.Support(dir) - b.Support(-dir);

        triangle = Array.Empty<FixVec2>();
        var simplex = new FixVec2[3];
        // Seeds the simplex with the support along +X, then searches from that point back toward
        // the origin.
        simplex[0] = MinkowskiSupport(new FixVec2(Fixed32.One, Fixed32.Zero));
        FixVec2 dir = -simplex[0];
        int n = 1;

        for (int iter = 0; iter < maxIterations; iter++)
        {
            // A zero search direction is treated as contact, and whatever simplex exists is
            // returned.
            if (dir.X.Raw == 0 && dir.Y.Raw == 0)
            {
                triangle = ToTriangle(simplex, n);
                return true;
            }

            FixVec2 p = MinkowskiSupport(dir);
            // If even the farthest point along dir lies behind the origin, the difference cannot
            // contain the origin, so the shapes are apart.
            if (Dot(p, dir) < 0)
                return false;

            // Shifts older points back so s[0] always holds the newest point, which DoSimplex
            // relies on.
            for (int i = n; i > 0; i--)
                simplex[i] = simplex[i - 1];
            simplex[0] = p;
            n++;

            if (DoSimplex(simplex, ref n, ref dir))
            {
                triangle = ToTriangle(simplex, n);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// With only two points, s[0] is repeated as the third, so EPA always receives three entries.
    /// </summary>
    private static FixVec2[] ToTriangle(FixVec2[] s, int n)
    {
        return new[]
        {
            s[0],
            s[1],
            n >= 3 ? s[2] : s[0],
        };
    }

    private static bool Epa(ISupport2D a, ISupport2D b, FixVec2[] tri,
        int maxIterations, out FixVec2 normal, out Fixed32 depth)
    {
        FixVec2 MinkowskiSupport(FixVec2 dir) => a.Support(dir) - b.Support(-dir);

        normal = FixVec2.Zero;
        depth = Fixed32.Zero;

        var poly = new List<FixVec2>(8) { tri[0], tri[1], tri[2] };
        EnsureCcw(poly);

        for (int iter = 0; iter < maxIterations; iter++)
        {
            int bestIdx = 0;
            Fixed32 bestDist = Fixed32.MaxValue;
            FixVec2 bestNormal = FixVec2.Zero;

            // Each edge's outward normal is (e.Y, -e.X) because the polygon is counter-clockwise;
            // d is the origin's distance to that edge's line.
            for (int i = 0; i < poly.Count; i++)
            {
                FixVec2 e = poly[(i + 1) % poly.Count] - poly[i];
                FixVec2 n = Normalize(new FixVec2(e.Y, -e.X));
                Fixed32 d = Dot32(poly[i], n);
                if (d.Raw < bestDist.Raw)
                {
                    bestDist = d;
                    bestNormal = n;
                    bestIdx = i;
                }
            }

            FixVec2 sup = MinkowskiSupport(bestNormal);
            Fixed32 supDist = Dot32(sup, bestNormal);

            // Stops once the support along the closest edge's normal lies no more than 16 raw
            // units (16/65536) beyond that edge, and reports the support distance as the depth.
            if (supDist.Raw - bestDist.Raw <= 16)
            {
                normal = bestNormal;
                depth = supDist;
                return true;
            }

            // Otherwise the new support point splits the closest edge, which keeps the vertices in
            // counter-clockwise order.
            poly.Insert(bestIdx + 1, sup);
        }

        normal = FixVec2.Zero;
        depth = Fixed32.Zero;
        return false;
    }

    private static void EnsureCcw(List<FixVec2> p)
    {
        // Shoelace sum over raw values in 64-bit; a negative total means the order is clockwise.
        long signedArea = 0;
        for (int i = 0; i < p.Count; i++)
        {
            FixVec2 a = p[i];
            FixVec2 b = p[(i + 1) % p.Count];
            signedArea += (long)a.X.Raw * b.Y.Raw - (long)b.X.Raw * a.Y.Raw;
        }

        if (signedArea < 0)
            p.Reverse();
    }

    private static FixVec2 Normalize(FixVec2 v)
    {
        // Shifting each raw component left by 16 before dividing by the length keeps the quotient
        // in Q16.16; a zero length falls back to +X.
        long lenSq = FixMath.DistanceSquaredRaw(FixVec2.Zero, v);
        long len = FixMath.SqrtRawQ16(lenSq);
        if (len <= 0)
            return new FixVec2(Fixed32.One, Fixed32.Zero);
        return new FixVec2(
            Fixed32.FromRaw((int)(((long)v.X.Raw << 16) / len)),
            Fixed32.FromRaw((int)(((long)v.Y.Raw << 16) / len)));
    }

    private static Fixed32 Dot32(FixVec2 u, FixVec2 v) => Fixed32.FromRaw((int)Dot(u, v));

    private static bool DoSimplex(FixVec2[] s, ref int n, ref FixVec2 d)
    {
        FixVec2 a = s[0];
        var ao = -a;

        // Line case: the new direction is perpendicular to AB and points toward the origin, or is
        // any perpendicular of AB if the origin lies on the line.
        if (n == 2)
        {
            FixVec2 ab = s[1] - a;
            d = TripleProduct(ab, ao, ab);
            if (d.X.Raw == 0 && d.Y.Raw == 0)
                d = Perp(ab);
            return false;
        }

        FixVec2 b = s[1];
        FixVec2 c = s[2];
        FixVec2 ab2 = b - a;
        FixVec2 ac = c - a;
        FixVec2 abPerp = TripleProduct(ac, ab2, ab2);
        FixVec2 acPerp = TripleProduct(ab2, ac, ac);

        // abPerp points out of edge AB, away from C; if the origin lies past it, C is dropped and
        // AB is kept. The AC test drops B the same way. If neither test passes, the origin is
        // inside the triangle.
        if (Dot(abPerp, ao) > 0)
        {
            s[1] = b;
            n = 2;
            d = abPerp;
            return false;
        }

        if (Dot(acPerp, ao) > 0)
        {
            s[1] = c;
            n = 2;
            d = acPerp;
            return false;
        }

        return true;
    }

    /// <summary>(a × b) × c — 2D cross product of vectors lifted to z=0.</summary>
    private static FixVec2 TripleProduct(FixVec2 a, FixVec2 b, FixVec2 c)
    {
        // Expands to b·(a·c) − a·(b·c), the vector form of (a × b) × c.
        Fixed32 ac = a.X * c.X + a.Y * c.Y;
        Fixed32 bc = b.X * c.X + b.Y * c.Y;
        return new FixVec2(
            b.X * ac - a.X * bc,
            b.Y * ac - a.Y * bc);
    }

    private static FixVec2 Perp(FixVec2 v) => new FixVec2(-v.Y, v.X);

    /// <summary>
    /// Each raw product is shifted right by 16, so the sum is a raw Q16.16 value held in a long.
    /// </summary>
    private static long Dot(FixVec2 u, FixVec2 v)
    {
        return ((long)u.X.Raw * v.X.Raw >> 16) + ((long)u.Y.Raw * v.Y.Raw >> 16);
    }
}
