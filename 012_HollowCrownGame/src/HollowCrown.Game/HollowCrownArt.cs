/*
 * Creates and holds the GPU resources the game draws with: named PBR materials, primitive meshes,
 * a generated ground quad and torus, and a 64x64 grass texture with its sampler. All of it is
 * built once in the constructor against a single graphics device, and callers then read the
 * properties. RimFor maps each maw to one of the eight emissive rim materials, with the first kept
 * for the local maw.
 */
using System.Runtime.InteropServices;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace HollowCrown.Game;

internal sealed partial class HollowCrownArt : IDisposable
{
    readonly IGraphicsDevice _device;
    /// <summary>
    /// These are kept because the Grass material points at them by id.
    /// </summary>
    readonly TextureId _grassTexture; readonly SamplerId _grassSampler;
    readonly StandardMaterial[] _rims;
    public Mesh Cube { get; } public Mesh Cylinder { get; } public Mesh Sphere { get; } public Mesh Cone { get; } public Mesh Capsule { get; } public Mesh Plane { get; } public Mesh Torus { get; } public Mesh Ground { get; }
    public StandardMaterial Grass { get; } public StandardMaterial Dirt { get; } public StandardMaterial Stone { get; } public StandardMaterial StoneDark { get; }
    public StandardMaterial Wood { get; } public StandardMaterial WoodDark { get; } public StandardMaterial Thatch { get; } public StandardMaterial Leaf { get; } public StandardMaterial LeafLight { get; }
    public StandardMaterial Iron { get; } public StandardMaterial ClothRed { get; } public StandardMaterial ClothBlue { get; } public StandardMaterial ClothCream { get; } public StandardMaterial Gold { get; }
    public StandardMaterial Apple { get; } public StandardMaterial Hay { get; } public StandardMaterial Skin { get; } public StandardMaterial Wool { get; } public StandardMaterial Bone { get; }
    public StandardMaterial PurgeAsh { get; } public StandardMaterial PurgeStake { get; } public StandardMaterial PurgeFire { get; } public StandardMaterial PurgeFireCore { get; }
    public StandardMaterial Hole { get; }

    public HollowCrownArt(IGraphicsDevice device)
    {
        Dirt = Mat("Dirt", 0.37f, 0.25f, 0.12f, 0, 0.96f); Stone = Mat("Limestone", 0.55f, 0.52f, 0.43f, 0, 0.88f); StoneDark = Mat("Slate", 0.22f, 0.24f, 0.25f, 0, 0.82f);
        Wood = Mat("Oak", 0.43f, 0.25f, 0.10f, 0, 0.88f); WoodDark = Mat("Dark oak", 0.19f, 0.10f, 0.045f, 0, 0.90f); Thatch = Mat("Thatch", 0.66f, 0.48f, 0.18f, 0, 0.98f);
        Leaf = Mat("Leaf", 0.14f, 0.34f, 0.12f, 0, 0.92f); LeafLight = Mat("Leaf sun", 0.29f, 0.50f, 0.18f, 0, 0.9f); Iron = Mat("Iron", 0.13f, 0.15f, 0.16f, 0.72f, 0.42f);
        ClothRed = Mat("Royal red", 0.55f, 0.055f, 0.035f, 0, 0.76f); ClothBlue = Mat("Guard blue", 0.055f, 0.18f, 0.36f, 0, 0.72f); ClothCream = Mat("Linen", 0.72f, 0.62f, 0.43f, 0, 0.88f);
        Gold = Mat("Crown gold", 0.80f, 0.53f, 0.08f, 0.78f, 0.28f); Apple = Mat("Apple", 0.68f, 0.045f, 0.025f, 0, 0.62f); Hay = Mat("Hay", 0.78f, 0.59f, 0.16f, 0, 0.99f);
        Skin = Mat("Skin", 0.78f, 0.56f, 0.39f, 0, 0.72f); Wool = Mat("Wool", 0.78f, 0.76f, 0.67f, 0, 1); Bone = Mat("Bone", 0.72f, 0.69f, 0.56f, 0, 0.92f);
        PurgeAsh = Mat("Purge scorched earth", 0.10f, 0.035f, 0.012f, 0, 0.98f); PurgeStake = Mat("Purge siege stakes", 0.16f, 0.075f, 0.025f, 0, 0.92f);
        // Emissive values far above 1 make both flame materials glow. DoubleSided keeps them
        // visible from either face.
        PurgeFire = new StandardMaterial{Name = "King's Purge flame", BaseColor = new Color(1, 0.17f, 0.018f), Emissive = new Vector3(5.4f, 0.62f, 0.035f), Metallic = 0, Roughness = 0.36f, DoubleSided = true};
        PurgeFireCore = new StandardMaterial{Name = "King's Purge flame core", BaseColor = new Color(1, 0.68f, 0.09f), Emissive = new Vector3(7.2f, 2.2f, 0.08f), Metallic = 0, Roughness = 0.28f, DoubleSided = true};
        Hole = new StandardMaterial{Name = "Bottomless void", BaseColor = new Color(0.002f, 0.001f, 0.006f), Metallic = 0.08f, Roughness = 0.16f, DoubleSided = true};
        _device = device;
        Cube = MeshPrimitives.Cube(device); Cylinder = MeshPrimitives.Cylinder(device); Sphere = MeshPrimitives.Sphere(device, radius: 0.5f); Cone = MeshPrimitives.Cone(device);
        // The torus has a major radius of 0.82 and a tube radius of 0.18, so its outer edge sits
        // at 1.0. The ground is 96 wide, with UVs running to 24.
        Capsule = MeshPrimitives.Capsule(device); Plane = MeshPrimitives.Plane(device); Torus = BuildTorus(device, 0.82f, 0.18f, 40, 10); Ground = BuildGround(device, 96, 24);
        _grassSampler = device.CreateSampler(in SamplerDesc.TrilinearRepeatAniso);
        _grassTexture = device.CreateTexture(new TextureDesc(64, 64, TextureFormat.Rgba8UnormSrgb, initialData: MakeGrassTexture(), label: "hc.grass"));
        // Grass is made after the texture and sampler because it needs their ids.
        Grass = Mat("Aldermere grass", 0.62f, 0.72f, 0.52f, 0, 0.98f); Grass.BaseColorTexture = _grassTexture; Grass.Sampler = _grassSampler;
        _rims = [Rim("Cursed violet", new Color(0.50f, 0.12f, 0.88f), new Vector3(1.35f, 0.24f, 2.4f)), Rim("Royal gold", new Color(0.93f, 0.57f, 0.08f), new Vector3(2.2f, 0.72f, 0.08f)),
            Rim("Blood", new Color(0.82f, 0.07f, 0.05f), new(2.10f, 0.08f, 0.04f)), Rim("Witchlight", new Color(0.05f, 0.66f, 0.55f), new Vector3(0.04f, 1.8f, 1.25f)),
            Rim("Frost", new Color(0.18f, 0.48f, 0.92f), new Vector3(0.16f, 0.86f, 2.2f)), Rim("Rose", new Color(0.82f, 0.12f, 0.45f), new Vector3(2f, 0.16f, 1f)),
            Rim("Plague", new Color(0.34f, 0.62f, 0.08f), new Vector3(0.65f, 1.5f, 0.08f)), Rim("Ember", new Color(0.92f, 0.22f, 0.04f), new Vector3(2.5f, 0.32f, 0.02f))];
    }
    /// <summary>
    /// Remote ids wrap into indices 1 to 7. For example, id 10 gives 1 + 10 % 7 = 4, and id -3 also
    /// gives 4 because the sign is dropped first.
    /// </summary>
    public StandardMaterial RimFor(int mawId, bool local) => local ? _rims[0] : _rims[1 + Math.Abs(mawId) % (_rims.Length - 1)];

    static StandardMaterial Mat(string name, float r, float g, float b, float metallic = 0, float rough = 0.8f) =>
        new() { Name = name, BaseColor = new Color(r, g, b), Metallic = metallic, Roughness = rough };
    /// <summary>
    /// All rims share metallic 0.54 and roughness 0.24; they differ only in color and emission.
    /// </summary>
    static StandardMaterial Rim(string name, Color color, Vector3 emission) =>
        new() { Name = name, BaseColor = color, Emissive = emission, Metallic = 0.54f, Roughness = 0.24f };
    static byte[] MakeGrassTexture()
    {
        // Pixels are row-major RGBA8, four bytes each, so pixel (x,y) starts at byte (y*64+x)*4.
        var p = new byte[64 * 64 * 4];
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // The coordinates are mixed into a per-pixel hash. The int products wrap in the
                // default unchecked context before the cast, and the low 8 bits become a grain
                // value from 0 to 1.
                uint h = (uint)(x * 73856093 ^ y * 19349663 ^ (x + y) * 83492791);
                float grain = (h & 0xFF) / 255f;
                // Pixels where 3x+5y is a multiple of 16 get +0.08 in red and green, which forms
                // regular diagonal streaks. At (0,0) the hash is 0, so the pixel is 0.30, 0.46,
                // 0.15, stored as 76, 117, 38. The largest possible channel is 0.37, so no byte
                // overflows.
                float blade = ((x * 3 + y * 5) & 15) == 0 ? 0.08f : 0f;
                float r = 0.22f + grain * 0.07f + blade, g = 0.38f + grain * 0.10f + blade, b = 0.15f + grain * 0.045f;
                int i = (y * 64 + x) * 4;
                p[i] = (byte)(r * 255); p[i+1] = (byte)(g * 255); p[i+2] = (byte)(b * 255); p[i+3] = 255;
            }
        }
        return p;
    }
    static Mesh BuildGround(IGraphicsDevice device, float size, float uvScale)
    {
        // With size 96 the quad spans -48 to 48 on X and Z at height 0, and every normal points
        // up. The UVs reach uvScale, so the repeating sampler tiles the grass 24 times across,
        // once every 4 units.
        float h = size * 0.5f;
        var v = new MeshVertex[]
        {
            new(-h, 0, -h, 0, 1, 0, 0, 0), new(h, 0, -h, 0, 1, 0, uvScale, 0),
            new(h, 0, h, 0, 1, 0, uvScale, uvScale), new(-h, 0, h, 0, 1, 0, 0, uvScale),
        };
        ushort[] i = [0,2,1, 0,3,2];
        return Mesh.Create(device, MemoryMarshal.AsBytes(v.AsSpan()), v.Length, MeshPrimitives.VertexLayout, MemoryMarshal.AsBytes(i.AsSpan()), i.Length, IndexFormat.UInt16, "hc.ground")
            with { Bounds = new Aabb(new Vector3(-h,-0.01f,-h), new Vector3(h,0.01f,h)) };
    }
    static Mesh BuildTorus(IGraphicsDevice device, float majorRadius, float minorRadius, int majorSegments, int minorSegments)
    {
        // Each ring and each tube circle repeats its first vertex at the end, so UVs can reach 1
        // at the seam. With 40 and 10 segments that makes 41*11 = 451 vertices and 40*10*6 = 2400
        // indices, which fits 16-bit indices.
        var vertices = new MeshVertex[(majorSegments + 1) * (minorSegments + 1)];
        var indices = new ushort[majorSegments * minorSegments * 6];
        int vi = 0, ii = 0;
        for (int a = 0; a <= majorSegments; a++)
        {
            float u = (float)a / majorSegments, phi = u * MathF.Tau, cp = MathF.Cos(phi), sp = MathF.Sin(phi);
            for (int b = 0; b <= minorSegments; b++)
            {
                float v = (float)b / minorSegments, theta = v * MathF.Tau, ct = MathF.Cos(theta), st = MathF.Sin(theta);
                // The ring lies in the XZ plane around the Y axis. A tube point sits at distance
                // major + minor*cos(theta) from the centre and at height minor*sin(theta). Its
                // unit normal points out from the tube's centre line.
                float ringRadius = majorRadius + minorRadius * ct;
                vertices[vi++] = new MeshVertex(ringRadius * cp, minorRadius * st, ringRadius * sp, ct * cp, st, ct * sp, u, v);
            }
        }
        int row = minorSegments + 1;
        for (int a = 0; a < majorSegments; a++)
            for (int b = 0; b < minorSegments; b++)
            {
                // s0 is a vertex on ring a, and s1 is the same tube position on ring a+1. The quad
                // between them becomes two triangles.
                ushort s0 = (ushort)(a * row + b), s1 = (ushort)(s0 + row);
                indices[ii++] = s0; indices[ii++] = (ushort)(s0 + 1); indices[ii++] = s1;
                indices[ii++] = (ushort)(s0 + 1); indices[ii++] = (ushort)(s1 + 1); indices[ii++] = s1;
            }
        // The outer radius bounds X and Z, and the tube radius bounds Y. For the game's torus that
        // gives a 2 by 0.36 by 2 box.
        float outer = majorRadius + minorRadius;
        return Mesh.Create(device, MemoryMarshal.AsBytes(vertices.AsSpan()), vertices.Length, MeshPrimitives.VertexLayout,
            MemoryMarshal.AsBytes(indices.AsSpan()), indices.Length, IndexFormat.UInt16, "hc.maw.rim")
            with { Bounds = new Aabb(new Vector3(-outer, -minorRadius, -outer), new Vector3(outer, minorRadius, outer)) };
    }
}
