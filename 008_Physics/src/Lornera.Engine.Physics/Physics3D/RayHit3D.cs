/*
 * Holds the outcome of a 3D ray cast in fixed-point values: whether it hit, the distance along the
 * ray, and the contact point and surface normal.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    public readonly struct RayHit3D
    {
        public readonly bool Hit;
        public readonly Fixed32 Distance;

        public readonly FixVec3 Point;
        public readonly FixVec3 Normal;

        /// <summary>
        /// Being the default struct, Miss has Hit false and every other field at its default value.
        /// </summary>
        public static readonly RayHit3D Miss = default;

        public RayHit3D(bool hit, Fixed32 distance, FixVec3 point, FixVec3 normal)
        {
            Hit = hit;
            Distance = distance;
            Point = point;
            Normal = normal;
        }
    }
}
