/*
 * Exercises frame recording. A FrameRecorder writes commands into a byte stream and checks pass
 * nesting as each command is recorded, and NullGraphicsDevice replays the stream and computes its
 * Stats from the stream itself. Other tests merge several recorders' streams into one. They also
 * cover the FrameRing, where a slot goes from acquired to published to taken and returns to the
 * free pool only through Recycle.
 */
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Tests.Graphics;

public class FrameRecordingTests
{
    /// <summary>
    /// Builds a pipeline with no vertex buffers, so the tests differ only in primitive topology.
    /// </summary>
    private static PipelineId Pipeline(NullGraphicsDevice device, PrimitiveTopology topology)
    {
        var shader = device.CreateShaderModule(new ShaderModuleDesc(ShaderStage.Vertex | ShaderStage.Fragment, "wgsl"));
        return device.CreateRenderPipeline(new RenderPipelineDesc(shader, Array.Empty<VertexBufferLayout>(), TextureFormat.Bgra8Unorm, topology));
    }

    [Fact]
    public void RecordedFrameReplaysOnTheNullDevice()
    {
        var device = new NullGraphicsDevice(64, 32);
        var pipeline = Pipeline(device, PrimitiveTopology.TriangleList);
        var frame = device.BeginFrame();
        frame.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(Color.CornflowerBlue)));
        frame.SetPipeline(pipeline);
        frame.Draw(6, instanceCount: 2);
        frame.EndRenderPass();
        long recording = frame.RecordingId;
        device.SubmitFrame(frame);

        Assert.Equal(1, device.Stats.Passes);
        Assert.Equal(1, device.Stats.DrawCalls);
        // With TriangleList, 6 vertices give 2 triangles per instance, and 2 instances give 4.
        Assert.Equal(4, device.Stats.TrianglesApprox);
        Assert.Equal(Color.CornflowerBlue, device.Stats.LastClearColor);
        // The 40 and the 17 match the BeginRenderPass and Draw records that the merge test reads:
        // one opcode byte plus 39 and 16 payload bytes.
        Assert.Equal(8 + 40 + 5 + 17 + 1 + 1, device.LastFrameBytes.Length);
        // The recording id is read before submission, so WasSubmitted is asked about that exact
        // recording.
        Assert.True(frame.WasSubmitted(recording));
        Assert.Equal(1, device.SubmitCount);
    }

    [Fact]
    public void MultiTargetPassesAndStripsAreCountedFromTheStream()
    {
        var device = new NullGraphicsDevice();
        var strip = Pipeline(device, PrimitiveTopology.TriangleStrip);
        var frame = device.BeginFrame();
        var red = new Color(1f, 0f, 0f);
        frame.BeginRenderPass(new RenderPassDesc(new[]
        {
            new ColorAttachment(new TextureId(5), LoadOp.Clear, red),
            new ColorAttachment(new TextureId(6), LoadOp.Clear, Color.White),
        }));
        frame.SetPipeline(strip);
        frame.DrawIndexed(5);
        frame.WriteBuffer(new BufferId(1), 0, new byte[12]);
        frame.EndRenderPass();
        device.SubmitFrame(frame);

        Assert.Equal(2, device.Stats.LastColorTargetCount);
        // There are two clear attachments, and LastClearColor reports the first target's color,
        // red.
        Assert.Equal(red, device.Stats.LastClearColor);
        // A triangle strip of 5 indices yields 5 - 2 = 3 triangles.
        Assert.Equal(3, device.Stats.TrianglesApprox);
        // BytesWritten counts the 12-byte WriteBuffer payload recorded inside the pass.
        Assert.Equal(12, device.Stats.BytesWritten);
    }

    [Fact]
    public void RecorderRejectsCommandsOutsideTheirPass()
    {
        var device = new NullGraphicsDevice();
        var frame = device.BeginFrame();
        Assert.Throws<InvalidOperationException>(() => frame.Draw(3));
        Assert.Throws<InvalidOperationException>(() => frame.DispatchWorkgroups(1));
        // While a render pass is open, a compute pass can't begin and the frame can't be
        // submitted.
        frame.BeginRenderPass(new RenderPassDesc(ColorAttachment.None));
        Assert.Throws<InvalidOperationException>(() => frame.BeginComputePass());
        Assert.Throws<InvalidOperationException>(() => device.SubmitFrame(frame));
        // A negative buffer offset is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => frame.WriteBuffer(BufferId.None, -1, new byte[1]));
    }

    [Fact]
    public void MergedStreamsKeepOneHeaderAndEveryCommand()
    {
        // Recorder a ends its frame explicitly, while b closes its pass but never calls EndFrame;
        // both streams still merge.
        var a = new FrameRecorder(); a.Reset();
        a.BeginComputePass(); a.DispatchWorkgroups(2); a.EndComputePass(); a.EndFrame();
        var b = new FrameRecorder(); b.Reset();
        b.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(Color.White))); b.Draw(3); b.EndRenderPass();

        byte[] merged = CommandStreamMerger.Merge(new[] { a, b });

        var reader = new CommandStreamReader(merged);
        var ops = new List<CommandOpcode>();
        // The reader returns only the opcode, and the test must consume that opcode's payload
        // itself; a wrong skip length would misalign every later opcode.
        while (reader.Next(out var op))
        {
            ops.Add(op);
            switch (op)
            {
                // DispatchWorkgroups carries three 32-bit counts, and only X was set, to 2.
                case CommandOpcode.DispatchWorkgroups: Assert.Equal(2u, reader.ReadU32()); reader.ReadU32(); reader.ReadU32(); break;
                case CommandOpcode.BeginRenderPass: reader.ReadBytes(39); break;
                case CommandOpcode.Draw: Assert.Equal(3u, reader.ReadU32()); reader.ReadBytes(12); break;
            }
        }
        Assert.Equal(new[] { CommandOpcode.BeginComputePass, CommandOpcode.DispatchWorkgroups, CommandOpcode.EndComputePass,
            CommandOpcode.BeginRenderPass, CommandOpcode.Draw, CommandOpcode.EndRenderPass }, ops);
        Assert.True(reader.AtEnd);
        // A recorder that was never Reset contributes no bytes, so the merged output is identical.
        Assert.Equal(merged, CommandStreamMerger.Merge(new[] { a, new FrameRecorder(), b }));   // a never-reset recorder adds nothing
    }

    [Fact]
    public void FrameRingCyclesSlotsOnlyAfterThePollerRecyclesThem()
    {
        var ring = new FrameRing(depth: 2);
        Assert.True(ring.TryAcquire(out var first));
        Assert.True(ring.TryAcquire(out var second));
        // With depth 2, two slots can be out at once, so a third acquire fails.
        Assert.False(ring.TryAcquire(out _));

        ring.Publish(second);
        ring.Publish(first);
        // Ready slots come out in publish order, so second, which was published first, is taken
        // first.
        Assert.True(ring.TryTakeReady(out var taken));
        Assert.Equal(second.Index, taken.Index);
        // A taken slot still can't be acquired until Recycle returns it.
        Assert.False(ring.TryAcquire(out _));
        ring.Recycle(taken);
        Assert.True(ring.TryAcquire(out var again));
        Assert.Equal(second.Index, again.Index);
        // first is still waiting in the ready queue.
        Assert.Equal(1, ring.ReadyCount);
    }
}
