using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Assets;

/// <summary>
/// A single immutable primitive copied from a cooked mesh, stored as eight
/// 32-bit floating-point values per vertex.
/// </summary>
public sealed class CookedMeshPrimitiveData
{
    public float[] Vertices { get; init; } = [];
    /// <summary>
    /// Integer division drops any trailing partial vertex, so 20 floats give 2 vertices.
    /// </summary>
    public int VertexCount => Vertices.Length / 8;
    public int[] Indices { get; init; } = [];

    /// <summary>-1 when the source primitive has no material.</summary>
    public int MaterialIndex { get; init; } = -1;
    public Aabb Bounds { get; init; }
}

public sealed class CookedMeshMaterialData
{
    public Vector4 BaseColor { get; init; } = Vector4.One;
    public Vector3 Emissive { get; init; }
    public float Metallic { get; init; } = 1f;
    public float Roughness { get; init; } = 1f;

    /// <summary>-1 when absent. Otherwise an index into Textures.</summary>
    public int BaseColorTexture { get; init; } = -1;
    /// <summary>
    /// Each texture slot uses -1 for absent, like BaseColorTexture.
    /// </summary>
    public int MetallicRoughnessTexture { get; init; } = -1;
    public int NormalTexture { get; init; } = -1;
    public int EmissiveTexture { get; init; } = -1;
    public AlphaMode AlphaMode { get; init; }
    public float AlphaCutoff { get; init; } = 0.5f;
    public bool DoubleSided { get; init; }
}

public sealed class CookedMeshTextureData
{
    public byte[] Pixels { get; init; } = [];
    public bool Srgb { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int MipCount { get; init; }
}

public sealed class CookedMeshNodeData
{
    /// <summary>
    /// Identity by default, so a node with no transform leaves its children where they are.
    /// </summary>
    public Matrix4x4 LocalTransform { get; init; } = Matrix4x4.Identity;

    /// <summary>-1, or an index into Meshes.</summary>
    public int MeshIndex { get; init; } = -1;
    public int[] Children { get; init; } = [];
}
