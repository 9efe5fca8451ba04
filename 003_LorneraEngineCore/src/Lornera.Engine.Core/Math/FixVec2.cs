/*
 * An immutable pair of Fixed32 components. Arithmetic operators go component-wise through
 * Fixed32's operators. Length, normalization, movement and clamping delegate to FixMath, so their
 * rounding and edge cases are defined there. Equality and hashing use the raw integers only.
 */
using System;

namespace Lornera.Engine.Core
{
    /// <summary>Deterministic 2D vector of <see cref="Fixed32"/>; lengths and directions go through <see cref="FixMath"/>.</summary>
    public readonly struct FixVec2 : IEquatable<FixVec2>
    {
        /// <summary>
        /// default sets both raw components to zero.
        /// </summary>
        public static readonly FixVec2 Zero = default;

        public readonly Fixed32 X;
        public readonly Fixed32 Y;

        public FixVec2(Fixed32 x, Fixed32 y)
        {
            X = x;
            Y = y;
        }

        public static FixVec2 FromInt(int x, int y) => new FixVec2(Fixed32.FromInt(x), Fixed32.FromInt(y));

        public static FixVec2 operator +(FixVec2 a, FixVec2 b) => new FixVec2(a.X + b.X, a.Y + b.Y);
        public static FixVec2 operator -(FixVec2 a, FixVec2 b) => new FixVec2(a.X - b.X, a.Y - b.Y);
        public static FixVec2 operator -(FixVec2 a) => new FixVec2(-a.X, -a.Y);
        /// <summary>
        /// Each component is multiplied through Fixed32's operator, so rounding matches scalar
        /// math.
        /// </summary>
        public static FixVec2 operator *(FixVec2 a, Fixed32 s) => new FixVec2(a.X * s, a.Y * s);
        /// <summary>
        /// Compares raw bits with no tolerance: two results that differ by one raw unit are
        /// unequal.
        /// </summary>
        public static bool operator ==(FixVec2 a, FixVec2 b) => a.X.Raw == b.X.Raw && a.Y.Raw == b.Y.Raw;
        public static bool operator !=(FixVec2 a, FixVec2 b) => !(a == b);

        public Fixed32 Dot(FixVec2 other) => FixMath.Dot(this, other);
        public Fixed32 LengthSquared => FixMath.LengthSquared(this);
        public Fixed32 Length => FixMath.Length(this);
        public FixVec2 Normalized() => FixMath.Normalize(this);

        /// <summary>The vector turned a quarter counter-clockwise: (-Y, X).</summary>
        public FixVec2 Perpendicular() => new FixVec2(-Y, X);

        /// <summary>a + (b - a) · t, unclamped.</summary>
        public static FixVec2 Lerp(FixVec2 a, FixVec2 b, Fixed32 t) => a + (b - a) * t;

        /// <summary>
        /// Both static helpers forward to FixMath unchanged.
        /// </summary>
        public static FixVec2 MoveTowards(FixVec2 current, FixVec2 target, Fixed32 maxDistance) =>
            FixMath.MoveTowards(current, target, maxDistance);

        public static FixVec2 ClampMagnitude(FixVec2 v, Fixed32 maxLength) => FixMath.ClampMagnitude(v, maxLength);

        /// <summary>
        /// Equals, == and GetHashCode all use the same raw values, so hashing agrees with equality.
        /// </summary>
        public bool Equals(FixVec2 other) => this == other;
        public override bool Equals(object? obj) => obj is FixVec2 other && this == other;
        public override int GetHashCode() => HashCode.Combine(X.Raw, Y.Raw);
        public override string ToString() => $"({X}, {Y})";
    }
}
