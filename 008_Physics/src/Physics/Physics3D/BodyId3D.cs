namespace Lornera.Engine.Physics.Physics3D;

/// <summary>Generational handle of a body in a 3D physics world: the slot index plus the
/// slot's generation, so a handle to a destroyed body never aliases the slot's next body.</summary>
public readonly struct BodyId3D : IEquatable<BodyId3D>
{
    public readonly int Index;
    public readonly int Generation;

    /// <summary>A handle that no world ever hands out.</summary>
    public static readonly BodyId3D Invalid = new(-1, 0);

    public BodyId3D(int index, int generation) { Index = index; Generation = generation; }

    public bool Equals(BodyId3D other) => Index == other.Index && Generation == other.Generation;
    public override bool Equals(object? obj) => obj is BodyId3D other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Index, Generation);
    public static bool operator ==(BodyId3D a, BodyId3D b) => a.Equals(b);
    public static bool operator !=(BodyId3D a, BodyId3D b) => !a.Equals(b);
    public override string ToString() => $"Body3D({Index}:{Generation})";
}
