/*
 * Holds a parsed glTF scene (meshes, materials, node tree, skins, images, textures and animation
 * clips) and turns it into engine objects. ToStandardMaterials decodes and uploads images into
 * shared textures, ToMeshes uploads primitives as GPU meshes, and EnumerateInstances walks the
 * node tree from RootNodes to pair each mesh with a world transform. BuildSkinned validates the
 * one allowed skin, builds a shared skeleton through BuildNodeSkeleton, and remaps vertex joint
 * indices and clip channels onto it. The GPU-creating methods release what they created if a later
 * step throws, then rethrow. ResidentBytes reports the larger of a parser-supplied figure and an
 * estimate computed from the lists' current contents.
 */
using System.Numerics;
using Lornera.Engine.Assets;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Assets.Gltf;

/// <summary>
/// The lists are public and filled from outside; entries refer to each other by index (a texture's
/// Source into Images, a node's Mesh into Meshes, Children into Nodes), and most readers below
/// range-check those indices where they use them.
/// </summary>
public sealed class GltfModel : IResidentAsset
{
    /// <summary>
    /// Set only through SetParserResidentBytes; it stays zero until then, so ResidentBytes falls
    /// back to the computed estimate alone.
    /// </summary>
    private long _parserResidentBytes;

    public List<GltfMesh> Meshes { get; } = new();
    public List<GltfMaterial> Materials { get; } = new();
    /// <summary>
    /// Children entries are indices into this same list; BuildNodeSkeleton,
    /// ValidateSingleSkinnedBinding and Visit all derive parent links from them.
    /// </summary>
    public List<GltfNode> Nodes { get; } = new();
    /// <summary>Indices of nodes that have no parent (the scene roots).</summary>
    public List<int> RootNodes { get; } = new();
    public List<GltfSkin> Skins { get; } = new();
    public List<GltfImage> Images { get; } = new();
    public List<GltfTexture> Textures { get; } = new();
    public List<AnimationClip> Animations { get; } = new();

    /// <summary>
    /// Resident-memory estimate used by asset residency budgeting.
    /// </summary>
    public long ResidentBytes => Math.Max(_parserResidentBytes, EstimateRetainedBytes());

    /// <summary>
    /// Clamps to at least 1, so a zero or negative parser figure still records a positive value;
    /// ResidentBytes still takes the larger of this and the computed estimate.
    /// </summary>
    internal void SetParserResidentBytes(long bytes)
        => _parserResidentBytes = Math.Max(1, bytes);

    /// <summary>Largest decoded texture dimension uploaded to the GPU; larger maps are downsampled.</summary>
    public static int TextureMaxDimension { get; } = 1024;

    /// <summary>Soft cap on the PNG decompressor working set for one texture (64 MiB).</summary>
    public const int MaxTextureDecodeWorkingSetBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Converts the glTF materials into <see cref="StandardMaterial"/>s, uploading each distinct
    /// embedded image once and sharing it across the materials that reference it. Image formats
    /// this engine cannot decode natively (Basis/KTX2 and friends) simply leave their maps unset.
    /// </summary>
    public StandardMaterial[] ToStandardMaterials(IGraphicsDevice device)
    {
        // Output slot i holds the material built from Materials[i], so material indices stored on
        // primitives stay valid against this array.
        StandardMaterial[] result = new StandardMaterial[Materials.Count];
        // The key includes the sRGB flag because one glTF texture may be used both as color data
        // (sRGB) and as linear data; each combination is uploaded once and later materials reuse
        // the same TextureId.
        var cache = new Dictionary<(int Tex, bool Srgb), TextureId>();
        // One sampler is created lazily and shared by every textured material; it stays None when
        // no material ends up with any valid map.
        SamplerId sampler = SamplerId.None;
        try
        {
            for (int i = 0; i < Materials.Count; ++i)
            {
                GltfMaterial m = Materials[i];
                var sm = new StandardMaterial
                {
                    Name = m.Name,
                    BaseColor = new Core.Color(m.BaseColorFactor.X, m.BaseColorFactor.Y, m.BaseColorFactor.Z, m.BaseColorFactor.W),
                    Metallic = m.MetallicFactor,
                    Roughness = m.RoughnessFactor,
                    Emissive = m.EmissiveFactor,
                    AlphaMode = m.AlphaMode switch
                    {
                        GltfAlphaMode.Mask => AlphaMode.Mask,
                        GltfAlphaMode.Blend => AlphaMode.Blend,
                        _ => AlphaMode.Opaque,
                    },
                    AlphaCutoff = m.AlphaCutoff,
                    DoubleSided = m.DoubleSided,
                };
                // Base color and emissive maps are uploaded as sRGB, while metallic-roughness and
                // normal maps use the linear format.
                sm.BaseColorTexture = ResolveTexture(device, m.BaseColorTexture, cache, srgb: true);
                sm.MetallicRoughnessTexture = ResolveTexture(device, m.MetallicRoughnessTexture, cache, srgb: false);
                sm.NormalTexture = ResolveTexture(device, m.NormalTexture, cache, srgb: false);
                sm.EmissiveTexture = ResolveTexture(device, m.EmissiveTexture, cache, srgb: true);

                bool hasTexture = sm.BaseColorTexture.IsValid || sm.MetallicRoughnessTexture.IsValid
                    || sm.NormalTexture.IsValid || sm.EmissiveTexture.IsValid;
                // A material with no decodable map keeps its default sampler, and no sampler is
                // created for it.
                if (hasTexture)
                {
                    if (!sampler.IsValid)
                        sampler = device.CreateSampler(in SamplerDesc.LinearRepeat);
                    sm.Sampler = sampler;
                }
                result[i] = sm;
            }
            return result;
        }
        catch
        {
            // Failure path: every texture uploaded so far and the shared sampler are destroyed,
            // with their own errors swallowed, so the original exception reaches the caller
            // intact. Placeholder None entries in the cache are skipped by the IsValid check.
            foreach (TextureId created in cache.Values)
                if (created.IsValid)
                    try { device.DestroyTexture(created); } catch { }
            if (sampler.IsValid)
                try { device.DestroySampler(sampler); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns None for an out-of-range texture index, an out-of-range image source, or an image
    /// that cannot be decoded; each result, including None, is cached under (texture, sRGB) so the
    /// same lookup is not repeated.
    /// </summary>
    private TextureId ResolveTexture(IGraphicsDevice device, int textureIndex, Dictionary<(int Tex, bool Srgb), TextureId> cache, bool srgb)
    {
        if (textureIndex < 0 || textureIndex >= Textures.Count)
            return TextureId.None;

        var key = (textureIndex, srgb);
        if (cache.TryGetValue(key, out TextureId id))
            return id;

        // A None placeholder is stored before any decoding, so an early return for a bad image
        // index still leaves a cached answer, and the failure cleanup never sees a half-made
        // entry.
        cache[key] = TextureId.None;
        int imageIndex = Textures[textureIndex].Source;
        if (imageIndex < 0 || imageIndex >= Images.Count)
            return TextureId.None;

        GltfImage image = Images[imageIndex];
        TextureId created = TextureId.None;
        DecodedImage? decoded = TryDecodeImage(image.Data);
        if (decoded is { } img)
        {
            var format = srgb ? TextureFormat.Rgba8UnormSrgb : TextureFormat.Rgba8Unorm;
            // One mip level and the decoded RGBA bytes as initial data; the remaining flags are
            // passed as they stand.
            created = device.CreateTexture(new TextureDesc(
                img.Width, img.Height, format, 1, false,
                img.Rgba, "gltf_tex", 1, true, false));
        }
        cache[key] = created;
        return created;
    }

    /// <summary>
    /// Returns null for an empty buffer, for bytes that are neither PNG nor JPEG, and when a
    /// decoder throws one of the four listed exception types; other exception types propagate to
    /// the caller.
    /// </summary>
    private static DecodedImage? TryDecodeImage(byte[] bytes)
    {
        if (bytes.Length == 0)
            return null;
        // Oversized maps are scaled down to the engine upload bound.
        int maxDim = TextureMaxDimension;
        try
        {
            // PNG is decoded at full size under the working-set cap and then box-filtered down,
            // whereas the JPEG decoder takes the dimension bound directly and sizes its own
            // output.
            if (PngDecoder.IsPng(bytes))
                return Downsample(PngDecoder.Decode(bytes, MaxTextureDecodeWorkingSetBytes, MaxTextureDecodeWorkingSetBytes), maxDim);
            if (JpegDecoder.IsJpeg(bytes))
                return JpegDecoder.Decode(bytes, MaxTextureDecodeWorkingSetBytes, maxDim);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or NotSupportedException or ArgumentException or OverflowException)
        {
            // Basis/KTX2 and unsupported PNG/JPEG container variants simply leave
            // this material map unset.
        }
        return null;
    }

    /// <summary>
    /// Box-filters an oversized decoded image down to at most <paramref name="cap"/> per side.
    /// Alpha is averaged along with color (premultiplied-free), which is adequate for the
    /// opaque/alpha-mask textures the upload path keeps.
    /// </summary>
    internal static DecodedImage Downsample(DecodedImage img, int cap)
    {
        // A non-positive cap or an image already within the cap on both sides is returned
        // unchanged.
        if (cap <= 0 || (img.Width <= cap && img.Height <= cap))
            return img;
        // Integer ceiling of the longer side divided by the cap, so both output sides end up at or
        // below the cap. Example: 3000x2000 with cap 1024 gives factor (2999/1024)+1 = 3.
        int factor = (Math.Max(img.Width, img.Height) - 1) / cap + 1;
        // Output sides are ceiling divisions by the factor: for 3000x2000 at factor 3, w =
        // 2999/3+1 = 1000 and h = 1999/3+1 = 667.
        int w = (img.Width - 1) / factor + 1;
        int h = (img.Height - 1) / factor + 1;
        // checked turns an overflowing byte count into an OverflowException rather than a wrapped
        // allocation size.
        byte[] rgba = new byte[checked(w * h * 4)];
        for (int y = 0; y < h; ++y)
        {
            for (int x = 0; x < w; ++x)
            {
                int x0 = x * factor, y0 = y * factor;
                // Edge blocks are clipped to the source bounds. In the 2000-high example, the last
                // row y = 666 starts at 1998 and stops at 2000, so it averages two rows rather
                // than three.
                int x1 = Math.Min(img.Width, x0 + factor), y1 = Math.Min(img.Height, y0 + factor);
                long r = 0, gr = 0, b2 = 0, a = 0;
                for (int yy = y0; yy < y1; ++yy)
                    for (int xx = x0; xx < x1; ++xx)
                    {
                        int s = (yy * img.Width + xx) * 4;
                        r += img.Rgba[s]; gr += img.Rgba[s + 1]; b2 += img.Rgba[s + 2]; a += img.Rgba[s + 3];
                    }
                // The divisor is the clipped block area rather than factor squared, so partial
                // edge blocks still average correctly; the last-row block in the example divides
                // by 3*2 = 6.
                long area = (long)(x1 - x0) * (y1 - y0);
                int d = (y * w + x) * 4;
                // Integer division truncates each channel mean toward zero, so a block averaging
                // 127.5 stores 127.
                rgba[d] = (byte)(r / area);
                rgba[d + 1] = (byte)(gr / area);
                rgba[d + 2] = (byte)(b2 / area);
                rgba[d + 3] = (byte)(a / area);
            }
        }
        return new DecodedImage(w, h, rgba);
    }

    /// <summary>
    /// Builds the node-hierarchy skeleton — one <see cref="Joint"/> per glTF node with its local
    /// TRS as the bind-pose local transform — used to drive any mesh in the scene (rigid
    /// per-node or skinned) through its keyframe animations.
    /// </summary>
    public (Skeleton Skeleton, int[] NodeToJoint) BuildNodeSkeleton()
    {
        // Parents are taken from the Children lists; a node listed by no parent keeps -1 and
        // becomes a root joint.
        int count = Nodes.Count;
        var parent = new int[count];
        for (int i = 0; i < count; ++i)
            parent[i] = -1;
        for (int p = 0; p < count; ++p)
            foreach (int c in Nodes[p].Children)
                parent[c] = p;

        // De-parent order: a glTF file may list a node before its parent, so walk the
        // forest and emit parents first (Skeleton requires Parent(i) < i).
        var order = new List<int>(count);
        // visited marks nodes already placed in order; inProgress marks nodes whose parent chain
        // is being walked, so meeting one of them again means the parent links loop.
        var visited = new bool[count];
        var inProgress = new bool[count];
        // Emits a node only after its whole parent chain has been emitted, walking upward
        // recursively. Example: if node 0 has parent 2 and node 2 has parent 1, Visit(0) emits 1,
        // then 2, then 0.
        void Visit(int node)
        {
            if (node < 0 || visited[node])
                return;
            if (inProgress[node])
                throw new InvalidDataException("glTF node hierarchy contains a cycle.");
            inProgress[node] = true;
            if (parent[node] >= 0 && !visited[parent[node]])
                Visit(parent[node]);
            visited[node] = true;
            order.Add(node);
        }
        // Every node is visited, so order contains each node exactly once and joints has
        // Nodes.Count entries.
        for (int i = 0; i < count; ++i)
            Visit(i);

        // nodeToJoint is filled completely before the joints are built, because a parent's joint
        // index must already be known when its child is converted.
        var nodeToJoint = new int[count];
        var joints = new Joint[order.Count];
        for (int j = 0; j < order.Count; ++j)
            nodeToJoint[order[j]] = j;
        for (int j = 0; j < order.Count; ++j)
        {
            int n = order[j];
            GltfNode node = Nodes[n];
            joints[j] = new Joint
            {
                Name = node.Name,
                Parent = parent[n] >= 0 ? nodeToJoint[parent[n]] : -1,
                LocalBind = new JointPose { Translation = node.Translation, Rotation = node.Rotation, Scale = node.Scale },
            };
        }
        var skeleton = new Skeleton(joints);
        // Inverse binds are first derived from the node bind pose; BuildSkinned later overwrites
        // those of skin joints with the file's matrices.
        skeleton.RecomputeInverseBinds();
        return (skeleton, nodeToJoint);
    }

    /// <summary>
    /// Builds a renderable <see cref="SkinnedModel"/> from the single skeletal skin in the file: one
    /// skeleton (node-hierarchy order) shared by every skinned primitive, each primitive's joint
    /// indices remapped from skin-joint space into that shared skeleton. Returns <c>null</c> when the
    /// model has no skinned primitives.
    /// </summary>
    public SkinnedModel? BuildSkinned(IGraphicsDevice device)
    {
        // First pass: rejects meshes that mix skinned and unskinned primitives and counts skinned
        // primitives, used both for the early null return and as list capacity.
        int totalSkinned = 0;
        foreach (GltfMesh mesh in Meshes)
        {
            bool hasSkin = false;
            bool hasRigid = false;
            foreach (GltfPrimitive primitive in mesh.Primitives)
            {
                hasSkin |= primitive.HasSkin;
                hasRigid |= !primitive.HasSkin;
                if (primitive.HasSkin)
                    totalSkinned = checked(totalSkinned + 1);
            }
            if (hasSkin && hasRigid)
                throw new InvalidDataException($"glTF mesh '{mesh.Name}' mixes skinned and unskinned primitives, which is unsupported.");
        }
        // No skinned primitives, or no skins at all, means there is nothing to build and null is
        // returned rather than an error.
        if (totalSkinned == 0 || Skins.Count == 0)
            return null;
        if (Skins.Count != 1)
            throw new InvalidDataException("glTF models with skinned primitives must use exactly one skin in this importer.");
        // Runs before the skeleton is built; it rejects child indices outside the node table and
        // nodes with more than one parent.
        ValidateSingleSkinnedBinding();

        (Skeleton skeleton, int[] nodeToJoint) = BuildNodeSkeleton();
        GltfSkin skin = Skins[0];
        // An empty matrix list is allowed and means identity for every joint; any other length
        // must equal the joint count.
        if (skin.InverseBindMatrices.Length != 0 && skin.InverseBindMatrices.Length != skin.Joints.Length)
            throw new InvalidDataException("glTF inverseBindMatrices count must match the skin joint count.");
        for (int j = 0; j < skin.Joints.Length; ++j)
        {
            int node = skin.Joints[j];
            // The unsigned comparison rejects negative node indices and indices past the end in a
            // single test.
            if ((uint)node >= (uint)nodeToJoint.Length)
                throw new InvalidDataException($"glTF skin joint {node} is outside the node table.");
            Matrix4x4 inverseBind = skin.InverseBindMatrices.Length == 0
                ? Matrix4x4.Identity : skin.InverseBindMatrices[j];
            if (!IsFinite(inverseBind))
                throw new InvalidDataException("glTF inverseBindMatrices must contain finite matrices.");
            // Only joints named by the skin receive file matrices; every other node keeps the
            // inverse bind computed from its bind pose.
            skeleton.Joints[nodeToJoint[node]].InverseBind = inverseBind;
        }

        // skin-joint index -> skeleton joint index
        var jointMap = new int[skin.Joints.Length];
        for (int j = 0; j < skin.Joints.Length; ++j)
        {
            int node = skin.Joints[j];
            jointMap[j] = nodeToJoint[node];
        }

        var meshes = new List<SkinnedMesh>(totalSkinned);
        var materialIndices = new List<int>(totalSkinned);
        try
        {
            foreach (GltfMesh gm in Meshes)
            {
                foreach (GltfPrimitive prim in gm.Primitives)
                {
                    if (!prim.HasSkin)
                        continue;
                    // The vertices are cloned before remapping so the primitive's own
                    // SkinnedVertices keep their skin-space joint indices and a later call can
                    // remap again.
                    var verts = (SkinnedVertex[])prim.SkinnedVertices.Clone();
                    for (int v = 0; v < verts.Length; ++v)
                    {
                        verts[v].J0 = Remap(jointMap, verts[v].J0);
                        verts[v].J1 = Remap(jointMap, verts[v].J1);
                        verts[v].J2 = Remap(jointMap, verts[v].J2);
                        verts[v].J3 = Remap(jointMap, verts[v].J3);
                    }
                    // Each skinned primitive becomes its own SkinnedMesh sized to the shared
                    // skeleton's joint count, and its material index is recorded at the same
                    // position.
                    meshes.Add(SkinnedMesh.Create(device, verts, prim.Indices, skeleton.JointCount, gm.Name));
                    materialIndices.Add(prim.MaterialIndex);
                }
            }

            var clips = new List<AnimationClip>(Animations.Count);
            // Clip channel joint indices are rewritten from node order into skeleton order with
            // the same nodeToJoint table used for the joints.
            foreach (AnimationClip clip in Animations)
                clips.Add(RemapClip(clip, nodeToJoint));

            return new SkinnedModel(meshes.ToArray(), materialIndices.ToArray(), skeleton, clips);
        }
        catch
        {
            // Failure path: meshes already uploaded are disposed, with their own errors swallowed,
            // and the original exception is rethrown.
            foreach (SkinnedMesh mesh in meshes)
                try { mesh.Dispose(); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Joint indices arrive as floats; each must be a finite, non-negative whole number inside the
    /// map. Example: 1.0 with map [3, 1] returns 1; 1.5 or -1 throws InvalidDataException.
    /// </summary>
    private static float Remap(int[] map, float raw)
    {
        if (!float.IsFinite(raw) || raw < 0.0f || raw > int.MaxValue || raw != MathF.Truncate(raw))
            throw new InvalidDataException($"glTF JOINTS_0 value {raw} is not a valid integer joint index.");
        int index = (int)raw;
        if ((uint)index >= (uint)map.Length)
            throw new InvalidDataException($"glTF JOINTS_0 value {index} exceeds the skin joint count {map.Length}.");
        return map[index];
    }

    private void ValidateSingleSkinnedBinding()
    {
        // Rebuilds parent links with checks that BuildNodeSkeleton does not make: child indices
        // inside the node table and at most one parent per node.
        var parents = new int[Nodes.Count];
        Array.Fill(parents, -1);
        for (int parent = 0; parent < Nodes.Count; ++parent)
            foreach (int child in Nodes[parent].Children)
            {
                if ((uint)child >= (uint)Nodes.Count)
                    throw new InvalidDataException(
                        $"glTF node {parent} references child {child} outside the node table.");
                if (parents[child] >= 0)
                    throw new InvalidDataException($"glTF node {child} has multiple parents.");
                parents[child] = parent;
            }

        int boundNode = -1;
        var boundMeshes = new bool[Meshes.Count];
        // boundMeshes records which meshes some node binds, so the later loop can reject skinned
        // meshes that no node references.
        for (int node = 0; node < Nodes.Count; ++node)
        {
            GltfNode current = Nodes[node];
            bool meshHasSkin = current.Mesh >= 0 && current.Mesh < Meshes.Count
                && Meshes[current.Mesh].Primitives.Any(primitive => primitive.HasSkin);
            if (meshHasSkin)
            {
                // A node carrying skinned primitives must reference skin 0, the only skin allowed;
                // -1 or any other index is rejected.
                if (current.Skin != 0)
                    throw new InvalidDataException($"glTF node '{current.Name}' has an unsupported skin/mesh binding.");
                // A second node binding skinned geometry is rejected, so at most one node instance
                // of the skinned meshes is accepted.
                if (boundNode >= 0)
                    throw new InvalidDataException(
                        $"glTF skinned meshes are bound by multiple nodes ({boundNode} and {node}), " +
                        "which this single-instance skinned-model importer cannot preserve.");
                boundNode = node;
                boundMeshes[current.Mesh] = true;
            }
            else if (current.Skin >= 0)
            {
                // A skin reference on a node whose mesh has no skinned primitives, or that has no
                // mesh, is rejected.
                throw new InvalidDataException($"glTF node '{current.Name}' has an unsupported skin/mesh binding.");
            }
        }

        for (int mesh = 0; mesh < Meshes.Count; ++mesh)
            if (Meshes[mesh].Primitives.Any(primitive => primitive.HasSkin) && !boundMeshes[mesh])
                throw new InvalidDataException(
                    $"glTF skinned mesh {mesh} is not bound by a node.");
        if (boundNode < 0)
            return;

        // Composes the bound node's local matrix with each ancestor's, child first, matching the
        // order Visit uses for world transforms.
        Matrix4x4 composed = Nodes[boundNode].LocalMatrix;
        int ancestor = parents[boundNode];
        int steps = 1;
        while (ancestor >= 0)
        {
            // A chain longer than the node count can only come from looping parent links, so the
            // walk stops there with an error.
            if (++steps > Nodes.Count)
                throw new InvalidDataException("glTF node hierarchy contains a cycle.");
            composed *= Nodes[ancestor].LocalMatrix;
            ancestor = parents[ancestor];
        }
        // The bound node's world transform must be within 1e-5 of identity in every element, since
        // the skinned model built afterwards carries no node transform.
        if (!IsFinite(composed) || !IsNearlyIdentity(in composed))
            throw new InvalidDataException(
                $"glTF skinned mesh node {boundNode} has a non-identity composed transform, " +
                "which this single-instance skinned-model importer cannot preserve.");
    }

    /// <summary>
    /// Each of the sixteen elements must lie within 1e-5 of the identity matrix: the diagonal near
    /// 1, every other element near 0.
    /// </summary>
    private static bool IsNearlyIdentity(in Matrix4x4 value)
        => MathF.Abs(value.M11 - 1.0f) <= 0.00001f
        && MathF.Abs(value.M22 - 1.0f) <= 0.00001f
        && MathF.Abs(value.M33 - 1.0f) <= 0.00001f
        && MathF.Abs(value.M44 - 1.0f) <= 0.00001f
        && MathF.Abs(value.M12) <= 0.00001f && MathF.Abs(value.M13) <= 0.00001f && MathF.Abs(value.M14) <= 0.00001f
        && MathF.Abs(value.M21) <= 0.00001f && MathF.Abs(value.M23) <= 0.00001f && MathF.Abs(value.M24) <= 0.00001f
        && MathF.Abs(value.M31) <= 0.00001f && MathF.Abs(value.M32) <= 0.00001f && MathF.Abs(value.M34) <= 0.00001f
        && MathF.Abs(value.M41) <= 0.00001f && MathF.Abs(value.M42) <= 0.00001f && MathF.Abs(value.M43) <= 0.00001f;

    /// <summary>
    /// Starts from a fixed base and adds per-object allowances plus per-element sizes for each
    /// list's contents. AddSat keeps the sum from overflowing on very large counts.
    /// </summary>
    private long EstimateRetainedBytes()
    {
        long total = 512;
        foreach (GltfMesh mesh in Meshes)
        {
            AddSat(ref total, 96L + Utf16ReferenceTypeBytes(mesh.Name));
            foreach (GltfPrimitive primitive in mesh.Primitives)
            {
                AddSat(ref total, 160L);
                AddSat(ref total, (long)primitive.Vertices.Length * 32L);
                AddSat(ref total, (long)primitive.SkinnedVertices.Length * 64L);
                AddSat(ref total, (long)primitive.Indices.Length * sizeof(uint));
                foreach (GltfMorphTarget target in primitive.MorphTargets)
                {
                    AddSat(ref total, 48L + (long)target.PositionDeltas.Length * 12L);
                    if (target.NormalDeltas is { } normalDeltas)
                        AddSat(ref total, (long)normalDeltas.Length * 12L);
                }
            }
        }

        foreach (GltfMaterial material in Materials)
            AddSat(ref total, 160L + Utf16ReferenceTypeBytes(material.Name));
        foreach (GltfNode node in Nodes)
        {
            // Each node adds a fixed allowance, its name's string cost and four bytes per child
            // index.
            AddSat(ref total, 192L + Utf16ReferenceTypeBytes(node.Name)
                + (long)node.Children.Count * sizeof(int));
        }
        foreach (GltfSkin skin in Skins)
            AddSat(ref total, 96L + (long)skin.Joints.Length * sizeof(int)
                + (long)skin.InverseBindMatrices.Length * 64L);
        foreach (GltfImage image in Images)
            AddSat(ref total, 64L + image.Data.Length + Utf16ReferenceTypeBytes(image.MimeType));
        AddSat(ref total, (long)Textures.Count * 48L);
        AddSat(ref total, (long)RootNodes.Count * sizeof(int));

        // Clips add costs for each channel's key times and values, for notifies and their names,
        // and for named float curves when present.
        foreach (AnimationClip clip in Animations)
        {
            AddSat(ref total, 128L + Utf16ReferenceTypeBytes(clip.Name));
            AddSat(ref total, (long)clip.Channels.Count * 48L);
            foreach (AnimationChannel channel in clip.Channels)
            {
                if (channel.Vec is { } vector)
                {
                    AddSat(ref total, 72L + (long)vector.Times.Length * 4L);
                    AddSat(ref total, 24L + (long)vector.Values.Length * 12L);
                }
                else if (channel.Quat is { } quaternion)
                {
                    AddSat(ref total, 72L + (long)quaternion.Times.Length * 4L);
                    AddSat(ref total, 24L + (long)quaternion.Values.Length * 16L);
                }
            }
            if (clip.Notifies.Count > 0)
            {
                AddSat(ref total, 32L + (long)clip.Notifies.Count * 24L);
                foreach (AnimationNotify notify in clip.Notifies)
                    AddSat(ref total, Utf16ReferenceTypeBytes(notify.Name));
            }
            if (clip.Curves is { } curves)
            {
                AddSat(ref total, 64L + (long)curves.Count * 48L);
                foreach ((string name, FloatCurve curve) in curves)
                {
                    AddSat(ref total, Utf16ReferenceTypeBytes(name) + 48L);
                    AddSat(ref total, 24L + (long)curve.Times.Length * 4L);
                    AddSat(ref total, 24L + (long)curve.Values.Length * 4L);
                }
            }
        }
        return total;
    }

    /// <summary>
    /// A null string costs nothing; otherwise a fixed allowance plus two bytes per UTF-16 char, so
    /// "Hip" counts 24 + 6 = 30 bytes.
    /// </summary>
    internal static long Utf16ReferenceTypeBytes(string? value)
        => value is null ? 0L : 24L + (long)value.Length * sizeof(char);

    /// <summary>
    /// Non-positive amounts are ignored, and a sum that would pass long.MaxValue is pinned there
    /// instead of wrapping; adding 10 to long.MaxValue - 5 gives long.MaxValue.
    /// </summary>
    internal static void AddSat(ref long destination, long value)
    {
        if (value <= 0L)
            return;
        destination = destination > long.MaxValue - value ? long.MaxValue : destination + value;
    }

    private static bool IsFinite(Matrix4x4 value)
        => float.IsFinite(value.M11) && float.IsFinite(value.M12) && float.IsFinite(value.M13) && float.IsFinite(value.M14)
        && float.IsFinite(value.M21) && float.IsFinite(value.M22) && float.IsFinite(value.M23) && float.IsFinite(value.M24)
        && float.IsFinite(value.M31) && float.IsFinite(value.M32) && float.IsFinite(value.M33) && float.IsFinite(value.M34)
        && float.IsFinite(value.M41) && float.IsFinite(value.M42) && float.IsFinite(value.M43) && float.IsFinite(value.M44);

    /// <summary>
    /// Builds a new clip that keeps the name and Loop flag; each channel's node index becomes a
    /// skeleton joint index, and out-of-range indices pass through unchanged.
    /// </summary>
    private static AnimationClip RemapClip(AnimationClip src, int[] nodeToJoint)
    {
        var clip = new AnimationClip(src.Name) { Loop = src.Loop };
        foreach (AnimationChannel ch in src.Channels)
        {
            int joint = ch.JointIndex >= 0 && ch.JointIndex < nodeToJoint.Length ? nodeToJoint[ch.JointIndex] : ch.JointIndex;
            // Rotation channels carry quaternion keys; every other path carries vector keys and
            // keeps its path.
            if (ch.Path == AnimationPath.Rotation)
                clip.AddChannel(new AnimationChannel(joint, ch.Quat!));
            else
                clip.AddChannel(new AnimationChannel(joint, ch.Vec!, ch.Path));
        }
        return clip;
    }

    /// <summary>Total triangle count across all meshes (useful for diagnostics).</summary>
    public int TriangleCount
    {
        get
        {
            // Each primitive adds its index count divided by three, truncated, so a primitive with
            // 7 indices adds 2 triangles.
            int total = 0;
            foreach (GltfMesh m in Meshes)
                foreach (GltfPrimitive p in m.Primitives)
                    total += p.Indices.Length / 3;
            return total;
        }
    }

    /// <summary>
    /// Enumerates every visible instance in scene order: a mesh index paired with the
    /// composed world transform of its node (root transform * ... * node transform).
    /// </summary>
    public IEnumerable<(int MeshIndex, Matrix4x4 World)> EnumerateInstances()
    {
        // The walk is done eagerly into a list, so the sequence reflects the node tree as it stood
        // at the time of the call.
        var results = new List<(int, Matrix4x4)>();
        foreach (int root in RootNodes)
            Visit(root, Matrix4x4.Identity, results);
        return results;
    }

    private void Visit(int nodeIndex, Matrix4x4 parentWorld, List<(int, Matrix4x4)> outp)
    {
        if (nodeIndex < 0 || nodeIndex >= Nodes.Count)
            return;
        GltfNode node = Nodes[nodeIndex];
        // Local times parent world, so the root transform is applied last; each instance's result
        // equals the root-to-node composition described above.
        Matrix4x4 world = node.LocalMatrix * parentWorld;
        if (node.Mesh >= 0)
            outp.Add((node.Mesh, world));
        // Depth-first traversal: a node's instance is emitted before its children's, and a node
        // reached through several parents is emitted once per path.
        foreach (int child in node.Children)
            Visit(child, world, outp);
    }

    /// <summary>An uploaded primitive plus the index of its material in <see cref="Materials"/>.</summary>
    public readonly struct UploadedPrimitive
    {
        public readonly Mesh Mesh;
        public readonly int MaterialIndex;

        public UploadedPrimitive(Mesh mesh, int materialIndex)
        {
            Mesh = mesh;
            MaterialIndex = materialIndex;
        }
    }

    /// <summary>
    /// Uploads every mesh primitive into a GPU <see cref="Mesh"/>. Returns one entry per
    /// source mesh, holding its uploaded primitives paired with their material index.
    /// Triangle lists use a 16-bit index buffer when the primitive fits.
    /// </summary>
    public IReadOnlyList<UploadedPrimitive>[] ToMeshes(IGraphicsDevice device)
    {
        var result = new IReadOnlyList<UploadedPrimitive>[Meshes.Count];
        // Counted under checked so an overflowing primitive total throws instead of producing a
        // bad list capacity.
        int totalPrimitives = 0;
        foreach (GltfMesh sourceMesh in Meshes)
            totalPrimitives = checked(totalPrimitives + sourceMesh.Primitives.Count);
        var createdMeshes = new List<Scene.Mesh>(totalPrimitives);

        try
        {
            for (int mi = 0; mi < Meshes.Count; ++mi)
            {
                GltfMesh gm = Meshes[mi];
                var prims = new List<UploadedPrimitive>(gm.Primitives.Count);
                foreach (GltfPrimitive gp in gm.Primitives)
                {
                    // Labels are the mesh name plus the primitive's position in that mesh, such as
                    // "Body#0" and "Body#1".
                    Scene.Mesh created = UploadPrimitive(device, gp, $"{gm.Name}#{prims.Count}");
                    createdMeshes.Add(created);
                    prims.Add(new UploadedPrimitive(created, gp.MaterialIndex));
                }
                result[mi] = prims;
            }
            return result;
        }
        catch
        {
            // Failure path: every mesh already uploaded is disposed, with its own errors
            // swallowed, before the original exception is rethrown.
            foreach (Scene.Mesh created in createdMeshes)
                try { created.Dispose(); } catch { }
            throw;
        }
    }

    private static Scene.Mesh UploadPrimitive(IGraphicsDevice device, GltfPrimitive prim, string label)
    {
        byte[] vertexBytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(prim.Vertices.AsSpan()).ToArray();
        // The index width is chosen by vertex count: more than 65535 vertices means indices may
        // need 32 bits, so the uint array is uploaded as it is.
        if (prim.Vertices.Length > 65535)
        {
            byte[] indexBytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(prim.Indices.AsSpan()).ToArray();
            var mesh = Mesh.Create(device, vertexBytes, prim.Vertices.Length, MeshPrimitives.VertexLayout,
                indexBytes, prim.Indices.Length, IndexFormat.Uint32, label);
            mesh.Bounds = prim.Bounds;
            return mesh;
        }
        else
        {
            // The 16-bit buffer is rounded up to an even count, so 3 indices become 4 ushorts (8
            // bytes); the count passed to Mesh.Create remains the real 3.
            var indices16 = new ushort[(prim.Indices.Length + 1) & ~1];
            for (int i = 0; i < prim.Indices.Length; ++i)
                indices16[i] = (ushort)prim.Indices[i];
            byte[] indexBytes = System.Runtime.InteropServices.MemoryMarshal.AsBytes(indices16.AsSpan()).ToArray();
            var mesh = Mesh.Create(device, vertexBytes, prim.Vertices.Length, MeshPrimitives.VertexLayout,
                indexBytes, prim.Indices.Length, IndexFormat.Uint16, label);
            mesh.Bounds = prim.Bounds;
            return mesh;
        }
    }
}
