using System.Numerics;

namespace Lornera.Engine.Core;

/// <summary>
/// 2:1 isometric-tile ↔ screen math, used by headless tools (hit-test,
/// depth-key ordering). Pure; no backend dependency.
/// </summary>
public static class IsoMath
{
    /// <summary>Iso tile coords (tx, ty) → screen-space pixel position <c>((tx-ty)·w/2, (tx+ty)·h/2)</c> (pre camera-offset).</summary>
    public static Vector2 TileToScreen(float tx, float ty, float tileW, float tileH)
        => new((tx - ty) * (tileW * 0.5f), (tx + ty) * (tileH * 0.5f));

    /// <summary>Inverse: screen pixel → iso tile coords (float; floor for the owning cell).</summary>
    public static Vector2 ScreenToTile(float sx, float sy, float tileW, float tileH)
    {
        float u = sx / (tileW * 0.5f);
        float v = sy / (tileH * 0.5f);
        // Here u = tx−ty and v = tx+ty, so their half-sum and half-difference recover the tile.
        // For example, with 64×32 tiles, screen (64,64) gives u=2, v=4, which is tile (3,1). A
        // zero tile size yields infinite or NaN coordinates.
        return new((u + v) * 0.5f, (v - u) * 0.5f);
    }

    /// <summary>
    /// depthKey = layer·layerBand + (tx+ty) — a BACK-TO-FRONT painter key
    /// (larger = nearer the viewer, drawn later).
    /// <paramref name="layerBand"/> must exceed any tx+ty range.
    /// </summary>
    public static float DepthKey(float tx, float ty, int layer = 0, float layerBand = 1e6f)
        => layer * layerBand + (tx + ty);
}
