/*
 * Provides the shared core that each graphics backend here derives from: it hands out resource
 * handles from one counter, checks texture descriptions before a backend sees them, and owns a
 * single reusable frame recorder. Public Create methods allocate an id and pass it, with the
 * descriptor, to an OnCreate hook that the backend implements. A frame runs BeginFrame, records
 * into the returned recorder, then calls SubmitFrame. SubmitFrame closes the recording, publishes
 * engine counters and hands the encoded bytes to the backend's ReplayFrame. Destroy methods do
 * nothing here unless a backend overrides them.
 */
using Lornera.Engine.Core.Diagnostics;
namespace Lornera.Engine.Graphics;

public abstract class GraphicsDeviceBase : IGraphicsDevice
{
    /// <summary>
    /// One recorder is reused for every frame. BeginFrame resets it rather than allocating a new
    /// one, so its storage lives as long as the device.
    /// </summary>
    private readonly FrameRecorder _recorder;
    /// <summary>
    /// Shared by all resource kinds and starting at 1. Creating a buffer and then a texture gives
    /// ids 1 and 2, so id 0 is not issued until the counter wraps.
    /// </summary>
    private int _nextId = 1;

    /// <summary>
    /// The capacity is passed straight to the recorder. Backends that call base() with no argument
    /// get 8192.
    /// </summary>
    protected GraphicsDeviceBase(int recorderCapacity = 8192) => _recorder = new FrameRecorder(recorderCapacity);
    public abstract BackendKind Backend { get; }
    public abstract GpuCapabilities Capabilities { get; }
    public virtual GpuDiagnosticSnapshot Diagnostics => GpuDiagnosticSnapshot.Healthy;
    public int SurfaceWidth { get; protected set; }
    public int SurfaceHeight { get; protected set; }
    public virtual int SampleCount => 1;
    public long SubmitCount { get; private set; }
    /// <summary>
    /// Post-increment returns the current value and then advances it, so successive calls give
    /// successive numbers.
    /// </summary>
    protected int NextId() => _nextId++;

    public virtual void ResizeSurface(int width, int height) { SurfaceWidth = width; SurfaceHeight = height; }

    public BufferId CreateBuffer(in BufferDesc desc) { var id = new BufferId(NextId()); OnCreateBuffer(id, in desc); return id; }
    public TextureId CreateTexture(in TextureDesc desc)
    {
        // Validation runs before an id is taken, so a rejected description consumes no id and
        // never reaches the backend hook.
        ValidateTexture(in desc);
        var id = new TextureId(NextId());
        OnCreateTexture(id, in desc);
        return id;
    }
    public TextureViewId CreateTextureView(in TextureViewDesc desc) { var id = new TextureViewId(NextId()); OnCreateTextureView(id, in desc); return id; }
    public SamplerId CreateSampler(in SamplerDesc desc) { var id = new SamplerId(NextId()); OnCreateSampler(id, in desc); return id; }
    public ShaderId CreateShaderModule(in ShaderModuleDesc desc) { var id = new ShaderId(NextId()); OnCreateShader(id, in desc); return id; }
    public BindGroupLayoutId CreateBindGroupLayout(in BindGroupLayoutDesc desc) { var id = new BindGroupLayoutId(NextId()); OnCreateBindGroupLayout(id, in desc); return id; }
    public PipelineId CreateRenderPipeline(in RenderPipelineDesc desc) { var id = new PipelineId(NextId()); OnCreatePipeline(id, in desc); return id; }
    public ComputePipelineId CreateComputePipeline(in ComputePipelineDesc desc) { var id = new ComputePipelineId(NextId()); OnCreateComputePipeline(id, in desc); return id; }
    public BindGroupId CreateBindGroup(in BindGroupDesc desc) { var id = new BindGroupId(NextId()); OnCreateBindGroup(id, in desc); return id; }

    protected virtual void OnCreateTextureView(TextureViewId id, in TextureViewDesc desc) { }
    protected virtual void OnCreateComputePipeline(ComputePipelineId id, in ComputePipelineDesc desc) { }

    private void ValidateTexture(in TextureDesc desc)
    {
        // Every format must be known. Only block-compressed formats go on to the checks below, so
        // an uncompressed texture returns here without any dimension or data-size check.
        if (!TextureFormatInfo.IsKnown(desc.Format)) throw new ArgumentOutOfRangeException(nameof(desc), desc.Format, "Unknown texture format.");
        if (!TextureFormatInfo.IsCompressed(desc.Format)) return;

        // Compression is a claim about what THIS device can open, so check it here in
        // the one place that every backend passes through rather than trusting each
        // OnCreateTexture implementation to remember.
        if (!TextureFormatInfo.IsSupported(desc.Format, Capabilities))
            throw new NotSupportedException($"{Backend} does not support {desc.Format} texture compression.");
        // These checks run only after support is confirmed, so an unsupported format reports
        // NotSupportedException even when it is also a render target.
        if (desc.RenderTarget) throw new ArgumentException("Block-compressed textures cannot be render targets.", nameof(desc));
        if (desc.SampleCount != 1) throw new ArgumentException("Block-compressed textures cannot be multisampled.", nameof(desc));
        if (desc.Width <= 0 || desc.Height <= 0) throw new ArgumentOutOfRangeException(nameof(desc), "Texture dimensions must be positive.");

        // Reject mismatched data rather than letting a wrongly sized upload put garbage
        // onto the GPU: the data must cover the whole mip chain exactly.
        if (!desc.InitialData.IsEmpty)
        {
            // The expected size covers every mip level for this format and size. Any other length,
            // shorter or longer, is rejected.
            long expected = TextureFormatInfo.MipChainByteLength(desc.Format, desc.Width, desc.Height, desc.MipLevelCount);
            if (desc.InitialData.Length != expected)
                throw new ArgumentException($"{desc.Format} mip data has {desc.InitialData.Length} bytes; expected exactly {expected}.", nameof(desc));
        }
    }
    public virtual void DestroyBuffer(BufferId id) { }
    public virtual void DestroyTexture(TextureId id) { }
    public virtual void DestroyTextureView(TextureViewId id) { }
    public virtual void DestroyShaderModule(ShaderId id) { }
    public virtual void DestroyPipeline(PipelineId id) { }
    public virtual void DestroyComputePipeline(ComputePipelineId id) { }
    public virtual void DestroySampler(SamplerId id) { }
    public virtual void DestroyBindGroup(BindGroupId id) { }
    public virtual void DestroyBindGroupLayout(BindGroupLayoutId id) { }

    /// <summary>Reset the frame recorder. The returned recorder shares storage with the device: it is valid only until the next BeginFrame.</summary>
    public virtual FrameRecorder BeginFrame()
    {
        // Resetting the shared instance is what ends the previous frame's validity. Anything still
        // holding the recorder now sees the new, empty recording.
        _recorder.Reset();
        return _recorder;
    }

    public void SubmitFrame(FrameRecorder frame)
    {
        // The recording is closed before its counts are read and before replay, so CommandCount,
        // DrawCount and CommandBuffer describe the finished frame.
        frame.EndFrame();
        // Set overwrites the per-frame opcode and draw counts, while Add makes the submit counter
        // cumulative across frames.
        Counters.Set(EngineCounters.RhiOpcodes, frame.CommandCount);
        Counters.Set(EngineCounters.RhiDrawCalls, frame.DrawCount);
        Counters.Add(EngineCounters.RhiSubmits, 1);
        // If replay throws, MarkSubmitted and the SubmitCount increment are skipped, although the
        // engine counters above have already been updated.
        ReplayFrame(frame, frame.CommandBuffer);
        frame.MarkSubmitted();
        SubmitCount++;
    }

    /// <summary>
    /// Immediate buffer writes go straight to the backend and are not part of the recorded command
    /// stream.
    /// </summary>
    public abstract void WriteBuffer(BufferId buffer, int offset, ReadOnlySpan<byte> data);
    protected abstract void ReplayFrame(FrameRecorder frame, ReadOnlySpan<byte> stream);
    protected abstract void OnCreateBuffer(BufferId id, in BufferDesc desc);
    protected abstract void OnCreateTexture(TextureId id, in TextureDesc desc);
    protected abstract void OnCreateSampler(SamplerId id, in SamplerDesc desc);
    protected abstract void OnCreateShader(ShaderId id, in ShaderModuleDesc desc);
    protected abstract void OnCreateBindGroupLayout(BindGroupLayoutId id, in BindGroupLayoutDesc desc);
    protected abstract void OnCreatePipeline(PipelineId id, in RenderPipelineDesc desc);
    protected abstract void OnCreateBindGroup(BindGroupId id, in BindGroupDesc desc);

    public virtual void Dispose() { }

    /// <summary>
    /// The interface members forward to the public methods, so calls through IGraphicsDevice get
    /// the same validation and id allocation.
    /// </summary>
    BufferId IGraphicsDevice.CreateBuffer(in BufferDesc desc) => CreateBuffer(in desc);
    TextureId IGraphicsDevice.CreateTexture(in TextureDesc desc) => CreateTexture(in desc);
    TextureViewId IGraphicsDevice.CreateTextureView(in TextureViewDesc desc) => CreateTextureView(in desc);
    SamplerId IGraphicsDevice.CreateSampler(in SamplerDesc desc) => CreateSampler(in desc);
    ShaderId IGraphicsDevice.CreateShaderModule(in ShaderModuleDesc desc) => CreateShaderModule(in desc);
    BindGroupLayoutId IGraphicsDevice.CreateBindGroupLayout(in BindGroupLayoutDesc desc) => CreateBindGroupLayout(in desc);
    PipelineId IGraphicsDevice.CreateRenderPipeline(in RenderPipelineDesc desc) => CreateRenderPipeline(in desc);
    ComputePipelineId IGraphicsDevice.CreateComputePipeline(in ComputePipelineDesc desc) => CreateComputePipeline(in desc);
    BindGroupId IGraphicsDevice.CreateBindGroup(in BindGroupDesc desc) => CreateBindGroup(in desc);
}
