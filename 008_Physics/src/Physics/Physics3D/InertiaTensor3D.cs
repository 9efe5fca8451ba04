/*
 * Computes a box's body-space inverse inertia diagonal, turns it into the world-space matrix
 * R·D·Rᵀ for an orientation, or applies that product directly to a torque.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    public static class InertiaTensor3D
    {
        /// <summary>
        /// For a solid box with half extents h, Ix = m/3·(hy²+hz²), and likewise for the other
        /// axes. Non-positive mass gives zero. For example, mass 12 with half extents 1 gives m/3 =
        /// 4, Ix = 8 and an inverse of 0.125.
        /// </summary>
        public static FixVec3 BoxInverseDiagonal(Fixed32 mass, FixVec3 halfExtents)
        {
            if (mass.Raw <= 0)
            {
                return FixVec3.Zero;
            }

            Fixed32 x2 = halfExtents.X * halfExtents.X;
            Fixed32 y2 = halfExtents.Y * halfExtents.Y;
            Fixed32 z2 = halfExtents.Z * halfExtents.Z;
            var m3 = mass / Fixed32.FromInt(3);
            Fixed32 ix = m3 * (y2 + z2);
            Fixed32 iy = m3 * (x2 + z2);
            Fixed32 iz = m3 * (x2 + y2);
            return new FixVec3(Inv(ix), Inv(iy), Inv(iz));
        }

        public static FixMatrix3 WorldInverse(FixQuat orientation, FixVec3 invDiag)
        {
            var r = FixMatrix3.FromQuaternion(orientation);
            var d = FixMatrix3.Diagonal(invDiag);
            var m = r.Mul(d);
            var rt = r.Transpose();
            return m.Mul(rt);
        }

        public static FixVec3 AngularImpulseToDeltaOmega(FixQuat orientation, FixVec3 invDiag, FixVec3 worldTorque)
        {
            // Conjugate of the orientation, which undoes the rotation only for unit quaternions.
            var qInv = new FixQuat(-orientation.X, -orientation.Y, -orientation.Z, orientation.W);
            var local = qInv.Rotate(worldTorque);
            var scaled = new FixVec3(local.X * invDiag.X, local.Y * invDiag.Y, local.Z * invDiag.Z);
            return orientation.Rotate(scaled);
        }

        /// <summary>
        /// Zero or negative moments map to a zero inverse instead of being divided.
        /// </summary>
        private static Fixed32 Inv(Fixed32 v)
        {
            if (v.Raw <= 0)
            {
                return Fixed32.Zero;
            }

            return Fixed32.One / v;
        }
    }
}
