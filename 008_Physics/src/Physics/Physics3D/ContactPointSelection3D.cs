using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;

/// <summary>
/// Deterministic reduction of a clipped contact polygon to the at most four points a
/// <see cref="ContactManifold3D"/> holds: the deepest point first, then each next point is the
/// one farthest from those already chosen (lowest index on ties).
/// </summary>
internal static class ContactPointSelection3D
{
    public const int MaxPoints = 4;

    /// <summary>Writes the chosen candidate indices, in ascending order, to <paramref name="chosen"/>
    /// and returns how many there are. <paramref name="separations"/> are signed distances along the
    /// contact normal (more negative = deeper).</summary>
    public static int Select(ReadOnlySpan<FixVec3> positions, ReadOnlySpan<Int128> separations, int count, Span<int> chosen)
    {
        if (count <= MaxPoints)
        {
            for (int i = 0; i < count; i++) chosen[i] = i;
            return count;
        }

        int deepest = 0;
        for (int i = 1; i < count; i++)
            if (separations[i] < separations[deepest]) deepest = i;
        chosen[0] = deepest;
        int selected = 1;
        while (selected < MaxPoints)
        {
            int farthest = -1;
            UInt128 farthestDistance = 0;
            for (int i = 0; i < count; i++)
            {
                UInt128 nearest = UInt128.MaxValue;
                for (int k = 0; k < selected; k++)
                {
                    if (chosen[k] == i) { nearest = 0; break; }
                    UInt128 distance = DistanceSquared(positions[i], positions[chosen[k]]);
                    if (distance < nearest) nearest = distance;
                }
                if (nearest > farthestDistance) { farthestDistance = nearest; farthest = i; }
            }
            if (farthest < 0) break;
            chosen[selected++] = farthest;
        }
        chosen[..selected].Sort();
        return selected;
    }

    private static UInt128 DistanceSquared(FixVec3 left, FixVec3 right)
    {
        Int128 dx = (long)left.X.Raw - right.X.Raw;
        Int128 dy = (long)left.Y.Raw - right.Y.Raw;
        Int128 dz = (long)left.Z.Raw - right.Z.Raw;
        return (UInt128)(dx * dx + dy * dy + dz * dz);
    }
}
