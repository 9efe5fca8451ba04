/*
 * Implements a device with no GPU behind it. Created resources are kept as their descriptors in
 * dictionaries keyed by handle number, destroy calls mostly just bump counters, and each submitted
 * frame is decoded opcode by opcode into NullFrameStats. GraphicsDeviceBase allocates ids and
 * validates textures before the OnCreate hooks store the descriptors. SubmitFrame then calls
 * ReplayFrame, which copies the stream, resets Stats and walks the commands. During replay, stored
 * pipeline descriptors supply the topology used for triangle counts, so a pipeline must be created
 * before a frame that binds it is submitted.
 */
using Lornera.Engine.Core;
namespace Lornera.Engine.Graphics;

/// <summary>Counts what a frame WOULD have asked the GPU to do. Everything resets when a submitted frame is replayed, so a test reads the frame it just submitted.</summary>
public sealed class NullFrameStats
{
    public int Passes, DrawCalls, DrawIndexedCalls, PipelineBinds, BindGroupBinds, VertexBufferBinds, BufferWrites;
    /// <summary>
    /// Triangles are estimated from vertex or index counts and the bound topology, so draws under
    /// non-triangle topologies add nothing.
    /// </summary>
    public long TrianglesApprox, BytesWritten;
    public int ComputePasses, ComputePipelineBinds, Dispatches, IndirectDraws, ScissorChanges;
    public Color LastClearColor;
    /// <summary>Colour attachments on the most recent pass: 1 for a single-target pass, N for a multiple-render-target pass.</summary>
    public int LastColorTargetCount = 1;
    /// <summary>
    /// These hold the operands of the most recent SetScissor. A frame without one leaves them at 0.
    /// </summary>
    public int LastScissorX, LastScissorY, LastScissorWidth, LastScissorHeight;
    /// <summary>
    /// These are the group counts of the most recent DispatchWorkgroups. Earlier dispatches in the
    /// same frame are overwritten.
    /// </summary>
    public uint LastDispatchX, LastDispatchY, LastDispatchZ;

    public void Reset()
    {
        Passes = DrawCalls = DrawIndexedCalls = PipelineBinds = BindGroupBinds = VertexBufferBinds = BufferWrites = 0;
        TrianglesApprox = BytesWritten = 0;
        LastClearColor = default;
        // Reset to 1, not 0, matching the field initialiser, so a frame with no passes reads as a
        // single target.
        LastColorTargetCount = 1;
        ComputePasses = ComputePipelineBinds = Dispatches = IndirectDraws = 0;
        ScissorChanges = 0;
        LastScissorX = LastScissorY = LastScissorWidth = LastScissorHeight = 0;
        LastDispatchX = LastDispatchY = LastDispatchZ = 0;
    }
}

/// <summary>Headless backend: no GPU. Handles are opaque ids and every submitted frame is decoded by the real CommandStreamReader - proving the command format is self-describing without hardware. A bad opcode throws rather than being skipped.</summary>
public sealed class NullGraphicsDevice : GraphicsDeviceBase
{
    /// <summary>
    /// Keyed by the handle's integer, so replay can map a recorded pipeline id back to its
    /// descriptor and tests can inspect what was created.
    /// </summary>
    private readonly Dictionary<int, BufferDesc> _buffers = new();
    private readonly Dictionary<int, TextureDesc> _textures = new();
    private readonly Dictionary<int, TextureViewDesc> _textureViews = new();
    private readonly Dictionary<int, RenderPipelineDesc> _pipelines = new();
    private readonly Dictionary<int, BindGroupDesc> _bindGroups = new();
    /// <summary>
    /// For shaders and compute pipelines, only the fact that the id exists is kept.
    /// </summary>
    private readonly HashSet<int> _shaders = new();
    private readonly HashSet<int> _computePipelines = new();

    public NullFrameStats Stats { get; } = new();
    /// <summary>
    /// The array is replaced only when the frame size changes. Otherwise it is overwritten in
    /// place, so a caller that keeps it across submits sees later frames' bytes.
    /// </summary>
    public byte[] LastFrameBytes { get; private set; } = Array.Empty<byte>();

    /// <summary>
    /// The base constructor runs with its default recorder capacity, and the surface size is set
    /// directly through the protected setters.
    /// </summary>
    public NullGraphicsDevice(int width = 1280, int height = 720) : base()
    {
        SurfaceWidth = width; SurfaceHeight = height;
    }

    public override BackendKind Backend => BackendKind.Null;

    /// <summary>
    /// A new value is built on every access. ValidateTexture reads it, so compressed-texture
    /// support here follows whatever GpuCapabilities.Null reports.
    /// </summary>
    public override GpuCapabilities Capabilities => GpuCapabilities.Null();

    #region Creation
    protected override void OnCreateBuffer(BufferId id, in BufferDesc desc) => _buffers[id.Value] = desc;
    protected override void OnCreateTexture(TextureId id, in TextureDesc desc) => _textures[id.Value] = desc;
    protected override void OnCreateTextureView(TextureViewId id, in TextureViewDesc desc) => _textureViews[id.Value] = desc;
    public bool TryGetTextureView(TextureViewId id, out TextureViewDesc desc) => _textureViews.TryGetValue(id.Value, out desc);
    public int TextureViewCount => _textureViews.Count;
    public IEnumerable<TextureDesc> CreatedTextures => _textures.Values;
    public IEnumerable<BufferDesc> CreatedBuffers => _buffers.Values;
    public bool TryGetBufferDesc(BufferId id, out BufferDesc desc) => _buffers.TryGetValue(id.Value, out desc);
    public IEnumerable<RenderPipelineDesc> CreatedPipelines => _pipelines.Values;
    public bool TryGetBindGroupDesc(BindGroupId id, out BindGroupDesc desc) => _bindGroups.TryGetValue(id.Value, out desc);
    /// <summary>
    /// Samplers and bind group layouts are accepted but not stored.
    /// </summary>
    protected override void OnCreateSampler(SamplerId id, in SamplerDesc desc) { }
    protected override void OnCreateShader(ShaderId id, in ShaderModuleDesc desc) => _shaders.Add(id.Value);
    protected override void OnCreateBindGroupLayout(BindGroupLayoutId id, in BindGroupLayoutDesc desc) { }
    protected override void OnCreatePipeline(PipelineId id, in RenderPipelineDesc desc) => _pipelines[id.Value] = desc;
    protected override void OnCreateComputePipeline(ComputePipelineId id, in ComputePipelineDesc desc) => _computePipelines.Add(id.Value);
    protected override void OnCreateBindGroup(BindGroupId id, in BindGroupDesc desc) => _bindGroups[id.Value] = desc;
    public int ImmediateBufferWrites { get; private set; }
    public long ImmediateBytesWritten { get; private set; }
    /// <summary>Fires for every immediate write after the diagnostic counters update. Tests use this to prove ordering against replayed draws.</summary>
    public BufferWriteObserver? ObserveBufferWrite { get; set; }
    public delegate void BufferWriteObserver(BufferId buffer, int offset, ReadOnlySpan<byte> data);
    public override void WriteBuffer(BufferId buffer, int offset, ReadOnlySpan<byte> data)
    {
        // The counters update before the observer runs, so an observer sees totals that already
        // include this write. Stats.Reset does not touch these totals.
        ImmediateBufferWrites++; ImmediateBytesWritten += data.Length;
        ObserveBufferWrite?.Invoke(buffer, offset, data);
    }
    public int DestroyedBuffers { get; private set; }
    public int DestroyedTextures { get; private set; }
    public int DestroyedTextureViews { get; private set; }
    public int DestroyedShaderModules { get; private set; }
    public int DestroyedPipelines { get; private set; }
    public int DestroyedComputePipelines { get; private set; }
    public int DestroyedSamplers { get; private set; }
    public int DestroyedBindGroups { get; private set; }
    public int DestroyedBindGroupLayouts { get; private set; }
    /// <summary>
    /// Destroy counters rise only for ids that report IsValid. An invalid id is ignored for
    /// counting.
    /// </summary>
    public override void DestroyBuffer(BufferId id) { if (id.IsValid) DestroyedBuffers++; }
    public override void DestroyTexture(TextureId id)
    {
        // The views are snapshotted with ToArray because DestroyTextureView removes entries from
        // the dictionary being walked. Dependent views are destroyed before the texture is
        // counted, each adding one to DestroyedTextureViews.
        foreach (var item in _textureViews.ToArray())
            if (item.Value.Texture == id) DestroyTextureView(new TextureViewId(item.Key));
        if (id.IsValid) DestroyedTextures++;
    }
    public override void DestroyTextureView(TextureViewId id)
    {
        if (id.IsValid) DestroyedTextureViews++;
        // Removal happens whether or not the id is valid. Removing an absent key changes nothing.
        _textureViews.Remove(id.Value);
    }
    public override void DestroyShaderModule(ShaderId id)
    {
        if (id.IsValid) DestroyedShaderModules++;
        _shaders.Remove(id.Value);
    }
    public override void DestroyPipeline(PipelineId id) { if (id.IsValid) DestroyedPipelines++; }
    public override void DestroyComputePipeline(ComputePipelineId id)
    {
        if (id.IsValid) DestroyedComputePipelines++;
        _computePipelines.Remove(id.Value);
    }
    public override void DestroySampler(SamplerId id) { if (id.IsValid) DestroyedSamplers++; }
    public override void DestroyBindGroup(BindGroupId id) { if (id.IsValid) DestroyedBindGroups++; }
    public override void DestroyBindGroupLayout(BindGroupLayoutId id) { if (id.IsValid) DestroyedBindGroupLayouts++; }
    #endregion

    protected override void ReplayFrame(FrameRecorder frame, ReadOnlySpan<byte> stream)
    {
        if (LastFrameBytes.Length != stream.Length) LastFrameBytes = new byte[stream.Length];
        stream.CopyTo(LastFrameBytes);
        // Stats are cleared before decoding, so after SubmitFrame returns they describe only the
        // frame just submitted.
        Stats.Reset();
        var reader = new CommandStreamReader(stream);
        // Each frame starts by assuming a triangle list until a SetPipeline names a known
        // pipeline.
        PrimitiveTopology topology = PrimitiveTopology.TriangleList;
        // Every case reads all of its opcode's operands in order, including the ones it ignores,
        // so the reader ends at the next opcode. A read of the wrong width or count would misalign
        // every command after it.
        while (reader.Next(out var op))
        {
            switch (op)
            {
                case CommandOpcode.BeginRenderPass:
                    reader.ReadI32(); reader.ReadU8(); reader.ReadU8();
                    var clear = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
                    reader.ReadI32(); reader.ReadI32(); reader.ReadU8(); reader.ReadI32(); reader.ReadF32();
                    // A single-target pass sets the target count back to 1, so a previous MRT pass
                    // does not carry over.
                    Stats.Passes++; Stats.LastColorTargetCount = 1; Stats.LastClearColor = clear;
                    break;
                case CommandOpcode.BeginRenderPassMrt:
                {
                    // The target count is one byte, so it is at most 255. Each target has its own
                    // block of operands, and only the first target's clear colour is kept. With
                    // zero targets, the clear colour stays at its default.
                    int count = reader.ReadU8();
                    Color first = default;
                    for (int i = 0; i < count; i++)
                    {
                        reader.ReadI32(); reader.ReadU8(); reader.ReadU8();
                        float r = reader.ReadF32(), g = reader.ReadF32(), b = reader.ReadF32(), a = reader.ReadF32();
                        reader.ReadI32(); reader.ReadI32();
                        if (i == 0) first = new Color(r, g, b, a);
                    }
                    // These operands follow all the per-target blocks and belong to the pass as a
                    // whole.
                    reader.ReadU8(); reader.ReadI32(); reader.ReadF32();
                    Stats.Passes++; Stats.LastColorTargetCount = count; Stats.LastClearColor = first;
                    break;
                }
                case CommandOpcode.SetPipeline:
                {
                    // An id missing from _pipelines still counts as a bind, but the previous
                    // topology stays in force.
                    int id = reader.ReadI32();
                    Stats.PipelineBinds++;
                    // The recorded topology has to survive the trip so draw triangle
                    // and vertex accounting is faithful, not a count of commands.
                    if (_pipelines.TryGetValue(id, out var pipeline)) topology = pipeline.Topology;
                    break;
                }
                case CommandOpcode.SetBindGroup: reader.ReadU32(); reader.ReadI32(); Stats.BindGroupBinds++; break;
                case CommandOpcode.SetVertexBuffer: reader.ReadU32(); reader.ReadI32(); Stats.VertexBufferBinds++; break;
                // The index buffer operands are read but not counted.
                case CommandOpcode.SetIndexBuffer: reader.ReadI32(); reader.ReadU8(); break;
                // Six viewport floats are read and discarded.
                case CommandOpcode.SetViewport: for (int i = 0; i < 6; i++) reader.ReadF32(); break;
                case CommandOpcode.SetScissor:
                    Stats.LastScissorX = reader.ReadI32(); Stats.LastScissorY = reader.ReadI32();
                    Stats.LastScissorWidth = reader.ReadI32(); Stats.LastScissorHeight = reader.ReadI32();
                    Stats.ScissorChanges++;
                    break;
                case CommandOpcode.Draw:
                {
                    // Only the element count and the instance count are used; the other operands
                    // are read to stay aligned. Zero instances count as one. For example, 6
                    // vertices as a triangle list with 4 instances add 2 × 4 = 8 triangles.
                    uint count = reader.ReadU32(), instances = reader.ReadU32(); reader.ReadU32(); reader.ReadU32();
                    Stats.DrawCalls++; Stats.TrianglesApprox += TriangleCount(topology, count) * Math.Max(1u, instances); break;
                }
                case CommandOpcode.DrawIndexed:
                {
                    // The indexed form has five operands, and the fourth is signed, so its layout
                    // differs from Draw. Triangles are counted from the index count.
                    uint count = reader.ReadU32(), instances = reader.ReadU32(); reader.ReadU32(); reader.ReadI32(); reader.ReadU32();
                    Stats.DrawIndexedCalls++; Stats.TrianglesApprox += TriangleCount(topology, count) * Math.Max(1u, instances); break;
                }
                case CommandOpcode.WriteBuffer:
                {
                    // The payload length comes from the stream, and ReadBytes consumes the payload
                    // so decoding continues after it. These are recorded writes, counted
                    // separately from ImmediateBufferWrites.
                    reader.ReadI32(); reader.ReadU32(); int len = (int)reader.ReadU32();
                    reader.ReadBytes(len); Stats.BufferWrites++; Stats.BytesWritten += len; break;
                }
                case CommandOpcode.DrawIndirect:
                {
                    // We cannot know how many instances the GPU will decide to run -
                    // that unknowability is the entire point of the opcode. Count the
                    // SUBMISSION, and record that its size was unknown here rather than
                    // inventing a number.
                    reader.ReadI32(); reader.ReadU32();
                    // Indirect draws count as draw calls but add no triangles.
                    Stats.DrawCalls++; Stats.IndirectDraws++;
                    break;
                }
                case CommandOpcode.DrawIndexedIndirect: // shares the layout with the non-indexed variant (an i32 buffer plus a u32 offset)
                {
                    reader.ReadI32(); reader.ReadU32();
                    Stats.DrawCalls++; Stats.IndirectDraws++;
                    break;
                }
                // A compute pass begin carries no operands.
                case CommandOpcode.BeginComputePass: Stats.ComputePasses++; break;
                case CommandOpcode.SetComputePipeline: reader.ReadI32(); Stats.ComputePipelineBinds++; break;
                case CommandOpcode.DispatchWorkgroups:
                    Stats.LastDispatchX = reader.ReadU32(); Stats.LastDispatchY = reader.ReadU32(); Stats.LastDispatchZ = reader.ReadU32();
                    Stats.Dispatches++;
                    break;
                case CommandOpcode.EndRenderPass:
                case CommandOpcode.EndComputePass:
                    break;
                // Any opcode not listed stops replay with an exception, so a new opcode must be
                // handled here before this device can submit frames that contain it.
                default: throw new InvalidOperationException($"Unknown opcode {op} in command stream.");
            }
        }
    }

    /// <summary>
    /// A list gives one triangle per three elements, rounding down (10 gives 3). A strip gives
    /// count minus 2 once it has three elements (10 gives 8, 2 gives 0). Every other topology gives
    /// 0.
    /// </summary>
    private static long TriangleCount(PrimitiveTopology topology, uint count) => topology switch
    {
        PrimitiveTopology.TriangleList => count / 3,
        PrimitiveTopology.TriangleStrip => count < 3 ? 0 : count - 2,
        _ => 0L
    };
}
