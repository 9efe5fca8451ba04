using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>A begin-contact observed during the most recent <see cref="IPhysicsWorld3D.Step"/>.
    /// Sensor bodies also appear here — callers filter on <see cref="IsSensor"/> if they want
    /// collider-only contacts.</summary>
    public readonly struct ContactEvent3D
    {
        public readonly BodyId3D A;
        public readonly BodyId3D B;
        public readonly FixVec3 Normal;
        public readonly Fixed32 Penetration;
        public readonly int PointCount;
        public readonly bool IsSensor;

        /// <summary>
        /// pointCount defaults to 1 and isSensor to false, so sensor contacts must pass isSensor
        /// explicitly.
        /// </summary>
        public ContactEvent3D(BodyId3D a, BodyId3D b, FixVec3 normal, Fixed32 penetration, int pointCount = 1, bool isSensor = false)
        { A = a; B = b; Normal = normal; Penetration = penetration; PointCount = pointCount; IsSensor = isSensor; }
    }
}
