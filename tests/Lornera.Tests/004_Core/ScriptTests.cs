/*
 * Tests the order in which the World calls script callbacks, and the watchdog that times them.
 * Recorder logs each callback to a shared list and counts fixed ticks. The first test checks that
 * scripts run by their Order value, that each script's OnStart runs just before its first fixed
 * tick, and that a disabled script runs nothing. The second test installs a
 * ScriptExecutionWatchdog with a fake clock. It checks that a script that keeps overrunning is
 * quarantined, that the incident is recorded, and that the quarantine remains after the script is
 * detached.
 */
using Lornera.Engine.Framework;

namespace Lornera.Tests.Framework;

public class ScriptTests
{
    /// <summary>
    /// Test script that writes "Tag.phase" entries into Shared when it is set, and counts its fixed
    /// ticks.
    /// </summary>
    private sealed class Recorder : ScriptComponent
    {
        public string Tag = "";
        public List<string>? Shared;
        public int Fixed;
        public override void OnStart() => Shared?.Add(Tag + ".start");
        public override void OnFixedTick(in TickContext ctx)
        {
            Fixed++;
            Shared?.Add(Tag + ".fixed");
        }
        public override void OnUpdate(in RenderContext ctx) => Shared?.Add(Tag + ".update");
        public override void OnLateUpdate(in RenderContext ctx) => Shared?.Add(Tag + ".late");
    }

    [Fact]
    public void ScriptsRunStartThenFixedTicksInOrderAndFramePhases()
    {
        var world = new World();
        var log = new List<string>();
        var e = world.CreateEntity();
        // The Order 2 script is added before the Order 1 script, yet the expected log runs a
        // before b, so Order decides the sequence, not the order of insertion.
        e.Add(new Recorder { Tag = "b", Shared = log, Order = 2 });
        e.Add(new Recorder { Tag = "a", Shared = log, Order = 1 });
        var off = e.Add(new Recorder { Tag = "off", Shared = log });
        // The disabled script adds no entry to the log.
        off.Enabled = false;

        world.FixedTick(WorldTests.Tick(0));
        world.FixedTick(WorldTests.Tick(1));
        var frame = new RenderContext(null!, null!, 0, 1.0 / 60, 0, 0);
        world.Update(frame);
        world.LateUpdate(frame);

        // Each script starts just before its own first fixed tick, so a.start and b.start are
        // interleaved with the first tick, and the second tick has no start entries.
        Assert.Equal(new[] { "a.start", "a.fixed", "b.start", "b.fixed", "a.fixed", "b.fixed",
            "a.update", "b.update", "a.late", "b.late" }, log);
    }

    [Fact]
    public void WatchdogQuarantinesAScriptThatKeepsOverrunningItsBudget()
    {
        long now = 0;
        // Every clock read advances 5 ms, so each observed callback takes 5 ms against a 2 ms budget.
        var watchdog = new ScriptExecutionWatchdog(2.0, 3, 8, () => now += 5_000, 1_000_000, _ => true);
        var world = new World();
        world.InstallScriptExecutionWatchdog(watchdog);
        // Shared is left null, so only the Fixed counter records anything.
        var slow = world.CreateEntity("Slow").Add<Recorder>();

        for (int i = 0; i < 6; i++) world.FixedTick(WorldTests.Tick(i));

        Assert.Equal(3, slow.Fixed);                   // the third over-budget tick quarantines it
        Assert.Equal(1UL, watchdog.QuarantineCount);
        Assert.True(watchdog.TryGetLatestIncident(out var incident));
        Assert.Equal(ScriptExecutionPhase.FixedTick, incident.Phase);
        Assert.True(incident.AutoQuarantined);
        Assert.Equal("Slow", incident.EntityName);
        // The incident reports 5 ms, one step of the fake clock.
        Assert.Equal(5.0, incident.ElapsedMilliseconds, 6);
        var copied = new ScriptExecutionIncident[8];
        Assert.Equal(7, watchdog.CopyIncidentsAfter(0, copied, out bool lost));  // attach, enable, enter, start, 3 fixed
        Assert.False(lost);
        var owner = slow.Entity!;
        owner.Remove(slow);
        Assert.Throws<InvalidOperationException>(() => owner.Add(slow));      // quarantine outlives the attachment
    }
}
