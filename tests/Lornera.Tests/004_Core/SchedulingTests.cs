/*
 * Tests the tick-based WorldScheduler, which runs one-shot timers, repeating timers and
 * coroutines, and tests the World's typed event bus. The first test advances a standalone
 * scheduler six ticks and checks which callbacks ran on which tick, and which handles are still
 * pending. The second test drives the World's own scheduler through FixedTick, and publishes
 * events to subscribers of the matching type only.
 */
using Lornera.Engine.Framework;

namespace Lornera.Tests.Framework;

public class SchedulingTests
{
    private readonly record struct Scored(int Points);

    /// <summary>
    /// Logs CurrentTick at three points; in the test it starts on tick 1, resumes after three ticks
    /// on tick 4, then one tick later on tick 5.
    /// </summary>
    private static IEnumerable<WaitForTicks> Countdown(List<long> log, WorldScheduler scheduler)
    {
        log.Add(scheduler.CurrentTick);
        yield return new WaitForTicks(3);
        log.Add(scheduler.CurrentTick);
        yield return WaitForTicks.NextTick;
        log.Add(scheduler.CurrentTick);
    }

    [Fact]
    public void TimersAndCoroutinesRunOnTheirTicks()
    {
        var scheduler = new WorldScheduler();
        var fired = new List<string>();
        scheduler.After(2, () => fired.Add("after@" + scheduler.CurrentTick));
        var every = scheduler.Every(3, () => fired.Add("every@" + scheduler.CurrentTick));
        var cancelled = scheduler.After(1, () => fired.Add("never"));
        Assert.True(scheduler.Cancel(cancelled));
        // Cancelling the same handle a second time returns false.
        Assert.False(scheduler.Cancel(cancelled));
        var steps = new List<long>();
        var co = scheduler.StartCoroutine(Countdown(steps, scheduler));

        for (int i = 0; i < 6; i++) scheduler.Advance();

        // After(2) fires on tick 2, Every(3) fires on ticks 3 and 6, and the cancelled timer never
        // fires.
        Assert.Equal(new[] { "after@2", "every@3", "every@6" }, fired);
        Assert.Equal(new long[] { 1, 4, 5 }, steps);
        // The coroutine has finished, while the repeating timer is still pending and is the only
        // pending item.
        Assert.False(scheduler.IsPending(co));
        Assert.True(scheduler.IsPending(every));
        Assert.Equal(1, scheduler.PendingCount);
        // A delay of zero ticks is rejected, both for timers and for WaitForTicks.
        Assert.Throws<ArgumentOutOfRangeException>(() => scheduler.After(0, () => { }));
        Assert.Throws<ArgumentOutOfRangeException>(() => new WaitForTicks(0));
    }

    [Fact]
    public void WorldSchedulerAdvancesWithFixedTicksAndEventsReachTypedSubscribers()
    {
        var world = new World();
        int timer = 0;
        world.Scheduler.After(2, () => timer++);
        world.FixedTick(WorldTests.Tick(0));
        Assert.Equal(0, timer);
        // After(2) on the world's scheduler fires on the second FixedTick.
        world.FixedTick(WorldTests.Tick(1));
        Assert.Equal(1, timer);

        var scores = new List<int>();
        Action<Scored> handler = e => scores.Add(e.Points);
        world.Events.Subscribe(handler);
        world.Events.Subscribe<string>(_ => scores.Add(-1));
        world.Events.Publish(new Scored(5));
        world.Events.Unsubscribe(handler);
        world.Events.Publish(new Scored(7));
        // Only the 5 is recorded: the handler was unsubscribed before 7 was published, and the
        // string subscriber never runs because only Scored events are published.
        Assert.Equal(new[] { 5 }, scores);
    }
}
