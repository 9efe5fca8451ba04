using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// Startup-generated fixed-point balance for Hollowcrown's 15 fair levels.
    /// </summary>
    public static class HollowCrownBalance
    {
        /// <summary>
        /// Starting mass in mass units.
        /// </summary>
        public const int InitialMass = 10;

        /// <summary>
        /// Simulation speed and not guaranteed wall-clock cadence.
        /// </summary>
        public const int TickRate = 30;

        /// <summary>
        /// Highest generated player level.
        /// </summary>
        public const int MaxLevel = 15;

        /// <summary>
        /// Dense integer radius lookup range for masses 0 through 63.
        /// </summary>
        public const int MouthRadiusLookupCount = 64;

        /// <summary>
        /// Authoritative temporary movement blessing length in ticks.
        /// </summary>
        public const int BlessingDurationTicks = 90;

        /// <summary>
        /// Converts one 30 Hz tick to 1/30 second.
        /// </summary>
        public static readonly Fixed32 TickDelta = Fixed32.FromRaw(2185);

        /// <summary>
        /// Slow-motion normalized speed, 2.5 in Q16.16.
        /// </summary>
        public static readonly Fixed32 SuctionSpeed = Fixed32.FromRaw(2 * 65536 + 32768);

        /// <summary>
        /// Suction distance factor, 1.15 in Q16.16.
        /// </summary>
        public static readonly Fixed32 SuctionDistanceFactor = Fixed32.FromRaw(75366);

        /// <summary>
        /// Probe-selected lead penetration depth, 0.6 in Q16.16.
        /// </summary>
        public static readonly Fixed32 MawConsumeDistanceFactor = Fixed32.FromRaw(39322);

        /// <summary>
        /// Rows are ordered by level, with strictly rising MinimumMass and MouthRadius. GetLevel
        /// indexes by level - 1, and the top-down scans return the first threshold reached, so an
        /// out-of-order row breaks both. Level 1 matches InitialMass 10 and the first radius sample
        /// 36045. Speeds are Q16.16, falling from 6.0 (393216) at level 1 to about 3.4 at level 15.
        /// </summary>
        private static readonly GrowthLevel[] GrowthLevels = new[]
        {
            new GrowthLevel(1, 10, Fixed32.FromRaw(36045), ObjectTier.Tier1, Fixed32.FromRaw(393216)),
            new GrowthLevel(2, 25, Fixed32.FromRaw(49152), ObjectTier.Tier1, Fixed32.FromRaw(372584)),
            new GrowthLevel(3, 55, Fixed32.FromRaw(63570), ObjectTier.Tier2, Fixed32.FromRaw(357293)),
            new GrowthLevel(4, 110, Fixed32.FromRaw(79954), ObjectTier.Tier2, Fixed32.FromRaw(343528)),
            new GrowthLevel(5, 200, Fixed32.FromRaw(97649), ObjectTier.Tier3, Fixed32.FromRaw(330670)),
            new GrowthLevel(6, 340, Fixed32.FromRaw(116654), ObjectTier.Tier3, Fixed32.FromRaw(318446)),
            new GrowthLevel(7, 550, Fixed32.FromRaw(136970), ObjectTier.Tier4, Fixed32.FromRaw(306705)),
            new GrowthLevel(8, 850, Fixed32.FromRaw(158597), ObjectTier.Tier4, Fixed32.FromRaw(295351)),
            new GrowthLevel(9, 1300, Fixed32.FromRaw(182190), ObjectTier.Tier5, Fixed32.FromRaw(284317)),
            new GrowthLevel(10, 1900, Fixed32.FromRaw(207094), ObjectTier.Tier5, Fixed32.FromRaw(273557)),
            new GrowthLevel(11, 2750, Fixed32.FromRaw(233964), ObjectTier.Tier6, Fixed32.FromRaw(263034)),
            new GrowthLevel(12, 3900, Fixed32.FromRaw(262799), ObjectTier.Tier6, Fixed32.FromRaw(252720)),
            new GrowthLevel(13, 5400, Fixed32.FromRaw(292946), ObjectTier.Tier7, Fixed32.FromRaw(242591)),
            new GrowthLevel(14, 7400, Fixed32.FromRaw(325714), ObjectTier.Tier7, Fixed32.FromRaw(232631)),
            new GrowthLevel(15, 10000, Fixed32.FromRaw(360448), ObjectTier.Tier8, Fixed32.FromRaw(222822)),
        };

        // Increasing mass breakpoints paired with Q16.16 radius samples; masses between
        // two breakpoints are linearly interpolated.
        private static readonly int[] RadiusMassBreakpoints = new[]
        {
            10, 14, 18, 25, 34, 46, 62, 84, 114, 155,
            210, 285, 386, 524, 710, 963, 1306, 1771, 2402, 3257,
            4416, 5988, 8120, 11011, 14930, 20245, 27452, 37224, 50475, 68444,
            92808, 125846, 170644, 231390, 313760, 425451, 576903, 782268, 1060739, 1438339,
            1950357, 2644643, 3586079, 4862647, 6593646, 8940843, 12123592, 16439333, 22291384, 30226642,
            40986681, 55577065, 75361314, 102188333, 138565199, 187891453, 254776801, 345471905, 468452532, 635211636,
            861333424, 1167949743, 1583714928, 2147483647,
        };

        /// <summary>
        /// This array has the same length (64) as RadiusMassBreakpoints and is paired with it by
        /// index. The final breakpoint is int.MaxValue, so every positive int mass lands inside the
        /// table and nothing is extrapolated.
        /// </summary>
        private static readonly int[] RadiusRawSamples = new[]
        {
            36045, 40323, 43846, 48920, 54200, 59946, 66218, 73272, 81123, 89871,
            99445, 110101, 121816, 134882, 149255, 165216, 182876, 202418, 224061, 247998,
            274485, 303811, 336275, 372207, 411967, 455983, 504701, 558621, 618303, 684365,
            757480, 838409, 927982, 1027127, 1136864, 1258324, 1392762, 1541563, 1706261, 1888555,
            2090326, 2313653, 2560841, 2834437, 3137265, 3472446, 3843437, 4254064, 4708562, 5211618,
            5768420, 6384710, 7066843, 7821854, 8657530, 9582488, 10606268, 11739426, 12993650, 14381873,
            15918411, 17619112, 19501512, 21585026,
        };

        /// <summary>
        /// Entries are indexed directly by mass 0 through 10. Entry 10 equals the first radius
        /// sample, so the curve is continuous at the spawn mass.
        /// </summary>
        private static readonly int[] SubSpawnRadiusRaw = new[]
        {
            0, 16731, 21079, 24130, 26558, 28609, 30401, 32004, 33461, 34801, 36045,
        };

        /// <summary>
        /// Gets the 15 immutable growth levels.
        /// </summary>
        public static ReadOnlySpan<GrowthLevel> Levels => GrowthLevels;

        /// <summary>
        /// Gets one immutable growth level.
        /// </summary>
        /// <param name="level">A one-based level from 1 through 15.</param>
        /// <returns>The selected immutable growth level.</returns>
        public static GrowthLevel GetLevel(int level)
        {
            if (level < 1 || level > MaxLevel)
            {
                throw new ArgumentOutOfRangeException(nameof(level), level, "Level must be between 1 and 15.");
            }

            return GrowthLevels[level - 1];
        }

        /// <summary>
        /// Selects the highest level whose positive circular radius is reached.
        /// </summary>
        /// <param name="mouthRadius">Positive authored mouth radius; zero or below selects level 1.</param>
        /// <returns>The highest reached immutable growth level.</returns>
        public static GrowthLevel GetLevelForRadius(Fixed32 mouthRadius)
        {
            // The scan runs from the top and stops before index 0, so any radius below level 2's,
            // including zero or negative, falls through to level 1.
            for (var index = GrowthLevels.Length - 1; index > 0; index--)
            {
                if (mouthRadius >= GrowthLevels[index].MouthRadius)
                {
                    return GrowthLevels[index];
                }
            }

            return GrowthLevels[0];
        }

        /// <summary>
        /// Gets the coarse tier cap for a positive mouth radius.
        /// </summary>
        /// <param name="mouthRadius">Positive authored mouth radius; zero or below selects level 1.</param>
        /// <returns>The selected level's tier cap.</returns>
        public static ObjectTier GetTierCapForRadius(Fixed32 mouthRadius)
        {
            return GetLevelForRadius(mouthRadius).TierCap;
        }

        /// <summary>
        /// Gets the growth level for an integer mass threshold.
        /// </summary>
        /// <param name="mass">Maw mass, including the initial spawn mass of 10.</param>
        /// <returns>The highest level whose inclusive mass threshold is reached at that mass.</returns>
        public static GrowthLevel GetLevelForMass(int mass)
        {
            // This is the same top-down scan as by radius: masses below 25, including zero or
            // negative, yield level 1.
            for (var index = GrowthLevels.Length - 1; index > 0; index--)
            {
                if (mass >= GrowthLevels[index].MinimumMass)
                {
                    return GrowthLevels[index];
                }
            }

            return GrowthLevels[0];
        }

        /// <summary>
        /// Gets the authored leading mouth radius for an integer mass threshold.
        /// </summary>
        /// <param name="mass">Maw mass, including the initial spawn mass of 10.</param>
        /// <returns>The maximum circular mouth radius at that mass.</returns>
        public static Fixed32 GetMouthRadius(int mass)
        {
            if (mass <= 0)
            {
                return Fixed32.Zero;
            }

            // Masses 1 through 9 read the sub-spawn table directly.
            if (mass < RadiusMassBreakpoints[0])
            {
                return Fixed32.FromRaw(SubSpawnRadiusRaw[mass]);
            }

            if (mass == RadiusMassBreakpoints[0])
            {
                return Fixed32.FromRaw(RadiusRawSamples[0]);
            }

            var low = 0;
            var high = RadiusRawSamples.Length - 1;
            // Invariant: RadiusMassBreakpoints[low] <= mass <= RadiusMassBreakpoints[high], and
            // the loop ends with the two indices adjacent.
            while (low + 1 < high)
            {
                var middle = low + ((high - low) >> 1);
                if (mass < RadiusMassBreakpoints[middle])
                {
                    high = middle;
                }
                else
                {
                    low = middle;
                }
            }

            if (mass == RadiusMassBreakpoints[low])
            {
                return Fixed32.FromRaw(RadiusRawSamples[low]);
            }

            // Long arithmetic is used because delta times offset can exceed int range at high
            // masses. Adding span / 2 rounds to nearest, with halves going up. For example, mass
            // 12 lies between 10 and 14, giving 36045 + (4278 × 2 + 2) / 4 = 36045 + 2139 = 38184.
            var span = (long)RadiusMassBreakpoints[high] - RadiusMassBreakpoints[low];
            var offset = (long)mass - RadiusMassBreakpoints[low];
            var deltaRaw = (long)RadiusRawSamples[high] - RadiusRawSamples[low];
            return Fixed32.FromRaw((int)(RadiusRawSamples[low]
                + (((deltaRaw * offset) + span / 2L) / span)));
        }

        /// <summary>
        /// Determines capture using authored circular radii and exact 92% ratio arithmetic.
        /// </summary>
        /// <param name="footprintRadius">Authored target footprint radius.</param>
        /// <param name="mouthRadius">Authored leading mouth radius.</param>
        /// <returns><c>true</c> when the target is at most 92% of the mouth radius.</returns>
        public static bool CanSwallow(Fixed32 footprintRadius, Fixed32 mouthRadius)
        {
            // Negative footprints never pass.
            if (footprintRadius.Raw < 0)
            {
                return false;
            }

            // Comparing footprint × 100 against mouth × 92 in long avoids both division rounding
            // and overflow. For example, a 1.0 mouth (65536 raw) allows footprints up to 60293
            // raw.
            var target = (long)footprintRadius.Raw * 100L;
            var allowed = (long)mouthRadius.Raw * 92L;
            return target <= allowed;
        }

        /// <summary>
        /// Determines capture from authored circular footprints.
        /// </summary>
        /// <param name="tier">Target authored coarse tier.</param>
        /// <param name="footprintRadius">Target authored footprint radius.</param>
        /// <param name="tierCap">Maw tier cap.</param>
        /// <param name="mouthRadius">Authored leading mouth radius.</param>
        /// <returns><c>true</c> when the circular footprint rule passes.</returns>
        public static bool CanSwallow(
            ObjectTier tier,
            Fixed32 footprintRadius,
            ObjectTier tierCap,
            Fixed32 mouthRadius)
        {
            return CanSwallow(footprintRadius, mouthRadius);
        }

        /// <summary>
        /// Determines whether a measured center distance has entered slow-motion suction range.
        /// </summary>
        /// <param name="centerDistance">Distance between maw center and target center.</param>
        /// <param name="mouthRadius">Authored leading mouth radius.</param>
        /// <returns><c>true</c> when within 1.15 times mouth radius.</returns>
        public static bool IsWithinSuctionRange(Fixed32 centerDistance, Fixed32 mouthRadius)
        {
            // The boundary is inclusive. The factor is 75366 raw, which is 1.15 × 65536 = 75366.4
            // truncated.
            return centerDistance <= mouthRadius * SuctionDistanceFactor;
        }

        /// <summary>
        /// Determines fair falling overlap from the authored leading mouth edge.
        /// </summary>
        /// <param name="centerDistance">Distance between maw center and target center.</param>
        /// <param name="mouthRadius">Authored leading mouth radius.</param>
        /// <param name="propRadius">Authored target footprint radius.</param>
        /// <returns><c>true</c> when the target center is within the mouth radius less 10% of the target radius.</returns>
        public static bool HasFallingOverlap(Fixed32 centerDistance, Fixed32 mouthRadius, Fixed32 propRadius)
        {
            // Ten percent of the prop radius is truncated toward zero. For example, a mouth of 2.0
            // (131072) and a prop of 1.0 (65536) give 131072 − 6553 = 124519 raw.
            var fairCoreRaw = mouthRadius.Raw - propRadius.Raw * 10L / 100L;
            return centerDistance.Raw <= fairCoreRaw;
        }

        /// <summary>
        /// Determines whether a bigger player has at least 1.15x smaller player's mass.
        /// </summary>
        /// <param name="biggerMass">Mass of the player swallowing.</param>
        /// <param name="smallerMass">Mass of the victim.</param>
        /// <returns>True when the bigger player has at least 1.15x the smaller mass.</returns>
        public static bool HasMawConsumeMassRatio(int biggerMass, int smallerMass)
        {
            // Zero or negative masses never satisfy the ratio.
            if (biggerMass <= 0 || smallerMass <= 0)
            {
                return false;
            }

            // For example, a victim of 10 needs a mass of at least 12, since 11 × 100 = 1100 <
            // 1150.
            return biggerMass * 100L >= smallerMass * 115L;
        }

        /// <summary>
        /// Determines whether a center distance crosses the authored bigger radius by 60%.
        /// </summary>
        /// <param name="centerDistance">Distance between maw centers.</param>
        /// <param name="biggerRadius">Authored radius of the player swallowing.</param>
        /// <returns>True when the distance is at most the 60% consume threshold.</returns>
        public static bool IsWithinMawConsumeRange(Fixed32 centerDistance, Fixed32 biggerRadius)
        {
            // The factor is 39322 raw, which is 0.6 × 65536 = 39321.6 rounded up, so the threshold
            // sits a hair above 60%.
            return centerDistance <= biggerRadius * MawConsumeDistanceFactor;
        }

        /// <summary>
        /// Gets the authoritative 35% mass gain for a swallowed maw victim.
        /// </summary>
        /// <param name="victimMass">Mass of the swallowed maw.</param>
        /// <returns>Integer mass gain rounded down from 35% of the victim mass.</returns>
        public static int MawKillMassGain(int victimMass)
        {
            if (victimMass <= 0)
            {
                return 0;
            }

            // For example, a victim of 10 gives a gain of 3. The long product keeps large masses
            // from overflowing.
            return (int)((long)victimMass * 35L / 100L);
        }

        /// <summary>
        /// Computes simulation-time speed from level, blessing, and outside safe-zone state.
        /// </summary>
        /// <param name="level">One-based maw level.</param>
        /// <param name="blessed">True if the maw has an active safe-zone blessing.</param>
        /// <param name="outsideSafeZone">True if the current simulation position is outside the safe zone.</param>
        /// <returns>Simulation-time speed for this level and eligibility state.</returns>
        public static Fixed32 GetMoveSpeed(int level, bool blessed, bool outsideSafeZone = false)
        {
            // GetLevel throws for levels outside 1 through 15.
            var speed = GetLevel(level).Speed;
            long raw = speed.Raw;

            if (blessed)
            {
                // The blessing applies before the outside penalty, and each step truncates. At
                // level 1, for example, the raw speed goes 393216 → 452198 → 361758.
                raw = (raw * 115L) / 100L;
            }

            if (outsideSafeZone)
            {
                raw = (raw * 80L) / 100L;
            }

            return Fixed32.FromRaw((int)raw);
        }
    }
}
