namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// Exact supporting plane of a cooked hull: the integer normal (reduced by its gcd) and offset,
/// so <c>X*x + Y*y + Z*z == Offset</c> holds exactly for raw vertex coordinates on the face, plus
/// the Q16.16 unit normal for contact math. Planes compare by their exact terms.
/// </summary>
internal readonly struct ConvexPlane3D : IEquatable<ConvexPlane3D>, IComparable<ConvexPlane3D>
{
    public readonly Int128 X;
    public readonly Int128 Y;
    public readonly Int128 Z;
    public readonly Int128 Offset;
    public readonly int UnitX;
    public readonly int UnitY;
    public readonly int UnitZ;

    public ConvexPlane3D(Int128 x, Int128 y, Int128 z, Int128 offset, int unitX, int unitY, int unitZ)
    {
        X = x; Y = y; Z = z; Offset = offset;
        UnitX = unitX; UnitY = unitY; UnitZ = unitZ;
    }

    public bool Equals(ConvexPlane3D other)
        => X == other.X && Y == other.Y && Z == other.Z && Offset == other.Offset;

    public override bool Equals(object? obj) => obj is ConvexPlane3D other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(X, Y, Z, Offset);

    public int CompareTo(ConvexPlane3D other)
    {
        int comparison = X.CompareTo(other.X);
        if (comparison != 0) return comparison;
        comparison = Y.CompareTo(other.Y);
        if (comparison != 0) return comparison;
        comparison = Z.CompareTo(other.Z);
        return comparison != 0 ? comparison : Offset.CompareTo(other.Offset);
    }
}
