using System.Numerics;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Assets;

/// <summary>A decoded cooked mesh: its primitives, materials and textures, and the draws its node graph flattens to.</summary>
public sealed class CookedMeshData
{
    public CookedMeshPrimitiveData[] Primitives { get; init; } = [];
    public CookedMeshMaterialData[] Materials { get; init; } = [];
    public CookedMeshTextureData[] Textures { get; init; } = [];
    public CookedMeshDrawData[] Draws { get; init; } = [];
}

/// <summary>A mesh of the cooked node graph: a contiguous run of primitives.</summary>
public readonly record struct CookedMeshRangeData(int FirstPrimitive, int PrimitiveCount);

/// <summary>One primitive drawn with its material (-1: the default) at a node's composed transform.</summary>
public readonly record struct CookedMeshDrawData(int PrimitiveIndex, int MaterialIndex, Matrix4x4 Transform);

/// <summary>An uploaded primitive and its index into the asset's materials (-1 when it has none).</summary>
public readonly record struct CookedMeshPrimitive(Mesh Mesh, int MaterialIndex);

/// <summary>An uploaded draw: mesh, material and transform relative to the model root.</summary>
public readonly record struct CookedMeshDraw(Mesh Mesh, StandardMaterial Material, Matrix4x4 Transform);

/// <summary>A cooked mesh uploaded to the GPU. Dispose releases its meshes, textures and sampler.</summary>
public sealed class CookedMeshAsset : IDisposable, IResidentAsset
{
    private readonly IGraphicsDevice _device;
    private readonly TextureId[] _textures;
    private readonly SamplerId _sampler;
    private bool _disposed;

    public CookedMeshAsset(IGraphicsDevice device, CookedMeshPrimitive[] primitives, StandardMaterial[] materials,
        CookedMeshDraw[] draws, TextureId[] textures, SamplerId sampler, long residentBytes)
    {
        _device = device;
        Primitives = primitives;
        Materials = materials;
        Draws = draws;
        _textures = textures;
        _sampler = sampler;
        ResidentBytes = residentBytes;
    }

    public IReadOnlyList<CookedMeshPrimitive> Primitives { get; }
    public IReadOnlyList<StandardMaterial> Materials { get; }
    public IReadOnlyList<CookedMeshDraw> Draws { get; }
    public long ResidentBytes { get; }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (CookedMeshPrimitive primitive in Primitives) primitive.Mesh.Dispose();
        foreach (TextureId texture in _textures)
            if (texture.IsValid) _device.DestroyTexture(texture);
        if (_sampler.IsValid) _device.DestroySampler(_sampler);
    }
}
