using System;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>Builds a square terrain grid in the <see cref="MeshPrimitives"/> vertex layout, lying in XZ from the
/// origin to (size, size) with heights along +Y, from a height field or from deterministic fBm noise.</summary>
public static class HeightfieldMeshBuilder
{
    /// <summary>A <paramref name="resolution"/>² grid over <paramref name="size"/> whose heights are fBm value noise in [0, <paramref name="heightScale"/>].</summary>
    public static Mesh FromNoise(IGraphicsDevice device, int resolution, float size, float heightScale, int seed, int octaves, string label = "heightfield")
    {
        ValidateResolution(resolution);
        var heights = new float[resolution * resolution];
        float step = 4f / (resolution - 1); // four noise cells across the tile, whatever its size
        for (int z = 0; z < resolution; z++)
            for (int x = 0; x < resolution; x++)
                heights[z * resolution + x] = Noise.Fbm2(x * step, z * step, octaves, seed: seed);
        return FromHeightmap(device, heights, resolution, size / (resolution - 1), heightScale, label);
    }

    /// <summary>A grid of row-major normalized <paramref name="heights"/> (z rows of x), <paramref name="spacing"/> apart, scaled by <paramref name="heightScale"/>.</summary>
    public static Mesh FromHeightmap(IGraphicsDevice device, float[] heights, int resolution, float spacing, float heightScale, string label = "heightfield")
    {
        ArgumentNullException.ThrowIfNull(heights);
        ValidateResolution(resolution);
        if (heights.Length < resolution * resolution) throw new ArgumentException("The height field is smaller than resolution².", nameof(heights));
        if (!float.IsFinite(spacing) || spacing <= 0f) throw new ArgumentOutOfRangeException(nameof(spacing));

        var vertices = new MeshVertex[resolution * resolution];
        float maxU = resolution - 1;
        for (int z = 0; z < resolution; z++)
            for (int x = 0; x < resolution; x++)
            {
                float h = heights[z * resolution + x] * heightScale;
                // Central differences (one-sided at the border) give the surface normal.
                float dx = (Height(x + 1, z) - Height(x - 1, z)) / ((Math.Min(x + 1, resolution - 1) - Math.Max(x - 1, 0)) * spacing);
                float dz = (Height(x, z + 1) - Height(x, z - 1)) / ((Math.Min(z + 1, resolution - 1) - Math.Max(z - 1, 0)) * spacing);
                var n = Vector3.Normalize(new Vector3(-dx, 1f, -dz));
                vertices[z * resolution + x] = new MeshVertex(x * spacing, h, z * spacing, n.X, n.Y, n.Z, x / maxU, z / maxU);
            }

        int cells = resolution - 1;
        var indices = new ushort[cells * cells * 6];
        int i = 0;
        for (int z = 0; z < cells; z++)
            for (int x = 0; x < cells; x++)
            {
                ushort a = (ushort)(z * resolution + x), b = (ushort)(a + 1), c = (ushort)(a + resolution), d = (ushort)(c + 1);
                indices[i++] = a; indices[i++] = c; indices[i++] = b; // counter-clockwise seen from +Y
                indices[i++] = b; indices[i++] = c; indices[i++] = d;
            }

        return MeshPrimitives.Build(device, vertices, indices, label);

        float Height(int x, int z) =>
            heights[Math.Clamp(z, 0, resolution - 1) * resolution + Math.Clamp(x, 0, resolution - 1)] * heightScale;
    }

    private static void ValidateResolution(int resolution)
    {
        // 16-bit indices address at most 65 536 vertices.
        if (resolution < 2 || resolution > 256) throw new ArgumentOutOfRangeException(nameof(resolution), "Heightfield resolution must be in [2,256].");
    }
}
