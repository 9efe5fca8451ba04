using System.Numerics;

namespace Lornera.Engine.Core;

/// <summary>Axis-aligned bounding box in float space (render/culling bounds, not simulation).</summary>
public readonly struct Aabb
{
    public readonly Vector3 Min;
    public readonly Vector3 Max;

    public Aabb(Vector3 min, Vector3 max)
    {
        Min = min;
        Max = max;
    }

    public Vector3 Center => (Min + Max) * 0.5f;

    /// <summary>Half-size along each axis.</summary>
    public Vector3 Extents => (Max - Min) * 0.5f;

    public Vector3 Size => Max - Min;
}
