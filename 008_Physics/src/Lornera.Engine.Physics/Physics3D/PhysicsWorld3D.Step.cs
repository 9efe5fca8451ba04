/*
 * Advances a fixed-point 3D rigid-body world one step, casts rays against it, writes its full
 * state as bytes, and runs the GJK narrowphase for hulls. Per-body state lives in parallel arrays
 * indexed by body slot (_pos, _vel, _orient, _type, _awake, _generation and others). Scratch
 * buffers such as _pendingManifolds and _activeContacts are reused across steps and grown by
 * doubling. Step runs in a fixed order: gravity, pair building, manifolds, wake propagation,
 * contacts, velocity solve, integration, position correction, proxy refresh, sleep, events, warm
 * cache. Snapshot walks the same arrays in a fixed layout, and StateHash digests that byte stream.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D
{
    public sealed partial class PhysicsWorld3D
    {
        #region Step

        /// <summary>
        /// Advances the world by <paramref name="dt"/>: gravity on awake dynamic bodies,
        /// broadphase pairs, manifolds, contact wake, the warm-started velocity solve, position
        /// integration (bullets swept), position correction, sleep, then contact events and the
        /// warm-start cache.
        /// </summary>
        public void Step(Fixed32 dt)
        {
            // Per-step scratch starts empty, so nothing from the previous step leaks into this
            // one's contacts or events.
            _contacts.Clear();
            _contactTransitions.Clear();
            LastBroadphaseRefreshCount = 0;

            // Only alive, awake, dynamic bodies get gravity. Anisotropic bodies also rebuild their
            // world-space inverse inertia from the current orientation before the solver uses it.
            for (int i = 0; i < _count; i++)
            {
                if (!IsSolvable(i)) continue;
                _vel[i] += Gravity * dt;
                if (_aniso[i])
                    _worldInvI[i] = InertiaTensor3D.WorldInverse(_orient[i], _invInertiaDiag[i]);
            }

            BuildPairs();

            _pendingManifoldCount = 0;
            _nextTouchingPairCount = 0;
            for (int k = 0; k < _pairList.Count; k++)
            {
                // The pair key packs body a in the high 32 bits and b in the low 32. For example,
                // key (3L << 32) | 7 gives a = 3 and b = 7.
                long key = _pairList[k];
                int a = (int)(key >> 32), b = (int)(key & uint.MaxValue);
                if (!CollideManifold(a, b, out ContactManifold3D manifold)) continue;
                // Sensor pairs are still recorded as touching, so contact events see them, but
                // they never reach the solver.
                bool sensor = IsSensorPair(a, b);
                AppendNextTouchingPair(new TouchPair3D(a, b, _generation[a], _generation[b], manifold.Normal,
                    Fixed32.Max(manifold.Penetration, Fixed32.Zero), manifold.Count, sensor));
                if (sensor) continue;
                // The buffer doubles when full rather than growing per manifold.
                if (_pendingManifoldCount >= _pendingManifolds.Length)
                    Array.Resize(ref _pendingManifolds, _pendingManifolds.Length * 2);
                _pendingManifolds[_pendingManifoldCount++] = new PendingManifold(a, b, manifold);
                // A kinematic body pushing faster than the wake speed wakes what it touches.
                if (_type[a] == BodyType3D.Kinematic && ExceedsWakeSpeed(a)) Wake(b);
                if (_type[b] == BodyType3D.Kinematic && ExceedsWakeSpeed(b)) Wake(a);
            }

            // Every manifold is gathered before wake propagation. This lets the solvability check
            // below include bodies woken during this step.
            PropagateContactWake();

            _activeContactCount = 0;
            for (int m = 0; m < _pendingManifoldCount; m++)
            {
                ref readonly PendingManifold pending = ref _pendingManifolds[m];
                // A pair is kept if either side is solvable. A pair whose two bodies are both
                // asleep, static or kinematic gets no solver contacts.
                if (!IsSolvable(pending.A) && !IsSolvable(pending.B)) continue;
                AddContacts(pending.A, pending.B, in pending.Manifold);
            }

            SolveContactVelocities();

            // Half the step is used by the quaternion integration below.
            Fixed32 halfDt = dt * Fixed32.Half;
            for (int i = 0; i < _count; i++)
            {
                // Awake dynamic and kinematic bodies move. Static, dead and sleeping bodies keep
                // their pose.
                if (!_alive[i] || !(IsSolvable(i) || _type[i] == BodyType3D.Kinematic)) continue;
                FixVec3 velocity = _vel[i];
                // An exactly zero velocity, compared on raw fixed-point values, skips the position
                // update.
                if (velocity.X.Raw != 0 || velocity.Y.Raw != 0 || velocity.Z.Raw != 0)
                {
                    FixVec3 from = _pos[i];
                    FixVec3 to = from + velocity * dt;
                    // Only dynamic bullets are swept from the old position to the new one. A
                    // kinematic body marked bullet still moves straight to its target.
                    _pos[i] = _bullet[i] && _type[i] == BodyType3D.Dynamic ? SweepBullet(i, from, to) : to;
                }
                FixVec3 w = _angVel[i];
                if (w.X.Raw != 0 || w.Y.Raw != 0 || w.Z.Raw != 0)
                {
                    // q' = q + dt/2 * (w, 0) * q, renormalized.
                    FixQuat q = _orient[i];
                    // Normalizing after the update keeps fixed-point rounding from drifting the
                    // quaternion away from unit length. Anisotropic bodies then refresh their
                    // world inverse inertia for the new orientation.
                    FixQuat spin = FixMath.Multiply(new FixQuat(w.X, w.Y, w.Z, Fixed32.Zero), q);
                    _orient[i] = FixMath.Normalize(new FixQuat(
                        q.X + spin.X * halfDt, q.Y + spin.Y * halfDt,
                        q.Z + spin.Z * halfDt, q.W + spin.W * halfDt));
                    if (_aniso[i])
                        _worldInvI[i] = InertiaTensor3D.WorldInverse(_orient[i], _invInertiaDiag[i]);
                }
            }

            // Each manifold has exactly one PositionAnchor contact (its deepest point). Each
            // iteration therefore corrects every solver pair once, not once per manifold point.
            for (int iteration = 0; iteration < PositionIterations; iteration++)
                for (int c = 0; c < _activeContactCount; c++)
                    if (_activeContacts[c].PositionAnchor) SolvePosition(in _activeContacts[c]);

            // Proxies are refreshed after integration and correction, so the broadphase tree holds
            // final positions. LastBroadphaseRefreshCount counts these refreshes.
            for (int i = 0; i < _count; i++)
            {
                if (!_alive[i] || !(IsSolvable(i) || _type[i] == BodyType3D.Kinematic)) continue;
                RefreshProxy(i);
                LastBroadphaseRefreshCount++;
            }

            // Sleep reads the post-solve velocities, and the warm cache is rebuilt last from this
            // step's solved contacts.
            UpdateSleep(dt);
            PublishContactEvents();
            RebuildWarmManifolds();
        }

        /// <summary>
        /// A body is solvable only when alive, dynamic and awake. Kinematic and static bodies are
        /// never solvable.
        /// </summary>
        private bool IsSolvable(int i) => _alive[i] && _type[i] == BodyType3D.Dynamic && _awake[i];

        /// <summary>
        /// Each linear and angular component is tested on its own against WakeSpeed, so this is a
        /// per-axis test rather than a test of vector length.
        /// </summary>
        private bool ExceedsWakeSpeed(int i)
            => RawMagnitudeExceeds(_vel[i].X.Raw, WakeSpeed.Raw) ||
               RawMagnitudeExceeds(_vel[i].Y.Raw, WakeSpeed.Raw) ||
               RawMagnitudeExceeds(_vel[i].Z.Raw, WakeSpeed.Raw) ||
               RawMagnitudeExceeds(_angVel[i].X.Raw, WakeSpeed.Raw) ||
               RawMagnitudeExceeds(_angVel[i].Y.Raw, WakeSpeed.Raw) ||
               RawMagnitudeExceeds(_angVel[i].Z.Raw, WakeSpeed.Raw);

        // One solver contact per manifold point, in ascending feature order, seeded from the
        // warm cache when the pair, its generations and its normal still match.
        private void AddContacts(int a, int b, in ContactManifold3D manifold)
        {
            FixVec3 n = manifold.Normal;
            // FindWarmManifold gives -1 when nothing is cached. With WarmStarting off the cache is
            // never consulted.
            int warm = WarmStarting ? FindWarmManifold(PairKey(a, b)) : -1;
            // Cached impulses are reused only if both slots still hold the same body generation,
            // so a reused slot does not inherit another body's impulses. The cached normal must
            // also stay within WarmNormalThreshold of the new one.
            bool warmUsable = warm >= 0 &&
                _warmManifolds[warm].GenerationA == _generation[a] &&
                _warmManifolds[warm].GenerationB == _generation[b] &&
                FixMath.DotRaw(_warmManifolds[warm].Normal, n) >= WarmNormalThreshold.Raw;
            // Friction is the geometric mean of the two bodies' values: 0.25 and 1 give 0.5.
            // Restitution takes the larger of the two.
            Fixed32 friction = Fixed32.Sqrt(_friction[a] * _friction[b]);
            Fixed32 restitution = Fixed32.Max(_restitution[a], _restitution[b]);
            int deepest = DeepestPointIndex(in manifold);
            // The conjugate serves as the inverse because integration keeps orientations
            // normalized. It stores contact offsets in each body's local frame.
            FixQuat inverseA = new FixQuat(-_orient[a].X, -_orient[a].Y, -_orient[a].Z, _orient[a].W);
            FixQuat inverseB = new FixQuat(-_orient[b].X, -_orient[b].Y, -_orient[b].Z, _orient[b].W);

            // An insertion sort of manifold point indices by FeatureId, in a four-slot buffer.
            // Feature ids 9, 2, 5 give order 1, 2, 0. The solver then meets contacts in the same
            // order whatever order the manifold listed them in.
            Span<int> order = stackalloc int[4];
            for (int p = 0; p < manifold.Count; p++)
            {
                int q = p;
                while (q > 0 && manifold.GetPoint(order[q - 1]).FeatureId > manifold.GetPoint(p).FeatureId)
                {
                    order[q] = order[q - 1];
                    q--;
                }
                order[q] = p;
            }

            for (int k = 0; k < manifold.Count; k++)
            {
                int p = order[k];
                ManifoldPoint3D point = manifold.GetPoint(p);
                // These are the offsets from each body's centre to its own contact point, used for
                // the angular terms.
                FixVec3 rA = point.PointA - _pos[a];
                FixVec3 rB = point.PointB - _pos[b];
                // A FeatureId that is not unique becomes 0, and 0 never matches the warm cache
                // below. PairHead marks the pair's first contact, which UpdateSleep uses to union
                // each pair once. PositionAnchor marks the deepest point.
                var contact = new Contact
                {
                    A = a, B = b, Normal = n, RA = rA, RB = rB,
                    LocalA = inverseA.Rotate(rA), LocalB = inverseB.Rotate(rB),
                    InitialSeparation = (point.PointB - point.PointA).Dot(n),
                    Penetration = manifold.GetPenetration(p),
                    Friction = friction,
                    FeatureId = IsUniqueFeature(in manifold, p) ? point.FeatureId : 0u,
                    PairHead = k == 0,
                    PositionAnchor = p == deepest,
                };
                // This is the velocity of B's contact point relative to A's. A negative value
                // along the normal means the bodies are closing.
                FixVec3 relative = _vel[b] + _angVel[b].Cross(rB) - _vel[a] - _angVel[a].Cross(rA);
                Fixed32 approach = relative.Dot(n);
                // Bounce applies only when the bodies close faster than BounceThreshold.
                // Restitution 0.5 with approach -4 gives a target bounce of 2.
                contact.Bounce = approach < -BounceThreshold ? -(restitution * approach) : Fixed32.Zero;
                // The cached tangent impulse is projected onto the current tangent plane, because
                // the normal may have turned slightly within the accepted band.
                if (warmUsable && contact.FeatureId != 0u &&
                    _warmManifolds[warm].TryGet(contact.FeatureId, out WarmPoint3D cached))
                {
                    contact.NormalImpulse = cached.NormalImpulse;
                    contact.TangentImpulse = ProjectTangent(cached.TangentImpulse, n);
                }
                if (_activeContactCount >= _activeContacts.Length)
                    Array.Resize(ref _activeContacts, _activeContacts.Length * 2);
                _activeContacts[_activeContactCount++] = contact;
            }
        }

        // Islands of touching awake dynamic bodies sleep together once every member has stayed
        // under the sleep tolerances for TimeToSleep.
        private void UpdateSleep(Fixed32 dt)
        {
            // Island roots hold the smallest sleep timer of their members. MaxValue is the neutral
            // start, so a root with no solvable members cannot lower anything.
            EnsureIslandCapacity();
            for (int i = 0; i < _count; i++)
            {
                _island[i] = i;
                _islandMinSleep[i] = Fixed32.MaxValue;
            }
            // Union runs only through pair-head contacts, so each touching pair is considered
            // once.
            for (int c = 0; c < _activeContactCount; c++)
                if (_activeContacts[c].PairHead) UnionIfDynamic(_activeContacts[c].A, _activeContacts[c].B);

            for (int i = 0; i < _count; i++)
            {
                if (!IsSolvable(i)) continue;
                FixVec3 v = _vel[i], w = _angVel[i];
                bool moving = RawMagnitudeExceeds(v.X.Raw, LinSleepTol.Raw) ||
                              RawMagnitudeExceeds(v.Y.Raw, LinSleepTol.Raw) ||
                              RawMagnitudeExceeds(v.Z.Raw, LinSleepTol.Raw) ||
                              RawMagnitudeExceeds(w.X.Raw, AngSleepTol.Raw) ||
                              RawMagnitudeExceeds(w.Y.Raw, AngSleepTol.Raw) ||
                              RawMagnitudeExceeds(w.Z.Raw, AngSleepTol.Raw);
                // Any component over its tolerance resets the timer. Otherwise the timer grows by
                // dt.
                _sleepTime[i] = moving ? Fixed32.Zero : _sleepTime[i] + dt;
                int root = Find(i);
                // One moving member holds its whole island awake. Timers of 0.6 and 0.1 with a
                // TimeToSleep of 0.5 give a minimum of 0.1, so the island stays awake.
                _islandMinSleep[root] = Fixed32.Min(_islandMinSleep[root], _sleepTime[i]);
            }

            for (int i = 0; i < _count; i++)
            {
                // Bodies that fall asleep have their velocities zeroed, so they wake from rest.
                if (!IsSolvable(i) || _islandMinSleep[Find(i)] < TimeToSleep) continue;
                _awake[i] = false;
                _vel[i] = FixVec3.Zero;
                _angVel[i] = FixVec3.Zero;
            }
        }

        #endregion

        #region Raycast

        /// <summary>Nearest body hit by the ray within <paramref name="maxDistance"/>; the
        /// direction need not be unit length.</summary>
        public bool Raycast(FixVec3 origin, FixVec3 direction, Fixed32 maxDistance,
            out RaycastHit3D hit, uint layerMask = uint.MaxValue)
        {
            hit = default;
            // A direction that cannot be normalized, such as a zero vector, hits nothing. After
            // normalizing, maxDistance is measured in world units along the ray.
            if (!RayCast3D.TryNormalizeDirection(direction, out FixVec3 dir)) return false;
            _queryScratch.Clear();
            // The tree is queried with a box around the ray segment, and each candidate is then
            // tested exactly.
            _tree.Query(RayBox(origin, dir, maxDistance), _queryScratch);
            // Sorting the ids makes the result independent of tree traversal order. With the
            // strict comparison below, the lower id wins when two hits are at equal distance.
            _queryScratch.Sort();
            bool found = false;
            foreach (int i in _queryScratch)
            {
                // A body is tested only if its category bits share at least one bit with
                // layerMask.
                if (!_alive[i] || (_filter[i].CategoryBits & layerMask) == 0) continue;
                RayHit3D candidate = RayVsBody(origin, dir, i);
                if (!candidate.Hit || candidate.Distance > maxDistance) continue;
                if (found && candidate.Distance >= hit.Distance) continue;
                hit = new RaycastHit3D(Handle(i), candidate.Point, candidate.Normal, candidate.Distance, _userData[i]);
                found = true;
            }
            return found;
        }

        #endregion

        #region Snapshot writing

        /// <summary>Byte-exact world state in the layout <see cref="Restore"/> reads.</summary>
        public byte[] Snapshot()
        {
            // Capacity is an estimate from the counts, so the list rarely has to grow while
            // writing.
            var w = new List<byte>(12 + _count * (SnapshotBodyBytes + 12) +
                _touchingPairCount * SnapshotTouchEntryBytes + _warmManifoldCount * SnapshotWarmEntryBytes);
            // The header is the slot count, then the free-slot list, so Restore can rebuild slot
            // reuse exactly.
            WriteInt(w, _count);
            WriteInt(w, _free.Count);
            for (int k = 0; k < _free.Count; k++) WriteInt(w, _free[k]);
            for (int i = 0; i < _count; i++)
            {
                // Each slot, alive or dead, writes the same fields in this order. The three-int
                // extent slot's meaning depends on the shape.
                w.Add(_alive[i] ? (byte)1 : (byte)0);
                w.Add((byte)_type[i]);
                w.Add((byte)_shape[i]);
                WriteInt(w, _generation[i]);
                WriteVector(w, _pos[i]);
                WriteInt(w, _orient[i].X.Raw); WriteInt(w, _orient[i].Y.Raw);
                WriteInt(w, _orient[i].Z.Raw); WriteInt(w, _orient[i].W.Raw);
                WriteVector(w, _vel[i]);
                WriteVector(w, _angVel[i]);
                WriteInt(w, _radius[i].Raw);
                if (_shape[i] == ShapeType3D.Sphere)
                {
                    // Spheres carry their canonical inverse inertia in the extent slot.
                    WriteInt(w, _invI[i].Raw); WriteInt(w, 0); WriteInt(w, 0);
                }
                else if (_alive[i] && _shape[i] == ShapeType3D.Convex)
                {
                    // Convex bodies name their registered hull: content hash and vertex count.
                    HullTopology3D hull = _hulls[_radius[i].Raw];
                    WriteInt(w, unchecked((int)(uint)hull.ContentHash));
                    WriteInt(w, unchecked((int)(uint)(hull.ContentHash >> 32)));
                    WriteInt(w, hull.Vertices.Length);
                }
                else WriteVector(w, _half[i]);
                WriteInt(w, _invMass[i].Raw);
                WriteInt(w, _restitution[i].Raw);
                WriteInt(w, _friction[i].Raw);
                WriteInt(w, _userData[i]);
                byte flags = 0;
                if (_awake[i]) flags |= AwakeSnapshotFlag;
                if (_fixedRotation[i]) flags |= FixedRotationSnapshotFlag;
                if (_bullet[i]) flags |= BulletSnapshotFlag;
                if (_sensor[i]) flags |= SensorSnapshotFlag;
                w.Add(flags);
                WriteInt(w, _sleepTime[i].Raw);
            }

            // The magic value opens the collision-filter section that follows the body records.
            WriteInt(w, SnapshotFilterExtensionMagic);
            for (int i = 0; i < _count; i++)
            {
                WriteInt(w, unchecked((int)_filter[i].CategoryBits));
                WriteInt(w, unchecked((int)_filter[i].MaskBits));
                WriteInt(w, _filter[i].GroupIndex);
            }
            // Touching pairs carry generations and sensor flags, so restored events and wake logic
            // see the same contacts.
            WriteInt(w, _touchingPairCount);
            for (int t = 0; t < _touchingPairCount; t++)
            {
                ref readonly TouchPair3D pair = ref _touchingPairs[t];
                WriteInt(w, pair.A); WriteInt(w, pair.B);
                WriteInt(w, pair.GenerationA); WriteInt(w, pair.GenerationB);
                WriteVector(w, pair.Normal);
                WriteInt(w, pair.Penetration.Raw);
                WriteInt(w, pair.PointCount);
                WriteInt(w, pair.IsSensor ? 1 : 0);
            }
            // Each warm manifold always writes all four point slots, whatever its count, so every
            // entry has the same size.
            WriteInt(w, _warmManifoldCount);
            for (int m = 0; m < _warmManifoldCount; m++)
            {
                ref readonly WarmManifold3D manifold = ref _warmManifolds[m];
                WriteInt(w, manifold.A); WriteInt(w, manifold.B);
                WriteInt(w, manifold.GenerationA); WriteInt(w, manifold.GenerationB);
                WriteVector(w, manifold.Normal);
                WriteInt(w, manifold.Count);
                for (int p = 0; p < 4; p++)
                {
                    WarmPoint3D point = manifold.Get(p);
                    WriteInt(w, unchecked((int)point.FeatureId));
                    WriteInt(w, point.NormalImpulse.Raw);
                    WriteVector(w, point.TangentImpulse);
                }
            }
            return w.ToArray();
        }

        /// <summary>32-bit FNV-1a digest of <see cref="Snapshot"/>: equal for equal world states.</summary>
        public uint StateHash()
        {
            // Each call builds a full snapshot first, so its cost grows with the world. The same
            // state always yields the same digest.
            var hash = Fnv1a32.Create();
            foreach (byte b in Snapshot()) hash.FoldByte(b);
            return hash.Value;
        }

        private static void WriteVector(List<byte> w, FixVec3 v)
        {
            WriteInt(w, v.X.Raw);
            WriteInt(w, v.Y.Raw);
            WriteInt(w, v.Z.Raw);
        }

        #endregion

        #region GJK narrowphase

        // Each GJK/EPA query runs in a frame centred between the two bodies, so large world
        // coordinates keep the precision of a small overlap. The normal points from the
        // pair's A body to its B body. The point is the rounded body's deepest support moved
        // half the depth back toward the other body (a hull's support along a face normal is
        // an arbitrary corner of that face); between two hulls it is midway between both.

        private bool CollideConvexSphereGjk(int convex, int sphere, bool convexIsA,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point, out bool boundaryAccepted)
        {
            // TryRelativePoint, the sphere inflation check and hull creation can each refuse. When
            // any of them does, the pair reports no contact instead of a guess.
            FixVec3 origin = ContactFrameOrigin(_pos[convex], _pos[sphere]);
            if (!TryRelativePoint(origin, _pos[convex], out FixVec3 localConvex) ||
                !TryRelativePoint(origin, _pos[sphere], out FixVec3 localSphere) ||
                !CanInflateLocalSphere(localSphere, _radius[sphere]) ||
                !LocalHullSupport3D.TryCreate(_hulls[_radius[convex].Raw].Vertices, localConvex,
                    _orient[convex], out LocalHullSupport3D hull))
                return NoContact(out normal, out penetration, out point, out boundaryAccepted);
            var ball = new SphereSupport3D(localSphere, _radius[sphere]);
            // The pair's A body is always passed first, so the normal points from A to B. The
            // rounded flag marks which side is the sphere.
            return convexIsA
                ? CollideLocalGjk(hull, ball, origin, localConvex, localSphere, RoundedB,
                    out normal, out penetration, out point, out boundaryAccepted)
                : CollideLocalGjk(ball, hull, origin, localSphere, localConvex, RoundedA,
                    out normal, out penetration, out point, out boundaryAccepted);
        }

        private bool CollideConvexCapsuleGjk(int convex, int capsule, bool convexIsA,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point, out bool boundaryAccepted)
        {
            FixVec3 origin = ContactFrameOrigin(_pos[convex], _pos[capsule]);
            // The capsule's half-length is its half extent's Y, rotated into the world. Its end
            // points are the centre minus and plus this axis.
            FixVec3 axis = _orient[capsule].Rotate(new FixVec3(Fixed32.Zero, _half[capsule].Y, Fixed32.Zero));
            if (!TryRelativePoint(origin, _pos[convex], out FixVec3 localConvex) ||
                !TryRelativePoint(origin, _pos[capsule], out FixVec3 localCapsule) ||
                !TryOffsetPoint(localCapsule, axis, subtract: true, out FixVec3 end0) ||
                !TryOffsetPoint(localCapsule, axis, subtract: false, out FixVec3 end1) ||
                !CanInflateLocalSphere(end0, _radius[capsule]) ||
                !CanInflateLocalSphere(end1, _radius[capsule]) ||
                !LocalHullSupport3D.TryCreate(_hulls[_radius[convex].Raw].Vertices, localConvex,
                    _orient[convex], out LocalHullSupport3D hull))
                return NoContact(out normal, out penetration, out point, out boundaryAccepted);
            var pill = new CapsuleSupport3D(end0, end1, _radius[capsule]);
            return convexIsA
                ? CollideLocalGjk(hull, pill, origin, localConvex, localCapsule, RoundedB,
                    out normal, out penetration, out point, out boundaryAccepted)
                : CollideLocalGjk(pill, hull, origin, localCapsule, localConvex, RoundedA,
                    out normal, out penetration, out point, out boundaryAccepted);
        }

        private bool CollideConvexConvexGjk(int a, int b,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point, out bool boundaryAccepted)
        {
            FixVec3 origin = ContactFrameOrigin(_pos[a], _pos[b]);
            if (!TryRelativePoint(origin, _pos[a], out FixVec3 localA) ||
                !TryRelativePoint(origin, _pos[b], out FixVec3 localB) ||
                !LocalHullSupport3D.TryCreate(_hulls[_radius[a].Raw].Vertices, localA, _orient[a], out LocalHullSupport3D hullA) ||
                !LocalHullSupport3D.TryCreate(_hulls[_radius[b].Raw].Vertices, localB, _orient[b], out LocalHullSupport3D hullB))
                return NoContact(out normal, out penetration, out point, out boundaryAccepted);
            // Two hulls have no rounded side, so the contact point is the midpoint of both
            // supports.
            return CollideLocalGjk(hullA, hullB, origin, localA, localB, RoundedNone,
                out normal, out penetration, out point, out boundaryAccepted);
        }

        // Collide's GJK fallback: every other pair with a convex or capsule body has its own
        // branch there, so only two hulls reach it, and they take the hull-hull query.
        private bool CollideGjk(int a, int b,
            out FixVec3 normal, out Fixed32 penetration, out FixVec3 point, out bool boundaryAccepted)
            => CollideConvexConvexGjk(a, b, out normal, out penetration, out point, out boundaryAccepted);

        private const int RoundedNone = 0, RoundedA = 1, RoundedB = 2;

        // An unresolved overlap (EPA gave up, or went deeper than MaxConvexPenetration) still
        // counts as a contact, but is not accepted as a boundary for the exact manifolds: it
        // keeps the centre-to-centre normal, or the capped depth.
        private static bool CollideLocalGjk<TA, TB>(TA a, TB b, FixVec3 origin, FixVec3 centerA, FixVec3 centerB,
            int rounded, out FixVec3 normal, out Fixed32 penetration, out FixVec3 point, out bool boundaryAccepted)
            where TA : struct, ISupport3D
            where TB : struct, ISupport3D
        {
            GjkPenetrationStatus3D status;
            try
            {
                // An arithmetic overflow inside the query is treated as separation rather than
                // thrown to Step.
                status = Gjk3D.ClassifyPenetration(a, b, out normal, out penetration, 48);
            }
            catch (OverflowException)
            {
                status = GjkPenetrationStatus3D.Separated;
                normal = default;
                penetration = default;
            }
            if (status == GjkPenetrationStatus3D.Separated)
                return NoContact(out normal, out penetration, out point, out boundaryAccepted);

            // Only a resolved depth within MaxConvexPenetration may serve as a boundary for the
            // exact manifold builders.
            boundaryAccepted = status == GjkPenetrationStatus3D.Resolved && penetration <= MaxConvexPenetration;
            if (status != GjkPenetrationStatus3D.Resolved)
            {
                FixVec3 between = DirectionWide(centerA, centerB);
                normal = CanonicalizeDerivedContactNormal(between, between);
                penetration = Fixed32.Zero;
            }
            else
            {
                // A resolved depth is clamped into the range from zero to MaxConvexPenetration.
                normal = CanonicalizeDerivedContactNormal(normal, normal);
                penetration = Fixed32.Min(Fixed32.Max(penetration, Fixed32.Zero), MaxConvexPenetration);
            }

            // With depth 0.2 and B rounded, the point is B's support along -normal moved 0.1 along
            // the normal, halfway into the overlap.
            FixVec3 halfDepth = normal * (penetration * Fixed32.Half);
            FixVec3 deepest = rounded == RoundedB ? b.Support(-normal) + halfDepth
                : rounded == RoundedA ? a.Support(normal) - halfDepth
                : MidpointWide(a.Support(normal), b.Support(-normal));
            // The point is translated back from the local frame to world space, and a failed
            // translation drops the contact.
            if (!TryTranslatePoint(origin, deepest, out point))
                return NoContact(out normal, out penetration, out point, out boundaryAccepted);
            return true;
        }

        /// <summary>
        /// This zeroes every out value and returns false, so callers can return it directly.
        /// </summary>
        private static bool NoContact(out FixVec3 normal, out Fixed32 penetration, out FixVec3 point, out bool boundaryAccepted)
        {
            normal = default;
            penetration = default;
            point = default;
            boundaryAccepted = false;
            return false;
        }

        // A face manifold replaces the separating-axis or GJK single contact only when it agrees
        // with that result: the same normal (within the warm-start band) and the same depth.
        private static bool IsFacePromotionCompatible(
            in ContactManifold3D manifold, FixVec3 normal, Fixed32 depth, bool accepted)
        {
            // A manifold without points, or a result not accepted as a boundary, never promotes.
            // The normals must also agree to WarmNormalThreshold and the depths to
            // FacePromotionDepthTolerance.
            if (!accepted || manifold.Count < 1) return false;
            if (FixMath.DotRaw(manifold.Normal, normal) < WarmNormalThreshold.Raw) return false;
            return Fixed32.Abs(manifold.Penetration - depth) <= FacePromotionDepthTolerance;
        }

        #endregion
    }
}
