using Lornera.Engine.Core;

namespace HollowCrown.Core
{
    /// <summary>
    /// Immutable authored attributes of one prop kind.
    /// </summary>
    public readonly struct PropDefinition
    {
        /// <summary>
        /// Initializes one catalog entry.
        /// </summary>
        public PropDefinition(ObjectTier tier, Fixed32 footprintRadius, int mass, int score)
        {
            Tier = tier;
            FootprintRadius = footprintRadius;
            Mass = mass;
            Score = score;
        }

        /// <summary>
        /// Gets the coarse size class, the tier cap of the first level that can swallow it.
        /// </summary>
        public ObjectTier Tier { get; }

        /// <summary>
        /// Gets the circular footprint radius compared against a mouth radius.
        /// </summary>
        public Fixed32 FootprintRadius { get; }

        /// <summary>
        /// Gets the mass a Maw gains by swallowing it.
        /// </summary>
        public int Mass { get; }

        /// <summary>
        /// Gets the score a Maw gains by swallowing it.
        /// </summary>
        public int Score { get; }
    }
}
