namespace HollowCrown.Core
{
    /// <summary>
    /// The fixed catalog of Aldermere props, smallest class first.
    /// </summary>
    public enum PropKind : byte
    {
        Apple,
        Mug,
        Bucket,
        Chicken,
        HayBundle,
        Barrel,
        FenceSegment,
        Sheep,
        Peasant,
        Guard,
        MarketStall,
        Cart,
        Horse,
        Tent,
        Well,
        Cottage,
        SiegeLadder,
        Wagon,
        Longhouse,
        Cathedral,
    }
}
