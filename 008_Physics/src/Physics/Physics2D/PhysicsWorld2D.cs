/*
 * Keeps bodies in a slot array addressed by generation-checked handles and advances them through
 * Step, which first rebuilds contacts from the current poses (sort-and-sweep pairs, narrowphase
 * manifolds, solver constraints and Begin/End events). It then runs four substeps of gravity, warm
 * start, biased joint and contact solve, position integration and an unbiased relax pass, and
 * finishes with restitution and the bullet sweep. Contact constraints and joint impulses are
 * rebuilt or zeroed every step, so the touching-pair list is the only contact state carried from
 * one step to the next. Snapshot and Restore cover the body slots, free list and touching pairs,
 * while gravity and joints stay outside them and are folded into RollbackConfigurationHash
 * instead.
 */
using System.Collections.Generic;
using System.IO;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics2D;

/// <summary>
/// Fixed-point 2D rigid-body world. A sort-and-sweep broadphase feeds the <see cref="Collide2D"/>
/// narrowphase; a substepped soft-contact solver (<see cref="SoftCoefficients"/>) with friction,
/// restitution and distance/revolute joints moves the bodies; bullets sweep against the scene.
/// Everything runs in a fixed order on fixed-point values, so two worlds fed the same calls stay
/// bit-identical, and <see cref="Snapshot"/>/<see cref="Restore"/> round-trip the whole state.
/// </summary>
public sealed class PhysicsWorld2D : IPhysicsWorld2D
{
    /// <summary>
    /// Each step is split into this many equal substeps; with dt of 1/60 each substep is 1/240.
    /// </summary>
    private const int SubSteps = 4;
    private const int SnapshotMagic = 0x32575044; // "DPW2"
    /// <summary>
    /// Stiffness and damping of the soft contact response, turned into per-substep bias and scale
    /// factors by SoftCoefficients.Create; a damping ratio of 10 makes the push-out heavily damped
    /// rather than springy.
    /// </summary>
    private static readonly Fixed32 ContactHertz = Fixed32.FromInt(30);
    private static readonly Fixed32 ContactDampingRatio = Fixed32.FromInt(10);
    /// <summary>
    /// Joints use a stiffer, less damped setting than contacts, so separated anchors are pulled
    /// back together faster.
    /// </summary>
    private static readonly Fixed32 JointHertz = Fixed32.FromInt(60);
    private static readonly Fixed32 JointDampingRatio = Fixed32.FromInt(2);
    /// <summary>
    /// Caps the push-out speed the soft bias may ask for, so a deep overlap is resolved at no more
    /// than 3 units per second.
    /// </summary>
    private static readonly Fixed32 MaxPushVelocity = Fixed32.FromInt(3);
    /// <summary>
    /// Overlap tolerated before the soft push-out starts; SolveContacts adds it to the separation,
    /// so a contact 0.003 deep gives s of 0.002 and is still treated as speculative, not pushed
    /// apart.
    /// </summary>
    private static readonly Fixed32 LinearSlop = Fixed32.FromDouble(0.005);
    /// <summary>
    /// Restitution is applied only to points whose normal approach speed before the step was faster
    /// than this, so slow contacts get no bounce.
    /// </summary>
    private static readonly Fixed32 BounceThreshold = Fixed32.One;
    /// <summary>
    /// Two contact normals whose dot product is at least this, within about 2.6 degrees, count as
    /// one surface in AddSurfaceContact.
    /// </summary>
    private static readonly Fixed32 SameSurfaceCos = Fixed32.FromDouble(0.999);

    /// <summary>
    /// Only the first _count entries are in use; a destroyed body's slot stays in place with Alive
    /// false and its index listed in _free.
    /// </summary>
    private Body[] _bodies = new Body[8];
    private int _count;
    /// <summary>
    /// Freed slot indices; CreateBody takes from the end, so the most recently freed slot is reused
    /// first.
    /// </summary>
    private List<int> _free = new();
    /// <summary>
    /// Entries hold handles, so a joint whose body was destroyed is skipped by validity checks
    /// rather than removed from the list.
    /// </summary>
    private readonly List<Joint> _joints = new();

    /// <summary>
    /// Rebuilt by every UpdateContacts call; only the first _constraintCount entries are valid, and
    /// the array doubles when full.
    /// </summary>
    private ContactConstraint[] _constraints = new ContactConstraint[16];
    private int _constraintCount;
    /// <summary>
    /// Pairs touching at the last contact update, in ascending key order; PublishContactEvents
    /// compares them with _nextTouching and then swaps the two lists.
    /// </summary>
    private List<TouchPair> _touching = new();
    private List<TouchPair> _nextTouching = new();
    /// <summary>
    /// Contacts and Begin/End transitions of the latest step, cleared at the start of each Step.
    /// </summary>
    private readonly List<ContactEvent2D> _contacts = new();
    private readonly List<ContactTransition2D> _contactTransitions = new();
    /// <summary>
    /// Candidate pairs from FindPairs, packed with the lower slot index in the high 32 bits and the
    /// higher one in the low 32 bits, so sorting the longs orders pairs by first body, then second.
    /// </summary>
    private readonly List<long> _pairs = new();
    /// <summary>
    /// Per-slot scratch for FindPairs, grown together with _bodies so any slot index fits.
    /// </summary>
    private int[] _order = new int[8];
    private Aabb2D[] _bounds = new Aabb2D[8];

    /// <summary>Constant linear acceleration applied to dynamic bodies.</summary>
    public FixVec2 Gravity { get; set; } = new(Fixed32.Zero, Fixed32.FromDouble(-9.8));

    /// <summary>
    /// Counts live slots by scanning all _count slots, so destroyed bodies still holding a slot are
    /// excluded and every read costs one pass.
    /// </summary>
    public int BodyCount
    {
        get
        {
            int c = 0;
            for (int i = 0; i < _count; i++)
                if (_bodies[i].Alive) c++;
            return c;
        }
    }

    #region Bodies

    /// <summary>
    /// The shape is built before a slot is taken, so a polygon definition that MakeShape rejects
    /// throws without consuming a slot or changing the free list.
    /// </summary>
    public BodyId2D CreateBody(in BodyDef2D def)
    {
        Shape2D shape = MakeShape(in def);
        int idx;
        // A free slot is reused when one exists; otherwise a new slot is appended and the per-slot
        // arrays grown.
        if (_free.Count > 0)
        {
            idx = _free[^1];
            _free.RemoveAt(_free.Count - 1);
        }
        else
        {
            idx = _count++;
            EnsureCapacity(_count);
        }

        ref Body b = ref _bodies[idx];
        // The generation survives the reset to default, so the new handle differs from every
        // earlier handle for this slot; e.g. slot 3 destroyed at generation 0 was bumped to 1, and
        // the new body gets (3, 1).
        int generation = b.Generation;
        b = default;
        b.Generation = generation;
        b.Alive = true;
        b.Type = def.Type;
        b.Shape = shape;
        b.Position = def.Position;
        b.Angle = def.Angle;
        b.LinearVelocity = def.LinearVelocity;
        // A fixed-rotation body starts with no spin and below gets zero inverse inertia, so no
        // impulse ever turns it.
        b.AngularVelocity = def.FixedRotation ? Fixed32.Zero : def.AngularVelocity;
        b.FixedRotation = def.FixedRotation;
        b.Bullet = def.Bullet;
        b.IsSensor = def.IsSensor;
        // An all-zero filter from the definition becomes the default filter, placed on def.Layer
        // when that is non-zero.
        b.Filter = def.Filter.Resolve(def.Layer);
        b.Friction = def.Friction;
        b.Restitution = def.Restitution;
        b.UserData = def.UserData;
        // Only dynamic bodies get inverse mass and inertia; static and kinematic ones keep the
        // zeros from the reset, which leaves them unmoved by every impulse.
        if (def.Type == BodyType2D.Dynamic)
        {
            ComputeMass(shape, def.Density, out Fixed32 mass, out Fixed32 inertia);
            // A non-positive computed mass, from zero density or a zero-size shape, falls back to
            // an inverse mass of one instead of dividing by it.
            b.InvMass = mass.Raw > 0 ? Fixed32.One / mass : Fixed32.One;
            b.InvI = inertia.Raw > 0 && !def.FixedRotation ? Fixed32.One / inertia : Fixed32.Zero;
        }
        return new BodyId2D(idx, b.Generation);
    }

    /// <summary>
    /// An invalid or stale handle returns early, so destroying the same body twice has no effect
    /// the second time.
    /// </summary>
    public void DestroyBody(BodyId2D id)
    {
        if (!IsValid(id)) return;
        // The slot's data stays until CreateBody reuses it; the step loops and queries skip it
        // through Alive.
        _bodies[id.Index].Alive = false;
        _bodies[id.Index].Generation++; // stale handles now fail validation
        _free.Add(id.Index);
    }

    /// <summary>
    /// A handle is valid only while its slot is in range, alive and at the same generation;
    /// Invalid's index of -1 fails the first test.
    /// </summary>
    public bool IsValid(BodyId2D id)
        => id.Index >= 0 && id.Index < _count
           && _bodies[id.Index].Alive && _bodies[id.Index].Generation == id.Generation;

    /// <summary>
    /// These accessors index the slot directly with no validity check, so they expect a handle
    /// IsValid accepts; setting a pose changes no velocity, and contacts follow only when the next
    /// Step rebuilds them.
    /// </summary>
    public FixVec2 GetPosition(BodyId2D id) => _bodies[id.Index].Position;
    public void SetPosition(BodyId2D id, FixVec2 position) => _bodies[id.Index].Position = position;
    public Fixed32 GetAngle(BodyId2D id) => _bodies[id.Index].Angle;
    public void SetAngle(BodyId2D id, Fixed32 angle) => _bodies[id.Index].Angle = angle;
    public FixVec2 GetLinearVelocity(BodyId2D id) => _bodies[id.Index].LinearVelocity;
    public void SetLinearVelocity(BodyId2D id, FixVec2 velocity) => _bodies[id.Index].LinearVelocity = velocity;
    public Fixed32 GetAngularVelocity(BodyId2D id) => _bodies[id.Index].AngularVelocity;

    /// <summary>
    /// Ignored for fixed-rotation bodies, which keeps their angular velocity at zero.
    /// </summary>
    public void SetAngularVelocity(BodyId2D id, Fixed32 angularVelocity)
    {
        ref Body b = ref _bodies[id.Index];
        if (!b.FixedRotation) b.AngularVelocity = angularVelocity;
    }

    public int GetUserData(BodyId2D id) => _bodies[id.Index].UserData;
    public Fixed32 GetFriction(BodyId2D id) => _bodies[id.Index].Friction;
    public Fixed32 GetRestitution(BodyId2D id) => _bodies[id.Index].Restitution;

    /// <summary>
    /// An invalid handle returns before the range checks and never throws; for a live body friction
    /// must be zero or more and restitution between 0 and 1.
    /// </summary>
    public void SetMaterial(BodyId2D id, Fixed32 friction, Fixed32 restitution)
    {
        if (!IsValid(id)) return;
        if (friction.Raw < 0)
            throw new ArgumentOutOfRangeException(nameof(friction), "Friction must be non-negative.");
        if (restitution.Raw < 0 || restitution > Fixed32.One)
            throw new ArgumentOutOfRangeException(nameof(restitution), "Restitution must be in [0, 1].");
        _bodies[id.Index].Friction = friction;
        _bodies[id.Index].Restitution = restitution;
    }

    public CollisionFilter GetCollisionFilter(BodyId2D id) => _bodies[id.Index].Filter;

    /// <summary>
    /// Resolve with layer 0 turns an all-zero filter into the default layer-1 filter, so passing
    /// default restores the default.
    /// </summary>
    public void SetCollisionFilter(BodyId2D id, CollisionFilter filter)
    {
        if (IsValid(id)) _bodies[id.Index].Filter = filter.Resolve(0u);
    }

    public bool GetIsSensor(BodyId2D id) => _bodies[id.Index].IsSensor;

    public void SetIsSensor(BodyId2D id, bool isSensor)
    {
        if (IsValid(id)) _bodies[id.Index].IsSensor = isSensor;
    }

    /// <summary>
    /// Velocity changes by impulse times inverse mass, and spin by inverse inertia times the cross
    /// of the lever arm with the impulse; static and kinematic bodies have both inverses at zero
    /// and are unchanged.
    /// </summary>
    public void ApplyImpulse(BodyId2D id, FixVec2 impulse, FixVec2 worldPoint)
    {
        ref Body b = ref _bodies[id.Index];
        b.LinearVelocity += impulse * b.InvMass;
        b.AngularVelocity += b.InvI * Cross(worldPoint - b.Position, impulse);
    }

    /// <summary>
    /// Joins two bodies at world anchors. A <see cref="JointType2D.Distance"/> joint keeps the
    /// anchors at their current separation; a <see cref="JointType2D.Revolute"/> joint pulls them
    /// together and leaves relative rotation free. Joined bodies no longer collide with each other.
    /// </summary>
    /// <returns>The joint's index.</returns>
    public int CreateJoint(JointType2D type, BodyId2D a, BodyId2D b, FixVec2 worldAnchorA, FixVec2 worldAnchorB)
    {
        // Dead handles and the same handle twice are both rejected.
        if (!IsValid(a) || !IsValid(b) || a == b)
            throw new ArgumentException("A joint needs two distinct live bodies.");
        ref Body ba = ref _bodies[a.Index];
        ref Body bb = ref _bodies[b.Index];
        // Anchors are stored in each body's local frame by undoing its rotation, so the joint
        // follows the bodies as they turn; the distance joint's rest length is the anchors'
        // distance at creation.
        _joints.Add(new Joint
        {
            Type = type,
            A = a,
            B = b,
            LocalA = new Transform2D(ba.Position, ba.Angle).InvRotate(worldAnchorA - ba.Position),
            LocalB = new Transform2D(bb.Position, bb.Angle).InvRotate(worldAnchorB - bb.Position),
            Length = type == JointType2D.Distance ? FixMath.Distance(worldAnchorA, worldAnchorB) : Fixed32.Zero,
        });
        // The index is the joint's position in the list at creation.
        return _joints.Count - 1;
    }

    #endregion

    #region Step

    public void Step(Fixed32 dt)
    {
        // Events are cleared even when dt is not positive, so after such a call both drains return
        // empty lists while the touching state is kept for the next real step.
        _contacts.Clear();
        _contactTransitions.Clear();
        if (dt.Raw <= 0) return;

        // e.g. dt of 1/60 gives h of about 1/240 and invH of about 240.
        Fixed32 h = dt / SubSteps;
        Fixed32 invH = Fixed32.One / h;
        // The soft coefficients depend on h, so they are computed on every call from the current
        // dt.
        var contactSoft = SoftCoefficients.Create(ContactHertz, ContactDampingRatio, h);
        var jointSoft = SoftCoefficients.Create(JointHertz, JointDampingRatio, h);

        // Scratch is reset for every slot; the rotation deltas start at identity (cos 1, sin 0),
        // so RotateDelta returns anchors unchanged until a body turns.
        for (int i = 0; i < _count; i++)
        {
            ref Body b = ref _bodies[i];
            b.StartPosition = b.Position;
            b.DeltaPosition = FixVec2.Zero;
            b.DeltaAngle = Fixed32.Zero;
            b.DeltaCos = Fixed32.One;
            b.DeltaSin = Fixed32.Zero;
        }

        // Contacts and joint frames are both taken from the poses before any movement this step;
        // the solvers measure later motion through DeltaPosition and the rotation deltas.
        UpdateContacts();
        PrepareJoints();

        // Per substep, gravity comes first, warm start re-applies the impulses accumulated so far
        // this step, the biased pass pushes overlaps apart, integration moves the bodies, and the
        // relax pass solves again without bias so the push-out speed is not carried forward.
        for (int sub = 0; sub < SubSteps; sub++)
        {
            for (int i = 0; i < _count; i++)
            {
                ref Body b = ref _bodies[i];
                // Gravity adds g·h of velocity per substep, to live dynamic bodies only.
                if (b.Alive && b.Type == BodyType2D.Dynamic) b.LinearVelocity += Gravity * h;
            }
            WarmStart();
            SolveJoints(jointSoft, useBias: true);
            SolveContacts(contactSoft, invH, useBias: true);
            IntegratePositions(h);
            SolveJoints(jointSoft, useBias: false);
            SolveContacts(contactSoft, invH, useBias: false);
        }

        // Restitution runs once after all substeps against the approach speeds recorded before the
        // step; bullets are then swept against the final positions.
        ApplyRestitution();
        SweepBullets();
    }

    private void UpdateContacts()
    {
        FindPairs();
        _constraintCount = 0;
        _nextTouching.Clear();
        foreach (long key in _pairs)
        {
            // ia is always the lower slot index, so each pair appears once with a fixed A/B role.
            int ia = (int)(key >> 32), ib = (int)(key & uint.MaxValue);
            ref Body a = ref _bodies[ia];
            ref Body b = ref _bodies[ib];
            // A pair with no manifold points is dropped here, and PublishContactEvents then ends
            // any contact it had.
            if (!Collide2D.Collide(a.Shape, Xf(ia), b.Shape, Xf(ib), out Manifold2D m) || m.Count == 0)
                continue;

            // Sensor pairs are recorded for events but get no constraint, so they never push.
            bool sensor = a.IsSensor || b.IsSensor;
            // The event penetration is the deeper manifold point, clamped at zero for speculative
            // points; e.g. separations -0.02 and 0.01 give 0.02.
            Fixed32 deepest = m.Count > 1 ? Fixed32.Min(m.P0.Separation, m.P1.Separation) : m.P0.Separation;
            _nextTouching.Add(new TouchPair(ia, ib, a.Generation, b.Generation, m.Normal,
                Fixed32.Max(Fixed32.Zero, -deepest), sensor));
            if (sensor) continue;

            // Doubles the constraint array when it is full.
            if (_constraintCount == _constraints.Length) Array.Resize(ref _constraints, _constraintCount * 2);
            ref ContactConstraint c = ref _constraints[_constraintCount++];
            c = default;
            c.A = ia;
            c.B = ib;
            c.Normal = m.Normal;
            // Combined friction is the geometric mean and combined restitution the larger value;
            // e.g. friction 0.4 and 0.9 give 0.6.
            c.Friction = Fixed32.Sqrt(a.Friction * b.Friction);
            c.Restitution = Fixed32.Max(a.Restitution, b.Restitution);
            c.Count = m.Count;
            for (int p = 0; p < m.Count; p++)
            {
                ContactPoint2D mp = p == 0 ? m.P0 : m.P1;
                ref SolverPoint cp = ref PointAt(ref c, p);
                // Anchors are offsets from the body positions at step start, later turned by
                // RotateDelta as the bodies rotate.
                FixVec2 rA = mp.Position - a.Position, rB = mp.Position - b.Position;
                cp.AnchorA = rA;
                cp.AnchorB = rB;
                // Subtracting the anchor term lets SolveContacts recover the current separation as
                // (dp + rB − rA)·n + BaseSeparation; at step start dp is zero and the anchors are
                // unturned, which gives back mp.Separation exactly.
                cp.BaseSeparation = mp.Separation - (rB - rA).Dot(m.Normal);
                // Inverse effective masses along the normal and the tangent, zero when neither
                // body can move.
                cp.NormalMass = InverseOrZero(EffectiveMass(ref a, ref b, rA, rB, m.Normal));
                cp.TangentMass = InverseOrZero(EffectiveMass(ref a, ref b, rA, rB, Tangent(m.Normal)));
                // Normal speed before the step; a negative value means the bodies were closing,
                // and ApplyRestitution reflects it.
                cp.RelativeVelocity = RelativeVelocity(ref a, ref b, rA, rB).Dot(m.Normal);
            }
        }
        // Events are published here, so they describe the poses at the start of the step, before
        // the bodies move.
        PublishContactEvents();
    }

    // Sort-and-sweep along X over the bodies' current bounds; candidate pairs in ascending key order.
    private void FindPairs()
    {
        _pairs.Clear();
        int n = 0;
        // Bounds are computed for live slots only, and _order collects their indices.
        for (int i = 0; i < _count; i++)
        {
            if (!_bodies[i].Alive) continue;
            _bounds[i] = ShapeAabb(_bodies[i].Shape, Xf(i));
            _order[n++] = i;
        }
        // Sorting by left edge with the slot index as tie-break keeps the order fully determined
        // whatever sort algorithm runs.
        Array.Sort(_order, 0, n, Comparer<int>.Create((x, y) =>
        {
            int c = _bounds[x].Min.X.Raw.CompareTo(_bounds[y].Min.X.Raw);
            return c != 0 ? c : x.CompareTo(y);
        }));
        for (int s = 0; s < n; s++)
        {
            int i = _order[s];
            for (int t = s + 1; t < n; t++)
            {
                int j = _order[t];
                // Later entries start even further right, so the first one beyond i's right edge
                // ends the scan for i.
                if (_bounds[j].Min.X > _bounds[i].Max.X) break;
                // X overlap is already implied here; the full test also checks Y.
                if (!_bounds[i].Overlaps(in _bounds[j])) continue;
                // The key puts the lower slot first whatever the sort order, matching the
                // TouchPair key.
                int lo = Math.Min(i, j), hi = Math.Max(i, j);
                if (PairCanGenerateContact(lo, hi)) _pairs.Add(((long)lo << 32) | (uint)hi);
            }
        }
        // Sorting the keys makes constraint and event order depend only on slot indices, not on
        // positions.
        _pairs.Sort();
    }

    private bool PairCanGenerateContact(int a, int b)
    {
        ref Body ba = ref _bodies[a];
        ref Body bb = ref _bodies[b];
        if (!ba.Filter.ShouldCollide(in bb.Filter) || Joined(a, b)) return false;
        // At least one body must be a sensor or have non-zero inverse mass, so two static or
        // kinematic solids never form a pair.
        return ba.IsSensor || bb.IsSensor || ba.InvMass.Raw != 0 || bb.InvMass.Raw != 0;
    }

    /// <summary>
    /// Scans every joint; a joint counts only while both its handles are valid, so a new body in a
    /// destroyed joint body's slot is not treated as joined.
    /// </summary>
    private bool Joined(int a, int b)
    {
        foreach (Joint j in _joints)
            if ((j.A.Index == a && j.B.Index == b) || (j.A.Index == b && j.B.Index == a))
                if (IsValid(j.A) && IsValid(j.B)) return true;
        return false;
    }

    private void WarmStart()
    {
        // On the first substep the accumulated impulses are zero, since PrepareJoints and
        // UpdateContacts reset them each step.
        for (int k = 0; k < _joints.Count; k++)
        {
            Joint j = _joints[k];
            if (!j.Active) continue;
            ref Body a = ref _bodies[j.A.Index];
            ref Body b = ref _bodies[j.B.Index];
            FixVec2 rA = RotateDelta(ref a, j.FrameA), rB = RotateDelta(ref b, j.FrameB);
            // A distance joint stores a scalar along the anchor axis, so it is turned back into a
            // vector along the current axis; a revolute joint stores its vector directly.
            FixVec2 impulse = j.Type == JointType2D.Distance
                ? JointSeparation(ref a, ref b, j, rA, rB).Normalized() * j.AxialImpulse
                : j.LinearImpulse;
            ApplyImpulsePair(ref a, ref b, rA, rB, impulse);
        }
        for (int k = 0; k < _constraintCount; k++)
        {
            ref ContactConstraint c = ref _constraints[k];
            ref Body a = ref _bodies[c.A];
            ref Body b = ref _bodies[c.B];
            for (int p = 0; p < c.Count; p++)
            {
                ref SolverPoint cp = ref PointAt(ref c, p);
                // Normal and friction parts are combined into one world-space impulse.
                FixVec2 impulse = c.Normal * cp.NormalImpulse + Tangent(c.Normal) * cp.TangentImpulse;
                ApplyImpulsePair(ref a, ref b, RotateDelta(ref a, cp.AnchorA), RotateDelta(ref b, cp.AnchorB), impulse);
            }
        }
    }

    private void SolveContacts(in SoftCoefficients soft, Fixed32 invH, bool useBias)
    {
        for (int k = 0; k < _constraintCount; k++)
        {
            ref ContactConstraint c = ref _constraints[k];
            ref Body a = ref _bodies[c.A];
            ref Body b = ref _bodies[c.B];
            // B's movement this step relative to A's.
            FixVec2 dp = b.DeltaPosition - a.DeltaPosition;
            for (int p = 0; p < c.Count; p++)
            {
                ref SolverPoint cp = ref PointAt(ref c, p);
                FixVec2 rA = RotateDelta(ref a, cp.AnchorA), rB = RotateDelta(ref b, cp.AnchorB);
                // Current separation from the body motion so far this step, less the allowed slop.
                Fixed32 s = (dp + rB - rA).Dot(c.Normal) + cp.BaseSeparation + LinearSlop;
                // The defaults give a rigid solve with no bias and no impulse relaxation, used by
                // the relax pass for overlapping points.
                Fixed32 bias = Fixed32.Zero, massScale = Fixed32.One, impulseScale = Fixed32.Zero;
                // e.g. s of 0.015 with invH of 240 gives a bias of 3.6, so a closing speed up to
                // 3.6 needs no impulse and the gap closes within the substep at most.
                if (s.Raw > 0) bias = s * invH; // speculative: the gap may still close
                else if (useBias)
                {
                    // In the biased pass an overlap is pushed out softly, with the bias capped at
                    // MaxPushVelocity; e.g. a BiasRate·s of −5 is limited to −3.
                    bias = Fixed32.Max(soft.BiasRate * s, -MaxPushVelocity);
                    massScale = soft.MassScale;
                    impulseScale = soft.ImpulseScale;
                }
                Fixed32 vn = RelativeVelocity(ref a, ref b, rA, rB).Dot(c.Normal);
                // The mass scale weakens the response and the impulse scale relaxes part of the
                // impulse already accumulated.
                Fixed32 impulse = -(cp.NormalMass * massScale * (vn + bias)) - impulseScale * cp.NormalImpulse;
                // The accumulated normal impulse is clamped at zero so contacts only push; the
                // applied increment is the change in the clamped total.
                Fixed32 total = Fixed32.Max(cp.NormalImpulse + impulse, Fixed32.Zero);
                impulse = total - cp.NormalImpulse;
                cp.NormalImpulse = total;
                // The largest single increment this step, which ApplyRestitution uses to skip
                // points the solver never pressed.
                cp.MaxNormalImpulse = Fixed32.Max(cp.MaxNormalImpulse, impulse);
                ApplyImpulsePair(ref a, ref b, rA, rB, c.Normal * impulse);
            }

            // Friction runs after every normal point of this constraint, using their updated
            // normal impulses.
            FixVec2 tangent = Tangent(c.Normal);
            for (int p = 0; p < c.Count; p++)
            {
                ref SolverPoint cp = ref PointAt(ref c, p);
                FixVec2 rA = RotateDelta(ref a, cp.AnchorA), rB = RotateDelta(ref b, cp.AnchorB);
                Fixed32 vt = RelativeVelocity(ref a, ref b, rA, rB).Dot(tangent);
                // Friction stays within ±friction times the normal impulse; e.g. 0.6 and 2 allow
                // at most 1.2 either way.
                Fixed32 limit = c.Friction * cp.NormalImpulse;
                Fixed32 total = Fixed32.Clamp(cp.TangentImpulse - cp.TangentMass * vt, -limit, limit);
                Fixed32 impulse = total - cp.TangentImpulse;
                cp.TangentImpulse = total;
                ApplyImpulsePair(ref a, ref b, rA, rB, tangent * impulse);
            }
        }
    }

    private void ApplyRestitution()
    {
        for (int k = 0; k < _constraintCount; k++)
        {
            ref ContactConstraint c = ref _constraints[k];
            // A restitution of zero skips the whole constraint.
            if (c.Restitution.Raw == 0) continue;
            ref Body a = ref _bodies[c.A];
            ref Body b = ref _bodies[c.B];
            for (int p = 0; p < c.Count; p++)
            {
                ref SolverPoint cp = ref PointAt(ref c, p);
                // Only points that closed faster than BounceThreshold before the step and took
                // some normal impulse get a bounce.
                if (cp.RelativeVelocity > -BounceThreshold || cp.MaxNormalImpulse.Raw == 0) continue;
                FixVec2 rA = RotateDelta(ref a, cp.AnchorA), rB = RotateDelta(ref b, cp.AnchorB);
                Fixed32 vn = RelativeVelocity(ref a, ref b, rA, rB).Dot(c.Normal);
                // Aims for a normal speed of minus restitution times the recorded speed; e.g.
                // restitution 0.5 and −4 before give +2 separating, with the total still kept
                // non-negative.
                Fixed32 impulse = -(cp.NormalMass * (vn + c.Restitution * cp.RelativeVelocity));
                Fixed32 total = Fixed32.Max(cp.NormalImpulse + impulse, Fixed32.Zero);
                impulse = total - cp.NormalImpulse;
                cp.NormalImpulse = total;
                ApplyImpulsePair(ref a, ref b, rA, rB, c.Normal * impulse);
            }
        }
    }

    private void IntegratePositions(Fixed32 h)
    {
        for (int i = 0; i < _count; i++)
        {
            ref Body b = ref _bodies[i];
            // Kinematic bodies move by their velocity too; only static bodies and dead slots are
            // skipped.
            if (!b.Alive || b.Type == BodyType2D.Static) continue;
            // e.g. a speed of −1 raw unit times h of 273 raw (about 1/240) rounds to 0, where a
            // floor would give −1 every substep.
            FixVec2 dp = new(MulRound(b.LinearVelocity.X, h), MulRound(b.LinearVelocity.Y, h));
            Fixed32 da = MulRound(b.AngularVelocity, h);
            b.Position += dp;
            b.Angle += da;
            // DeltaPosition accumulates the movement since step start, which the solvers use for
            // the current separation.
            b.DeltaPosition += dp;
            // Cosine and sine are recomputed only when the angle changed this substep.
            if (da.Raw == 0) continue;
            b.DeltaAngle += da;
            b.DeltaCos = Fixed32.Cos(b.DeltaAngle);
            b.DeltaSin = Fixed32.Sin(b.DeltaAngle);
        }
    }

    private void PrepareJoints()
    {
        for (int k = 0; k < _joints.Count; k++)
        {
            Joint j = _joints[k];
            // A joint with a dead or reused end is inactive for this step and skipped by every
            // solver pass.
            j.Active = IsValid(j.A) && IsValid(j.B);
            if (j.Active)
            {
                ref Body a = ref _bodies[j.A.Index];
                ref Body b = ref _bodies[j.B.Index];
                // Frames are the local anchors rotated into world space at step start, as offsets
                // from each body position; RotateDelta later adds the rotation made since.
                j.FrameA = new Transform2D(a.Position, a.Angle).Rotate(j.LocalA);
                j.FrameB = new Transform2D(b.Position, b.Angle).Rotate(j.LocalB);
                // The centre offset is fixed at step start so JointSeparation adds only the
                // movement since.
                j.DeltaCenter = b.Position - a.Position;
            }
            // Impulses restart at zero every step, for inactive joints too.
            j.AxialImpulse = Fixed32.Zero;
            j.LinearImpulse = FixVec2.Zero;
            // Joint is a struct in a List, so the modified copy must be written back or the
            // changes are lost.
            _joints[k] = j;
        }
    }

    private void SolveJoints(in SoftCoefficients soft, bool useBias)
    {
        for (int k = 0; k < _joints.Count; k++)
        {
            Joint j = _joints[k];
            if (!j.Active) continue;
            ref Body a = ref _bodies[j.A.Index];
            ref Body b = ref _bodies[j.B.Index];
            FixVec2 rA = RotateDelta(ref a, j.FrameA), rB = RotateDelta(ref b, j.FrameB);
            FixVec2 d = JointSeparation(ref a, ref b, j, rA, rB);
            FixVec2 vr = RelativeVelocity(ref a, ref b, rA, rB);
            // The relax pass solves rigidly with no position correction.
            Fixed32 biasRate = useBias ? soft.BiasRate : Fixed32.Zero;
            Fixed32 massScale = useBias ? soft.MassScale : Fixed32.One;
            Fixed32 impulseScale = useBias ? soft.ImpulseScale : Fixed32.Zero;
            if (j.Type == JointType2D.Distance)
            {
                // The distance joint works along the current axis between the anchors.
                FixVec2 axis = d.Normalized();
                Fixed32 mass = InverseOrZero(EffectiveMass(ref a, ref b, rA, rB, axis));
                // The length error is positive when stretched; the bias term pulls it back toward
                // the rest length.
                Fixed32 c = d.Length - j.Length;
                Fixed32 impulse = -(massScale * mass * (vr.Dot(axis) + biasRate * c)) - impulseScale * j.AxialImpulse;
                j.AxialImpulse += impulse;
                ApplyImpulsePair(ref a, ref b, rA, rB, axis * impulse);
            }
            else
            {
                // Point constraint: K = (mA + mB)·I + iA·[rA]ᵀ[rA] + iB·[rB]ᵀ[rB], solved as a 2×2 system.
                Fixed32 m = a.InvMass + b.InvMass;
                // Entries of the symmetric matrix K for the anchor point.
                Fixed32 k11 = m + a.InvI * rA.Y * rA.Y + b.InvI * rB.Y * rB.Y;
                Fixed32 k12 = -(a.InvI * rA.X * rA.Y) - b.InvI * rB.X * rB.Y;
                Fixed32 k22 = m + a.InvI * rA.X * rA.X + b.InvI * rB.X * rB.X;
                Fixed32 det = k11 * k22 - k12 * k12;
                // A singular matrix, e.g. from two bodies with zero inverse mass and inertia,
                // gives no impulse this pass.
                if (det.Raw == 0) continue;
                FixVec2 rhs = vr + d * biasRate;
                // Cramer's rule for a 2×2 system: solved is K⁻¹·rhs.
                FixVec2 solved = new((k22 * rhs.X - k12 * rhs.Y) / det, (k11 * rhs.Y - k12 * rhs.X) / det);
                FixVec2 impulse = -(solved * massScale) - j.LinearImpulse * impulseScale;
                j.LinearImpulse += impulse;
                ApplyImpulsePair(ref a, ref b, rA, rB, impulse);
            }
            // Written back for the same reason as in PrepareJoints.
            _joints[k] = j;
        }
    }

    /// <summary>
    /// The current vector from anchor A to anchor B: the centre offset at step start plus the
    /// movement since, plus the rotated anchor offsets.
    /// </summary>
    private static FixVec2 JointSeparation(ref Body a, ref Body b, in Joint j, FixVec2 rA, FixVec2 rB)
        => b.DeltaPosition - a.DeltaPosition + j.DeltaCenter + rB - rA;

    // Continuous collision: a bullet's core circle sweeps its move of this step against the other
    // solid bodies; the first time of impact in (0, 1) stops it there, and the next step's contact
    // resolves the touch. Contacts already touching at the start are left to the solver.
    private void SweepBullets()
    {
        for (int i = 0; i < _count; i++)
        {
            ref Body b = ref _bodies[i];
            // Only live, dynamic, non-sensor bullets are swept.
            if (!b.Alive || !b.Bullet || b.IsSensor || b.Type != BodyType2D.Dynamic) continue;
            FixVec2 from = b.StartPosition, to = b.Position;
            Fixed32 radius = CoreRadius(b.Shape);
            // A move no longer than the core radius is skipped, compared as squares; e.g. radius
            // 0.5 is raw 32768, and its square shifted down is 16384, which is 0.25.
            if (FixMath.DistanceSquaredRaw(from, to) <= ((long)radius.Raw * radius.Raw >> 16)) continue;

            // A fraction of the move from start to end; one means no hit.
            Fixed32 first = Fixed32.One;
            for (int j = 0; j < _count; j++)
            {
                ref Body o = ref _bodies[j];
                // Targets of any body type, other bullets included, are taken at their final
                // positions; self, dead, sensor, filtered-out and joined bodies are skipped.
                if (j == i || !o.Alive || o.IsSensor || !b.Filter.ShouldCollide(in o.Filter) || Joined(i, j)) continue;
                Shape2D s = o.Shape;
                Transform2D xf = Xf(j);
                Fixed32 toi;
                if (s.Type == ShapeType2D.Circle)
                {
                    // Circle shapes are centred on the body position.
                    if (Ccd2D.SweptCircleVsCircle(from, to, radius, o.Position, s.Radius, out toi)) first = EarlierImpact(first, toi);
                    continue;
                }
                if (s.Type == ShapeType2D.Capsule)
                {
                    // A capsule is a segment grown by its radius, so the bullet radius and the
                    // capsule radius add up.
                    if (Ccd2D.SweptCircleVsSegment(from, to, radius + s.Radius, xf.Apply(s.Verts[0]), xf.Apply(s.Verts[1]), out toi))
                        first = EarlierImpact(first, toi);
                    continue;
                }
                // Polygons are tested edge by edge, wrapping from the last vertex to the first.
                for (int e = 0; e < s.Verts.Length; e++)
                {
                    FixVec2 v1 = xf.Apply(s.Verts[e]), v2 = xf.Apply(s.Verts[(e + 1) % s.Verts.Length]);
                    if (Ccd2D.SweptCircleVsSegment(from, to, radius, v1, v2, out toi)) first = EarlierImpact(first, toi);
                }
            }
            // Only the position is pulled back; the velocity is kept.
            if (first < Fixed32.One) b.Position = FixVec2.Lerp(from, to, first);
        }
    }

    /// <summary>
    /// A time of zero or less is ignored; otherwise the smaller time wins.
    /// </summary>
    private static Fixed32 EarlierImpact(Fixed32 current, Fixed32 toi)
        => toi.Raw > 0 && toi < current ? toi : current;

    // Radius of the largest circle about the body origin inside the shape.
    private static Fixed32 CoreRadius(Shape2D s)
    {
        // Circles and capsules use their own radius.
        if (s.Type != ShapeType2D.Polygon) return s.Radius;
        Fixed32 r = Fixed32.MaxValue;
        for (int e = 0; e < s.Verts.Length; e++)
            r = Fixed32.Min(r, s.Normals[e].Dot(s.Verts[e]));
        // A polygon not enclosing its origin gives a negative value, clamped to zero.
        return Fixed32.Max(r, Fixed32.Zero);
    }

    private void PublishContactEvents()
    {
        // Merges the two key-sorted lists: keys only in the old list end, keys only in the new
        // list begin, and shared keys continue.
        int oldIndex = 0, newIndex = 0;
        while (oldIndex < _touching.Count || newIndex < _nextTouching.Count)
        {
            if (newIndex >= _nextTouching.Count) { AppendTransition(_touching[oldIndex++], ContactPhase.End); continue; }
            if (oldIndex >= _touching.Count) { AppendBegin(_nextTouching[newIndex++]); continue; }
            TouchPair old = _touching[oldIndex], current = _nextTouching[newIndex];
            if (old.Key < current.Key) { AppendTransition(old, ContactPhase.End); oldIndex++; continue; }
            if (current.Key < old.Key) { AppendBegin(current); newIndex++; continue; }
            // A shared key continues only while both generations and the sensor flag match.
            if (old.GenerationA == current.GenerationA && old.GenerationB == current.GenerationB &&
                old.IsSensor == current.IsSensor)
                AppendCurrent(current);
            else
            {
                // The slot pair was reused by other bodies: the old contact ends, a new one begins.
                AppendTransition(old, ContactPhase.End);
                AppendBegin(current);
            }
            oldIndex++; newIndex++;
        }
        (_touching, _nextTouching) = (_nextTouching, _touching);
        // After the swap this list holds the previous step's pairs and is emptied for reuse.
        _nextTouching.Clear();
    }

    /// <summary>
    /// Begin transitions also land here, so the current-contact list holds every touching pair.
    /// </summary>
    private void AppendCurrent(in TouchPair p)
        => _contacts.Add(new ContactEvent2D(p.BodyA, p.BodyB, p.Normal, p.Penetration, p.IsSensor));

    private void AppendBegin(in TouchPair p)
    {
        AppendCurrent(in p);
        AppendTransition(in p, ContactPhase.Begin);
    }

    private void AppendTransition(in TouchPair p, ContactPhase phase)
        => _contactTransitions.Add(new ContactTransition2D(p.BodyA, p.BodyB, p.Normal, p.Penetration, phase, p.IsSensor));

    #endregion

    #region Queries

    /// <summary>
    /// Returns the live list without clearing it; the next Step clears and refills it, so callers
    /// copy what they keep.
    /// </summary>
    public IReadOnlyList<ContactEvent2D> DrainContacts() => _contacts;

    /// <summary>
    /// Same live list behaviour as DrainContacts.
    /// </summary>
    public IReadOnlyList<ContactTransition2D> DrainContactTransitions() => _contactTransitions;

    /// <summary>Every body whose bounds overlap an axis-aligned area.</summary>
    public void OverlapAabb(in Aabb2D area, List<BodyId2D> results, uint layerMask = uint.MaxValue)
    {
        // Tests bounds only, so a body counts when its box overlaps even where its shape does not;
        // sensors are included and results are appended, not cleared.
        for (int i = 0; i < _count; i++)
            if (InLayer(i, layerMask) && ShapeAabb(_bodies[i].Shape, Xf(i)).Overlaps(in area))
                results.Add(Handle(i));
    }

    /// <summary>Every body whose shape touches a circle.</summary>
    public void OverlapCircle(FixVec2 center, Fixed32 radius, List<BodyId2D> results, uint layerMask = uint.MaxValue)
    {
        // The query circle is a temporary shape centred at the given point.
        var circle = new Shape2D { Type = ShapeType2D.Circle, Radius = radius };
        var xf = new Transform2D(center, Fixed32.Zero);
        Aabb2D area = ShapeAabb(circle, xf);
        for (int i = 0; i < _count; i++)
        {
            if (!InLayer(i, layerMask)) continue;
            Transform2D bodyXf = Xf(i);
            // The cheap box test runs first and the narrowphase only on overlap.
            if (ShapeAabb(_bodies[i].Shape, bodyXf).Overlaps(in area) &&
                Collide2D.Collide(circle, xf, _bodies[i].Shape, bodyXf, out _))
                results.Add(Handle(i));
        }
    }

    /// <summary>Nearest non-sensor body hit within <paramref name="maxDistance"/>; the direction need not be unit length.</summary>
    public bool Raycast(FixVec2 origin, FixVec2 direction, Fixed32 maxDistance, out RaycastHit2D hit,
        uint layerMask = uint.MaxValue)
    {
        hit = default;
        // A direction that cannot be normalized returns no hit.
        if (!RayCast2D.TryNormalizeDirection(direction, out FixVec2 dir)) return false;
        bool found = false;
        for (int i = 0; i < _count; i++)
        {
            if (!TryRayVsBody(origin, dir, maxDistance, i, layerMask, out RaycastHit2D candidate)) continue;
            // Only a strictly nearer candidate replaces the hit, so on equal fractions the lower
            // slot index wins.
            if (found && candidate.Fraction >= hit.Fraction) continue;
            hit = candidate;
            found = true;
        }
        return found;
    }

    /// <summary>Every non-sensor body hit within <paramref name="maxDistance"/>, nearest first.</summary>
    public void RaycastAll(FixVec2 origin, FixVec2 direction, Fixed32 maxDistance, List<RaycastHit2D> results,
        uint layerMask = uint.MaxValue)
    {
        if (!RayCast2D.TryNormalizeDirection(direction, out FixVec2 dir)) return;
        // Only the hits this call adds are sorted; earlier entries in results keep their place.
        int start = results.Count;
        for (int i = 0; i < _count; i++)
            if (TryRayVsBody(origin, dir, maxDistance, i, layerMask, out RaycastHit2D candidate))
                results.Add(candidate);
        results.Sort(start, results.Count - start, Comparer<RaycastHit2D>.Create((x, y) =>
        {
            int c = x.Fraction.Raw.CompareTo(y.Fraction.Raw);
            // Ties go to the lower slot index, keeping the order fully determined.
            return c != 0 ? c : x.Body.Index.CompareTo(y.Body.Index);
        }));
    }

    private bool TryRayVsBody(FixVec2 origin, FixVec2 dir, Fixed32 maxDistance, int i, uint layerMask,
        out RaycastHit2D hit)
    {
        hit = default;
        if (!InLayer(i, layerMask) || _bodies[i].IsSensor) return false;
        Shape2D s = _bodies[i].Shape;
        Transform2D xf = Xf(i);
        // The box from the origin to the ray's end at maxDistance prefilters bodies before the
        // exact shape test.
        FixVec2 end = RayCast2D.Along(origin, dir, maxDistance);
        var rayBox = new Aabb2D(
            new FixVec2(Fixed32.Min(origin.X, end.X), Fixed32.Min(origin.Y, end.Y)),
            new FixVec2(Fixed32.Max(origin.X, end.X), Fixed32.Max(origin.Y, end.Y)));
        if (!ShapeAabb(s, xf).Overlaps(in rayBox)) return false;
        Fixed32 d;
        FixVec2 n;
        // Circles are centred on the body, capsules use world endpoints, and any other type is
        // treated as a polygon.
        bool any = s.Type switch
        {
            ShapeType2D.Circle => RayCast2D.Circle(origin, dir, xf.P, s.Radius, out d, out n),
            ShapeType2D.Capsule => RayCast2D.Capsule(origin, dir, xf.Apply(s.Verts[0]), xf.Apply(s.Verts[1]), s.Radius, out d, out n),
            _ => RayCast2D.Polygon(origin, dir, s, xf, out d, out n),
        };
        // A hit farther than maxDistance is dropped even if the shape test found one.
        if (!any || d > maxDistance) return false;
        hit = new RaycastHit2D(Handle(i), RayCast2D.Along(origin, dir, d), n, d, _bodies[i].UserData);
        return true;
    }

    /// <summary>
    /// The layer mask is matched against the body's category bits, not its mask bits; the default
    /// mask accepts every live body.
    /// </summary>
    private bool InLayer(int i, uint layerMask)
        => _bodies[i].Alive && (_bodies[i].Filter.CategoryBits & layerMask) != 0;

    /// <summary>A vertical capsule shape for kinematic probes: segment ±<paramref name="halfSeg"/> on Y.</summary>
    internal static Shape2D MakeCapsuleShape(Fixed32 radius, Fixed32 halfSeg) => new()
    {
        Type = ShapeType2D.Capsule,
        Radius = radius,
        Verts = new[] { new FixVec2(Fixed32.Zero, -halfSeg), new FixVec2(Fixed32.Zero, halfSeg) },
    };

    /// <summary>
    /// Overlaps of a probe shape with the solid (non-sensor) bodies: for each, the contact normal from
    /// the probe toward the body and the penetration depth (positive when overlapping).
    /// </summary>
    internal void CollectShapeContacts(Shape2D shape, in Transform2D xf, List<(FixVec2 n, Fixed32 d)> contacts)
    {
        // The list is cleared, so it holds only this call's contacts.
        contacts.Clear();
        Aabb2D area = ShapeAabb(shape, xf);
        for (int i = 0; i < _count; i++)
        {
            ref Body b = ref _bodies[i];
            // Collision filters are not consulted; every live non-sensor body takes part.
            if (!b.Alive || b.IsSensor) continue;
            Transform2D bodyXf = Xf(i);
            if (!ShapeAabb(b.Shape, bodyXf).Overlaps(in area)) continue;
            if (!Collide2D.Collide(shape, xf, b.Shape, bodyXf, out Manifold2D m) || m.Count == 0) continue;
            Fixed32 deepest = m.Count > 1 ? Fixed32.Min(m.P0.Separation, m.P1.Separation) : m.P0.Separation;
            // Depth is the negated deepest separation, positive when overlapping.
            AddSurfaceContact(contacts, m.Normal, -deepest);
        }
    }

    // Bodies side by side (a row of tiles) form one surface: a contact along a normal already
    // reported only deepens it, so the probe is not pushed out once per body.
    private static void AddSurfaceContact(List<(FixVec2 n, Fixed32 d)> contacts, FixVec2 normal, Fixed32 depth)
    {
        // The first reported normal within SameSurfaceCos takes the contact; it keeps its normal
        // and only its depth can grow.
        for (int k = 0; k < contacts.Count; k++)
        {
            if (contacts[k].n.Dot(normal) < SameSurfaceCos) continue;
            if (depth > contacts[k].d) contacts[k] = (contacts[k].n, depth);
            return;
        }
        contacts.Add((normal, depth));
    }

    #endregion

    #region Snapshot

    // Layout (little-endian): magic, slot count, free list, per-slot body state with its shape,
    // then the touching pairs that the next step's Begin/End transitions are measured against.
    public byte[] Snapshot()
    {
        // The capacity is only a starting size; the stream grows as needed.
        using var stream = new MemoryStream(64 + _count * 96);
        using var w = new BinaryWriter(stream);
        w.Write(SnapshotMagic);
        w.Write(_count);
        w.Write(_free.Count);
        foreach (int f in _free) w.Write(f);
        for (int i = 0; i < _count; i++)
        {
            ref Body b = ref _bodies[i];
            // Field order here must match Restore exactly.
            w.Write(b.Alive);
            w.Write((byte)b.Type);
            w.Write((byte)b.Shape.Type);
            w.Write(b.FixedRotation);
            w.Write(b.Bullet);
            w.Write(b.IsSensor);
            w.Write(b.Generation);
            Write(w, b.Position);
            w.Write(b.Angle.Raw);
            Write(w, b.LinearVelocity);
            w.Write(b.AngularVelocity.Raw);
            w.Write(b.InvMass.Raw);
            w.Write(b.InvI.Raw);
            w.Write(b.Friction.Raw);
            w.Write(b.Restitution.Raw);
            w.Write(b.UserData);
            w.Write(b.Filter.CategoryBits);
            w.Write(b.Filter.MaskBits);
            w.Write(b.Filter.GroupIndex);
            w.Write(b.Shape.Radius.Raw);
            // Polygon normals are not written; Restore recomputes them from the vertices.
            w.Write(b.Shape.Verts.Length);
            foreach (FixVec2 v in b.Shape.Verts) Write(w, v);
        }
        // Touching pairs are written so the first step after Restore reports Begin and End
        // relative to the snapshot's contacts.
        w.Write(_touching.Count);
        foreach (TouchPair p in _touching)
        {
            w.Write(p.A); w.Write(p.B); w.Write(p.GenerationA); w.Write(p.GenerationB);
            Write(w, p.Normal);
            w.Write(p.Penetration.Raw);
            w.Write(p.IsSensor);
        }
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>Replaces the whole body state with a <see cref="Snapshot"/>; a malformed snapshot
    /// throws <see cref="InvalidDataException"/> and leaves the world unchanged.</summary>
    public void Restore(byte[] snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Everything is parsed into locals, and the fields are replaced only after the whole
        // snapshot reads cleanly.
        Body[] bodies;
        var free = new List<int>();
        var touching = new List<TouchPair>();
        int count;
        try
        {
            using var r = new BinaryReader(new MemoryStream(snapshot, writable: false));
            if (r.ReadInt32() != SnapshotMagic) throw new InvalidDataException("Not a 2D physics snapshot.");
            count = r.ReadInt32();
            int freeCount = r.ReadInt32();
            // Each slot takes more than one byte, so a count above the snapshot length is rejected
            // before any allocation.
            if (count < 0 || freeCount < 0 || freeCount > count || count > snapshot.Length)
                throw new InvalidDataException("2D physics snapshot has an invalid body count.");
            for (int k = 0; k < freeCount; k++)
            {
                int f = r.ReadInt32();
                if (f < 0 || f >= count) throw new InvalidDataException("2D physics snapshot frees an unknown slot.");
                free.Add(f);
            }
            // At least eight slots, the same as a new world.
            bodies = new Body[Math.Max(8, count)];
            for (int i = 0; i < count; i++)
            {
                ref Body b = ref bodies[i];
                b.Alive = r.ReadBoolean();
                b.Type = (BodyType2D)r.ReadByte();
                var shape = new Shape2D { Type = (ShapeType2D)r.ReadByte() };
                b.FixedRotation = r.ReadBoolean();
                b.Bullet = r.ReadBoolean();
                b.IsSensor = r.ReadBoolean();
                b.Generation = r.ReadInt32();
                b.Position = ReadVec(r);
                b.Angle = Fixed32.FromRaw(r.ReadInt32());
                b.LinearVelocity = ReadVec(r);
                b.AngularVelocity = Fixed32.FromRaw(r.ReadInt32());
                b.InvMass = Fixed32.FromRaw(r.ReadInt32());
                b.InvI = Fixed32.FromRaw(r.ReadInt32());
                b.Friction = Fixed32.FromRaw(r.ReadInt32());
                b.Restitution = Fixed32.FromRaw(r.ReadInt32());
                b.UserData = r.ReadInt32();
                b.Filter = new CollisionFilter(r.ReadUInt32(), r.ReadUInt32(), r.ReadInt32());
                shape.Radius = Fixed32.FromRaw(r.ReadInt32());
                int vertCount = r.ReadInt32();
                // Each vertex takes 8 bytes, which bounds the count by the snapshot length.
                if (vertCount < 0 || vertCount > snapshot.Length / 8)
                    throw new InvalidDataException("2D physics snapshot has an invalid vertex count.");
                shape.Verts = new FixVec2[vertCount];
                for (int v = 0; v < vertCount; v++) shape.Verts[v] = ReadVec(r);
                // Normals are rebuilt here since Snapshot does not store them.
                if (shape.Type == ShapeType2D.Polygon) shape.Normals = EdgeNormals(shape.Verts);
                b.Shape = shape;
            }
            int touchCount = r.ReadInt32();
            if (touchCount < 0 || touchCount > snapshot.Length)
                throw new InvalidDataException("2D physics snapshot has an invalid contact count.");
            for (int k = 0; k < touchCount; k++)
            {
                int a = r.ReadInt32(), b = r.ReadInt32(), ga = r.ReadInt32(), gb = r.ReadInt32();
                FixVec2 normal = ReadVec(r);
                Fixed32 penetration = Fixed32.FromRaw(r.ReadInt32());
                touching.Add(new TouchPair(a, b, ga, gb, normal, penetration, r.ReadBoolean()));
            }
            // Leftover bytes are rejected, so only an exact snapshot is accepted.
            if (r.BaseStream.Position != snapshot.Length)
                throw new InvalidDataException("2D physics snapshot has trailing bytes.");
        }
        catch (EndOfStreamException e)
        {
            // A short read surfaces as InvalidDataException, keeping one exception type for
            // malformed input.
            throw new InvalidDataException("2D physics snapshot is truncated.", e);
        }

        // Joints and gravity are left as they were; RollbackConfigurationHash covers them.
        _bodies = bodies;
        _count = count;
        _free = free;
        _touching = touching;
        // Pending events and constraints are dropped, since they belonged to the replaced state.
        _nextTouching.Clear();
        _constraintCount = 0;
        _contacts.Clear();
        _contactTransitions.Clear();
        // FindPairs indexes these by slot, so they must be at least as long as the new slot array.
        if (_order.Length < bodies.Length)
        {
            _order = new int[bodies.Length];
            _bounds = new Aabb2D[bodies.Length];
        }
    }

    /// <summary>32-bit FNV-1a digest of the snapshot bytes.</summary>
    public uint StateHash()
    {
        // Serializes the full snapshot on each call; equal snapshots give equal hashes.
        var hash = Fnv1a32.Create();
        foreach (byte b in Snapshot()) hash.FoldByte(b);
        return hash.Value;
    }

    /// <summary>Digest of what a snapshot does not carry: gravity, the slot topology and the joints.</summary>
    public uint RollbackConfigurationHash()
    {
        // Values are folded in a fixed order, so the same configuration gives the same hash.
        var hash = Fnv1a32.Create();
        hash.Fold(0x32434647u); // format tag
        hash.Fold(Gravity.X.Raw);
        hash.Fold(Gravity.Y.Raw);
        hash.Fold(_count);
        hash.Fold(_free.Count);
        foreach (int f in _free) hash.Fold(f);
        for (int i = 0; i < _count; i++)
        {
            hash.Fold(_bodies[i].Alive);
            hash.Fold(_bodies[i].Generation);
        }
        hash.Fold(_joints.Count);
        // Only a joint's creation data is folded, not its step scratch.
        foreach (Joint j in _joints)
        {
            hash.Fold((int)j.Type);
            hash.Fold(j.A.Index); hash.Fold(j.A.Generation);
            hash.Fold(j.B.Index); hash.Fold(j.B.Generation);
            hash.Fold(j.LocalA.X.Raw); hash.Fold(j.LocalA.Y.Raw);
            hash.Fold(j.LocalB.X.Raw); hash.Fold(j.LocalB.Y.Raw);
            hash.Fold(j.Length.Raw);
        }
        return hash.Value;
    }

    private static void Write(BinaryWriter w, FixVec2 v)
    {
        w.Write(v.X.Raw);
        w.Write(v.Y.Raw);
    }

    private static FixVec2 ReadVec(BinaryReader r)
    {
        // X is read into a local first, so the read order plainly matches Write.
        int x = r.ReadInt32();
        return new FixVec2(Fixed32.FromRaw(x), Fixed32.FromRaw(r.ReadInt32()));
    }

    #endregion

    #region Shapes and helpers

    private static Shape2D MakeShape(in BodyDef2D def)
    {
        switch (def.Shape)
        {
            case ShapeType2D.Circle:
                // A circle is centred on the body origin.
                return new Shape2D { Type = ShapeType2D.Circle, Radius = def.Radius };
            case ShapeType2D.Capsule:
                // A capsule is the segment from CapsuleA to CapsuleB grown by Radius.
                return new Shape2D { Type = ShapeType2D.Capsule, Radius = def.Radius, Verts = new[] { def.CapsuleA, def.CapsuleB } };
            default:
                FixVec2[]? source = def.Vertices;
                if (source is null || source.Length < 3)
                    throw new ArgumentException("A polygon body needs at least three vertices.", nameof(def));
                // Twice the signed area by the shoelace sum; e.g. (0,0), (1,0), (0,1) sums to 1,
                // positive, so the order is counter-clockwise and kept.
                long twiceArea = 0;
                for (int i = 0; i < source.Length; i++)
                    twiceArea += CrossRaw(source[i], source[(i + 1) % source.Length]);
                if (twiceArea == 0)
                    throw new ArgumentException("A polygon body needs a non-zero area.", nameof(def));
                // Cloned, so later changes to the caller's array do not reach the body.
                var verts = (FixVec2[])source.Clone();
                if (twiceArea < 0) Array.Reverse(verts); // counter-clockwise, so edge normals point out
                return new Shape2D { Type = ShapeType2D.Polygon, Verts = verts, Normals = EdgeNormals(verts) };
        }
    }

    /// <summary>
    /// Each edge turned by −90 degrees points outward for counter-clockwise vertices; e.g. edge
    /// (1,0) gives (0,−1), and normal i belongs to the edge from vertex i to i + 1.
    /// </summary>
    private static FixVec2[] EdgeNormals(FixVec2[] verts)
    {
        var normals = new FixVec2[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            FixVec2 e = verts[(i + 1) % verts.Length] - verts[i];
            normals[i] = new FixVec2(e.Y, -e.X).Normalized();
        }
        return normals;
    }

    // Mass and rotational inertia about the body origin.
    private static void ComputeMass(Shape2D s, Fixed32 density, out Fixed32 mass, out Fixed32 inertia)
    {
        // Pi is derived as half of TwoPi.
        Fixed32 pi = Fixed32.TwoPi * Fixed32.Half;
        Fixed32 r2 = s.Radius * s.Radius;
        switch (s.Type)
        {
            case ShapeType2D.Circle:
                // Mass ρπr² and inertia m·r²/2 about the centre, which is the body origin.
                mass = density * pi * r2;
                inertia = mass * r2 * Fixed32.Half;
                return;
            case ShapeType2D.Capsule:
            {
                FixVec2 a = s.Verts[0], b = s.Verts[1];
                Fixed32 length = FixMath.Distance(a, b);
                // A rectangle 2r wide along the segment, plus two end caps that together make one
                // full circle.
                Fixed32 rectMass = density * s.Radius * 2 * length;
                Fixed32 roundMass = density * pi * r2;
                mass = rectMass + roundMass;
                FixVec2 center = (a + b) * Fixed32.Half;
                // Rectangle term (L² + 4r²)/12, caps as a circle shifted L/2 from the segment
                // centre, then a parallel-axis shift from the segment centre to the body origin.
                inertia = rectMass * (length * length + r2 * 4) / 12
                          + roundMass * (r2 * Fixed32.Half + length * length / 4)
                          + mass * center.LengthSquared;
                return;
            }
            default:
            {
                Fixed32 area = Fixed32.Zero, moment = Fixed32.Zero;
                // A triangle fan from the origin: each edge adds cross/2 of area and cross·(v1·v1
                // + v1·v2 + v2·v2)/12 of polar moment; counter-clockwise order keeps them
                // positive, e.g. area 0.5 for the unit right triangle.
                for (int i = 0; i < s.Verts.Length; i++)
                {
                    FixVec2 v1 = s.Verts[i], v2 = s.Verts[(i + 1) % s.Verts.Length];
                    Fixed32 cross = Cross(v1, v2);
                    area += cross * Fixed32.Half;
                    moment += cross * (v1.Dot(v1) + v1.Dot(v2) + v2.Dot(v2)) / 12;
                }
                mass = density * area;
                inertia = density * moment;
                return;
            }
        }
    }

    private static Aabb2D ShapeAabb(Shape2D s, in Transform2D xf)
    {
        if (s.Type == ShapeType2D.Circle)
        {
            // A circle's box is centred on the body position.
            var r = new FixVec2(s.Radius, s.Radius);
            return new Aabb2D(xf.P - r, xf.P + r);
        }
        FixVec2 first = xf.Apply(s.Verts[0]);
        FixVec2 min = first, max = first;
        for (int i = 1; i < s.Verts.Length; i++)
        {
            FixVec2 v = xf.Apply(s.Verts[i]);
            min = new FixVec2(Fixed32.Min(min.X, v.X), Fixed32.Min(min.Y, v.Y));
            max = new FixVec2(Fixed32.Max(max.X, v.X), Fixed32.Max(max.Y, v.Y));
        }
        var box = new Aabb2D(min, max);
        // A capsule's box is its segment box grown by the radius.
        return s.Type == ShapeType2D.Capsule ? box.Expanded(s.Radius) : box;
    }

    private Transform2D Xf(int i) => new(_bodies[i].Position, _bodies[i].Angle);

    /// <summary>
    /// Builds the handle with the slot's current generation.
    /// </summary>
    private BodyId2D Handle(int i) => new(i, _bodies[i].Generation);

    // An anchor fixed at the step start, turned by the rotation the body made since.
    private static FixVec2 RotateDelta(ref Body b, FixVec2 r) => new(
        b.DeltaCos * r.X - b.DeltaSin * r.Y,
        b.DeltaSin * r.X + b.DeltaCos * r.Y);

    /// <summary>
    /// Velocity of B's anchor point minus A's; Cross(w, r) gives w × r, e.g. w of 2 and r of (1,0)
    /// give (0,2).
    /// </summary>
    private static FixVec2 RelativeVelocity(ref Body a, ref Body b, FixVec2 rA, FixVec2 rB)
        => b.LinearVelocity + Cross(b.AngularVelocity, rB) - a.LinearVelocity - Cross(a.AngularVelocity, rA);

    /// <summary>
    /// Inverse effective mass along dir: both inverse masses plus each inverse inertia times the
    /// squared lever arm across dir.
    /// </summary>
    private static Fixed32 EffectiveMass(ref Body a, ref Body b, FixVec2 rA, FixVec2 rB, FixVec2 dir)
    {
        Fixed32 ca = Cross(rA, dir), cb = Cross(rB, dir);
        return a.InvMass + b.InvMass + a.InvI * ca * ca + b.InvI * cb * cb;
    }

    /// <summary>
    /// The impulse acts on B and its negative on A.
    /// </summary>
    private static void ApplyImpulsePair(ref Body a, ref Body b, FixVec2 rA, FixVec2 rB, FixVec2 impulse)
    {
        a.LinearVelocity -= impulse * a.InvMass;
        a.AngularVelocity -= a.InvI * Cross(rA, impulse);
        b.LinearVelocity += impulse * b.InvMass;
        b.AngularVelocity += b.InvI * Cross(rB, impulse);
    }

    /// <summary>
    /// Zero when neither body can move, so the solvers apply no impulse there.
    /// </summary>
    private static Fixed32 InverseOrZero(Fixed32 k) => k.Raw > 0 ? Fixed32.One / k : Fixed32.Zero;

    /// <summary>
    /// The normal turned by −90 degrees, e.g. (0,1) gives (1,0).
    /// </summary>
    private static FixVec2 Tangent(FixVec2 normal) => new(normal.Y, -normal.X);

    private static Fixed32 Cross(FixVec2 a, FixVec2 b) => a.X * b.Y - a.Y * b.X;

    private static FixVec2 Cross(Fixed32 w, FixVec2 r) => new(-(w * r.Y), w * r.X);

    /// <summary>
    /// The products are taken in 64 bits before shifting, so the area sum cannot overflow 32 bits.
    /// </summary>
    private static long CrossRaw(FixVec2 a, FixVec2 b)
        => ((long)a.X.Raw * b.Y.Raw - (long)a.Y.Raw * b.X.Raw) >> 16;

    // Rounded to nearest: a resting body moves well under one raw unit a substep, and a flooring
    // product steps it a whole unit for any negative speed and none for a small positive one.
    private static Fixed32 MulRound(Fixed32 a, Fixed32 b) => Fixed32.FromRaw((int)(((long)a.Raw * b.Raw + 0x8000) >> 16));

    /// <summary>
    /// p of 0 gives P0 and any other value P1.
    /// </summary>
    private static ref SolverPoint PointAt(ref ContactConstraint c, int p)
    {
        if (p == 0) return ref c.P0;
        return ref c.P1;
    }

    private void EnsureCapacity(int needed)
    {
        if (needed <= _bodies.Length) return;
        // Grows to at least double the length, and all three per-slot arrays keep the same length.
        int size = Math.Max(needed, _bodies.Length * 2);
        Array.Resize(ref _bodies, size);
        Array.Resize(ref _order, size);
        Array.Resize(ref _bounds, size);
    }

    #endregion

    #region Storage types

    private struct Body
    {
        public bool Alive;
        public BodyType2D Type;
        public Shape2D Shape;
        public FixVec2 Position;
        public Fixed32 Angle;
        public FixVec2 LinearVelocity;
        public Fixed32 AngularVelocity;
        /// <summary>
        /// Zero for static and kinematic bodies, which the pair test and impulses depend on.
        /// </summary>
        public Fixed32 InvMass;
        public Fixed32 InvI;
        public bool FixedRotation;
        public bool Bullet;
        public bool IsSensor;
        public CollisionFilter Filter;
        public Fixed32 Friction;
        public Fixed32 Restitution;
        public int UserData;
        /// <summary>
        /// Bumped on destroy and kept through reuse, so it tells each occupant of a slot apart.
        /// </summary>
        public int Generation;

        // Step scratch, not part of the state.
        public FixVec2 StartPosition;
        public FixVec2 DeltaPosition;
        /// <summary>
        /// Rotation accumulated this step; DeltaCos and DeltaSin cache its cosine and sine for
        /// RotateDelta.
        /// </summary>
        public Fixed32 DeltaAngle;
        public Fixed32 DeltaCos;
        public Fixed32 DeltaSin;
    }

    private struct SolverPoint
    {
        /// <summary>
        /// Offsets from the body positions at step start, before any rotation this step.
        /// </summary>
        public FixVec2 AnchorA;
        public FixVec2 AnchorB;
        public Fixed32 BaseSeparation;
        public Fixed32 NormalMass;
        public Fixed32 TangentMass;
        /// <summary>
        /// Accumulated over the step's substeps and never negative.
        /// </summary>
        public Fixed32 NormalImpulse;
        public Fixed32 TangentImpulse;
        public Fixed32 MaxNormalImpulse;
        /// <summary>
        /// Normal speed before the step, reflected by ApplyRestitution.
        /// </summary>
        public Fixed32 RelativeVelocity;
    }

    private struct ContactConstraint
    {
        /// <summary>
        /// A is always the lower slot index of the pair.
        /// </summary>
        public int A;
        public int B;
        public FixVec2 Normal;
        public Fixed32 Friction;
        public Fixed32 Restitution;
        /// <summary>
        /// How many of P0 and P1 are in use.
        /// </summary>
        public int Count;
        public SolverPoint P0;
        public SolverPoint P1;
    }

    private struct Joint
    {
        public JointType2D Type;
        public BodyId2D A;
        public BodyId2D B;
        /// <summary>
        /// Anchors in each body's local frame, set once at creation.
        /// </summary>
        public FixVec2 LocalA;
        public FixVec2 LocalB;
        /// <summary>
        /// Rest length for distance joints, zero for revolute joints.
        /// </summary>
        public Fixed32 Length;

        // Step scratch.
        public bool Active;
        public FixVec2 FrameA;
        public FixVec2 FrameB;
        public FixVec2 DeltaCenter;
        /// <summary>
        /// Distance joints accumulate a scalar along the axis, revolute joints a vector.
        /// </summary>
        public Fixed32 AxialImpulse;
        public FixVec2 LinearImpulse;
    }

    private readonly struct TouchPair
    {
        public readonly int A;
        public readonly int B;
        public readonly int GenerationA;
        public readonly int GenerationB;
        public readonly FixVec2 Normal;
        public readonly Fixed32 Penetration;
        public readonly bool IsSensor;

        public TouchPair(int a, int b, int generationA, int generationB, FixVec2 normal, Fixed32 penetration, bool isSensor)
        {
            A = a;
            B = b;
            GenerationA = generationA;
            GenerationB = generationB;
            Normal = normal;
            Penetration = penetration;
            IsSensor = isSensor;
        }

        /// <summary>
        /// Same packing as the broadphase keys, so both lists sort the same way.
        /// </summary>
        public long Key => ((long)A << 32) | (uint)B;
        /// <summary>
        /// Handles are rebuilt with the generations seen when the pair touched.
        /// </summary>
        public BodyId2D BodyA => new(A, GenerationA);
        public BodyId2D BodyB => new(B, GenerationB);
    }

    #endregion
}
