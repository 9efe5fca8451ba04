/*
 * Defines what the engine asks of any graphics backend: surface size, creation and destruction of
 * GPU resources identified by typed handles, immediate buffer writes, and recording and submitting
 * frames. Three members have default bodies (DestroyTextureView, DestroyShaderModule and
 * Diagnostics), so an implementation may leave them out.
 */
namespace Lornera.Engine.Graphics;

public interface IGraphicsDevice : IDisposable
{
    BackendKind Backend { get; }
    GpuCapabilities Capabilities { get; }
    int SurfaceWidth { get; }
    int SurfaceHeight { get; }
    int SampleCount { get; }
    void ResizeSurface(int width, int height);

    BufferId CreateBuffer(in BufferDesc desc);
    TextureId CreateTexture(in TextureDesc desc);
    TextureViewId CreateTextureView(in TextureViewDesc desc);
    SamplerId CreateSampler(in SamplerDesc desc);
    ShaderId CreateShaderModule(in ShaderModuleDesc desc);
    BindGroupLayoutId CreateBindGroupLayout(in BindGroupLayoutDesc desc);
    PipelineId CreateRenderPipeline(in RenderPipelineDesc desc);
    ComputePipelineId CreateComputePipeline(in ComputePipelineDesc desc);
    BindGroupId CreateBindGroup(in BindGroupDesc desc);
    /// <summary>
    /// Writes immediately, with no recorder involved.
    /// </summary>
    void WriteBuffer(BufferId buffer, int offset, ReadOnlySpan<byte> data);

    void DestroyBuffer(BufferId id);
    void DestroyTexture(TextureId id);
    void DestroyTextureView(TextureViewId id) { }
    void DestroyShaderModule(ShaderId id) { }
    void DestroyPipeline(PipelineId id);
    void DestroyComputePipeline(ComputePipelineId id);
    void DestroySampler(SamplerId id);
    void DestroyBindGroup(BindGroupId id);
    void DestroyBindGroupLayout(BindGroupLayoutId id);

    /// <summary>
    /// A frame is recorded into the recorder that BeginFrame returns and is then passed back to
    /// SubmitFrame.
    /// </summary>
    FrameRecorder BeginFrame();
    void SubmitFrame(FrameRecorder frame);
    /// <summary>Last submit/present error, if any. Optional: devices that do not override it return <see cref="GpuDiagnosticSnapshot.Healthy"/>.</summary>
    GpuDiagnosticSnapshot Diagnostics => GpuDiagnosticSnapshot.Healthy;
}
