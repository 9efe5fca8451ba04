/*
 * Backend-neutral contract for a fixed-point 3D physics world. Callers create bodies and get back
 * BodyId3D handles, then read and write per-body state through them. They advance the world with
 * Step, then read that step's contacts through the two Drain methods and run raycast and overlap
 * queries. Snapshot, Restore and StateHash expose whole-world state.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>
    /// The 3D-physics seam. <c>NullPhysicsWorld3D</c> (headless dedicated-server no-op) implements this.
    /// All quantities are fixed-point <see cref="Fixed32"/>.
    /// </summary>
    public interface IPhysicsWorld3D
    {
        BodyId3D CreateBody(in BodyDef3D def);
        void DestroyBody(BodyId3D id);
        bool IsValid(BodyId3D id);

        FixVec3 GetPosition(BodyId3D id);
        void SetPosition(BodyId3D id, FixVec3 position);
        FixQuat GetOrientation(BodyId3D id);
        void SetOrientation(BodyId3D id, FixQuat orientation);
        FixVec3 GetLinearVelocity(BodyId3D id);
        void SetLinearVelocity(BodyId3D id, FixVec3 velocity);
        FixVec3 GetAngularVelocity(BodyId3D id);
        void SetAngularVelocity(BodyId3D id, FixVec3 angularVelocity);

        int GetUserData(BodyId3D id);

        Fixed32 GetFriction(BodyId3D id);
        Fixed32 GetRestitution(BodyId3D id);
        void SetMaterial(BodyId3D id, Fixed32 friction, Fixed32 restitution);

        CollisionFilter GetCollisionFilter(BodyId3D id);
        void SetCollisionFilter(BodyId3D id, CollisionFilter filter);

        bool GetIsSensor(BodyId3D id);
        void SetIsSensor(BodyId3D id, bool isSensor);

        void ApplyImpulse(BodyId3D id, FixVec3 impulse, FixVec3 worldPoint);

        void Step(Fixed32 dt);

        /// <summary>Begin-contacts observed during the most recent <see cref="Step"/>.</summary>
        System.Collections.Generic.IReadOnlyList<ContactEvent3D> DrainContacts();

        /// <summary>Begin/end transitions observed during the most recent <see cref="Step"/>.</summary>
        System.Collections.Generic.IReadOnlyList<ContactTransition3D> DrainContactTransitions();

        /// <summary>
        /// The default mask, uint.MaxValue, has all 32 bits set; the two overlap queries use the
        /// same default.
        /// </summary>
        bool Raycast(FixVec3 origin, FixVec3 direction, Fixed32 maxDistance, out RaycastHit3D hit, uint layerMask = uint.MaxValue);

        /// <summary>
        /// Results go into a list the caller supplies, so one list can be reused across queries.
        /// </summary>
        void OverlapAabb(in Aabb3D area, System.Collections.Generic.List<BodyId3D> results, uint layerMask = uint.MaxValue);

        void OverlapSphere(FixVec3 center, Fixed32 radius, System.Collections.Generic.List<BodyId3D> results, uint layerMask = uint.MaxValue);

        /// <summary>
        /// Whole-world state crosses this boundary as an opaque byte array, and StateHash reduces
        /// it to a 32-bit value.
        /// </summary>
        byte[] Snapshot();
        void Restore(byte[] snapshot);
        uint StateHash();
    }
}
