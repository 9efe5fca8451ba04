/*
 * Tests networking helpers driven by explicit tick numbers: per-client token buckets, connection
 * admission, violation scoring, a congestion window, a retransmission timeout estimate,
 * priority-based send selection, distance tiers, dirty-id draining, redundant input delivery,
 * rollback and history buffers, lag-compensated positions, and movement reach checks. Each helper
 * is built fresh inside its test, so no state carries over between them.
 */
using Lornera.Engine.Core;

namespace Lornera.Tests.EngineCore;

public class NetHelperTests
{
    [Fact]
    public void RateLimitingAdmissionAndAntiCheatScoring()
    {
        var limiter = new ActionRateLimiter();
        // The assertions show that client 1 and action 7 get a bucket of 2 tokens that regains one
        // token every 10 ticks.
        Assert.True(limiter.TryConsume(1, 7, 0, 2, 10));
        Assert.True(limiter.TryConsume(1, 7, 0, 2, 10));
        Assert.False(limiter.TryConsume(1, 7, 5, 2, 10));           // burst spent, no refill yet
        Assert.True(limiter.TryConsume(2, 7, 5, 2, 10));            // other client has its own bucket
        Assert.True(limiter.TryConsume(1, 7, 10, 2, 10));           // one token back after 10 ticks

        // One connection per address and at most two new connections in any 60-tick window.
        var admission = new ConnectionLimiter { MaxConnectionsPerAddress = 1, MaxNewConnectionsPerWindow = 2, WindowTicks = 60 };
        Assert.True(admission.TryAccept("a", 0));
        Assert.False(admission.TryAccept("a", 1));                  // per-address cap
        Assert.True(admission.TryAccept("b", 2));
        Assert.False(admission.TryAccept("c", 3));                  // window rate
        Assert.True(admission.TryAccept("c", 60));                  // tick 0 has left the window
        // Both refusals, at ticks 1 and 3, are counted.
        Assert.Equal(2, admission.Rejected);

        var monitor = new AntiCheatMonitor { KickThreshold = 25f };
        monitor.RecordViolation(4, ViolationType.Movement);
        monitor.RecordViolation(4, ViolationType.Movement);
        // Two movement violations stay under the 25 threshold, and the rate-limit violation that
        // follows pushes the score over it.
        Assert.False(monitor.ShouldKick(4));
        monitor.RecordViolation(4, ViolationType.RateLimit);
        Assert.True(monitor.ShouldKick(4));
        Assert.Equal(2, monitor.CountOf(ViolationType.Movement));
        monitor.Decay(0.5f);
        Assert.Equal(15f, monitor.ScoreOf(4));
    }

    [Fact]
    public void SendPlanningWindowTimeoutPriorityTiersAndDirtyIds()
    {
        var window = new CongestionWindow(initialWindow: 4, minWindow: 2);
        for (int i = 0; i < 4; i++) window.OnSent();
        Assert.False(window.CanSend);
        // The loss drops the window from 4 to the minimum of 2 and also retires one of the four
        // in-flight packets.
        window.OnLoss();
        Assert.Equal(2, window.Window);
        Assert.False(window.CanSend);                              // 3 in flight, window 2

        var rto = new RtoEstimator();
        // With no samples, the estimate starts at 50 ms.
        Assert.Equal(50.0, rto.RtoMs);
        rto.AddSample(100);
        // The first sample of 100 sets the smoothed time to 100 and the variation to half of it,
        // 50, so the timeout is smoothed + 4 x variation = 300.
        Assert.Equal(100.0 + 4 * 50.0, rto.RtoMs);
        rto.AddSample(100);
        // A second identical sample makes the variation 0.75 x 50 + 0.25 x 0 = 37.5, so the
        // timeout becomes 250.
        Assert.Equal(100.0 + 4 * 37.5, rto.RtoMs);

        var budget = new NetSendBudget();
        budget.Accumulate(1, 1.0);
        budget.Accumulate(2, 3.0);
        budget.Accumulate(3, 3.0);
        var picked = new List<int>();
        budget.SelectTopN(2, picked);
        Assert.Equal(new[] { 2, 3 }, picked);                       // ties by ascending id
        // Selected ids drop back to zero priority, while the unselected id 1 keeps its accumulated
        // 1.0.
        Assert.Equal(0.0, budget.PriorityOf(2));
        Assert.Equal(1.0, budget.PriorityOf(1));

        var tiers = new RelevanceTierPolicy();
        Assert.Equal(UpdateTier.Near, tiers.Classify(5f));
        Assert.Equal(UpdateTier.Mid, tiers.Classify(30f));
        Assert.Equal(UpdateTier.Dormant, tiers.Classify(500f));
        // Mid-tier objects go out only on some ticks: tick 6 is sent and tick 7 skipped, but
        // object id 4 shifts the phase so that tick 7 is sent for it.
        Assert.True(tiers.ShouldSend(UpdateTier.Mid, 6));
        Assert.False(tiers.ShouldSend(UpdateTier.Mid, 7));
        Assert.True(tiers.ShouldSend(UpdateTier.Mid, 7, objectId: 4));
        // Dormant is skipped even at tick 0.
        Assert.False(tiers.ShouldSend(UpdateTier.Dormant, 0));

        var dirty = new DirtyTracker();
        dirty.MarkDirty(3);
        // Marking 3 twice still yields a single flush.
        dirty.MarkDirty(3);
        var flushed = new List<int>();
        // The callback marks 9 while draining, and 9 is not flushed in this pass.
        dirty.Drain(id => { flushed.Add(id); dirty.MarkDirty(9); });
        Assert.Equal(new[] { 3 }, flushed);
        Assert.True(dirty.IsDirty(9));                              // re-marked during drain: next pass
    }

    [Fact]
    public void RedundantInputsApplyOnceAndHistoryAndValidationHold()
    {
        // Each bundle carries the last 3 recorded inputs, so the tick-3 bundle re-delivers the
        // lost tick 2. The receiver skips ticks it has already applied, and every tick ends up
        // applied once, in order.
        var sender = new InputRedundancyBuffer<char>(redundancy: 3);
        var receiver = new InputApplyQueue<char>();
        var applied = new List<(int, char)>();
        for (int tick = 0; tick < 5; tick++)
        {
            sender.Record(tick, (char)('a' + tick));
            if (tick != 2) receiver.Apply(sender.Bundle(), (t, c) => applied.Add((t, c)));   // packet of tick 2 lost
        }
        Assert.Equal(Enumerable.Range(0, 5).Select(t => (t, (char)('a' + t))), applied);

        var rollback = new RollbackBuffer(capacity: 2);
        rollback.Store(1, new byte[] { 1 });
        rollback.Store(2, new byte[] { 2 });
        rollback.Store(3, new byte[] { 3 });
        // Storing tick 3 with capacity 2 evicted tick 1.
        Assert.False(rollback.TryGet(1, out _));
        // Tick 10 has no snapshot, so the newest one at or before it, tick 3, is returned.
        Assert.True(rollback.TryGetLatestAtOrBefore(10, out uint found, out var state));
        Assert.Equal((3u, (byte)3), (found, state[0]));

        var history = new SimulationHistory(4);
        var snapshot = new byte[] { 7 };
        history.Record(0, snapshot, 11u);
        snapshot[0] = 8;                                            // history keeps its own copy
        // Recording tick 2 right after tick 0 skips tick 1 and is rejected.
        Assert.Throws<InvalidOperationException>(() => history.Record(2, snapshot, 12u));
        Assert.True(history.TryGetSnapshot(0, out var copy));
        Assert.Equal(7, copy[0]);

        var lag = new LagCompensationBuffer();
        lag.Record(10, FixVec2.FromInt(0, 0));
        lag.Record(12, FixVec2.FromInt(4, 2));
        // Tick 11 is halfway between the samples at 10 and 12, which gives the midpoint (2,1).
        Assert.Equal(FixVec2.FromInt(2, 1), lag.PositionAt(Fixed32.FromInt(11)));
        // A tick before the first sample returns the earliest position instead of extrapolating.
        Assert.Equal(FixVec2.FromInt(0, 0), lag.PositionAt(Fixed32.FromInt(3)));
        lag.Record(32767, FixVec2.FromInt(0, 0));                   // past the fixed-point tick range
        lag.Record(32769, FixVec2.FromInt(4, 2));
        // Halfway between 32767 and 32769 still gives the midpoint.
        Assert.Equal(FixVec2.FromInt(2, 1), lag.PositionAt(Fixed32.FromInt(32768)));

        var reach = MovementValidator.MaxReach(Fixed32.FromInt(10), Fixed32.Half, Fixed32.Zero);
        // With these arguments the reach is exactly 5 units.
        Assert.Equal(Fixed32.FromInt(5), reach);
        // (3,4) lies exactly 5 away, so a move onto the boundary is legal, while (6,8) lies 10
        // away.
        Assert.True(MovementValidator.IsLegal(FixVec2.Zero, FixVec2.FromInt(3, 4), reach));
        Assert.False(MovementValidator.IsLegal(FixVec2.Zero, FixVec2.FromInt(6, 8), reach));
        var clamped = MovementValidator.Clamp(FixVec2.Zero, FixVec2.FromInt(6, 8), reach);
        Assert.True(MovementValidator.IsLegal(FixVec2.Zero, clamped, reach));
        // Clamping must land within 8 raw fixed-point units of (3,4), the point at distance 5 in
        // the same direction, which allows for rounding.
        Assert.InRange(FixMath.DistanceRaw(clamped, FixVec2.FromInt(3, 4)), 0, 8);
    }
}
