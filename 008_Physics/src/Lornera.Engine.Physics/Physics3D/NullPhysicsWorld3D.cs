/*
 * Headless world that stores bodies and their per-body state but simulates nothing. Step and
 * ApplyImpulse do nothing, queries find nothing, and the contact lists stay empty. Bodies live in
 * a list of structs indexed by BodyId3D.Index. Every accessor first checks the handle with
 * IsValid: getters then return a fallback and setters ignore the call when the check fails.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>Headless / dedicated-server backend: no forces or collisions, but bodies can be created
    /// so spawn + query paths run. Same API surface, no solve.</summary>
    public sealed class NullPhysicsWorld3D : IPhysicsWorld3D
    {
        /// <summary>
        /// Slots are appended and never removed or reused, so a handle's Index stays its list
        /// position for the world's lifetime, and destroyed bodies remain as dead entries.
        /// </summary>
        private readonly List<Body> _bodies = new();
        private readonly List<ContactEvent3D> _noContacts = new();   // empty forever — headless never collides
        /// <summary>
        /// Like _noContacts, this is never added to, so both Drain methods hand out the same empty
        /// list on every call.
        /// </summary>
        private readonly List<ContactTransition3D> _noTransitions = new();
        public FixVec3 Gravity { get; set; } = new(Fixed32.Zero, Fixed32.FromDouble(-9.8), Fixed32.Zero);
        /// <summary>
        /// Walks every slot, dead ones included, and counts only the live bodies, so the cost grows
        /// with every body ever created.
        /// </summary>
        public int BodyCount { get { int n = 0; foreach (var b in _bodies) if (b.Alive) n++; return n; } }

        public BodyId3D CreateBody(in BodyDef3D def)
        {
            // The index is taken before Add, so it equals the new slot's position. Generation
            // starts at 0 and orientation at identity, and the def's shape, type and density are
            // not kept.
            int idx = _bodies.Count;
            _bodies.Add(new Body
            {
                Position = def.Position, Orientation = FixQuat.Identity, Velocity = def.LinearVelocity,
                AngularVelocity = def.AngularVelocity, Filter = def.Filter.Resolve(0u),
                Friction = def.Friction, Restitution = def.Restitution, UserData = def.UserData,
                Generation = 0, Alive = true, IsSensor = def.IsSensor,
            });
            return new BodyId3D(idx, 0);
        }

        /// <summary>
        /// Clears Alive and bumps Generation, so an old handle fails IsValid on both counts. The
        /// struct is copied out, changed and written back because the list indexer returns a copy.
        /// </summary>
        public void DestroyBody(BodyId3D id) { if (!IsValid(id)) return; var b = _bodies[id.Index]; b.Alive = false; b.Generation++; _bodies[id.Index] = b; }
        /// <summary>
        /// Example: after CreateBody returns (0, 0) and DestroyBody runs, slot 0 has Alive false
        /// and Generation 1, so (0, 0) is rejected.
        /// </summary>
        public bool IsValid(BodyId3D id) => id.Index >= 0 && id.Index < _bodies.Count && _bodies[id.Index].Alive && _bodies[id.Index].Generation == id.Generation;
        public FixVec3 GetPosition(BodyId3D id) => IsValid(id) ? _bodies[id.Index].Position : default;
        public void SetPosition(BodyId3D id, FixVec3 position) { if (IsValid(id)) { var b = _bodies[id.Index]; b.Position = position; _bodies[id.Index] = b; } }
        public FixQuat GetOrientation(BodyId3D id) => IsValid(id) ? _bodies[id.Index].Orientation : FixQuat.Identity;
        public void SetOrientation(BodyId3D id, FixQuat orientation) { if (IsValid(id)) { var b = _bodies[id.Index]; b.Orientation = orientation; _bodies[id.Index] = b; } }
        public FixVec3 GetLinearVelocity(BodyId3D id) => IsValid(id) ? _bodies[id.Index].Velocity : default;
        public void SetLinearVelocity(BodyId3D id, FixVec3 velocity) { if (IsValid(id)) { var b = _bodies[id.Index]; b.Velocity = velocity; _bodies[id.Index] = b; } }
        public FixVec3 GetAngularVelocity(BodyId3D id) => IsValid(id) ? _bodies[id.Index].AngularVelocity : default;
        public void SetAngularVelocity(BodyId3D id, FixVec3 angularVelocity) { if (IsValid(id)) { var b = _bodies[id.Index]; b.AngularVelocity = angularVelocity; _bodies[id.Index] = b; } }
        public int GetUserData(BodyId3D id) => IsValid(id) ? _bodies[id.Index].UserData : 0;
        public Fixed32 GetFriction(BodyId3D id) => IsValid(id) ? _bodies[id.Index].Friction : Fixed32.Zero;
        public Fixed32 GetRestitution(BodyId3D id) => IsValid(id) ? _bodies[id.Index].Restitution : Fixed32.Zero;
        /// <summary>
        /// An invalid handle returns before validation, so bad values on a dead body do not throw.
        /// Friction is checked first, then restitution against the inclusive range 0 to 1.
        /// </summary>
        public void SetMaterial(BodyId3D id, Fixed32 friction, Fixed32 restitution)
        {
            if (!IsValid(id)) return;
            if (friction.Raw < 0) throw new ArgumentOutOfRangeException(nameof(friction), "Friction must be non-negative.");
            if (restitution.Raw < 0 || restitution > Fixed32.One) throw new ArgumentOutOfRangeException(nameof(restitution), "Restitution must be in [0, 1].");
            var b = _bodies[id.Index]; b.Friction = friction; b.Restitution = restitution; _bodies[id.Index] = b;
        }
        public CollisionFilter GetCollisionFilter(BodyId3D id) => IsValid(id) ? _bodies[id.Index].Filter : CollisionFilter.Default;
        public void SetCollisionFilter(BodyId3D id, CollisionFilter filter) { if (IsValid(id)) { var b = _bodies[id.Index]; b.Filter = filter.Resolve(0u); _bodies[id.Index] = b; } }
        public bool GetIsSensor(BodyId3D id) => IsValid(id) && _bodies[id.Index].IsSensor;
        public void SetIsSensor(BodyId3D id, bool isSensor)
        {
            if (!IsValid(id)) return;
            var b = _bodies[id.Index]; b.IsSensor = isSensor; _bodies[id.Index] = b;
        }
        public void ApplyImpulse(BodyId3D id, FixVec3 impulse, FixVec3 worldPoint) { /* no solve headless */ }
        public void Step(Fixed32 dt) { /* no solve headless */ }

        // Headless never generates collisions.
        public IReadOnlyList<ContactEvent3D> DrainContacts() => _noContacts;
        public IReadOnlyList<ContactTransition3D> DrainContactTransitions() => _noTransitions;

        /// <summary>
        /// The queries leave results exactly as passed in, neither clearing nor adding to it.
        /// </summary>
        public void OverlapAabb(in Aabb3D area, System.Collections.Generic.List<BodyId3D> results, uint layerMask = uint.MaxValue) { }
        public void OverlapSphere(FixVec3 center, Fixed32 radius, List<BodyId3D> results, uint layerMask = uint.MaxValue) { }
        /// <summary>
        /// Always a miss, with hit set to its default.
        /// </summary>
        public bool Raycast(FixVec3 origin, FixVec3 direction, Fixed32 maxDistance, out RaycastHit3D hit, uint layerMask = uint.MaxValue) { hit = default; return false; }
        public byte[] Snapshot() => Array.Empty<byte>();
        public void Restore(byte[] snapshot) { }
        /// <summary>
        /// A constant, so any two headless worlds hash equal whatever bodies they hold.
        /// </summary>
        public uint StateHash() => 0;

        /// <summary>
        /// A mutable value type held in a List, which is why every setter copies, modifies and
        /// writes back.
        /// </summary>
        private struct Body { public FixVec3 Position; public FixQuat Orientation; public FixVec3 Velocity; public FixVec3 AngularVelocity; public CollisionFilter Filter; public Fixed32 Friction; public Fixed32 Restitution; public int UserData; public int Generation; public bool Alive; public bool IsSensor; }
    }
}
