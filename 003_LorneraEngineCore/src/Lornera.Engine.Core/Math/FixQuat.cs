using System;

namespace Lornera.Engine.Core
{
    /// <summary>Deterministic rotation quaternion of <see cref="Fixed32"/>, stored (X, Y, Z, W).</summary>
    public readonly struct FixQuat : IEquatable<FixQuat>
    {
        public static readonly FixQuat Identity = new FixQuat(Fixed32.Zero, Fixed32.Zero, Fixed32.Zero, Fixed32.One);

        public readonly Fixed32 X;
        public readonly Fixed32 Y;
        public readonly Fixed32 Z;
        public readonly Fixed32 W;

        public FixQuat(Fixed32 x, Fixed32 y, Fixed32 z, Fixed32 w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>Rotates <paramref name="v"/> by this (unit) quaternion, through the same matrix as <see cref="FixMatrix3.FromQuaternion"/>.</summary>
        public FixVec3 Rotate(FixVec3 v) => FixMatrix3.FromQuaternion(this).Mul(v);

        public bool Equals(FixQuat other) =>
            X.Raw == other.X.Raw && Y.Raw == other.Y.Raw && Z.Raw == other.Z.Raw && W.Raw == other.W.Raw;
        public override bool Equals(object? obj) => obj is FixQuat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(X.Raw, Y.Raw, Z.Raw, W.Raw);
    }
}
