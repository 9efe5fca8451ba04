namespace Lornera.Engine.Physics.Physics2D;

/// <summary>Generational handle of a body in a 2D physics world: the slot index plus the
/// slot's generation, so a handle to a destroyed body never aliases the slot's next body.</summary>
public readonly struct BodyId2D : IEquatable<BodyId2D>
{
    public readonly int Index;
    public readonly int Generation;

    /// <summary>A handle that no world ever hands out.</summary>
    public static readonly BodyId2D Invalid = new(-1, 0);

    public BodyId2D(int index, int generation) { Index = index; Generation = generation; }

    public bool Equals(BodyId2D other) => Index == other.Index && Generation == other.Generation;
    public override bool Equals(object? obj) => obj is BodyId2D other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Index, Generation);
    public static bool operator ==(BodyId2D a, BodyId2D b) => a.Equals(b);
    public static bool operator !=(BodyId2D a, BodyId2D b) => !a.Equals(b);
    public override string ToString() => $"Body2D({Index}:{Generation})";
}
