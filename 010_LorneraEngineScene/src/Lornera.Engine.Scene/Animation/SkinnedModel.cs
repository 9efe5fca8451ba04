/*
 * Holds rigged geometry on the GPU and poses it for skinning. SkinnedMesh.Create packs
 * SkinnedVertex arrays and 32-bit indices into device buffers and records bind-pose bounds.
 * SkinnedModel groups those meshes, one material index per mesh, with a Skeleton and its clips. A
 * caller builds a Pose and a palette once with CreatePose and CreatePalette, then each frame calls
 * SamplePalette: it resets the pose to bind, lets the clip overwrite the channels it drives, and
 * turns the result into world-space skinning matrices for the renderer.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>Skinned vertex, 64 bytes: position, normal, uv, four joint indices (as floats) and four weights — the SKINNED PBR shader's inputs at locations 0..4.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct SkinnedVertex
{
    /// <summary>
    /// Sixteen floats in declaration order. Sequential layout keeps them at the byte offsets used
    /// by Layout: position 0, normal 12, uv 24, joints 32, weights 48, for a 64-byte stride.
    /// </summary>
    public float Px, Py, Pz;
    public float Nx, Ny, Nz;
    public float U, V;
    public float J0, J1, J2, J3;
    public float W0, W1, W2, W3;

    /// <summary>
    /// Builds a new layout object on each access. Attribute locations 0..4 must line up with the
    /// fields above, so reordering or resizing a field means changing the offsets here too.
    /// </summary>
    public static VertexBufferLayout Layout => new(64, new[]
    {
        new VertexAttribute(0, VertexFormat.Float32x3, 0),
        new VertexAttribute(1, VertexFormat.Float32x3, 12),
        new VertexAttribute(2, VertexFormat.Float32x2, 24),
        new VertexAttribute(3, VertexFormat.Float32x4, 32),
        new VertexAttribute(4, VertexFormat.Float32x4, 48),
    });
}

/// <summary>A GPU skinned primitive: vertex/index buffers plus the joint count its palette must cover.</summary>
public sealed class SkinnedMesh : IDisposable
{
    readonly IGraphicsDevice _device;
    bool _disposed;

    SkinnedMesh(IGraphicsDevice device, BufferId vb, BufferId ib, int vertexCount, int indexCount, IndexFormat format, int jointCount, string? name, Aabb bounds)
    {
        _device = device;
        VertexBuffer = vb;
        IndexBuffer = ib;
        VertexCount = vertexCount;
        IndexCount = indexCount;
        IndexFormat = format;
        JointCount = jointCount;
        Name = name ?? "";
        Bounds = bounds;
    }

    public BufferId VertexBuffer { get; }
    public BufferId IndexBuffer { get; }
    public int VertexCount { get; }
    public int IndexCount { get; }
    public IndexFormat IndexFormat { get; }
    public int JointCount { get; }
    public string Name { get; }
    /// <summary>Bind-pose bounds.</summary>
    public Aabb Bounds { get; }

    public static SkinnedMesh Create(IGraphicsDevice device, SkinnedVertex[] vertices, uint[] indices, int jointCount, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(vertices);
        ArgumentNullException.ThrowIfNull(indices);
        if (vertices.Length == 0 || indices.Length == 0) throw new ArgumentException("A skinned mesh needs vertices and indices.");
        if (jointCount <= 0) throw new ArgumentOutOfRangeException(nameof(jointCount));
        // Bounds start inverted and are widened by every vertex position. The non-empty check
        // above guarantees min and max end up as a real box.
        Vector3 min = new(float.MaxValue), max = new(float.MinValue);
        foreach (ref readonly SkinnedVertex v in vertices.AsSpan())
        {
            min = Vector3.Min(min, new Vector3(v.Px, v.Py, v.Pz));
            max = Vector3.Max(max, new Vector3(v.Px, v.Py, v.Pz));
        }
        // Both arrays are copied as raw bytes, so the GPU buffers hold exactly the struct layout
        // and uint indices; the format is always Uint32.
        byte[] vb = MemoryMarshal.AsBytes(vertices.AsSpan()).ToArray();
        byte[] ib = MemoryMarshal.AsBytes(indices.AsSpan()).ToArray();
        // A null name still concatenates, giving the label ".skin.vb".
        BufferId vbo = device.CreateBuffer(new BufferDesc(BufferUsage.Vertex | BufferUsage.CopyDst, vb.Length, vb, name + ".skin.vb"));
        BufferId ibo;
        // If the index buffer cannot be created, the vertex buffer made just before is destroyed
        // before the exception propagates, so a failed Create leaves no buffer behind.
        try { ibo = device.CreateBuffer(new BufferDesc(BufferUsage.Index | BufferUsage.CopyDst, ib.Length, ib, name + ".skin.ib")); }
        catch { device.DestroyBuffer(vbo); throw; }
        return new SkinnedMesh(device, vbo, ibo, vertices.Length, indices.Length, IndexFormat.Uint32, jointCount, name, new Aabb(min, max));
    }

    public void Dispose()
    {
        // The flag makes Dispose repeatable; each buffer is destroyed at most once.
        if (_disposed) return;
        _disposed = true;
        _device.DestroyBuffer(VertexBuffer);
        _device.DestroyBuffer(IndexBuffer);
    }
}

/// <summary>A rigged model: skinned primitives (with their material indices), the shared skeleton and its clips.</summary>
public sealed class SkinnedModel
{
    readonly List<AnimationClip> _clips;

    public SkinnedModel(SkinnedMesh[] meshes, int[] materialIndices, Skeleton skeleton, List<AnimationClip> clips)
    {
        Meshes = meshes ?? throw new ArgumentNullException(nameof(meshes));
        MaterialIndices = materialIndices ?? throw new ArgumentNullException(nameof(materialIndices));
        if (meshes.Length != materialIndices.Length) throw new ArgumentException("One material index per mesh is required.");
        Skeleton = skeleton ?? throw new ArgumentNullException(nameof(skeleton));
        // The list is kept by reference, not copied, so later changes the caller makes to it show
        // up in Clips and FindClip. A null list becomes an empty one.
        _clips = clips ?? new List<AnimationClip>();
    }

    public SkinnedMesh[] Meshes { get; }
    public int[] MaterialIndices { get; }
    public Skeleton Skeleton { get; }
    public IReadOnlyList<AnimationClip> Clips => _clips;
    public int JointCount => Skeleton.JointCount;

    /// <summary>Clip by exact name, then case-insensitively; null when absent.</summary>
    public AnimationClip? FindClip(string name)
    {
        // Two passes so an exact match always beats a case-insensitive one: with clips "walk" and
        // "Walk", asking for "Walk" returns "Walk" even when "walk" comes first.
        foreach (var c in _clips) if (c.Name == name) return c;
        foreach (var c in _clips) if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c;
        return null;
    }

    public Pose CreatePose() => Skeleton.CreateBindPose();

    public Matrix4x4[] CreatePalette()
    {
        var palette = new Matrix4x4[JointCount];
        // Identity entries leave vertices unmoved until a palette is sampled into the array.
        Array.Fill(palette, Matrix4x4.Identity);
        return palette;
    }

    /// <summary>Pose the skeleton at <paramref name="normalizedTime"/> (0..1 phase of <paramref name="clip"/>; bind pose when null) and write model-space joint matrices.</summary>
    public void SampleGlobals(AnimationClip? clip, float normalizedTime, Pose pose, Matrix4x4[] globals)
    {
        SamplePose(clip, normalizedTime, pose);
        Skeleton.ComputeGlobalTransforms(pose, globals);
    }

    /// <summary>As <see cref="SampleGlobals"/>, then fill <paramref name="palette"/> with InverseBind × Global × <paramref name="world"/>: the world-space skinning matrices the renderer uploads as is.</summary>
    public void SamplePalette(AnimationClip? clip, float normalizedTime, Pose pose, Matrix4x4[] palette, Matrix4x4[] scratch, ref Matrix4x4 world)
    {
        SamplePose(clip, normalizedTime, pose);
        Skeleton.ComputeSkinningMatrices(pose, palette, scratch);
        // Row-vector multiply appends the world transform, so each entry becomes InverseBind ×
        // Global × world. The bound on both lengths stops a longer palette from being touched past
        // JointCount.
        for (int i = 0; i < palette.Length && i < JointCount; i++) palette[i] *= world;
    }

    void SamplePose(AnimationClip? clip, float normalizedTime, Pose pose)
    {
        // Every joint is reset to its bind local transform first, so channels the clip does not
        // drive get bind values instead of whatever the previous sample left. A null clip leaves
        // the pose at bind. The pose needs at least JointCount joints.
        for (int i = 0; i < JointCount; i++) pose.Joints[i] = Skeleton.Joints[i].LocalBind;
        clip?.SampleNormalized(normalizedTime, pose);
    }
}
