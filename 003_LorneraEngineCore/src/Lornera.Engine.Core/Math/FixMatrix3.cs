/*
 * Holds a 3x3 matrix of Fixed32 values, which the code treats as 16-bit-fraction raw integers: one
 * is 1 << 16. Every product is formed in 64 bits and shifted right by 16. Row sums stay 64-bit
 * until Fixed32.FromWideRaw narrows them. FromQuaternion builds the rotation matrix that
 * FixQuat.Rotate multiplies vectors through, so both produce identical results.
 */
namespace Lornera.Engine.Core
{
    /// <summary>Deterministic row-major 3x3 matrix of <see cref="Fixed32"/> (Mij is row i, column j; vectors are columns).</summary>
    public readonly struct FixMatrix3
    {
        public readonly Fixed32 M00, M01, M02;
        public readonly Fixed32 M10, M11, M12;
        public readonly Fixed32 M20, M21, M22;

        public FixMatrix3(
            Fixed32 m00, Fixed32 m01, Fixed32 m02,
            Fixed32 m10, Fixed32 m11, Fixed32 m12,
            Fixed32 m20, Fixed32 m21, Fixed32 m22)
        {
            M00 = m00; M01 = m01; M02 = m02;
            M10 = m10; M11 = m11; M12 = m12;
            M20 = m20; M21 = m21; M22 = m22;
        }

        /// <summary>
        /// A scaling matrix with d along the diagonal.
        /// </summary>
        public static FixMatrix3 Diagonal(FixVec3 d) =>
            new FixMatrix3(d.X, Fixed32.Zero, Fixed32.Zero, Fixed32.Zero, d.Y, Fixed32.Zero, Fixed32.Zero, Fixed32.Zero, d.Z);

        /// <summary>Rotation matrix of a unit quaternion; <see cref="FixQuat.Rotate"/> multiplies through it.</summary>
        public static FixMatrix3 FromQuaternion(FixQuat q)
        {
            int x = q.X.Raw, y = q.Y.Raw, z = q.Z.Raw, w = q.W.Raw;
            // Each pair product is truncated separately: raw 32768 (0.5) squared gives 16384
            // (0.25).
            long xx = Mul(x, x), yy = Mul(y, y), zz = Mul(z, z);
            long xy = Mul(x, y), xz = Mul(x, z), yz = Mul(y, z);
            long wx = Mul(w, x), wy = Mul(w, y), wz = Mul(w, z);
            const long one = 1L << 16;
            // The standard unit-quaternion rotation matrix; for the identity quaternion all
            // products except w·w are zero, giving the identity matrix.
            return new FixMatrix3(
                Fixed32.FromWideRaw(one - 2 * (yy + zz)), Fixed32.FromWideRaw(2 * (xy - wz)), Fixed32.FromWideRaw(2 * (xz + wy)),
                Fixed32.FromWideRaw(2 * (xy + wz)), Fixed32.FromWideRaw(one - 2 * (xx + zz)), Fixed32.FromWideRaw(2 * (yz - wx)),
                Fixed32.FromWideRaw(2 * (xz - wy)), Fixed32.FromWideRaw(2 * (yz + wx)), Fixed32.FromWideRaw(one - 2 * (xx + yy)));
        }

        /// <summary>M · v: row i dotted with v.</summary>
        public FixVec3 Mul(FixVec3 v) => new FixVec3(
            Row(M00, M01, M02, v.X, v.Y, v.Z),
            Row(M10, M11, M12, v.X, v.Y, v.Z),
            Row(M20, M21, M22, v.X, v.Y, v.Z));

        /// <summary>this · m.</summary>
        public FixMatrix3 Mul(FixMatrix3 m) => new FixMatrix3(
            Row(M00, M01, M02, m.M00, m.M10, m.M20), Row(M00, M01, M02, m.M01, m.M11, m.M21), Row(M00, M01, M02, m.M02, m.M12, m.M22),
            Row(M10, M11, M12, m.M00, m.M10, m.M20), Row(M10, M11, M12, m.M01, m.M11, m.M21), Row(M10, M11, M12, m.M02, m.M12, m.M22),
            Row(M20, M21, M22, m.M00, m.M10, m.M20), Row(M20, M21, M22, m.M01, m.M11, m.M21), Row(M20, M21, M22, m.M02, m.M12, m.M22));

        /// <summary>
        /// Swaps rows and columns; for a matrix from FromQuaternion this undoes the rotation, up to
        /// rounding.
        /// </summary>
        public FixMatrix3 Transpose() => new FixMatrix3(M00, M10, M20, M01, M11, M21, M02, M12, M22);

        /// <summary>
        /// Arithmetic right shift truncates toward negative infinity, so small negative products
        /// round down.
        /// </summary>
        private static long Mul(int a, int b) => ((long)a * b) >> 16;

        /// <summary>
        /// Row (1, 0, 0) against (2, 3, 4) gives 65536 × 131072 &gt;&gt; 16 = 131072, which is 2;
        /// the three terms add in 64 bits before narrowing.
        /// </summary>
        private static Fixed32 Row(Fixed32 a0, Fixed32 a1, Fixed32 a2, Fixed32 b0, Fixed32 b1, Fixed32 b2) =>
            Fixed32.FromWideRaw(Mul(a0.Raw, b0.Raw) + Mul(a1.Raw, b1.Raw) + Mul(a2.Raw, b2.Raw));
    }
}
