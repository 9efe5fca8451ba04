using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Lornera.Engine.Core;

/// <summary>A 2D circle (radius queries, hit zones).</summary>
public readonly struct Circle
{
    public readonly Vector2 Center;
    public readonly float Radius;
    public Circle(Vector2 center, float radius) { Center = center; Radius = radius; }

    /// <summary>
    /// Comparing squared distances avoids a square root. A point on the rim counts as contained.
    /// </summary>
    public bool Contains(Vector2 p) => Vector2.DistanceSquared(Center, p) <= Radius * Radius;

    public bool Overlaps(in Circle o)
    {
        float r = Radius + o.Radius;
        return Vector2.DistanceSquared(Center, o.Center) <= r * r;
    }
}

/// <summary>A 3D ray (picking).</summary>
public readonly struct Ray
{
    public readonly Vector3 Origin, Direction;   // Direction normalized

    /// <summary>
    /// A normalized direction makes t in At and Intersects a distance in world units.
    /// </summary>
    public Ray(Vector3 origin, Vector3 direction) { Origin = origin; Direction = Vector3.Normalize(direction); }

    public Vector3 At(float t) => Origin + Direction * t;

    /// <summary>Slab test against an AABB; returns the entry distance t (>= 0) when hit.</summary>
    public bool Intersects(in Aabb box, out float t)
    {
        t = 0f;
        float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float o = Component(Origin, i), d = Component(Direction, i);
            float min = Component(box.Min, i), max = Component(box.Max, i);
            // Near-zero components are treated as parallel so that 1/d cannot blow up.
            if (Mathf.Abs(d) < 1e-6f)
            {
                if (o < min || o > max) return false;     // parallel and outside the slab
                continue;
            }

            float inv = 1f / d;
            float t1 = (min - o) * inv, t2 = (max - o) * inv;
            // When d is negative the far plane is hit first. Swapping keeps t1 as the entry and t2
            // as the exit.
            if (t1 > t2) (t1, t2) = (t2, t1);
            tMin = Mathf.Max(tMin, t1);
            tMax = Mathf.Min(tMax, t2);
            // The slab intervals do not overlap, so the ray misses the box.
            if (tMin > tMax) return false;
        }

        if (tMax < 0f) return false;               // box lies entirely behind the origin
        // An origin inside the box gives a negative tMin, which is reported as 0.
        t = tMin < 0f ? 0f : tMin;
        return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static float Component(Vector3 v, int i) => i switch { 0 => v.X, 1 => v.Y, _ => v.Z };
}

/// <summary>
/// The one immutable 3D row-vector TRS formula and side-effect-free decomposition API.
/// </summary>
public static class TransformUtil
{
    // Matches the in-tree authoring convention: Scale * Rotation(YawPitchRoll) * Translation (row vectors).
    public static Matrix4x4 Trs(Vector3 translation, Quaternion rotation, Vector3 scale) =>
        Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation) with { Translation = translation };

    /// <summary>
    /// Matrix4x4.Decompose produces its outputs in scale, rotation, translation order. It returns
    /// false when the matrix cannot be split.
    /// </summary>
    public static bool Decompose(in Matrix4x4 m, out Vector3 translation, out Quaternion rotation, out Vector3 scale) =>
        Matrix4x4.Decompose(m, out scale, out rotation, out translation);

    /// <summary>
    /// Yaw is taken from Y, pitch from X and roll from Z.
    /// </summary>
    public static Quaternion EulerToQuat(Vector3 eulerRadians) =>
        Quaternion.CreateFromYawPitchRoll(eulerRadians.Y, eulerRadians.X, eulerRadians.Z);

    public static Vector3 TransformPoint(in Matrix4x4 m, Vector3 p) => Vector3.Transform(p, m);

    /// <summary>
    /// TransformNormal ignores the translation row, so only rotation and scale apply.
    /// </summary>
    public static Vector3 TransformDirection(in Matrix4x4 m, Vector3 d) => Vector3.TransformNormal(d, m);
}

/// <summary>A CDF-with-cumulative-weights table (Pick categories, loot tables, biome scatter): add
/// weighted entries, then <c>Pick(roll)</c> maps a roll to an entry via its cumulative
/// weight — deterministic, no per-pick allocation after construction.</summary>
public sealed class WeightedTable<T>
{
    readonly List<T> _items = new();
    readonly List<int> _cumulative = new();   // running sum per entry

    public int Count => _items.Count;

    public int TotalWeight => _total;

    int _total;

    /// <summary>Adds an entry with a positive weight; returns this for fluent construction.</summary>
    public WeightedTable<T> Add(T item, int weight)
    {
        // Positive weights keep _cumulative strictly increasing, which PickAt's binary search
        // relies on. The running total must stay within int range.
        if (weight <= 0) throw new ArgumentOutOfRangeException(nameof(weight), "Weight must be positive.");
        _total += weight;
        _items.Add(item);
        _cumulative.Add(_total);
        return this;
    }

    /// <summary>Picks an entry from 32 raw bits, reduced to [0, TotalWeight) as <c>bits % total</c>.</summary>
    public T Pick(uint roll)
    {
        if (_items.Count == 0) throw new InvalidOperationException("The weighted table is empty.");
        // Example: with weights 3 and 1 the total is 4. A roll of 6 reduces to 2 and picks the
        // first entry.
        return PickAt((int)(roll % (uint)_total));
    }

    /// <summary>Picks an entry for a roll of <c>NextInt(0, total)</c> drawn from the generator.</summary>
    public T Pick(ref DetRandom rng)
    {
        if (_items.Count == 0) throw new InvalidOperationException("The weighted table is empty.");
        return PickAt(rng.NextInt(0, _total));
    }

    /// <summary>The deterministic core, on a roll reduced to [0, total): first entry whose cumulative
    /// weight exceeds the roll (binary search over the monotone cumulative array).</summary>
    T PickAt(int r)
    {
        int lo = 0, hi = _cumulative.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Example: with cumulative [3, 4], r = 0..2 picks entry 0 and r = 3 picks entry 1.
            if (_cumulative[mid] <= r) lo = mid + 1; else hi = mid;
        }
        return _items[lo];
    }

    /// <summary>Drops all entries.</summary>
    public void Clear()
    {
        _items.Clear();
        _cumulative.Clear();
        _total = 0;
    }
}
