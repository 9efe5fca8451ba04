/*
 * Tests the animation system on a small four-joint rig. It covers sampling clips and tracks, blend
 * nodes that combine poses from child nodes, masks, root motion, inertialisation, look-at, marker
 * sync, morph targets, retargeting through humanoid roles, skinning, a state machine and a sprite
 * animator. Helper nodes return the bind pose with fixed offsets, so each blend test can predict
 * its result by arithmetic.
 */
using System.Numerics;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Tests.Scene;

public class AnimationTests
{
    // root(0) -> spine(1) -> head(2); leg(3) under root.
    static Skeleton Rig(string root = "Hips", string spine = "Spine", string head = "Head", string leg = "LeftUpLeg")
    {
        Joint J(string name, int parent, Vector3 t) => new()
        { Name = name, Parent = parent, LocalBind = new JointPose { Translation = t, Rotation = Quaternion.Identity, Scale = Vector3.One } };
        // Translations are relative to each joint's parent, so the head sits 2 units above the
        // root in model space.
        var s = new Skeleton(new[] { J(root, -1, Vector3.Zero), J(spine, 0, Vector3.UnitY), J(head, 1, Vector3.UnitY), J(leg, 0, -Vector3.UnitY) });
        // Inverse binds must be computed from the local binds before skinning, or the skinning
        // palette could not come out as identity at bind.
        s.RecomputeInverseBinds();
        return s;
    }

    static AnimationClip Move(int joint, Vector3 to, float seconds = 1f)
    {
        var clip = new AnimationClip("move");
        // The translation track goes linearly from zero at time 0 to the given vector at the given
        // time.
        clip.AddChannel(new AnimationChannel(joint, new Vector3Track(new[] { 0f, seconds }, new[] { Vector3.Zero, to }), AnimationPath.Translation));
        return clip;
    }

    /// <summary>A node that always outputs the bind pose with one joint moved.</summary>
    sealed class Fixed(Skeleton s, int joint, Vector3 t) : IPoseNode
    {
        public void Evaluate(Pose output, float dt) { output.CopyFrom(s.CreateBindPose()); output.Joints[joint].Translation = t; }
    }

    /// <summary>The bind pose with every joint shifted.</summary>
    sealed class All(Skeleton sk, Vector3 offset) : IPoseNode
    {
        public void Evaluate(Pose o, float dt) { o.CopyFrom(sk.CreateBindPose()); for (int i = 0; i < o.Joints.Length; i++) o.Joints[i].Translation += offset; }
    }

    /// <summary>
    /// The distance tolerance is 1e-4.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} != {actual}");

    [Fact]
    public void ClipNodeSamplesSecondsAndAgreesWithNormalisedSampling()
    {
        var s = Rig();
        var clip = Move(1, new Vector3(2, 0, 0));
        // The bind pose gives the values for joints that have no channel in the clip.
        var node = new ClipNode(clip, s.CreateBindPose());
        var pose = new Pose(s.JointCount);
        // The second argument advances the clip: 0.5 s into a move from 0 to (2, 0, 0) gives (1,
        // 0, 0).
        node.Evaluate(pose, 0.5f);
        Near(new Vector3(1, 0, 0), pose.Joints[1].Translation);
        Near(Vector3.UnitY, pose.Joints[2].Translation); // unanimated joints keep bind
        node.Evaluate(pose, 1f); // 1.5 s wraps to 0.5 s on a looping clip
        Near(new Vector3(1, 0, 0), pose.Joints[1].Translation);

        var viaPhase = s.CreateBindPose();
        // On a 1 s looping clip, Normalize turns 1.5 s into phase 0.5, and sampling at that phase
        // matches the advanced node.
        clip.SampleNormalized(clip.Normalize(1.5f), viaPhase);
        Near(pose.Joints[1].Translation, viaPhase.Joints[1].Translation);
        clip.Loop = false;
        // Once looping is off, times past the end clamp to phase 1.
        Assert.Equal(1f, clip.Normalize(1.5f));
    }

    [Fact]
    public void TracksInterpolateStepAndCubicSpline()
    {
        var step = new Vector3Track(new[] { 0f, 1f }, new[] { Vector3.Zero, Vector3.One }, InterpolationMode.Step);
        // A step track holds the first key until the next key time.
        Assert.Equal(Vector3.Zero, step.Sample(0.9f));
        // cubic: [in, value, out] per key, zero tangents -> smoothstep between values
        var cubic = new Vector3Track(new[] { 0f, 1f }, new[] { Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.Zero, Vector3.One, Vector3.Zero }, InterpolationMode.CubicSpline);
        // With zero tangents the curve is 3t² - 2t³. At t = 0.25 that is 0.1875 - 0.03125 =
        // 0.15625.
        Near(new Vector3(0.5f), cubic.Sample(0.5f));
        Near(new Vector3(0.15625f), cubic.Sample(0.25f));
        // Key times that go down are rejected.
        Assert.Throws<ArgumentException>(() => new QuaternionTrack(new[] { 1f, 0f }, new[] { Quaternion.Identity, Quaternion.Identity }));
    }

    [Fact]
    public void Blend1DAnd2DInterpolateBetweenBracketingChildren()
    {
        var s = Rig();
        IPoseNode a = new Fixed(s, 1, Vector3.Zero), b = new Fixed(s, 1, new Vector3(4, 0, 0));
        var pose = new Pose(s.JointCount);
        // The children are given out of order and are sorted by position. 0.5 lies a quarter of
        // the way from 0 to 2, so the result is a quarter of (4, 0, 0).
        var b1 = new Blend1DNode(s.JointCount, new[] { (2f, b), (0f, a) }) { Parameter = 0.5f };
        b1.Evaluate(pose, 0f);
        Near(new Vector3(1, 0, 0), pose.Joints[1].Translation);

        IPoseNode c = new Fixed(s, 1, new Vector3(0, 0, 4)), d = new Fixed(s, 1, new Vector3(4, 0, 4));
        // The first index of the grid follows Y and the second follows X. An X of 0.5 gives 2 in X
        // between a and b, and a Y of 0.25 gives 1 in Z toward c and d.
        var b2 = new Blend2DNode(s.JointCount, new[] { 0f, 1f }, new[] { 0f, 1f }, new[,] { { a, b }, { c, d } }) { Parameter = new Vector2(0.5f, 0.25f) };
        b2.Evaluate(pose, 0f);
        Near(new Vector3(2, 0, 1), pose.Joints[1].Translation);
    }

    [Fact]
    public void AdditiveLayersDeltaOverBase()
    {
        var s = Rig();
        var reference = s.CreateBindPose();
        // Reference is the pose that the additive child's delta is measured from.
        var node = new AdditiveNode(s.JointCount, new Fixed(s, 1, new Vector3(1, 1, 0)), new Fixed(s, 1, new Vector3(0, 3, 0)))
        { Reference = reference, Weight = 0.5f };
        var pose = new Pose(s.JointCount);
        node.Evaluate(pose, 0f);
        // delta = (0,3,0) - bind (0,1,0) = (0,2,0); half of it over base
        Near(new Vector3(1, 2, 0), pose.Joints[1].Translation);
    }

    [Fact]
    public void LayeredBlendAppliesOverlayOnlyInsideBoneMaskChain()
    {
        var s = Rig();
        var mask = new BoneMask(s.JointCount);
        // The lookup finds Spine from the lower-case name. The chain covers spine and head, while
        // the root and the leg stay at 0.
        mask.SetChain(s, s.FindJointByName("spine"));
        Assert.Equal(new[] { 0f, 1f, 1f, 0f }, mask.Weights);

        var node = new LayeredBlendNode(s.JointCount, new All(s, Vector3.Zero), new All(s, Vector3.UnitX), mask);
        var pose = new Pose(s.JointCount);
        node.Evaluate(pose, 0f);
        // The head is inside the mask, so it takes the overlay's +X on top of its bind offset.
        Near(Vector3.UnitX + Vector3.UnitY, pose.Joints[2].Translation);
        // The leg is outside the mask and keeps its bind translation.
        Near(-Vector3.UnitY, pose.Joints[3].Translation);
    }

    [Fact]
    public void RootMotionAccumulatorReturnsPerTickDelta()
    {
        var acc = new RootMotionAccumulator();
        var p = JointPose.Identity;
        // The first sample has no earlier sample to compare against, so it returns a zero delta.
        Assert.Equal(Vector3.Zero, acc.Advance(p).T);
        p.Translation = new Vector3(0, 0, 2);
        p.Rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.5f);
        var (t, r) = acc.Advance(p);
        Near(new Vector3(0, 0, 2), t);
        // The angle is read back from the quaternion as 2·acos(w).
        Assert.Equal(0.5f, 2f * MathF.Acos(r.W), 3);
        // Feeding the same pose again gives no movement.
        Near(Vector3.Zero, acc.Advance(p).T);
    }

    [Fact]
    public void InertializerDecaysOffsetToTargetWithinDuration()
    {
        var inert = new Inertializer();
        inert.Transition(current: 1f, target: 0f, velocity: 0f, duration: 1f);
        float mid = inert.Apply(0f, 0.5f);
        // After 0.5 s of a 1 s transition the value lies strictly between the start value 1 and
        // the target 0.
        Assert.InRange(mid, 0.01f, 0.99f);
        // Another 0.6 s brings the total to 1.1 s, past the duration, so the offset is gone and
        // the inertializer switches off.
        Assert.Equal(0f, inert.Apply(0f, 0.6f));
        Assert.False(inert.Active);
    }

    [Fact]
    public void LookAtTurnsForwardAxisTowardTargetAndClamps()
    {
        var q = LookAtController.Solve(Vector3.Zero, Quaternion.Identity, new Vector3(5, 0, 0), Vector3.UnitZ);
        // With no limit, the +Z forward axis turns a full 90° to point at the target on +X.
        Near(Vector3.UnitX, Vector3.Transform(Vector3.UnitZ, q));
        var clamped = LookAtController.Solve(Vector3.Zero, Quaternion.Identity, new Vector3(5, 0, 0), Vector3.UnitZ, MathF.PI / 4f);
        // A limit of π/4 stops the turn at 45°.
        Assert.Equal(MathF.PI / 4f, 2f * MathF.Acos(clamped.W), 3);
    }

    [Fact]
    public void MarkerSyncMapsLeaderPhaseOntoFollowerSegment()
    {
        // Marker positions are fractions of each track's length, as the mapped times below show.
        var leader = new SyncTrack(1f, new[] { new SyncMarker(0f, "L"), new SyncMarker(0.5f, "R") });
        var follower = new SyncTrack(2f, new[] { new SyncMarker(0.2f, "L"), new SyncMarker(0.6f, "R") });
        // leader halfway through L->R; follower's L->R spans 0.2..0.6 -> phase 0.4 -> 0.8 s
        Assert.Equal(0.8f, MarkerPhaseSync.MapTime(leader, 0.25f, follower), 4);
        // R->L wraps: leader 0.75 is halfway through R(0.5)->L(1.0); follower R(0.6)->L(1.2) -> 0.9 -> 1.8 s
        Assert.Equal(1.8f, MarkerPhaseSync.MapTime(leader, 0.75f, follower), 4);
    }

    [Fact]
    public void MorphTargetSetComposesWeightedDeltas()
    {
        var set = new MorphTargetSet(new[] { Vector3.Zero, Vector3.One },
            new[] { new MorphTarget(new[] { Vector3.UnitX, Vector3.UnitX }), new MorphTarget(new[] { Vector3.UnitY, Vector3.Zero }) });
        set.Weights[0] = 0.5f;
        set.Weights[1] = 2f;
        var output = new Vector3[2];
        // Each output is the base plus the sum of weight times delta, and weights above 1 are not
        // clamped.
        set.Apply(output);
        // Vertex 0 gets 0.5·UnitX plus 2·UnitY; vertex 1 gets (1, 1, 1) plus 0.5·UnitX.
        Near(new Vector3(0.5f, 2f, 0), output[0]);
        Near(new Vector3(1.5f, 1f, 1f), output[1]);
    }

    [Fact]
    public void RetargetMapsChannelsThroughHumanoidRoles()
    {
        var src = Rig("mixamorig:Hips", "mixamorig:Spine", "mixamorig:Head", "mixamorig:LeftUpLeg");
        var dst = Rig("pelvis", "spine_01", "head", "thigh_l");
        // the target lists its joints in another order via the role table
        var srcProfile = new HumanoidProfile(src, new Dictionary<HumanoidBone, string> { [HumanoidBone.Hips] = "Hips", [HumanoidBone.Spine] = "Spine" });
        var dstProfile = new HumanoidProfile(dst, new Dictionary<HumanoidBone, string> { [HumanoidBone.Hips] = "pelvis", [HumanoidBone.Spine] = "spine_01" });
        var clip = Move(0, new Vector3(0, 0, 2));
        clip.AddChannel(new AnimationChannel(1, new Vector3Track(new[] { 0f }, new[] { Vector3.One }), AnimationPath.Translation));
        clip.AddChannel(new AnimationChannel(1, new QuaternionTrack(new[] { 0f }, new[] { Quaternion.CreateFromAxisAngle(Vector3.UnitX, 1f) })));
        clip.AddChannel(new AnimationChannel(2, new QuaternionTrack(new[] { 0f }, new[] { Quaternion.Identity }))); // Head: unmapped

        // A translation scale of 0.5 halves the hips motion, so (0, 0, 2) at 1 s becomes (0, 0,
        // 1).
        var result = ClipRetargeter.Retarget(clip, srcProfile, dstProfile, translationScale: 0.5f);
        // The retargeted clip's name is the source name with _retargeted added.
        Assert.Equal("move_retargeted", result.Name);
        Assert.Equal(2, result.Channels.Count); // hips translation + spine rotation; spine translation is rotation-only
        var pose = dst.CreateBindPose();
        result.Sample(1f, pose);
        Near(new Vector3(0, 0, 1), pose.Joints[0].Translation);
        Assert.Equal(1f, 2f * MathF.Acos(pose.Joints[1].Rotation.W), 3);
    }

    [Fact]
    public void SkinningPaletteIsIdentityAtBindAndFollowsPosedJoints()
    {
        var s = Rig();
        var pose = s.CreateBindPose();
        var palette = new Matrix4x4[s.JointCount];
        // At bind, each inverse bind cancels its joint's model transform.
        s.ComputeSkinningMatrices(pose, palette);
        Assert.All(palette, m => Assert.True(m.IsIdentity || Vector3.Distance(m.Translation, Vector3.Zero) < 1e-5f));
        pose.Joints[0].Translation = new Vector3(3, 0, 0); // moving the root carries every child
        s.ComputeSkinningMatrices(pose, palette);
        // A point in the head's bind space is carried by the same +3 X as the root.
        Near(new Vector3(3, 0, 0), Vector3.Transform(Vector3.UnitY * 2, palette[2]) - Vector3.UnitY * 2);
        // A joint whose parent is listed after it is rejected, so parents must come before their
        // children.
        Assert.Throws<ArgumentException>(() => new Skeleton(new[] { new Joint { Parent = 1 }, new Joint { Parent = -1 } }));
    }

    [Fact]
    public void StateMachineSwitchesOnConditionAndInertializesTheJump()
    {
        var s = Rig();
        bool run = false;
        var sm = new AnimationStateMachine(s.JointCount)
            .AddState("idle", new Fixed(s, 1, Vector3.Zero))
            .AddState("run", new Fixed(s, 1, new Vector3(2, 0, 0)))
            .AddTransition("idle", "run", () => run, duration: 0.5f);
        var pose = new Pose(s.JointCount);
        // Update picks the state and advances time, and Evaluate writes the pose, in that order.
        sm.Update(0.1f); sm.Evaluate(pose);
        Assert.Equal("idle", sm.CurrentState);
        run = true;
        sm.Update(0.1f); sm.Evaluate(pose);
        Assert.Equal("run", sm.CurrentState);
        Near(Vector3.Zero, pose.Joints[1].Translation); // no pop on the switch frame
        sm.Update(0.2f); sm.Evaluate(pose);
        // 0.2 s into the 0.5 s blend the joint sits strictly between idle and run.
        Assert.InRange(pose.Joints[1].Translation.X, 0.01f, 1.99f);
        sm.Update(0.4f); sm.Evaluate(pose);
        // After 0.6 s in total the blend is over and the joint is fully at run.
        Near(new Vector3(2, 0, 0), pose.Joints[1].Translation);
    }

    [Fact]
    public void SpriteAnimatorStepsFramesFiresEventsAndFinishes()
    {
        // Three frames of 0.1 s each without looping. The event is tied to the third frame, whose
        // index is 2.
        var anim = new SpriteAnimation("attack", new[] { 3, 4, 5 }, new[] { 0.1f, 0.1f, 0.1f }, loop: false);
        anim.AddEvent(2, "hit");
        var animator = new SpriteAnimator();
        var fired = new List<string>();
        animator.EventFired += fired.Add;
        animator.Play(anim);
        animator.Update(0.15f);
        // 0.15 s falls in the second frame slot, which shows frame 4.
        Assert.Equal(4, animator.CurrentFrame);
        animator.Update(0.1f);
        // 0.25 s reaches index 2, so the hit event fires.
        Assert.Equal(new[] { "hit" }, fired);
        animator.Update(1f);
        Assert.True(animator.IsFinished);
        // A finished non-looping animation stays on its last frame.
        Assert.Equal(5, animator.CurrentFrame);

        var loop = new SpriteAnimation("idle", new[] { 0, 1 }, new[] { 0.1f, 0.1f }, loop: true);
        animator.Play(loop);
        animator.Update(0.25f);
        // A 0.25 s step on a 0.2 s loop wraps to 0.05 s, back to the first frame. Play also clears
        // the finished flag.
        Assert.Equal(0, animator.CurrentFrame);
        Assert.False(animator.IsFinished);
    }
}
