namespace Lornera.Engine.Net.Runtime;

/// <summary>A point on the ground plane, as interest management and lag compensation measure it.</summary>
public readonly record struct WorldPoint(float X, float Y)
{
    public float DistanceSquaredTo(WorldPoint other)
    {
        float dx = X - other.X, dy = Y - other.Y;
        return dx * dx + dy * dy;
    }
}
