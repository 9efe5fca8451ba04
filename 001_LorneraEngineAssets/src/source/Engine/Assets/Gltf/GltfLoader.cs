/*
 * Turns glTF bytes into a GltfModel in two stages. Parse locates the JSON (a GLB's JSON chunk or
 * the whole input), and the Reader constructor loads every buffer up front from the BIN chunk, a
 * data URI or the resolver. Read then walks the top-level arrays in dependency order, so each
 * index is range-checked against counts already built. Binary data passes through View,
 * CopyElements and ReadAccessor, which bounds-check each slice and return tightly packed elements
 * for ReadFloats and ToUInts to convert. Parse rewraps accessor and JSON errors as
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text.Json;
using Lornera.Engine.Core;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Assets.Gltf;

/// <summary>
/// Parses a glTF 2.0 document (.gltf JSON or a .glb container) into a <see cref="GltfModel"/>:
/// triangle-list primitives in the engine vertex layout (skinned ones also as
/// <see cref="SkinnedVertex"/>), morph targets, materials, textures and their encoded images,
/// the node tree, skins and node-indexed animation clips. Buffers and images come from the GLB
/// BIN chunk, base64 data URIs, or the caller's resolver for any other URI.
/// </summary>
public static class GltfLoader
{
    /// <summary>
    /// glTF primitive mode for triangle lists, and also the value assumed when a primitive omits
    /// mode.
    /// </summary>
    private const int TriangleMode = 4;

    /// <summary>
    /// Strict JSON: trailing commas, comments and nesting deeper than 64 levels all fail in
    /// JsonDocument.Parse.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 64,
    };

    /// <summary>
    /// Checks the container before any dependency is read: a GLB's chunk layout and its buffer
    /// declarations against the BIN chunk. Returns the GLB layout, or null for a JSON document.
    /// </summary>
    internal static GlbLayout? ValidateDocumentForPrefetch(byte[] bytes, bool isGlb)
    {
        GlbLayout? layout = GlbContainer.Inspect(bytes, isGlb);
        // A null layout means a JSON document, for which nothing further is checked here.
        if (layout is { } glb)
        {
            // The JSON chunk is parsed only to compare its buffer declarations with the BIN chunk,
            // and the document is disposed right after.
            try
            {
                using JsonDocument doc = JsonDocument.Parse(bytes.AsMemory(glb.JsonOffset, glb.JsonLength), JsonOptions);
                GlbContainer.ValidateBufferContract(doc.RootElement, glb, bytes);
            }
            catch (JsonException exception)
            {
                // Only JsonException is wrapped; an InvalidDataException from the contract check
                // passes through unchanged.
                throw new InvalidDataException("GLB JSON chunk is malformed.", exception);
            }
        }
        return layout;
    }

    /// <summary>Parses the document; <paramref name="resolveUri"/> supplies the bytes of each external buffer or image URI.</summary>
    public static GltfModel Parse(byte[] bytes, Func<string, byte[]> resolveUri)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentNullException.ThrowIfNull(resolveUri);
        try
        {
            // requireGlb: false lets plain JSON through with a null layout, so one path serves
            // both containers.
            GlbLayout? layout = GlbContainer.Inspect(bytes, requireGlb: false);
            ReadOnlyMemory<byte> json = layout is { } glb ? bytes.AsMemory(glb.JsonOffset, glb.JsonLength) : bytes;
            using JsonDocument doc = JsonDocument.Parse(json, JsonOptions);
            // The Reader constructor already loads the buffers, so a bad buffer fails before Read
            // starts.
            return new Reader(doc.RootElement, bytes, layout, resolveUri).Read();
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or
            KeyNotFoundException or FormatException or OverflowException or ArgumentException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("glTF document is malformed: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Holds the state of one parse (the JSON root, the loaded buffers and a byte tally); it is
    /// created per Parse call and read once.
    /// </summary>
    private sealed class Reader
    {
        private readonly JsonElement _root;
        private readonly Func<string, byte[]> _resolveUri;
        /// <summary>
        /// Indexed by glTF buffer number: buffers are added in declaration order, and View looks
        /// them up by a view's buffer field.
        /// </summary>
        private readonly List<ReadOnlyMemory<byte>> _buffers = new();
        private readonly long _inputBytes;
        /// <summary>
        /// Counts only bytes returned by the resolver; data URI payloads are not added. Read
        /// reports the input length plus this total.
        /// </summary>
        private long _resourceBytes;

        public Reader(JsonElement root, byte[] bytes, GlbLayout? layout, Func<string, byte[]> resolveUri)
        {
            _root = root;
            _resolveUri = resolveUri;
            _inputBytes = bytes.Length;
            // Any version starting with "2." passes: "2.0" loads and "1.0" throws
            // NotSupportedException. A missing asset or version property throws
            // KeyNotFoundException.
            string version = root.GetProperty("asset").GetProperty("version").GetString() ?? "";
            if (!version.StartsWith("2.", StringComparison.Ordinal))
                throw new NotSupportedException($"glTF version '{version}' is not supported; 2.x is required.");
            // binaryLength comes from the contract check and sizes the slice of the BIN-backed
            // buffer; it stays 0 for JSON.
            int binaryLength = layout is { } container ? GlbContainer.ValidateBufferContract(root, container, bytes) : 0;
            foreach (JsonElement buffer in Items(root, "buffers"))
            {
                int byteLength = buffer.GetProperty("byteLength").GetInt32();
                ReadOnlyMemory<byte> data;
                // A buffer with a uri always loads through LoadUri. Only the first buffer of a GLB
                // may omit uri and take the BIN chunk; any other uri-less buffer throws.
                if (buffer.TryGetProperty("uri", out JsonElement uri))
                    data = LoadUri(uri.GetString() ?? "", out _);
                else if (layout is { } glb && _buffers.Count == 0)
                    data = bytes.AsMemory(glb.BinaryOffset, binaryLength);
                else
                    throw new InvalidDataException("A glTF buffer without a uri needs the GLB BIN chunk.");
                // A longer source is accepted and only a shorter one fails; View later
                // bounds-checks against the actual data length, not byteLength.
                if (data.Length < byteLength)
                    throw new InvalidDataException($"glTF buffer {_buffers.Count} holds {data.Length} bytes but declares {byteLength}.");
                _buffers.Add(data);
            }
        }

        /// <summary>
        /// Materials come before meshes because ReadPrimitive checks material indices against
        /// model.Materials.Count. Meshes come before nodes, and nodes before skins, animations and
        /// roots, for the same reason.
        /// </summary>
        public GltfModel Read()
        {
            var model = new GltfModel();
            foreach (JsonElement image in Items(_root, "images"))
            {
                // The declared mimeType wins; a data URI's media type fills in only when none is
                // declared, and a resolved URI yields none.
                string mime = String(image, "mimeType") ?? "";
                byte[] data;
                if (image.TryGetProperty("uri", out JsonElement uri))
                {
                    data = LoadUri(uri.GetString() ?? "", out string dataMime);
                    if (mime.Length == 0) mime = dataMime;
                }
                else
                {
                    // A bufferView image is copied out so the model does not keep a slice of the
                    // input buffer.
                    data = View(image.GetProperty("bufferView").GetInt32()).ToArray();
                }
                model.Images.Add(new GltfImage { Data = data, MimeType = mime });
            }
            foreach (JsonElement texture in Items(_root, "textures"))
                model.Textures.Add(new GltfTexture { Source = Int(texture, "source", -1) });
            int materialIndex = 0;
            foreach (JsonElement material in Items(_root, "materials"))
                model.Materials.Add(ReadMaterial(material, materialIndex++));
            int meshIndex = 0;
            foreach (JsonElement mesh in Items(_root, "meshes"))
            {
                var gltfMesh = new GltfMesh { Name = String(mesh, "name") ?? $"mesh{meshIndex}" };
                foreach (JsonElement primitive in mesh.GetProperty("primitives").EnumerateArray())
                {
                    // Points and lines have no place in the triangle pipeline.
                    if (Int(primitive, "mode", TriangleMode) == TriangleMode)
                        gltfMesh.Primitives.Add(ReadPrimitive(primitive, model.Materials.Count));
                }
                // The mesh is added even when empty, so node mesh indices still line up with glTF
                // mesh indices.
                model.Meshes.Add(gltfMesh);
                meshIndex++;
            }
            // Skins are parsed after nodes, so the raw array length is what bounds node skin
            // indices.
            int skinCount = _root.TryGetProperty("skins", out JsonElement skins) ? skins.GetArrayLength() : 0;
            int nodeIndex = 0;
            foreach (JsonElement node in Items(_root, "nodes"))
                model.Nodes.Add(ReadNode(node, nodeIndex++, model.Meshes.Count, skinCount));
            // parents both proves the hierarchy is a forest and lets the root checks below tell
            // roots apart.
            int[] parents = ValidateNodeTree(model.Nodes);
            foreach (JsonElement skin in Items(_root, "skins"))
                model.Skins.Add(ReadSkin(skin, model.Nodes.Count));
            int animationIndex = 0;
            foreach (JsonElement animation in Items(_root, "animations"))
                model.Animations.Add(ReadAnimation(animation, animationIndex++, model.Nodes.Count));

            if (_root.TryGetProperty("scenes", out JsonElement scenes) && scenes.GetArrayLength() > 0)
            {
                // With scenes present, only the nodes of the default scene (scene, else 0) become
                // roots, and each of them must be parentless.
                foreach (JsonElement node in Items(scenes[Int(_root, "scene", 0)], "nodes"))
                {
                    int root = node.GetInt32();
                    if ((uint)root >= (uint)model.Nodes.Count || parents[root] >= 0)
                        throw new InvalidDataException($"glTF scene root {root} is not a root node.");
                    model.RootNodes.Add(root);
                }
            }
            else
            {
                // Without scenes, every parentless node is a root, in index order.
                for (int i = 0; i < parents.Length; ++i)
                    if (parents[i] < 0) model.RootNodes.Add(i);
            }
            model.SetParserResidentBytes(_inputBytes + _resourceBytes);
            return model;
        }

        private GltfMaterial ReadMaterial(JsonElement material, int index)
        {
            // Absent fields fall back to black emissive, cutoff 0.5, single-sided and OPAQUE; an
            // unknown alphaMode throws with the material index.
            var result = new GltfMaterial
            {
                Name = String(material, "name") ?? $"material{index}",
                EmissiveFactor = Vec3(material, "emissiveFactor", Vector3.Zero),
                AlphaCutoff = Float(material, "alphaCutoff", 0.5f),
                DoubleSided = material.TryGetProperty("doubleSided", out JsonElement doubleSided) && doubleSided.GetBoolean(),
                AlphaMode = (String(material, "alphaMode") ?? "OPAQUE") switch
                {
                    "OPAQUE" => GltfAlphaMode.Opaque,
                    "MASK" => GltfAlphaMode.Mask,
                    "BLEND" => GltfAlphaMode.Blend,
                    string other => throw new InvalidDataException($"glTF material {index} has unknown alphaMode '{other}'."),
                },
                NormalTexture = TextureIndex(material, "normalTexture"),
                EmissiveTexture = TextureIndex(material, "emissiveTexture"),
            };
            // The factors and the two PBR textures are assigned only when pbrMetallicRoughness
            // exists; otherwise GltfMaterial keeps its initial values.
            if (material.TryGetProperty("pbrMetallicRoughness", out JsonElement pbr))
            {
                // baseColorFactor must hold exactly four numbers, and an absent one means opaque
                // white; metallic and roughness default to 1.
                float[] baseColor = Floats(pbr, "baseColorFactor", 4) ?? [1f, 1f, 1f, 1f];
                result.BaseColorFactor = new Vector4(baseColor[0], baseColor[1], baseColor[2], baseColor[3]);
                result.MetallicFactor = Float(pbr, "metallicFactor", 1f);
                result.RoughnessFactor = Float(pbr, "roughnessFactor", 1f);
                result.BaseColorTexture = TextureIndex(pbr, "baseColorTexture");
                result.MetallicRoughnessTexture = TextureIndex(pbr, "metallicRoughnessTexture");
            }
            return result;
        }

        private GltfPrimitive ReadPrimitive(JsonElement primitive, int materialCount)
        {
            JsonElement attributes = primitive.GetProperty("attributes");
            // POSITION is required and fixes the vertex count: 24 floats give 8 vertices, and
            // every other attribute must match that count.
            float[] positions = ReadFloats(attributes.GetProperty("POSITION").GetInt32(), "VEC3");
            int count = positions.Length / 3;
            float[]? normals = Attribute(attributes, "NORMAL", "VEC3", count);
            float[]? uvs = Attribute(attributes, "TEXCOORD_0", "VEC2", count);
            uint[] indices;
            if (primitive.TryGetProperty("indices", out JsonElement indexAccessor))
            {
                indices = ReadIndices(indexAccessor.GetInt32());
            }
            else
            {
                // Non-indexed primitives get 0..count-1, so 6 vertices make two triangles while 4
                // vertices fail the whole-triangle check below.
                indices = new uint[count];
                for (int i = 0; i < count; ++i) indices[i] = (uint)i;
            }
            if (indices.Length == 0 || indices.Length % 3 != 0)
                throw new InvalidDataException("glTF triangle primitive must hold whole triangles.");
            foreach (uint index in indices)
                if (index >= (uint)count) throw new InvalidDataException($"glTF index {index} exceeds the vertex count {count}.");
            int material = Int(primitive, "material", -1);
            if (material < -1 || material >= materialCount)
                throw new InvalidDataException($"glTF primitive material {material} is out of range.");
            // Normals are computed only after every index is known to be below count, because
            // ComputeNormals uses the indices to address positions.
            normals ??= ComputeNormals(positions, indices);

            var vertices = new MeshVertex[count];
            // count is at least 1 here, since indices are non-empty and each is below count, so
            // the inverted start box is always replaced.
            Vector3 min = new(float.MaxValue), max = new(float.MinValue);
            for (int v = 0; v < count; ++v)
            {
                vertices[v] = new MeshVertex(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2],
                    normals[v * 3], normals[v * 3 + 1], normals[v * 3 + 2],
                    uvs?[v * 2] ?? 0f, uvs?[v * 2 + 1] ?? 0f);
                var position = new Vector3(positions[v * 3], positions[v * 3 + 1], positions[v * 3 + 2]);
                min = Vector3.Min(min, position);
                max = Vector3.Max(max, position);
            }
            var result = new GltfPrimitive { Vertices = vertices, Indices = indices, MaterialIndex = material, Bounds = new Aabb(min, max) };

            // Joints pass through ReadFloats, so byte or short joint indices arrive as floats.
            // Skinned vertices are built only when both JOINTS_0 and WEIGHTS_0 exist.
            float[]? joints = Attribute(attributes, "JOINTS_0", "VEC4", count);
            float[]? weights = Attribute(attributes, "WEIGHTS_0", "VEC4", count);
            if (joints is not null && weights is not null)
            {
                var skinned = new SkinnedVertex[count];
                for (int v = 0; v < count; ++v)
                {
                    ref readonly MeshVertex m = ref vertices[v];
                    skinned[v] = new SkinnedVertex
                    {
                        Px = m.Px, Py = m.Py, Pz = m.Pz, Nx = m.Nx, Ny = m.Ny, Nz = m.Nz, U = m.U, V = m.V,
                        J0 = joints[v * 4], J1 = joints[v * 4 + 1], J2 = joints[v * 4 + 2], J3 = joints[v * 4 + 3],
                        W0 = weights[v * 4], W1 = weights[v * 4 + 1], W2 = weights[v * 4 + 2], W3 = weights[v * 4 + 3],
                    };
                }
                result.SkinnedVertices = skinned;
            }

            // A target without POSITION gets full-length zero position deltas, and a missing
            // NORMAL leaves NormalDeltas null.
            foreach (JsonElement target in Items(primitive, "targets"))
            {
                result.MorphTargets.Add(new GltfMorphTarget
                {
                    PositionDeltas = ToVectors(Attribute(target, "POSITION", "VEC3", count) ?? new float[count * 3]),
                    NormalDeltas = Attribute(target, "NORMAL", "VEC3", count) is { } normalDeltas ? ToVectors(normalDeltas) : null,
                });
            }
            return result;
        }

        private static GltfNode ReadNode(JsonElement node, int index, int meshCount, int skinCount)
        {
            var result = new GltfNode
            {
                Name = String(node, "name") ?? $"node{index}",
                Mesh = Int(node, "mesh", -1),
                Skin = Int(node, "skin", -1),
            };
            // -1 means none for both fields; any other value must index the meshes or the raw
            // skins array.
            if (result.Mesh < -1 || result.Mesh >= meshCount || result.Skin < -1 || result.Skin >= skinCount)
                throw new InvalidDataException($"glTF node {index} references a mesh or skin out of range.");
            if (Floats(node, "matrix", 16) is { } m)
            {
                // Column-major in glTF, which is exactly the row-vector matrix read in order.
                var matrix = new Matrix4x4(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7],
                    m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
                // Only a matrix that Decompose can split into scale, rotation and translation is
                // accepted, because the node stores TRS alone.
                if (!Matrix4x4.Decompose(matrix, out Vector3 scale, out Quaternion rotation, out Vector3 translation))
                    throw new InvalidDataException($"glTF node {index} matrix is not a TRS transform.");
                result.Scale = scale;
                result.Rotation = rotation;
                result.Translation = translation;
            }
            else
            {
                result.Translation = Vec3(node, "translation", Vector3.Zero);
                // The defaults give identity: zero translation, quaternion (0, 0, 0, 1) and unit
                // scale.
                float[] rotation = Floats(node, "rotation", 4) ?? [0f, 0f, 0f, 1f];
                result.Rotation = new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]);
                result.Scale = Vec3(node, "scale", Vector3.One);
            }
            // Children are stored unchecked here; ValidateNodeTree checks them once every node
            // exists.
            foreach (JsonElement child in Items(node, "children"))
                result.Children.Add(child.GetInt32());
            return result;
        }

        /// <summary>Each node has at most one parent and every node hangs off a root: the node graph is a forest.</summary>
        private static int[] ValidateNodeTree(List<GltfNode> nodes)
        {
            var parents = new int[nodes.Count];
            Array.Fill(parents, -1);
            for (int parent = 0; parent < nodes.Count; ++parent)
            {
                foreach (int child in nodes[parent].Children)
                {
                    if ((uint)child >= (uint)nodes.Count)
                        throw new InvalidDataException($"glTF node {parent} references child {child} outside the node table.");
                    // A node listed twice, by the same parent or by two parents, fails here, so no
                    // child list holds duplicates.
                    if (parents[child] >= 0)
                        throw new InvalidDataException($"glTF node {child} has multiple parents.");
                    parents[child] = parent;
                }
            }
            var reached = new bool[nodes.Count];
            var stack = new Stack<int>();
            // The walk starts from every parentless node. Each node has at most one parent, so no
            // cycle can be reached from a root and the stack always drains.
            for (int i = 0; i < nodes.Count; ++i)
                if (parents[i] < 0) stack.Push(i);
            while (stack.Count > 0)
            {
                int node = stack.Pop();
                reached[node] = true;
                foreach (int child in nodes[node].Children) stack.Push(child);
            }
            // A node on a cycle always has a parent, so it is never pushed and stays unreached.
            // For 0→1→0 neither node is pushed and IndexOf reports 0, the first unreached index,
            // which may also be a node hanging below a cycle.
            int cyclic = Array.IndexOf(reached, false);
            if (cyclic >= 0)
                throw new InvalidDataException($"glTF node hierarchy contains a cycle through node {cyclic}.");
            return parents;
        }

        private GltfSkin ReadSkin(JsonElement skin, int nodeCount)
        {
            var joints = new List<int>();
            foreach (JsonElement joint in skin.GetProperty("joints").EnumerateArray())
            {
                int node = joint.GetInt32();
                if ((uint)node >= (uint)nodeCount)
                    throw new InvalidDataException($"glTF skin joint {node} is outside the node table.");
                joints.Add(node);
            }
            // Without inverseBindMatrices the array stays empty; its length is not compared with
            // the joint count here.
            var inverseBinds = Array.Empty<Matrix4x4>();
            if (skin.TryGetProperty("inverseBindMatrices", out JsonElement accessor))
            {
                float[] m = ReadFloats(accessor.GetInt32(), "MAT4");
                // Sixteen floats per matrix, passed in stored order just like node matrices.
                inverseBinds = new Matrix4x4[m.Length / 16];
                for (int i = 0; i < inverseBinds.Length; ++i)
                {
                    int o = i * 16;
                    inverseBinds[i] = new Matrix4x4(m[o], m[o + 1], m[o + 2], m[o + 3], m[o + 4], m[o + 5], m[o + 6], m[o + 7],
                        m[o + 8], m[o + 9], m[o + 10], m[o + 11], m[o + 12], m[o + 13], m[o + 14], m[o + 15]);
                }
            }
            return new GltfSkin { Name = String(skin, "name") ?? "", Joints = joints.ToArray(), InverseBindMatrices = inverseBinds };
        }

        /// <summary>A clip whose channels address glTF node indices (<see cref="GltfModel"/> remaps them to joints). Morph-weight channels are not carried.</summary>
        private AnimationClip ReadAnimation(JsonElement animation, int index, int nodeCount)
        {
            var clip = new AnimationClip(String(animation, "name") ?? $"animation{index}");
            JsonElement samplers = animation.GetProperty("samplers");
            foreach (JsonElement channel in animation.GetProperty("channels").EnumerateArray())
            {
                JsonElement target = channel.GetProperty("target");
                string path = target.GetProperty("path").GetString() ?? "";
                // Channels without a target node and morph-weight channels are skipped instead of
                // failing.
                if (!target.TryGetProperty("node", out JsonElement nodeElement) || path == "weights")
                    continue;
                int node = nodeElement.GetInt32();
                if ((uint)node >= (uint)nodeCount)
                    throw new InvalidDataException($"glTF animation channel targets node {node} outside the node table.");
                // The sampler index selects from this animation's own samplers array.
                JsonElement sampler = samplers[channel.GetProperty("sampler").GetInt32()];
                float[] times = ReadFloats(sampler.GetProperty("input").GetInt32(), "SCALAR");
                InterpolationMode mode = (String(sampler, "interpolation") ?? "LINEAR") switch
                {
                    "LINEAR" => InterpolationMode.Linear,
                    "STEP" => InterpolationMode.Step,
                    "CUBICSPLINE" => InterpolationMode.CubicSpline,
                    string other => throw new InvalidDataException($"glTF sampler interpolation '{other}' is unknown."),
                };
                int output = sampler.GetProperty("output").GetInt32();
                switch (path)
                {
                    case "translation":
                    case "scale":
                        // Translation and scale share Vector3Track, and only the AnimationPath
                        // differs.
                        clip.AddChannel(new AnimationChannel(node, new Vector3Track(times, ToVectors(ReadFloats(output, "VEC3")), mode),
                            path == "translation" ? AnimationPath.Translation : AnimationPath.Scale));
                        break;
                    case "rotation":
                        float[] q = ReadFloats(output, "VEC4");
                        // Four floats per key, in x, y, z, w order, matching Quaternion's
                        // constructor.
                        var rotations = new Quaternion[q.Length / 4];
                        for (int i = 0; i < rotations.Length; ++i)
                            rotations[i] = new Quaternion(q[i * 4], q[i * 4 + 1], q[i * 4 + 2], q[i * 4 + 3]);
                        clip.AddChannel(new AnimationChannel(node, new QuaternionTrack(times, rotations, mode)));
                        break;
                    default:
                        throw new InvalidDataException($"glTF animation path '{path}' is unknown.");
                }
            }
            return clip;
        }

        private byte[] LoadUri(string uri, out string mimeType)
        {
            mimeType = "";
            if (uri.StartsWith("data:", StringComparison.Ordinal))
            {
                int comma = uri.IndexOf(',');
                // Only base64 data URIs are accepted: the header before the first comma must end
                // with ";base64".
                if (comma < 0 || !uri.AsSpan(0, comma).EndsWith(";base64", StringComparison.Ordinal))
                    throw new InvalidDataException("glTF data URIs must be base64 encoded.");
                // This strips "data:" and ";base64": for "data:image/png;base64,..." the comma
                // sits at 21, so the range 5..14 gives "image/png".
                mimeType = uri[5..(comma - 7)];
                // Malformed base64 raises FormatException, which Parse wraps.
                return Convert.FromBase64String(uri[(comma + 1)..]);
            }
            // A null from the resolver fails with the URI named; otherwise its length is added to
            // the resident tally.
            byte[] data = _resolveUri(uri) ?? throw new InvalidDataException("Unresolved glTF resource: " + uri);
            _resourceBytes += data.Length;
            return data;
        }

        private ReadOnlyMemory<byte> View(int viewIndex)
        {
            JsonElement view = _root.GetProperty("bufferViews")[viewIndex];
            ReadOnlyMemory<byte> buffer = _buffers[view.GetProperty("buffer").GetInt32()];
            int offset = Int(view, "byteOffset", 0);
            int length = view.GetProperty("byteLength").GetInt32();
            // The check is done in long so offset plus length cannot wrap; offset 100 with length
            // 50 in a 120-byte buffer fails.
            if (offset < 0 || length < 0 || (long)offset + length > buffer.Length)
                throw new InvalidDataException($"glTF bufferView {viewIndex} lies outside its buffer.");
            return buffer.Slice(offset, length);
        }

        /// <summary>Copies <paramref name="count"/> elements out of a (possibly strided) buffer view, tightly packed.</summary>
        private void CopyElements(JsonElement owner, int elementSize, int count, Span<byte> destination)
        {
            int viewIndex = owner.GetProperty("bufferView").GetInt32();
            ReadOnlySpan<byte> view = View(viewIndex).Span;
            // The accessor's byteOffset is relative to the view, not to the buffer.
            int offset = Int(owner, "byteOffset", 0);
            int stride = Int(_root.GetProperty("bufferViews")[viewIndex], "byteStride", 0);
            // A stride of 0 or an absent stride means the elements are tightly packed.
            if (stride == 0) stride = elementSize;
            // The last element starts at offset + stride × (count − 1): three 12-byte elements at
            // stride 32 need 76 bytes. A stride below elementSize would overlap elements and is
            // rejected.
            if (offset < 0 || stride < elementSize || (long)offset + (long)stride * (count - 1) + elementSize > view.Length)
                throw new InvalidDataException($"glTF accessor data exceeds bufferView {viewIndex}.");
            // Elements are copied one by one so the destination is packed whatever the stride.
            for (int i = 0; i < count; ++i)
                view.Slice(offset + i * stride, elementSize).CopyTo(destination.Slice(i * elementSize, elementSize));
        }

        /// <summary>An accessor's elements tightly packed, with any sparse substitution applied.</summary>
        private byte[] ReadAccessor(int index, string? expectedType, out int componentType, out bool normalized)
        {
            JsonElement accessor = _root.GetProperty("accessors")[index];
            componentType = accessor.GetProperty("componentType").GetInt32();
            string type = accessor.GetProperty("type").GetString() ?? "";
            if (expectedType is not null && type != expectedType)
                throw new InvalidDataException($"glTF accessor {index} is {type}; {expectedType} was expected.");
            int components = type switch
            {
                "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT2" => 4, "MAT3" => 9, "MAT4" => 16,
                _ => throw new InvalidDataException($"glTF accessor {index} type '{type}' is unknown."),
            };
            // Bytes per element are the component size times the component count; a float VEC3 is
            // 12 bytes.
            int elementSize = ComponentSize(componentType) * components;
            int count = accessor.GetProperty("count").GetInt32();
            if (count < 1) throw new InvalidDataException($"glTF accessor {index} count must be positive.");
            normalized = accessor.TryGetProperty("normalized", out JsonElement flag) && flag.GetBoolean();
            // checked turns an oversized count into OverflowException, which Parse reports as
            // malformed.
            var packed = new byte[checked(count * elementSize)];
            // Without a bufferView the accessor stays all zeros, which sparse values may then
            // overwrite.
            if (accessor.TryGetProperty("bufferView", out _))
                CopyElements(accessor, elementSize, count, packed);
            if (accessor.TryGetProperty("sparse", out JsonElement sparse))
            {
                int sparseCount = sparse.GetProperty("count").GetInt32();
                JsonElement sparseIndices = sparse.GetProperty("indices");
                int indexType = sparseIndices.GetProperty("componentType").GetInt32();
                var indexBytes = new byte[checked(sparseCount * ComponentSize(indexType))];
                var values = new byte[checked(sparseCount * elementSize)];
                CopyElements(sparseIndices, ComponentSize(indexType), sparseCount, indexBytes);
                CopyElements(sparse.GetProperty("values"), elementSize, sparseCount, values);
                // ToUInts accepts only unsigned index types.
                uint[] targets = ToUInts(indexBytes, indexType);
                for (int i = 0; i < sparseCount; ++i)
                {
                    if (targets[i] >= (uint)count) throw new InvalidDataException($"glTF accessor {index} sparse index is out of range.");
                    // Each sparse value replaces the whole element at its target, so for a
                    // repeated target the last value wins.
                    values.AsSpan(i * elementSize, elementSize).CopyTo(packed.AsSpan((int)targets[i] * elementSize));
                }
            }
            return packed;
        }

        private float[] ReadFloats(int accessor, string expectedType)
        {
            byte[] packed = ReadAccessor(accessor, expectedType, out int componentType, out bool normalized);
            // One float per component: the packed length divided by the component size.
            var result = new float[packed.Length / ComponentSize(componentType)];
            for (int i = 0; i < result.Length; ++i)
            {
                // Float components are read directly. Normalised signed types divide by the
                // positive maximum and clamp at -1 (a byte of -128 gives -1, not -1.008), and
                // normalised unsigned types map to 0..1. Unnormalised integers keep their value,
                // and the remaining type is read as a 32-bit unsigned integer.
                result[i] = componentType switch
                {
                    5126 => BinaryPrimitives.ReadSingleLittleEndian(packed.AsSpan(i * 4)),
                    5120 => normalized ? MathF.Max((sbyte)packed[i] / 127f, -1f) : (sbyte)packed[i],
                    5121 => normalized ? packed[i] / 255f : packed[i],
                    5122 => normalized ? MathF.Max(BinaryPrimitives.ReadInt16LittleEndian(packed.AsSpan(i * 2)) / 32767f, -1f)
                                       : BinaryPrimitives.ReadInt16LittleEndian(packed.AsSpan(i * 2)),
                    5123 => normalized ? BinaryPrimitives.ReadUInt16LittleEndian(packed.AsSpan(i * 2)) / 65535f
                                       : BinaryPrimitives.ReadUInt16LittleEndian(packed.AsSpan(i * 2)),
                    _ => BinaryPrimitives.ReadUInt32LittleEndian(packed.AsSpan(i * 4)),
                };
                // Every result must be finite; only float components can produce NaN or infinity.
                if (!float.IsFinite(result[i]))
                    throw new InvalidDataException($"glTF accessor {accessor} holds a non-finite value.");
            }
            return result;
        }

        private uint[] ReadIndices(int accessor)
        {
            byte[] packed = ReadAccessor(accessor, "SCALAR", out int componentType, out _);
            return ToUInts(packed, componentType);
        }

        private static uint[] ToUInts(byte[] packed, int componentType)
        {
            // ComponentSize has already thrown for unknown types, so the switch below rejects only
            // the signed ones.
            var result = new uint[packed.Length / ComponentSize(componentType)];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = componentType switch
                {
                    5121 => packed[i],
                    5123 => BinaryPrimitives.ReadUInt16LittleEndian(packed.AsSpan(i * 2)),
                    5125 => BinaryPrimitives.ReadUInt32LittleEndian(packed.AsSpan(i * 4)),
                    _ => throw new InvalidDataException($"glTF index component type {componentType} is not unsigned."),
                };
            }
            return result;
        }

        private float[]? Attribute(JsonElement attributes, string name, string type, int vertexCount)
        {
            if (!attributes.TryGetProperty(name, out JsonElement accessor)) return null;
            float[] values = ReadFloats(accessor.GetInt32(), type);
            // Expected length is vertexCount times the width; any type other than VEC2 or VEC3
            // counts as 4 wide.
            if (values.Length != vertexCount * (type == "VEC2" ? 2 : type == "VEC3" ? 3 : 4))
                throw new InvalidDataException($"glTF attribute {name} count differs from POSITION.");
            return values;
        }

        private static int ComponentSize(int componentType) => componentType switch
        {
            5120 or 5121 => 1,
            5122 or 5123 => 2,
            5125 or 5126 => 4,
            _ => throw new InvalidDataException($"glTF component type {componentType} is unknown."),
        };

        /// <summary>Area-weighted vertex normals for a primitive that declares none.</summary>
        private static float[] ComputeNormals(float[] positions, uint[] indices)
        {
            var sums = new Vector3[positions.Length / 3];
            // A cross product's length is twice its triangle's area, so summing the raw face
            // vectors weights larger triangles more; the winding sets the direction.
            for (int t = 0; t + 2 < indices.Length; t += 3)
            {
                Vector3 a = At(positions, indices[t]), b = At(positions, indices[t + 1]), c = At(positions, indices[t + 2]);
                Vector3 face = Vector3.Cross(b - a, c - a);
                sums[indices[t]] += face;
                sums[indices[t + 1]] += face;
                sums[indices[t + 2]] += face;
            }
            var normals = new float[positions.Length];
            for (int v = 0; v < sums.Length; ++v)
            {
                // A vertex no triangle touches, or whose face vectors cancel, gets +Y instead of
                // the NaN that normalising zero would give.
                Vector3 n = sums[v].LengthSquared() > 0f ? Vector3.Normalize(sums[v]) : Vector3.UnitY;
                normals[v * 3] = n.X;
                normals[v * 3 + 1] = n.Y;
                normals[v * 3 + 2] = n.Z;
            }
            return normals;
        }

        private static Vector3 At(float[] xyz, uint index) => new(xyz[index * 3], xyz[index * 3 + 1], xyz[index * 3 + 2]);

        private static Vector3[] ToVectors(float[] xyz)
        {
            var result = new Vector3[xyz.Length / 3];
            for (int i = 0; i < result.Length; ++i) result[i] = At(xyz, (uint)i);
            return result;
        }

        /// <summary>
        /// Absent arrays enumerate as empty, so optional sections need no separate check.
        /// </summary>
        private static IEnumerable<JsonElement> Items(JsonElement owner, string name) =>
            owner.TryGetProperty(name, out JsonElement array) ? array.EnumerateArray() : Enumerable.Empty<JsonElement>();

        /// <summary>
        /// -1 when the texture info is absent; when it is present, its index is required.
        /// </summary>
        private static int TextureIndex(JsonElement owner, string name) =>
            owner.TryGetProperty(name, out JsonElement info) ? info.GetProperty("index").GetInt32() : -1;

        private static string? String(JsonElement owner, string name) =>
            owner.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;

        private static int Int(JsonElement owner, string name, int fallback) =>
            owner.TryGetProperty(name, out JsonElement value) ? value.GetInt32() : fallback;

        private static float Float(JsonElement owner, string name, float fallback) =>
            owner.TryGetProperty(name, out JsonElement value) ? value.GetSingle() : fallback;

        private static Vector3 Vec3(JsonElement owner, string name, Vector3 fallback) =>
            Floats(owner, name, 3) is { } v ? new Vector3(v[0], v[1], v[2]) : fallback;

        private static float[]? Floats(JsonElement owner, string name, int length)
        {
            if (!owner.TryGetProperty(name, out JsonElement array)) return null;
            // A present array of the wrong length throws instead of falling back, so a rotation
            // with three numbers fails.
            if (array.GetArrayLength() != length)
                throw new InvalidDataException($"glTF '{name}' must hold {length} numbers.");
            var values = new float[length];
            for (int i = 0; i < length; ++i) values[i] = array[i].GetSingle();
            return values;
        }
    }
}
