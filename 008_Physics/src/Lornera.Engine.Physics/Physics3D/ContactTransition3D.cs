using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>Whether a <see cref="ContactTransition3D"/> is the pair first touching or last separating.</summary>
    public enum ContactPhase { Begin, End }

    /// <summary>A begin- or end-contact observed during the most recent <see cref="IPhysicsWorld3D.Step"/>,
    /// from <see cref="IPhysicsWorld3D.DrainContactTransitions"/>. Unlike <see cref="ContactEvent3D"/>,
    /// this also carries <see cref="ContactPhase.End"/> transitions.</summary>
    public readonly struct ContactTransition3D
    {
        public readonly BodyId3D A;
        public readonly BodyId3D B;
        public readonly FixVec3 Normal;
        public readonly Fixed32 Penetration;
        public readonly int PointCount;
        /// <summary>
        /// The only field ContactEvent3D lacks. Begin and End entries share one list and are told
        /// apart only by this.
        /// </summary>
        public readonly ContactPhase Phase;
        public readonly bool IsSensor;

        /// <summary>
        /// Unlike ContactEvent3D, every argument is required, including pointCount and isSensor.
        /// </summary>
        public ContactTransition3D(BodyId3D a, BodyId3D b, FixVec3 normal, Fixed32 penetration, int pointCount, ContactPhase phase, bool isSensor)
        {
            A = a; B = b; Normal = normal; Penetration = penetration; PointCount = pointCount; Phase = phase; IsSensor = isSensor;
        }
    }
}
