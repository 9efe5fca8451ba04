using System;
using System.Collections.Generic;
using System.IO;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    /// <summary>
    /// Fixed-point 3D rigid-body world. An iterative sequential-impulse solver
    /// and position correction resolve contacts, with broadphase queries,
    /// GJK/EPA, manifold caching, warm starting, friction, continuous
    /// detection, islands, sleep, raycasting, materials, filters, sensors,
    /// snapshots and convex hulls.
    /// </summary>
    public sealed partial class PhysicsWorld3D : IPhysicsWorld3D
    {
        #region SoA storage

        /// <summary>
        /// Per-slot body data, all indexed by the same slot number; a slot at or past _count, or
        /// with _alive false, holds no body. EnsureCapacity grows these arrays together and
        /// compares against _type.Length, so any new per-slot array must be added to it as well.
        /// </summary>
        private BodyType3D[] _type = new BodyType3D[8];
        private ShapeType3D[] _shape = new ShapeType3D[8];
        private FixVec3[] _pos = new FixVec3[8];
        private FixQuat[] _orient = new FixQuat[8];
        private FixVec3[] _vel = new FixVec3[8];
        private FixVec3[] _angVel = new FixVec3[8];
        /// <summary>
        /// Radius of a sphere or capsule. For a convex body CreateBody stores the hull's index into
        /// _hulls as the raw value instead, which is why convex code reads _hulls[_radius[i].Raw].
        /// </summary>
        private Fixed32[] _radius = new Fixed32[8];
        /// <summary>
        /// Box half extents. A capsule uses only Y, as the half length of its axis, and a convex
        /// body stores half the span of its hull's local vertex bounds on each axis.
        /// </summary>
        private FixVec3[] _half = new FixVec3[8];
        private Fixed32[] _invMass = new Fixed32[8];
        /// <summary>
        /// Canonical scalar inverse inertia, kept even while FixedRotation is set so rotation can
        /// be enabled again. Solver code reads it through EffectiveInvI, which returns zero while
        /// rotation is fixed.
        /// </summary>
        private Fixed32[] _invI = new Fixed32[8];
        private bool[] _fixedRotation = new bool[8];
        /// <summary>
        /// Body-space diagonal of the inverse inertia tensor. _worldInvI is that diagonal rotated
        /// into world space, and only bodies with _aniso set use it.
        /// </summary>
        private FixVec3[] _invInertiaDiag = new FixVec3[8];
        private FixMatrix3[] _worldInvI = new FixMatrix3[8];
        /// <summary>
        /// True when a dynamic box, convex or capsule body uses the full tensor path; false bodies
        /// use the scalar EffectiveInvI in every angular response.
        /// </summary>
        private bool[] _aniso = new bool[8];
        private bool[] _bullet = new bool[8];
        /// <summary>
        /// Filters are stored already passed through Resolve(0u), so the equality test in
        /// SetCollisionFilter compares normalized values.
        /// </summary>
        private CollisionFilter[] _filter = new CollisionFilter[8];
        private bool[] _sensor = new bool[8];
        private Fixed32[] _restitution = new Fixed32[8];
        private Fixed32[] _friction = new Fixed32[8];
        private int[] _userData = new int[8];
        /// <summary>
        /// Bumped on every destroy and never reset while the slot is in use, so a handle to an
        /// earlier occupant of a reused slot fails IsValid.
        /// </summary>
        private int[] _generation = new int[8];
        /// <summary>
        /// Proxy id of the body in _tree; only meaningful for live slots.
        /// </summary>
        private int[] _proxy = new int[8];
        private bool[] _alive = new bool[8];

        /// <summary>
        /// Sleep state. Wake only ever sets _awake for dynamic bodies and zeroes their accumulated
        /// _sleepTime.
        /// </summary>
        private bool[] _awake = new bool[8];
        private Fixed32[] _sleepTime = new Fixed32[8];
        /// <summary>
        /// Union-find scratch for PropagateContactWake. These arrays are sized by
        /// EnsureIslandCapacity rather than EnsureCapacity, and their contents are rebuilt on every
        /// use.
        /// </summary>
        private int[] _island = new int[8];
        private bool[] _islandNotResting = new bool[8];
        private Fixed32[] _islandMinSleep = new Fixed32[8];

        /// <summary>
        /// Stack of destroyed slots; CreateBody pops the most recently freed slot, so the order of
        /// this list affects which index a new body gets.
        /// </summary>
        private List<int> _free = new List<int>();
        /// <summary>
        /// High-water mark of slots ever used; slots below it may be dead, slots above it are never
        /// read.
        /// </summary>
        private int _count;
        /// <summary>
        /// Registry of distinct convex hulls. A body refers to a hull by its position in this list,
        /// so entries are only ever appended.
        /// </summary>
        private readonly List<HullTopology3D> _hulls = new List<HullTopology3D>();
        private readonly Dictionary<ulong, int> _hullLookup = new Dictionary<ulong, int>();
        /// <summary>
        /// Box-as-hull topologies, cached by exact half extents for the convex-box exact manifold
        /// path.
        /// </summary>
        private readonly Dictionary<FixVec3, BoxHullTopology3D> _boxHullTopologies =
            new Dictionary<FixVec3, BoxHullTopology3D>();

        private DynamicTree3D _tree = new DynamicTree3D();
        /// <summary>
        /// Per-step contact output, returned to callers by DrainContacts and
        /// DrainContactTransitions.
        /// </summary>
        private readonly List<ContactEvent3D> _contacts = new List<ContactEvent3D>();
        private readonly List<ContactTransition3D> _contactTransitions = new List<ContactTransition3D>();
        /// <summary>
        /// Shared query buffer. Every tree query in this class clears it first, so a query must not
        /// run while another one is still iterating it.
        /// </summary>
        private readonly List<int> _queryScratch = new List<int>();
        /// <summary>
        /// The same pair keys in two forms: the set rejects duplicates and the list is kept in
        /// ascending key order for deterministic iteration.
        /// </summary>
        private readonly HashSet<long> _pairSet = new HashSet<long>();
        private readonly List<long> _pairList = new List<long>();
        /// <summary>
        /// Slots whose proxy changed since the last BuildPairs; _proxyMoved keeps each slot in the
        /// list at most once.
        /// </summary>
        private readonly List<int> _movedProxyList = new List<int>();
        private bool[] _proxyMoved = new bool[8];

        // Active solver contacts, rebuilt by each Step.
        private Contact[] _activeContacts = new Contact[16];
        /// <summary>
        /// Copies of every body's velocity, taken before a warm-started solve so it can be undone
        /// if a checked update fails.
        /// </summary>
        private FixVec3[] _solverVelocityBackup = new FixVec3[8];
        private FixVec3[] _solverAngularBackup = new FixVec3[8];
        /// <summary>
        /// Manifolds found this step. PropagateContactWake unions islands across them.
        /// </summary>
        private PendingManifold[] _pendingManifolds = new PendingManifold[16];
        /// <summary>
        /// Double-buffered warm-start cache: the current array is read and the next array is
        /// written, then the two swap.
        /// </summary>
        private WarmManifold3D[] _warmManifolds = new WarmManifold3D[16];
        private WarmManifold3D[] _nextWarmManifolds = new WarmManifold3D[16];
        /// <summary>
        /// Double-buffered touch-pair lists, compared by PublishContactEvents to produce begin and
        /// end transitions.
        /// </summary>
        private TouchPair3D[] _touchingPairs = new TouchPair3D[16];
        private TouchPair3D[] _nextTouchingPairs = new TouchPair3D[16];
        private int _activeContactCount;
        private int _pendingManifoldCount;
        private int _warmManifoldCount;
        private int _nextWarmManifoldCount;
        private int _touchingPairCount;
        private int _nextTouchingPairCount;
        private bool _warmStarting = true;

        /// <summary>
        /// Advanced discrete-step setting. Disabling it also clears the
        /// cached warm-start manifolds.
        /// </summary>
        public bool WarmStarting
        {
            get { return _warmStarting; }
            set
            {
                _warmStarting = value;
                // Turning warm starting off empties both the current and the staging cache, so
                // re-enabling it later starts with no cached impulses.
                if (!value)
                {
                    _warmManifoldCount = 0;
                    _nextWarmManifoldCount = 0;
                }
            }
        }

        /// <summary>
        /// Sleep thresholds in Q16.16, converted once when the type is initialized so every world
        /// uses the same raw values.
        /// </summary>
        private static readonly Fixed32 LinSleepTol = Fixed32.FromDouble(0.05);
        private static readonly Fixed32 AngSleepTol = Fixed32.FromDouble(0.05);
        private static readonly Fixed32 TimeToSleep = Fixed32.FromDouble(0.5);
        private static readonly Fixed32 WakeSpeed   = Fixed32.FromDouble(0.2);

        #endregion

        /// <summary>Constant linear acceleration applied to dynamic bodies.</summary>
        public FixVec3 Gravity { get; set; } =
            new FixVec3(Fixed32.Zero, Fixed32.FromDouble(-9.8), Fixed32.Zero);

        /// <summary>
        /// Solver tuning in Q16.16. Slop is the penetration left uncorrected by SolvePosition, so
        /// resting contacts are not pushed apart every step.
        /// </summary>
        private static readonly Fixed32 Slop     = Fixed32.FromDouble(0.005);
        private static readonly Fixed32 MaxConvexPenetration = Fixed32.FromInt(8);
        /// <summary>
        /// Fraction of the remaining depth beyond Slop that SolvePosition removes per pass: a 0.1
        /// overlap gives (0.1 - 0.005) * 0.2 = 0.019.
        /// </summary>
        private static readonly Fixed32 Baumgarte = Fixed32.FromDouble(0.2);
        private static readonly Fixed32 BounceThreshold = Fixed32.One;
        private static readonly Fixed32 WarmNormalThreshold =
            Fixed32.FromDouble(0.95);
        private static readonly Fixed32 FacePromotionDepthTolerance =
            Fixed32.FromDouble(0.01);
        /// <summary>
        /// The velocity solver sweeps every active contact 12 times in array order, so contact
        /// order affects results but stays deterministic.
        /// </summary>
        private const int VelocityIterations = 12;
        private const int PositionIterations = 3;
        /// <summary>
        /// A body record is 96 bytes: alive, type and shape bytes, 22 four-byte ints (generation,
        /// position, orientation, both velocities, radius, half extents, inverse mass, restitution,
        /// friction, user data), one flag byte, then the sleep time.
        /// </summary>
        private const int SnapshotBodyBytes = 96;
        /// <summary>
        /// A warm entry is 112 bytes: four identity ints, a three-int normal and a point count (32
        /// bytes), then four fixed point slots of 20 bytes each (feature, normal impulse, three-int
        /// tangent).
        /// </summary>
        private const int SnapshotWarmEntryBytes = 112;
        /// <summary>
        /// A touch entry is ten ints: both indices, both generations, the three-int normal,
        /// penetration, point count and sensor flag.
        /// </summary>
        private const int SnapshotTouchEntryBytes = 40;
        /// <summary>
        /// This value is negative as an int, while a legacy warm count must be zero or more, so the
        /// integer after the body records tells the two snapshot layouts apart.
        /// </summary>
        private const int SnapshotFilterExtensionMagic = unchecked((int)0xC3463344);
        /// <summary>
        /// Snapshot size caps. CreateBody enforces the same body and hull caps, so any world it
        /// builds stays within what ValidateSnapshot accepts.
        /// </summary>
        private const int MaxSnapshotBodies = 1000000;
        private const int MaxSnapshotWarmManifolds = 4000000;
        private const int MaxSnapshotTouchPairs = 4000000;
        /// <summary>
        /// Bit flags in the body record's flag byte; ValidateSnapshot rejects a record with any bit
        /// outside KnownSnapshotBodyFlags.
        /// </summary>
        private const byte AwakeSnapshotFlag = 1;
        private const byte FixedRotationSnapshotFlag = 2;
        private const byte BulletSnapshotFlag = 4;
        private const byte SensorSnapshotFlag = 8;
        private const byte KnownSnapshotBodyFlags =
            AwakeSnapshotFlag | FixedRotationSnapshotFlag |
            BulletSnapshotFlag | SensorSnapshotFlag;
        /// <summary>
        /// Per-body feature tokens are 12 bits: kind in bits 10-11 and index in bits 0-9. This
        /// token is kind 3, index 0. Sphere features must equal it, and the two-point
        /// convex-capsule set uses it and the next index.
        /// </summary>
        private const uint SphereSurfaceFeatureToken = 3u << 10;
        /// <summary>
        /// Capsule surface tokens with indexes 0 through 2 are the only capsule tokens accepted.
        /// </summary>
        private const int CapsuleSurfaceFeatureCount = 3;

        /// <summary>
        /// Counts live slots by scanning 0.._count, so it takes time linear in the slot high-water
        /// mark rather than in the live body count.
        /// </summary>
        public int BodyCount
        {
            get
            {
                int c = 0;
                for (int i = 0; i < _count; i++)
                    if (_alive[i]) c++;
                return c;
            }
        }

        /// <summary>
        /// Number of tree queries the last BuildPairs issued: one per body it queried, and zero
        /// when nothing moved.
        /// </summary>
        internal int LastBroadphaseQueryCount { get; private set; }
        internal int LastBroadphaseRefreshCount { get; private set; }
        /// <summary>
        /// False until the first BuildPairs, and reset by InvalidatePairCache, so the next
        /// BuildPairs does a full scan instead of an incremental update.
        /// </summary>
        private bool _pairCacheInitialized;

        #region Bodies

        /// <summary>
        /// Explicit interface members forward to the public methods, so both paths share one
        /// implementation.
        /// </summary>
        BodyId3D IPhysicsWorld3D.CreateBody(in BodyDef3D def) => CreateBody(in def);

        public BodyId3D CreateBody(in BodyDef3D def)
        {
            // Only a fresh slot can grow _count; reusing a freed slot never does, so the cap
            // applies only when the free list is empty.
            if (_free.Count == 0 && _count >= MaxSnapshotBodies)
                throw new InvalidOperationException(
                    $"A physics world cannot exceed {MaxSnapshotBodies} body slots.");

            HullTopology3D hull = default;
            int hullIndex = -1;
            if (def.Shape == ShapeType3D.Convex)
            {
                // Prepare builds topology from the definition's vertices; FindHullTopology then
                // returns an identical registered hull, if any, so equal shapes share one index.
                hull = ConvexRayPlaneBuilder3D.Prepare(def.HullVertices);
                hullIndex = FindHullTopology(hull);
                // A new hull would take index _hulls.Count, so this check stops the registry at
                // the same cap as the body count.
                if (hullIndex < 0 && _hulls.Count >= MaxSnapshotBodies)
                    throw new InvalidOperationException(
                        $"A physics world cannot register more than {MaxSnapshotBodies} convex topologies.");
            }

            // A convex body takes its extents from its own hull vertices; the definition's
            // HalfExtents is used only for other shapes.
            FixVec3 half = def.Shape == ShapeType3D.Convex
                ? HullLocalHalfExtents(hull.Vertices)
                : def.HalfExtents;

            ComputeMass(in def, half, out Fixed32 invMass, out Fixed32 invI);
            // For a dynamic body with mass, non-sphere shapes store One here and spheres keep
            // ComputeMass's scalar. ComputeInertiaState then turns any nonzero value on a box,
            // convex or capsule into the tensor built from mass and half extents.
            Fixed32 canonicalInvI = CanonicalInverseInertia(def.Shape, def.Type, invMass, invI);
            // FixedRotation bodies receive no torque response. The canonical
            // inertia is kept so rotation can be enabled again later.
            Fixed32 effectiveInvI = def.FixedRotation ? Fixed32.Zero : canonicalInvI;
            ComputeInertiaState(
                def.Shape,
                invMass,
                effectiveInvI,
                half,
                out FixVec3 inertiaDiag,
                out bool aniso);

            // Bounds use the identity orientation because every new body starts unrotated (see the
            // _orient assignment below).
            Aabb3D bounds = def.Shape == ShapeType3D.Convex
                ? ComputeConvexAabb(def.Position, FixQuat.Identity, hull.Vertices)
                : ComputeAabbForState(def.Shape, def.Position, FixQuat.Identity,
                    def.Radius, half);
            // The filter is normalized with Resolve(0u), the same call SetCollisionFilter makes.
            CollisionFilter filter = def.Filter.Resolve(0u);
            bounds.Expanded(_tree.Margin);

            // The hull is registered only after the capacity check has passed, so a rejected body
            // never adds an entry to _hulls.
            if (def.Shape == ShapeType3D.Convex && hullIndex < 0)
            {
                hullIndex = _hulls.Count;
                _hulls.Add(hull);
                // TryAdd leaves an earlier entry with the same hash in place; FindHullTopology's
                // linear scan resolves hash collisions.
                _hullLookup.TryAdd(hull.ContentHash, hullIndex);
            }

            int idx;
            // Reuse the most recently freed slot. DestroyBody already bumped its generation, so
            // the new handle differs from any handle to the old occupant.
            if (_free.Count > 0)
            {
                idx = _free[^1];
                _free.RemoveAt(_free.Count - 1);
            }
            else
            {
                // Fresh slot at the end; EnsureCapacity doubles every per-slot array when it no
                // longer fits.
                idx = _count++;
                EnsureCapacity(_count);
            }

            _type[idx] = def.Type;
            _shape[idx] = def.Shape;
            _pos[idx] = def.Position;
            _orient[idx] = FixQuat.Identity;
            _vel[idx] = def.LinearVelocity;
            _angVel[idx] = def.AngularVelocity;
            _radius[idx] = def.Radius;
            _half[idx] = half;

            // Convex bodies keep the hull index in the radius slot; see _radius.
            if (def.Shape == ShapeType3D.Convex)
                _radius[idx] = Fixed32.FromRaw(hullIndex);

            _restitution[idx] = def.Restitution;
            _friction[idx] = def.Friction;
            _userData[idx] = def.UserData;

            _alive[idx] = true;
            _awake[idx] = true;
            // Every new body starts awake with zero accumulated sleep time.
            _sleepTime[idx] = Fixed32.Zero;

            _invMass[idx] = invMass;
            _invI[idx] = canonicalInvI;
            _fixedRotation[idx] = def.FixedRotation;
            _bullet[idx] = def.Bullet;
            _filter[idx] = filter;
            _sensor[idx] = def.IsSensor;
            _invInertiaDiag[idx] = inertiaDiag;
            _aniso[idx] = aniso;

            // The new proxy is marked moved so the next BuildPairs queries it and finds its pairs.
            _proxy[idx] = _tree.CreateProxy(in bounds, idx);
            MarkProxyMoved(idx);
            // The handle carries the slot's current generation, which IsValid later checks.
            return new BodyId3D(idx, _generation[idx]);
        }

        public void DestroyBody(BodyId3D id)
        {
            // Invalid or stale handles are ignored, so destroying the same handle twice has no
            // effect.
            if (!IsValid(id)) return;
            _tree.DestroyProxy(_proxy[id.Index]);
            _alive[id.Index] = false;
            // Bumping the generation before freeing the slot ensures a later CreateBody in this
            // slot hands out a different handle.
            _generation[id.Index]++; // stale handles now fail validation
            _free.Add(id.Index);
            // Warm manifolds naming this slot are removed now, so a future body in the slot cannot
            // inherit its cached impulses.
            RemoveWarmBody(id.Index);
            // Marking the dead slot as moved makes the next BuildPairs run its filter pass, which
            // drops every cached pair naming this slot because _alive is now false.
            MarkProxyMoved(id.Index);
        }

        /// <summary>
        /// Bounds are checked first, so a default handle or one from a larger world cannot index
        /// past the arrays.
        /// </summary>
        public bool IsValid(BodyId3D id)
            => id.Index >= 0 && id.Index < _count
               && _alive[id.Index] && _generation[id.Index] == id.Generation;

        /// <summary>
        /// The getters and setters without an IsValid check need a valid handle; a stale one reads
        /// or writes whatever body now occupies the slot.
        /// </summary>
        public FixVec3 GetPosition(BodyId3D id) => _pos[id.Index];

        public void SetPosition(BodyId3D id, FixVec3 position)
        {
            int i = id.Index;
            // Wake ignores static and kinematic bodies, so moving one wakes its dynamic neighbours
            // instead: once at the old pose and once at the new one, catching bodies left behind
            // as well as bodies now overlapped.
            bool staticMotion = _type[i] != BodyType3D.Dynamic;
            if (staticMotion) WakeOverlappingDynamics(i);
            _pos[i] = position;
            // Cached impulses were measured at the old pose, so every warm manifold involving this
            // body is dropped rather than reused.
            RemoveWarmBody(i);
            // RefreshProxy marks the proxy moved only when the new bounds leave its fat AABB,
            // which is when BuildPairs must requery it.
            RefreshProxy(i);
            if (staticMotion) WakeOverlappingDynamics(i);
            else Wake(i);
        }

        public FixQuat GetOrientation(BodyId3D id) => _orient[id.Index];

        public void SetOrientation(BodyId3D id, FixQuat orientation)
        {
            // Same steps as SetPosition: wake neighbours at both poses for a non-dynamic body,
            // drop warm manifolds, refresh the proxy.
            int i = id.Index;
            bool staticMotion = _type[i] != BodyType3D.Dynamic;
            if (staticMotion) WakeOverlappingDynamics(i);
            _orient[i] = orientation;
            RemoveWarmBody(i);
            RefreshProxy(i);
            if (staticMotion) WakeOverlappingDynamics(i);
            else Wake(i);
        }

        public FixVec3 GetLinearVelocity(BodyId3D id) => _vel[id.Index];

        public void SetLinearVelocity(BodyId3D id, FixVec3 velocity)
        {
            int i = id.Index;
            _vel[i] = velocity;
            // A dynamic body wakes itself. A non-dynamic body wakes its overlapping dynamics only
            // for a nonzero velocity, since setting zero starts no new motion.
            if (_type[i] == BodyType3D.Dynamic) Wake(i);
            else if (velocity.X.Raw != 0 || velocity.Y.Raw != 0 || velocity.Z.Raw != 0)
                WakeOverlappingDynamics(i);
        }

        public FixVec3 GetAngularVelocity(BodyId3D id) => _angVel[id.Index];

        public void SetAngularVelocity(BodyId3D id, FixVec3 angularVelocity)
        {
            int i = id.Index;
            _angVel[i] = angularVelocity;
            // Same rule as SetLinearVelocity: a zero angular velocity on a non-dynamic body wakes
            // nothing.
            if (_type[i] == BodyType3D.Dynamic) Wake(i);
            else if (angularVelocity.X.Raw != 0 || angularVelocity.Y.Raw != 0 || angularVelocity.Z.Raw != 0)
                WakeOverlappingDynamics(i);
        }

        public int GetUserData(BodyId3D id) => _userData[id.Index];

        public Fixed32 GetFriction(BodyId3D id) => _friction[id.Index];

        public Fixed32 GetRestitution(BodyId3D id) => _restitution[id.Index];

        public void SetMaterial(BodyId3D id, Fixed32 friction, Fixed32 restitution)
        {
            // Invalid handles are ignored before the range checks, so a stale handle never throws
            // here.
            if (!IsValid(id)) return;
            if (friction.Raw < 0)
                throw new ArgumentOutOfRangeException(nameof(friction), "Friction must be non-negative.");
            // Restitution must lie in [0, 1]; friction only needs to be non-negative and has no
            // upper bound.
            if (restitution.Raw < 0 || restitution > Fixed32.One)
                throw new ArgumentOutOfRangeException(nameof(restitution), "Restitution must be in [0, 1].");
            int i = id.Index;
            // An unchanged material returns early, so setting the same values every frame never
            // wakes bodies or clears caches.
            if (_friction[i] == friction && _restitution[i] == restitution) return;
            _friction[i] = friction;
            _restitution[i] = restitution;
            // Cached friction impulses were clamped with the old coefficients, so warm entries for
            // this body are dropped and its neighbours are woken to settle again.
            RemoveWarmBody(i);
            Wake(i);
            WakeOverlappingDynamics(i);
        }

        public CollisionFilter GetCollisionFilter(BodyId3D id) => _filter[id.Index];

        public void SetCollisionFilter(BodyId3D id, CollisionFilter filter)
        {
            if (!IsValid(id)) return;
            int i = id.Index;
            // The input is normalized first so the equality test compares it with the stored,
            // already resolved filter.
            CollisionFilter resolved = filter.Resolve(0u);
            if (_filter[i] == resolved) return;
            // Neighbours are woken before the change (partners the old filter allowed) and after
            // it (partners the new filter allows).
            WakeOverlappingDynamics(i);
            _filter[i] = resolved;
            RemoveWarmBody(i);
            // Marking the proxy moved makes BuildPairs drop pairs the new filter rejects and query
            // for pairs it now allows.
            MarkProxyMoved(i);
            WakeOverlappingDynamics(i);
            Wake(i);
        }

        public bool GetIsSensor(BodyId3D id) => _sensor[id.Index];

        public void SetIsSensor(BodyId3D id, bool isSensor)
        {
            if (!IsValid(id)) return;
            int i = id.Index;
            // Same steps as SetCollisionFilter: an unchanged flag returns early, otherwise
            // partners under both states wake and the pair cache is refreshed.
            if (_sensor[i] == isSensor) return;
            WakeOverlappingDynamics(i);
            _sensor[i] = isSensor;
            RemoveWarmBody(i);
            MarkProxyMoved(i);
            WakeOverlappingDynamics(i);
            Wake(i);
        }

        public bool IsAwake(BodyId3D id) => _awake[id.Index];

        private void Wake(int i)
        {
            // Only dynamic bodies carry sleep state; static and kinematic bodies are left
            // unchanged.
            if (_type[i] != BodyType3D.Dynamic) return;
            _awake[i] = true;
            _sleepTime[i] = Fixed32.Zero;
        }

        // A velocity/teleport of a static or kinematic body is a discrete contact
        // event: wake every overlapping dynamic partner once, then let each
        // partner settle again.
        private void WakeOverlappingDynamics(int moved)
        {
            // The box comes from the body's current pose, so callers run this before and after a
            // pose change to cover both locations.
            Aabb3D movedBox = ComputeAabb(moved);
            _queryScratch.Clear();
            _tree.Query(in movedBox, _queryScratch);
            // Tree order depends on insertion history, so the hits are sorted to make the wake
            // order deterministic.
            _queryScratch.Sort();
            for (int k = 0; k < _queryScratch.Count; k++)
            {
                int other = _queryScratch[k];
                // Only live dynamic partners other than the body itself can be woken.
                if (other == moved || !_alive[other] || _type[other] != BodyType3D.Dynamic)
                    continue;
                Aabb3D box = ComputeAabb(other);
                // The tree holds fat AABBs, so the tight bounds are checked again before the
                // filter test and the exact narrowphase test.
                if (!box.Overlaps(in movedBox) ||
                    !FiltersAllowContact(moved, other)) continue;
                if (IsSensorPair(moved, other)) continue;
                // A partner wakes only if the shapes really touch; sensor pairs never wake
                // anything here.
                if (Collide(moved, other, out _, out _, out _)) Wake(other);
            }
        }

        public void ApplyImpulse(BodyId3D id, FixVec3 impulse, FixVec3 worldPoint)
        {
            // Waking happens before the impulse, so a sleeping body responds at once.
            int i = id.Index;
            Wake(i);
            // The world inverse tensor depends on orientation, so it is rebuilt from the current
            // orientation before the angular response uses it.
            if (_aniso[i])
                _worldInvI[i] = InertiaTensor3D.WorldInverse(_orient[i], _invInertiaDiag[i]);
            // Linear change is J * invMass; a static or kinematic body has zero inverse mass and
            // does not move.
            _vel[i] += impulse * _invMass[i];
            // Angular change is the inverse inertia applied to r x J, where r runs from the body
            // center to the world point.
            _angVel[i] += AngularResponse(i, (worldPoint - _pos[i]).Cross(impulse));
        }

        // Island propagation: union the dynamic, awake endpoints of a
        // touching pair into one island.
        private void UnionIfDynamic(int a, int b)
        {
            // Only pairs of awake dynamic bodies are merged; static, kinematic and sleeping bodies
            // never join an island here.
            if (_type[a] != BodyType3D.Dynamic || _type[b] != BodyType3D.Dynamic) return;
            if (!_awake[a] || !_awake[b]) return;
            int ra = Find(a), rb = Find(b);
            // The larger root points to the smaller one, so each island's root is its lowest slot:
            // roots 5 and 2 give _island[5] = 2.
            if (ra != rb) _island[rb < ra ? ra : rb] = rb < ra ? rb : ra;
        }

        private void PropagateContactWake()
        {
            // Union-find over all manifolds between two dynamic bodies.
            EnsureIslandCapacity();
            // Every slot starts as its own root and is marked resting, so islands from earlier
            // calls never carry over.
            for (int i = 0; i < _count; i++) { _island[i] = i; _islandNotResting[i] = false; }
            // Unlike UnionIfDynamic, this pass merges sleeping bodies as well, so one awake member
            // can wake a whole stack of touching bodies.
            for (int m = 0; m < _pendingManifoldCount; m++)
            {
                ref readonly PendingManifold pair = ref _pendingManifolds[m];
                if (_type[pair.A] == BodyType3D.Dynamic && _type[pair.B] == BodyType3D.Dynamic)
                {
                    int ra = Find(pair.A), rb = Find(pair.B);
                    if (ra != rb) _island[rb < ra ? ra : rb] = rb < ra ? rb : ra;
                }
            }
            // Any awake body makes its whole island active.
            for (int i = 0; i < _count; i++)
            {
                // An awake dynamic body marks its island root as active.
                if (!_alive[i] || _type[i] != BodyType3D.Dynamic || !_awake[i]) continue;
                int r = Find(i);
                _islandNotResting[r] = true;
            }
            // A sleeping body in an active island wakes.
            for (int i = 0; i < _count; i++)
            {
                // A sleeping dynamic body wakes when its root is active; in a chain where one body
                // is awake and its touching neighbours sleep, all of them wake.
                if (!_alive[i] || _type[i] != BodyType3D.Dynamic || _awake[i]) continue;
                int root = Find(i);
                if (!_islandNotResting[root]) continue;
                Wake(i);
            }
        }

        #endregion

        #region Solver

        private int Find(int i)
        {
            // Path halving: each visited node is pointed at its grandparent, which shortens later
            // lookups without recursion.
            while (_island[i] != i) { _island[i] = _island[_island[i]]; i = _island[i]; }
            return i;
        }

        /// <summary>
        /// Compares against both signs instead of taking an absolute value, since Math.Abs of
        /// int.MinValue would overflow.
        /// </summary>
        private static bool RawMagnitudeExceeds(int raw, int positiveThreshold)
            => raw > positiveThreshold || raw < -positiveThreshold;

        private void EnsureIslandCapacity()
        {
            // The arrays are reallocated without copying because every user rebuilds their
            // contents first.
            if (_island.Length >= _type.Length) return;
            int capacity = _type.Length;
            _island = new int[capacity];
            _islandNotResting = new bool[capacity];
            _islandMinSleep = new Fixed32[capacity];
        }

        private Fixed32 EffectiveMass(int a, int b, FixVec3 rA, FixVec3 rB, FixVec3 dir)
        {
            // Scalar effective mass along dir: 1 / (invMassA + invMassB + (rA x d) . IA^-1 (rA x
            // d) + (rB x d) . IB^-1 (rB x d)).
            FixVec3 ra = rA.Cross(dir), rb = rB.Cross(dir);
            Fixed32 ia = _aniso[a] ? _worldInvI[a].Mul(ra).Dot(ra) : EffectiveInvI(a) * ra.LengthSquared;
            Fixed32 ib = _aniso[b] ? _worldInvI[b].Mul(rb).Dot(rb) : EffectiveInvI(b) * rb.LengthSquared;
            Fixed32 total = _invMass[a] + _invMass[b] + ia + ib;
            // A pair of rigid bodies engaged on the direction they cannot resist:
            // zero effective mass, never a division by zero.
            if (total.Raw == 0) return Fixed32.Zero;
            // Example: two bodies of inverse mass 1 with zero lever arms give total 2 and
            // effective mass 0.5.
            return Fixed32.One / total;
        }

        private void SolveContactVelocities()
        {
            // A warm start is checked only when some contact carries a positive normal impulse or
            // a nonzero tangent; otherwise nothing cached can overflow.
            bool hasAppliedWarmImpulse = false;
            if (WarmStarting)
            {
                for (int i = 0; i < _activeContactCount; i++)
                {
                    ref readonly Contact contact = ref _activeContacts[i];
                    if (contact.NormalImpulse.Raw > 0 ||
                        !contact.TangentImpulse.Equals(FixVec3.Zero))
                    {
                        hasAppliedWarmImpulse = true;
                        break;
                    }
                }
            }

            // Without a cached impulse there is nothing to undo, so the iterations run once
            // without a backup and a rejected contact update is just skipped.
            if (!hasAppliedWarmImpulse)
            {
                // ApplyWarmStart still runs here to zero any non-positive cached impulse before
                // solving.
                if (WarmStarting)
                    for (int i = 0; i < _activeContactCount; i++) ApplyWarmStart(ref _activeContacts[i]);
                RunVelocityIterations(stopOnUnsafe: false);
                return;
            }

            // Warm-started iterations run against a velocity backup. If any
            // checked update is unsafe, restore the backup and cold-solve
            // instead of committing a divergent state.
            for (int i = 0; i < _count; i++)
            {
                // The backup covers all slots below _count, including dead ones, so restoring it
                // returns every velocity exactly.
                _solverVelocityBackup[i] = _vel[i];
                _solverAngularBackup[i] = _angVel[i];
            }

            // Warm impulses are applied first, so the iterations refine them rather than starting
            // from zero.
            for (int i = 0; i < _activeContactCount; i++) ApplyWarmStart(ref _activeContacts[i]);
            // The first rejected contact update ends this attempt and reports failure.
            if (RunVelocityIterations(stopOnUnsafe: true)) return;

            // Restores the velocities to their values before the warm start, undoing both the warm
            // impulses and any committed iterations.
            for (int i = 0; i < _count; i++)
            {
                _vel[i] = _solverVelocityBackup[i];
                _angVel[i] = _solverAngularBackup[i];
            }
            // Accumulated impulses are cleared as well, so the cold solve starts each contact at
            // zero.
            for (int i = 0; i < _activeContactCount; i++)
            {
                _activeContacts[i].NormalImpulse = Fixed32.Zero;
                _activeContacts[i].TangentImpulse = FixVec3.Zero;
            }
            // The cold solve does not stop on a rejected update; that contact simply keeps its
            // previous state for the iteration.
            RunVelocityIterations(stopOnUnsafe: false);
        }

        private bool RunVelocityIterations(bool stopOnUnsafe)
        {
            // Gauss-Seidel order: each contact sees the velocities already updated by the contacts
            // before it in this sweep.
            for (int iter = 0; iter < VelocityIterations; iter++)
                for (int i = 0; i < _activeContactCount; i++)
                    if (!TrySolveVelocity(ref _activeContacts[i]) && stopOnUnsafe) return false;
            return true;
        }

        /// <summary>
        /// Apply one complete checked velocity update for a contact: the
        /// normal impulse, then the Coulomb-clamped friction impulse. The
        /// result is committed only when every step fits in Q16.16; any
        /// overflow rejects the update and leaves the solver state unchanged.
        /// </summary>
        private bool TrySolveVelocity(ref Contact c)
        {
            // Works on local copies of both bodies' velocities; the arrays and the contact are
            // written only at the end, once every checked step has succeeded.
            int a = c.A, b = c.B;
            FixVec3 n = c.Normal, rA = c.RA, rB = c.RB;
            FixVec3 velocityA = _vel[a], velocityB = _vel[b];
            FixVec3 angularA = _angVel[a], angularB = _angVel[b];
            // Relative velocity at the contact is (vB + wB x rB) - (vA + wA x rA). The normal
            // impulse drives its normal component toward Bounce: with vn = -2, Bounce = 1 and
            // effective mass 0.5, the proposed change is (1 - (-2)) * 0.5 = 1.5.
            if (!TryRelativePointVelocity(velocityA, angularA, rA,
                    velocityB, angularB, rB, out FixVec3 vrel) ||
                !TryDotRaw(vrel, n, out int normalRaw) ||
                !TryEffectiveMassRaw(a, b, rA, rB, n, out int effectiveMassRaw) ||
                !TryRaw((long)normalRaw - c.Bounce.Raw, out int separatingRaw) ||
                !TryRaw(-separatingRaw, out int proposedDeltaRaw) ||
                !TryMultiplyRaw(proposedDeltaRaw, effectiveMassRaw,
                    out int proposedNormalRaw) ||
                !TryRaw((long)c.NormalImpulse.Raw + proposedNormalRaw,
                    out int proposedNormalImpulseRaw))
                return false;

            // The accumulated normal impulse is clamped at zero, not the per-iteration change:
            // with 0.5 accumulated and a proposed -0.8, the total becomes 0 and only -0.5 is
            // applied, so contacts can pull back earlier pushes but never pull the bodies
            // together.
            int nextNormalImpulseRaw = Math.Max(proposedNormalImpulseRaw, 0);
            // The normal impulse goes to A with a minus sign and to B with a plus sign, matching
            // ApplyImpulseAt.
            if (!TryRaw((long)nextNormalImpulseRaw - c.NormalImpulse.Raw,
                    out int normalDeltaRaw) ||
                !TryVectorMultiplyRaw(n, normalDeltaRaw, out FixVec3 normalImpulse) ||
                !TryApplyImpulseToBodyState(
                    a, rA, normalImpulse, true,
                    velocityA, angularA,
                    out FixVec3 postNormalVelocityA,
                    out FixVec3 postNormalAngularA) ||
                !TryApplyImpulseToBodyState(
                    b, rB, normalImpulse, false,
                    velocityB, angularB,
                    out FixVec3 postNormalVelocityB,
                    out FixVec3 postNormalAngularB) ||
                !TryRelativePointVelocity(
                    postNormalVelocityA, postNormalAngularA, rA,
                    postNormalVelocityB, postNormalAngularB, rB,
                    out FixVec3 postNormalVrel) ||
                !TryDotRaw(postNormalVrel, n, out int postNormalDotRaw) ||
                !TryProjectVectorRaw(postNormalVrel, n, postNormalDotRaw,
                    out FixVec3 postNormalTangentVelocity))
                return false;

            // Friction uses the relative velocity after the normal impulse with its normal
            // component removed, giving the sliding velocity in the tangent plane.
            long tangentSpeedRaw = FixMath.LengthRaw(postNormalTangentVelocity);
            // The length is computed in 64 bits and must fit Int32 before it can be used as a
            // divisor.
            if (tangentSpeedRaw > int.MaxValue) return false;

            FixVec3 proposedTangentImpulse = c.TangentImpulse;
            // When there is no sliding the cached tangent impulse is kept as it is, and only the
            // cone clamp below may change it.
            if (tangentSpeedRaw > 0)
            {
                // Dividing by the length gives the unit sliding direction t; the change is -|vt| *
                // m_t along t, so a speed of 0.4 with m_t = 0.5 adds -0.2 along t.
                if (!TryVectorDivideRaw(
                        postNormalTangentVelocity, (int)tangentSpeedRaw,
                        out FixVec3 tangent) ||
                    !TryEffectiveMassRaw(a, b, rA, rB, tangent,
                        out int tangentEffectiveMassRaw) ||
                    !TryRaw(-tangentSpeedRaw, out int tangentDeltaRaw) ||
                    !TryMultiplyRaw(tangentDeltaRaw, tangentEffectiveMassRaw,
                        out int tangentNormalRaw) ||
                    !TryVectorMultiplyRaw(tangent, tangentNormalRaw,
                        out FixVec3 tangentDelta) ||
                    !TryAddVectorRaw(proposedTangentImpulse, tangentDelta,
                        out proposedTangentImpulse))
                    return false;
            }

            // The accumulated tangent has its normal component removed again, since the normal may
            // differ from the one the impulse was built against.
            if (!TryDotRaw(proposedTangentImpulse, n, out int tangentDotRaw) ||
                !TryProjectVectorRaw(proposedTangentImpulse, n, tangentDotRaw,
                    out FixVec3 newTangentImpulse) ||
                !TryMultiplyRaw(c.Friction.Raw, nextNormalImpulseRaw,
                    out int maximumTangentRaw))
                return false;
            // Coulomb cone: the tangent magnitude is capped at friction times the clamped normal
            // impulse, so friction 0.5 with normal impulse 2 allows at most 1.
            FixVec3 coulombTangentImpulse = ClampVectorMagnitude(
                newTangentImpulse, Fixed32.FromRaw(maximumTangentRaw));
            // Only the change in the clamped tangent impulse is applied, starting from the
            // velocities after the normal step.
            if (!TrySubtractVectorRaw(coulombTangentImpulse, c.TangentImpulse,
                    out FixVec3 tangentImpulseDelta) ||
                !TryApplyImpulseToBodyState(
                    a, rA, tangentImpulseDelta, true,
                    postNormalVelocityA, postNormalAngularA,
                    out FixVec3 nextVelocityA,
                    out FixVec3 nextAngularA) ||
                !TryApplyImpulseToBodyState(
                    b, rB, tangentImpulseDelta, false,
                    postNormalVelocityB, postNormalAngularB,
                    out FixVec3 nextVelocityB,
                    out FixVec3 nextAngularB))
                return false;

            // Commit point: both bodies and the contact's accumulated impulses are written
            // together, so a failure above changes nothing.
            _vel[a] = nextVelocityA;
            _angVel[a] = nextAngularA;
            _vel[b] = nextVelocityB;
            _angVel[b] = nextAngularB;
            c.NormalImpulse = Fixed32.FromRaw(nextNormalImpulseRaw);
            c.TangentImpulse = coulombTangentImpulse;
            return true;
        }

        private void ApplyWarmStart(ref Contact c)
        {
            // A cached impulse that is not positive is cleared along with its tangent, so a stale
            // tangent is never replayed without a supporting normal impulse.
            if (c.NormalImpulse.Raw <= 0)
            {
                c.NormalImpulse = Fixed32.Zero;
                c.TangentImpulse = FixVec3.Zero;
                return;
            }
            // The combined impulse must pass every range check on both bodies' velocities before
            // any of it is applied.
            if (!TryPrepareWarmImpulse(c.Normal, c.NormalImpulse, c.TangentImpulse,
                    c.Friction, out FixVec3 tangentImpulse, out FixVec3 impulse) ||
                !CanApplyWarmImpulse(
                    c.A, c.B, c.RA, c.RB, impulse))
            {
                // A cached impulse that cannot be applied safely is dropped.
                c.NormalImpulse = Fixed32.Zero;
                c.TangentImpulse = FixVec3.Zero;
                return;
            }
            // Applied unchecked, since CanApplyWarmImpulse has already checked every component.
            ApplyImpulseAt(c.A, c.B, c.RA, c.RB, impulse);
            // The stored tangent becomes the projected and cone-clamped value, so the iterations
            // start from a tangent that already satisfies the Coulomb limit.
            c.TangentImpulse = tangentImpulse;
        }

        // A cached tangent is a 2D Coulomb-cone state, not two independently
        // clamped scalars. Projection removes its component along the current
        // normal; the tangent is then scaled back into the cone when it lies
        // outside mu * normal, and combined with the normal impulse.
        private static bool TryPrepareWarmImpulse(
            FixVec3 normal,
            Fixed32 normalImpulse,
            FixVec3 cachedTangent,
            Fixed32 friction,
            out FixVec3 tangent,
            out FixVec3 impulse)
        {
            // Removes the cached tangent's component along the current normal, since the normal
            // may have rotated since the tangent was cached.
            if (!TryRaw(
                    ((long)cachedTangent.X.Raw * normal.X.Raw >> 16) +
                    ((long)cachedTangent.Y.Raw * normal.Y.Raw >> 16) +
                    ((long)cachedTangent.Z.Raw * normal.Z.Raw >> 16),
                    out int tangentDotRaw) ||
                !TryProjectSnapshotTangentComponent(
                    cachedTangent.X.Raw, normal.X.Raw, tangentDotRaw,
                    out int tangentXRaw) ||
                !TryProjectSnapshotTangentComponent(
                    cachedTangent.Y.Raw, normal.Y.Raw, tangentDotRaw,
                    out int tangentYRaw) ||
                !TryProjectSnapshotTangentComponent(
                    cachedTangent.Z.Raw, normal.Z.Raw, tangentDotRaw,
                    out int tangentZRaw))
            {
                tangent = impulse = FixVec3.Zero;
                return false;
            }
            // The cone radius is friction times the normal impulse, as a Q16.16 product.
            if (!TryConfiguredMultiplyRaw(
                    friction.Raw, normalImpulse.Raw, out int coulombMaximumRaw))
            {
                tangent = impulse = FixVec3.Zero;
                return false;
            }

            // The projected tangent's length, computed in 64 bits for the comparison with the cone
            // radius.
            long tangentSpeedRaw = FixMath.LengthRaw(
                new FixVec3(Fixed32.FromRaw(tangentXRaw),
                            Fixed32.FromRaw(tangentYRaw),
                            Fixed32.FromRaw(tangentZRaw)));
            // A zero or negative cone radius, from zero friction or a zero product, drops the
            // tangent entirely.
            if (coulombMaximumRaw <= 0)
            {
                tangentXRaw = tangentYRaw = tangentZRaw = 0;
            }
            else if (tangentSpeedRaw > coulombMaximumRaw)
            {
                // Rational fixed-point scaling: computing speed / maximum would
                // round the smaller value upward and leave a nonzero tangent
                // component partly outside the cone.
                tangentXRaw = (int)((long)tangentXRaw * coulombMaximumRaw / tangentSpeedRaw);
                tangentYRaw = (int)((long)tangentYRaw * coulombMaximumRaw / tangentSpeedRaw);
                tangentZRaw = (int)((long)tangentZRaw * coulombMaximumRaw / tangentSpeedRaw);
            }
            // Each impulse component is normal * normalImpulse plus the clamped tangent, with each
            // step checked against Int32.
            if (!TryCombineWarmImpulseComponent(
                    normal.X.Raw, normalImpulse.Raw, tangentXRaw,
                    out int impulseXRaw) ||
                !TryCombineWarmImpulseComponent(
                    normal.Y.Raw, normalImpulse.Raw, tangentYRaw,
                    out int impulseYRaw) ||
                !TryCombineWarmImpulseComponent(
                    normal.Z.Raw, normalImpulse.Raw, tangentZRaw,
                    out int impulseZRaw))
            {
                tangent = impulse = FixVec3.Zero;
                return false;
            }
            // Returns both the clamped tangent, stored back on the contact, and the full impulse
            // to apply.
            tangent = new FixVec3(
                Fixed32.FromRaw(tangentXRaw),
                Fixed32.FromRaw(tangentYRaw),
                Fixed32.FromRaw(tangentZRaw));
            impulse = new FixVec3(Fixed32.FromRaw(impulseXRaw),
                                  Fixed32.FromRaw(impulseYRaw),
                                  Fixed32.FromRaw(impulseZRaw));
            return true;
        }

        // Reject a warm impulse whose linear or angular velocity update would
        // overflow the representable range.
        private bool CanApplyWarmImpulse(
            int a,
            int b,
            FixVec3 rA,
            FixVec3 rB,
            FixVec3 impulse)
        {
            // Checks the linear and angular updates of both bodies, with A subtracting and B
            // adding as in ApplyImpulseAt.
            if (!CanApplyLinearWarmImpulse(_vel[a], impulse, _invMass[a], subtract: true) ||
                !CanApplyLinearWarmImpulse(_vel[b], impulse, _invMass[b], subtract: false) ||
                !TryCrossRaw(rA, impulse, out FixVec3 angularTorqueA) ||
                !TryCrossRaw(rB, impulse, out FixVec3 angularTorqueB) ||
                !TryAngularWarmResponse(a, angularTorqueA, out FixVec3 angularResponseA) ||
                !TryAngularWarmResponse(b, angularTorqueB, out FixVec3 angularResponseB))
                return false;

            // The final angular additions are checked separately after the responses themselves
            // have been computed without overflow.
            return CanAddRaw(_angVel[a].X.Raw, angularResponseA.X.Raw, subtract: true) &&
                   CanAddRaw(_angVel[a].Y.Raw, angularResponseA.Y.Raw, subtract: true) &&
                   CanAddRaw(_angVel[a].Z.Raw, angularResponseA.Z.Raw, subtract: true) &&
                   CanAddRaw(_angVel[b].X.Raw, angularResponseB.X.Raw, subtract: false) &&
                   CanAddRaw(_angVel[b].Y.Raw, angularResponseB.Y.Raw, subtract: false) &&
                   CanAddRaw(_angVel[b].Z.Raw, angularResponseB.Z.Raw, subtract: false);
        }

        private static bool TryRelativePointVelocity(
            FixVec3 velocityA, FixVec3 angularA, FixVec3 rA,
            FixVec3 velocityB, FixVec3 angularB, FixVec3 rB,
            out FixVec3 relative)
        {
            // Point velocity of each body is v + w x r; the result is B's minus A's, matching the
            // solver's sign convention.
            if (TryCrossRaw(angularA, rA, out FixVec3 torqueA) &&
                TryCrossRaw(angularB, rB, out FixVec3 torqueB) &&
                TryAddVectorRaw(velocityA, torqueA, out FixVec3 pointA) &&
                TryAddVectorRaw(velocityB, torqueB, out FixVec3 pointB) &&
                TrySubtractVectorRaw(pointB, pointA, out relative))
                return true;
            relative = FixVec3.Zero;
            return false;
        }

        private bool TryEffectiveMassRaw(
            int a, int b, FixVec3 rA, FixVec3 rB, FixVec3 direction,
            out int effectiveMass)
        {
            // Partial sums are checked one at a time so any intermediate overflow fails instead of
            // wrapping.
            if (!TryCrossRaw(rA, direction, out FixVec3 originCrossA) ||
                !TryCrossRaw(rB, direction, out FixVec3 originCrossB) ||
                !TryAngularMassRaw(a, originCrossA, out int angularA) ||
                !TryAngularMassRaw(b, originCrossB, out int angularB) ||
                !TryRaw((long)_invMass[a].Raw + _invMass[b].Raw,
                    out int linearAndA) ||
                !TryRaw((long)linearAndA + angularA, out int inverseDenominator) ||
                !TryRaw((long)inverseDenominator + angularB, out int totalRaw))
            {
                effectiveMass = 0;
                return false;
            }
            // A zero denominator means neither body can respond along this direction; returning a
            // zero effective mass with success makes the impulse zero without dividing.
            if (totalRaw == 0)
            {
                effectiveMass = 0;
                return true;
            }
            // Q16.16 reciprocal: the raw value for one is shifted up 16 bits and divided by the
            // raw total.
            return TryDivideRaw(Fixed32.One.Raw, totalRaw, out effectiveMass);
        }

        private bool TryAngularMassRaw(int body, FixVec3 cross, out int result)
        {
            // A tensor body uses c . (W c) with its world inverse tensor W; any other body uses
            // the scalar invI times |c|^2.
            if (_aniso[body])
            {
                if (TryMatrixVectorRaw(_worldInvI[body], cross,
                        out FixVec3 metric) &&
                    TryDotRaw(metric, cross, out result))
                    return true;
                result = 0;
                return false;
            }
            // |c|^2 is summed in 64 bits and must fit Int32 before it is multiplied by the scalar
            // inverse inertia.
            if (TryRaw(
                    ((long)cross.X.Raw * cross.X.Raw >> 16) +
                    ((long)cross.Y.Raw * cross.Y.Raw >> 16) +
                    ((long)cross.Z.Raw * cross.Z.Raw >> 16),
                    out int metricRaw) &&
                TryMultiplyRaw(
                    EffectiveInvI(body).Raw, metricRaw, out result))
                return true;
            result = 0;
            return false;
        }

        private bool TryApplyImpulseToBodyState(
            int body,
            FixVec3 arm,
            FixVec3 impulse,
            bool subtract,
            FixVec3 velocity,
            FixVec3 angularVelocity,
            out FixVec3 nextVelocity,
            out FixVec3 nextAngularVelocity)
        {
            // Pure helper: returns the updated velocities without writing the arrays, so
            // TrySolveVelocity can chain steps and commit them at the end.
            if (TryVectorMultiplyRaw(impulse, _invMass[body].Raw,
                    out FixVec3 velocityDelta) &&
                (subtract
                    ? TrySubtractVectorRaw(velocity, velocityDelta, out nextVelocity)
                    : TryAddVectorRaw(velocity, velocityDelta, out nextVelocity)) &&
                TryCrossRaw(arm, impulse, out FixVec3 angularTorque) &&
                TryAngularWarmResponse(
                    body, angularTorque, out FixVec3 angularResponse) &&
                (subtract
                    ? TrySubtractVectorRaw(angularVelocity, angularResponse,
                        out nextAngularVelocity)
                    : TryAddVectorRaw(angularVelocity, angularResponse,
                        out nextAngularVelocity)))
                return true;
            nextVelocity = nextAngularVelocity = FixVec3.Zero;
            return false;
        }

        private static bool TryProjectVectorRaw(
            FixVec3 value, FixVec3 normal, int dotRaw, out FixVec3 projected)
        {
            // Computes value - normal * dot component by component, using a dot product the caller
            // has already computed and checked.
            if (TryProjectSnapshotTangentComponent(
                    value.X.Raw, normal.X.Raw, dotRaw, out int x) &&
                TryProjectSnapshotTangentComponent(
                    value.Y.Raw, normal.Y.Raw, dotRaw, out int y) &&
                TryProjectSnapshotTangentComponent(
                    value.Z.Raw, normal.Z.Raw, dotRaw, out int z))
            {
                projected = new FixVec3(Fixed32.FromRaw(x),
                    Fixed32.FromRaw(y), Fixed32.FromRaw(z));
                return true;
            }
            projected = FixVec3.Zero;
            return false;
        }

        private static bool TryVectorMultiplyRaw(
            FixVec3 value, int scalarRaw, out FixVec3 result)
        {
            // Scales each component by a Q16.16 scalar, failing if any product leaves Int32.
            if (TryMultiplyRaw(value.X.Raw, scalarRaw, out int x) &&
                TryMultiplyRaw(value.Y.Raw, scalarRaw, out int y) &&
                TryMultiplyRaw(value.Z.Raw, scalarRaw, out int z))
            {
                result = new FixVec3(Fixed32.FromRaw(x),
                    Fixed32.FromRaw(y), Fixed32.FromRaw(z));
                return true;
            }
            result = FixVec3.Zero;
            return false;
        }

        private static bool TryVectorDivideRaw(
            FixVec3 value, int scalarRaw, out FixVec3 result)
        {
            // A zero divisor fails at once, so callers never reach an integer division by zero.
            if (scalarRaw != 0 &&
                TryDivideRaw(value.X.Raw, scalarRaw, out int x) &&
                TryDivideRaw(value.Y.Raw, scalarRaw, out int y) &&
                TryDivideRaw(value.Z.Raw, scalarRaw, out int z))
            {
                result = new FixVec3(Fixed32.FromRaw(x),
                    Fixed32.FromRaw(y), Fixed32.FromRaw(z));
                return true;
            }
            result = FixVec3.Zero;
            return false;
        }

        /// <summary>
        /// Adds and subtracts in 64 bits and keeps the result only if all three components fit
        /// Int32.
        /// </summary>
        private static bool TryAddVectorRaw(
            FixVec3 left, FixVec3 right, out FixVec3 result)
            => TryVectorRaw(
                (long)left.X.Raw + right.X.Raw,
                (long)left.Y.Raw + right.Y.Raw,
                (long)left.Z.Raw + right.Z.Raw,
                out result);

        private static bool TrySubtractVectorRaw(
            FixVec3 left, FixVec3 right, out FixVec3 result)
            => TryVectorRaw(
                (long)left.X.Raw - right.X.Raw,
                (long)left.Y.Raw - right.Y.Raw,
                (long)left.Z.Raw - right.Z.Raw,
                out result);

        private static bool TryVectorRaw(
            long x,
            long y,
            long z,
            out FixVec3 result)
        {
            // Shared range gate for the vector arithmetic: either all components fit or the result
            // is zero with failure.
            if (TryRaw(x, out int xRaw) &&
                TryRaw(y, out int yRaw) &&
                TryRaw(z, out int zRaw))
            {
                result = new FixVec3(
                    Fixed32.FromRaw(xRaw),
                    Fixed32.FromRaw(yRaw),
                    Fixed32.FromRaw(zRaw));
                return true;
            }
            result = FixVec3.Zero;
            return false;
        }

        /// <summary>
        /// Each product is shifted back to Q16.16 before summing, so the sum is checked once at the
        /// end.
        /// </summary>
        private static bool TryDotRaw(FixVec3 left, FixVec3 right, out int result)
            => TryRaw(
                ((long)left.X.Raw * right.X.Raw >> 16) +
                ((long)left.Y.Raw * right.Y.Raw >> 16) +
                ((long)left.Z.Raw * right.Z.Raw >> 16),
                out result);

        private static bool TryDivideRaw(
            int numeratorRaw,
            int denominatorRaw,
            out int result)
        {
            // A zero denominator fails rather than throwing.
            if (denominatorRaw == 0)
            {
                result = 0;
                return false;
            }
            // Example: 1.0 / 2.0 is (65536 << 16) / 131072 = 32768 raw, which is 0.5.
            return TryRaw(((long)numeratorRaw << 16) / denominatorRaw, out result);
        }

        private static bool CanApplyLinearWarmImpulse(
            FixVec3 velocity,
            FixVec3 impulse,
            Fixed32 invMass,
            bool subtract)
        {
            // Checks the J * invMass change to a velocity without building the new vector.
            return TryMultiplyRaw(impulse.X.Raw, invMass.Raw, out int deltaX) &&
                   TryMultiplyRaw(impulse.Y.Raw, invMass.Raw, out int deltaY) &&
                   TryMultiplyRaw(impulse.Z.Raw, invMass.Raw, out int deltaZ) &&
                   CanAddRaw(velocity.X.Raw, deltaX, subtract) &&
                   CanAddRaw(velocity.Y.Raw, deltaY, subtract) &&
                   CanAddRaw(velocity.Z.Raw, deltaZ, subtract);
        }

        private bool TryAngularWarmResponse(
            int body,
            FixVec3 torque,
            out FixVec3 response)
        {
            // A tensor body multiplies by its world inverse tensor; any other body scales by its
            // effective scalar, which is zero while FixedRotation is set.
            if (_aniso[body]) return TryMatrixVectorRaw(_worldInvI[body], torque, out response);
            Fixed32 invInertia = EffectiveInvI(body);
            if (TryMultiplyRaw(torque.X.Raw, invInertia.Raw, out int x) &&
                TryMultiplyRaw(torque.Y.Raw, invInertia.Raw, out int y) &&
                TryMultiplyRaw(torque.Z.Raw, invInertia.Raw, out int z))
            {
                response = new FixVec3(Fixed32.FromRaw(x),
                    Fixed32.FromRaw(y), Fixed32.FromRaw(z));
                return true;
            }
            response = FixVec3.Zero;
            return false;
        }

        private static bool TryCrossRaw(FixVec3 a, FixVec3 b, out FixVec3 result)
        {
            // Each cross-product term is shifted to Q16.16 in 64 bits before the difference, so
            // only the final components need a range check.
            long xRaw = ((long)a.Y.Raw * b.Z.Raw >> 16) -
                        ((long)a.Z.Raw * b.Y.Raw >> 16);
            long yRaw = ((long)a.Z.Raw * b.X.Raw >> 16) -
                        ((long)a.X.Raw * b.Z.Raw >> 16);
            long zRaw = ((long)a.X.Raw * b.Y.Raw >> 16) -
                        ((long)a.Y.Raw * b.X.Raw >> 16);
            if (TryRaw(xRaw, out int x) && TryRaw(yRaw, out int y) &&
                TryRaw(zRaw, out int z))
            {
                result = new FixVec3(Fixed32.FromRaw(x),
                    Fixed32.FromRaw(y), Fixed32.FromRaw(z));
                return true;
            }
            result = FixVec3.Zero;
            return false;
        }

        private static bool TryMatrixVectorRaw(
            FixMatrix3 matrix, FixVec3 value, out FixVec3 result)
        {
            // Matrix times vector, one checked row at a time.
            if (TryMatrixRowRaw(matrix.M00, matrix.M01, matrix.M02,
                    value, out int x) &&
                TryMatrixRowRaw(matrix.M10, matrix.M11, matrix.M12,
                    value, out int y) &&
                TryMatrixRowRaw(matrix.M20, matrix.M21, matrix.M22,
                    value, out int z))
            {
                result = new FixVec3(Fixed32.FromRaw(x),
                    Fixed32.FromRaw(y), Fixed32.FromRaw(z));
                return true;
            }
            result = FixVec3.Zero;
            return false;
        }

        private static bool TryMatrixRowRaw(
            Fixed32 m0, Fixed32 m1, Fixed32 m2, FixVec3 value, out int result)
        {
            // Each product is checked, then the running sum is checked after every addition.
            if (!TryMultiplyRaw(m0.Raw, value.X.Raw, out int first) ||
                !TryMultiplyRaw(m1.Raw, value.Y.Raw, out int second) ||
                !TryMultiplyRaw(m2.Raw, value.Z.Raw, out int third) ||
                !TryRaw((long)first + second, out int pair))
            {
                result = 0;
                return false;
            }
            return TryRaw((long)pair + third, out result);
        }

        private static bool TryCombineWarmImpulseComponent(
            int normalRaw,
            int normalImpulseRaw,
            int tangentRaw,
            out int result)
        {
            // Computes normal * normalImpulse + tangent for one component, checked at each step.
            if (!TryRaw((long)normalRaw * normalImpulseRaw >> 16,
                    out int normalPart))
            {
                result = 0;
                return false;
            }
            return TryRaw((long)normalPart + tangentRaw, out result);
        }

        // Q16.16 multiplication that fails instead of overflowing.
        private static bool TryMultiplyRaw(int left, int right, out int result)
            => TryRaw((long)left * right >> 16, out result);

        /// <summary>
        /// Computes the Q16.16 product and always reports success, keeping only the low 32 bits of
        /// the shifted 64-bit value.
        /// </summary>
        private static bool TryConfiguredMultiplyRaw(
            int left, int right, out int result)
        {
            long product = (long)left * right >> 16;
            result = unchecked((int)product);
            return true;
        }

        private static bool CanAddRaw(int current, int delta, bool subtract)
        {
            // Reports whether current +/- delta stays inside Int32, computed in 64 bits.
            long next = subtract ? (long)current - delta : (long)current + delta;
            return next >= int.MinValue && next <= int.MaxValue;
        }

        private static bool TryRaw(long value, out int result)
        {
            // Narrows a 64-bit value to Int32, failing with a zero result when it does not fit.
            if (value < int.MinValue || value > int.MaxValue)
            {
                result = 0;
                return false;
            }
            result = unchecked((int)value);
            return true;
        }

        // Canonical primitive solvers clamp wide geometry values to the
        // Q16.16 range instead of wrapping.
        private static int NarrowGeometryRaw(Int128 value)
        {
            // Saturates instead of wrapping: 2^40 becomes int.MaxValue and -2^40 becomes
            // int.MinValue.
            if (value <= int.MaxValue && value >= int.MinValue)
                return unchecked((int)value);
            return value < 0 ? int.MinValue : int.MaxValue;
        }

        /// <summary>
        /// Removes the component along the normal with ordinary, unchecked Fixed32 arithmetic.
        /// </summary>
        private static FixVec3 ProjectTangent(FixVec3 value, FixVec3 normal)
            => value - normal * value.Dot(normal);

        private static FixVec3 ClampVectorMagnitude(
            FixVec3 value, Fixed32 maximum)
        {
            // A non-positive cap gives zero, so zero friction clears the tangent completely.
            if (maximum.Raw <= 0) return FixVec3.Zero;
            long speedRaw = FixMath.LengthRaw(value);
            // A vector already within the cap is returned unchanged.
            if (speedRaw <= maximum.Raw) return value;
            // Scale each component by maximum / speed as one rational step so
            // the result does not overshoot the cap.
            return new FixVec3(
                Fixed32.FromRaw((int)((long)value.X.Raw * maximum.Raw / speedRaw)),
                Fixed32.FromRaw((int)((long)value.Y.Raw * maximum.Raw / speedRaw)),
                Fixed32.FromRaw((int)((long)value.Z.Raw * maximum.Raw / speedRaw)));
        }

        private void ApplyImpulseAt(
            int a, int b, FixVec3 rA, FixVec3 rB, FixVec3 p)
        {
            // The impulse p acts on B and its opposite on A, so for a normal pointing from A to B
            // a positive normal impulse pushes the bodies apart.
            _vel[a] -= p * _invMass[a];
            _angVel[a] -= AngularResponse(a, rA.Cross(p));
            _vel[b] += p * _invMass[b];
            _angVel[b] += AngularResponse(b, rB.Cross(p));
        }

        /// <summary>
        /// Pushes the two bodies apart along the normal by a corrective
        /// displacement scaled down by Baumgarte.
        /// </summary>
        private void SolvePosition(in Contact contact)
        {
            int a = contact.A, b = contact.B;
            FixVec3 n = contact.Normal;
            // Both anchors come from body-local points rotated by the current orientation, so the
            // separation follows the position changes made by earlier passes.
            FixVec3 frameA = _pos[a] + _orient[a].Rotate(contact.LocalA);
            Fixed32 currentSeparation =
                (_pos[b] + _orient[b].Rotate(contact.LocalB) - frameA).Dot(n);
            // Remaining depth is the recorded penetration minus the growth in separation:
            // penetration 0.1 and anchors 0.03 further apart leave 0.07.
            Fixed32 current = contact.Penetration
                              - (currentSeparation - contact.InitialSeparation);
            Fixed32 invMassSum = _invMass[a] + _invMass[b];
            // Two bodies with zero inverse mass cannot be moved, so nothing is done.
            if (invMassSum.Raw == 0) return;
            // Example: 0.07 remaining gives (0.07 - 0.005) * 0.2 = 0.013 to remove in this pass.
            Fixed32 biasedDepth = Fixed32.Max(current - Slop, Fixed32.Zero) * Baumgarte;
            if (biasedDepth.Raw <= 0) return;
            // Splitting by inverse mass makes the two moves add up to the biased depth: two unit
            // inverse masses move each body 0.0065; a static partner leaves the dynamic body to
            // move the full 0.013.
            Fixed32 effectiveMass = Fixed32.One / invMassSum;
            // Push along a canonical sign of the normal so rounding does not
            // depend on its orientation.
            bool preserveNegative = n.X.Raw < 0 ||
                                    (n.X.Raw == 0 &&
                                     (n.Y.Raw < 0 ||
                                      (n.Y.Raw == 0 && n.Z.Raw < 0)));
            FixVec3 unitPush = preserveNegative ? -n : n;
            FixVec3 pushVector = unitPush * (biasedDepth * effectiveMass);

            // A moves against the normal and B along it; the two branches below reach the same
            // directions with the vector's sign flipped.
            FixVec3 pA = pushVector * _invMass[a];
            FixVec3 pB = pushVector * _invMass[b];
            if (preserveNegative)
            {
                _pos[a] += pA;
                _pos[b] -= pB;
                return;
            }
            _pos[a] -= pA;
            _pos[b] += pB;
        }

        #endregion

        #region Manifolds and continuous detection

        private static int DeepestPointIndex(in ContactManifold3D manifold)
        {
            // Single-point call sites use the deepest point as their representative.
            int deepest = 0; Fixed32 depth = manifold.GetPenetration(0);
            // Strictly deeper points replace the current pick, so on a tie the lowest index wins;
            // at least one point is assumed.
            for (int i = 1; i < manifold.Count; i++)
            {
                Fixed32 candidate = manifold.GetPenetration(i);
                if (candidate.Raw > depth.Raw) { deepest = i; depth = candidate; }
            }
            return deepest;
        }

        private void BuildPairs()
        {
            // The counter is reset each call and counts the queries issued by this call only.
            LastBroadphaseQueryCount = 0;
            // The first call, and the first after InvalidatePairCache, queries every live body
            // with mass or the sensor flag; pairs with static or kinematic bodies are found from
            // the moving side.
            if (!_pairCacheInitialized)
            {
                _pairSet.Clear(); _pairList.Clear();
                bool appended = false;
                for (int i = 0; i < _count; i++)
                    if (_alive[i] && (_invMass[i].Raw > 0 || _sensor[i]))
                        appended |= AddPairsForProxy(i);
                // Only a non-empty insertion needs a sort; keys ascend in (lower index, higher
                // index) order.
                if (appended) _pairList.Sort();
                _pairCacheInitialized = true;
                ClearMovedProxies();
                return;
            }
            // The filter pass runs only after some proxy moved, since nothing else can make a
            // cached pair invalid.
            if (_movedProxyList.Count > 0)
            {
                int write = 0;
                for (int read = 0; read < _pairList.Count; read++)
                {
                    long key = _pairList[read];
                    // Stable in-place compaction keeps the surviving keys in sorted order, and
                    // removes dropped keys from the set so they can be added again later.
                    if (PairCandidateRemainsValid(key)) _pairList[write++] = key;
                    else _pairSet.Remove(key);
                }
                if (write < _pairList.Count) _pairList.RemoveRange(write, _pairList.Count - write);
            }
            bool changed = false;
            // Each moved proxy is queried again; new keys are appended after the surviving ones,
            // so the list may need sorting.
            for (int k = 0; k < _movedProxyList.Count; k++)
            {
                int i = _movedProxyList[k];
                if (_alive[i]) changed |= AddPairsForProxy(i);
            }
            // Restore the sort order only after an insertion.
            if (changed) _pairList.Sort();
            ClearMovedProxies();
        }

        private bool AddPairsForProxy(int body)
        {
            _queryScratch.Clear();
            LastBroadphaseQueryCount++;
            // Queries with the body's fat AABB, the same box stored in the tree.
            _tree.Query(_tree.FatAabb(_proxy[body]), _queryScratch);
            bool appended = false;
            foreach (int o in _queryScratch)
            {
                if (o == body || !_alive[o]) continue;
                // Ordering the pair so lo < hi gives both query directions one key, so a pair
                // found from either body is stored once.
                int lo = Math.Min(body, o), hi = Math.Max(body, o);
                if (!PairCanGenerateContact(lo, hi)) continue;
                long key = PairKey(lo, hi);
                // The set blocks duplicates; the list grows only for keys that are new.
                if (_pairSet.Add(key)) { _pairList.Add(key); appended = true; }
            }
            return appended;
        }

        private bool PairCandidateRemainsValid(long key)
        {
            // Splits the key back into the lower index (high 32 bits) and higher index (low 32
            // bits).
            int a = (int)(key >> 32), b = (int)(key & uint.MaxValue);
            return _alive[a] && _alive[b] && PairCanGenerateContact(a, b) &&
                   _tree.FatAabb(_proxy[a]).Overlaps(_tree.FatAabb(_proxy[b]));
        }

        private bool FiltersAllowContact(int a, int b)
            => _filter[a].ShouldCollide(in _filter[b]);

        private bool IsSensorPair(int a, int b)
            => _sensor[a] || _sensor[b];

        /// <summary>
        /// A pair needs its filters to agree and either a sensor or at least one body with mass;
        /// two massless non-sensor bodies never form a pair.
        /// </summary>
        private bool PairCanGenerateContact(int a, int b)
            => FiltersAllowContact(a, b) &&
               (IsSensorPair(a, b) ||
                _invMass[a].Raw != 0 || _invMass[b].Raw != 0);

        private void RefreshProxy(int body)
        {
            Aabb3D bb = ComputeAabb(body);
            // MoveProxy reports when the tight box left the fat AABB and the proxy was reinserted;
            // only then can the pair set change.
            if (_tree.MoveProxy(_proxy[body], in bb)) MarkProxyMoved(body);
        }

        private void MarkProxyMoved(int body)
        {
            // The flag keeps each body in the moved list at most once per BuildPairs.
            if (_proxyMoved[body]) return;
            _proxyMoved[body] = true;
            _movedProxyList.Add(body);
        }

        private void ClearMovedProxies()
        {
            for (int i = 0; i < _movedProxyList.Count; i++)
                _proxyMoved[_movedProxyList[i]] = false;
            _movedProxyList.Clear();
        }

        private void InvalidatePairCache()
        {
            // Clears every pair and moved marker, so the next BuildPairs rebuilds from a full
            // scan.
            _pairSet.Clear(); _pairList.Clear();
            Array.Clear(_proxyMoved, 0, _proxyMoved.Length);
            _movedProxyList.Clear(); _pairCacheInitialized = false;
        }

        /// <summary>
        /// Lower index in the high half, higher index as unsigned in the low half; for non-negative
        /// indices key order matches (a, b) order, so (2, 5) sorts before (2, 7) and (3, 0).
        /// </summary>
        private static long PairKey(int a, int b)
            => ((long)a << 32) | (uint)b;

        private void AppendNextTouchingPair(in TouchPair3D pair)
        {
            // Doubles the buffer when full; the existing entries keep their order.
            if (_nextTouchingPairCount >= _nextTouchingPairs.Length)
                Array.Resize(ref _nextTouchingPairs, _nextTouchingPairs.Length * 2);
            _nextTouchingPairs[_nextTouchingPairCount++] = pair;
        }

        private void PublishContactEvents()
        {
            // Sorted merge of last step's and this step's touch pairs, which must both be in
            // ascending key order; every pair produces exactly one outcome.
            int oldIndex = 0, newIndex = 0;
            while (oldIndex < _touchingPairCount || newIndex < _nextTouchingPairCount)
            {
                // Old pairs left after the new list is used up have ended.
                if (newIndex >= _nextTouchingPairCount)
                {
                    AppendTransition(in _touchingPairs[oldIndex++], ContactPhase.End);
                    continue;
                }
                // New pairs left after the old list is used up have begun.
                if (oldIndex >= _touchingPairCount)
                {
                    AppendBeginContact(in _nextTouchingPairs[newIndex++]);
                    continue;
                }
                ref readonly TouchPair3D old = ref _touchingPairs[oldIndex];
                ref readonly TouchPair3D current = ref _nextTouchingPairs[newIndex];
                long oldKey = old.Key, currentKey = current.Key;
                if (oldKey < currentKey)
                {
                    // Destroy/disable close the old handle even when its retained
                    // generation can no longer be reconstructed from a live body.
                    AppendTransition(in old, ContactPhase.End);
                    oldIndex++;
                    continue;
                }
                if (currentKey < oldKey)
                {
                    AppendBeginContact(in current);
                    newIndex++;
                    continue;
                }
                // Same slots, same generations and same sensor state mean the same contact
                // continuing: it produces a contact event but no transition.
                if (old.GenerationA == current.GenerationA &&
                    old.GenerationB == current.GenerationB &&
                    old.IsSensor == current.IsSensor)
                    AppendCurrentContact(in current);
                else
                {
                    // Generation ABA: the unordered slot pair is reused, but the
                    // retained event snapshots identify two different bodies.
                    AppendTransition(in old, ContactPhase.End);
                    AppendBeginContact(in current);
                }
                oldIndex++; newIndex++;
            }
            // The lists swap, so this step's pairs become the previous pairs for the next call and
            // the old array is reused as the next staging buffer.
            TouchPair3D[] previous = _touchingPairs;
            _touchingPairs = _nextTouchingPairs;
            _nextTouchingPairs = previous;
            _touchingPairCount = _nextTouchingPairCount;
            _nextTouchingPairCount = 0;
        }

        private void AppendCurrentContact(in TouchPair3D pair)
        {
            // Handles carry the generations stored with the pair, not the slots' current
            // generations.
            var a = new BodyId3D(pair.A, pair.GenerationA);
            var b = new BodyId3D(pair.B, pair.GenerationB);
            _contacts.Add(new ContactEvent3D(a, b, pair.Normal,
                pair.Penetration, pair.PointCount, pair.IsSensor));
        }

        private void AppendBeginContact(in TouchPair3D pair)
        {
            // A begin produces both a contact event for this step and a Begin transition.
            AppendCurrentContact(in pair);
            var a = new BodyId3D(pair.A, pair.GenerationA);
            var b = new BodyId3D(pair.B, pair.GenerationB);
            _contactTransitions.Add(new ContactTransition3D(a, b, pair.Normal,
                pair.Penetration, pair.PointCount, ContactPhase.Begin, pair.IsSensor));
        }

        private void AppendTransition(in TouchPair3D pair, ContactPhase phase)
        {
            var a = new BodyId3D(pair.A, pair.GenerationA);
            var b = new BodyId3D(pair.B, pair.GenerationB);
            _contactTransitions.Add(new ContactTransition3D(
                a, b, pair.Normal, pair.Penetration, pair.PointCount, phase, pair.IsSensor));
        }

        /// <summary>
        /// Shape pairs whose warm entries a snapshot may contain; ValidateSnapshot rejects warm
        /// entries for any other pair.
        /// </summary>
        private static bool SupportsPersistentManifold(
            ShapeType3D shapeA, ShapeType3D shapeB)
            => (shapeA == ShapeType3D.Box && shapeB == ShapeType3D.Box) ||
               (shapeA == ShapeType3D.Box && shapeB == ShapeType3D.Convex) ||
               (shapeA == ShapeType3D.Convex && shapeB == ShapeType3D.Box) ||
               (shapeA == ShapeType3D.Convex && shapeB == ShapeType3D.Convex) ||
               (shapeA == ShapeType3D.Convex && shapeB == ShapeType3D.Sphere) ||
               (shapeA == ShapeType3D.Sphere && shapeB == ShapeType3D.Convex) ||
               (shapeA == ShapeType3D.Convex && shapeB == ShapeType3D.Capsule) ||
               (shapeA == ShapeType3D.Capsule && shapeB == ShapeType3D.Convex);

        private bool IsSnapshotWarmFeature(
            RestorePlan plan, int bodyA, int bodyB, uint feature)
        {
            ShapeType3D shapeA = plan.Shape[bodyA];
            ShapeType3D shapeB = plan.Shape[bodyB];
            // Box-box feature ids are accepted without checking their tokens.
            if (shapeA == ShapeType3D.Box && shapeB == ShapeType3D.Box) return true;
            if (IsConvexSpherePair(shapeA, shapeB))
                return IsSnapshotConvexSphereFeature(plan, bodyA, bodyB, feature);
            if (IsConvexCapsulePair(shapeA, shapeB))
                return IsSnapshotConvexCapsuleFeature(plan, bodyA, bodyB, feature);
            // Low 12 bits are A's token and the next 12 bits are B's token; each is checked
            // against its own body's shape.
            uint featureA = feature & 4095u;
            uint featureB = (feature >> 12) & 4095u;
            return IsSnapshotTaggedFeatureForBody(plan, bodyA, featureA) &&
                   IsSnapshotTaggedFeatureForBody(plan, bodyB, featureB);
        }

        private bool IsSnapshotTaggedFeatureForBody(
            RestorePlan plan, int body, uint token)
        {
            // A sphere has only its single surface token.
            if (plan.Shape[body] == ShapeType3D.Sphere)
                return token == SphereSurfaceFeatureToken;
            if (plan.Shape[body] == ShapeType3D.Capsule)
            {
                int kind = (int)(token >> 10);
                int index = (int)(token & 1023u);
                // Canonical capsule surface tokens only.
                return kind == (int)HullFeatureKind3D.Surface &&
                       index < CapsuleSurfaceFeatureCount;
            }
            // A box has 8 vertices, 12 edges and 6 faces, so token indexes are checked against
            // those counts.
            if (plan.Shape[body] == ShapeType3D.Box)
                return IsTaggedFeatureToken(token, 8, 12, 6);
            if (plan.Shape[body] != ShapeType3D.Convex) return false;
            int hullIndex = plan.HullIndex[body];
            // An unsigned comparison rejects negative and out-of-range hull indexes in one test.
            if ((uint)hullIndex >= (uint)_hulls.Count) return false;
            HullTopology3D hull = _hulls[hullIndex];
            return IsTaggedFeatureToken(token,
                hull.BoundaryVertexCount, hull.Edges.Length, hull.Faces.Length);
        }

        private static bool IsTaggedFeatureToken(
            uint token, int vertexCount, int edgeCount, int faceCount)
        {
            // Splits the token into kind (bits 10-11) and index (bits 0-9): token 2053 gives kind
            // 2, index 5; any kind other than vertex, edge or face is rejected.
            int kind = (int)(token >> 10);
            int index = (int)(token & 1023u);
            return kind switch
            {
                (int)HullFeatureKind3D.Vertex => index < vertexCount,
                (int)HullFeatureKind3D.Edge => index < edgeCount,
                (int)HullFeatureKind3D.Face => index < faceCount,
                _ => false,
            };
        }

        private bool IsSnapshotConvexSphereFeature(
            RestorePlan plan, int bodyA, int bodyB, uint feature)
        {
            // Finds the convex side, checks the sphere token against the single surface token,
            // then checks the convex token against the hull's counts.
            int convexBody = plan.Shape[bodyA] == ShapeType3D.Convex ? bodyA : bodyB;
            bool convexIsA = convexBody == bodyA;
            uint convexFeature = convexBody == bodyA
                ? feature & 4095u
                : (feature >> 12) & 4095u;
            uint sphereFeature = convexIsA
                ? (feature >> 12) & 4095u
                : feature & 4095u;
            if (sphereFeature != SphereSurfaceFeatureToken) return false;
            int hullIndex = plan.HullIndex[convexBody];
            if ((uint)hullIndex >= (uint)_hulls.Count) return false;
            HullTopology3D hull = _hulls[hullIndex];
            return IsTaggedFeatureToken(convexFeature,
                hull.BoundaryVertexCount, hull.Edges.Length, hull.Faces.Length);
        }

        private static bool IsConvexSpherePair(
            ShapeType3D shapeA, ShapeType3D shapeB)
            => (shapeA == ShapeType3D.Convex && shapeB == ShapeType3D.Sphere) ||
               (shapeA == ShapeType3D.Sphere && shapeB == ShapeType3D.Convex);

        private bool IsSnapshotConvexCapsuleFeature(
            RestorePlan plan, int bodyA, int bodyB, uint feature)
        {
            int convexBody = plan.Shape[bodyA] == ShapeType3D.Convex ? bodyA : bodyB;
            bool convexIsA = convexBody == bodyA;
            uint convexFeature = convexBody == bodyA
                ? feature & 4095u
                : (feature >> 12) & 4095u;
            uint capsuleFeature = convexIsA
                ? (feature >> 12) & 4095u
                : feature & 4095u;
            if ((int)(capsuleFeature >> 10) != (int)HullFeatureKind3D.Surface ||
                (capsuleFeature & 1023u) >= CapsuleSurfaceFeatureCount) return false;
            int hullIndex = plan.HullIndex[convexBody];
            if ((uint)hullIndex >= (uint)_hulls.Count) return false;
            HullTopology3D hull = _hulls[hullIndex];
            return IsTaggedFeatureToken(convexFeature,
                hull.BoundaryVertexCount, hull.Edges.Length, hull.Faces.Length);
        }

        private static bool IsConvexCapsulePair(
            ShapeType3D shapeA, ShapeType3D shapeB)
            => (shapeA == ShapeType3D.Convex && shapeB == ShapeType3D.Capsule) ||
               (shapeA == ShapeType3D.Capsule && shapeB == ShapeType3D.Convex);

        private static bool IsSnapshotConvexCapsulePointSet(
            RestorePlan plan,
            int bodyA,
            int bodyB,
            in WarmManifold3D manifold)
        {
            // Checks the whole point set of a convex-capsule entry, not each point alone.
            bool convexIsA = plan.Shape[bodyA] == ShapeType3D.Convex;
            uint first = manifold.Get(0).FeatureId;
            uint convexFeature = convexIsA
                ? first & 4095u
                : (first >> 12) & 4095u;
            uint capsuleFeature = convexIsA
                ? (first >> 12) & 4095u
                : first & 4095u;
            // One point: capsule surface indexes 0 and 1 pair with any convex feature; index 2
            // pairs only with a convex vertex or edge.
            if (manifold.Count == 1)
            {
                int capsuleIndex = (int)(capsuleFeature & 1023u);
                int convexKind = (int)(convexFeature >> 10);
                return capsuleIndex < 2 ||
                       (capsuleIndex == 2 &&
                        (convexKind == (int)HullFeatureKind3D.Vertex ||
                         convexKind == (int)HullFeatureKind3D.Edge));
            }
            // Any count other than one or two is rejected.
            if (manifold.Count != 2) return false;
            uint second = manifold.Get(1).FeatureId;
            uint secondConvex = convexIsA
                ? second & 4095u
                : (second >> 12) & 4095u;
            uint secondCapsule = convexIsA
                ? (second >> 12) & 4095u
                : second & 4095u;
            // Two points must share one convex face and use capsule tokens
            // SphereSurfaceFeatureToken and SphereSurfaceFeatureToken + 1 in that order.
            return (int)(convexFeature >> 10) == (int)HullFeatureKind3D.Face &&
                   convexFeature == secondConvex &&
                   capsuleFeature == SphereSurfaceFeatureToken &&
                   secondCapsule == SphereSurfaceFeatureToken + 1u;
        }

        private static bool IsUniqueFeature(
            in ContactManifold3D manifold, int pointIndex)
        {
            // Feature id 0 means no stable identity, so it never counts as unique; otherwise no
            // other point may share the id.
            uint feature = manifold.GetPoint(pointIndex).FeatureId;
            if (feature == 0u) return false;
            for (int i = 0; i < manifold.Count; i++)
                if (i != pointIndex && manifold.GetPoint(i).FeatureId == feature)
                    return false;
            return true;
        }

        private int FindWarmManifold(long key)
        {
            // Binary search over the current cache, which requires entries in ascending key order;
            // ValidateSnapshot enforces that order for restored caches.
            int low = 0, high = _warmManifoldCount - 1;
            while (low <= high)
            {
                int mid = low + ((high - low) >> 1);
                long midKey = _warmManifolds[mid].Key;
                if (midKey == key) return mid;
                if (midKey < key) low = mid + 1; else high = mid - 1;
            }
            return -1;
        }

        private void RemoveWarmBody(int body)
        {
            // Both buffers are filtered, so a body that changed in the middle of a rebuild leaves
            // no entry behind in either.
            _warmManifoldCount = RemoveWarmBody(_warmManifolds, _warmManifoldCount, body);
            _nextWarmManifoldCount = RemoveWarmBody(_nextWarmManifolds, _nextWarmManifoldCount, body);
        }

        private static int RemoveWarmBody(
            WarmManifold3D[] entries, int count, int body)
        {
            // Stable compaction: surviving entries keep their relative, sorted order.
            int write = 0;
            for (int read = 0; read < count; read++)
            {
                WarmManifold3D entry = entries[read];
                if (entry.A != body && entry.B != body) entries[write++] = entry;
            }
            // Cleared slots past the new count hold no old manifold data.
            Array.Clear(entries, write, count - write);
            return write;
        }

        private void RebuildWarmManifolds()
        {
            // The staging buffer is rebuilt from scratch each time.
            _nextWarmManifoldCount = 0;
            // With warm starting off, the current cache is emptied and nothing is recorded.
            if (!WarmStarting) { _warmManifoldCount = 0; return; }
            bool building = false; WarmManifold3D current = default;
            for (int i = 0; i < _activeContactCount; i++)
            {
                ref readonly Contact c = ref _activeContacts[i];
                // Points with feature id 0 have no stable identity and are not cached.
                if (c.FeatureId == 0) continue;
                long key = PairKey(c.A, c.B);
                // A new entry starts whenever the pair key changes, so one pair's contacts must be
                // adjacent or the pair is split across entries; the entry takes its normal from
                // the pair's first contact.
                if (!building || current.Key != key)
                {
                    if (building) AppendNextWarm(in current);
                    current = new WarmManifold3D(c.A, c.B, _generation[c.A], _generation[c.B],
                        c.Normal);
                    building = true;
                }
                // WarmManifold3D.Add ignores repeated features and any fifth point.
                current.Add(new WarmPoint3D(c.FeatureId, c.NormalImpulse, c.TangentImpulse));
            }
            if (building) AppendNextWarm(in current);
            // Swap: the staged entries become the cache that the next lookups read.
            WarmManifold3D[] swap = _warmManifolds;
            _warmManifolds = _nextWarmManifolds;
            _nextWarmManifolds = swap;
            _warmManifoldCount = _nextWarmManifoldCount;
            _nextWarmManifoldCount = 0;
        }

        private void AppendNextWarm(in WarmManifold3D manifold)
        {
            // Pairs whose contacts all lacked feature ids produce no entry.
            if (manifold.Count == 0) return;
            if (_nextWarmManifoldCount >= _nextWarmManifolds.Length)
                Array.Resize(ref _nextWarmManifolds, _nextWarmManifolds.Length * 2);
            _nextWarmManifolds[_nextWarmManifoldCount++] = manifold;
        }

        private bool CollideManifold(int i, int j, out ContactManifold3D manifold)
        {
            // The manifold's normal must lie in the same unit band that snapshot validation uses.
            if (!BuildContactManifold(i, j, out manifold)) return false;
            // A normal inside the band is kept bit-for-bit.
            if (IsSnapshotWarmNormal(manifold.Normal)) return true;
            // A normal outside the unit band is renormalized; a degenerate
            // normal falls back to +Y.
            manifold = manifold.WithNormal(
                RayCast3D.TryNormalizeDirection(manifold.Normal, out FixVec3 fallback)
                    ? fallback : new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero));
            return true;
        }

        // Build the durable manifold: exact features first, deterministic GJK/
        // EPA single point only when the primitive has no stable feature id. The
        // returned manifold's world Normal is the sole normal for the pair.
        private bool BuildContactManifold(int i, int j, out ContactManifold3D manifold)
        {
            // Box pairs go straight to the dedicated box manifold builder.
            if (_shape[i] == ShapeType3D.Box && _shape[j] == ShapeType3D.Box)
                return BoxManifold3D.TryBuild(
                    _pos[i], _half[i], _orient[i], _pos[j], _half[j], _orient[j],
                    out manifold);

            ShapeType3D a = _shape[i], b = _shape[j];
            // && binds tighter than ||, so this reads (convex and box) or (box and convex).
            if (a == ShapeType3D.Convex &&
                b == ShapeType3D.Box || a == ShapeType3D.Box &&
                b == ShapeType3D.Convex)
            {
                int convex = a == ShapeType3D.Convex ? i : j;
                int box = a == ShapeType3D.Box ? i : j;
                // The SAT test over the box's face axes comes first; if it finds a separating
                // axis, there is no contact.
                if (!CollideConvexBox(convex, box, out FixVec3 normalAB,
                        out Fixed32 penetration, out FixVec3 point, out int boxAxisIndex))
                {
                    manifold = default;
                    return false;
                }

                // The builder gets the winning box axis index and the SAT normal; it returns the
                // manifold oriented by which body is first.
                if (ConvexBoxManifold3D.TryBuild(
                        _hulls[_radius[convex].Raw],
                        _pos[convex], _orient[convex],
                        _pos[box], _half[box], _orient[box],
                        boxAxisIndex, normalAB, penetration,
                        convex == i, out manifold))
                    return true;

                // Confirm the overlap with GJK/EPA in a two-body frame; only a
                // resolved penetration may build the exact hull manifold.
                if (!ConfirmConvexBoxOverlap(convex, box, out GjkPenetrationStatus3D boundaryStatus))
                {
                    manifold = default;
                    return false;
                }
                // Only a Resolved GJK status leads to the exact hull manifold; any other
                // non-separated status falls through to the single SAT point.
                if (boundaryStatus == GjkPenetrationStatus3D.Resolved &&
                    TryBuildExactConvexBoxManifold(i, j, box, convex, out manifold))
                {
                    return true;
                }

                // CollideConvexBox gives its normal with the box as the first body, so it is
                // negated when the convex body is i.
                FixVec3 normal = box == i ? normalAB : -normalAB;
                manifold = ContactManifold3D.Single(normal, penetration, point);
                return true;
            }

            if (a == ShapeType3D.Convex && b == ShapeType3D.Sphere ||
                a == ShapeType3D.Sphere && b == ShapeType3D.Convex)
            {
                // Convex-sphere manifold, with the GJK single point as fallback.
                int convex = a == ShapeType3D.Convex ? i : j;
                int sphere = a == ShapeType3D.Sphere ? i : j;
                bool convexIsA = convex == i;
                // GJK runs first and also reports whether it accepted a boundary overlap, which
                // decides whether the manifold builder runs.
                if (!CollideConvexSphereGjk(
                        convex, sphere, convexIsA,
                        out FixVec3 gjkNormal,
                        out Fixed32 gjkPenetration,
                        out FixVec3 gjkPoint,
                        out bool boundaryAccepted))
                {
                    manifold = default;
                    return false;
                }
                if (boundaryAccepted &&
                    ConvexSphereManifold3D.TryBuild(
                        _hulls[_radius[convex].Raw], _pos[convex], _orient[convex],
                        _pos[sphere], _radius[sphere], gjkNormal,
                        gjkPenetration, convexIsA, out manifold))
                    return true;

                // Without boundary acceptance, or when the builder declines, the pair keeps the
                // single GJK point.
                manifold = ContactManifold3D.Single(
                    gjkNormal, gjkPenetration, gjkPoint);
                return true;
            }

            if (a == ShapeType3D.Convex && b == ShapeType3D.Capsule ||
                a == ShapeType3D.Capsule && b == ShapeType3D.Convex)
            {
                // Convex-capsule manifold, with the GJK single point as fallback.
                int convex = a == ShapeType3D.Convex ? i : j;
                int capsule = a == ShapeType3D.Capsule ? i : j;
                bool convexIsA = convex == i;
                if (!CollideConvexCapsuleGjk(
                        convex, capsule, convexIsA,
                        out FixVec3 gjkNormal,
                        out Fixed32 gjkPenetration,
                        out FixVec3 gjkPoint,
                        out bool boundaryAccepted))
                {
                    manifold = default;
                    return false;
                }
                if (boundaryAccepted &&
                    ConvexCapsuleManifold3D.TryBuild(
                        _hulls[_radius[convex].Raw],
                        _pos[convex],
                        _orient[convex],
                        _pos[capsule], _orient[capsule],
                        _radius[capsule], _half[capsule].Y,
                        gjkNormal, gjkPenetration, convexIsA,
                        out manifold))
                    return true;
                manifold = ContactManifold3D.Single(
                    gjkNormal, gjkPenetration, gjkPoint);
                return true;
            }

            if (a == ShapeType3D.Convex && b == ShapeType3D.Convex)
            {
                // Convex-convex manifold, falling back to the GJK single contact.
                if (!CollideConvexConvexGjk(
                        i, j,
                        out FixVec3 convexNormal,
                        out Fixed32 convexPenetration,
                        out FixVec3 convexPoint,
                        out bool convexBoundaryAccepted))
                {
                    manifold = default;
                    return false;
                }

                HullTopology3D convexA = _hulls[_radius[i].Raw];
                HullTopology3D convexB = _hulls[_radius[j].Raw];
                // SAT runs even after GJK has found contact, and its verdict is what picks the
                // manifold builder.
                ConvexSatResult3D classification = ConvexSat3D.Classify(
                    convexA, _pos[i], _orient[i], i,
                    convexB, _pos[j], _orient[j], j,
                    out ConvexSatContact3D satContact);
                // GJK may accept a boundary overlap that the independent SAT
                // classifier rejects; SAT separation wins.
                if (classification == ConvexSatResult3D.Separated)
                {
                    manifold = default;
                    return false;
                }
                // An edge-edge axis uses the edge clipper and never tries the face builders.
                if (classification == ConvexSatResult3D.Overlap &&
                    satContact.AxisKind == ConvexSatAxisKind3D.Edge)
                {
                    if (!ConvexEdgeManifold3D.TryBuild(
                            convexA, _pos[i], _orient[i], i,
                            convexB, _pos[j], _orient[j], j,
                            in satContact, out manifold))
                    {
                        // The edge clipper may reject a sliver crossing; keep
                        // the GJK single contact instead.
                        manifold = ContactManifold3D.Single(
                            convexNormal, convexPenetration, convexPoint);
                    }
                    return true;
                }
                // Only a SAT face axis, from either body, may start the face-edge and vertex
                // builders below.
                bool promotableSatFace =
                    classification == ConvexSatResult3D.Overlap &&
                    (satContact.AxisKind == ConvexSatAxisKind3D.FaceA ||
                     satContact.AxisKind == ConvexSatAxisKind3D.FaceB);

                // The face manifold is accepted only when its depth and normal agree with the
                // chosen seed.
                ContactManifold3D faceManifold;
                if (ConvexConvexManifold3D.TryBuild(
                        convexA, _pos[i], _orient[i], i,
                        convexB, _pos[j], _orient[j], j, out faceManifold))
                {
                    // A SAT face axis seeds the promotion check; otherwise the
                    // GJK result does.
                    bool promotedFaceManifold = promotableSatFace
                        ? IsFacePromotionCompatible(
                            in faceManifold, satContact.Normal, satContact.Depth, true)
                        : IsFacePromotionCompatible(
                            in faceManifold, convexNormal, convexPenetration,
                            convexBoundaryAccepted);
                    if (promotedFaceManifold)
                    {
                        manifold = faceManifold;
                        return true;
                    }
                }

                // Only a SAT face axis may escalate to the face-edge or vertex
                // clip.
                if (promotableSatFace &&
                    ConvexFaceEdgeManifold3D.TryBuild(
                        convexA, _pos[i], _orient[i], i,
                        convexB, _pos[j], _orient[j], j,
                        in satContact, out manifold))
                    return true;

                if (promotableSatFace &&
                    ConvexVertexManifold3D.TryBuild(
                        convexA, _pos[i], _orient[i], i,
                        convexB, _pos[j], _orient[j], j,
                        in satContact, out manifold))
                    return true;

                // If no builder succeeds, the pair falls back to the single GJK point.
                manifold = ContactManifold3D.Single(convexNormal, convexPenetration,
                    convexPoint);
                return true;
            }

            // Every other shape pair has a single contact point from Collide.
            if (!Collide(i, j, out FixVec3 n, out Fixed32 pen, out FixVec3 pt))
            { manifold = default; return false; }
            manifold = ContactManifold3D.Single(n, pen, pt);
            return true;
        }

        private bool Collide(int i, int j,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point)
        {
            ShapeType3D a = _shape[i], b = _shape[j];
            // Single-point path; the GJK check must confirm the SAT result before a contact is
            // reported.
            if (a == ShapeType3D.Convex && b == ShapeType3D.Box ||
                a == ShapeType3D.Box && b == ShapeType3D.Convex)
            {
                // Convex-box single point, confirmed by GJK/EPA.
                int convex = a == ShapeType3D.Convex ? i : j;
                int box = a == ShapeType3D.Box ? i : j;
                if (!CollideConvexBox(convex, box, out FixVec3 cbn, out penetration,
                        out point, out _) ||
                    !ConfirmConvexBoxOverlap(convex, box))
                { normal = default; penetration = default; point = default; return false; }
                // Flipping the normal keeps it pointing from body i to body j.
                normal = (box == i) ? cbn : -cbn;
                return true;
            }
            if (a == ShapeType3D.Convex && b == ShapeType3D.Sphere ||
                a == ShapeType3D.Sphere && b == ShapeType3D.Convex)
            {
                int convex = a == ShapeType3D.Convex ? i : j;
                int sphere = a == ShapeType3D.Sphere ? i : j;
                return CollideConvexSphereGjk(convex, sphere, convex == i,
                    out normal, out penetration, out point, out _);
            }
            if (a == ShapeType3D.Convex && b == ShapeType3D.Capsule ||
                a == ShapeType3D.Capsule && b == ShapeType3D.Convex)
            {
                int convex = a == ShapeType3D.Convex ? i : j;
                int capsule = a == ShapeType3D.Capsule ? i : j;
                return CollideConvexCapsuleGjk(convex, capsule, convex == i,
                    out normal, out penetration, out point, out _);
            }
            if (a == ShapeType3D.Capsule && b == ShapeType3D.Box ||
                a == ShapeType3D.Box && b == ShapeType3D.Capsule)
            {
                int cap = a == ShapeType3D.Capsule ? i : j;
                int box = a == ShapeType3D.Box ? i : j;
                if (!CollideCapsuleBox(cap, box, out FixVec3 n, out penetration, out point))
                { normal = default; return false; }
                // CollideCapsuleBox gives its normal with the box first, so it is negated when the
                // capsule is i.
                normal = (box == i) ? n : -n;
                return true;
            }
            if (a == ShapeType3D.Capsule && b == ShapeType3D.Sphere ||
                a == ShapeType3D.Sphere && b == ShapeType3D.Capsule)
            {
                int cap = a == ShapeType3D.Capsule ? i : j;
                int sph = a == ShapeType3D.Sphere ? i : j;
                if (!CollideCapsuleSphere(cap, sph, out FixVec3 n, out penetration, out point))
                { normal = default; return false; }
                // CollideCapsuleSphere gives its normal from capsule to sphere, so it is negated
                // when the sphere is i.
                normal = (cap == i) ? n : -n;
                return true;
            }
            if (a == ShapeType3D.Capsule && b == ShapeType3D.Capsule)
            { return CollideCapsuleCapsule(i, j, out normal, out penetration, out point); }
            // Any remaining pair with a convex or capsule body goes through GJK.
            bool isConvex = a == ShapeType3D.Convex || a == ShapeType3D.Capsule;
            bool isConvexB = b == ShapeType3D.Convex || b == ShapeType3D.Capsule;
            // Of the four shape kinds handled above, only convex-convex pairs reach this branch.
            if (isConvex || isConvexB)
                return CollideGjk(i, j, out normal, out penetration, out point, out _);


            // Dispatch to the right primitive narrowphase. The pair is canonical (i < j),
            // so each branch handles one ordered shape pair.
            if (a == ShapeType3D.Sphere && b == ShapeType3D.Sphere)
                return CollideSphereSphere(_pos[i], _radius[i], _pos[j], _radius[j],
                    out normal, out penetration, out point);

            if (a == ShapeType3D.Box && b == ShapeType3D.Box)
                return CollideBoxBox(_pos[i], _half[i], _orient[i],
                    _pos[j], _half[j], _orient[j], out normal, out penetration, out point);

            // With sphere-sphere handled, a sphere as i here means body j is a box.
            if (a == ShapeType3D.Sphere)
                return CollideSphereBox(_pos[i], _radius[i], _pos[j],
                    _half[j], _orient[j], out normal, out penetration, out point);

            // Box vs sphere: run the sphere test with the box as subject, flip the normal.
            bool hit = CollideSphereBox(_pos[j], _radius[j], _pos[i],
                _half[i], _orient[i], out FixVec3 nrm, out penetration, out point);
            // CollideSphereBox gives its normal from sphere to box, so for box i and sphere j it
            // is negated.
            normal = -nrm;
            return hit;
        }

        private unsafe bool CollideConvexBox(
            int convexIdx, int boxIdx,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point,
            out int boxAxisIndex)
        {
            normal = default;
            penetration = default;
            point = default;
            boxAxisIndex = -1;

            FixQuat orientation = _orient[boxIdx];
            FixVec3 center = _pos[boxIdx];
            FixVec3 half = _half[boxIdx];

            // Builds the box's rotated edges and the three candidate axes; only the box's face
            // normals are tested, not cross products of edges.
            Span<FixVec3> edges = stackalloc FixVec3[3];
            Span<FixVec3> candidates = stackalloc FixVec3[3];
            Sat3D.BuildFrame(orientation, edges, candidates);
            int* halfRaw = stackalloc int[3];
            halfRaw[0] = half.X.Raw;
            halfRaw[1] = half.Y.Raw;
            halfRaw[2] = half.Z.Raw;
            Span<int> halfRaws = new Span<int>(halfRaw, 3);
            // The hull index lives in the convex body's radius slot.
            FixVec3[] vertices = _hulls[_radius[convexIdx].Raw].Vertices;
            if (vertices.Length == 0) return false;

            // Offsets are taken relative to the box center in 64 bits, so the box's interval on
            // each axis is just [-radius, +radius].
            long deltaX = (long)_pos[convexIdx].X.Raw - center.X.Raw;
            long deltaY = (long)_pos[convexIdx].Y.Raw - center.Y.Raw;
            long deltaZ = (long)_pos[convexIdx].Z.Raw - center.Z.Raw;
            bool found = false;
            Int128 bestOverlap = default;
            FixVec3 bestAxis = default;
            // For each axis, the convex body's projected interval comes from all its vertices,
            // computed in Int128 so large coordinates cannot overflow.
            for (int axis = 0; axis < 3; axis++)
            {
                FixVec3 axisVector = candidates[axis];
                if (FixMath.LengthSquaredRaw(axisVector) == 0) return false;

                FixVec3 firstWorld = _orient[convexIdx].Rotate(vertices[0]);
                Int128 min = ProjectRelativeRaw(
                    deltaX, deltaY, deltaZ, firstWorld, axisVector);
                Int128 max = min;
                for (int vertex = 1; vertex < vertices.Length; vertex++)
                {
                    FixVec3 worldVertex = _orient[convexIdx].Rotate(vertices[vertex]);
                    Int128 value = ProjectRelativeRaw(
                        deltaX, deltaY, deltaZ, worldVertex, axisVector);
                    if (value < min) min = value;
                    if (value > max) max = value;
                }

                // Box half-width on this axis is the sum of half * |edge . axis| over the three
                // edges.
                Int128 radius = BoxProjectionRadiusRaw(
                    halfRaws, edges, axisVector);
                Int128 boxMin = -radius;
                // Disjoint intervals on any face axis prove separation and end the test.
                if (min > radius || boxMin > max) return false;

                // Overlap is the smaller of the two push-out distances: radius 1 against a convex
                // interval [0.6, 2.0] gives 0.4 along +axis versus 3 along -axis, so 0.4 along
                // +axis wins.
                Int128 positive = radius - min;
                Int128 negative = max - boxMin;
                Int128 overlap = positive < negative ? positive : negative;
                FixVec3 contactAxis = positive < negative ? axisVector : -axisVector;
                // The smallest overlap over the three axes wins; a tie keeps the earlier axis.
                if (!found || overlap < bestOverlap)
                {
                    bestOverlap = overlap;
                    bestAxis = contactAxis;
                    boxAxisIndex = axis;
                    found = true;
                }
            }

            // Touching with zero overlap is not a contact.
            if (!found || bestOverlap <= 0) return false;
            normal = bestAxis;
            // Penetration is saturated into Int32 rather than wrapped.
            penetration = Fixed32.FromRaw(NarrowGeometryRaw(bestOverlap));

            // Retain one aggregate point: the centroid of convex extreme
            // vertices within a small tolerance of the deepest support.
            FixVec3 outward = -bestAxis;
            // The deepest convex support along the reversed winning axis sets the reference for
            // the contact point.
            Int128 faceSupport = Int128.MinValue;
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                FixVec3 worldVertex = _orient[convexIdx].Rotate(vertices[vertex]);
                Int128 value = ProjectRelativeRaw(
                    deltaX, deltaY, deltaZ, worldVertex, outward);
                if (value > faceSupport) faceSupport = value;
            }
            // Vertices within 0.05 of the deepest support count as the touching set; their
            // centroid is the single contact point.
            int supportTolerance = Fixed32.FromDouble(0.05).Raw;
            long sumX = 0, sumY = 0, sumZ = 0;
            int count = 0;
            for (int vertex = 0; vertex < vertices.Length; vertex++)
            {
                FixVec3 worldVertex = _orient[convexIdx].Rotate(vertices[vertex]);
                Int128 value = ProjectRelativeRaw(
                    deltaX, deltaY, deltaZ, worldVertex, outward);
                // The deepest vertex always passes this test, so the centroid always has at least
                // one vertex.
                if (value < faceSupport - supportTolerance) continue;
                sumX += (long)_pos[convexIdx].X.Raw + worldVertex.X.Raw;
                sumY += (long)_pos[convexIdx].Y.Raw + worldVertex.Y.Raw;
                sumZ += (long)_pos[convexIdx].Z.Raw + worldVertex.Z.Raw;
                count++;
            }
            // The centroid uses 64-bit sums with division rounding toward zero, then saturates
            // each component into Int32.
            point = count > 0
                ? new FixVec3(
                    Fixed32.FromRaw(NarrowGeometryRaw(sumX / count)),
                    Fixed32.FromRaw(NarrowGeometryRaw(sumY / count)),
                    Fixed32.FromRaw(NarrowGeometryRaw(sumZ / count)))
                : _pos[convexIdx] + _orient[convexIdx].Rotate(vertices[0]);
            return true;
        }

        /// <summary>
        /// Projects (center offset + rotated vertex) onto the axis, each term shifted back to
        /// Q16.16 in Int128.
        /// </summary>
        private static Int128 ProjectRelativeRaw(
            long centerDeltaX, long centerDeltaY, long centerDeltaZ,
            FixVec3 localOffset, FixVec3 axis)
            => (((Int128)(centerDeltaX + localOffset.X.Raw) * axis.X.Raw) >> 16) +
               (((Int128)(centerDeltaY + localOffset.Y.Raw) * axis.Y.Raw) >> 16) +
               (((Int128)(centerDeltaZ + localOffset.Z.Raw) * axis.Z.Raw) >> 16);

        /// <summary>
        /// Sums the three edge terms to give the box's projected half-width.
        /// </summary>
        private static Int128 BoxProjectionRadiusRaw(
            Span<int> halfRaws, Span<FixVec3> edges, FixVec3 axis)
            => ProjectionRadiusTerm(halfRaws[0], edges[0], axis) +
               ProjectionRadiusTerm(halfRaws[1], edges[1], axis) +
               ProjectionRadiusTerm(halfRaws[2], edges[2], axis);

        // One box edge's contribution to the projected radius, in wide
        // arithmetic so the absolute value cannot overflow.
        private static Int128 ProjectionRadiusTerm(int halfRaw, FixVec3 edge, FixVec3 axis)
        {
            // The absolute value is taken in Int128 because negating the most negative 64-bit dot
            // product would overflow.
            long rawDot = FixMath.DotRaw(edge, axis);
            Int128 absoluteDot = rawDot < 0 ? -(Int128)rawDot : rawDot;
            return ((Int128)halfRaw * absoluteDot) >> 16;
        }


        /// <summary>
        /// Convenience overload that discards the GJK status.
        /// </summary>
        private bool ConfirmConvexBoxOverlap(int convexIndex, int boxIndex)
            => ConfirmConvexBoxOverlap(convexIndex, boxIndex, out _);

        private bool ConfirmConvexBoxOverlap(
            int convexIndex, int boxIndex, out GjkPenetrationStatus3D status)
        {
            // The status starts as Separated so every early return reports separation.
            status = GjkPenetrationStatus3D.Separated;
            // Work in a frame centered between the two bodies so large world
            // coordinates do not crush a small overlap at fixed-point precision.
            FixVec3 origin = ContactFrameOrigin(_pos[convexIndex], _pos[boxIndex]);
            // Both supports are built around the midpoint frame; any offset that does not fit
            // Int32 counts as no overlap.
            if (!TryRelativePoint(origin, _pos[convexIndex], out FixVec3 localConvex) ||
                !TryRelativePoint(origin, _pos[boxIndex], out FixVec3 localBox) ||
                !LocalHullSupport3D.TryCreate(
                    _hulls[_radius[convexIndex].Raw].Vertices, localConvex,
                    _orient[convexIndex], out LocalHullSupport3D convex) ||
                !TryCreateLocalBoxSupport(
                    localBox, _half[boxIndex], _orient[boxIndex],
                    out BoxSupport3D box))
                return false;

            try
            {
                // GJK classification is capped at 48 iterations.
                status = Gjk3D.ClassifyPenetration(
                    convex, box,
                    out _,
                    out _,
                    48);
                return status != GjkPenetrationStatus3D.Separated;
            }
            catch (OverflowException)
            {
                // An overflow inside GJK is treated as separation rather than propagated to the
                // caller.
                status = GjkPenetrationStatus3D.Separated;
                return false;
            }
        }

        private bool TryBuildExactConvexBoxManifold(
            int bodyA, int bodyB, int boxIndex, int convexIndex,
            out ContactManifold3D manifold)
        {
            manifold = default;
            // The box is turned into a hull topology, cached by its half extents, so the
            // convex-convex builders can run on it.
            if (!TryGetBoxHullTopology(_half[boxIndex], out BoxHullTopology3D boxTopology))
                return false;

            // The body order of the pair is kept, so the manifold normal still points from bodyA
            // to bodyB.
            bool boxIsA = boxIndex == bodyA;
            HullTopology3D topologyA = boxIsA
                ? boxTopology.Topology
                : _hulls[_radius[convexIndex].Raw];
            HullTopology3D topologyB = boxIsA
                ? _hulls[_radius[convexIndex].Raw]
                : boxTopology.Topology;

            // Only a SAT overlap continues; separation or any other result leaves the caller's
            // fallback point in place.
            ConvexSatResult3D result = ConvexSat3D.Classify(
                topologyA, _pos[bodyA], _orient[bodyA], bodyA,
                topologyB, _pos[bodyB], _orient[bodyB], bodyB,
                out ConvexSatContact3D contact);
            if (result != ConvexSatResult3D.Overlap) return false;

            ContactManifold3D hullManifold;
            // An edge axis uses the edge clipper, and box feature ids are then remapped from hull
            // numbering to box numbering.
            if (contact.AxisKind == ConvexSatAxisKind3D.Edge)
            {
                return ConvexEdgeManifold3D.TryBuild(
                           topologyA, _pos[bodyA], _orient[bodyA], bodyA,
                           topologyB, _pos[bodyB], _orient[bodyB], bodyB,
                           in contact, out hullManifold) &&
                       boxTopology.TryRemapManifold(
                           in hullManifold, boxIsA, out manifold);
            }
            bool hasFaceSeed =
                contact.AxisKind == ConvexSatAxisKind3D.FaceA ||
                contact.AxisKind == ConvexSatAxisKind3D.FaceB;
            // Any axis kind other than edge or face returns false.
            if (!hasFaceSeed) return false;

            // Reuse the convex-convex preference chain with the box as a hull.
            if (ConvexConvexManifold3D.TryBuild(
                    topologyA, _pos[bodyA], _orient[bodyA], bodyA,
                    topologyB, _pos[bodyB], _orient[bodyB], bodyB,
                    out hullManifold) &&
                IsFacePromotionCompatible(
                    in hullManifold, contact.Normal, contact.Depth, true) &&
                boxTopology.TryRemapManifold(in hullManifold, boxIsA, out manifold))
                return true;

            // && binds tighter than ||: the face-edge builder with its remap is tried first, and
            // the vertex builder with its remap only if that fails.
            return ConvexFaceEdgeManifold3D.TryBuild(
                       topologyA, _pos[bodyA], _orient[bodyA], bodyA,
                       topologyB, _pos[bodyB], _orient[bodyB], bodyB,
                       in contact, out hullManifold) &&
                   boxTopology.TryRemapManifold(
                       in hullManifold, boxIsA, out manifold)
                   ||
                   ConvexVertexManifold3D.TryBuild(
                       topologyA, _pos[bodyA], _orient[bodyA], bodyA,
                       topologyB, _pos[bodyB], _orient[bodyB], bodyB,
                       in contact, out hullManifold) &&
                   boxTopology.TryRemapManifold(
                       in hullManifold, boxIsA, out manifold);
        }

        private bool TryGetBoxHullTopology(
            FixVec3 halfExtents, out BoxHullTopology3D topology)
        {
            // Topologies are cached only when creation succeeds, so a failing half extent is tried
            // again on the next call.
            if (_boxHullTopologies.TryGetValue(halfExtents, out topology)) return true;
            if (!BoxHullTopology3D.TryCreate(halfExtents, out topology)) return false;
            _boxHullTopologies.Add(halfExtents, topology);
            return true;
        }

        private static bool TryCreateLocalBoxSupport(
            FixVec3 center, FixVec3 halfExtents, FixQuat orientation,
            out BoxSupport3D support)
        {
            // Rotate every basis edge through one helper and check that all
            // eight corners fit before exposing the support.
            if (halfExtents.X.Raw <= 0 || halfExtents.Y.Raw <= 0 ||
                halfExtents.Z.Raw <= 0 ||
                !LocalHullSupport3D.TryRotate(orientation, new FixVec3(
                        Fixed32.One, Fixed32.Zero, Fixed32.Zero), out FixVec3 axisX) ||
                !LocalHullSupport3D.TryRotate(orientation, new FixVec3(
                        Fixed32.Zero, Fixed32.One, Fixed32.Zero), out FixVec3 axisY) ||
                !LocalHullSupport3D.TryRotate(orientation, new FixVec3(
                        Fixed32.Zero, Fixed32.Zero, Fixed32.One), out FixVec3 axisZ) ||
                !CanSupportLocalBox(center, axisX, axisY, axisZ, halfExtents))
            {
                support = default;
                return false;
            }
            // All three rotations and all eight corners have been checked to fit Int32 before the
            // support is built.
            support = new BoxSupport3D(center, axisX, axisY, axisZ, halfExtents);
            return true;
        }

        private static bool CanSupportLocalBox(
            FixVec3 center, FixVec3 axisX, FixVec3 axisY, FixVec3 axisZ,
            FixVec3 halfExtents)
        {
            // Every corner center + x*hx*axisX + y*hy*axisY + z*hz*axisZ is checked, with each
            // scaled axis and each partial sum in range.
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        int scaledX = x * halfExtents.X.Raw;
                        int scaledY = y * halfExtents.Y.Raw;
                        int scaledZ = z * halfExtents.Z.Raw;
                        if (!TryScaleRaw(axisX.X.Raw, scaledX, out int xx) ||
                            !TryScaleRaw(axisX.Y.Raw, scaledX, out int xy) ||
                            !TryScaleRaw(axisX.Z.Raw, scaledX, out int xz) ||
                            !TryScaleRaw(axisY.X.Raw, scaledY, out int yx) ||
                            !TryScaleRaw(axisY.Y.Raw, scaledY, out int yy) ||
                            !TryScaleRaw(axisY.Z.Raw, scaledY, out int yz) ||
                            !TryScaleRaw(axisZ.X.Raw, scaledZ, out int zx) ||
                            !TryScaleRaw(axisZ.Y.Raw, scaledZ, out int zy) ||
                            !TryScaleRaw(axisZ.Z.Raw, scaledZ, out int zz) ||
                            !CanAddThreeRaw(center.X.Raw, xx, yx, zx) ||
                            !CanAddThreeRaw(center.Y.Raw, xy, yy, zy) ||
                            !CanAddThreeRaw(center.Z.Raw, xz, yz, zz))
                            return false;
                    }
            return true;
        }

        private static bool TryScaleRaw(int left, int right, out int result)
        {
            // Q16.16 product with a range check, as in TryMultiplyRaw.
            long scaled = ((long)left * right) >> 16;
            if (scaled < int.MinValue || scaled > int.MaxValue) { result = 0; return false; }
            result = (int)scaled; return true;
        }

        private static bool CanAddThreeRaw(long center, long first, long second, long third)
        {
            // Each partial sum is checked, so an intermediate value outside Int32 fails even if a
            // later term would bring it back.
            long x = center + first;
            if (x < int.MinValue || x > int.MaxValue) return false;
            x += second;
            if (x < int.MinValue || x > int.MaxValue) return false;
            x += third;
            return x >= int.MinValue && x <= int.MaxValue;
        }

        /// <summary>Capsule axis in world space: the body's local Y spans -half.Y..+half.Y.</summary>
        private void CapsuleSegment(int idx, out FixVec3 p0, out FixVec3 p1)
        {
            // The local Y half length, rotated into the world, gives the offset from the center to
            // each end of the segment.
            FixVec3 axis = _orient[idx].Rotate(new FixVec3(Fixed32.Zero, _half[idx].Y, Fixed32.Zero));
            p0 = _pos[idx] - axis;
            p1 = _pos[idx] + axis;
        }

        // Keep a derived normal when it is within the unit band; otherwise
        // renormalize the raw direction, falling back to +Y.
        private static FixVec3 CanonicalizeDerivedContactNormal(
            FixVec3 derived, FixVec3 direction)
        {
            // A normal already in the unit band is kept; otherwise the raw direction is
            // normalized, and a degenerate direction falls back to +Y.
            if (IsSnapshotWarmNormal(derived)) return derived;
            if (!RayCast3D.TryNormalizeDirection(direction, out FixVec3 canonical))
                return new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero);
            return canonical;
        }

        private bool CollideCapsuleSphere(int capIdx, int sphIdx,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point)
        {
            normal = default; penetration = default; point = default;
            CapsuleSegment(capIdx, out FixVec3 a, out FixVec3 b);
            FixVec3 c = _pos[sphIdx];
            // The closest point on the capsule axis to the sphere center reduces the test to
            // sphere against sphere.
            FixVec3 closest = ClosestPoint3D.OnSegment(c, a, b);
            FixVec3 delta = c - closest;
            Fixed32 sum = _radius[capIdx] + _radius[sphIdx];
            Fixed32 distSq = delta.LengthSquared;
            // Touching exactly at the radius sum counts as contact: radii 0.5 and 0.3 at distance
            // 0.6 give penetration 0.2.
            if (distSq.Raw > (sum * sum).Raw) return false;
            Fixed32 dist = Fixed32.Sqrt(distSq);
            // The normal points from the capsule axis toward the sphere center.
            if (dist.Raw > 0)
            {
                normal = CanonicalizeDerivedContactNormal(
                    new FixVec3(delta.X / dist, delta.Y / dist, delta.Z / dist),
                    delta);
                penetration = sum - dist;
            }
            else
            {
                // When the center lies on the axis there is no direction, so +Y is used with the
                // full radius sum as penetration.
                normal = new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero);
                penetration = sum;
            }
            // The contact point is on the capsule surface along the normal.
            point = closest + normal * _radius[capIdx];
            return true;
        }

        private bool CollideCapsuleCapsule(int i, int j,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point)
        {
            normal = default; penetration = default; point = default;
            CapsuleSegment(i, out FixVec3 a0, out FixVec3 a1);
            CapsuleSegment(j, out FixVec3 b0, out FixVec3 b1);
            // The two closest points between the axes reduce the test to sphere against sphere;
            // the normal points from capsule i toward capsule j.
            ClosestPoint3D.BetweenSegments(a0, a1, b0, b1, out FixVec3 c1, out FixVec3 c2);
            FixVec3 delta = (c2 - c1);
            Fixed32 sum = _radius[i] + _radius[j];
            Fixed32 distSq = delta.LengthSquared;
            if (distSq.Raw > (sum * sum).Raw) return false;
            Fixed32 dist = Fixed32.Sqrt(distSq);
            if (dist.Raw > 0)
            {
                normal = CanonicalizeDerivedContactNormal(
                    new FixVec3(delta.X / dist, delta.Y / dist, delta.Z / dist),
                    delta);
                penetration = sum - dist;
            }
            else
            {
                normal = new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero);
                penetration = sum;
            }
            // The contact point is on capsule i's surface.
            point = c1 + normal * _radius[i];
            return true;
        }

        private unsafe bool CollideCapsuleBox(int capIdx, int boxIdx,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point)
        {
            normal = default; penetration = default; point = default;
            FixQuat bq = _orient[boxIdx];
            FixVec3 bp = _pos[boxIdx];
            FixVec3 bh = _half[boxIdx];
            // Only the box's three face axes are tested, with the capsule projected through its
            // support function.
            FixVec3 xA = bq.Rotate(new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero));
            FixVec3 xB = bq.Rotate(new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero));
            FixVec3 xC = bq.Rotate(new FixVec3(Fixed32.Zero, Fixed32.Zero, Fixed32.One));
            Span<FixVec3> edges = stackalloc FixVec3[3] { xA, xB, xC };
            Span<Fixed32> he = stackalloc Fixed32[3] { bh.X, bh.Y, bh.Z };

            CapsuleSegment(capIdx, out FixVec3 a, out FixVec3 b);
            CapsuleSupport3D capsule = new CapsuleSupport3D(a, b, _radius[capIdx]);

            bool found = false;
            Fixed32 bestOverlap = Fixed32.Zero;
            FixVec3 bestAxis = default;

            for (int axis = 0; axis < 3; axis++)
            {
                FixVec3 C = edges[axis];
                Fixed32 cc = bp.Dot(C);
                Fixed32 bMin = cc - he[axis];
                Fixed32 bMax = cc + he[axis];

                // Capsule extent on this axis comes from its support points in both directions.
                Fixed32 capMax = capsule.Support(C).Dot(C);
                Fixed32 capMin = capsule.Support(-C).Dot(C);

                bool separated = capMin.Raw > bMax.Raw || bMin.Raw > capMax.Raw;
                if (separated) return false;

                // The smaller push-out decides the contact axis for this face axis.
                Fixed32 positiveOverlap = bMax - capMin;
                Fixed32 negativeOverlap = capMax - bMin;
                Fixed32 contactOverlap = Fixed32.Min(positiveOverlap, negativeOverlap);
                FixVec3 contactAxis = positiveOverlap.Raw < negativeOverlap.Raw ? C : -C;
                if (!found || contactOverlap.Raw < bestOverlap.Raw)
                {
                    bestOverlap = contactOverlap;
                    bestAxis = contactAxis;
                    found = true;
                }
            }

            // The axis with the least overlap wins; zero overlap is not a contact.
            if (!found || bestOverlap.Raw <= 0) return false;
            normal = bestAxis;
            penetration = bestOverlap;
            // The contact point is the capsule's support point opposite the normal.
            point = capsule.Support(-bestAxis);
            return true;
        }

        private static bool CanInflateLocalSphere(FixVec3 center, Fixed32 radius)
        {
            // Reports whether the center stays within Int32 after being moved by twice the radius
            // on every axis; a non-positive radius fails.
            if (radius.Raw <= 0) return false;
            long twiceRadius = (long)radius.Raw * 2L;
            return center.X.Raw - twiceRadius >= int.MinValue &&
                   center.X.Raw + twiceRadius <= int.MaxValue &&
                   center.Y.Raw - twiceRadius >= int.MinValue &&
                   center.Y.Raw + twiceRadius <= int.MaxValue &&
                   center.Z.Raw - twiceRadius >= int.MinValue &&
                   center.Z.Raw + twiceRadius <= int.MaxValue;
        }

        private static bool TryOffsetPoint(
            FixVec3 center, FixVec3 offset, bool subtract, out FixVec3 point)
        {
            // Adds or subtracts the offset in 64 bits and fails if any component leaves Int32.
            long sign = subtract ? -1L : 1L;
            long x = center.X.Raw + sign * (long)offset.X.Raw;
            long y = center.Y.Raw + sign * (long)offset.Y.Raw;
            long z = center.Z.Raw + sign * (long)offset.Z.Raw;
            if (x < int.MinValue || x > int.MaxValue ||
                y < int.MinValue || y > int.MaxValue ||
                z < int.MinValue || z > int.MaxValue)
            {
                point = default;
                return false;
            }
            point = new FixVec3(Fixed32.FromRaw((int)x),
                Fixed32.FromRaw((int)y), Fixed32.FromRaw((int)z));
            return true;
        }

        // Per-axis midpoint of two positions, chosen so both offsets from it
        // stay representable.
        private static FixVec3 ContactFrameOrigin(FixVec3 left, FixVec3 right)
            => new(Fixed32.FromRaw(ContactFrameOriginRaw(left.X.Raw, right.X.Raw)),
                   Fixed32.FromRaw(ContactFrameOriginRaw(left.Y.Raw, right.Y.Raw)),
                   Fixed32.FromRaw(ContactFrameOriginRaw(left.Z.Raw, right.Z.Raw)));

        // Select between floor and floor+/-1 of the midpoint so that the
        // two signed steps are independently representable in Int32.
        private static int ContactFrameOriginRaw(int left, int right)
        {
            // The arithmetic shift rounds toward negative infinity. Example: int.MaxValue and
            // int.MinValue give midpoint -1, whose left difference 2^31 does not fit, so the
            // midpoint becomes 0 and both differences fit.
            long midpoint = ((long)left + right) >> 1;
            long leftDifference = left - midpoint;
            long rightDifference = right - midpoint;
            if (leftDifference > int.MaxValue || rightDifference > int.MaxValue)
                midpoint++;
            else if (leftDifference < int.MinValue || rightDifference < int.MinValue)
                midpoint--;
            return (int)midpoint;
        }

        private static FixVec3 DirectionWide(FixVec3 from, FixVec3 to)
        {
            // Unit direction from 'from' to 'to', computed by a wide division by the raw distance;
            // equal points give the zero vector.
            long distance = FixMath.DistanceRaw(from, to);
            if (distance == 0L) return FixVec3.Zero;
            long dx = (long)to.X.Raw - from.X.Raw;
            long dy = (long)to.Y.Raw - from.Y.Raw;
            long dz = (long)to.Z.Raw - from.Z.Raw;
            return new FixVec3(Fixed32.FromRaw((int)((dx << 16) / distance)),
                               Fixed32.FromRaw((int)((dy << 16) / distance)),
                               Fixed32.FromRaw((int)((dz << 16) / distance)));
        }

        private static bool TryRelativePoint(
            FixVec3 origin,
            FixVec3 worldPoint,
            out FixVec3 relative)
        {
            // Subtracts the origin in 64 bits and fails if any component leaves Int32.
            long x = (long)worldPoint.X.Raw - origin.X.Raw;
            long y = (long)worldPoint.Y.Raw - origin.Y.Raw;
            long z = (long)worldPoint.Z.Raw - origin.Z.Raw;
            if (x < int.MinValue || x > int.MaxValue ||
                y < int.MinValue || y > int.MaxValue ||
                z < int.MinValue || z > int.MaxValue)
            {
                relative = default;
                return false;
            }
            relative = new FixVec3(
                Fixed32.FromRaw((int)x),
                Fixed32.FromRaw((int)y),
                Fixed32.FromRaw((int)z));
            return true;
        }

        private static bool TryTranslatePoint(
            FixVec3 origin,
            FixVec3 localPoint,
            out FixVec3 worldPoint)
        {
            // Adds the origin back in 64 bits and fails if any component leaves Int32.
            long x = (long)origin.X.Raw + localPoint.X.Raw;
            long y = (long)origin.Y.Raw + localPoint.Y.Raw;
            long z = (long)origin.Z.Raw + localPoint.Z.Raw;
            if (x < int.MinValue || x > int.MaxValue ||
                y < int.MinValue || y > int.MaxValue ||
                z < int.MinValue || z > int.MaxValue)
            {
                worldPoint = default;
                return false;
            }
            worldPoint = new FixVec3(
                Fixed32.FromRaw((int)x),
                Fixed32.FromRaw((int)y),
                Fixed32.FromRaw((int)z));
            return true;
        }

        /// <summary>
        /// Sphere vs sphere. Normal points from A to B, matching the contract
        /// of every other narrowphase routine.
        /// </summary>
        private static bool CollideSphereSphere(
            FixVec3 pa, Fixed32 ra, FixVec3 pb, Fixed32 rb,
            out FixVec3 n, out Fixed32 pen, out FixVec3 point)
        {
            FixVec3 diff = pb - pa;
            Fixed32 sum = ra + rb;
            Fixed32 distSq = diff.LengthSquared;
            // Touching exactly at the radius sum counts as contact.
            if (distSq > sum * sum)
            {
                n = default; pen = default; point = default;
                return false;
            }

            Fixed32 dist = Fixed32.Sqrt(distSq);
            if (dist.Raw > 0)
            {
                // The normal points from A's center toward B's center.
                n = CanonicalizeDerivedContactNormal(
                    new FixVec3(diff.X / dist, diff.Y / dist, diff.Z / dist),
                    diff);
                pen = sum - dist;
            }
            else
            {
                // Exactly coincident centers have no direction. Any valid unit
                // normal is fine; pick a fixed one and assume the penetration.
                n = new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero);
                pen = sum;
            }

            // The deepest point on A along the normal.
            point = pa + n * ra;
            return true;
        }

        /// <summary>
        /// Box vs box via SAT. The contact point is the midpoint of the two
        /// centers.
        /// </summary>
        private static bool CollideBoxBox(
            FixVec3 pa, FixVec3 ha, FixQuat oa,
            FixVec3 pb, FixVec3 hb, FixQuat ob,
            out FixVec3 n, out Fixed32 pen, out FixVec3 point)
        {
            // The SAT test gives the normal and depth; the point is only an approximation, the
            // midpoint of the two centers.
            if (!Sat3D.ObbContact(pa, ha, oa, pb, hb, ob, out n, out pen))
            { point = default; return false; }
            // Wide arithmetic avoids overflow before the midpoint's halving.
            point = MidpointWide(pa, pb);
            return true;
        }

        /// <summary>
        /// Sums in 64 bits before halving: raw values 2^30 and 2^30 give 2^30 instead of an
        /// overflowed negative.
        /// </summary>
        private static FixVec3 MidpointWide(FixVec3 left, FixVec3 right)
            => new(Fixed32.FromRaw((int)(((long)left.X.Raw + right.X.Raw) >> 1)),
                   Fixed32.FromRaw((int)(((long)left.Y.Raw + right.Y.Raw) >> 1)),
                   Fixed32.FromRaw((int)(((long)left.Z.Raw + right.Z.Raw) >> 1)));

        /// <summary>
        /// Sphere vs box. Transforms the sphere center into the box's local
        /// space, clamps it to the box, and isolates whether it sits outside,
        /// inside, or directly on a face.
        /// </summary>
        private static bool CollideSphereBox(FixVec3 c, Fixed32 r,
            FixVec3 bp, FixVec3 bh, FixQuat bo,
            out FixVec3 n, out Fixed32 pen, out FixVec3 point)
        {
            // The conjugate inverts the orientation for a unit quaternion, moving the sphere
            // center into box space.
            FixQuat inverse = new FixQuat(-bo.X, -bo.Y, -bo.Z, bo.W);
            FixVec3 local = inverse.Rotate(c - bp);
            FixVec3 cl = new FixVec3(
                Fixed32.Clamp(local.X, -bh.X, bh.X),
                Fixed32.Clamp(local.Y, -bh.Y, bh.Y),
                Fixed32.Clamp(local.Z, -bh.Z, bh.Z));

            FixVec3 closest = bp + bo.Rotate(cl);
            // The normal runs from the sphere center toward the closest box point, so it points
            // from the sphere (A) to the box (B).
            FixVec3 delta = closest - c;
            Fixed32 distSq = delta.LengthSquared;

            // A nonzero distance means the center is outside the box or on its surface.
            if (distSq.Raw > 0)
            {
                // Sphere center is outside (or on the surface of) the box.
                if (distSq > r * r)
                {
                    n = default; pen = default; point = default;
                    return false;
                }

                Fixed32 dist = Fixed32.Sqrt(distSq);
                // Penetration is the radius minus the distance to the closest point.
                n = new FixVec3(delta.X / dist, delta.Y / dist, delta.Z / dist);
                pen = r - dist;
                point = closest;
                return true;
            }

            // Sphere center is inside the box. Push along whichever face is nearest.
            FixVec3 fromCenter = c - bp;
            Fixed32 dx = bh.X - Fixed32.Abs(fromCenter.X);
            Fixed32 dy = bh.Y - Fixed32.Abs(fromCenter.Y);
            Fixed32 dz = bh.Z - Fixed32.Abs(fromCenter.Z);

            // Inside the box, the face with the least clearance is chosen; on a tie X is
            // preferred, then Y.
            if (dx <= dy && dx <= dz)
            {
                // The normal points inward along the axis of the center's side: a center on the -X
                // side gives +X, matching the sphere-to-box direction of the outside case.
                // Penetration is the clearance plus the radius.
                n = new FixVec3(fromCenter.X.Raw < 0 ? Fixed32.One : -Fixed32.One,
                                Fixed32.Zero, Fixed32.Zero);
                pen = dx + r;
            }
            else if (dy <= dx && dy <= dz)
            {
                n = new FixVec3(Fixed32.Zero, fromCenter.Y.Raw < 0 ? Fixed32.One : -Fixed32.One,
                                Fixed32.Zero);
                pen = dy + r;
            }
            else
            {
                n = new FixVec3(Fixed32.Zero, Fixed32.Zero,
                                fromCenter.Z.Raw < 0 ? Fixed32.One : -Fixed32.One);
                pen = dz + r;
            }

            point = c;
            return true;
        }


        /// <summary>
        /// Returns the internal lists themselves, not copies, so their contents change whenever the
        /// world next changes them.
        /// </summary>
        public IReadOnlyList<ContactEvent3D> DrainContacts() => _contacts;

        public IReadOnlyList<ContactTransition3D> DrainContactTransitions() => _contactTransitions;

        void IPhysicsWorld3D.OverlapAabb(in Aabb3D area, List<BodyId3D> results, uint layerMask = uint.MaxValue)
            => OverlapAabb(in area, results, layerMask);

        /// <summary>Every body whose bounds overlap an axis-aligned area.</summary>
        public void OverlapAabb(in Aabb3D area, List<BodyId3D> results,
            uint layerMask = uint.MaxValue)
        {
            // Results are appended to the caller's list, which is not cleared first.
            _queryScratch.Clear();
            _tree.Query(in area, _queryScratch);
            // Sorting by slot index gives results in a deterministic order.
            _queryScratch.Sort();
            foreach (int i in _queryScratch)
            {
                // A body is skipped when none of its category bits are in the layer mask.
                if (!_alive[i] || (_filter[i].CategoryBits & layerMask) == 0) continue;
                // The tree stores fat AABBs, so the tight bounds are checked again.
                if (ComputeAabb(i).Overlaps(in area)) results.Add(Handle(i));
            }
        }

        /// <summary>Every body overlapping a sphere; the sphere is the sensor area.</summary>
        public void OverlapSphere(FixVec3 center, Fixed32 radius,
            List<BodyId3D> results, uint layerMask = uint.MaxValue)
        {
            // The tree query uses the sphere's bounding cube; each hit is then tested exactly.
            FixVec3 pad = new FixVec3(radius, radius, radius);
            _queryScratch.Clear();
            _tree.Query(new Aabb3D(center - pad, center + pad), _queryScratch);
            _queryScratch.Sort();
            foreach (int i in _queryScratch)
            {
                if (!_alive[i] || (_filter[i].CategoryBits & layerMask) == 0) continue;
                // Spheres and boxes use the closed-form tests; capsules and hulls go through GJK
                // with a 32-iteration cap.
                bool hit = _shape[i] == ShapeType3D.Sphere
                    ? CollideSphereSphere(center, radius, _pos[i], _radius[i],
                          out _, out _, out _)
                    : _shape[i] == ShapeType3D.Box
                        ? CollideSphereBox(center, radius, _pos[i], _half[i], _orient[i],
                              out _, out _, out _)
                        : Gjk3D.Intersect(
                              new BodySupport3D(new SphereSupport3D(center, radius)),
                              SupportFor(i), 32);
                if (hit) results.Add(Handle(i));
            }
        }

        /// <summary>Every body overlapping a world-space convex polyhedron (GJK).</summary>
        public void OverlapConvex(FixVec3[] worldVerts, List<BodyId3D> results, uint layerMask = uint.MaxValue)
        {
            // Null or empty input adds nothing.
            if (worldVerts == null || worldVerts.Length == 0) return;
            // Broad area is the polyhedron's bounding box; narrowing is GJK.
            FixVec3 min = worldVerts[0], max = worldVerts[0];
            for (int k = 1; k < worldVerts.Length; k++)
            {
                min = new FixVec3(Fixed32.Min(min.X, worldVerts[k].X),
                    Fixed32.Min(min.Y, worldVerts[k].Y), Fixed32.Min(min.Z, worldVerts[k].Z));
                max = new FixVec3(Fixed32.Max(max.X, worldVerts[k].X),
                    Fixed32.Max(max.Y, worldVerts[k].Y), Fixed32.Max(max.Z, worldVerts[k].Z));
            }
            // The polyhedron's support is built from the given world vertices, and its bounding
            // box drives the tree query.
            var hull = new HullSupport3D(worldVerts);
            _queryScratch.Clear();
            _tree.Query(new Aabb3D(min, max), _queryScratch);
            _queryScratch.Sort();
            foreach (int i in _queryScratch)
            {
                if (!_alive[i] || (_filter[i].CategoryBits & layerMask) == 0) continue;
                BodySupport3D b = SupportFor(i);
                if (Gjk3D.Intersect(hull, b, 32)) results.Add(Handle(i));
            }
        }

        private BodySupport3D SupportFor(int idx)
        {
            // Builds the GJK support for a body's current pose; any shape that is not a sphere,
            // convex or capsule is treated as a box.
            if (_shape[idx] == ShapeType3D.Sphere)
                return new BodySupport3D(new SphereSupport3D(_pos[idx], _radius[idx]));
            if (_shape[idx] == ShapeType3D.Convex)
                return new BodySupport3D(new TransformedHullSupport3D(
                    _hulls[_radius[idx].Raw].Vertices, _pos[idx], _orient[idx]));
            if (_shape[idx] == ShapeType3D.Capsule)
            {
                FixVec3 axis = _orient[idx].Rotate(new FixVec3(Fixed32.Zero, _half[idx].Y, Fixed32.Zero));
                return new BodySupport3D(new CapsuleSupport3D(_pos[idx] - axis, _pos[idx] + axis, _radius[idx]));
            }
            // The box support takes the three rotated unit axes and the half extents.
            FixQuat q = _orient[idx];
            FixVec3 xa = q.Rotate(new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero));
            FixVec3 xb = q.Rotate(new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero));
            FixVec3 xc = q.Rotate(new FixVec3(Fixed32.Zero, Fixed32.Zero, Fixed32.One));
            return new BodySupport3D(new BoxSupport3D(_pos[idx], xa, xb, xc, _half[idx]));
        }

        // AABB enclosing a ray segment: its start point and its endpoint at
        // maxParameter, with the endpoint clamped to the representable range.
        private static Aabb3D RayBox(FixVec3 origin, FixVec3 dir, Fixed32 maxParameter)
        {
            // The far end is the origin plus direction * maxParameter, saturated per axis so a
            // long ray cannot wrap around.
            FixVec3 end = new FixVec3(
                Fixed32.FromRaw(AdvanceRayRaw(origin.X.Raw, dir.X.Raw, maxParameter.Raw)),
                Fixed32.FromRaw(AdvanceRayRaw(origin.Y.Raw, dir.Y.Raw, maxParameter.Raw)),
                Fixed32.FromRaw(AdvanceRayRaw(origin.Z.Raw, dir.Z.Raw, maxParameter.Raw)));
            return new Aabb3D(
                new FixVec3(Fixed32.Min(origin.X, end.X), Fixed32.Min(origin.Y, end.Y), Fixed32.Min(origin.Z, end.Z)),
                new FixVec3(Fixed32.Max(origin.X, end.X), Fixed32.Max(origin.Y, end.Y), Fixed32.Max(origin.Z, end.Z)));
        }

        private static int AdvanceRayRaw(int origin, int direction, int distance)
        {
            // Example: origin 10, direction 1 and distance 5 (all Q16.16) reach 15; anything past
            // int.MaxValue stops at int.MaxValue.
            long result = origin + (((long)direction * distance) >> 16);
            if (result > int.MaxValue) return int.MaxValue;
            if (result < int.MinValue) return int.MinValue;
            return (int)result;
        }

        private RayHit3D RayVsBody(FixVec3 origin, FixVec3 dir, int idx)
        {
            // A convex body is ray-cast against its hull's planes.
            if (_shape[idx] == ShapeType3D.Convex)
            {
                HullTopology3D topology = _hulls[_radius[idx].Raw];
                return RayCast3D.Convex(
                    origin, dir, _pos[idx], _orient[idx], topology.Planes);
            }
            // Any other shape kind reports a miss.
            return _shape[idx] switch
            {
                ShapeType3D.Sphere => RayCast3D.Sphere(origin, dir, _pos[idx], _radius[idx]),
                ShapeType3D.Box => RayCast3D.Obb(origin, dir, _pos[idx], _orient[idx], _half[idx]),
                ShapeType3D.Capsule => RayCast3D.Capsule(origin, dir, _pos[idx], _orient[idx], _radius[idx], _half[idx].Y),
                _ => RayHit3D.Miss,
            };

        }
        #region Snapshot

        // Snapshot layout (little-endian fixed-point): body count, free count,
        // free indices, per-body state, an optional collision-filter and
        // touch-pair extension, then the warm-manifold cache.

        public void Restore(byte[] snapshot)
        {
            // Every check and every derived value is produced first; if validation throws, the
            // world is left unchanged.
            RestorePlan plan = ValidateSnapshot(snapshot);
            int prevCount = _count;
            // Capacity only ever grows, and it is at least one slot even for an empty snapshot.
            EnsureCapacity(Math.Max(1, plan.Count));
            int p = 0;
            // The header was already checked, so the unchecked ReadInt is used from here on.
            int count = ReadInt(snapshot, ref p);
            int freeCount = ReadInt(snapshot, ref p);
            // The free list is skipped here; plan.Free already holds it.
            p += freeCount * 4;
            for (int i = 0; i < count; i++)
            {
                // Raw fields come from the snapshot; inertia, filter, sensor and proxy come from
                // the plan built during validation.
                _alive[i] = snapshot[p++] != 0;
                _type[i] = (BodyType3D)snapshot[p++];
                _shape[i] = (ShapeType3D)snapshot[p++];
                _generation[i] = ReadInt(snapshot, ref p);
                _pos[i] = new FixVec3(Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)));
                _orient[i] = new FixQuat(Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)));
                _vel[i] = new FixVec3(Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)));
                _angVel[i] = new FixVec3(Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadInt(snapshot, ref p)));
                _radius[i] = Fixed32.FromRaw(ReadInt(snapshot, ref p));
                int hx = ReadInt(snapshot, ref p);
                int hy = ReadInt(snapshot, ref p);
                int hz = ReadInt(snapshot, ref p);
                // Spheres store no half extents; a live convex body recomputes them from its hull,
                // because in its record those fields carry the hull hash and vertex count.
                _half[i] = _shape[i] is ShapeType3D.Sphere
                    ? FixVec3.Zero
                    : _alive[i] && _shape[i] == ShapeType3D.Convex
                        ? HullLocalHalfExtents(_hulls[_radius[i].Raw].Vertices)
                        : new FixVec3(
                            Fixed32.FromRaw(hx),
                            Fixed32.FromRaw(hy),
                            Fixed32.FromRaw(hz));
                _invMass[i] = Fixed32.FromRaw(ReadInt(snapshot, ref p));
                _restitution[i] = Fixed32.FromRaw(ReadInt(snapshot, ref p));
                _friction[i] = Fixed32.FromRaw(ReadInt(snapshot, ref p));
                _userData[i] = ReadInt(snapshot, ref p);
                byte flags = snapshot[p++];
                _awake[i] = (flags & AwakeSnapshotFlag) != 0;
                _fixedRotation[i] = (flags & FixedRotationSnapshotFlag) != 0;
                _bullet[i] = (flags & BulletSnapshotFlag) != 0;
                // Sensor and filter come from the plan, since a legacy snapshot has no filter data
                // and gets defaults.
                _sensor[i] = plan.Sensor[i];
                _filter[i] = plan.Filter[i];
                _sleepTime[i] = Fixed32.FromRaw(ReadInt(snapshot, ref p));
                // Proxy ids refer to the plan's tree, which replaces the world's tree below.
                _proxy[i] = plan.Proxy[i];
                _invI[i] = plan.InvI[i];
                _invInertiaDiag[i] = plan.InvInertiaDiag[i];
                _worldInvI[i] = plan.WorldInvI[i];
                _aniso[i] = plan.Aniso[i];
            }
            // Slots beyond the restored count go back to generation 0, so they match a fresh slot
            // when _count grows into them again.
            for (int i = count; i < prevCount; i++) _generation[i] = 0;
            // The rebuilt tree, free list and caches replace the world's ones without copying.
            _tree = plan.Tree;
            _free = plan.Free;
            _warmManifolds = plan.Warm;
            _warmManifoldCount = plan.WarmCount;
            // The staging warm buffer must hold at least as many entries as the restored cache.
            if (_nextWarmManifolds.Length < Math.Max(16, plan.WarmCount))
                _nextWarmManifolds = new WarmManifold3D[Math.Max(16, plan.WarmCount)];
            _nextWarmManifoldCount = 0;
            _touchingPairs = plan.Touching;
            _touchingPairCount = plan.TouchingCount;
            _nextTouchingPairs = plan.NextTouching;
            _nextTouchingPairCount = 0;
            _count = plan.Count;
            _contacts.Clear();
            _contactTransitions.Clear();
            _queryScratch.Clear();
            // The pair cache is cleared, so the next BuildPairs does a full scan against the new
            // tree.
            InvalidatePairCache();
            LastBroadphaseQueryCount = 0;
            LastBroadphaseRefreshCount = 0;
            // Per-step solver state is reset, so nothing from before the restore reaches the next
            // solve.
            _activeContactCount = 0; _pendingManifoldCount = 0;
        }

        private RestorePlan ValidateSnapshot(byte[] snapshot)
        {
            // Validation only reads the snapshot and the world's hull registry and settings; all
            // results go into the plan.
            if (snapshot == null) throw new ArgumentNullException(nameof(snapshot));
            int p = 0;
            int count = ReadSnapshotInt(snapshot, ref p);
            int freeCount = ReadSnapshotInt(snapshot, ref p);
            // Counts are checked before any size arithmetic, and that arithmetic is done in 64
            // bits.
            if (count < 0 || count > MaxSnapshotBodies)
                throw SnapshotError($"Body count {count} is outside the supported snapshot range.");
            if (freeCount < 0 || freeCount > count)
                throw SnapshotError($"Free-body count {freeCount} is invalid for {count} body slots.");
            // Header (8 bytes), free list, all body records, and the following int (warm count or
            // extension marker) must all be present; this also lets the body loop read its bytes
            // directly.
            if (8L + freeCount * 4L + count * (long)SnapshotBodyBytes + 4L > snapshot.Length)
                throw SnapshotError("Snapshot is truncated for its declared body/free counts.");

            var plan = new RestorePlan(count, freeCount);
            bool[] listed = new bool[count];
            // Free indexes must be in range and distinct; the unsigned comparison also rejects
            // negatives.
            for (int n = 0; n < freeCount; n++)
            {
                int i = ReadSnapshotInt(snapshot, ref p);
                if ((uint)i >= (uint)count || listed[i])
                    throw SnapshotError("Snapshot free list contains an out-of-range or duplicate body index.");
                listed[i] = true; plan.Free.Add(i);
            }

            for (int i = 0; i < count; i++)
            {
                // Reads the three leading bytes and the flag byte, which sits 5 bytes before the
                // end of the 96-byte record.
                byte alive = snapshot[p], typeRaw = snapshot[p + 1], shapeRaw = snapshot[p + 2];
                byte flags = snapshot[p + SnapshotBodyBytes - 5];
                if (alive > 1 || (flags & ~KnownSnapshotBodyFlags) != 0)
                    throw SnapshotError("Snapshot contains an invalid body state flag.");
                // Body type must be 0 to 2 and shape must not exceed Capsule's value.
                if (typeRaw > 2 || shapeRaw > (int)ShapeType3D.Capsule)
                    throw SnapshotError("Snapshot contains an unknown body or shape type.");
                bool isAlive = alive != 0;
                var type = (BodyType3D)typeRaw;
                var shape = (ShapeType3D)shapeRaw;
                int q = p + 3;
                int generation = ReadSnapshotInt(snapshot, ref q);
                plan.Alive[i] = isAlive; plan.Generation[i] = generation; plan.Shape[i] = shape;
                plan.Sensor[i] = (flags & SensorSnapshotFlag) != 0;
                // Live slots and free-list entries must be exact complements: each dead slot
                // listed, no live slot listed.
                if (isAlive == listed[i])
                    throw SnapshotError("Snapshot free list does not exactly match its dead body slots.");
                if (isAlive && shapeRaw == (int)ShapeType3D.Convex)
                {
                    // Offset 59 is the radius field, which for a convex body holds its hull index;
                    // the next three ints, the half-extent fields, hold the hull's 64-bit content
                    // hash and vertex count.
                    q = p + 59;
                    int topologyIndex = ReadSnapshotInt(snapshot, ref q);
                    // The index must name a registered hull with at least four planes.
                    if ((uint)topologyIndex >= (uint)_hulls.Count ||
                        _hulls[topologyIndex].Planes.Length < 4)
                        throw SnapshotError("Snapshot references a convex hull absent from this world topology.");
                    // The hash is rebuilt from two ints, low half first.
                    ulong hash = unchecked((uint)ReadSnapshotInt(snapshot, ref q)) |
                                 ((ulong)unchecked((uint)ReadSnapshotInt(snapshot, ref q)) << 32);
                    int vertexCount = ReadSnapshotInt(snapshot, ref q);
                    HullTopology3D wanted = _hulls[topologyIndex];
                    // A hash and vertex count that differ from the hull at that index mean the
                    // snapshot came from a different hull registry.
                    if (hash != wanted.ContentHash || vertexCount != wanted.Vertices.Length)
                        throw SnapshotError("Snapshot convex topology does not match this world's hull registry.");
                    plan.HullIndex[i] = topologyIndex;
                }

                // Starts again at the generation field to read the position and orientation that
                // follow it.
                q = p + 3; ReadSnapshotInt(snapshot, ref q);
                FixVec3 position = new FixVec3(Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)),
                    Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)), Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)));
                FixQuat orientation = new FixQuat(Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)),
                    Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)), Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)),
                    Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q)));
                // Skips the linear and angular velocity, three ints each.
                q += 24; // velocities are written by Restore but not part of this preflight.
                Fixed32 radius = Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q));
                int hx = ReadSnapshotInt(snapshot, ref q), hy = ReadSnapshotInt(snapshot, ref q), hz = ReadSnapshotInt(snapshot, ref q);
                // Half extents follow the same rules Restore applies.
                FixVec3 half = shape is ShapeType3D.Sphere ? FixVec3.Zero :
                    isAlive && shape == ShapeType3D.Convex ? HullLocalHalfExtents(_hulls[radius.Raw].Vertices) :
                    new FixVec3(Fixed32.FromRaw(hx), Fixed32.FromRaw(hy), Fixed32.FromRaw(hz));
                Fixed32 invMass = Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref q));
                // Skips restitution and friction.
                q += 8; // material fields do not affect derived state.
                // Inverse mass must be non-negative, and only dynamic bodies may have a nonzero
                // value.
                if (invMass.Raw < 0 || (type != BodyType3D.Dynamic && invMass.Raw != 0))
                    throw SnapshotError("Snapshot contains an invalid inverse mass.");
                // A sphere record stores its scalar inverse inertia in the half-extent X field.
                Fixed32 sphereInvI = Fixed32.FromRaw(hx);
                // A sphere's inertia must be non-negative with Y and Z zero; it must be zero for
                // non-dynamic or massless bodies and nonzero for a dynamic body with mass.
                if (shape == ShapeType3D.Sphere &&
                    (hx < 0 || hy != 0 || hz != 0 ||
                        (type != BodyType3D.Dynamic && hx != 0) ||
                        (invMass.Raw == 0 && hx != 0) ||
                        (type == BodyType3D.Dynamic && invMass.Raw > 0 && hx == 0)))
                    throw SnapshotError("Snapshot contains an invalid sphere inertia payload.");
                // Non-sphere inertia is not read from the snapshot; CanonicalInverseInertia gives
                // the same value CreateBody stores.
                Fixed32 invI = CanonicalInverseInertia(shape, type, invMass, sphereInvI);
                // FixedRotation is a per-body switch, not canonical material
                // data; apply it to the effective inertia as CreateBody does.
                Fixed32 effectiveInvI = (flags & FixedRotationSnapshotFlag) != 0
                    ? Fixed32.Zero : invI;
                // The tensor diagonal and aniso flag come from the same function CreateBody uses,
                // fed from the record's shape, mass and half extents.
                ComputeInertiaState(
                    shape,
                    invMass,
                    effectiveInvI,
                    half,
                    out plan.InvInertiaDiag[i],
                    out plan.Aniso[i]);
                plan.InvI[i] = invI;
                // The world tensor is built from the stored orientation for bodies using the
                // tensor path.
                plan.WorldInvI[i] = plan.Aniso[i]
                    ? InertiaTensor3D.WorldInverse(orientation, plan.InvInertiaDiag[i])
                    : default;
                // Only live bodies get a proxy in the plan's tree; their bounds come from the
                // stored pose.
                if (isAlive)
                {
                    Aabb3D bounds = ComputeAabbForState(shape, position, orientation, radius, half);
                    plan.Proxy[i] = plan.Tree.CreateProxy(in bounds, i);
                }
                // Moves to the next 96-byte record, whatever fields were read above.
                p += SnapshotBodyBytes;
            }
            // Either the extension marker or a legacy warm-manifold count.
            int countOrMagic = ReadSnapshotInt(snapshot, ref p);
            int warmCount;
            if (countOrMagic == SnapshotFilterExtensionMagic)
            {
                // The extension holds 12 bytes of filter per body, then the touch count and the
                // warm count.
                if (p + (long)count * 12L + 4L + 4L > snapshot.Length)
                    throw SnapshotError("Snapshot is truncated in its collision-filter extension.");
                for (int i = 0; i < count; i++)
                {
                    uint category = unchecked((uint)ReadSnapshotInt(snapshot, ref p));
                    uint mask = unchecked((uint)ReadSnapshotInt(snapshot, ref p));
                    int group = ReadSnapshotInt(snapshot, ref p);
                    plan.Filter[i] = new CollisionFilter(category, mask, group);
                }
                // The touch count must be in range before it is used to size arrays.
                int touchCount = ReadSnapshotInt(snapshot, ref p);
                if (touchCount < 0 || touchCount > MaxSnapshotTouchPairs)
                    throw SnapshotError($"Touch-pair count {touchCount} is outside the supported snapshot range.");
                // Every touch entry and the final warm count must fit in the remaining bytes.
                if (p + (long)touchCount * SnapshotTouchEntryBytes + 4L > snapshot.Length)
                    throw SnapshotError("Snapshot is truncated in its exact touch-pair history.");
                // Both touch buffers get at least 16 entries, and enough for the restored list.
                plan.Touching = new TouchPair3D[Math.Max(16, touchCount)];
                plan.NextTouching = new TouchPair3D[Math.Max(16, touchCount)];
                plan.TouchingCount = touchCount;
                // Keys must strictly increase, which gives the sorted, duplicate-free order
                // PublishContactEvents' merge needs.
                long previousTouch = long.MinValue;
                for (int i = 0; i < touchCount; i++)
                {
                    int a = ReadSnapshotInt(snapshot, ref p), b = ReadSnapshotInt(snapshot, ref p);
                    int generationA = ReadSnapshotInt(snapshot, ref p), generationB = ReadSnapshotInt(snapshot, ref p);
                    FixVec3 normal = new FixVec3(Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)),
                        Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)),
                        Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)));
                    int penetration = ReadSnapshotInt(snapshot, ref p);
                    int points = ReadSnapshotInt(snapshot, ref p);
                    int sensor = ReadSnapshotInt(snapshot, ref p);
                    // Indexes must be in range with a < b, the canonical pair order; the touch
                    // pairs may name slots that are now dead.
                    if ((uint)a >= (uint)count || (uint)b >= (uint)count || a >= b)
                        throw SnapshotError("Snapshot contains an invalid exact touch-pair body identity.");
                    long key = PairKey(a, b);
                    if (key <= previousTouch)
                        throw SnapshotError("Snapshot touch pairs are not in unique canonical pair order.");
                    previousTouch = key;
                    // Normal in the unit band, non-negative penetration, one to four points, and a
                    // sensor value of exactly 0 or 1.
                    if (!IsSnapshotWarmNormal(normal) || penetration < 0 ||
                        points is < 1 or > 4 ||
                        sensor is not 0 and not 1)
                        throw SnapshotError("Snapshot contains invalid exact touch-pair contact metadata.");
                    plan.Touching[i] = new TouchPair3D(a, b, generationA, generationB, normal,
                        Fixed32.FromRaw(penetration), points, sensor != 0);
                }
                warmCount = ReadSnapshotInt(snapshot, ref p);
            }
            else
            {
                // Legacy layout: the int was the warm count, and every body gets the default
                // filter.
                warmCount = countOrMagic;
                for (int i = 0; i < count; i++)
                {
                    // The legacy layout has no sensor support, so a sensor flag there is rejected.
                    if (plan.Sensor[i]) throw SnapshotError("A legacy snapshot cannot contain a sensor body flag.");
                    plan.Filter[i] = CollisionFilter.Default;
                }
                plan.Touching = new TouchPair3D[16];
                plan.NextTouching = new TouchPair3D[16];
            }
            // The warm count is checked against its cap before any sizing.
            if (warmCount < 0 || warmCount > MaxSnapshotWarmManifolds)
                throw SnapshotError($"Warm-manifold count {warmCount} is outside the supported snapshot range.");
            // A world with warm starting off accepts only an empty warm cache.
            if (!WarmStarting && warmCount != 0)
                throw SnapshotError("Snapshot warm-start history does not match this world's disabled warm-start configuration.");
            // The warm entries must fill the rest of the snapshot exactly; fewer bytes means
            // truncation, more means trailing data.
            long remaining = snapshot.Length - (long)p;
            long expected = (long)warmCount * SnapshotWarmEntryBytes;
            if (expected != remaining)
                throw remaining < expected
                    ? SnapshotError("Snapshot is truncated in its warm-manifold cache.")
                    : SnapshotError("Snapshot contains trailing bytes.");

            // The warm buffer gets at least 16 entries.
            plan.Warm = new WarmManifold3D[Math.Max(16, warmCount)];
            plan.WarmCount = warmCount;
            long previous = long.MinValue;
            for (int m = 0; m < warmCount; m++)
            {
                int a = ReadSnapshotInt(snapshot, ref p), b = ReadSnapshotInt(snapshot, ref p);
                int generationA = ReadSnapshotInt(snapshot, ref p), generationB = ReadSnapshotInt(snapshot, ref p);
                // Both bodies must be live, non-sensor, allowed by their filters, a
                // persistent-manifold shape pair, and at the stored generations.
                if ((uint)a >= (uint)count || (uint)b >= (uint)count || a >= b ||
                    !plan.Alive[a] || !plan.Alive[b] ||
                    plan.Sensor[a] || plan.Sensor[b] ||
                    !plan.Filter[a].ShouldCollide(plan.Filter[b]) ||
                    !SupportsPersistentManifold(plan.Shape[a], plan.Shape[b]) ||
                    generationA != plan.Generation[a] || generationB != plan.Generation[b])
                    throw SnapshotError("Snapshot contains an invalid warm-manifold body identity.");
                long key = PairKey(a, b);
                // Strictly increasing keys keep the cache sorted and duplicate-free, which
                // FindWarmManifold's binary search needs.
                if (key <= previous)
                    throw SnapshotError("Snapshot warm manifolds are not in unique canonical pair order.");
                previous = key;
                FixVec3 normal = new FixVec3(Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)),
                    Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)));
                if (!IsSnapshotWarmNormal(normal))
                    throw SnapshotError("Snapshot contains an invalid warm-manifold normal.");
                int points = ReadSnapshotInt(snapshot, ref p);
                // Four slots are stored, but a convex-sphere entry must use exactly one and a
                // convex-capsule entry at most two.
                if (points is < 1 or > 4 ||
                    (IsConvexSpherePair(plan.Shape[a], plan.Shape[b]) &&
                        points != 1) ||
                    (IsConvexCapsulePair(plan.Shape[a], plan.Shape[b]) &&
                        points > 2))
                    throw SnapshotError("Snapshot contains an invalid warm-manifold point count.");
                var manifold = new WarmManifold3D(a, b, generationA, generationB, normal);
                uint previousFeature = 0;
                // All four slots are always read so the read position advances by the fixed 112
                // bytes.
                for (int i = 0; i < 4; i++)
                {
                    uint feature = unchecked((uint)ReadSnapshotInt(snapshot, ref p));
                    int normalImpulse = ReadSnapshotInt(snapshot, ref p);
                    FixVec3 tangent = new FixVec3(Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)),
                        Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)),
                        Fixed32.FromRaw(ReadSnapshotInt(snapshot, ref p)));
                    if (i < points)
                    {
                        // A used point needs a nonzero id with bits 24-31 clear, tokens valid for
                        // both shapes, strictly increasing ids, a non-negative normal impulse, and
                        // a zero tangent when the normal impulse is zero, matching what
                        // ApplyWarmStart keeps.
                        if (feature == 0 || (feature & 0xFF000000u) != 0 ||
                            !IsSnapshotWarmFeature(plan, a, b, feature) ||
                            feature <= previousFeature || normalImpulse < 0 ||
                            (normalImpulse == 0 && !tangent.Equals(FixVec3.Zero)))
                            throw SnapshotError("Snapshot contains an invalid warm-manifold point.");
                        previousFeature = feature;
                        manifold.Add(new WarmPoint3D(feature,
                            Fixed32.FromRaw(normalImpulse), tangent));
                    }
                    else if (feature != 0 || normalImpulse != 0 ||
                        !tangent.Equals(FixVec3.Zero))
                    {
                        // Unused slots must be all zero, so each cache has exactly one valid byte
                        // form.
                        throw SnapshotError("Snapshot warm-manifold padding is not canonical.");
                    }
                }
                // Convex-capsule entries are also checked as a whole point set.
                if (IsConvexCapsulePair(plan.Shape[a], plan.Shape[b]) &&
                    !IsSnapshotConvexCapsulePointSet(plan, a, b, in manifold))
                    throw SnapshotError("Snapshot contains an invalid convex-capsule point feature set.");
                plan.Warm[m] = manifold;
            }
            return plan;
        }

        // Unit accumulation and orientation normalization may end just outside
        // the nominal sphere even when this world created the normal. This
        // symmetric absolute band accepts those roundoffs and rejects
        // arbitrary vectors.
        private static bool IsSnapshotWarmNormal(FixVec3 normal)
        {
            // Tolerance of 64 raw units on the length, one 1024th of one: raw length 65536 passes
            // and 65700 fails because it exceeds 65600.
            const int radiusTolerance = 64; // 2^-10 of one.
            int one = Fixed32.One.Raw;
            Int128 lengthSquared = (Int128)normal.X.Raw * normal.X.Raw +
                (Int128)normal.Y.Raw * normal.Y.Raw +
                (Int128)normal.Z.Raw * normal.Z.Raw;
            // Both bounds are squared in Int128, so the length is compared without a square root.
            Int128 minimum = (Int128)(one - radiusTolerance) * (one - radiusTolerance);
            Int128 maximum = (Int128)(one + radiusTolerance) * (one + radiusTolerance);
            return lengthSquared >= minimum && lengthSquared <= maximum;
        }

        // Q16.16 tangent component: the value minus its part along the normal,
        // failing when either step leaves the Int32 range.
        private static bool TryProjectSnapshotTangentComponent(
            int tangentRaw, int normalRaw, int tangentDotRaw,
            out int projectedRaw)
        {
            // Computes tangent - normal * dot for one component, checking the scaled normal and
            // the result separately.
            long normalScaled = (long)normalRaw * tangentDotRaw >> 16;
            long projected = (long)tangentRaw - normalScaled;
            if (normalScaled is < int.MinValue or > int.MaxValue ||
                projected is < int.MinValue or > int.MaxValue)
            {
                projectedRaw = 0;
                return false;
            }

            projectedRaw = (int)projected;
            return true;
        }

        private static int ReadSnapshotInt(byte[] snapshot, ref int p)
        {
            // Checks that four bytes remain before every read, so a malformed length throws
            // InvalidDataException instead of IndexOutOfRangeException.
            if (p < 0 || p > snapshot.Length - 4)
                throw SnapshotError("Snapshot ended while reading an integer field.");
            return ReadInt(snapshot, ref p);
        }

        /// <summary>
        /// Every snapshot failure uses this exception type, so callers can catch one type for bad
        /// snapshot data.
        /// </summary>
        private static InvalidDataException SnapshotError(string message) => new(message);
        #endregion
        /// <summary>Allocation-free 32-bit FNV-1a digest of physical configuration.</summary>
        public uint RollbackConfigurationHash()
        {
            // Covers settings, slot layout and the hull registry only; positions, velocities and
            // materials are not part of the hash.
            uint h = 2166136261u;
            h = Fold(h, 0x33434647u, 0x01000193u); // format tag
            h = Fold(h, (uint)Gravity.X.Raw, 0x01000193u);
            h = Fold(h, (uint)Gravity.Y.Raw, 0x01000193u);
            h = Fold(h, (uint)Gravity.Z.Raw, 0x01000193u);
            h = Fold(h, WarmStarting ? 1u : 0u, 0x01000193u);
            // Free-list order is hashed because it decides which slot the next CreateBody reuses.
            h = Fold(h, (uint)_count, 0x01000193u);
            h = Fold(h, (uint)_free.Count, 0x01000193u);
            for (int i = 0; i < _free.Count; i++)
                h = Fold(h, (uint)_free[i], 0x01000193u);
            // Each slot's alive flag and generation are folded, dead slots included.
            for (int i = 0; i < _count; i++)
            {
                h = Fold(h, (uint)i, 0x01000193u);
                h = Fold(h, _alive[i] ? 1u : 0u, 0x01000193u);
                h = Fold(h, (uint)_generation[i], 0x01000193u);
            }
            // Each hull is represented by its hash and its counts, not its vertices.
            h = Fold(h, (uint)_hulls.Count, 0x01000193u);
            for (int i = 0; i < _hulls.Count; i++)
            {
                HullTopology3D hull = _hulls[i];
                h = Fold(h, (uint)i, 0x01000193u);
                h = Fold(h, (uint)hull.ContentHash, 0x01000193u);
                h = Fold(h, (uint)(hull.ContentHash >> 32), 0x01000193u);
                h = Fold(h, (uint)hull.Vertices.Length, 0x01000193u);
                h = Fold(h, (uint)hull.Planes.Length, 0x01000193u);
                h = Fold(h, (uint)hull.Faces.Length, 0x01000193u);
                h = Fold(h, (uint)hull.Edges.Length, 0x01000193u);
                h = Fold(h, (uint)hull.BoundaryVertexCount, 0x01000193u);
            }
            return h;
        }

        private static uint Fold(uint h, uint v, uint prime)
        {
            // Folds the four bytes of v, lowest first, each by xor and then multiply.
            h = (h ^ (v & 0xFFu)) * prime; h = (h ^ ((v >> 8) & 0xFFu)) * prime;
            h = (h ^ ((v >> 16) & 0xFFu)) * prime; h = (h ^ ((v >> 24) & 0xFFu)) * prime;
            return h;
        }

        // Collect push-out normals and depths for a capsule swept against
        // the non-sensor spheres and axis-aligned boxes around it.
        internal void CollectCapsuleContacts(FixVec3 a1, FixVec3 a2, Fixed32 radius,
            List<(FixVec3 normal, Fixed32 penetration)> contacts)
        {
            // The caller's list is cleared and refilled.
            contacts.Clear();
            FixVec3 r = new FixVec3(radius, radius, radius);
            FixVec3 min = new FixVec3(Fixed32.Min(a1.X, a2.X), Fixed32.Min(a1.Y, a2.Y), Fixed32.Min(a1.Z, a2.Z));
            FixVec3 max = new FixVec3(Fixed32.Max(a1.X, a2.X), Fixed32.Max(a1.Y, a2.Y), Fixed32.Max(a1.Z, a2.Z));
            // The query area is the segment's bounding box padded by the radius.
            Aabb3D area = new Aabb3D(min - r, max + r);
            _queryScratch.Clear();
            _tree.Query(in area, _queryScratch);
            _queryScratch.Sort();
            foreach (int i in _queryScratch)
            {
                // Sensors never push the capsule.
                if (!_alive[i] || _sensor[i]) continue;
                if (_shape[i] == ShapeType3D.Sphere)
                {
                    // For spheres the normal runs from the sphere center to the closest axis
                    // point, so it points out of the obstacle toward the capsule.
                    FixVec3 closest = ClosestOnSeg(a1, a2, _pos[i]);
                    FixVec3 delta = closest - _pos[i];
                    Fixed32 sum = radius + _radius[i];
                    Fixed32 dsq = delta.LengthSquared;
                    if (dsq > sum * sum) continue;
                    // A sphere whose center lies exactly on the axis adds no contact.
                    if (dsq.Raw > 0)
                    {
                        Fixed32 d = Fixed32.Sqrt(dsq);
                        contacts.Add((
                            CanonicalizeDerivedContactNormal(
                                new FixVec3(delta.X / d, delta.Y / d, delta.Z / d),
                                delta),
                            sum - d));
                    }
                }
                else
                {
                    // Every non-sphere body is treated as the unrotated box at its position with
                    // its half extents.
                    FixVec3 boxMin = _pos[i] - _half[i];
                    FixVec3 boxMax = _pos[i] + _half[i];
                    ClosestPoint3D.CapsuleAabbDistance(
                        a1, a2, radius, boxMin, boxMax,
                        out FixVec3 capsuleClosest, out FixVec3 boxClosest);
                    FixVec3 delta = boxClosest - capsuleClosest;
                    Fixed32 distSq = delta.LengthSquared;
                    // Zero distance means the segment reaches the box, so the push runs out
                    // through the nearest face, away from the box center.
                    if (distSq.Raw == 0)
                    {
                        FixVec3 fromCenter = boxClosest - _pos[i];
                        Fixed32 pushX = _half[i].X - Fixed32.Abs(fromCenter.X);
                        Fixed32 pushY = _half[i].Y - Fixed32.Abs(fromCenter.Y);
                        Fixed32 pushZ = _half[i].Z - Fixed32.Abs(fromCenter.Z);
                        // Ties prefer X, then Y; depth is the face clearance plus the capsule
                        // radius.
                        if (pushX <= pushY && pushX <= pushZ)
                            contacts.Add((
                                new FixVec3(fromCenter.X.Raw < 0 ? -Fixed32.One : Fixed32.One,
                                    Fixed32.Zero, Fixed32.Zero),
                                pushX + radius));
                        else if (pushY <= pushX && pushY <= pushZ)
                            contacts.Add((
                                new FixVec3(Fixed32.Zero,
                                    fromCenter.Y.Raw < 0 ? -Fixed32.One : Fixed32.One,
                                    Fixed32.Zero),
                                pushY + radius));
                        else
                            contacts.Add((
                                new FixVec3(Fixed32.Zero, Fixed32.Zero,
                                    fromCenter.Z.Raw < 0 ? -Fixed32.One : Fixed32.One),
                                pushZ + radius));
                    }
                    else if (distSq <= radius * radius)
                    {
                        Fixed32 dist = Fixed32.Sqrt(distSq);
                        contacts.Add((
                            CanonicalizeDerivedContactNormal(
                                new FixVec3(delta.X / dist, delta.Y / dist, delta.Z / dist),
                                delta),
                            radius - dist));
                    }
                }
            }
        }

        private static FixVec3 ClosestOnSeg(FixVec3 a, FixVec3 b, FixVec3 p)
        {
            // Projects p onto segment ab and clamps t to [0, 1]: a = (0,0,0), b = (2,0,0), p =
            // (3,1,0) gives t = 1.5, clamped to 1, so the result is (2,0,0).
            FixVec3 ab = b - a;
            Fixed32 d = ab.LengthSquared;
            if (d.Raw == 0) return a;
            Fixed32 t = Fixed32.Clamp((p - a).Dot(ab) / d, Fixed32.Zero, Fixed32.One);
            return a + ab * t;
        }
        /// <summary>
        /// Builds a handle with the slot's current generation.
        /// </summary>
        private BodyId3D Handle(int index) => new BodyId3D(index, _generation[index]);

        // The lookup only indexes hashes; equality is exact vertex order and
        // raw bits.
        private int FindHullTopology(HullTopology3D candidate)
        {
            // Tries the hull the lookup stores for this hash first, then confirms an exact vertex
            // match.
            if (_hullLookup.TryGetValue(candidate.ContentHash, out int newestSameHash) &&
                SameVertices(_hulls[newestSameHash].Vertices, candidate.Vertices)) return newestSameHash;
            // On a hash collision, a full scan finds any registered hull with the same hash and
            // identical vertices.
            for (int i = 0; i < _hulls.Count; i++)
                if (_hulls[i].ContentHash == candidate.ContentHash && SameVertices(_hulls[i].Vertices, candidate.Vertices)) return i;
            return -1;
        }

        private static bool SameVertices(FixVec3[] left, FixVec3[] right)
        {
            // Equal means the same length and the same vertices in the same order; a reordered
            // copy of a hull counts as different.
            if (left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
                if (!left[i].Equals(right[i])) return false;
            return true;
        }

        /// <summary>AABB of body i from its live transform and shape.</summary>
        private Aabb3D ComputeAabb(int i)
            => ComputeAabbForState(_shape[i], _pos[i], _orient[i], _radius[i], _half[i]);

        // AABB for a shape at the given transform; a convex body's radius
        // field holds its hull index.
        private Aabb3D ComputeAabbForState(
            ShapeType3D shape, FixVec3 position, FixQuat orientation,
            Fixed32 radius, FixVec3 half)
        {
            // A sphere's box is its center plus or minus the radius on every axis.
            if (shape == ShapeType3D.Sphere)
            {
                FixVec3 r = new FixVec3(radius, radius, radius);
                return new Aabb3D(position - r, position + r);
            }
            if (shape == ShapeType3D.Capsule)
            {
                // The rotated axis offset gives both capsule endpoints; their box is padded by the
                // radius.
                FixVec3 a = orientation.Rotate(
                    new FixVec3(Fixed32.Zero, half.Y, Fixed32.Zero));
                FixVec3 top = position - a, bottom = position + a;
                FixVec3 r = new FixVec3(radius, radius, radius);
                FixVec3 tight0 = new FixVec3(
                    Fixed32.Min(top.X, bottom.X),
                    Fixed32.Min(top.Y, bottom.Y),
                    Fixed32.Min(top.Z, bottom.Z));
                FixVec3 tight1 = new FixVec3(
                    Fixed32.Max(top.X, bottom.X),
                    Fixed32.Max(top.Y, bottom.Y),
                    Fixed32.Max(top.Z, bottom.Z));
                return new Aabb3D(tight0 - r, tight1 + r);
            }
            // Convex bounds come from every rotated hull vertex, with the hull index taken from
            // the radius slot.
            if (shape == ShapeType3D.Convex)
                return ComputeConvexAabb(position, orientation,
                    _hulls[radius.Raw].Vertices);
            // An unrotated box takes the fast path of center plus or minus half extents.
            if (orientation.Equals(FixQuat.Identity))
                return new Aabb3D(position - half, position + half);

            FixVec3 nx = orientation.Rotate(
                new FixVec3(Fixed32.One, Fixed32.Zero, Fixed32.Zero));
            FixVec3 ny = orientation.Rotate(
                new FixVec3(Fixed32.Zero, Fixed32.One, Fixed32.Zero));
            FixVec3 nz = orientation.Rotate(
                new FixVec3(Fixed32.Zero, Fixed32.Zero, Fixed32.One));
            // A rotated box's extent on each world axis sums |axis component| * half over the
            // three rotated axes: half (1,1,1) rotated 45 degrees about Z gives about 1.414 on X
            // and Y.
            FixVec3 ext = new FixVec3(
                Fixed32.Abs(nx.X) * half.X + Fixed32.Abs(ny.X) * half.Y +
                Fixed32.Abs(nz.X) * half.Z,
                Fixed32.Abs(nx.Y) * half.X + Fixed32.Abs(ny.Y) * half.Y +
                Fixed32.Abs(nz.Y) * half.Z,
                Fixed32.Abs(nx.Z) * half.X + Fixed32.Abs(ny.Z) * half.Y +
                Fixed32.Abs(nz.Z) * half.Z);
            return new Aabb3D(position - ext, position + ext);
        }

        private static Aabb3D ComputeConvexAabb(
            FixVec3 position, FixQuat orientation, FixVec3[] vertices)
        {
            // The hull must have at least one vertex.
            FixVec3 min = position + orientation.Rotate(vertices[0]);
            FixVec3 max = min;
            for (int i = 1; i < vertices.Length; i++)
            {
                FixVec3 v = position + orientation.Rotate(vertices[i]);
                min = new FixVec3(Fixed32.Min(min.X, v.X), Fixed32.Min(min.Y, v.Y),
                    Fixed32.Min(min.Z, v.Z));
                max = new FixVec3(Fixed32.Max(max.X, v.X), Fixed32.Max(max.Y, v.Y),
                    Fixed32.Max(max.Z, v.Z));
            }
            return new Aabb3D(min, max);
        }

        // Half of the extent of the vertex bounds on each local axis. For
        // centrally symmetric hulls, such as a box's vertices, this is the
        // ordinary half extent; an asymmetric set gets a conservative value.
        private static FixVec3 HullLocalHalfExtents(FixVec3[] localVerts)
        {
            if (localVerts == null || localVerts.Length == 0) return FixVec3.Zero;
            FixVec3 min = localVerts[0], max = localVerts[0];
            for (int i = 1; i < localVerts.Length; i++)
            {
                min = new FixVec3(Fixed32.Min(min.X, localVerts[i].X), Fixed32.Min(min.Y, localVerts[i].Y), Fixed32.Min(min.Z, localVerts[i].Z));
                max = new FixVec3(Fixed32.Max(max.X, localVerts[i].X), Fixed32.Max(max.Y, localVerts[i].Y), Fixed32.Max(max.Z, localVerts[i].Z));
            }
            // Half the span on each axis, computed in 64 bits: local X values from -1 to 3 give a
            // half extent of 2.
            return new FixVec3(
                Fixed32.FromRaw((int)(((long)max.X.Raw - min.X.Raw) / 2)),
                Fixed32.FromRaw((int)(((long)max.Y.Raw - min.Y.Raw) / 2)),
                Fixed32.FromRaw((int)(((long)max.Z.Raw - min.Z.Raw) / 2)));
        }

        // Bounding-sphere radius of any shape, used to test bullets against passive colliders.
        private Fixed32 BoundingRadius(int i)
        {
            // Radius of a sphere about the body origin that encloses the whole shape.
            switch (_shape[i])
            {
                case ShapeType3D.Sphere:
                    return _radius[i];
                case ShapeType3D.Capsule:
                    // A capsule adds its half axis length to its radius.
                    return _half[i].Y + _radius[i];
                case ShapeType3D.Convex:
                {
                    // A convex body uses its farthest hull vertex from the origin.
                    FixVec3[] vertices = _hulls[_radius[i].Raw].Vertices;
                    Fixed32 maxSq = Fixed32.Zero;
                    for (int k = 0; k < vertices.Length; k++)
                    {
                        Fixed32 dSq = vertices[k].LengthSquared;
                        if (dSq.Raw > maxSq.Raw) maxSq = dSq;
                    }
                    return Fixed32.Sqrt(maxSq);
                }
                default:
                    return Fixed32.Sqrt(_half[i].LengthSquared); // half-diagonal encloses the box
            }
        }

        // Continuous collision: move a bullet from `from` to `to`. If its swept path crosses
        // a passive collider (possibly tunnels through faster than one frame), clamp the
        // destination to just before the impact instead of moving all the way through.
        private FixVec3 SweepBullet(int self, FixVec3 from, FixVec3 to)
        {
            // The bullet is swept as a sphere with its bounding radius.
            Fixed32 r = BoundingRadius(self);
            FixVec3 pad = new FixVec3(r, r, r);
            // The query box covers both endpoints, padded by the radius.
            FixVec3 min = new FixVec3(Fixed32.Min(from.X, to.X), Fixed32.Min(from.Y, to.Y), Fixed32.Min(from.Z, to.Z));
            FixVec3 max = new FixVec3(Fixed32.Max(from.X, to.X), Fixed32.Max(from.Y, to.Y), Fixed32.Max(from.Z, to.Z));
            _queryScratch.Clear();
            _tree.Query(new Aabb3D(min - pad, max + pad), _queryScratch);
            _queryScratch.Sort();

            // Time of impact runs from 0 to 1 along the motion; 1 means no hit.
            Fixed32 earliest = Fixed32.One;
            bool hitAny = false;
            foreach (int i in _queryScratch)
            {
                // Only live partners that the filter allows and that are not sensors can stop the
                // bullet.
                if (i == self || !_alive[i] || !FiltersAllowContact(self, i) ||
                    IsSensorPair(self, i)) continue;
                bool hit;
                Fixed32 toi;
                if (_shape[i] == ShapeType3D.Sphere)
                {
                    hit = Ccd3D.SweptSphereVsSphere(from, to, r, _pos[i], _radius[i], out toi);
                }
                else if (_shape[i] == ShapeType3D.Capsule)
                {
                    CapsuleSegment(i, out FixVec3 c0, out FixVec3 c1);
                    hit = Ccd3D.SweptSphereVsCapsule(from, to, r, c0, c1, _radius[i], out toi);
                }
                else
                {
                    // Sweep into the collider's local frame so the slab test runs against
                    // an axis-aligned box enclosing its shape there.
                    FixQuat invq = new FixQuat(-_orient[i].X, -_orient[i].Y, -_orient[i].Z, _orient[i].W);
                    // Both endpoints move into the collider's frame, where a box or hull becomes
                    // an axis-aligned box.
                    FixVec3 lf = invq.Rotate(from - _pos[i]);
                    FixVec3 lt = invq.Rotate(to - _pos[i]);
                    FixVec3 lmin = -_half[i], lmax = _half[i];
                    // A hull uses the bounds of its local vertices instead of the half extents.
                    if (_shape[i] == ShapeType3D.Convex)
                    {
                        FixVec3[] hv = _hulls[_radius[i].Raw].Vertices;
                        lmin = hv[0]; lmax = hv[0];
                        for (int k = 1; k < hv.Length; k++)
                        {
                            lmin = new FixVec3(Fixed32.Min(lmin.X, hv[k].X), Fixed32.Min(lmin.Y, hv[k].Y), Fixed32.Min(lmin.Z, hv[k].Z));
                            lmax = new FixVec3(Fixed32.Max(lmax.X, hv[k].X), Fixed32.Max(lmax.Y, hv[k].Y), Fixed32.Max(lmax.Z, hv[k].Z));
                        }
                    }
                    hit = Ccd3D.SweptSphereVsAabb(lf, lt, r, lmin, lmax, out toi);
                }
                // The earliest hit wins; on equal times the first sorted hit is kept.
                if (hit && toi.Raw < earliest.Raw) { earliest = toi; hitAny = true; }
            }

            // Moves only to the earliest impact: going from (0,0,0) to (4,0,0) with impact at 0.25
            // stops at (1,0,0).
            return hitAny ? from + (to - from) * earliest : to;
        }

        private void RecomputeInertia(int i)
        {
            // Rebuilds the tensor state from the effective inertia, so fixing rotation zeroes the
            // diagonal and clears the tensor flag.
            ComputeInertiaState(_shape[i], _invMass[i], EffectiveInvI(i), _half[i],
                out _invInertiaDiag[i], out _aniso[i]);
        }

        private static void ComputeInertiaState(
            ShapeType3D shape, Fixed32 invMass, Fixed32 invI, FixVec3 half,
            out FixVec3 invInertiaDiag, out bool aniso)
        {
            // Boxes, hulls and capsules all use the box tensor.
            bool box = shape == ShapeType3D.Box ||
                       shape == ShapeType3D.Convex ||
                       shape == ShapeType3D.Capsule;
            // Massless bodies, zero inertia and spheres keep the scalar; the diagonal is that
            // scalar on all axes, or zero.
            if (invMass.Raw <= 0 || invI.Raw == 0 || !box)
            {
                invInertiaDiag = invI.Raw != 0
                    ? new FixVec3(invI, invI, invI) : FixVec3.Zero;
                aniso = false;
                return;
            }

            // Example: a unit-mass box with half extents 0.5 gets a diagonal of 6 on every axis,
            // assuming BoxInverseDiagonal inverts the standard box moments.
            Fixed32 mass = Fixed32.One / invMass;
            invInertiaDiag = InertiaTensor3D.BoxInverseDiagonal(mass, half);
            aniso = true;
        }

        private static Fixed32 CanonicalInverseInertia(
            ShapeType3D shape, BodyType3D type, Fixed32 invMass,
            Fixed32 sphereInvI)
        {
            // Box inertia is exactly re-derived from mass/half-extents during
            // restore. Keeping a loadable-only value in InvI would let
            // EffectiveInvI leak state into a FixedRotation==false body.
            if (type != BodyType3D.Dynamic || invMass.Raw <= 0) return Fixed32.Zero;
            // Non-sphere shapes store One, which only marks rotation as enabled, since
            // ComputeInertiaState replaces it with the box tensor.
            return shape != ShapeType3D.Sphere
                ? Fixed32.One
                : sphereInvI;
        }

        /// <summary>
        /// A tensor body uses its world inverse tensor; any other body uses the scalar, which is
        /// zero while rotation is fixed.
        /// </summary>
        private FixVec3 AngularResponse(int body, FixVec3 angularImpulse)
            => _aniso[body]
                ? _worldInvI[body].Mul(angularImpulse)
                : angularImpulse * EffectiveInvI(body);

        /// <summary>
        /// FixedRotation hides the stored inertia without changing it.
        /// </summary>
        private Fixed32 EffectiveInvI(int body) => _fixedRotation[body] ? Fixed32.Zero : _invI[body];
        #endregion
        #region Mass
        /// <summary>
        /// Compute inverse mass and inverse inertia. Statics and kinematics are
        /// "immovable" in the impulse world: zero inverse mass means the solver
        /// never changes their velocity.
        /// </summary>
        private static void ComputeMass(
            in BodyDef3D def, FixVec3 boxHalf,
            out Fixed32 invMass, out Fixed32 invI)
        {
            // Non-dynamic bodies get zero inverse mass and inertia, so impulses never change them.
            if (def.Type != BodyType3D.Dynamic)
            {
                invMass = Fixed32.Zero;
                invI    = Fixed32.Zero;
                return;
            }

            // A non-positive density is replaced with 1.
            Fixed32 density = def.Density.Raw > 0 ? def.Density : Fixed32.One;
            Fixed32 m, i;

            if (def.Shape == ShapeType3D.Sphere)
            {
                // Mass   = (4/3) * pi * r^3 * density
                // Inertia = (2/5) * m * r^2, with scalar moments on each axis.
                Fixed32 r = def.Radius;
                // Example: radius 1 and density 1 give mass about 4.1888, inertia about 1.6755 and
                // inverse inertia about 0.597.
                m = Fixed32.FromDouble(4.1887902047863905) * (r * r * r) * density;
                i = m * r * r * Fixed32.FromDouble(0.4);
            }
            else
            {
                // Mass from full extents: m = w * h * d * density
                // Box inertia tensor: Ixx = m/12 * (h^2 + d^2),
                //                    Iyy = m/12 * (w^2 + d^2),
                //                    Izz = m/12 * (w^2 + h^2).
                // Capsules and hulls use the same box approximation.
                FixVec3 e = boxHalf;
                // Mass is the full box volume 8*hx*hy*hz times density: half extents 0.5 give mass
                // 1.
                m = e.X * e.Y * e.Z * 8 * density;

                Fixed32 w = e.X * 2, h = e.Y * 2, d = e.Z * 2;
                Fixed32 ixx = m * (h * h + d * d) / 12;
                Fixed32 iyy = m * (w * w + d * d) / 12;
                Fixed32 izz = m * (w * w + h * h) / 12;
                // The three box moments are averaged into one scalar: a unit cube of mass 1 has
                // moments of 1/6 each, so the inverse is 6.
                i = (ixx + iyy + izz) / 3;
            }

            // A non-positive mass or inertia gives a zero inverse rather than dividing by zero.
            invMass = m.Raw > 0 ? Fixed32.One / m : Fixed32.Zero;
            invI    = i.Raw > 0 ? Fixed32.One / i : Fixed32.Zero;
        }
        #endregion
        #region Capacity

        private void EnsureCapacity(int needed)
        {
            // Arrays never shrink.
            if (needed <= _type.Length) return;

            // Doubles from the current length until it fits: length 8 with 20 needed becomes 16,
            // then 32.
            int newLen = _type.Length;
            while (newLen < needed) newLen *= 2;

            Array.Resize(ref _type, newLen);
            Array.Resize(ref _shape, newLen);
            Array.Resize(ref _pos, newLen);
            Array.Resize(ref _orient, newLen);
            Array.Resize(ref _vel, newLen);
            Array.Resize(ref _angVel, newLen);
            Array.Resize(ref _solverVelocityBackup, newLen);
            Array.Resize(ref _solverAngularBackup, newLen);
            Array.Resize(ref _radius, newLen);
            Array.Resize(ref _half, newLen);
            Array.Resize(ref _invMass, newLen);
            Array.Resize(ref _invI, newLen);
            Array.Resize(ref _fixedRotation, newLen);
            Array.Resize(ref _invInertiaDiag, newLen);
            Array.Resize(ref _worldInvI, newLen);
            Array.Resize(ref _aniso, newLen);
            Array.Resize(ref _bullet, newLen);
            Array.Resize(ref _filter, newLen);
            Array.Resize(ref _sensor, newLen);
            Array.Resize(ref _restitution, newLen);
            Array.Resize(ref _friction, newLen);
            Array.Resize(ref _userData, newLen);
            Array.Resize(ref _generation, newLen);
            Array.Resize(ref _proxy, newLen);
            Array.Resize(ref _proxyMoved, newLen);
            Array.Resize(ref _alive, newLen);

            Array.Resize(ref _awake, newLen);
            Array.Resize(ref _sleepTime, newLen);
        }
        #endregion
        #region Wire format helpers

        private static void WriteInt(List<byte> w, int v)
        {
            // Little-endian: lowest byte first.
            w.Add((byte)(v));
            w.Add((byte)(v >> 8));
            w.Add((byte)(v >> 16));
            w.Add((byte)(v >> 24));
        }

        private static int ReadInt(byte[] b, ref int p)
        {
            // Little-endian: bytes 01 02 00 00 read as 513. No bounds check; ReadSnapshotInt adds
            // one.
            int v = b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
            p += 4;
            return v;
        }

        #endregion

        /// <summary>
        /// One struct type for GJK over any body shape: _kind selects which support is used, and
        /// the others stay default.
        /// </summary>
        private readonly struct BodySupport3D : ISupport3D
        {
            private readonly ShapeType3D _kind;
            private readonly SphereSupport3D _sphere;
            private readonly BoxSupport3D _box;
            private readonly CapsuleSupport3D _capsule;
            private readonly TransformedHullSupport3D _hull;

            public BodySupport3D(SphereSupport3D support)
            {
                _kind = ShapeType3D.Sphere;
                _sphere = support;
                _box = default;
                _capsule = default;
                _hull = default;
            }

            public BodySupport3D(BoxSupport3D support)
            {
                _kind = ShapeType3D.Box;
                _sphere = default;
                _box = support;
                _capsule = default;
                _hull = default;
            }

            public BodySupport3D(CapsuleSupport3D support)
            {
                _kind = ShapeType3D.Capsule;
                _sphere = default;
                _box = default;
                _capsule = support;
                _hull = default;
            }

            public BodySupport3D(TransformedHullSupport3D support)
            {
                _kind = ShapeType3D.Convex;
                _sphere = default;
                _box = default;
                _capsule = default;
                _hull = support;
            }

            /// <summary>
            /// An unknown kind returns the zero vector.
            /// </summary>
            public FixVec3 Support(FixVec3 direction)
                => _kind switch
                {
                    ShapeType3D.Sphere => _sphere.Support(direction),
                    ShapeType3D.Box => _box.Support(direction),
                    ShapeType3D.Capsule => _capsule.Support(direction),
                    ShapeType3D.Convex => _hull.Support(direction),
                    _ => FixVec3.Zero,
                };
        }

        /// <summary>
        /// Cached impulse state for one contact feature of a pair.
        /// </summary>
        private readonly struct WarmPoint3D
        {
            public readonly uint FeatureId;
            public readonly Fixed32 NormalImpulse;
            public readonly FixVec3 TangentImpulse;

            public WarmPoint3D(uint featureId, Fixed32 normalImpulse,
                FixVec3 tangentImpulse)
            {
                FeatureId = featureId;
                NormalImpulse = normalImpulse;
                TangentImpulse = tangentImpulse;
            }
        }

        // Warm-start cache for up to four feature points of one body pair.
        private struct WarmManifold3D
        {
            /// <summary>
            /// Slots and the generations at caching time, so a cache entry names specific bodies.
            /// </summary>
            public readonly int A;
            public readonly int B;
            public readonly int GenerationA;
            public readonly int GenerationB;
            public readonly FixVec3 Normal;
            /// <summary>
            /// Same key formula as the pair list, so the cache sorts by (A, B).
            /// </summary>
            public long Key => PairKey(A, B);
            public int Count;
            /// <summary>
            /// Four inline point slots; Count says how many are in use.
            /// </summary>
            private WarmPoint3D _point0, _point1, _point2, _point3;

            public WarmManifold3D(int a, int b, int generationA, int generationB,
                FixVec3 normal)
            {
                A = a; B = b; GenerationA = generationA; GenerationB = generationB;
                Normal = normal; Count = 0;
                _point0 = _point1 = _point2 = _point3 = default;
            }

            public void Add(WarmPoint3D point)
            {
                // A repeated feature id is ignored, so the first impulse recorded for a feature is
                // kept.
                for (int i = 0; i < Count; i++)
                    if (Get(i).FeatureId == point.FeatureId) return;
                // Once four points are stored, further points are ignored.
                if (Count == 0) { _point0 = point; }
                else if (Count == 1) { _point1 = point; }
                else if (Count == 2) { _point2 = point; }
                else if (Count == 3) { _point3 = point; }
                else return;
                Count++;
            }

            /// <summary>
            /// Linear scan over at most four points; a miss returns a default point.
            /// </summary>
            public bool TryGet(uint featureId, out WarmPoint3D point)
            {
                for (int i = 0; i < Count; i++)
                {
                    point = Get(i);
                    if (point.FeatureId == featureId) return true;
                }
                point = default;
                return false;
            }

            public WarmPoint3D Get(int index) => index switch
            {
                0 => _point0,
                1 => _point1,
                2 => _point2,
                3 => _point3,
                _ => default,
            };
        }

        /// <summary>
        /// A manifold for one body pair found during the current step.
        /// </summary>
        private readonly struct PendingManifold
        {
            public readonly int A;
            public readonly int B;
            public readonly ContactManifold3D Manifold;

            public PendingManifold(int a, int b, ContactManifold3D manifold)
            {
                A = a; B = b; Manifold = manifold;
            }
        }

        /// <summary>
        /// One step's touching pair with the metadata reported in contact events.
        /// </summary>
        private readonly struct TouchPair3D
        {
            public readonly int A;
            public readonly int B;
            public readonly int GenerationA;
            public readonly int GenerationB;
            public readonly FixVec3 Normal;
            public readonly Fixed32 Penetration;
            public readonly int PointCount;
            public readonly bool IsSensor;
            public long Key => PairKey(A, B);

            public TouchPair3D(
                int a,
                int b,
                int generationA,
                int generationB,
                FixVec3 normal,
                Fixed32 penetration,
                int pointCount,
                bool isSensor)
            {
                A = a; B = b;
                GenerationA = generationA; GenerationB = generationB;
                Normal = normal;
                Penetration = penetration;
                PointCount = pointCount;
                IsSensor = isSensor;
            }
        }

        /// <summary>
        /// Everything Restore needs, built during validation so a failed check leaves the world
        /// untouched.
        /// </summary>
        private sealed class RestorePlan
        {
            public readonly int Count;
            public readonly List<int> Free;
            /// <summary>
            /// A fresh tree whose proxies are created while live bodies are validated.
            /// </summary>
            public readonly DynamicTree3D Tree = new DynamicTree3D();
            /// <summary>
            /// HullIndex is -1 for slots without a validated hull.
            /// </summary>
            public readonly int[] Proxy, HullIndex;
            public readonly Fixed32[] InvI;
            public readonly FixVec3[] InvInertiaDiag;
            public readonly FixMatrix3[] WorldInvI;
            public readonly bool[] Aniso, Alive;
            public readonly int[] Generation;
            public readonly ShapeType3D[] Shape;
            public readonly CollisionFilter[] Filter;
            public readonly bool[] Sensor;
            /// <summary>
            /// Empty until validation fills them, so an unfinished plan never exposes another
            /// plan's arrays.
            /// </summary>
            public WarmManifold3D[] Warm = Array.Empty<WarmManifold3D>();
            public TouchPair3D[] Touching = Array.Empty<TouchPair3D>();
            public TouchPair3D[] NextTouching = Array.Empty<TouchPair3D>();
            public int WarmCount, TouchingCount;

            public RestorePlan(int count, int freeCount)
            {
                Count = count;
                Free = new List<int>(freeCount);
                Proxy = new int[count];
                InvI = new Fixed32[count];
                InvInertiaDiag = new FixVec3[count];
                WorldInvI = new FixMatrix3[count];
                Aniso = new bool[count];
                Alive = new bool[count];
                Generation = new int[count];
                Shape = new ShapeType3D[count];
                HullIndex = new int[count];
                Filter = new CollisionFilter[count];
                Sensor = new bool[count];
                // -1 marks slots that are not live convex bodies.
                Array.Fill(HullIndex, -1);
            }
        }

        /// <summary>Transient manifold normal and point used by the solver.</summary>
        private struct Contact
        {
            /// <summary>
            /// The two slots; the normal points from A to B.
            /// </summary>
            public int A, B;
            public FixVec3 Normal;
            /// <summary>
            /// World-space arms from each body center to the contact point, used in the velocity
            /// solve.
            /// </summary>
            public FixVec3 RA, RB;
            /// <summary>
            /// Body-local anchors that SolvePosition rotates by the current orientation to measure
            /// separation.
            /// </summary>
            public FixVec3 LocalA;
            public FixVec3 LocalB;
            /// <summary>
            /// Separation of the anchors along the normal when the contact was built; SolvePosition
            /// subtracts it to measure progress.
            /// </summary>
            public Fixed32 InitialSeparation;
            public Fixed32 Penetration;
            /// <summary>
            /// Target normal velocity: each velocity update drives the relative normal velocity
            /// toward this value.
            /// </summary>
            public Fixed32 Bounce;
            public Fixed32 Friction;
            /// <summary>
            /// Accumulated impulses, kept non-negative for the normal and inside the Coulomb cone
            /// for the tangent.
            /// </summary>
            public Fixed32 NormalImpulse;
            public FixVec3 TangentImpulse;
            /// <summary>
            /// Feature id for warm-start caching; 0 means the point is not cached.
            /// </summary>
            public uint FeatureId;
            public bool PairHead;
            public bool PositionAnchor;
        }
    }
}
