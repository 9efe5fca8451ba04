using System;
using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// Authored footprint, mass and score of every Aldermere prop kind.
    /// </summary>
    /// <remarks>
    /// Each footprint lies just within 92% of the mouth radius of the odd level that opens its
    /// tier (levels 1, 3, 5 … 15), and above 92% of the level before, so a kind's tier is the
    /// tier cap of the first level that swallows it. Two buckets, four chickens and sixteen hay
    /// bundles, one spawn's starter cluster, weigh <see cref="AldermereGreybox.StarterMass"/>.
    /// Score rewards larger classes: mass times tier.
    /// </remarks>
    public static class HollowCrownPropCatalog
    {
        private static readonly PropDefinition[] Definitions = new[]
        {
            new PropDefinition(ObjectTier.Tier1, Fixed32.FromRaw(9175), 1, 1),        // Apple 0.14 m
            new PropDefinition(ObjectTier.Tier1, Fixed32.FromRaw(7864), 1, 1),        // Mug 0.12 m
            new PropDefinition(ObjectTier.Tier1, Fixed32.FromRaw(15729), 6, 6),       // Bucket 0.24 m
            new PropDefinition(ObjectTier.Tier1, Fixed32.FromRaw(17039), 4, 4),       // Chicken 0.26 m
            new PropDefinition(ObjectTier.Tier1, Fixed32.FromRaw(20972), 2, 2),       // HayBundle 0.32 m
            new PropDefinition(ObjectTier.Tier2, Fixed32.FromRaw(47186), 10, 20),     // Barrel 0.72 m
            new PropDefinition(ObjectTier.Tier2, Fixed32.FromRaw(52429), 12, 24),     // FenceSegment 0.80 m
            new PropDefinition(ObjectTier.Tier2, Fixed32.FromRaw(56361), 16, 32),     // Sheep 0.86 m
            new PropDefinition(ObjectTier.Tier3, Fixed32.FromRaw(76022), 28, 84),     // Peasant 1.16 m
            new PropDefinition(ObjectTier.Tier3, Fixed32.FromRaw(81265), 34, 102),    // Guard 1.24 m
            new PropDefinition(ObjectTier.Tier3, Fixed32.FromRaw(87818), 40, 120),    // MarketStall 1.34 m
            new PropDefinition(ObjectTier.Tier4, Fixed32.FromRaw(110100), 75, 300),   // Cart 1.68 m
            new PropDefinition(ObjectTier.Tier4, Fixed32.FromRaw(116654), 85, 340),   // Horse 1.78 m
            new PropDefinition(ObjectTier.Tier4, Fixed32.FromRaw(123208), 95, 380),   // Tent 1.88 m
            new PropDefinition(ObjectTier.Tier5, Fixed32.FromRaw(150733), 170, 850),  // Well 2.30 m
            new PropDefinition(ObjectTier.Tier5, Fixed32.FromRaw(163840), 210, 1050), // Cottage 2.50 m
            new PropDefinition(ObjectTier.Tier6, Fixed32.FromRaw(196608), 380, 2280), // SiegeLadder 3.00 m
            new PropDefinition(ObjectTier.Tier6, Fixed32.FromRaw(209715), 450, 2700), // Wagon 3.20 m
            new PropDefinition(ObjectTier.Tier7, Fixed32.FromRaw(262144), 900, 6300), // Longhouse 4.00 m
            new PropDefinition(ObjectTier.Tier8, Fixed32.FromRaw(327680), 2400, 19200), // Cathedral 5.00 m
        };

        /// <summary>
        /// Gets the authored attributes of one kind.
        /// </summary>
        /// <param name="kind">A catalog prop kind.</param>
        /// <returns>The immutable catalog entry.</returns>
        /// <exception cref="ArgumentOutOfRangeException">The kind is not in the catalog.</exception>
        public static PropDefinition Get(PropKind kind)
        {
            if ((uint)kind >= (uint)Definitions.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown Hollow Crown prop kind.");
            }

            return Definitions[(int)kind];
        }
    }
}
