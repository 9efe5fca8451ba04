using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>A single raycast result: the body hit, where (world point + surface normal),
    /// how far along the ray, and the body's user tag.</summary>
    public readonly struct RaycastHit3D
    {
        public readonly BodyId3D Body;
        public readonly FixVec3 Point;
        public readonly FixVec3 Normal;
        public readonly Fixed32 Fraction;
        public readonly int UserData;

        /// <summary>
        /// Returns Fraction unchanged; both names read the same value.
        /// </summary>
        public Fixed32 Distance => Fraction;

        public RaycastHit3D(BodyId3D body, FixVec3 point, FixVec3 normal, Fixed32 fraction, int userData)
        {
            Body = body; Point = point; Normal = normal; Fraction = fraction; UserData = userData;
        }
    }
}
