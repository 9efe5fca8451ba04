/*
 * Fixed-point axis-aligned box with inclusive overlap and containment tests, a perimeter, a union
 * of two boxes and a margin-expanded copy; each operation returns new values and never mutates the
 * box.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Axis-aligned bounding box in fixed-point, given by Min/Max corners.
/// </summary>
public readonly struct Aabb2D
{
    public readonly FixVec2 Min;
    public readonly FixVec2 Max;

    public Aabb2D(FixVec2 min, FixVec2 max)
    {
        Min = min;
        Max = max;
    }

    /// <summary>
    /// Comparisons are inclusive, so boxes that only share an edge or a corner count as
    /// overlapping.
    /// </summary>
    public bool Overlaps(in Aabb2D o) =>
        Min.X <= o.Max.X && Max.X >= o.Min.X &&
        Min.Y <= o.Max.Y && Max.Y >= o.Min.Y;

    /// <summary>
    /// Edges may coincide, so every box contains itself.
    /// </summary>
    public bool Contains(in Aabb2D o) =>
        Min.X <= o.Min.X && Max.X >= o.Max.X &&
        Min.Y <= o.Min.Y && Max.Y >= o.Max.Y;

    public long PerimeterRaw => 2L * ((long)(Max.X - Min.X) + (long)(Max.Y - Min.Y));

    /// <summary>Perimeter, saturated to the int range.</summary>
    public Fixed32 Perimeter
    {
        get
        {
            long p = PerimeterRaw;
            // Clamps the long perimeter into the int range and uses it as the raw Fixed32 value,
            // so a long above int.MaxValue becomes int.MaxValue.
            int  c = p > int.MaxValue ? int.MaxValue : (p < int.MinValue ? int.MinValue : (int)p);
            return Fixed32.FromRaw(c);
        }
    }

    public static Aabb2D Union(in Aabb2D a, in Aabb2D b) => new(
        new FixVec2(Fixed32.Min(a.Min.X, b.Min.X), Fixed32.Min(a.Min.Y, b.Min.Y)),
        new FixVec2(Fixed32.Max(a.Max.X, b.Max.X), Fixed32.Max(a.Max.Y, b.Max.Y)));

    /// <summary>
    /// A negative margin shrinks the box on every side.
    /// </summary>
    public Aabb2D Expanded(Fixed32 margin) => new(
        new FixVec2(Min.X - margin, Min.Y - margin),
        new FixVec2(Max.X + margin, Max.Y + margin));
}
