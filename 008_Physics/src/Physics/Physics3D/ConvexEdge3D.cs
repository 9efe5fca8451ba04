namespace Lornera.Engine.Physics.Physics3D;

/// <summary>Undirected hull edge between two vertex indices, stored with
/// <see cref="VertexA"/> &lt; <see cref="VertexB"/> so each edge has one canonical form.</summary>
internal readonly struct ConvexEdge3D : IEquatable<ConvexEdge3D>, IComparable<ConvexEdge3D>
{
    public readonly int VertexA;
    public readonly int VertexB;

    public ConvexEdge3D(int a, int b)
    {
        if (a <= b) { VertexA = a; VertexB = b; }
        else { VertexA = b; VertexB = a; }
    }

    public bool Contains(int vertex) => VertexA == vertex || VertexB == vertex;

    public bool Equals(ConvexEdge3D other) => VertexA == other.VertexA && VertexB == other.VertexB;

    public override bool Equals(object? obj) => obj is ConvexEdge3D other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(VertexA, VertexB);

    public int CompareTo(ConvexEdge3D other)
    {
        int comparison = VertexA.CompareTo(other.VertexA);
        return comparison != 0 ? comparison : VertexB.CompareTo(other.VertexB);
    }
}
