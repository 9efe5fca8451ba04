using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>
    /// Capsule character moved kinematically against the world's shapes: velocity from
    /// input/gravity, then moved and depenetrated each step with the world's capsule contact query.
    /// Step-up and slope limit are handled discretely (no continuous step probing).
    /// </summary>
    public sealed class CharacterController3D
    {
        private readonly PhysicsWorld3D _world;
        private readonly Fixed32 _radius;
        private readonly Fixed32 _halfCore;
        public FixVec3 Position;
        public FixVec3 Velocity;
        public bool Grounded { get; private set; }

        private const int DepenetrationIterations = 4;

        // Scratch list reused each step (no per-step allocation after growth).
        private readonly List<(FixVec3 normal, Fixed32 depth)> _contacts = new List<(FixVec3 normal, Fixed32 depth)>();

        /// <summary>
        /// Step carries only Position, Velocity and Grounded between calls. Tuning fields are not
        /// captured, so a loaded state reproduces later steps only while those fields are
        /// unchanged.
        /// </summary>
        public State Save()
        {
            return new State(Position, Velocity, Grounded);
        }

        public void Load(in State s)
        {
            Position = s.Position;
            Velocity = s.Velocity;
            Grounded = s.Grounded;
        }

        public readonly struct State
        {
            public readonly FixVec3 Position;
            public readonly FixVec3 Velocity;
            public readonly bool Grounded;

            public State(FixVec3 p, FixVec3 v, bool g)
            {
                Position = p; Velocity = v; Grounded = g;
            }
        }

        public Fixed32 MoveSpeed = Fixed32.FromInt(5);
        public Fixed32 JumpSpeed = Fixed32.FromInt(6);
        public Fixed32 Gravity = Fixed32.FromDouble(-20.0);
        public Fixed32 StepHeight = Fixed32.FromDouble(0.3);
        public Fixed32 SlopeLimitCos = Fixed32.FromDouble(0.64); // ~50°
        /// <summary>Downward sticking distance: a body that was grounded, is not jumping and no
        /// longer touches the ground is probed down by this distance and re-planted if a walkable support
        /// is found there, preventing flying off downhill or after leaving an edge.</summary>
        public Fixed32 SnapDistance = Fixed32.FromDouble(0.3);

        public CharacterController3D(PhysicsWorld3D world, FixVec3 position, Fixed32 radius, Fixed32 height)
        {
            _world = world;
            Position = position;
            _radius = radius;
            // The core spans Position.Y ± _halfCore, giving an overall height of 2·_halfCore +
            // 2·radius. Example: height 2 with radius 0.5 gives 0.5. A height below 2·radius
            // clamps to 0, leaving a sphere.
            _halfCore = Fixed32.Max(Fixed32.Zero, height * Fixed32.Half - radius);
        }

        public void Step(in CharacterInput3D input, Fixed32 dt)
        {
            bool wasGrounded = Grounded;
            // A jump depends on the ground state left by the previous Step.
            bool won = Grounded && input.Jump;
            // Horizontal velocity is replaced by input every step with no acceleration; only the
            // vertical part carries over.
            Velocity = new FixVec3(input.MoveX * MoveSpeed, Velocity.Y, input.MoveZ * MoveSpeed);
            if (won)
            {
                Velocity = new FixVec3(Velocity.X, JumpSpeed, Velocity.Z);
            }
            else
            {
                // Gravity is skipped on the jump step. Example: dt = 1/60 adds about −0.33 per
                // step.
                Velocity = new FixVec3(Velocity.X, Velocity.Y + Gravity * dt, Velocity.Z);
            }
            // Position advances before any collision query, so the loop below resolves whatever
            // overlap this move creates.
            Position += Velocity * dt;

            // Grounded is rebuilt only from walkable contacts found during this step.
            Grounded = false;

            // Depenetration: push out of contacts before velocity cancellation / contact flags.
            bool sawBlocker = false;
            FixVec3 blockNormal = FixVec3.Zero;
            for (int iter = 0; iter < DepenetrationIterations; iter++)
            {
                FixVec3 ep0 = new FixVec3(Position.X, Position.Y - _halfCore, Position.Z);
                FixVec3 ep1 = new FixVec3(Position.X, Position.Y + _halfCore, Position.Z);
                _world.CollectCapsuleContacts(ep0, ep1, _radius, _contacts);
                if (_contacts.Count == 0) break;
                bool moved = false;
                for (int i = 0; i < _contacts.Count; i++)
                {
                    FixVec3 normal = _contacts[i].normal;
                    Fixed32 depth = _contacts[i].depth;
                    if (depth.Raw <= 0) continue;
                    moved = true;
                    // Every contact from one query is applied, even if an earlier push already
                    // cleared a later one. The next iteration re-queries from the new position.
                    Position = Position + normal * depth;
                    // Cancel inward velocity.
                    Fixed32 vn = Velocity.Dot(normal);
                    if (vn.Raw < 0)
                    {
                        // Only the inward part is removed, so sliding along the surface is kept.
                        // Example: velocity (3,−5,0) on normal (0,1,0) becomes (3,0,0).
                        Velocity -= normal * vn;
                    }
                    // Only a walkable contact (normal mostly upward, within the slope limit) may ground the
                    // body, so steep surfaces never count; a near-horizontal contact is noted as a step obstacle.
                    if (normal.Y >= SlopeLimitCos)
                    {
                        Grounded = true;
                    }
                    else if (Fixed32.Abs(normal.Y) < Fixed32.Half)
                    {
                        sawBlocker = true;
                        blockNormal = normal;
                    }
                }
                // There are at most four passes, and any overlap left after them remains until the
                // next Step.
                if (!moved) break;
            }

            // Step-up is tried only when the body also stands on walkable ground in this step.
            if (sawBlocker && Grounded)
            {
                TryStepUp(blockNormal);
            }
            // Downward ground snap: a body that has just left the ground this step
            // (previously grounded, now ungrounded, not jumping, moving down or at zero vertical speed)
            // is probed down by SnapDistance and re-planted if a walkable support is found there;
            // otherwise its position is restored.
            if (wasGrounded && !Grounded && !won && Velocity.Y.Raw <= 0 && SnapDistance.Raw > 0)
            {
                FixVec3 snapped = Position;
                // Probe contacts too steep to walk on still push the body but do not set
                // groundedAfterSnap, so the restore below undoes them.
                Position = new FixVec3(Position.X, Position.Y - SnapDistance, Position.Z);
                bool groundedAfterSnap = false;
                for (int iter = 0; iter < DepenetrationIterations; iter++)
                {
                    FixVec3 e0 = new FixVec3(Position.X, Position.Y - _halfCore, Position.Z);
                    FixVec3 e1 = new FixVec3(Position.X, Position.Y + _halfCore, Position.Z);
                    _world.CollectCapsuleContacts(e0, e1, _radius, _contacts);
                    if (_contacts.Count == 0) break;
                    bool moved = false;
                    for (int i = 0; i < _contacts.Count; i++)
                    {
                        FixVec3 normal = _contacts[i].normal;
                        Fixed32 depth = _contacts[i].depth;
                        if (depth.Raw <= 0) continue;
                        moved = true;
                        Position = Position + normal * depth;
                        if (normal.Y >= SlopeLimitCos)
                        {
                            Grounded = true;
                            groundedAfterSnap = true;
                        }
                    }
                    if (!moved) break;
                }
                if (groundedAfterSnap)
                {
                    // Zeroing vertical speed keeps gravity from building up while the body is held
                    // to the ground.
                    Velocity = new FixVec3(Velocity.X, Fixed32.Zero, Velocity.Z);
                }
                else
                {
                    Position = snapped;
                }
            }
        }

        private void TryStepUp(FixVec3 blockNormal)
        {
            // Raise the capsule by the step height and re-query contacts. If still overlapped, revert.
            FixVec3 saved = Position;
            // blockNormal points away from the obstacle, so subtracting it moves the body onto the
            // step. Example: normal (−1,0,0) with StepHeight 0.3 moves +0.3 in X and +0.3 in Y.
            Position = new FixVec3(Position.X - blockNormal.X * StepHeight, Position.Y + StepHeight,
                Position.Z - blockNormal.Z * StepHeight);
            FixVec3 ep0 = new FixVec3(Position.X, Position.Y - _halfCore, Position.Z);
            FixVec3 ep1 = new FixVec3(Position.X, Position.Y + _halfCore, Position.Z);
            _world.CollectCapsuleContacts(ep0, ep1, _radius, _contacts);
            for (int i = 0; i < _contacts.Count; i++)
            {
                Fixed32 depth = _contacts[i].depth;
                // Any positive-depth contact at the raised spot rejects the step entirely.
                if (depth.Raw > 0)
                {
                    Position = saved; // revert
                    return;
                }
            }
            // Lowering by StepHeight lands on the step top. A single query resolves the resulting
            // contacts without re-querying, and Grounded and Velocity are left unchanged.
            Position = new FixVec3(Position.X, Position.Y - StepHeight, Position.Z);
            ep0 = new FixVec3(Position.X, Position.Y - _halfCore, Position.Z);
            ep1 = new FixVec3(Position.X, Position.Y + _halfCore, Position.Z);
            _world.CollectCapsuleContacts(ep0, ep1, _radius, _contacts);
            for (int i = 0; i < _contacts.Count; i++)
            {
                if (_contacts[i].depth.Raw > 0) Position = Position + _contacts[i].normal * _contacts[i].depth;
            }
        }
    }
}
