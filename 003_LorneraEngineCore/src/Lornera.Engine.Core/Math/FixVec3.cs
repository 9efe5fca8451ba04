/*
 * An immutable triple of Fixed32 components. Addition, subtraction, negation and scaling are
 * component-wise. Dot, cross, length and normalization are delegated to FixMath.
 */
using System;

namespace Lornera.Engine.Core
{
    /// <summary>Deterministic 3D vector of <see cref="Fixed32"/>; products and lengths go through <see cref="FixMath"/>.</summary>
    public readonly struct FixVec3 : IEquatable<FixVec3>
    {
        /// <summary>
        /// default gives all three raw components zero.
        /// </summary>
        public static readonly FixVec3 Zero = default;

        public readonly Fixed32 X;
        public readonly Fixed32 Y;
        public readonly Fixed32 Z;

        public FixVec3(Fixed32 x, Fixed32 y, Fixed32 z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static FixVec3 operator +(FixVec3 a, FixVec3 b) => new FixVec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static FixVec3 operator -(FixVec3 a, FixVec3 b) => new FixVec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static FixVec3 operator -(FixVec3 a) => new FixVec3(-a.X, -a.Y, -a.Z);
        public static FixVec3 operator *(FixVec3 a, Fixed32 s) => new FixVec3(a.X * s, a.Y * s, a.Z * s);

        public Fixed32 Dot(FixVec3 other) => FixMath.Dot(this, other);
        public FixVec3 Cross(FixVec3 other) => FixMath.Cross(this, other);
        public Fixed32 LengthSquared => FixMath.LengthSquared(this);
        public FixVec3 Normalized() => FixMath.Normalize(this);

        /// <summary>
        /// Exact comparison of raw components, matching GetHashCode.
        /// </summary>
        public bool Equals(FixVec3 other) => X.Raw == other.X.Raw && Y.Raw == other.Y.Raw && Z.Raw == other.Z.Raw;
        public override bool Equals(object? obj) => obj is FixVec3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X.Raw, Y.Raw, Z.Raw);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }
}
