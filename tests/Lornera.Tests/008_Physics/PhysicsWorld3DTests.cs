/*
 * Runs the 3D fixed-point physics world through scripted scenes. Bodies created from BodyDef3D
 * factories fall onto a static slab in 1/60 s ticks. Tests then assert resting heights, stacking,
 * sleeping, contact events, raycasts and sphere overlaps with layer masks, bullet continuous
 * collision, filters and sensors, character controller save and load, and snapshot determinism.
 * GJK is called directly on box supports. NullPhysicsWorld3D is checked through IPhysicsWorld3D to
 * move nothing and report nothing.
 */
using System.IO;
using Lornera.Engine.Core;
using Lornera.Engine.Physics;
using Lornera.Engine.Physics.Physics3D;
using ContactPhase = Lornera.Engine.Physics.Physics3D.ContactPhase;

namespace Lornera.Tests.Physics;

public class PhysicsWorld3DTests
{
    private static readonly Fixed32 Dt = Fixed32.FromDouble(1.0 / 60.0);

    private static Fixed32 F(double value) => Fixed32.FromDouble(value);
    private static FixVec3 V(double x, double y, double z) => new(F(x), F(y), F(z));

    // A static slab whose top face is at y = 0.
    private static BodyId3D Floor(PhysicsWorld3D world)
        => world.CreateBody(BodyDef3D.BoxShape(V(0, -0.5, 0), V(20, 0.5, 20), BodyType3D.Static));

    private static void Run(PhysicsWorld3D world, int steps)
    {
        for (int i = 0; i < steps; i++) world.Step(Dt);
    }

    /// <summary>
    /// Bits 0, 1 and 2 of the index pick the sign of x, y and z, so the eight indices give the
    /// eight corners of an origin-centred cube with the given half size.
    /// </summary>
    private static FixVec3[] Cube(double half)
    {
        var vertices = new FixVec3[8];
        for (int i = 0; i < 8; i++)
            vertices[i] = V((i & 1) != 0 ? half : -half, (i & 2) != 0 ? half : -half, (i & 4) != 0 ? half : -half);
        return vertices;
    }

    [Fact]
    public void SphereDroppedOnStaticBox_RestsRaisesContactEventsAndSleeps()
    {
        var world = new PhysicsWorld3D();
        BodyId3D floor = Floor(world);
        // The checks below expect the floor, created first, as A and the ball as B.
        BodyId3D ball = world.CreateBody(BodyDef3D.Sphere(V(0, 3, 0), F(0.5)));

        bool began = false;
        for (int i = 0; i < 240; i++)
        {
            world.Step(Dt);
            foreach (ContactTransition3D t in world.DrainContactTransitions())
                began |= t.Phase == ContactPhase.Begin && t.A == floor && t.B == ball;
        }

        Assert.True(began);
        // A rest height of 0.5 is the radius above the slab top at y = 0.
        Assert.InRange(world.GetPosition(ball).Y.ToFloat(), 0.45f, 0.52f);
        // The normal points from A, the floor, to B, the ball, straight up.
        Assert.Contains(world.DrainContacts(), c => c.A == floor && c.B == ball && c.Normal.Y.ToFloat() > 0.99f);
        // After 4 s at rest the ball must be asleep. The contact still ends once it is lifted.
        Assert.False(world.IsAwake(ball));

        // Lifting it off ends the contact.
        world.SetPosition(ball, V(0, 5, 0));
        world.Step(Dt);
        Assert.Contains(world.DrainContactTransitions(),
            t => t.Phase == ContactPhase.End && t.B == ball);
    }

    [Fact]
    public void EveryShapeFallsAndRestsOnTheFloor()
    {
        var world = new PhysicsWorld3D();
        Floor(world);
        // The three bodies start at y = 2, spaced at x -4, 0 and 4, far enough apart not to touch.
        BodyId3D box = world.CreateBody(BodyDef3D.BoxShape(V(-4, 2, 0), V(0.5, 0.5, 0.5)));
        BodyId3D capsule = world.CreateBody(BodyDef3D.Capsule(V(0, 2, 0), F(0.3), F(0.5)));
        BodyId3D hull = world.CreateBody(BodyDef3D.Convex(Cube(0.5), V(4, 2, 0)));

        Run(world, 240);

        Assert.InRange(world.GetPosition(box).Y.ToFloat(), 0.45f, 0.52f);
        // 0.8 is the sum of the capsule's two size arguments, 0.3 and 0.5, so it must end standing
        // on a cap. Lying on its side would leave it lower.
        Assert.InRange(world.GetPosition(capsule).Y.ToFloat(), 0.75f, 0.82f);
        Assert.InRange(world.GetPosition(hull).Y.ToFloat(), 0.45f, 0.52f);
        // The hull's X must stay near 4, so the cube lands flat without sliding or tipping.
        Assert.InRange(world.GetPosition(hull).X.ToFloat(), 3.9f, 4.1f);
    }

    [Fact]
    public void BoxStackSettles()
    {
        var world = new PhysicsWorld3D();
        Floor(world);
        var boxes = new BodyId3D[3];
        for (int i = 0; i < boxes.Length; i++)
            boxes[i] = world.CreateBody(BodyDef3D.BoxShape(V(0, 0.5 + i * 1.05, 0), V(0.5, 0.5, 0.5)));

        Run(world, 300);

        for (int i = 0; i < boxes.Length; i++)
        {
            FixVec3 p = world.GetPosition(boxes[i]);
            // Final centres are 0.5, 1.5 and 2.5. The range allows sinking by 0.06 but only 0.03
            // above.
            Assert.InRange(p.Y.ToFloat(), 0.5f + i - 0.06f, 0.5f + i + 0.03f);
            Assert.InRange(p.X.ToFloat(), -0.05f, 0.05f);
            Assert.InRange(p.Z.ToFloat(), -0.05f, 0.05f);
            Assert.InRange(world.GetLinearVelocity(boxes[i]).Y.ToFloat(), -0.1f, 0.1f);
        }
    }

    [Fact]
    public void RaycastHitsNearestBodyThatTheMaskAllows()
    {
        var world = new PhysicsWorld3D { Gravity = FixVec3.Zero };
        BodyDef3D nearDef = BodyDef3D.Sphere(V(3, 0, 0), F(0.5));
        // The sphere is on category 2 with all mask bits, and its UserData of 7 must come back on
        // the hit.
        nearDef.Filter = new CollisionFilter(2u, CollisionFilter.AllBits, 0);
        nearDef.UserData = 7;
        BodyId3D near = world.CreateBody(nearDef);
        BodyId3D far = world.CreateBody(BodyDef3D.BoxShape(V(8, 0, 0), V(1, 1, 1)));

        // The direction (2, 0, 0) is not unit length, yet the distance is 2.5, the sphere's
        // surface at x = 2.5, so distances are in world units.
        Assert.True(world.Raycast(FixVec3.Zero, V(2, 0, 0), F(20), out RaycastHit3D hit));
        Assert.Equal(near, hit.Body);
        Assert.Equal(7, hit.UserData);
        Assert.InRange(hit.Distance.ToFloat(), 2.49f, 2.51f);
        // The normal faces back toward the ray origin, along -x.
        Assert.InRange(hit.Normal.X.ToFloat(), -1.01f, -0.99f);

        // Mask 1u skips the category-2 sphere, so the ray reaches the box's near face at x = 7.
        Assert.True(world.Raycast(FixVec3.Zero, V(1, 0, 0), F(20), out hit, layerMask: 1u));
        Assert.Equal(far, hit.Body);
        Assert.InRange(hit.Distance.ToFloat(), 6.99f, 7.01f);

        // A limit of 2 ends before the sphere's surface at 2.5.
        Assert.False(world.Raycast(FixVec3.Zero, V(1, 0, 0), F(2), out _));
        Assert.False(world.Raycast(FixVec3.Zero, V(0, 1, 0), F(20), out _));
    }

    /// <summary>
    /// Scene places boxes, a sphere and a hull close enough to land on and against each other,
    /// giving the determinism test many contacts to replay.
    /// </summary>
    private static PhysicsWorld3D Scene()
    {
        var world = new PhysicsWorld3D();
        Floor(world);
        world.CreateBody(BodyDef3D.BoxShape(V(0, 1, 0), V(0.5, 0.5, 0.5)));
        world.CreateBody(BodyDef3D.BoxShape(V(0.2, 2.2, 0.1), V(0.5, 0.5, 0.5)));
        world.CreateBody(BodyDef3D.Sphere(V(-0.3, 3.5, 0), F(0.4)));
        world.CreateBody(BodyDef3D.Convex(Cube(0.4), V(1.5, 1.5, 0)));
        return world;
    }

    [Fact]
    public void IdenticalRunsHashEqualAndRestoreReplaysExactly()
    {
        PhysicsWorld3D first = Scene(), second = Scene();
        Run(first, 40);
        Run(second, 40);
        Assert.Equal(first.StateHash(), second.StateHash());

        byte[] saved = first.Snapshot();
        Run(first, 40);
        uint expected = first.StateHash();
        first.Restore(saved);
        Assert.Equal(second.StateHash(), first.StateHash());
        Run(first, 40);
        // Forty steps from the restored state must reproduce exactly the hash reached the first
        // time.
        Assert.Equal(expected, first.StateHash());

        // A snapshot missing its last three bytes must be rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => first.Restore(saved[..^3]));
    }

    [Fact]
    public void BulletDoesNotTunnelThroughThinWall()
    {
        var world = new PhysicsWorld3D { Gravity = FixVec3.Zero };
        world.CreateBody(BodyDef3D.BoxShape(V(5, 0, 0), V(0.05, 2, 2), BodyType3D.Static));
        BodyDef3D fast = BodyDef3D.Sphere(FixVec3.Zero, F(0.1));
        fast.LinearVelocity = V(600, 0, 0);
        // The test expects the body made from fast to pass the wall. It expects the body made from
        // bulletDef, raised to y = 1 and marked Bullet, to stop before the wall.
        BodyDef3D bulletDef = fast;
        bulletDef.Position = V(0, 1, 0);
        bulletDef.Bullet = true;
        BodyId3D plain = world.CreateBody(fast);
        BodyId3D bullet = world.CreateBody(bulletDef);

        world.Step(Dt);

        // One tick moves 10 units, carrying the plain sphere from x = 0 past the wall spanning
        // 4.95 to 5.05.
        Assert.True(world.GetPosition(plain).X.ToFloat() > 5.1f);
        Assert.True(world.GetPosition(bullet).X.ToFloat() < 5f);
    }

    [Fact]
    public void SphereQueryAndBulletsSeeCapsuleCapsAndOffCentreHulls()
    {
        var world = new PhysicsWorld3D { Gravity = FixVec3.Zero };
        BodyId3D capsule = world.CreateBody(BodyDef3D.Capsule(V(5, 0, 0), F(0.5), F(0.5), BodyType3D.Static));
        var slab = new FixVec3[8];
        // The slab's vertices span x 2 to 2.2 and ±1 on y and z, so the hull lies wholly to one
        // side of its body origin at (0, 0, 5).
        for (int i = 0; i < 8; i++)
            slab[i] = V((i & 1) != 0 ? 2.2 : 2, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
        BodyId3D hull = world.CreateBody(BodyDef3D.Convex(slab, V(0, 0, 5), BodyType3D.Static));

        var found = new List<BodyId3D>();
        // The query sphere reaches down to y = 0.9, inside the top cap that rises to 1.0.
        world.OverlapSphere(V(5, 1.3, 0), F(0.4), found); // touches the capsule's top cap
        Assert.Equal(new[] { capsule }, found);
        found.Clear();
        // This sphere lies inside the capsule's bounding box. Its centre is about 1.01 from the
        // top of the capsule's axis at (5, 0.5, 0), more than 0.5 + 0.4, so only an exact cap test
        // leaves it out.
        world.OverlapSphere(V(5.7, 0.7, 0.7), F(0.4), found); // beside the cap, clear of the capsule
        Assert.Empty(found);
        // The query reaches x = 2.1, inside the slab's 2 to 2.2.
        world.OverlapSphere(V(2.5, 0, 5), F(0.4), found); // the hull spans x 2..2.2 beside its origin
        Assert.Equal(new[] { hull }, found);

        // At y = 0.8 the shot passes above the cylindrical part, so only the cap can stop it.
        // Contact comes when its centre is 0.6 from the cap centre (5, 0.5), at x ≈ 4.48.
        BodyDef3D shot = BodyDef3D.Sphere(V(0, 0.8, 0), F(0.1));
        shot.LinearVelocity = V(600, 0, 0);
        shot.Bullet = true;
        BodyId3D bullet = world.CreateBody(shot);
        world.Step(Dt);
        Assert.InRange(world.GetPosition(bullet).X.ToFloat(), 4.4f, 4.7f);
    }

    [Fact]
    public void GjkCountsTouchingAsOverlapButResolvesNoPenetrationForIt()
    {
        // Boxes of half size 1 with centres 2 apart share a face exactly.
        var box = BoxSupport3D.Aabb(FixVec3.Zero, V(1, 1, 1));
        foreach (FixVec3 at in new[] { V(2, 0, 0), V(-2, 0, 0), V(0, 2, 0) })
        {
            var other = BoxSupport3D.Aabb(at, V(1, 1, 1));
            Assert.True(Gjk3D.Intersect(box, other));
            bool resolved = Gjk3D.TryPenetration(box, other, out FixVec3 normal, out _);
            // Touching counts as intersecting. TryPenetration may decline, but a normal it does
            // return must be unit length, not zero.
            Assert.True(!resolved || normal.LengthSquared.ToFloat() > 0.98f);
        }
        // A 0.1 gap must not intersect.
        Assert.False(Gjk3D.Intersect(box, BoxSupport3D.Aabb(V(2.1, 0, 0), V(1, 1, 1))));
    }

    [Fact]
    public void FiltersLetBodiesPassAndSensorsReportWithoutPushing()
    {
        var world = new PhysicsWorld3D();
        BodyId3D floor = Floor(world);
        BodyDef3D ghostDef = BodyDef3D.Sphere(V(-2, 1, 0), F(0.5));
        // Mask ~1u clears bit 1, and the ghost is expected to fall through the slab to below y =
        // -1 within 1 s.
        ghostDef.Filter = new CollisionFilter(2u, ~1u, 0);
        BodyId3D ghost = world.CreateBody(ghostDef);
        BodyDef3D sensorDef = BodyDef3D.Sphere(V(2, 0.5, 0), F(1));
        sensorDef.IsSensor = true;
        // The kinematic sensor sphere, radius 1 around (2, 0.5, 0), straddles the ball's path down
        // to the floor.
        sensorDef.Type = BodyType3D.Kinematic;
        BodyId3D sensor = world.CreateBody(sensorDef);
        BodyId3D ball = world.CreateBody(BodyDef3D.Sphere(V(2, 3, 0), F(0.25)));

        bool sensed = false;
        for (int i = 0; i < 60; i++)
        {
            world.Step(Dt);
            foreach (ContactEvent3D c in world.DrainContacts())
                sensed |= c.IsSensor && c.A == sensor && c.B == ball;
        }

        Assert.True(world.GetPosition(ghost).Y.ToFloat() < -1f);
        Assert.True(sensed);
        // The ball passes through the sensor unpushed and rests at its 0.25 radius on the floor.
        Assert.InRange(world.GetPosition(ball).Y.ToFloat(), 0.2f, 0.3f);
        Assert.DoesNotContain(world.DrainContacts(), c => c.A == floor && c.B == ghost);
    }

    [Fact]
    public void CharacterControllerLandsWalksAndReloadsState()
    {
        var world = new PhysicsWorld3D();
        Floor(world);
        var character = new CharacterController3D(world, V(0, 3, 0), F(0.5), F(2));
        // Default input moves nothing, and 90 steps (1.5 s) let the controller fall and land with
        // its centre at half the height of 2 passed above.
        for (int i = 0; i < 90; i++) character.Step(default, Dt);
        Assert.True(character.Grounded);
        Assert.InRange(character.Position.Y.ToFloat(), 0.95f, 1.05f);

        CharacterController3D.State landed = character.Save();
        var walk = new CharacterInput3D { MoveX = Fixed32.One };
        for (int i = 0; i < 30; i++) character.Step(walk, Dt);
        // 30 steps (0.5 s) with MoveX of 1 carry it about 2.5 units.
        Assert.InRange(character.Position.X.ToFloat(), 2.4f, 2.6f);

        // Load rolls back to the landed state saved above, restoring the position exactly.
        character.Load(landed);
        Assert.Equal(landed.Position, character.Position);

        // The wall spans x 2.5 to 3.5 and rises to y = 4. Walking from the restored start, the
        // controller reaches it within the 30 steps below.
        world.CreateBody(BodyDef3D.BoxShape(V(3, 2, 0), V(0.5, 2, 2), BodyType3D.Static));
        for (int i = 0; i < 30; i++) character.Step(walk, Dt);
        for (int i = 0; i < 2; i++)
        {
            character.Step(walk, Dt);
            Assert.InRange(character.Position.Y.ToFloat(), 0.95f, 1.05f); // the wall is too tall to step onto
        }
    }

    [Fact]
    public void NullWorldKeepsBodiesStillAndNeverCollides()
    {
        IPhysicsWorld3D world = new NullPhysicsWorld3D();
        BodyId3D body = world.CreateBody(BodyDef3D.Sphere(V(0, 2, 0), F(0.5)));
        world.Step(Dt);
        Assert.Equal(V(0, 2, 0), world.GetPosition(body));
        Assert.Empty(world.DrainContacts());
        Assert.False(world.Raycast(FixVec3.Zero, V(0, 1, 0), F(10), out _));
        world.DestroyBody(body);
        Assert.False(world.IsValid(body));
    }
}
