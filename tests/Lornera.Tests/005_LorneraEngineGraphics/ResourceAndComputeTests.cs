/*
 * Covers several pieces of the graphics layer: resource creation on the device base, and the
 * software compute device running a C# kernel in place of a shader. It also tests the software
 * rasterizer's coverage, depth test and culling, pipeline hashing with a versioned binary cache,
 * and the per-resource state tracker that decides when a barrier is needed. Each test builds its
 * own device or helper object, so the tests share no state.
 */
using System.Buffers.Binary;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Core.Threading;
using Lornera.Engine.Graphics;
using Lornera.Engine.Graphics.Software;

namespace Lornera.Tests.Graphics;

public class ResourceAndComputeTests
{
    [Fact]
    public void DeviceBaseHandsOutIdsAndValidatesTextures()
    {
        var device = new NullGraphicsDevice();
        var buffer = device.CreateBuffer(new BufferDesc(BufferUsage.Vertex, 16));
        var texture = device.CreateTexture(new TextureDesc(4, 4, TextureFormat.Rgba8UnormSrgb));
        // Buffers and textures take ids from one counter that starts at 1, so the texture, created
        // second, gets 2.
        Assert.Equal(1, buffer.Value);
        Assert.Equal(2, texture.Value);

        Assert.Throws<ArgumentOutOfRangeException>(() => device.CreateTexture(new TextureDesc(4, 4, TextureFormat.Undefined)));
        // A 4x4 BC7 texture is one 16-byte block, so 15 bytes of initial data are rejected and 16
        // are accepted below; a compressed format also can't be a render target.
        Assert.Throws<ArgumentException>(() => device.CreateTexture(new TextureDesc(4, 4, TextureFormat.Bc7RgbaUnorm, initialData: new byte[15])));
        Assert.Throws<ArgumentException>(() => device.CreateTexture(new TextureDesc(4, 4, TextureFormat.Bc7RgbaUnorm, renderTarget: true)));
        device.CreateTexture(new TextureDesc(4, 4, TextureFormat.Bc7RgbaUnorm, initialData: new byte[16]));
        // The compute-only device opens no compressed formats.
        Assert.Throws<NotSupportedException>(() => new SoftwareComputeDevice().CreateTexture(new TextureDesc(4, 4, TextureFormat.Astc4x4Unorm)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ComputeDispatchRunsTheKernelOverEveryInvocation(bool throughJobScheduler)
    {
        // The theory runs the same dispatch once through SerialJobScheduler and once with no
        // scheduler, and expects the same buffer contents both times.
        var device = new SoftwareComputeDevice(throughJobScheduler ? SerialJobScheduler.Instance : null);
        var initial = new byte[8 * 4];
        // The buffer holds the int32 values 0 to 7, one per 4 bytes.
        for (int i = 0; i < 8; i++) BinaryPrimitives.WriteInt32LittleEndian(initial.AsSpan(i * 4), i);
        var buffer = device.CreateBuffer(new BufferDesc(BufferUsage.Storage, initial.Length, initial));
        var layout = device.CreateBindGroupLayout(new BindGroupLayoutDesc(new[] { new BindGroupLayoutEntry(0, BindingType.StorageBuffer, ShaderStage.Compute) }));
        var group = device.CreateBindGroup(new BindGroupDesc(layout, new[] { BindGroupEntry.StorageBuffer(0, buffer) }));
        var pipeline = device.CreateComputePipeline(new ComputePipelineDesc(ShaderId.None, new[] { layout }, workgroupSizeX: 4));
        // The kernel multiplies the int at element x by 10; buffers[0] is the storage buffer bound
        // at binding 0.
        device.RegisterKernel(pipeline, (x, y, z, buffers) =>
        {
            var slot = buffers[0].Slice(x * 4, 4);
            BinaryPrimitives.WriteInt32LittleEndian(slot, BinaryPrimitives.ReadInt32LittleEndian(slot) * 10);
        });

        var frame = device.BeginFrame();
        // Writing 7 into element 0 before the pass means element 0 reads 70 only if the write
        // lands before the dispatch runs.
        frame.WriteBuffer(buffer, 0, new byte[] { 7, 0, 0, 0 });
        frame.BeginComputePass();
        frame.SetComputePipeline(pipeline);
        frame.SetBindGroup(0, group);
        // Two workgroups of size 4 give invocations x = 0..7, one for each element.
        frame.DispatchWorkgroups(2);
        frame.EndComputePass();
        device.SubmitFrame(frame);

        var result = device.BufferBytes(buffer);
        Assert.Equal(70, BinaryPrimitives.ReadInt32LittleEndian(result));
        // Element 7 started at 7 and becomes 70, which shows that the last invocation ran.
        Assert.Equal(70, BinaryPrimitives.ReadInt32LittleEndian(result.AsSpan(7 * 4)));
        Assert.Equal(1, device.Dispatches);
    }

    [Fact]
    public void RasterizerFillsCoveredPixelsWithDepthAndCulling()
    {
        // Positions are given directly in clip space with w = 1.
        static SoftwareRasterizer.Vertex V(float x, float y, float z) => new() { Position = new Vector4(x, y, z, 1f), Color = Vector4.One };
        var raster = new SoftwareRasterizer(8, 8);
        raster.Clear(new Color(0f, 0f, 0f, 1f));
        // Lower-left half of the screen, counter-clockwise: 28 pixels below the diagonal plus the 8 centred on it.
        raster.DrawTriangle(V(-1, -1, 0.5f), V(1, -1, 0.5f), V(-1, 1, 0.5f));
        Assert.Equal(36, raster.Color.Count(p => p == 0xFFFFFFFFu));
        // Pixel (0, 7) lies in the lower-left corner, which puts row 7 at the bottom of the image.
        Assert.Equal(Color.White, raster.ColorAt(0, 7));

        // A farther triangle over the same pixels loses the depth test.
        var red = new SoftwareRasterizer.Vertex { Position = new Vector4(-1, -1, 0.9f, 1f), Color = new Vector4(1, 0, 0, 1) };
        // The new depth is 0.9 against the stored 0.5, so the farther fragments are rejected and
        // the pixel stays white.
        raster.DrawTriangle(red, red with { Position = new Vector4(1, -1, 0.9f, 1f) }, red with { Position = new Vector4(-1, 1, 0.9f, 1f) });
        Assert.Equal(Color.White, raster.ColorAt(0, 7));

        // Clockwise winding is culled as a back face.
        raster.CullBackface = true;
        raster.Clear(new Color(0f, 0f, 0f, 1f));
        // These are the same vertices with the last two swapped, which reverses the winding.
        raster.DrawTriangle(V(-1, -1, 0.5f), V(-1, 1, 0.5f), V(1, -1, 0.5f));
        Assert.DoesNotContain(0xFFFFFFFFu, raster.Color);
    }

    [Fact]
    public void PipelineHashFollowsStateAndTheBinaryCacheRoundTrips()
    {
        var layouts = new[] { new VertexBufferLayout(12, new[] { new VertexAttribute(0, VertexFormat.Float32x3, 0) }) };
        var opaque = new RenderPipelineDesc(new ShaderId(1), layouts, TextureFormat.Bgra8Unorm);
        var blended = new RenderPipelineDesc(new ShaderId(1), layouts, TextureFormat.Bgra8Unorm, blend: BlendState.AlphaBlend);
        ulong key = PipelineHash.Compute(opaque, 42);
        // Changing the ShaderId gives the same key, while the blend state and the second argument
        // each change it.
        Assert.Equal(key, PipelineHash.Compute(new RenderPipelineDesc(new ShaderId(9), layouts, TextureFormat.Bgra8Unorm), 42));
        Assert.NotEqual(key, PipelineHash.Compute(blended, 42));
        Assert.NotEqual(key, PipelineHash.Compute(opaque, 43));

        // The number passed to the constructor is checked on deserialize: a blob written under 3
        // loads under 3, and under 4 it yields an empty cache.
        var cache = new PipelineBinaryCache(3);
        cache.Store(key, new byte[] { 1, 2, 3 });
        byte[] blob = cache.Serialize();
        Assert.True(PipelineBinaryCache.Deserialize(blob, 3).TryGet(key, out var stored));
        Assert.Equal(new byte[] { 1, 2, 3 }, stored);
        Assert.Equal(0, PipelineBinaryCache.Deserialize(blob, 4).Count);
        // A blob missing its last byte loads as an empty cache rather than throwing.
        Assert.Equal(0, PipelineBinaryCache.Deserialize(blob[..^1], 3).Count);
    }

    [Fact]
    public void StateTrackerAsksForBarriersOnlyAcrossWrites()
    {
        var tracker = new ResourceStateTracker();
        // A read after a read needs no barrier, but any access next to a write does, including a
        // write after a write.
        Assert.False(tracker.RecordAndCheck(1, ResourceAccess.Read));
        Assert.False(tracker.RecordAndCheck(1, ResourceAccess.Read));
        Assert.True(tracker.RecordAndCheck(1, ResourceAccess.Write));
        Assert.True(tracker.RecordAndCheck(1, ResourceAccess.Write));
        // A resource with no recorded access needs no barrier.
        Assert.False(tracker.RequiresBarrier(2, ResourceAccess.Write));
        tracker.Reset();
        Assert.Equal(ResourceAccess.None, tracker.LastAccess(1));
    }
}
