/*
 * Drives a headless Application subclass through fixed ticks and whole frames. The tests check a
 * spinning entity's rotation after 60 ticks, the per-frame tick cap, clock pause and single-step,
 * lifecycle pause and resume, and release of held keys on focus loss.
 */
using System.Numerics;
using Lornera.Engine.Framework;
using Lornera.Engine.Platform;

namespace Lornera.Tests.Framework;

public class ApplicationTests
{
    /// <summary>
    /// Creates one spinning entity on start and counts fixed updates, so tick counts and rotation
    /// can be checked against each other.
    /// </summary>
    private sealed class SpinApp : Application
    {
        public Entity? Box;
        public int FixedUpdates;

        protected override void OnStart()
        {
            Box = World.CreateEntity("Box");
            Box.Add<SpinComponent>();
        }

        protected override void OnFixedUpdate(in TickContext ctx) => FixedUpdates++;
    }

    [Fact]
    public void HeadlessAppSpinsAnEntityOverSixtyFixedTicks()
    {
        var app = new SpinApp();                     // 30 Hz, 90 degrees per second
        app.StepFixed(60);

        Assert.True(app.IsRunning);
        Assert.Equal(60, app.Clock.TickCount);
        Assert.Equal(60, app.FixedUpdates);
        Quaternion r = app.Box!.Rotation;            // two seconds: half a turn about Y
        // A half turn about Y has Y = ±sin(90°) = ±1 and W = cos(90°) = 0; the absolute value
        // accepts either sign of Y.
        Assert.Equal(1f, MathF.Abs(r.Y), 3);
        Assert.Equal(0f, r.W, 3);
        app.Stop();
        Assert.False(app.IsRunning);
    }

    [Fact]
    public void FrameCapsTicksAndHonoursPauseSingleStepAndLifecycle()
    {
        var app = new SpinApp();
        app.Frame(1.0);                              // 30 ticks due, at most 8 a frame
        Assert.Equal(8, app.Clock.TickCount);

        app.Clock.Paused = true;
        app.Frame(1.0);
        // With the clock paused, a full second of frame time adds no ticks. SingleStep then lets
        // exactly one through on the next frame.
        Assert.Equal(8, app.Clock.TickCount);
        app.Clock.SingleStep();
        app.Frame(1.0);
        Assert.Equal(9, app.Clock.TickCount);
        app.Clock.Paused = false;

        app.Lifecycle.Pause();
        app.Frame(1.0);
        // A lifecycle pause also stops ticks. After Resume, 0.1 s at 1/30 s a tick adds 3, taking
        // 9 to 12.
        Assert.Equal(9, app.Clock.TickCount);
        app.Lifecycle.Resume();
        app.Frame(0.1);                              // 3 ticks of 1/30 s
        Assert.Equal(12, app.Clock.TickCount);
        // A NaN frame time is expected to throw instead of advancing the clock.
        Assert.Throws<ArgumentOutOfRangeException>(() => app.Frame(double.NaN));
    }

    [Fact]
    public void LosingFocusReleasesHeldInput()
    {
        var app = new SpinApp();
        app.Input.SetKey(Key.W, true);
        Assert.True(app.Input.IsDown(Key.W));
        app.Lifecycle.SetFocus(false);
        Assert.False(app.Input.IsDown(Key.W));
    }
}
