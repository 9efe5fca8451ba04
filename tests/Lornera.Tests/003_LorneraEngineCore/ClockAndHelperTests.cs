/*
 * Exercises the engine's timing and gameplay helpers: a fixed-rate clock fed by frame time, a
 * state machine, named cooldowns, a parsed response curve, a tweener, seeded noise and a weighted
 * pick table. Each test builds its own objects, so no state carries from one test to another. In
 * the clock test the accumulator wraps the clock, and ticks are counted only because the loop
 * calls AdvanceTick once for each tick that Accumulate reports.
 */
using Lornera.Engine.Core;

namespace Lornera.Tests.EngineCore;

public class ClockAndHelperTests
{
    [Fact]
    public void ClockDrivesFixedTicksFromFrameTimeWithPauseAndSingleStep()
    {
        var clock = new GameClock(60);
        Assert.Equal(Fixed32.FromRaw(1092), clock.FixedDelta);     // 65536 / 60, rounded
        var acc = new FixedStepAccumulator(clock);
        int ticks = 0;
        foreach (double frame in new[] { 0.010, 0.010, 0.030, 1.0 })
            for (int n = acc.Accumulate(frame); n > 0; n--) { clock.AdvanceTick(); ticks++; }
        Assert.Equal(3 + 8, ticks);                                  // the last frame hits the 8-tick cap
        Assert.InRange(acc.Alpha, 0.0, 1.0);
        Assert.Equal(ticks, clock.TickCount);

        // Works in integer microseconds. The 16 000 µs call stays under one step; adding 1 000 µs
        // crosses it and leaves 333 µs over, so Alpha is that leftover divided by the step length.
        var micro = new MicroStepAccumulator(clock.FixedDeltaSeconds);
        Assert.Equal(0, micro.Accumulate(16_000L));
        Assert.Equal(1, micro.Accumulate(1_000L));                  // 17 000 µs ≥ 16 667 µs
        Assert.Equal(333.0 / 16_667, micro.Alpha, 6);

        // SingleStep is refused while the clock runs. Once paused, it arms one step, and
        // TryConsumeSingleStep hands that step out only once.
        Assert.Throws<InvalidOperationException>(() => clock.SingleStep());
        clock.Paused = true;
        clock.SingleStep();
        Assert.True(clock.TryConsumeSingleStep());
        Assert.False(clock.TryConsumeSingleStep());
    }

    [Fact]
    public void StateMachineAnyTransitionInterruptsBeforeStateTransitions()
    {
        var log = new List<string>();
        // Only three updates are made and the log holds one "fight". So the Update that moves
        // patrol to combat runs exit then enter and no onUpdate, and the hp-5 Update jumps
        // straight to flee without fighting.
        var fsm = new StateMachine<string, int>()
            .AddState("patrol", onExit: _ => log.Add("exit patrol"))
            .AddState("combat", onEnter: _ => log.Add("enter combat"), onUpdate: _ => log.Add("fight"))
            .AddState("flee", onEnter: _ => log.Add("enter flee"))
            .AddTransition("patrol", "combat", hp => hp > 0)
            .AddAnyTransition("flee", hp => hp < 10);
        fsm.Start("patrol", 50);
        fsm.Update(50);
        fsm.Update(50);
        fsm.Update(5);
        Assert.Equal("flee", fsm.Current);
        Assert.Equal(new[] { "exit patrol", "enter combat", "fight", "enter flee" }, log);
    }

    [Fact]
    public void CooldownBlocksUseUntilTickedDown()
    {
        // TryUse starts the named cooldown only when it is ready. Tick counts it down by the
        // elapsed time, so two half-second ticks drain one second.
        var cd = new Cooldowns();
        var second = Fixed32.One;
        Assert.True(cd.TryUse("dash", second));
        Assert.False(cd.TryUse("dash", second));
        cd.Tick(Fixed32.Half);
        Assert.Equal(Fixed32.Half, cd.Remaining("dash"));
        cd.Tick(Fixed32.Half);
        Assert.True(cd.IsReady("dash"));
        Assert.True(cd.TryUse("dash", Fixed32.Zero));               // non-positive: never enters cooldown
        Assert.True(cd.IsReady("dash"));
    }

    [Fact]
    public void ResponseCurveParsesEvaluatesAndRoundTrips()
    {
        // The text form is an interpolation name, a semicolon, then comma-separated x:y keys.
        // Smooth uses smoothstep between keys: at 0.25, t²(3−2t) = 0.0625·2.5 = 0.15625, and times
        // the span of 2 that gives 0.3125. An input past the last key returns that key's value,
        // Step keeps the left key's value, and the uppercase name parses too.
        var curve = ResponseCurve.Parse("smooth; 0:0, 1:2");
        Assert.Equal(CurveInterpolation.Smooth, curve.Interpolation);
        Assert.Equal(1f, curve.Evaluate(0.5f), 5);
        Assert.Equal(2f * 0.25f * 0.25f * (3f - 0.5f), curve.Evaluate(0.25f), 5);
        Assert.Equal(2f, curve.Evaluate(5f));
        Assert.Equal("smooth; 0:0, 1:2", curve.Serialize());
        Assert.Equal(0f, ResponseCurve.Parse("step; 0:0, 1:2").Evaluate(0.9f));
        Assert.Equal(CurveInterpolation.Step, ResponseCurve.Parse(ResponseCurve.Parse("STEP; 0:1").Serialize()).Interpolation);
    }

    [Fact]
    public void TweenerEasesValuesAndCompletes()
    {
        var tweener = new Tweener();
        float applied = -1f;
        bool done = false;
        // Tweens from 0 to 10 over 1 second with quadratic ease-in. The second update brings the
        // total to 1.1 s, past the duration, so it applies the end value, runs the completion
        // callback and removes the tween.
        tweener.Add(0f, 10f, 1f, v => applied = v, EaseKind.QuadIn, () => done = true);
        tweener.Update(0.5f);
        Assert.Equal(2.5f, applied, 4);                              // 10 · 0.5²
        tweener.Update(0.6f);
        Assert.Equal(10f, applied);
        Assert.True(done);
        Assert.Equal(0, tweener.Count);
    }

    [Fact]
    public void NoiseIsDeterministicAndInRangeAndWeightedTablePicksBySeed()
    {
        // Equal inputs and seed must give equal values, and each noise variant must stay within
        // [0, 1] at every sample point, negative ones included.
        for (float x = -3.3f; x < 3f; x += 0.7f)
        {
            Assert.Equal(Noise.Value2(x, 1.7f, 9), Noise.Value2(x, 1.7f, 9));
            Assert.InRange(Noise.Value2(x, 1.7f), 0f, 1f);
            Assert.InRange(Noise.Simplex2(x, -x, 3), 0f, 1f);
            Assert.InRange(Noise.Fbm2(x, 0.3f), 0f, 1f);
        }
        // Leaving out the seed matches seed 0 at this point, and at a non-integer point two seeds
        // give different values.
        Assert.Equal(Noise.Value2(2f, 5f), Noise.Value2(2f, 5f, 0));
        Assert.NotEqual(Noise.Value2(2.5f, 5.5f, 1), Noise.Value2(2.5f, 5.5f, 2));

        // The weights add up to 10. Raw rolls 8 and 9 fall on either side of the boundary at 9, so
        // they pick the common and the rare entry.
        var table = new WeightedTable<string>().Add("common", 9).Add("rare", 1);
        Assert.Equal("common", table.Pick(8u));
        Assert.Equal("rare", table.Pick(9u));
        // The calls on the b generator mirror those on a, so the two stay in lockstep and must
        // produce the same 20 picks through the ref overload.
        var a = DetRandom.CreateSeeded(1u, 0, 5u);
        var b = DetRandom.CreateSeeded(1u, 0, 5u);
        for (int i = 0; i < 20; i++) Assert.Equal(table.Pick(ref a), table.Pick(ref b));
    }
}
