/*
 * Drives HollowCrownSimulation through whole matches and through small handmade layouts. Each test
 * calls Tick, optionally with a steering direction for the player, then scans that tick's Events
 * to see what happened. StateHash compares runs for determinism. Custom GreyboxLayouts with a
 * handful of spawns isolate one rule at a time: a two-maw duel for swallowing, and an empty arena
 * for the fire zone.
 */
using HollowCrown.Core;
using Lornera.Engine.Core;

namespace Lornera.Tests.HollowCrownCore;

public class HollowCrownMatchTests
{
    const uint Seed = 2714968102;

    [Fact]
    public void BotMatchEndsWithTheHighestRankedSurvivorAsWinner()
    {
        var simulation = new HollowCrownSimulation(Seed, 7);
        bool completedEvent = false, mawEaten = false;
        // 10800 ticks caps the loop, so a match that never ends fails the asserts instead of
        // hanging.
        while (simulation.Status == MatchStatus.Active && simulation.TickIndex < 10800)
        {
            simulation.Tick();
            foreach (var e in simulation.Events)
            {
                // Events is read after every Tick, so a completion or maw kill raised at any point
                // in the match is caught.
                completedEvent |= e.Kind == SimulationEventKind.MatchCompleted && e.ActorId == simulation.WinnerMawId;
                mawEaten |= e.Kind == SimulationEventKind.MawConsumed;
            }
        }

        Assert.Equal(MatchStatus.Complete, simulation.Status);
        Assert.True(completedEvent);
        Assert.True(mawEaten);
        Assert.True(simulation.TryGetMaw(simulation.WinnerMawId, out var winner));
        Assert.True(winner.Alive);
        foreach (var maw in simulation.Maws)
            Assert.True(!maw.Alive || maw.Mass <= winner.Mass);
        Assert.True(simulation.ActivePropCount < simulation.Layout.PropCount);

        long finalTick = simulation.TickIndex;
        // Once the match is complete, a further Tick leaves TickIndex where it was.
        simulation.Tick();
        Assert.Equal(finalTick, simulation.TickIndex);
    }

    [Fact]
    public void SameSeedAndInputsGiveTheSameStateHash()
    {
        var first = new HollowCrownSimulation(Seed, 7);
        var second = new HollowCrownSimulation(Seed, 7);
        for (int tick = 0; tick < 2400; tick++)
        {
            // Integer division gives each axis a slow cycle of -1, 0, 1: x changes every 300 ticks
            // and y every 500. For example, tick 650 gives 650/300 = 2 and 650/500 = 1, so it
            // steers (1, 0).
            var direction = FixVec2.FromInt(tick / 300 % 3 - 1, tick / 500 % 3 - 1);
            first.Tick(direction);
            second.Tick(direction);
        }

        Assert.Equal(first.StateHash(), second.StateHash());
        Assert.NotEqual(first.StateHash(), new HollowCrownSimulation(Seed + 1, 7).StateHash());
        second.Reset();
        Assert.Equal(new HollowCrownSimulation(Seed, 7).StateHash(), second.StateHash());
    }

    [Fact]
    public void PlayerSteeredIntoAPropSwallowsIt()
    {
        var simulation = new HollowCrownSimulation(Seed, 1);
        Assert.Equal(HollowCrownBalance.InitialMass, simulation.Player.Mass);
        int swallowed = 0;
        for (int tick = 0; tick < 60 && swallowed == 0; tick++)
        {
            // Steers the player straight at the origin each tick until it swallows a prop or 60
            // ticks pass. swallowed stays 0 until the first PropConsumed by the player names a
            // prop.
            simulation.Tick(FixMath.Direction(simulation.Player.Position, FixVec2.Zero));
            foreach (var e in simulation.Events)
                if (e.Kind == SimulationEventKind.PropConsumed && e.ActorId == HollowCrownSimulation.PlayerMawId)
                    swallowed = e.SubjectId;
        }

        Assert.NotEqual(0, swallowed);
        Assert.True(simulation.TryGetProp(swallowed, out var prop));
        Assert.Equal(PropLifecycle.Consumed, prop.Lifecycle);
        Assert.Equal(HollowCrownSimulation.PlayerMawId, prop.ConsumeOwnerId);
        Assert.Equal(HollowCrownBalance.InitialMass + HollowCrownPropCatalog.Get(prop.Kind).Mass, simulation.Player.Mass);
    }

    [Fact]
    public void HeavierMawSwallowsALighterOneWhileEqualMawsOnlyBump()
    {
        // Equal masses: the attacker pushes into its rival, they bump apart and both live.
        var bump = Duel(withHay: false);
        // Equal masses fall short of the 1.15 ratio, so pushing along +x only bumps the two maws.
        for (int tick = 0; tick < 90; tick++)
            bump.Tick(FixVec2.FromInt(1, 0));
        Assert.Equal(2, bump.AliveMawCount);
        Assert.Equal(MatchStatus.Active, bump.Status);

        // A hay bundle lifts the attacker to 12, past 1.15 times its rival's 10.
        var duel = Duel(withHay: true);
        // The hay bundle sits on the player's spawn at (-2, 0), so idle ticks let the player
        // swallow it without moving.
        for (int tick = 0; tick < 20; tick++)
            duel.Tick(FixVec2.Zero);
        Assert.Equal(12, duel.Player.Mass);
        for (int tick = 0; tick < 90 && duel.Status == MatchStatus.Active; tick++)
            duel.Tick(FixVec2.FromInt(1, 0));

        Assert.True(duel.TryGetMaw(2, out var victim));
        Assert.False(victim.Alive);
        Assert.Equal(1, victim.ConsumedByMawId);
        // 12 is 1.2 times 10, above the 1.15 ratio. The kill adds MawKillMassGain of the victim's
        // mass, starts the blessing at its full duration and stamps LastKillTick with the current
        // tick.
        Assert.Equal(12 + HollowCrownBalance.MawKillMassGain(10), duel.Player.Mass);
        Assert.Equal(duel.TickIndex, duel.Player.LastKillTick);
        Assert.Equal(HollowCrownBalance.BlessingDurationTicks, duel.Player.BlessingTicks);
        Assert.Equal(MatchStatus.Complete, duel.Status);
        Assert.Equal(1, duel.WinnerMawId);
    }

    [Fact]
    public void FireZoneShrinksDrainsAndSparesTheHigherRankWhenAllWouldBurn()
    {
        // No props, and two spawns far apart at (45, 45) and (-45, -45), so no prop can feed
        // either maw.
        var layout = new GreyboxLayout(7, "Burn Test", Fixed32.FromInt(96), Array.Empty<PropSpawn>(),
            new[] { FixVec2.FromInt(45, 45), FixVec2.FromInt(-45, -45) });
        var simulation = new HollowCrownSimulation(layout, new[] { new MawParticipant("A", false), new MawParticipant("B", false) });
        Assert.False(simulation.SafeZone.IsActive);

        bool enteredFire = false, burned = false;
        while (simulation.Status == MatchStatus.Active)
        {
            simulation.Tick();
            foreach (var e in simulation.Events)
            {
                enteredFire |= e.Kind == SimulationEventKind.MawEnteredFire;
                burned |= e.Kind == SimulationEventKind.MawConsumedByFire && e.ActorId == 2;
            }
            // By tick 2400 the zone must be shrinking, and the player, now outside it, must
            // already have lost mass.
            if (simulation.TickIndex == 2400)
            {
                Assert.Equal(SafeZonePhase.Shrinking, simulation.SafeZone.Phase);
                Assert.True(simulation.SafeZone.Radius < simulation.SafeZone.PreviousRadius);
                Assert.True(simulation.Player.IsOutsideSafeZone);
                Assert.True(simulation.Player.Mass < HollowCrownBalance.InitialMass);
            }
        }

        Assert.True(enteredFire);
        Assert.True(burned);
        Assert.True(simulation.TickIndex < 10800);
        // Maw 2 is the one consumed by fire, which leaves the player, maw 1, as the winner.
        Assert.Equal(1, simulation.WinnerMawId);
        Assert.True(simulation.Player.Alive);
    }

    [Fact]
    public void RosterRejectsBlankEntriesAndOversizedMatches()
    {
        // A count of 24 is out of range for this constructor, as is a roster of 25 entries, and a
        // default participant is rejected as blank.
        Assert.Throws<ArgumentOutOfRangeException>(() => new HollowCrownSimulation(Seed, 24));
        var roster = Enumerable.Range(0, 25).Select(i => new MawParticipant("P" + i, false)).ToArray();
        Assert.Throws<ArgumentOutOfRangeException>(() => new HollowCrownSimulation(Seed, roster));
        Assert.Throws<ArgumentException>(() => new HollowCrownSimulation(Seed, new[] { default(MawParticipant) }));
    }

    static HollowCrownSimulation Duel(bool withHay)
    {
        // Spawns at -2 and 1 put the maws three units apart on the x axis, so steering along +x
        // drives the player into its rival.
        var props = withHay ? new[] { new PropSpawn(PropKind.HayBundle, FixVec2.FromInt(-2, 0)) } : Array.Empty<PropSpawn>();
        var layout = new GreyboxLayout(3, "Duel Test", Fixed32.FromInt(96), props,
            new[] { FixVec2.FromInt(-2, 0), FixVec2.FromInt(1, 0) });
        return new HollowCrownSimulation(layout, new[] { new MawParticipant("A", false), new MawParticipant("B", false) });
    }
}
