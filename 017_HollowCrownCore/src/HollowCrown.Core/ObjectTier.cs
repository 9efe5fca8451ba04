namespace HollowCrown.Core
{
    /// <summary>
    /// Coarse size class of a swallowable object; each pair of growth levels raises the cap by one.
    /// </summary>
    public enum ObjectTier : byte
    {
        /// <summary>Hand-sized: apples, mugs, buckets, chickens, hay.</summary>
        Tier1 = 1,

        /// <summary>Barrels, fences and sheep.</summary>
        Tier2 = 2,

        /// <summary>People and stalls.</summary>
        Tier3 = 3,

        /// <summary>Carts, horses and tents.</summary>
        Tier4 = 4,

        /// <summary>Wells and cottages.</summary>
        Tier5 = 5,

        /// <summary>Siege ladders and wagons.</summary>
        Tier6 = 6,

        /// <summary>Longhouses.</summary>
        Tier7 = 7,

        /// <summary>The cathedral.</summary>
        Tier8 = 8,
    }
}
