/*
 * Holds a skeleton and an animation state machine. On each frame update it advances the machine,
 * evaluates it into a pose, and converts that pose into the matrix palette exposed as
 * SkinningPalette. Configure must run before Advance.
 */
using System;
using System.Numerics;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Framework;

public sealed class SkinnedAnimatorComponent : ScriptComponent
{
    private Skeleton? _skeleton;
    private AnimationStateMachine? _machine;
    private Pose? _pose;
    private Matrix4x4[] _palette = Array.Empty<Matrix4x4>();
    private Matrix4x4[] _scratch = Array.Empty<Matrix4x4>();

    public Skeleton? Skeleton => _skeleton;
    public AnimationStateMachine? Machine => _machine;
    public ReadOnlySpan<Matrix4x4> SkinningPalette => _palette;

    public void Configure(Skeleton skeleton, AnimationStateMachine machine)
    {
        _skeleton = skeleton;
        _machine = machine;
        _pose = skeleton.CreateBindPose();
        // Both arrays are sized to the joint count; _scratch is working space passed to the
        // skinning computation.
        _palette = new Matrix4x4[skeleton.JointCount];
        _scratch = new Matrix4x4[skeleton.JointCount];
        // The palette reads as identity matrices until the first Advance.
        for (int i = 0; i < _palette.Length; i++) _palette[i] = Matrix4x4.Identity;
    }

    public override void OnUpdate(in RenderContext ctx)
    {
        // Skips the update until Configure has supplied a machine.
        if (_machine == null) return;
        Advance((float)ctx.FrameSeconds);
    }

    public void Advance(float dt)
    {
        _machine!.Update(dt);
        _machine.Evaluate(_pose!);
        _skeleton!.ComputeSkinningMatrices(_pose!, _palette, _scratch);
    }
}
