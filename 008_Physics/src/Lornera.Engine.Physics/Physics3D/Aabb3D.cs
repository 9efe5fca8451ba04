/*
 * Fixed-point axis-aligned box with inclusive overlap and containment tests, union and margin
 * expansion, and a surface-area metric computed in 128-bit integers so that large boxes clamp
 * instead of wrapping. SurfaceArea narrows that same raw value to a Fixed32.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>Axis-aligned bounding box in fixed-point (Min/Max corners, per-axis).</summary>
    public readonly partial struct Aabb3D
    {
        public readonly FixVec3 Min;
        public readonly FixVec3 Max;

        public Aabb3D(FixVec3 min, FixVec3 max) { Min = min; Max = max; }

        /// <summary>
        /// Inclusive on every axis, so boxes that only share a face or an edge count as
        /// overlapping.
        /// </summary>
        public bool Overlaps(in Aabb3D o)
            => Min.X <= o.Max.X && Max.X >= o.Min.X && Min.Y <= o.Max.Y && Max.Y >= o.Min.Y
            && Min.Z <= o.Max.Z && Max.Z >= o.Min.Z;

        /// <summary>
        /// True when o lies entirely inside this box, bounds included, so a box contains itself.
        /// </summary>
        public bool Contains(in Aabb3D o)
            => Min.X <= o.Min.X && Max.X >= o.Max.X && Min.Y <= o.Min.Y && Max.Y >= o.Max.Y
            && Min.Z <= o.Min.Z && Max.Z >= o.Max.Z;

        /// <summary>Surface area, clamped to the largest representable value.</summary>
        public Fixed32 SurfaceArea
        {
            get
            {
                long raw = SurfaceAreaRaw;
                return Fixed32.FromRaw(raw > int.MaxValue ? int.MaxValue : (int)raw);
            }
        }

        /// <summary>Surface area in raw Q16.16 units, computed wide and clamped to <see cref="long.MaxValue"/>;
        /// the broadphase tree's insertion cost.</summary>
        public long SurfaceAreaRaw
        {
            get
            {
                Int128 dx = (long)Max.X.Raw - Min.X.Raw;
                Int128 dy = (long)Max.Y.Raw - Min.Y.Raw;
                Int128 dz = (long)Max.Z.Raw - Min.Z.Raw;
                // The product of two Q16.16 raws is Q32.32, so the shift by 16 brings the sum back
                // to Q16.16. For example, a 1×2×3 box gives (2+6+3)·2 = 22, which is raw 22·65536.
                Int128 area = ((dx * dy + dy * dz + dz * dx) * 2) >> 16;
                return area > long.MaxValue ? long.MaxValue : (long)area;
            }
        }

        /// <summary>
        /// Takes the per-axis minimum of the Min corners and the maximum of the Max corners, giving
        /// the smallest box that encloses both.
        /// </summary>
        public static Aabb3D Union(in Aabb3D a, in Aabb3D b)
            => new(new FixVec3(Fixed32.Min(a.Min.X, b.Min.X), Fixed32.Min(a.Min.Y, b.Min.Y), Fixed32.Min(a.Min.Z, b.Min.Z)),
                   new FixVec3(Fixed32.Max(a.Max.X, b.Max.X), Fixed32.Max(a.Max.Y, b.Max.Y), Fixed32.Max(a.Max.Z, b.Max.Z)));

        public Aabb3D Expanded(Fixed32 margin)
            => new(new FixVec3(Min.X - margin, Min.Y - margin, Min.Z - margin),
                   new FixVec3(Max.X + margin, Max.Y + margin, Max.Z + margin));
    }
}
