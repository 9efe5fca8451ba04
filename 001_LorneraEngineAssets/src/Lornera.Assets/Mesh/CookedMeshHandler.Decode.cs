/*
 * Parses a cooked mesh blob in one forward pass through a single BoundedBlobReader, which every
 * helper takes by ref so all of them advance the same offset. Textures come first because material
 * texture indices are checked against them. Materials come before primitives for the same reason,
 * and primitives come before meshes, which are ranges over them. Nodes are checked against the
 * meshes and the node count, then the roots, and the reader must then sit at the blob's end. Only
 * after that is the graph passed to ValidateGraph and flattened into draws by BuildDraws.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Assets;

public sealed partial class CookedMeshHandler
{
    /// <summary>
    /// Validates a cooked-mesh blob and flattens its node graph into draws. Layout (little-endian):
    /// <code>
    /// u32 magic "QCMS", i32 version (1 or 2)
    /// v2 only: i32 textureCount, per texture: i32 byteLength + an RGBA8 cooked texture container (QCTX)
    /// i32 materialCount, per material: f32x4 baseColor, f32x3 emissive, f32 metallic, f32 roughness,
    ///     i32 alphaMode (0 opaque, 1 mask, 2 blend), f32 alphaCutoff, i32 doubleSided (0/1),
    ///     v2 only: i32 baseColor, metallicRoughness, normal, emissive texture indices (-1: none)
    /// i32 primitiveCount, per primitive: i32 material (-1: none), i32 vertexCount, i32 indexCount,
    ///     vertexCount x 8 f32 (position, normal, uv), indexCount x i32 (whole triangles)
    /// i32 meshCount, per mesh: i32 firstPrimitive, i32 primitiveCount
    /// i32 nodeCount, per node: f32x16 local transform (row-major), i32 mesh (-1: none), i32 childCount, children
    /// i32 rootCount, root node indices
    /// </code>
    /// </summary>
    public static CookedMeshData Decode(ReadOnlySpan<byte> blob, string address = "")
    {
        var reader = new BoundedBlobReader(blob, "QCMS", address);
        // The size limit is checked before any field is read, so an oversized blob fails without
        // its contents being parsed; the reader exists first so that the error names the asset.
        if (blob.Length > MaxBlobBytes) throw reader.Invalid("blob exceeds the runtime limit");
        if (reader.ReadUInt32("magic") != Magic) throw reader.Invalid("magic is not QCMS");
        var version = reader.ReadInt32("version");
        // Only LegacyVersion and Version pass, and every later branch on version assumes one of
        // the two.
        if (version is not (LegacyVersion or Version)) throw reader.Invalid("version is unsupported");

        // A legacy blob has no texture section, so no count is read and the array stays empty; its
        // materials then keep every texture index at -1.
        var textures = new CookedMeshTextureData[version == LegacyVersion ? 0 : ReadCount(ref reader, "texture", MaxTextures)];
        for (var i = 0; i < textures.Length; i++)
        {
            var length = reader.ReadInt32($"texture {i} length");
            // A negative length gets its own message here; otherwise ReadBytes would report it as
            // truncation.
            if (length < 0) throw reader.Invalid($"texture {i} length is negative");
            // Each texture is a complete nested container; the length prefix bounds it, so the
            // outer reader resumes right after it.
            var texture = CookedTextureHandler.Decode(reader.ReadBytes(length, $"texture {i}"), address);
            // legacySrgb: false makes a container that declares no colour space count as linear.
            // Only the two RGBA8 formats pass, so a BC7 or ASTC container throws, and the chosen
            // format alone sets Srgb.
            var format = texture.GpuFormat(legacySrgb: false);
            if (format is not (TextureFormat.Rgba8Unorm or TextureFormat.Rgba8UnormSrgb))
                throw reader.Invalid($"texture {i} is not RGBA8");
            textures[i] = new CookedMeshTextureData
            {
                Pixels = texture.Pixels, Srgb = format == TextureFormat.Rgba8UnormSrgb,
                Width = texture.Width, Height = texture.Height, MipCount = texture.MipCount,
            };
        }

        var materials = new CookedMeshMaterialData[ReadCount(ref reader, "material", MaxMaterials)];
        for (var i = 0; i < materials.Length; i++)
            materials[i] = ReadMaterial(ref reader, i, version, textures);

        var primitives = new CookedMeshPrimitiveData[ReadCount(ref reader, "primitive", MaxPrimitives)];
        for (var i = 0; i < primitives.Length; i++)
            primitives[i] = ReadPrimitive(ref reader, i, materials.Length);

        var meshes = new CookedMeshRangeData[ReadCount(ref reader, "mesh", MaxMeshes)];
        for (var i = 0; i < meshes.Length; i++)
        {
            var first = reader.ReadInt32($"mesh {i} first primitive");
            var count = reader.ReadInt32($"mesh {i} primitive count");
            // The sum is taken in long so it cannot wrap: first = int.MaxValue with count = 1
            // would go negative in int and slip past the check. A zero count gives an empty range,
            // which is accepted.
            if (first < 0 || count < 0 || (long)first + count > primitives.Length)
                throw reader.Invalid($"mesh {i} primitive range is out of range");
            meshes[i] = new CookedMeshRangeData(first, count);
        }

        var nodes = new CookedMeshNodeData[ReadCount(ref reader, "node", MaxNodes)];
        // Edges are summed over all nodes, so MaxNodeEdges bounds the total number of child
        // references and not just each node's list.
        long edges = 0;
        // One stack buffer is reused for every node; its values are copied into the Matrix4x4
        // before the next node overwrites them.
        Span<float> m = stackalloc float[16];
        for (var i = 0; i < nodes.Length; i++)
        {
            for (var k = 0; k < 16; k++) m[k] = ReadFinite(ref reader, $"node {i} transform");
            var mesh = reader.ReadInt32($"node {i} mesh");
            // -1 means the node draws no mesh; any other value must index meshes.
            if (mesh < -1 || mesh >= meshes.Length) throw reader.Invalid($"node {i} mesh index is out of range");
            var children = new int[ReadCount(ref reader, $"node {i} child", MaxNodeEdges)];
            edges += children.Length;
            if (edges > MaxNodeEdges) throw reader.Invalid("node edge count exceeds the runtime limit");
            for (var c = 0; c < children.Length; c++)
            {
                children[c] = reader.ReadInt32($"node {i} child");
                // The uint cast folds the negative case into one compare: -1 becomes 4294967295,
                // which is never below nodes.Length. Forward, backward and shared child references
                // are not rejected here.
                if ((uint)children[c] >= (uint)nodes.Length) throw reader.Invalid($"node {i} child index is out of range");
            }
            nodes[i] = new CookedMeshNodeData
            {
                LocalTransform = new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
                    m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]),
                MeshIndex = mesh,
                Children = children,
            };
        }

        var roots = new int[ReadCount(ref reader, "root", MaxNodes)];
        for (var i = 0; i < roots.Length; i++)
        {
            roots[i] = reader.ReadInt32("root node");
            if ((uint)roots[i] >= (uint)nodes.Length) throw reader.Invalid($"root {i} node index is out of range");
        }
        // Bytes left after the roots invalidate the blob before the graph is validated or any draw
        // is built.
        reader.RequireEnd();

        // ValidateGraph runs before BuildDraws, so draws are built only from a graph that has
        // passed that call.
        ValidateGraph(ref reader, nodes, roots);
        return new CookedMeshData
        {
            Primitives = primitives,
            Materials = materials,
            Textures = textures,
            Draws = BuildDraws(ref reader, primitives, meshes, nodes, roots),
        };
    }

    /// <summary>
    /// Reads one material record at the reader's offset. version decides whether four texture
    /// indices follow, and textures is used only to check them.
    /// </summary>
    private static CookedMeshMaterialData ReadMaterial(ref BoundedBlobReader reader, int index, int version, CookedMeshTextureData[] textures)
    {
        var field = $"material {index}";
        // C# evaluates arguments left to right, so the components are read in stored order x, y,
        // z, w; the same holds for emissive.
        var baseColor = new Vector4(ReadFinite(ref reader, field), ReadFinite(ref reader, field), ReadFinite(ref reader, field), ReadFinite(ref reader, field));
        var emissive = new Vector3(ReadFinite(ref reader, field), ReadFinite(ref reader, field), ReadFinite(ref reader, field));
        var metallic = ReadFinite(ref reader, field + " metallic");
        var roughness = ReadFinite(ref reader, field + " roughness");
        var alphaMode = reader.ReadInt32(field + " alpha mode");
        // The accepted range runs from the Opaque value to the Blend value, and the int is cast
        // straight to AlphaMode below.
        if (alphaMode is < (int)AlphaMode.Opaque or > (int)AlphaMode.Blend) throw reader.Invalid(field + " alpha mode is unknown");
        var alphaCutoff = ReadFinite(ref reader, field + " alpha cutoff");
        var doubleSided = reader.ReadInt32(field + " double-sided flag");
        // The flag is strict: 2 or -1 throws instead of being read as true.
        if (doubleSided is not (0 or 1)) throw reader.Invalid(field + " double-sided flag must be 0 or 1");
        int baseColorTexture = -1, metallicRoughnessTexture = -1, normalTexture = -1, emissiveTexture = -1;
        if (version == Version)
        {
            baseColorTexture = reader.ReadInt32(field + " base colour texture");
            metallicRoughnessTexture = reader.ReadInt32(field + " metallic-roughness texture");
            normalTexture = reader.ReadInt32(field + " normal texture");
            emissiveTexture = reader.ReadInt32(field + " emissive texture");
            // The srgb argument gives the colour space each slot expects: base colour and emissive
            // pass true, metallic-roughness and normal pass false.
            ValidateTextureIndex(ref reader, baseColorTexture, textures, index, "base colour", srgb: true);
            ValidateTextureIndex(ref reader, metallicRoughnessTexture, textures, index, "metallic-roughness", srgb: false);
            ValidateTextureIndex(ref reader, normalTexture, textures, index, "normal", srgb: false);
            ValidateTextureIndex(ref reader, emissiveTexture, textures, index, "emissive", srgb: true);
        }
        return new CookedMeshMaterialData
        {
            BaseColor = baseColor, Emissive = emissive, Metallic = metallic, Roughness = roughness,
            AlphaMode = (AlphaMode)alphaMode, AlphaCutoff = alphaCutoff, DoubleSided = doubleSided == 1,
            BaseColorTexture = baseColorTexture, MetallicRoughnessTexture = metallicRoughnessTexture,
            NormalTexture = normalTexture, EmissiveTexture = emissiveTexture,
        };
    }

    /// <summary>
    /// Reads one primitive, checks its material against materialCount, and builds its bounding box
    /// from the positions while checking the vertices.
    /// </summary>
    private static CookedMeshPrimitiveData ReadPrimitive(ref BoundedBlobReader reader, int index, int materialCount)
    {
        var field = $"primitive {index}";
        var material = reader.ReadInt32(field + " material");
        if (material < -1 || material >= materialCount) throw reader.Invalid(field + " material index is out of range");
        var vertexCount = ReadCount(ref reader, field + " vertex", MaxVerticesPerPrimitive);
        var indexCount = ReadCount(ref reader, field + " index", MaxIndicesPerPrimitive);
        // indexCount 6 passes and 7 throws; zero vertices throws even when indices are present.
        if (vertexCount == 0 || indexCount == 0 || indexCount % 3 != 0)
            throw reader.Invalid(field + " must hold vertices and whole triangles");

        // Each vertex is 8 floats, or 32 bytes: position xyz, normal xyz and uv. vertexCount 3
        // reads 96 bytes, and ToArray copies them out of the blob.
        var vertices = MemoryMarshal.Cast<byte, float>(reader.ReadBytes(vertexCount * 8 * sizeof(float), field + " vertices")).ToArray();
        // Bounds start inverted so the first position sets both corners; vertexCount is at least
        // 1, so the box never stays inverted.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        for (var v = 0; v < vertices.Length; v += 8)
        {
            for (var k = 0; k < 8; k++)
                if (!float.IsFinite(vertices[v + k])) throw reader.Invalid(field + " vertices are non-finite");
            var position = new Vector3(vertices[v], vertices[v + 1], vertices[v + 2]);
            min = Vector3.Min(min, position);
            max = Vector3.Max(max, position);
        }

        var indices = MemoryMarshal.Cast<byte, int>(reader.ReadBytes(indexCount * sizeof(int), field + " indices")).ToArray();
        foreach (var vertex in indices)
            if ((uint)vertex >= (uint)vertexCount) throw reader.Invalid(field + " index is out of range");
        return new CookedMeshPrimitiveData { Vertices = vertices, Indices = indices, MaterialIndex = material, Bounds = new Aabb(min, max) };
    }
}
