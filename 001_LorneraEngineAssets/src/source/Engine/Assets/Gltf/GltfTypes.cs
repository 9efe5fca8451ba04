using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Assets.Gltf;

/// <summary>Where the GLB container's chunks lie: the JSON chunk, and the BIN chunk when there is one (offset -1 otherwise).</summary>
internal readonly record struct GlbLayout(int JsonOffset, int JsonLength, int BinaryOffset, int BinaryChunkLength)
{
    public bool HasBinaryChunk => BinaryOffset >= 0;
}

public enum GltfAlphaMode
{
    Opaque,
    Mask,
    Blend,
}

public sealed class GltfMesh
{
    public string Name { get; set; } = "";
    public List<GltfPrimitive> Primitives { get; } = new();
}

/// <summary>A triangle-list primitive in the engine vertex layout; skinned primitives also carry <see cref="SkinnedVertices"/> (same order).</summary>
public sealed class GltfPrimitive
{
    public MeshVertex[] Vertices { get; set; } = [];
    public SkinnedVertex[] SkinnedVertices { get; set; } = [];
    public uint[] Indices { get; set; } = [];
    /// <summary>-1 when the primitive has no material.</summary>
    public int MaterialIndex { get; set; } = -1;
    public bool HasSkin => SkinnedVertices.Length > 0;
    public Aabb Bounds { get; set; }
    public List<GltfMorphTarget> MorphTargets { get; } = new();
}

/// <summary>A morph target: per-vertex position deltas, and normal deltas when the target has them.</summary>
public sealed class GltfMorphTarget
{
    public Vector3[] PositionDeltas { get; set; } = [];
    public Vector3[]? NormalDeltas { get; set; }
}

/// <summary>A metallic-roughness material; texture slots are indices into the model's textures (-1: none).</summary>
public sealed class GltfMaterial
{
    public string Name { get; set; } = "";
    public Vector4 BaseColorFactor { get; set; } = Vector4.One;
    public float MetallicFactor { get; set; } = 1f;
    public float RoughnessFactor { get; set; } = 1f;
    public Vector3 EmissiveFactor { get; set; }
    public GltfAlphaMode AlphaMode { get; set; }
    public float AlphaCutoff { get; set; } = 0.5f;
    public bool DoubleSided { get; set; }
    public int BaseColorTexture { get; set; } = -1;
    public int MetallicRoughnessTexture { get; set; } = -1;
    public int NormalTexture { get; set; } = -1;
    public int EmissiveTexture { get; set; } = -1;
}

/// <summary>A scene node: local TRS, children, and the mesh and skin it binds (-1: none).</summary>
public sealed class GltfNode
{
    public string Name { get; set; } = "";
    public Vector3 Translation { get; set; }
    public Quaternion Rotation { get; set; } = Quaternion.Identity;
    public Vector3 Scale { get; set; } = Vector3.One;
    public List<int> Children { get; } = new();
    public int Mesh { get; set; } = -1;
    public int Skin { get; set; } = -1;

    /// <summary>Local transform, S * R * T in the row-vector convention.</summary>
    public Matrix4x4 LocalMatrix =>
        Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(Rotation) * Matrix4x4.CreateTranslation(Translation);
}

/// <summary>A skin: its joint nodes and their inverse bind matrices (empty: identity).</summary>
public sealed class GltfSkin
{
    public string Name { get; set; } = "";
    public int[] Joints { get; set; } = [];
    public Matrix4x4[] InverseBindMatrices { get; set; } = [];
}

/// <summary>An image's encoded bytes (PNG, JPEG, ...) and its MIME type ("" when undeclared).</summary>
public sealed class GltfImage
{
    public byte[] Data { get; set; } = [];
    public string MimeType { get; set; } = "";
}

public sealed class GltfTexture
{
    /// <summary>Index into the model's images, -1 when the texture has no source the engine reads.</summary>
    public int Source { get; set; } = -1;
}
