using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// An indexed GPU mesh: vertex and index buffers, their counts and layout, and local-space
/// <see cref="Bounds"/> for culling. A record, so a caller can restate the bounds with
/// <c>mesh with { Bounds = … }</c>; copies share the same buffers.
/// </summary>
public sealed record Mesh : IDisposable
{
    private readonly IGraphicsDevice _device;
    private bool _disposed;

    private Mesh(IGraphicsDevice device) => _device = device;

    public BufferId VertexBuffer { get; private init; }
    public BufferId IndexBuffer { get; private init; }
    public int VertexCount { get; private init; }
    public int IndexCount { get; private init; }
    public IndexFormat IndexFormat { get; private init; }
    public VertexBufferLayout Layout { get; private init; }
    public string Label { get; private init; } = "";
    /// <summary>Local-space bounds; an empty (default) box means unknown and is never culled.</summary>
    public Aabb Bounds { get; set; }

    /// <summary>Upload vertex and index bytes (index data is padded to the 4-byte copy alignment).</summary>
    public static Mesh Create(IGraphicsDevice device, ReadOnlySpan<byte> vertexData, int vertexCount, VertexBufferLayout layout,
        ReadOnlySpan<byte> indexData, int indexCount, IndexFormat indexFormat, string? label = null)
    {
        ArgumentNullException.ThrowIfNull(device);
        int indexSize = indexFormat == IndexFormat.Uint16 ? 2 : 4;
        if (vertexCount <= 0 || vertexData.Length < (long)vertexCount * layout.StrideBytes)
            throw new ArgumentException("Vertex data is shorter than vertexCount × stride.", nameof(vertexData));
        if (indexCount <= 0 || indexData.Length < (long)indexCount * indexSize)
            throw new ArgumentException("Index data is shorter than indexCount × index size.", nameof(indexData));
        label ??= "mesh";
        byte[] vb = vertexData.ToArray();
        byte[] ib = new byte[(indexCount * indexSize + 3) & ~3];
        indexData[..(indexCount * indexSize)].CopyTo(ib);
        BufferId vbo = device.CreateBuffer(new BufferDesc(BufferUsage.Vertex | BufferUsage.CopyDst, vb.Length, vb, label + ".vb"));
        BufferId ibo;
        try { ibo = device.CreateBuffer(new BufferDesc(BufferUsage.Index | BufferUsage.CopyDst, ib.Length, ib, label + ".ib")); }
        catch { device.DestroyBuffer(vbo); throw; }
        return new Mesh(device)
        {
            VertexBuffer = vbo,
            IndexBuffer = ibo,
            VertexCount = vertexCount,
            IndexCount = indexCount,
            IndexFormat = indexFormat,
            Layout = layout,
            Label = label,
        };
    }

    /// <summary>Release the GPU buffers (once per copy; copies made with <c>with</c> share them).</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _device.DestroyBuffer(VertexBuffer);
        _device.DestroyBuffer(IndexBuffer);
    }
}
