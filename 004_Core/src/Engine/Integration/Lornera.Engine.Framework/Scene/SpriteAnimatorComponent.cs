/*
 * Wraps a SpriteAnimator as a scene component, advancing it by each frame's elapsed seconds and
 * exposing its current frame, finished flag and Play call.
 */
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Framework;

public sealed class SpriteAnimatorComponent : ScriptComponent
{
    public SpriteAnimator Animator { get; } = new SpriteAnimator();

    public int CurrentFrame => Animator.CurrentFrame;
    public bool IsFinished => Animator.IsFinished;

    public void Play(SpriteAnimation animation, bool restart = true) => Animator.Play(animation, restart);

    public override void OnUpdate(in RenderContext ctx) => Animator.Update((float)ctx.FrameSeconds);
}
