/*
 * Builds a fixed village layout from three parts: 24 spawn points on a radius-42 circle around the
 * origin, each with a two-row starter cluster set toward the centre; a 13 by 13 lane grid of
 * jittered props whose kinds come from distance bands; and seven fixed landmarks. Only the lane
 * grid reads the seeded random stream, so one seed always gives the same layout. GreyboxLayout
 * then copies the props and spawns and checks that each centre lies within half of SizeMeters.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// Generates the 96 m Aldermere village greybox from a seeded deterministic random stream.
    /// </summary>
    public static class AldermereGreybox
    {
        /// <summary>
        /// Square district side length in meters.
        /// </summary>
        public const int SizeMeters = 96;

        /// <summary>
        /// Number of evenly distributed player spawn points.
        /// </summary>
        public const int SpawnCount = 24;

        /// <summary>
        /// Starter props planted around each generated spawn.
        /// </summary>
        public const int StarterPropsPerSpawn = 22;

        /// <summary>
        /// Total safe-zone mass represented by every spawn starter cluster.
        /// </summary>
        public const int StarterMass = 60;

        /// <summary>
        /// The grid covers -36 to 36 in steps of 6, which gives 13 columns and 13 rows, or 169
        /// cells. Even with 0.5 of jitter, each cell stays inside the ±48 bounds.
        /// </summary>
        private const int GridMin = -36;
        private const int GridMax = 36;
        private const int GridStep = 6;

        /// <summary>
        /// Generates a replayable village layout for the supplied seed.
        /// </summary>
        /// <param name="seed">Nonzero district generation seed.</param>
        /// <returns>Immutable greybox layout with 24 spawn clusters and 169 lane props.</returns>
        public static GreyboxLayout Create(uint seed)
        {
            // The capacity covers all props: 528 starter props (24 × 22), 169 lane props and 7
            // landmarks, for 704 in total.
            var props = new List<PropSpawn>(720);
            var spawns = new FixVec2[SpawnCount];
            // The random stream is used only by the lane-grid loop. Moving a draw or adding one
            // shifts every later cell and changes StateHash.
            var random = DetRandom.CreateSeeded(seed, 0, 0xA1DE);
            var spawnRadius = Fixed32.FromInt(42);

            for (var spawn = 0; spawn < SpawnCount; spawn++)
            {
                // Spawns sit 15 degrees apart. Spawn 6, for example, gets angle π/2, so its
                // position is (0, 42).
                var angle = Fixed32.TwoPi * spawn / SpawnCount;
                var outward = new FixVec2(Fixed32.Cos(angle), Fixed32.Sin(angle));
                spawns[spawn] = outward * spawnRadius;
                var inward = -outward;
                var sideways = outward.Perpendicular();

                for (var item = 0; item < StarterPropsPerSpawn; item++)
                {
                    // Items 0 to 10 form the nearer row and items 11 to 21 the farther row. Within
                    // each row, sideIndex runs 0 to 10.
                    var ring = item / 11;
                    var sideIndex = item % 11;
                    // In Q16.16, the two rows sit about 1.8 m and 2.9 m from the spawn, measured
                    // along inward.
                    var ringDistance = Fixed32.FromRaw(117965 + ring * 72090);
                    // 49152 is 0.75 in Q16.16. sideIndex 0 gives -3.75 and sideIndex 10 gives
                    // +3.75, so each row is centred on the spawn's radial line.
                    var sideDistance = Fixed32.FromRaw((sideIndex - 5) * 49152);
                    var kind = PickStarterKind(item);
                    props.Add(new PropSpawn(
                        kind,
                        spawns[spawn] + inward * ringDistance + sideways * sideDistance));
                }
            }

            // Cells are visited row by row (y outer, x inner). Each cell takes three draws in a
            // fixed order: jitterX, jitterY, then the kind draw. The generated layout depends on
            // keeping this order.
            for (var y = GridMin; y <= GridMax; y += GridStep)
            {
                for (var x = GridMin; x <= GridMax; x += GridStep)
                {
                    // 32768 raw is 0.5, so each lane prop lands within half a metre of its grid
                    // point on each axis.
                    var jitterX = random.Range(Fixed32.FromRaw(-32768), Fixed32.FromRaw(32768));
                    var jitterY = random.Range(Fixed32.FromRaw(-32768), Fixed32.FromRaw(32768));
                    var position = new FixVec2(Fixed32.FromInt(x) + jitterX, Fixed32.FromInt(y) + jitterY);
                    props.Add(new PropSpawn(PickLaneKind(ref random, x, y), position));
                }
            }

            // The landmarks use no randomness and are added after the lane props, so their indices
            // are the same for every seed.
            props.Add(new PropSpawn(PropKind.Well, FixVec2.FromInt(-9, 3)));
            props.Add(new PropSpawn(PropKind.MarketStall, FixVec2.FromInt(8, -4)));
            props.Add(new PropSpawn(PropKind.Cart, FixVec2.FromInt(15, 7)));
            props.Add(new PropSpawn(PropKind.Cottage, FixVec2.FromInt(-17, -12)));
            props.Add(new PropSpawn(PropKind.Wagon, FixVec2.FromInt(21, -16)));
            props.Add(new PropSpawn(PropKind.Longhouse, FixVec2.FromInt(-24, 14)));
            props.Add(new PropSpawn(PropKind.Cathedral, FixVec2.FromInt(0, 0)));

            // The spawns array goes to the constructor, which copies it. Later changes to the
            // local array cannot affect the returned layout.
            return new GreyboxLayout(
                seed,
                "Aldermere Village Greybox",
                Fixed32.FromInt(SizeMeters),
                props.ToArray(),
                spawns);
        }

        /// <summary>
        /// The pattern repeats with period 11, so both rows get the same mix: one Bucket, two
        /// Chickens and eight HayBundles.
        /// </summary>
        private static PropKind PickStarterKind(int itemIndex)
        {
            var mod = itemIndex % 11;
            if (mod == 0)
            {
                return PropKind.Bucket;
            }

            if (mod == 1 || mod == 6)
            {
                return PropKind.Chicken;
            }

            return PropKind.HayBundle;
        }

        private static PropKind PickLaneKind(ref DetRandom random, int x, int y)
        {
            // The distance uses the larger of |x| and |y|. This splits the grid into square bands:
            // 30 to 36, 18 to 24, and 0 to 12.
            var distance = Math.Max(Math.Abs(x), Math.Abs(y));
            // The draw happens before any branch, so every cell uses exactly one draw whatever its
            // band. Each threshold below is cumulative. For example, at x = -30, y = 6 with draw
            // 50, the distance is 30 and 50 falls between 43 and 59, so the result is Chicken.
            var draw = random.NextInt(0, 100);

            if (distance >= 30)
            {
                if (draw < 24)
                {
                    return PropKind.Apple;
                }

                if (draw < 43)
                {
                    return PropKind.Mug;
                }

                if (draw < 60)
                {
                    return PropKind.Chicken;
                }

                if (draw < 76)
                {
                    return PropKind.HayBundle;
                }

                if (draw < 88)
                {
                    return PropKind.Bucket;
                }

                if (draw < 95)
                {
                    return PropKind.Barrel;
                }

                return PropKind.FenceSegment;
            }

            if (distance >= 18)
            {
                if (draw < 18)
                {
                    return PropKind.Barrel;
                }

                if (draw < 34)
                {
                    return PropKind.FenceSegment;
                }

                if (draw < 49)
                {
                    return PropKind.Sheep;
                }

                if (draw < 64)
                {
                    return PropKind.Peasant;
                }

                if (draw < 76)
                {
                    return PropKind.MarketStall;
                }

                if (draw < 88)
                {
                    return PropKind.Cart;
                }

                if (draw < 95)
                {
                    return PropKind.Guard;
                }

                return PropKind.Cottage;
            }

            // Cells with distance below 18 (within 12 of the centre) use this table. Wagon covers
            // every draw from 97 upward.
            if (draw < 16)
            {
                return PropKind.MarketStall;
            }

            if (draw < 31)
            {
                return PropKind.Cart;
            }

            if (draw < 45)
            {
                return PropKind.Horse;
            }

            if (draw < 59)
            {
                return PropKind.Guard;
            }

            if (draw < 71)
            {
                return PropKind.Well;
            }

            if (draw < 82)
            {
                return PropKind.Tent;
            }

            if (draw < 91)
            {
                return PropKind.Cottage;
            }

            if (draw < 97)
            {
                return PropKind.SiegeLadder;
            }

            return PropKind.Wagon;
        }
    }
}
