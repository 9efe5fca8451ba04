using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// The authored King's Purge schedule for a six-minute, 30 Hz Maw Royale match.
    /// </summary>
    /// <remarks>
    /// A one-minute grace period, then four closings toward the district center; each closing
    /// doubles the drain. The last one closes the circle completely, so the fire reaches every
    /// Maw before the 10,800-tick timeout. Radii are in 24ths of the district side: 18/24 of a
    /// 96 m district is 72 m, which covers its corners.
    /// </remarks>
    public static class HollowCrownSafeZone
    {
        /// <summary>
        /// Tick at which the schedule ends, matching the match timeout.
        /// </summary>
        public const long FinishTick = 10800;

        private static readonly Stage[] Stages = new[]
        {
            new Stage(SafeZonePhase.Dormant, 0, 1800, 18, 18, 0),
            new Stage(SafeZonePhase.Shrinking, 1800, 2700, 18, 10, 2),
            new Stage(SafeZonePhase.Holding, 2700, 4200, 10, 10, 2),
            new Stage(SafeZonePhase.Shrinking, 4200, 5100, 10, 6, 4),
            new Stage(SafeZonePhase.Holding, 5100, 6300, 6, 6, 4),
            new Stage(SafeZonePhase.Shrinking, 6300, 7200, 6, 3, 8),
            new Stage(SafeZonePhase.Holding, 7200, 8100, 3, 3, 8),
            new Stage(SafeZonePhase.Shrinking, 8100, 9000, 3, 0, 16),
            new Stage(SafeZonePhase.Holding, 9000, FinishTick, 0, 0, 16),
        };

        /// <summary>
        /// Evaluates the authored zone at a completed tick count.
        /// </summary>
        /// <param name="tick">Completed ticks since the match started; negative counts as zero.</param>
        /// <param name="sizeMeters">Side length of the square district.</param>
        /// <returns>The zone state; its previous circle equals its current one.</returns>
        public static SafeZoneState Evaluate(long tick, Fixed32 sizeMeters)
        {
            if (tick < 0)
            {
                tick = 0;
            }

            if (tick >= FinishTick)
            {
                return new SafeZoneState(SafeZonePhase.Finished, FixVec2.Zero, Fixed32.Zero, FixVec2.Zero, Fixed32.Zero, 0, false, false, 0);
            }

            var stage = Stages[0];
            for (var index = Stages.Length - 1; index > 0; index--)
            {
                if (tick >= Stages[index].StartTick)
                {
                    stage = Stages[index];
                    break;
                }
            }

            var fromRaw = (long)sizeMeters.Raw * stage.FromRadius24ths / 24L;
            var toRaw = (long)sizeMeters.Raw * stage.ToRadius24ths / 24L;
            var duration = stage.EndTick - stage.StartTick;
            var elapsed = tick - stage.StartTick;
            var radius = Fixed32.FromRaw((int)(fromRaw + (toRaw - fromRaw) * elapsed / duration));

            return new SafeZoneState(
                stage.Phase,
                FixVec2.Zero,
                radius,
                FixVec2.Zero,
                Fixed32.FromRaw((int)toRaw),
                stage.DrainPercentPerSecond,
                stage.Phase != SafeZonePhase.Dormant,
                stage.Phase == SafeZonePhase.Shrinking,
                (int)(stage.EndTick - tick));
        }

        private readonly struct Stage
        {
            public Stage(SafeZonePhase phase, long startTick, long endTick, int fromRadius24ths, int toRadius24ths, int drainPercentPerSecond)
            {
                Phase = phase;
                StartTick = startTick;
                EndTick = endTick;
                FromRadius24ths = fromRadius24ths;
                ToRadius24ths = toRadius24ths;
                DrainPercentPerSecond = drainPercentPerSecond;
            }

            public SafeZonePhase Phase { get; }

            public long StartTick { get; }

            public long EndTick { get; }

            public int FromRadius24ths { get; }

            public int ToRadius24ths { get; }

            public int DrainPercentPerSecond { get; }
        }
    }
}
