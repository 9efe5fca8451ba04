using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Kinematic capsule character: gravity, ground snap, slope limiting, step-up over low
/// blockers, and MTV depenetration against the scene. Deterministic and bit-exact — all
/// state is fixed-point and the solve order is fixed. Headless (no rendering coupling).
/// </summary>
public sealed class CharacterController2D
{
    private readonly PhysicsWorld2D _world;
    private readonly Shape2D _shape;

    private const int DepenetrationIterations = 4;

    // Reused per step to avoid allocation.
    private readonly List<(FixVec2 n, Fixed32 d)> _contacts = new();

    public FixVec2 Position;
    public FixVec2 Velocity;
    public bool Grounded { get; private set; }

    /// <summary>Snapshot of the movement state.</summary>
    public State Save() => new State(Position, Velocity, Grounded);

    /// <summary>Restores a snapshot taken with <see cref="Save"/>.</summary>
    public void Load(in State s)
    {
        Position = s.Position;
        Velocity = s.Velocity;
        Grounded = s.Grounded;
    }

    /// <summary>Movement tuning. Defaults are sane; tune per game.</summary>
    public Fixed32 MoveSpeed = Fixed32.FromInt(5);
    public Fixed32 JumpSpeed = Fixed32.FromInt(6);
    public FixVec2 Gravity = new(Fixed32.Zero, Fixed32.FromDouble(-20));
    /// <summary>Max obstacle height the character auto-steps onto.</summary>
    public Fixed32 StepHeight = Fixed32.FromDouble(0.3);
    /// <summary>Contacts whose normal.y ≥ this are walkable (≈ cos of the slope limit).</summary>
    public Fixed32 SlopeLimitCos = Fixed32.FromDouble(0.64); // ≈ cos(50°)
    /// <summary>Downward snap probe to stay glued to slopes.</summary>
    public Fixed32 SnapDistance = Fixed32.FromDouble(0.3);

    public CharacterController2D(PhysicsWorld2D world, FixVec2 position, Fixed32 radius, Fixed32 height)
    {
        _world = world;
        Position = position;
        // Half the straight segment is height/2 minus the radius, floored at zero. Height 2 and
        // radius 0.5 give 0.5; a height below twice the radius makes a plain circle.
        var halfSeg = Fixed32.Max(Fixed32.Zero, height * Fixed32.Half - radius);
        _shape = PhysicsWorld2D.MakeCapsuleShape(radius, halfSeg);
    }

    /// <summary>One fixed-timestep step. <paramref name="dt"/> typically 1/60.</summary>
    public void Step(in CharacterInput2D input, Fixed32 dt)
    {
        var wasGrounded = Grounded;
        // Jumping uses Grounded from the previous step, so it is read before Grounded is cleared
        // below.
        var jumpPressedThisStep = Grounded && input.Jump;

        // 1) integrate velocity (x is carried from the move, not accelerated)
        Velocity = new FixVec2(input.Move * MoveSpeed, Velocity.Y);
        // A jump replaces vertical velocity outright and skips gravity for this step.
        if (jumpPressedThisStep) Velocity = new FixVec2(Velocity.X, JumpSpeed);
        else Velocity += Gravity * dt;

        // 2) integrate position
        Position += Velocity * dt;

        // Grounded is rebuilt only from this step's contacts and the snap below.
        Grounded = false;
        var stepRequested = false;
        FixVec2 blockNormal = FixVec2.Zero;

        // 3) iterated depenetration against the scene (position-nudge + velocity clip)
        for (var it = 0; it < DepenetrationIterations; it++)
        {
            var t = new Transform2D(Position, Fixed32.Zero);
            _world.CollectShapeContacts(_shape, t, _contacts);
            if (_contacts.Count == 0) break;

            var resolved = false;
            foreach (var (n, d) in _contacts)
            {
                var normalTowardChar = -n; // separating direction for this contact
                // Zero or negative depth means touching or apart, so there is nothing to push out.
                if (d.Raw <= 0) continue;
                resolved = true;
                Position += normalTowardChar * d;

                var vn = Velocity.Dot(normalTowardChar);
                // Only the velocity part driving into the surface is removed; motion away from it
                // is kept.
                if (vn.Raw < 0) Velocity -= normalTowardChar * vn;

                // A contact counts as ground when its normal points up at least SlopeLimitCos. A
                // steeper contact that faces mostly sideways (|x| > 0.5) marks a step blocker; the
                // last such contact wins.
                if (normalTowardChar.Y >= SlopeLimitCos) Grounded = true;
                else if (Fixed32.Abs(normalTowardChar.X) > Fixed32.Half)
                {
                    stepRequested = true;
                    blockNormal = normalTowardChar;
                }
            }
            // Stops once a pass finds no positive overlap. Overlap left after the last iteration
            // stays.
            if (!resolved) break;
        }

        // 4) step-up over low lateral blockers (only when grounded)
        if (stepRequested && Grounded) TryStepUp(blockNormal);

        // 5) ground-snap: when walking off a floor (no jump), probe down to re-seat onto slopes
        if (wasGrounded && !Grounded && !jumpPressedThisStep && Velocity.Y.Raw <= 0 && SnapDistance.Raw > 0)
        {
            // The position is saved so the snap can be undone when no walkable ground is found.
            var saved = Position;
            Position = new FixVec2(Position.X, Position.Y - SnapDistance);
            var landed = false;
            for (var it = 0; it < DepenetrationIterations; it++)
            {
                var t = new Transform2D(Position, Fixed32.Zero);
                _world.CollectShapeContacts(_shape, t, _contacts);
                if (_contacts.Count == 0) break;
                var overlapping = false;
                foreach (var (nRaw, d) in _contacts)
                {
                    if (d.Raw <= 0) continue;
                    overlapping = true;
                    var nT = -nRaw;
                    Position += nT * d;
                    if (nT.Y >= SlopeLimitCos) { Grounded = true; landed = true; }
                }
                if (!overlapping) break;
            }
            // Landing from a snap clears vertical velocity so gravity does not build up while
            // walking down a slope.
            if (landed) { Velocity = new FixVec2(Velocity.X, Fixed32.Zero); }
            else Position = saved; // no ground — undo snap
        }
    }

    /// <summary>
    /// Lift up onto a low lateral blocker (≤ StepHeight).
    /// Undone if the lifted position isn't clear.
    /// </summary>
    private void TryStepUp(FixVec2 blockNormal)
    {
        var saved = Position;
        // The normal points toward the character, so subtracting its X moves the character toward
        // the blocker. A normal of (-1, 0) moves it StepHeight right and StepHeight up.
        Position = new FixVec2(Position.X - blockNormal.X * StepHeight, Position.Y + StepHeight);
        var t = new Transform2D(Position, Fixed32.Zero);
        _world.CollectShapeContacts(_shape, t, _contacts);
        var clear = true;
        foreach (var (_, d) in _contacts)
        {
            if (d.Raw > 0) { clear = false; break; }
        }
        if (!clear) { Position = saved; return; }
        // The character drops back by StepHeight and is pushed out in a single pass, with no
        // iterations.
        Position = new FixVec2(Position.X, Position.Y - StepHeight);
        t = new Transform2D(Position, Fixed32.Zero);
        _world.CollectShapeContacts(_shape, t, _contacts);
        foreach (var (n, d) in _contacts)
        {
            if (d.Raw > 0) Position += -n * d;
        }
    }

    /// <summary>Saved movement state.</summary>
    public readonly struct State
    {
        public readonly FixVec2 Position;
        public readonly FixVec2 Velocity;
        public readonly bool Grounded;

        public State(FixVec2 p, FixVec2 v, bool g)
        {
            Position = p;
            Velocity = v;
            Grounded = g;
        }
    }
}
