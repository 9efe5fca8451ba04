/*
 * Collects 2D quads each frame and records them as indexed draws. The constructor builds the
 * shader, pipeline, sampler, camera uniform and one shared index buffer with a fixed pattern for
 * every quad. Begin stores the recorder and matrix and clears the queue. Draw and DrawQuad add
 * four vertices each and either extend the last segment or start a new one. CaptureStatic moves
 * queued quads into their own vertex buffer and restores the queue, and DrawStatic adds a segment
 * that reads from that buffer. End uploads the camera and vertices, then draws each segment into
 * the render pass the caller has open.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Shaders;

namespace Lornera.Engine.Scene;

/// <summary>One sprite corner as <c>BuiltinShaders.SpriteWgsl</c> reads it: position, uv, colour (32 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SpriteVertex
{
    public Vector2 Position;
    public Vector2 Uv;
    public Vector4 Color;
}

/// <summary>
/// Batches textured quads for every 2D draw path (sprites, particles, text, tiles). Between
/// <see cref="Begin"/> and <see cref="End"/>, <see cref="Draw"/> queues quads; consecutive quads with one
/// texture share a draw call. <see cref="End"/> uploads the frame's vertices and records the draws into the
/// render pass the caller has open on the recorder.
/// </summary>
public sealed class SpriteBatcher : IDisposable
{
    /// <summary>Quads per indexed draw (4 vertices each: the 16-bit index range).</summary>
    public const int MaxSpritesPerDraw = 16384;

    /// <summary>
    /// The offsets 0, 8 and 16 and the stride of 32 must match the fields of SpriteVertex; if one
    /// changes, change the other.
    /// </summary>
    private static readonly VertexBufferLayout Layout = new(32, new[]
    {
        new VertexAttribute(0, VertexFormat.Float32x2, 0),
        new VertexAttribute(1, VertexFormat.Float32x2, 8),
        new VertexAttribute(2, VertexFormat.Float32x4, 16),
    });

    private readonly IGraphicsDevice _device;
    private readonly ShaderId _shader;
    private readonly BindGroupLayoutId _layout;
    private readonly PipelineId _pipeline;
    private readonly SamplerId _sampler;
    private readonly BufferId _camera;
    private readonly BufferId _indices;
    /// <summary>
    /// One bind group per texture, made on first use by BindGroupFor and destroyed in Dispose.
    /// </summary>
    private readonly Dictionary<TextureId, BindGroupId> _bindGroups = new();
    private readonly List<SpriteVertex> _vertices = new();
    /// <summary>
    /// First is a quad index into the buffer the segment reads: the frame's vertex buffer when
    /// Static is null, otherwise the static batch's own buffer.
    /// </summary>
    private readonly List<(TextureId Texture, int First, int Count, StaticSpriteBatch? Static)> _segments = new();
    /// <summary>
    /// Static batches created by CaptureStatic, kept so Dispose can release them.
    /// </summary>
    private readonly HashSet<StaticSpriteBatch> _static = new();
    private BufferId _vertexBuffer;
    /// <summary>
    /// Counted in vertices, not bytes.
    /// </summary>
    private int _vertexCapacity;
    private FrameRecorder? _recorder;
    private Matrix4x4 _viewProjection;
    private bool _disposed;

    public SpriteBatcher(IGraphicsDevice device, TextureFormat colorFormat = TextureFormat.Undefined, bool pointFiltering = false)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // Undefined falls back to the device's preferred surface format.
        if (colorFormat == TextureFormat.Undefined) colorFormat = device.Capabilities.PreferredSurfaceFormat;
        string source = new ShaderPreprocessor(new ShaderChunkRegistry(), ShaderLanguage.Wgsl).Process(BuiltinShaders.SpriteWgsl, new HashSet<string>());
        _shader = device.CreateShaderModule(new ShaderModuleDesc(ShaderStage.Vertex | ShaderStage.Fragment, source, label: "sprite"));
        _layout = device.CreateBindGroupLayout(new BindGroupLayoutDesc(new[]
        {
            new BindGroupLayoutEntry(0, BindingType.UniformBuffer, ShaderStage.Vertex),
            new BindGroupLayoutEntry(1, BindingType.SampledTexture, ShaderStage.Fragment),
            new BindGroupLayoutEntry(2, BindingType.Sampler, ShaderStage.Fragment),
        }, "sprite"));
        _pipeline = device.CreateRenderPipeline(new RenderPipelineDesc(_shader, new[] { Layout }, colorFormat,
            cull: CullMode.None, blend: BlendState.AlphaBlend, bindGroupLayouts: new[] { _layout }, label: "sprite"));
        _sampler = device.CreateSampler(pointFiltering ? SamplerDesc.NearestClamp : SamplerDesc.LinearClamp);
        // 64 bytes holds exactly one Matrix4x4, the view-projection written in End.
        _camera = device.CreateBuffer(new BufferDesc(BufferUsage.Uniform | BufferUsage.CopyDst, 64, label: "sprite.camera"));
        // Quad i uses vertices 4i to 4i+3 as triangles (0,1,2) and (0,2,3); for i = 1 that gives
        // 4,5,6,4,6,7. The last quad reaches vertex 65535, the 16-bit limit.
        var quad = new ushort[MaxSpritesPerDraw * 6];
        for (int i = 0; i < MaxSpritesPerDraw; i++)
        {
            ushort v = (ushort)(i * 4);
            quad[i * 6] = v; quad[i * 6 + 1] = (ushort)(v + 1); quad[i * 6 + 2] = (ushort)(v + 2);
            quad[i * 6 + 3] = v; quad[i * 6 + 4] = (ushort)(v + 2); quad[i * 6 + 5] = (ushort)(v + 3);
        }
        byte[] ib = MemoryMarshal.AsBytes(quad.AsSpan()).ToArray();
        _indices = device.CreateBuffer(new BufferDesc(BufferUsage.Index, ib.Length, ib, "sprite.indices"));
    }

    /// <summary>Quads queued since <see cref="Begin"/>.</summary>
    public int SpriteCount { get; private set; }
    /// <summary>Draw calls recorded by the last <see cref="End"/>.</summary>
    public int DrawCalls { get; private set; }

    /// <summary>Start a batch drawn with <paramref name="viewProjection"/> (e.g. a <see cref="Camera.UpdatePixelOrtho"/> view).</summary>
    public void Begin(FrameRecorder recorder, in Matrix4x4 viewProjection)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Calling Begin twice without End throws, because _recorder is set until End clears it.
        if (_recorder != null) throw new InvalidOperationException("SpriteBatcher.Begin called twice without End.");
        _recorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        _viewProjection = viewProjection;
        _vertices.Clear();
        _segments.Clear();
        SpriteCount = 0;
    }

    /// <summary>Queue a quad at (x, y) size (w, h) with atlas UVs, tinted by <paramref name="color"/> (white when null) and rotated by <paramref name="rotation"/> radians about its centre.</summary>
    public void Draw(TextureId texture, float x, float y, float w, float h, float u0, float v0, float u1, float v1,
        Color? color = null, float rotation = 0f)
    {
        // The corners go (x,y), (x+w,y), (x+w,y+h), (x,y+h), and the UVs below follow the same
        // order. Rotation turns them about the centre of the quad.
        Span<Vector2> p = stackalloc Vector2[] { new(x, y), new(x + w, y), new(x + w, y + h), new(x, y + h) };
        if (rotation != 0f)
        {
            var center = new Vector2(x + w * 0.5f, y + h * 0.5f);
            var m = Matrix3x2.CreateRotation(rotation, center);
            for (int i = 0; i < 4; i++) p[i] = Vector2.Transform(p[i], m);
        }
        Span<Vector2> uv = stackalloc Vector2[] { new(u0, v0), new(u1, v0), new(u1, v1), new(u0, v1) };
        DrawQuad(texture, p, uv, color ?? Color.White);
    }

    /// <summary>Queue a quad from explicit corners (clockwise from top-left) and per-corner UVs.</summary>
    internal void DrawQuad(TextureId texture, ReadOnlySpan<Vector2> corners, ReadOnlySpan<Vector2> uvs, Color color)
    {
        var c = new Vector4(color.R, color.G, color.B, color.A);
        for (int i = 0; i < 4; i++) _vertices.Add(new SpriteVertex { Position = corners[i], Uv = uvs[i], Color = c });
        // A quad joins the last segment only if that segment has the same texture and comes from
        // the frame buffer. Otherwise a new segment starts at the quad's index: after three quads,
        // 12 / 4 - 1 = 2.
        int n = _segments.Count;
        if (n > 0 && _segments[n - 1].Static is null && _segments[n - 1].Texture == texture)
            _segments[n - 1] = (texture, _segments[n - 1].First, _segments[n - 1].Count + 1, null);
        else
            _segments.Add((texture, _vertices.Count / 4 - 1, 1, null));
        SpriteCount++;
    }

    /// <summary>Upload the queued quads and record their draws into the recorder's open render pass.</summary>
    public void End()
    {
        var r = _recorder ?? throw new InvalidOperationException("SpriteBatcher.End without Begin.");
        // The recorder is cleared before the empty-batch return, so a later Begin still works.
        _recorder = null;
        DrawCalls = 0;
        if (_segments.Count == 0) return;
        r.WriteBuffer(_camera, 0, MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref _viewProjection, 1)));
        // This can be zero when every segment comes from a static batch.
        if (_vertices.Count > 0)
        {
            EnsureCapacity(_vertices.Count);
            r.WriteBuffer(_vertexBuffer, 0, MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(_vertices)));
        }
        r.SetPipeline(_pipeline);
        r.SetIndexBuffer(_indices, IndexFormat.Uint16);
        // A vertex buffer is bound only when it differs from the previous segment's buffer.
        BufferId bound = BufferId.None;
        foreach (var (texture, first, count, batch) in _segments)
        {
            BufferId vb = batch?.Buffer ?? _vertexBuffer;
            if (vb != bound) { r.SetVertexBuffer(0, vb); bound = vb; }
            r.SetBindGroup(0, BindGroupFor(texture));
            // Long segments are split into chunks of at most MaxSpritesPerDraw quads; 40000 quads
            // become draws of 16384, 16384 and 7232. The vertex offset (first + done) * 4 lets the
            // shared index pattern, which starts at 0, reach each chunk.
            for (int done = 0; done < count; done += MaxSpritesPerDraw)
            {
                int n = Math.Min(MaxSpritesPerDraw, count - done);
                r.DrawIndexed((uint)(n * 6), 1, 0, (first + done) * 4, 0);
                DrawCalls++;
            }
        }
    }

    /// <summary>Retain the quads <paramref name="draw"/> queues (all with <paramref name="texture"/>) as GPU geometry replayed by <see cref="DrawStatic"/>.</summary>
    internal StaticSpriteBatch CaptureStatic(TextureId texture, Action<SpriteBatcher> draw)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The queue's state is saved so that capturing leaves the frame's pending quads as they
        // were.
        int vertexStart = _vertices.Count, segmentStart = _segments.Count, sprites = SpriteCount;
        // DrawQuad may extend this last segment with captured quads, so its original value is
        // restored afterwards.
        var previous = segmentStart > 0 ? _segments[segmentStart - 1] : default;   // the captured quads may merge into it
        draw(this);
        var captured = CollectionsMarshal.AsSpan(_vertices)[vertexStart..];
        byte[] bytes = MemoryMarshal.AsBytes(captured).ToArray();
        // Four vertices per quad.
        int count = captured.Length / 4;
        _vertices.RemoveRange(vertexStart, _vertices.Count - vertexStart);
        _segments.RemoveRange(segmentStart, _segments.Count - segmentStart);
        if (segmentStart > 0) _segments[segmentStart - 1] = previous;
        SpriteCount = sprites;
        // An empty capture gets no buffer, and DrawStatic skips it because its sprite count is
        // zero.
        BufferId buffer = count == 0 ? BufferId.None
            : _device.CreateBuffer(new BufferDesc(BufferUsage.Vertex, bytes.Length, bytes, "sprite.static"));
        var batch = new StaticSpriteBatch(this, _device, texture, buffer, count);
        _static.Add(batch);
        return batch;
    }

    /// <summary>Queue a retained batch at this point of the draw order.</summary>
    internal void DrawStatic(StaticSpriteBatch batch)
    {
        batch.ValidateOwner(this);
        if (batch.SpriteCount == 0) return;
        // First is 0 because the batch's quads start at the beginning of its own buffer.
        _segments.Add((batch.Texture, 0, batch.SpriteCount, batch));
        SpriteCount += batch.SpriteCount;
    }

    internal void ReleaseStaticBatch(StaticSpriteBatch batch) => _static.Remove(batch);

    private BindGroupId BindGroupFor(TextureId texture)
    {
        if (_bindGroups.TryGetValue(texture, out var group)) return group;
        group = _device.CreateBindGroup(new BindGroupDesc(_layout, new[]
        {
            BindGroupEntry.UniformBuffer(0, _camera, 0, 64),
            BindGroupEntry.SampledTexture(1, texture),
            BindGroupEntry.SamplerEntry(2, _sampler),
        }, "sprite"));
        _bindGroups[texture] = group;
        return group;
    }

    private void EnsureCapacity(int vertices)
    {
        if (vertices <= _vertexCapacity) return;
        if (_vertexBuffer.IsValid) _device.DestroyBuffer(_vertexBuffer);
        // The capacity is a power of two and at least 1024 vertices; 3000 vertices give 4096. Old
        // contents are not kept, since End rewrites all vertices every frame.
        _vertexCapacity = Math.Max(1024, (int)BitOperations.RoundUpToPowerOf2((uint)vertices));
        _vertexBuffer = _device.CreateBuffer(new BufferDesc(BufferUsage.Vertex | BufferUsage.CopyDst, _vertexCapacity * 32, label: "sprite.vertices"));
    }

    public void Dispose()
    {
        if (_disposed) return;
        // A copy of the set is iterated, so the set can change during the loop.
        foreach (var batch in _static.ToArray()) batch.Dispose();
        _disposed = true;
        foreach (var group in _bindGroups.Values) _device.DestroyBindGroup(group);
        if (_vertexBuffer.IsValid) _device.DestroyBuffer(_vertexBuffer);
        _device.DestroyBuffer(_indices);
        _device.DestroyBuffer(_camera);
        _device.DestroySampler(_sampler);
        _device.DestroyPipeline(_pipeline);
        _device.DestroyBindGroupLayout(_layout);
        _device.DestroyShaderModule(_shader);
    }
}
