/*
 * Exercises the 2D fixed-point physics world through short scripted scenes. Most tests build a
 * fresh PhysicsWorld2D, add bodies through BodyDef2D factories and advance it with Step in fixed
 * 1/60 s ticks, then assert positions, velocities, contact events or query results. The tests
 * cover resting shapes, friction, joints, sensors and contact transitions, raycasts and overlaps
 * with layer masks, bullet continuous collision, the character controller, and snapshot and
 * restore determinism. The tile collider and the GJK and swept-circle helpers are called directly,
 * without a world. Each assertion's tolerance follows from the shape sizes chosen, so changing a
 * size means recomputing its range.
 */
using System.IO;
using Lornera.Engine.Core;
using Lornera.Engine.Physics;
using Lornera.Engine.Physics.Physics2D;

namespace Lornera.Tests.Physics;

public class PhysicsWorld2DTests
{
    /// <summary>
    /// Every Run step uses this fixed tick, so step counts convert to seconds at 60 per second; for
    /// example, 240 steps is 4 s.
    /// </summary>
    private static readonly Fixed32 Dt = Fixed32.FromDouble(1.0 / 60.0);

    private static Fixed32 F(double value) => Fixed32.FromDouble(value);
    private static FixVec2 V(double x, double y) => new(F(x), F(y));

    // A floor of unit static box tiles whose top is at y = 0, spanning x in [from, to).
    private static void TileFloor(PhysicsWorld2D world, int from, int to)
    {
        // Each tile is centred at (x + 0.5, -0.5) with half extents 0.5, so tile x covers [x, x +
        // 1] by [-1, 0] and neighbouring tiles share edges with no gap.
        for (int x = from; x < to; x++)
            world.CreateBody(BodyDef2D.BoxShape(V(x + 0.5, -0.5), V(0.5, 0.5), BodyType2D.Static));
    }

    private static void Run(PhysicsWorld2D world, int steps)
    {
        for (int i = 0; i < steps; i++) world.Step(Dt);
    }

    [Fact]
    public void CirclePolygonAndCapsuleFallOntoTilesAndRest()
    {
        var world = new PhysicsWorld2D();
        TileFloor(world, -6, 6);
        var circle = world.CreateBody(BodyDef2D.Circle(V(-3, 2), F(0.5)));
        // At x = 0.5 with half width 0.5, the box sits exactly over the tile spanning [0, 1], so
        // any sideways push from tile seams shows up in the final X check.
        var box = world.CreateBody(BodyDef2D.BoxShape(V(0.5, 3), V(0.5, 0.25)));
        var capsule = world.CreateBody(BodyDef2D.Capsule(V(3, 4), V(-0.5, 0), V(0.5, 0), F(0.25)));

        Run(world, 240);

        // Each resting height is the shape's half-height above the tile tops at y = 0: radius 0.5
        // for the circle, half extent 0.25 for the box, and radius 0.25 for the capsule, whose
        // segment lies horizontal.
        Assert.InRange(world.GetPosition(circle).Y.ToFloat(), 0.47f, 0.51f);
        Assert.InRange(world.GetPosition(box).Y.ToFloat(), 0.22f, 0.26f);
        Assert.InRange(world.GetPosition(capsule).Y.ToFloat(), 0.22f, 0.26f);
        // After 4 s each body must also be nearly still, with a speed under 0.05, and not merely
        // at the right height.
        foreach (var id in new[] { circle, box, capsule })
            Assert.True(world.GetLinearVelocity(id).Length.ToFloat() < 0.05f);
        Assert.InRange(world.GetPosition(box).X.ToFloat(), 0.45f, 0.55f);
    }

    [Theory]
    [InlineData(0.3)]
    [InlineData(1.0)]
    public void BoxWithFrictionStaysWhereItLanded(double friction)
    {
        var world = new PhysicsWorld2D();
        world.CreateBody(BodyDef2D.BoxShape(V(0, -0.5), V(10, 0.5), BodyType2D.Static));
        var def = BodyDef2D.BoxShape(V(0, 3), V(0.5, 0.5));
        // Friction is set on the falling box only, and both values, 0.3 and 1.0, must hold it in
        // place.
        def.Friction = F(friction);
        var box = world.CreateBody(def);

        // 120 steps (2 s) let the box fall from y = 3 and settle, and its X then becomes the
        // reference. Over the next 600 steps (10 s) it may drift by at most 0.0001.
        Run(world, 120);
        float landed = world.GetPosition(box).X.ToFloat();
        Run(world, 600);
        Assert.InRange(world.GetPosition(box).X.ToFloat() - landed, -0.0001f, 0.0001f);
    }

    [Fact]
    public void DistanceAndRevoluteJointsHoldTheirAnchors()
    {
        var world = new PhysicsWorld2D();
        var pivot = world.CreateBody(BodyDef2D.Circle(V(0, 5), F(0.1), BodyType2D.Static));
        var bob = world.CreateBody(BodyDef2D.Circle(V(2, 5), F(0.25)));
        // The distance joint keeps the bob 2 units from the static pivot. It starts level, and
        // gravity swings it down while the length must stay between 1.95 and 2.05.
        world.CreateJoint(JointType2D.Distance, pivot, bob, V(0, 5), V(2, 5));
        var hinge = world.CreateBody(BodyDef2D.Circle(V(-5, 5), F(0.1), BodyType2D.Static));
        // The bar is centred at (-4, 5) with a half length of 1, so its left end at (-5, 5)
        // coincides with the hinge anchor given to the revolute joint.
        var bar = world.CreateBody(BodyDef2D.BoxShape(V(-4, 5), V(1, 0.1)));
        world.CreateJoint(JointType2D.Revolute, hinge, bar, V(-5, 5), V(-5, 5));

        Run(world, 120);

        Assert.InRange(FixMath.Distance(world.GetPosition(bob), V(0, 5)).ToFloat(), 1.95f, 2.05f);
        Assert.True(world.GetPosition(bob).Y.ToFloat() < 4.5f); // it swung down
        // The bar's end (local -1, 0) stays on the hinge while the bar swings.
        Fixed32 angle = world.GetAngle(bar);
        // Rotating the local end (-1, 0) by the angle gives (-cos, -sin), so subtracting (cos,
        // sin) from the centre yields that end in world space.
        FixVec2 end = world.GetPosition(bar) - new FixVec2(Fixed32.Cos(angle), Fixed32.Sin(angle));
        Assert.True(FixMath.Distance(end, V(-5, 5)).ToFloat() < 0.05f);
        // An angle below -0.5 radians shows the free end really swung clockwise and down, rather
        // than the joint just freezing the bar.
        Assert.True(angle.ToFloat() < -0.5f);
    }

    [Fact]
    public void ContactEventsReportBeginPersistAndEndAndSensorsDoNotBlock()
    {
        var world = new PhysicsWorld2D();
        TileFloor(world, -2, 2);
        // The ball lands on the tiles once. Counting exactly one Begin for it shows that neither a
        // bounce nor a tile seam re-opens the contact.
        var ball = world.CreateBody(BodyDef2D.Circle(V(-1.5, 1), F(0.5)));
        // The sensor box covers [0.5, 1.5] on both axes, directly under the small circle that
        // falls from y = 2.5.
        var sensorDef = BodyDef2D.BoxShape(V(1, 1), V(0.5, 0.5), BodyType2D.Static);
        sensorDef.IsSensor = true;
        var sensor = world.CreateBody(sensorDef);
        var through = world.CreateBody(BodyDef2D.Circle(V(1, 2.5), F(0.25)));

        int begins = 0, sensorBegins = 0;
        for (int i = 0; i < 90; i++)
        {
            world.Step(Dt);
            foreach (var t in world.DrainContactTransitions())
            {
                // Only Begin transitions are counted; every other phase is skipped.
                if (t.Phase != ContactPhase.Begin) continue;
                if (t.A == ball || t.B == ball) begins++;
                if (t.IsSensor && (t.A == sensor || t.B == sensor)) sensorBegins++;
            }
        }
        Assert.Equal(1, begins);
        Assert.Equal(1, sensorBegins);
        // Ending below 0.3 means the 0.25 radius circle rests on the floor near y = 0.25, not on
        // the sensor's top at 1.5.
        Assert.True(world.GetPosition(through).Y.ToFloat() < 0.3f); // fell through the sensor onto the floor
        var resting = Assert.Single(world.DrainContacts(), c => c.A == ball || c.B == ball);
        // The normal's sign depends on which body is A, so only its vertical direction is checked.
        Assert.True(resting.Normal.Y.ToFloat() > 0.9f || resting.Normal.Y.ToFloat() < -0.9f);

        // Teleporting the ball well above the floor separates it, and one step must then report
        // End.
        world.SetPosition(ball, V(-1.5, 5));
        world.Step(Dt);
        Assert.Contains(world.DrainContactTransitions(), t => t.Phase == ContactPhase.End && (t.A == ball || t.B == ball));
        // Destroying a body that still touches the floor must report its End transition on the
        // next step, and its id must become invalid.
        world.DestroyBody(through);
        world.Step(Dt);
        Assert.Contains(world.DrainContactTransitions(), t => t.Phase == ContactPhase.End && (t.A == through || t.B == through));
        Assert.False(world.IsValid(through));
    }

    [Fact]
    public void RaycastsAndOverlapQueriesFindShapesInOrderAndHonourLayers()
    {
        var world = new PhysicsWorld2D();
        // The box spans [-1, 1] on both axes. The circle on category 2 spans y 3.5 to 4.5. The
        // capsule at x = 4 has a vertical segment of ±1 and radius 0.5, so its near side is at x =
        // 4.5.
        var box = world.CreateBody(BodyDef2D.BoxShape(V(0, 0), V(1, 1), BodyType2D.Static));
        var circleDef = BodyDef2D.Circle(V(0, 4), F(0.5), BodyType2D.Static);
        circleDef.Filter = new CollisionFilter(2u, CollisionFilter.AllBits, 0);
        var circle = world.CreateBody(circleDef);
        var capsule = world.CreateBody(BodyDef2D.Capsule(V(4, 0), V(0, -1), V(0, 1), F(0.5), BodyType2D.Static));

        // The direction (0, -3) is not unit length, yet the expected distance is 5.5, the gap from
        // y = 10 to the circle's top at 4.5, so hit distances are in world units.
        Assert.True(world.Raycast(V(0, 10), V(0, -3), F(20), out var hit));
        Assert.Equal(circle, hit.Body);
        Assert.InRange(hit.Distance.ToFloat(), 5.49f, 5.51f);
        Assert.True(hit.Normal.Y.ToFloat() > 0.99f);

        var all = new List<RaycastHit2D>();
        world.RaycastAll(V(0, 10), V(0, -1), F(20), all);
        // RaycastAll lists hits nearest first: the circle at distance 5.5, then the box top at y =
        // 1.
        Assert.Equal(new[] { circle, box }, all.Select(h => h.Body));
        Assert.InRange(all[1].Point.Y.ToFloat(), 0.99f, 1.01f);

        // Mask 1u excludes the circle's category 2, so the ray goes on to the box.
        Assert.True(world.Raycast(V(0, 10), V(0, -1), F(20), out hit, layerMask: 1u));
        Assert.Equal(box, hit.Body);
        Assert.True(world.Raycast(V(10, 0), V(-1, 0), F(20), out hit));
        Assert.Equal(capsule, hit.Body);
        Assert.InRange(hit.Point.X.ToFloat(), 4.49f, 4.51f);
        Assert.False(world.Raycast(V(10, 10), V(1, 0), F(20), out _));
        // A limit of 5 ends half a unit before the circle's surface at distance 5.5.
        Assert.False(world.Raycast(V(0, 10), V(0, -1), F(5), out _));

        var found = new List<BodyId2D>();
        // The query circle spans x 1.6 to 3.6, so it reaches the capsule's side at 3.5 but not the
        // box edge at x = 1.
        world.OverlapCircle(V(2.6, 0), F(1), found);
        Assert.Equal(new[] { capsule }, found);
        found.Clear();
        // This box covers part of the square and the circle's column, and the expected order is
        // box, then circle.
        world.OverlapAabb(new Aabb2D(V(-0.5, -0.5), V(0.5, 5)), found);
        Assert.Equal(new[] { box, circle }, found);
        found.Clear();
        // With mask 2u only the category-2 circle remains.
        world.OverlapAabb(new Aabb2D(V(-0.5, -0.5), V(0.5, 5)), found, layerMask: 2u);
        Assert.Equal(new[] { circle }, found);
    }

    [Fact]
    public void BulletsDoNotTunnelThroughThinWalls()
    {
        // Fire builds a gravity-free world with a wall 0.1 thick, whose near face is at x = 4.95,
        // and shoots a 0.1 radius circle at 600 units/s, which is 10 units per tick.
        FixVec2 Fire(bool bullet)
        {
            var world = new PhysicsWorld2D { Gravity = FixVec2.Zero };
            world.CreateBody(BodyDef2D.BoxShape(V(5, 0), V(0.05, 2), BodyType2D.Static));
            var def = BodyDef2D.Circle(V(0, 0), F(0.1));
            def.LinearVelocity = V(600, 0);
            def.Bullet = bullet;
            var shot = world.CreateBody(def);
            Run(world, 3);
            return world.GetPosition(shot);
        }

        // Without bullet mode the first tick carries the circle from x = 0 to 10, clear over the
        // wall. With it, the circle must stop before the face.
        Assert.True(Fire(bullet: false).X.ToFloat() > 5.5f);
        Assert.True(Fire(bullet: true).X.ToFloat() < 4.96f);
    }

    [Fact]
    public void CharacterControllerLandsWalksAndStopsAtAWallOfTiles()
    {
        var world = new PhysicsWorld2D();
        // Floor tiles cover x 0 to 12, and a column of three tiles at x [10, 11] rises to y = 3.
        TileFloor(world, 0, 12);
        for (int y = 0; y < 3; y++)
            world.CreateBody(BodyDef2D.BoxShape(V(10.5, y + 0.5), V(0.5, 0.5), BodyType2D.Static));
        var character = new CharacterController2D(world, V(2, 2), F(0.4), F(1.6));

        for (int i = 0; i < 60; i++) character.Step(new CharacterInput2D(), Dt);
        Assert.True(character.Grounded);
        // The resting centre height of 0.8 is half of the 1.6 passed at construction.
        Assert.InRange(character.Position.Y.ToFloat(), 0.79f, 0.81f);

        for (int i = 0; i < 180; i++) character.Step(new CharacterInput2D { Move = Fixed32.One }, Dt);
        Assert.True(character.Grounded);
        // 9.6 is the wall face at x = 10 less the 0.4 passed at construction, so the walk ends
        // flush against the wall.
        Assert.InRange(character.Position.X.ToFloat(), 9.59f, 9.61f);
        for (int i = 0; i < 2; i++)
        {
            character.Step(new CharacterInput2D { Move = Fixed32.One }, Dt);
            Assert.InRange(character.Position.Y.ToFloat(), 0.79f, 0.81f); // the wall is too tall to step onto
        }

        // A Jump input alone must leave the ground on that very step, with positive vertical
        // velocity.
        character.Step(new CharacterInput2D { Jump = true }, Dt);
        Assert.False(character.Grounded);
        Assert.True(character.Velocity.Y.ToFloat() > 0);
    }

    [Fact]
    public void SweptCircleFarFromItsTargetFindsTheImpact()
    {
        // Toi is the fraction of the sweep, from the start point to the second point, at which the
        // two 0.5 radius circles first touch, with centres 1 apart. Large coordinates check that
        // this fraction stays accurate.
        Assert.True(Ccd2D.SweptCircleVsCircle(V(-400, 0), V(100, 0), F(0.5), V(0, 0), F(0.5), out Fixed32 toi));
        Assert.InRange(toi.ToFloat(), 0.795f, 0.8f); // 399 of 500 units
        Assert.True(Ccd2D.SweptCircleVsCircle(V(-300, 0), V(50, 0), F(0.5), V(0, 0), F(0.5), out toi));
        Assert.InRange(toi.ToFloat(), 0.85f, 0.857f); // 299 of 350 units
    }

    [Fact]
    public void CapsuleSunkDeepIntoAFloorIsPushedBackOnTop()
    {
        var world = new PhysicsWorld2D();
        // The floor's top is at y = 0. The capsule's centre starts 0.6 below it, deeper than its
        // 0.25 radius, so it must be pushed up to rest near 0.25.
        world.CreateBody(BodyDef2D.BoxShape(V(0, -1), V(5, 1), BodyType2D.Static));
        var capsule = world.CreateBody(BodyDef2D.Capsule(V(0, -0.6), V(-0.5, 0), V(0.5, 0), F(0.25)));

        Run(world, 120);

        Assert.InRange(world.GetPosition(capsule).Y.ToFloat(), 0.2f, 0.26f);

        // A long capsule lying across a diamond's tip goes out along its own normal, not a slanted face.
        var tip = new PhysicsWorld2D { Gravity = FixVec2.Zero };
        // The diamond's top vertex is at y = 1 and the capsule's lower edge at 0.8, so only the
        // tip overlaps. The single contact must have normal (0, 1), not that of either slanted
        // diamond face.
        tip.CreateBody(BodyDef2D.ConvexPolygon(V(0, 0), new[] { V(0, 1), V(-1, 0), V(0, -1), V(1, 0) }, BodyType2D.Static));
        tip.CreateBody(BodyDef2D.Capsule(V(0, 0.9), V(-5, 0), V(5, 0), F(0.1)));
        tip.Step(Dt);
        Assert.Equal(1f, Assert.Single(tip.DrainContacts()).Normal.Y.ToFloat(), 0.001f);
    }

    [Fact]
    public void TwoIdenticalRunsHashEquallyAndRestoreReplaysExactly()
    {
        // Build yields the same scene on every call: four boxes at rising, offset heights and a
        // circle above them, so two worlds stepped alike should hash equally.
        PhysicsWorld2D Build()
        {
            var world = new PhysicsWorld2D();
            TileFloor(world, -4, 4);
            for (int i = 0; i < 4; i++)
                world.CreateBody(BodyDef2D.BoxShape(V(-2 + i * 0.9, 1 + i), V(0.4, 0.4)));
            world.CreateBody(BodyDef2D.Circle(V(0.3, 6), F(0.3)));
            return world;
        }

        var first = Build();
        var second = Build();
        Run(first, 30);
        Run(second, 30);
        Assert.Equal(first.StateHash(), second.StateHash());

        // The snapshot holds the state at step 30, where the second world also stays.
        byte[] snapshot = first.Snapshot();
        Run(first, 60);
        uint later = first.StateHash();
        // The hash must change over 60 more steps, or the replay check below would pass trivially.
        Assert.NotEqual(second.StateHash(), later);

        uint configuration = first.RollbackConfigurationHash();
        first.Restore(snapshot);
        Assert.Equal(second.StateHash(), first.StateHash());
        Assert.Equal(configuration, first.RollbackConfigurationHash());
        Run(first, 60);
        Assert.Equal(later, first.StateHash());

        // A snapshot missing its last three bytes is rejected with InvalidDataException, and the
        // world keeps the state that hashes to later.
        Assert.Throws<InvalidDataException>(() => first.Restore(snapshot[..^3]));
        Assert.Equal(later, first.StateHash());
    }

    [Fact]
    public void TileColliderMovesBoxesFlushAgainstBlockedCells()
    {
        // Walkable everywhere except column x = 3.
        var tiles = new TileCollider2D((x, y) => x != 3, Fixed32.One);
        // The box has half size 0.25 and starts at x = 1.5; column 3 begins at x = 3. So X stops
        // at 2.75, with the right edge flush, while the unblocked 1-unit Y move reaches 2.5.
        FixVec2 moved = tiles.MoveBox(V(1.5, 1.5), V(0.25, 0.25), V(4, 1));
        Assert.Equal(2.75f, moved.X.ToFloat());
        Assert.Equal(2.5f, moved.Y.ToFloat());
        // With unit cells, the point (3.5, 0.2) lies in column 3.
        Assert.True(tiles.IsBlockedAt(V(3.5, 0.2)));
        // Column 1 is open all the way, so the circle moves the full 2 units up.
        Assert.Equal(V(1.5, 3.5), tiles.MoveCircle(V(1.5, 1.5), F(0.25), V(0, 2)));
    }

    [Fact]
    public void GjkFindsCirclePolygonPenetration()
    {
        var square = new PolygonSupport(new[] { V(-1, -1), V(1, -1), V(1, 1), V(-1, 1) });
        // The square's right face is at x = 1 and the circle's left edge at 0.75, so the depth is
        // 0.25 along x.
        Assert.True(Gjk2D.TryPenetration(square, new CircleSupport(V(1.25, 0), F(0.5)), out FixVec2 normal, out Fixed32 depth));
        Assert.InRange(depth.ToFloat(), 0.2f, 0.3f);
        Assert.True(Math.Abs(normal.X.ToFloat()) > 0.95f);
        // Centred at x = 3, the circle's nearest edge is at 2.5, clear of the square.
        Assert.False(Gjk2D.Intersect(square, new CircleSupport(V(3, 0), F(0.5))));
    }
}
