/*
 * Tests that Application drives World systems. Physics bodies in 2D and 3D fall over fixed steps
 * and can be rolled back from a snapshot. A skinned animator and a sprite animator advance by
 * frame time. XrCameraRig switches a camera between stereo views from an active headset session
 * and mono. WorldApp lets each test build its entities in OnStart before the steps run.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Physics.Physics3D;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Tests.Framework;

public class SimulationTests
{
    /// <summary>
    /// Calls Build with the World on start, so each test sets up its own scene.
    /// </summary>
    private sealed class WorldApp : Application
    {
        public Action<World>? Build;
        protected override void OnStart() => Build?.Invoke(World);
    }

    [Fact]
    public void PhysicsBodiesFallWithTheWorldAndRollBackToASnapshot()
    {
        var app = new WorldApp
        {
            Build = world =>
            {
                world.CreateEntity("Disc").Position = new Vector3(0, 10, 0);
                world.FindByName("Disc")!.Add<PhysicsBody2D>();
                var ball = world.CreateEntity("Ball");
                ball.Position = new Vector3(3, 10, -2);
                ball.Add<PhysicsBody3D>().Shape = ShapeType3D.Sphere;
            },
        };
        app.StepFixed(10);
        var disc = app.World.FindByName("Disc")!;
        var ball = app.World.FindByName("Ball")!;
        // Both bodies have fallen below 10 but not past 0, and the ball's X stays at 3 to three
        // decimals, so the fall is vertical.
        Assert.InRange(disc.Position.Y, 0f, 9.9f);
        Assert.InRange(ball.Position.Y, 0f, 9.9f);
        Assert.Equal(3f, ball.Position.X, 3);

        var scene2D = PhysicsScene2D.ForWorld(app.World);
        var scene3D = PhysicsScene3D.ForWorld(app.World);
        // The snapshots are taken after the first ten ticks.
        var snapshot2D = scene2D.Snapshot();
        var snapshot3D = scene3D.Snapshot();
        app.StepFixed(10);
        (float y2D, float y3D) = (disc.Position.Y, ball.Position.Y);

        // After restoring, the same ten ticks are replayed, and the Y values must match exactly.
        scene2D.Restore(snapshot2D);
        scene3D.Restore(snapshot3D);
        app.StepFixed(10);
        Assert.Equal(y2D, disc.Position.Y);                 // the same ten ticks replay bit for bit
        Assert.Equal(y3D, ball.Position.Y);

        app.World.CreateEntity("Late").Add<PhysicsBody2D>();
        app.StepFixed(1);                                   // a body the snapshot never saw
        // Restore rejects the 2D snapshot with InvalidDataException once the scene holds a body
        // the snapshot lacks.
        Assert.Throws<InvalidDataException>(() => scene2D.Restore(snapshot2D));
    }

    [Fact]
    public void SkinnedAndSpriteAnimatorsAdvanceEachFrame()
    {
        // A one-joint skeleton whose root has no parent (-1) and an identity bind pose.
        var skeleton = new Skeleton(new[] { new Joint { Name = "root", Parent = -1, LocalBind = JointPose.Identity } });
        skeleton.RecomputeInverseBinds();
        var lift = new AnimationClip("lift");
        // The clip moves joint 0 from the origin at 0 s to (0, 4, 0) at 2 s.
        lift.AddChannel(new AnimationChannel(0, new Vector3Track(new[] { 0f, 2f }, new[] { Vector3.Zero, new Vector3(0, 4, 0) }), AnimationPath.Translation));
        var machine = new AnimationStateMachine(skeleton.JointCount).AddState("lift", new ClipNode(lift, skeleton.CreateBindPose()));
        SkinnedAnimatorComponent? skinned = null;
        SpriteAnimatorComponent? sprite = null;
        var app = new WorldApp
        {
            Build = world =>
            {
                skinned = world.CreateEntity("Rig").Add<SkinnedAnimatorComponent>();
                skinned.Configure(skeleton, machine);
                sprite = world.CreateEntity("Coin").Add<SpriteAnimatorComponent>();
                sprite.Play(new SpriteAnimation("spin", new[] { 4, 5, 6 }, new[] { 0.25f, 0.25f, 0.25f }, loop: true));
            },
        };
        app.Frame(1.0);
        // After 1 s, halfway along the track, the palette translation is (0, 2, 0).
        Assert.Equal(new Vector3(0, 2, 0), skinned!.SkinningPalette[0].Translation);
        Assert.Equal(4 + 1, sprite!.CurrentFrame);          // 1 s of 0.75 s loops: a quarter into the second
        app.Frame(0.25);
        // Adding 0.25 s gives 0.5 s into the loop, which is frame index 2, so frame 6 shows.
        Assert.Equal(6, sprite.CurrentFrame);
        app.Frame(0.25);
        // At 0.75 s the loop wraps to its start, so the first frame, 4, shows again.
        Assert.Equal(4, sprite.CurrentFrame);               // looped
    }

    /// <summary>
    /// Fake display whose session state, head pose and views the test sets directly.
    /// </summary>
    private sealed class Headset : IXrDisplay
    {
        public bool IsSessionActive { get; set; }
        public XrPose HeadPose { get; set; }
        public IReadOnlyList<XrView> Views { get; set; } = [];
    }

    [Fact]
    public void XrRigDrivesTheCameraFromAnActiveSessionAndFallsBackToMono()
    {
        var camera = new Camera();
        camera.UpdateMono(200, 100);
        var rig = new XrCameraRig(camera);
        // The two eye matrices are offset by ±0.032 along X.
        var left = Matrix4x4.CreateTranslation(0.032f, 0, 0);
        var right = Matrix4x4.CreateTranslation(-0.032f, 0, 0);
        var headset = new Headset
        {
            HeadPose = new XrPose(new Vector3(0, 1.7f, 0), Quaternion.Identity),
            Views = [new XrView(left, Matrix4x4.Identity, 0, 0, 0.5f, 1), new XrView(right, Matrix4x4.Identity, 0.5f, 0, 0.5f, 1)],
        };

        Assert.False(rig.Sync(headset));                    // no session yet: mono camera kept
        Assert.Equal(1, camera.ViewCount);
        headset.IsSessionActive = true;
        Assert.True(rig.Sync(headset));
        Assert.True(rig.IsActive && camera.IsStereo);
        // With an active session, the camera node takes the head pose position.
        Assert.Equal(new Vector3(0, 1.7f, 0), camera.Node.LocalPosition);
        Assert.Equal(right, camera.Views[1].ViewMatrix);
        // The second XrView's viewport numbers (0.5, 0, 0.5, 1) become the right view's Rect.
        Assert.Equal(new Rect(0.5f, 0, 0.5f, 1), camera.Views[1].Viewport);
        // Passing no display reports false and deactivates the rig.
        Assert.False(rig.Sync(null));
        Assert.False(rig.IsActive);
    }
}
