namespace Lornera.Engine.Physics;

/// <summary>
/// Which bodies may touch, shared by the 2D and 3D worlds. A body belongs to the layers in
/// <see cref="CategoryBits"/> and touches the layers in <see cref="MaskBits"/>; two bodies in the
/// same non-zero group always touch (positive group) or never touch (negative group).
/// </summary>
public readonly struct CollisionFilter : IEquatable<CollisionFilter>
{
    public const uint DefaultCategoryBits = 1u;
    public const uint AllBits = uint.MaxValue;

    /// <summary>Layer 1, touching every layer, no group.</summary>
    public static readonly CollisionFilter Default = new(DefaultCategoryBits, AllBits, 0);

    public readonly uint CategoryBits;
    public readonly uint MaskBits;
    public readonly int GroupIndex;

    public CollisionFilter(uint categoryBits, uint maskBits, int groupIndex)
    {
        CategoryBits = categoryBits;
        MaskBits = maskBits;
        GroupIndex = groupIndex;
    }

    /// <summary>The filter a world stores: an unset (all-zero) filter becomes <see cref="Default"/>,
    /// placed on <paramref name="layer"/> when one is given.</summary>
    public CollisionFilter Resolve(uint layer)
    {
        if (CategoryBits != 0 || MaskBits != 0 || GroupIndex != 0) return this;
        return new CollisionFilter(layer != 0 ? layer : DefaultCategoryBits, AllBits, 0);
    }

    public bool ShouldCollide(in CollisionFilter other)
    {
        if (GroupIndex != 0 && GroupIndex == other.GroupIndex) return GroupIndex > 0;
        return (MaskBits & other.CategoryBits) != 0 && (other.MaskBits & CategoryBits) != 0;
    }

    public bool Equals(CollisionFilter other)
        => CategoryBits == other.CategoryBits && MaskBits == other.MaskBits && GroupIndex == other.GroupIndex;
    public override bool Equals(object? obj) => obj is CollisionFilter other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(CategoryBits, MaskBits, GroupIndex);
    public static bool operator ==(CollisionFilter a, CollisionFilter b) => a.Equals(b);
    public static bool operator !=(CollisionFilter a, CollisionFilter b) => !a.Equals(b);
}
