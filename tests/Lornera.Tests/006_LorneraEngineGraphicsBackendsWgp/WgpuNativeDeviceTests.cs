/*
 * Drives WgpuNativeDevice against the native wgpu library. The tests cover headless creation,
 * recording and submitting frames, texture readback, window surfaces with resize and present, bind
 * group layouts for depth, cube and storage bindings, and compute dispatch. The driver's reported
 * problems are counted in Diagnostics, so most tests end by expecting zero errors; the last test
 * provokes two errors and checks the last message.
 */
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Graphics.Backends.WgpuNative;

namespace Lornera.Tests.WgpuNative;

// These run through stubs/wgpu-native, the stand-in for the native driver (built by .ci/run and the 006 project).
public class WgpuNativeDeviceTests
{
    /// <summary>
    /// One WGSL module holds vertex, fragment and compute entry points; tint is a 16-byte vec4
    /// uniform at group 0, binding 0.
    /// </summary>
    private const string Wgsl = """
        @group(0) @binding(0) var<uniform> tint : vec4<f32>;
        @vertex fn vs_main(@location(0) p : vec2<f32>) -> @builtin(position) vec4<f32> { return vec4<f32>(p, 0.0, 1.0); }
        @fragment fn fs_main() -> @location(0) vec4<f32> { return tint; }
        @compute @workgroup_size(1) fn cs_main() { }
        """;

    /// <summary>
    /// Fails at once with a build hint when the native library can't be loaded, then requires
    /// headless initialization to succeed.
    /// </summary>
    private static WgpuNativeDevice Headless()
    {
        var device = new WgpuNativeDevice(16, 16, 1, false, WgpuNativePresentMode.Auto);
        Assert.True(device.NativeLibraryAvailable, "libwgpu_native.so was not found: run `make -C stubs/wgpu-native`.");
        Assert.True(device.InitializeHeadless());
        return device;
    }

    [Fact]
    public void HeadlessDeviceSubmitsAFrameAndReadsBackTheTextureItWrote()
    {
        using var device = Headless();
        // 3 x 2 texels x 4 bytes gives 24 bytes, each set to (i * 7 + 1) cast to a byte, so the
        // readback can be compared byte by byte.
        byte[] texels = Enumerable.Range(0, 3 * 2 * 4).Select(i => (byte)(i * 7 + 1)).ToArray();
        var target = device.CreateTexture(new TextureDesc(3, 2, TextureFormat.Rgba8Unorm, renderTarget: true, initialData: texels));
        var shader = device.CreateShaderModule(new ShaderModuleDesc(ShaderStage.Vertex | ShaderStage.Fragment, Wgsl));
        var layout = device.CreateBindGroupLayout(new BindGroupLayoutDesc(new[] { new BindGroupLayoutEntry(0, BindingType.UniformBuffer, ShaderStage.Fragment) }));
        var tint = device.CreateBuffer(new BufferDesc(BufferUsage.Uniform, 16));
        var group = device.CreateBindGroup(new BindGroupDesc(layout, new[] { BindGroupEntry.UniformBuffer(0, tint) }));
        // 24 zero bytes at an 8-byte stride are three vertices all at (0, 0), a zero-area triangle
        // that covers no pixel.
        var vertices = device.CreateBuffer(new BufferDesc(BufferUsage.Vertex, 24, new byte[24]));
        var pipeline = device.CreateRenderPipeline(new RenderPipelineDesc(shader,
            new[] { new VertexBufferLayout(8, new[] { new VertexAttribute(0, VertexFormat.Float32x2, 0) }) },
            TextureFormat.Rgba8Unorm, blend: BlendState.AlphaBlend, bindGroupLayouts: new[] { layout }));

        var frame = device.BeginFrame();
        frame.WriteBuffer(tint, 0, new byte[16]);
        // LoadOp.Load keeps the initial texels and the degenerate draw adds nothing, so the
        // readback must equal texels exactly.
        frame.BeginRenderPass(new RenderPassDesc(new ColorAttachment(target, LoadOp.Load, default)));
        frame.SetPipeline(pipeline);
        frame.SetBindGroup(0, group);
        frame.SetVertexBuffer(0, vertices);
        frame.Draw(3);
        frame.EndRenderPass();
        device.SubmitFrame(frame);

        Assert.Equal(texels, device.ReadTexturePixels(target, 3, 2));
        Assert.Equal(0, device.Diagnostics.ErrorCount);
        Assert.True(device.Capabilities.SupportsBcTextureCompression);
    }

    [Fact]
    public void HeadlessReplayRefusesTheBackbuffer()
    {
        using var device = Headless();
        var frame = device.BeginFrame();
        frame.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(Color.CornflowerBlue)));
        frame.EndRenderPass();

        // A headless device has no surface, so a pass that targets the backbuffer is rejected at
        // submit.
        Assert.Throws<InvalidOperationException>(() => device.SubmitFrame(frame));
    }

    [Fact]
    public void WindowSurfaceIsConfiguredResizedAndPresentedThroughTheMsaaTarget()
    {
        using var device = new WgpuNativeDevice(64, 48, 4, false, WgpuNativePresentMode.Mailbox);
        device.AttachSurface(WgpuSurfaceSource.Xlib(1, 2));
        // Attaching a surface makes the device native-ready but not headless-ready.
        Assert.True(device.HasSurface && device.IsNativeReady && !device.IsHeadlessReady);
        Assert.Equal(WgpuNativePresentMode.Mailbox, device.ActivePresentMode);

        // The stand-in reports attachments of different sizes, so a resize that left the MSAA
        // target or the surface at the old size would show up as an error.
        device.ResizeSurface(32, 24);
        var frame = device.BeginFrame();
        frame.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(Color.CornflowerBlue)));
        frame.EndRenderPass();
        device.SubmitFrame(frame);

        Assert.Equal(0, device.Diagnostics.ErrorCount);
        // Once a surface is attached, headless initialization returns false.
        Assert.False(device.InitializeHeadless());
    }

    [Fact]
    public void ShadowAndPbrBindingTypesMakeValidLayoutsAndBindGroups()
    {
        using var device = Headless();
        var visible = ShaderStage.Vertex | ShaderStage.Fragment;
        var layout = device.CreateBindGroupLayout(new BindGroupLayoutDesc(new[]
        {
            new BindGroupLayoutEntry(0, BindingType.UniformBuffer, visible),
            new BindGroupLayoutEntry(1, BindingType.ReadOnlyStorageBuffer, visible),
            new BindGroupLayoutEntry(2, BindingType.DepthTexture, ShaderStage.Fragment),
            new BindGroupLayoutEntry(3, BindingType.ComparisonSampler, ShaderStage.Fragment),
            new BindGroupLayoutEntry(4, BindingType.CubeTexture, ShaderStage.Fragment),
            new BindGroupLayoutEntry(5, BindingType.DepthTextureMultisampled, ShaderStage.Fragment),
            new BindGroupLayoutEntry(6, BindingType.StorageBuffer, ShaderStage.Compute),
        }));
        var uniforms = device.CreateBuffer(new BufferDesc(BufferUsage.Uniform, 64));
        var lights = device.CreateBuffer(new BufferDesc(BufferUsage.Storage, 256));
        // Two depth textures, one single-sampled and one with sampleCount 4, back the DepthTexture
        // and DepthTextureMultisampled bindings.
        var shadowMap = device.CreateTexture(new TextureDesc(32, 32, TextureFormat.Depth32Float, renderTarget: true));
        var shadowMsaa = device.CreateTexture(new TextureDesc(32, 32, TextureFormat.Depth32Float, renderTarget: true, sampleCount: 4));
        var sky = device.CreateTexture(new TextureDesc(8, 8, TextureFormat.Rgba16Float, cube: true));
        var shadowSampler = device.CreateSampler(SamplerDesc.Shadow);
        // The lights buffer fills both binding 1 and binding 6: read-only storage for the vertex
        // and fragment stages, and writable storage for compute.
        device.CreateBindGroup(new BindGroupDesc(layout, new[]
        {
            BindGroupEntry.UniformBuffer(0, uniforms),
            BindGroupEntry.ReadOnlyStorageBuffer(1, lights),
            BindGroupEntry.DepthTexture(2, shadowMap),
            BindGroupEntry.ComparisonSampler(3, shadowSampler),
            BindGroupEntry.CubeTexture(4, sky),
            BindGroupEntry.DepthTextureMultisampled(5, shadowMsaa),
            BindGroupEntry.StorageBuffer(6, lights),
        }));

        Assert.Equal(0, device.Diagnostics.ErrorCount);
    }

    [Fact]
    public void ComputeDispatchesAndDriverErrorsReachDiagnostics()
    {
        using var device = Headless();
        var shader = device.CreateShaderModule(new ShaderModuleDesc(ShaderStage.Compute, Wgsl));
        var compute = device.CreateComputePipeline(new ComputePipelineDesc(shader));
        var frame = device.BeginFrame();
        frame.BeginComputePass();
        frame.SetComputePipeline(compute);
        frame.DispatchWorkgroups(4);
        frame.EndComputePass();
        device.SubmitFrame(frame);
        Assert.Equal(0, device.Diagnostics.ErrorCount);

        // The driver rejects two calls here: an entry point the module doesn't define, and an
        // 8-byte write at offset 4 into an 8-byte buffer, which needs 4 + 8 = 12 bytes.
        device.CreateComputePipeline(new ComputePipelineDesc(shader, entryPoint: "missing_main"));
        var small = device.CreateBuffer(new BufferDesc(BufferUsage.Uniform, 8));
        device.WriteBuffer(small, 4, new byte[8]);

        var diagnostics = device.Diagnostics;
        Assert.Equal(2, diagnostics.ErrorCount);
        // The overrun write came last, so it is the one that sets LastErrorType and
        // LastErrorMessage.
        Assert.Equal("Validation", diagnostics.LastErrorType);
        Assert.Contains("overrun", diagnostics.LastErrorMessage);
    }
}
