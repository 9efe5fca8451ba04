/*
 * Turns a cooked-mesh byte blob into GPU resources: LoadAsync reads the bytes from the asset
 * source, Decode turns them into CookedMeshData, and Upload creates meshes, textures, a shared
 * sampler, materials and draws on the graphics device. Upload works in a fixed order (primitives,
 * textures, materials, draws) because each later step indexes into lists built by the earlier
 * ones, and it keeps a running estimate of retained bytes as it goes. If anything throws during
 * upload, the resources created so far are released before the exception is rethrown. The private
 * helpers read counts and finite floats through a BoundedBlobReader, check texture slots, reject
 * node graphs with shared children or cycles, and flatten the node tree into world-space draws.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Assets;

/// <summary>Parses a versioned cooked-mesh blob and uploads its materials, textures and node instances.</summary>
public sealed partial class CookedMeshHandler : IAssetHandler<CookedMeshAsset>
{
    public const uint Magic = 0x534D4351; // "QCMS", little-endian.
    public const int LegacyVersion = 1;
    public const int Version = 2;
    public const int MaxPrimitives = 65536;
    public const int MaxMeshes = 65536;
    public const int MaxMaterials = 65536;
    public const int MaxTextures = 16384;
    public const int MaxNodes = 262144;
    public const int MaxNodeEdges = 1048576;
    public const int MaxDraws = 1048576;
    public const int MaxVerticesPerPrimitive = 4194304;
    public const int MaxIndicesPerPrimitive = 12582912;
    public const int MaxTextureDimension = 16384;
    public const int MaxTextureMipCount = 15;
    public const int MaxTexturePayloadBytes = 512 * 1024 * 1024;
    public const int MaxBlobBytes = 512 * 1024 * 1024;
    public const int MaxUploadLabelChars = 128;

    /// <inheritdoc />
    public async ValueTask<CookedMeshAsset> LoadAsync(AssetRef reference, AssetContext ctx, CancellationToken ct = default)
    {
        // Checked before any read, so a context without a device fails without touching the
        // source.
        if (ctx.Device is null) throw new InvalidOperationException("Cooked mesh loading requires a graphics device.");
        var bytes = await ctx.Source.ReadBytesAsync(reference.Address, ct).ConfigureAwait(false);
        // The asset address is passed to Decode and also becomes the resource label, which Upload
        // cuts to MaxUploadLabelChars.
        return Upload(Decode(bytes, reference.Address), ctx.Device, reference.Address);
    }

    /// <summary>
    /// Every resource created here is owned by the returned CookedMeshAsset, or released if
    /// creation fails. Draw and material indices in data are used as array indices without being
    /// checked again, so an out-of-range one throws and takes the cleanup path.
    /// </summary>
    public static CookedMeshAsset Upload(CookedMeshData data, IGraphicsDevice device, string label = "")
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(device);
        label = BoundUploadLabel(label);
        var primitives = new List<CookedMeshPrimitive>(data.Primitives.Length);
        var textures = new List<TextureId>(data.Textures.Length);
        var sampler = SamplerId.None;
        // Sums vertex and index buffer bytes, texture pixel bytes, material-name string sizes and
        // fixed per-object allowances; each addition is checked, so an overflow throws
        // OverflowException into the cleanup path.
        long estimatedGpuBytes = 0;
        try
        {
            for (var i = 0; i < data.Primitives.Length; i++)
            {
                var primitive = data.Primitives[i];
                var positionBytes = MemoryMarshal.AsBytes(primitive.Vertices.AsSpan());
                Lornera.Engine.Scene.Mesh mesh;
                // Vertex counts above 65535 cannot be addressed by 16-bit indices, so for example
                // a 70000-vertex primitive takes this UInt32 path.
                if (primitive.VertexCount > ushort.MaxValue)
                {
                    var indexBytes = MemoryMarshal.AsBytes(primitive.Indices.AsSpan());
                    estimatedGpuBytes = checked(estimatedGpuBytes + positionBytes.Length + indexBytes.Length);
                    mesh = Lornera.Engine.Scene.Mesh.Create(
                        device, positionBytes, primitive.VertexCount, MeshPrimitives.VertexLayout,
                        indexBytes, primitive.Indices.Length, IndexFormat.UInt32, label: $"{label}#{i}");
                }
                else
                {
                    // Meshes within the 16-bit vertex range use compact u16 indices, padded to an even count.
                    var compact = new ushort[primitive.Indices.Length + 1 & ~1];
                    // The cast keeps the low 16 bits, which hold the whole index when every index
                    // is below VertexCount, itself at most 65535. The array length is computed as
                    // (Length + 1) & ~1, so 3 indices give 4 slots and 4 indices stay 4.
                    for (var ix = 0; ix < primitive.Indices.Length; ix++) compact[ix] = (ushort)primitive.Indices[ix];
                    // The buffer covers the padded array, for example 4 ushorts (8 bytes) for 3
                    // indices, but Mesh.Create is given the unpadded count of 3.
                    var indexBytes = MemoryMarshal.AsBytes(compact.AsSpan());
                    estimatedGpuBytes = checked(estimatedGpuBytes + positionBytes.Length + indexBytes.Length);
                    mesh = Lornera.Engine.Scene.Mesh.Create(
                        device, positionBytes, primitive.VertexCount, MeshPrimitives.VertexLayout,
                        indexBytes, primitive.Indices.Length, IndexFormat.UInt16, label: $"{label}#{i}");
                }
                mesh.Bounds = primitive.Bounds;
                // The material index is kept per primitive because BuildDraws copies it into each
                // draw it makes from that primitive.
                primitives.Add(new CookedMeshPrimitive(mesh, primitive.MaterialIndex));
            }

            for (var i = 0; i < data.Textures.Length; i++)
            {
                var texture = data.Textures[i];
                // Texture ids are added in the same order as data.Textures, so a material's
                // texture index resolves by position in ResolveTexture.
                var format = texture.Srgb ? TextureFormat.Rgba8UnormSrgb : TextureFormat.Rgba8Unorm;
                var id = device.CreateTexture(new TextureDesc(
                    texture.Width, texture.Height, format, texture.MipCount,
                    false, texture.Pixels, $"{label}#texture{i}"));
                textures.Add(id);
                estimatedGpuBytes = checked(estimatedGpuBytes + texture.Pixels.Length);
            }
            // One LinearRepeat sampler is created only when at least one texture exists and is
            // shared by every textured material.
            if (textures.Count > 0)
                sampler = device.CreateSampler(SamplerDesc.LinearRepeat);

            var materials = new StandardMaterial[data.Materials.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                var material = data.Materials[i];
                var materialName = $"{label}#material{i}";
                var standard = new StandardMaterial
                {
                    Name = materialName,
                    BaseColor = new Color(material.BaseColor.X, material.BaseColor.Y, material.BaseColor.Z, material.BaseColor.W),
                    Metallic = material.Metallic,
                    Roughness = material.Roughness,
                    Emissive = material.Emissive,
                    AlphaMode = material.AlphaMode,
                    AlphaCutoff = material.AlphaCutoff,
                    DoubleSided = material.DoubleSided,
                    BaseColorTexture = ResolveTexture(textures, material.BaseColorTexture),
                    MetallicRoughnessTexture = ResolveTexture(textures, material.MetallicRoughnessTexture),
                    NormalTexture = ResolveTexture(textures, material.NormalTexture),
                    EmissiveTexture = ResolveTexture(textures, material.EmissiveTexture),
                };
                // Materials that have no valid texture in any slot keep their default Sampler.
                if (standard.BaseColorTexture.IsValid || standard.MetallicRoughnessTexture.IsValid
                    || standard.NormalTexture.IsValid || standard.EmissiveTexture.IsValid)
                    standard.Sampler = sampler;
                materials[i] = standard;
                // The material name is counted because each material keeps its own label string.
                estimatedGpuBytes = checked(estimatedGpuBytes + EstimateRetainedStringBytes(materialName));
            }

            // One default material instance is shared by every draw whose MaterialIndex is
            // negative, and it is not part of the byte estimate.
            var defaultMaterial = StandardMaterial.Default();
            var draws = new CookedMeshDraw[data.Draws.Length];
            for (var i = 0; i < draws.Length; i++)
            {
                var source = data.Draws[i];
                var primitive = primitives[source.PrimitiveIndex];
                var material = source.MaterialIndex >= 0 ? materials[source.MaterialIndex] : defaultMaterial;
                draws[i] = new CookedMeshDraw(primitive.Mesh, material, source.Transform);
            }
            // Fixed allowances per object; for example 10 draws add 960 bytes and 2 materials add
            // 384.
            estimatedGpuBytes = checked(estimatedGpuBytes + draws.Length * 96L);
            estimatedGpuBytes = checked(estimatedGpuBytes + materials.Length * 192L);
            estimatedGpuBytes = checked(estimatedGpuBytes + primitives.Count * 48L);
            estimatedGpuBytes = checked(estimatedGpuBytes + textures.Count * 16L);
            return new CookedMeshAsset(device, primitives.ToArray(), materials, draws, textures.ToArray(), sampler, estimatedGpuBytes);
        }
        catch
        {
            // Each release sits in its own try so that one failing release does not stop the rest,
            // and the bare throw below rethrows the original exception.
            foreach (var primitive in primitives)
            {
                try { primitive.Mesh.Dispose(); }
                catch { }
            }
            foreach (var texture in textures)
            {
                if (!texture.IsValid) continue;
                try { device.DestroyTexture(texture); }
                catch { }
            }
            if (sampler.IsValid)
            {
                try { device.DestroySampler(sampler); }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// -1 maps to TextureId.None; any other value indexes the list directly, so a value at or past
    /// Count throws.
    /// </summary>
    private static TextureId ResolveTexture(List<TextureId> textures, int index) =>
        index < 0 ? TextureId.None : textures[index];

    /// <summary>
    /// Null or empty becomes string.Empty; a 200-character label keeps its first 128 characters.
    /// </summary>
    private static string BoundUploadLabel(string label) =>
        string.IsNullOrEmpty(label) ? string.Empty
            : label.Length > MaxUploadLabelChars ? label[..MaxUploadLabelChars] : label;

    /// <summary>
    /// Estimates a managed string as a two-pointer header, an int length and Length + 1 UTF-16
    /// chars, rounded up to pointer size. With 8-byte pointers and an 11-character name: 16 + 4 +
    /// 24 = 44, and (44 + 7) &amp; ~7 = 48.
    /// </summary>
    private static long EstimateRetainedStringBytes(string value)
    {
        long pointerBytes = IntPtr.Size;
        long objectHeaderBytes = pointerBytes * 2;
        const int lengthBytes = sizeof(int);
        const int utf16Bytes = sizeof(char);
        return checked(objectHeaderBytes + lengthBytes + ((long)value.Length + 1) * utf16Bytes + pointerBytes - 1) & ~(pointerBytes - 1);
    }

    /// <summary>
    /// Negative counts and counts above maximum are rejected; against MaxPrimitives, both -1 and
    /// 65537 throw.
    /// </summary>
    private static int ReadCount(ref BoundedBlobReader reader, string kind, int maximum)
    {
        var value = reader.ReadInt32(kind + " count");
        if (value < 0 || value > maximum) throw reader.Invalid(kind + " count exceeds the runtime limit");
        return value;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static float ReadFinite(ref BoundedBlobReader reader, string field)
    {
        var value = reader.ReadSingle(field);
        if (!float.IsFinite(value)) throw reader.Invalid(field + " is non-finite");
        return value;
    }

    /// <summary>
    /// -1 means the slot has no texture. Any other value must name an existing texture whose Srgb
    /// flag equals the colour space the caller expects for that slot.
    /// </summary>
    private static void ValidateTextureIndex(ref BoundedBlobReader reader, int value, CookedMeshTextureData[] textures, int material, string slot, bool srgb)
    {
        if (value < -1 || value >= textures.Length)
            throw reader.Invalid($"material {material} {slot} texture index is out of range");
        if (value >= 0 && textures[value].Srgb != srgb)
            throw reader.Invalid($"material {material} {slot} texture has the wrong colour space");
    }

    /// <summary>
    /// Child entries are used as array indices here, so they must already be valid node indices.
    /// The first pass records one parent per node and the second pass searches for cycles.
    /// </summary>
    private static void ValidateGraph(ref BoundedBlobReader reader, CookedMeshNodeData[] nodes, int[] roots)
    {
        var parent = new int[nodes.Length];
        Array.Fill(parent, -1);
        for (var parentIndex = 0; parentIndex < nodes.Length; parentIndex++)
        {
            foreach (var child in nodes[parentIndex].Children)
            {
                // A second listing of a child under the same parent passes this check, but
                // BuildDraws then rejects it as reaching the node twice.
                if (parent[child] >= 0 && parent[child] != parentIndex) throw reader.Invalid($"node {child} has multiple parents");
                parent[child] = parentIndex;
            }
        }
        // A root must have no parent, or it would also be walked as part of another tree.
        foreach (var root in roots)
            if (parent[root] >= 0) throw reader.Invalid($"root node {root} has parent {parent[root]}");

        // Iterative depth-first colouring: a node stays active while it is on the current path, so
        // reaching an active child is a back edge. For 0→1→0, visiting node 1's child 0 finds it
        // active and throws.
        var states = new byte[nodes.Length]; // 0 new, 1 active, 2 done.
        for (var node = 0; node < nodes.Length; node++)
        {
            if (states[node] != 0) continue;
            // An explicit stack avoids recursion depth limits on long parent chains.
            var stack = new Stack<(int Node, int Child)>();
            states[node] = 1;
            stack.Push((node, 0));
            while (stack.Count > 0)
            {
                var frame = stack.Pop();
                if (frame.Child >= nodes[frame.Node].Children.Length) { states[frame.Node] = 2; continue; }
                // The frame is pushed again with the next child position before any descent, so
                // the parent resumes after the child's whole subtree is done.
                stack.Push((frame.Node, frame.Child + 1));
                var child = nodes[frame.Node].Children[frame.Child];
                if (states[child] == 1) throw reader.Invalid($"node graph contains a cycle through node {child}");
                if (states[child] == 0)
                {
                    states[child] = 1;
                    stack.Push((child, 0));
                }
            }
        }
    }

    /// <summary>
    /// Walks each root's tree depth-first in pre-order, composing world = local * parent in the
    /// row-vector convention of System.Numerics, and emits one draw per primitive of each node's
    /// mesh range.
    /// </summary>
    private static CookedMeshDrawData[] BuildDraws(
        ref BoundedBlobReader reader,
        CookedMeshPrimitiveData[] primitives,
        CookedMeshRangeData[] meshes,
        CookedMeshNodeData[] nodes,
        int[] roots)
    {
        var draws = new List<CookedMeshDrawData>();
        var visited = new bool[nodes.Length];
        var visitedCount = 0;
        foreach (var root in roots)
        {
            var walk = new Stack<(int Node, Matrix4x4 Parent)>();
            walk.Push((root, Matrix4x4.Identity));
            while (walk.Count > 0)
            {
                var (index, parent) = walk.Pop();
                // Catches a node reached twice, for example through a duplicate child entry or a
                // node listed as a root twice.
                if (visited[index]) throw reader.Invalid($"node {index} is reached more than once from scene roots");
                visited[index] = true;
                if (++visitedCount > nodes.Length) throw reader.Invalid("scene traversal exceeds the node runtime limit");
                var node = nodes[index];
                var world = node.LocalTransform * parent;
                if (!IsFinite(world)) throw reader.Invalid($"node {index} composes to a non-finite transform");
                if (node.MeshIndex >= 0)
                {
                    var range = meshes[node.MeshIndex];
                    // A range with FirstPrimitive 4 and PrimitiveCount 3 emits draws for
                    // primitives 4, 5 and 6.
                    for (var local = 0; local < range.PrimitiveCount; local++)
                    {
                        var primitiveIndex = range.FirstPrimitive + local;
                        if (!HasFiniteTransformedBounds(primitives[primitiveIndex].Bounds, world))
                            throw reader.Invalid($"primitive {primitiveIndex} bounds transform to non-finite draw corners");
                        draws.Add(new CookedMeshDrawData(
                            primitiveIndex, primitives[primitiveIndex].MaterialIndex, world));
                        // Checked after each add, so exactly MaxDraws draws is still accepted.
                        if (draws.Count > MaxDraws) throw reader.Invalid("draw count exceeds the runtime limit");
                    }
                }
                // Children are pushed in reverse so they are popped, and drawn, in their listed
                // order.
                for (var child = node.Children.Length - 1; child >= 0; child--)
                    walk.Push((node.Children[child], world));
            }
        }
        return draws.ToArray();
    }

    /// <summary>
    /// First checks a bounding sphere, whose radius is the extents length scaled by the largest
    /// axis length, and then transforms all eight corners. Corner i takes Max on X, Y or Z when bit
    /// 0, 1 or 2 is set; for example i = 5 selects (Max.X, Min.Y, Max.Z).
    /// </summary>
    private static bool HasFiniteTransformedBounds(in Aabb bounds, in Matrix4x4 transform)
    {
        var centre = Vector3.Transform(bounds.Center, transform);
        var radius = bounds.Extents.Length();
        var axisX = new Vector3(transform.M11, transform.M12, transform.M13).Length();
        var axisY = new Vector3(transform.M21, transform.M22, transform.M23).Length();
        var axisZ = new Vector3(transform.M31, transform.M32, transform.M33).Length();
        var radiusBound = radius * MathF.Max(axisX, MathF.Max(axisY, axisZ));
        if (!float.IsFinite(radius) || !IsFinite(centre) || !float.IsFinite(axisX) ||
            !float.IsFinite(axisY) || !float.IsFinite(axisZ) || !float.IsFinite(radiusBound)) return false;
        for (var i = 0; i < 8; i++)
        {
            var corner = Vector3.Transform(new Vector3(
                (i & 1) == 0 ? bounds.Min.X : bounds.Max.X,
                (i & 2) == 0 ? bounds.Min.Y : bounds.Max.Y,
                (i & 4) == 0 ? bounds.Min.Z : bounds.Max.Z), transform);
            if (!IsFinite(corner)) return false;
        }
        return true;
    }

    private static bool IsFinite(in Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    private static bool IsFinite(in Matrix4x4 value) =>
        float.IsFinite(value.M11) && float.IsFinite(value.M12) && float.IsFinite(value.M13) && float.IsFinite(value.M14)
        && float.IsFinite(value.M21) && float.IsFinite(value.M22) && float.IsFinite(value.M23) && float.IsFinite(value.M24)
        && float.IsFinite(value.M31) && float.IsFinite(value.M32) && float.IsFinite(value.M33) && float.IsFinite(value.M34)
        && float.IsFinite(value.M41) && float.IsFinite(value.M42) && float.IsFinite(value.M43) && float.IsFinite(value.M44);
}
