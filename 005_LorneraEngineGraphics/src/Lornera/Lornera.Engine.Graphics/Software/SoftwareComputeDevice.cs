/*
 * Runs compute work on the CPU, holding plain byte arrays for buffers and replaying encoded
 * frames. Creation calls record what a dispatch needs: buffer storage, each compute pipeline's
 * workgroup size, and each bind group's binding-to-buffer map. RegisterKernel supplies the
 * delegate that stands in for a pipeline's shader. ReplayFrame walks the command stream, tracks
 * the current compute pipeline and bind group, applies WriteBuffer payloads, and calls
 * RunDispatch, while render commands have their payloads read and dropped. RunDispatch turns the
 * bind group's map into an array indexed by binding number and runs the kernel through
 * SoftwareCompute, and BufferBytes exposes the resulting storage.
 */
using System;
using System.Collections.Generic;
using Lornera.Engine.Core.Threading;

namespace Lornera.Engine.Graphics.Software;

/// <summary>
/// A <see cref="IGraphicsDevice"/> whose compute passes really run. They run on the CPU and are
/// fanned out across the engine's <see cref="IJobScheduler"/> when one is given.
///
/// <para>Buffer storage can carry initial data, and read-backs work. Render commands in a
/// replayed stream are read past and not executed.</para>
/// </summary>
public sealed class SoftwareComputeDevice : GraphicsDeviceBase
{
    /// <summary>
    /// Keyed by the raw BufferId value; each array keeps its creation size, so writes past its
    /// length are dropped.
    /// </summary>
    private readonly Dictionary<int, byte[]> _buffers = new();
    /// <summary>
    /// Workgroup size per compute pipeline id, which SoftwareCompute uses together with the group
    /// counts.
    /// </summary>
    private readonly Dictionary<int, (int X, int Y, int Z)> _pipelineWg = new();
    private readonly Dictionary<int, ComputeKernel> _kernels = new();
    /// <summary>
    /// Per bind group, maps binding number to raw buffer id, for buffer bindings only.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, int>> _bindGroupBuffers = new();
    /// <summary>
    /// When null, dispatches use the SoftwareCompute overload that takes no scheduler.
    /// </summary>
    private readonly IJobScheduler? _scheduler;

    /// <summary>Dispatches executed since construction.</summary>
    public int Dispatches { get; private set; }

    public SoftwareComputeDevice(IJobScheduler? scheduler = null) : base(8192)
    {
        _scheduler = scheduler;
    }

    public override BackendKind Backend => BackendKind.Null;

    public override GpuCapabilities Capabilities => GpuCapabilities.FullWebGpu(TextureFormat.Bgra8Unorm);

    protected override void OnCreateBuffer(BufferId id, in BufferDesc desc)
    {
        // A negative size gives an empty array. Initial data longer than the buffer is truncated,
        // and shorter data leaves the rest zero; for example, SizeBytes 16 with 4 bytes of data
        // fills bytes 0 to 3.
        var storage = new byte[Math.Max(0, desc.SizeBytes)];
        if (!desc.InitialData.IsEmpty)
        {
            desc.InitialData.Span.Slice(0, Math.Min(desc.InitialData.Length, storage.Length))
                .CopyTo(storage);
        }
        _buffers[id.Value] = storage;
    }

    /// <summary>
    /// Textures, samplers, shader modules and layouts keep no state on this device.
    /// </summary>
    protected override void OnCreateTexture(TextureId id, in TextureDesc desc)
    {
    }

    protected override void OnCreateSampler(SamplerId id, in SamplerDesc desc)
    {
    }

    protected override void OnCreateShader(ShaderId id, in ShaderModuleDesc desc)
    {
    }

    protected override void OnCreateBindGroupLayout(BindGroupLayoutId id, in BindGroupLayoutDesc desc)
    {
    }

    protected override void OnCreatePipeline(PipelineId id, in RenderPipelineDesc desc)
    {
        // A render pipeline is accepted but nothing consumes it here.
    }

    protected override void OnCreateComputePipeline(ComputePipelineId id, in ComputePipelineDesc desc)
    {
        // RunDispatch falls back to 1, 1, 1 only for a pipeline id that has no entry here.
        _pipelineWg[id.Value] = (desc.WorkgroupSizeX, desc.WorkgroupSizeY, desc.WorkgroupSizeZ);
    }

    protected override void OnCreateBindGroup(BindGroupId id, in BindGroupDesc desc)
    {
        var map = new Dictionary<int, int>();
        foreach (var entry in desc.Entries)
        {
            // Texture and sampler entries are skipped, and a later entry with the same binding
            // overwrites an earlier one.
            if (entry.Type is BindingType.StorageBuffer or BindingType.UniformBuffer
                or BindingType.ReadOnlyStorageBuffer)
            {
                map[entry.Binding] = entry.Buffer.Value;
            }
        }
        _bindGroupBuffers[id.Value] = map;
    }

    public override void WriteBuffer(BufferId buffer, int offset, ReadOnlySpan<byte> data)
    {
        // A write to an unknown buffer or past the end is ignored as a whole, not applied in part;
        // for example, 8 bytes at offset 12 into a 16-byte buffer change nothing.
        if (_buffers.TryGetValue(buffer.Value, out var storage) &&
            offset >= 0 && offset + data.Length <= storage.Length)
        {
            data.CopyTo(storage.AsSpan(offset));
        }
    }

    /// <summary>
    /// Registers the CPU implementation of a compute pipeline. This is the counterpart to creating
    /// one on a GPU. A dispatch of a pipeline with no registered kernel does nothing.
    /// </summary>
    public void RegisterKernel(ComputePipelineId pipeline, ComputeKernel kernel)
    {
        // Replaces any kernel already registered for the id. The call must come before the replay
        // whose dispatch should run the kernel.
        _kernels[pipeline.Value] = kernel;
    }

    /// <summary>Reads back a buffer's current contents.</summary>
    public byte[] BufferBytes(BufferId id)
    {
        // Returns the device's own array, so later writes and dispatches show through it, and
        // changes made by the caller alter the buffer; an unknown id gives an empty array.
        return _buffers.TryGetValue(id.Value, out var storage) ? storage : Array.Empty<byte>();
    }

    public override void DestroyBuffer(BufferId id)
    {
        _buffers.Remove(id.Value);
    }

    /// <summary>
    /// Removes both the workgroup size and the kernel, so reusing the id needs a fresh
    /// RegisterKernel.
    /// </summary>
    public override void DestroyComputePipeline(ComputePipelineId id)
    {
        _pipelineWg.Remove(id.Value);
        _kernels.Remove(id.Value);
    }

    public override void DestroyBindGroup(BindGroupId id)
    {
        _bindGroupBuffers.Remove(id.Value);
    }

    public override void Dispose()
    {
        _bindGroupBuffers.Clear();
        _kernels.Clear();
        _pipelineWg.Clear();
        _buffers.Clear();
        base.Dispose();
    }

    protected override void ReplayFrame(FrameRecorder frame, ReadOnlySpan<byte> stream)
    {
        var reader = new CommandStreamReader(stream);
        // Both start at 0 and reset at each compute pass, so bindings from an earlier pass do not
        // carry over.
        int pipeline = 0, bindGroup = 0;
        while (reader.Next(out var op))
        {
            switch (op)
            {
                case CommandOpcode.BeginComputePass:
                    pipeline = 0;
                    bindGroup = 0;
                    break;
                case CommandOpcode.SetComputePipeline:
                    pipeline = reader.ReadI32();
                    break;
                case CommandOpcode.SetBindGroup:
                    // The slot is ignored, so only the most recent bind group counts, whichever
                    // slot it was set on.
                    reader.ReadU32(); // slot
                    bindGroup = reader.ReadI32();
                    break;
                case CommandOpcode.DispatchWorkgroups:
                    var gx = reader.ReadU32();
                    var gy = reader.ReadU32();
                    var gz = reader.ReadU32();
                    // Group counts are unsigned in the stream; the unchecked casts turn values
                    // above int.MaxValue into negative numbers.
                    RunDispatch(pipeline, bindGroup, unchecked((int)gx), unchecked((int)gy), unchecked((int)gz));
                    break;
                case CommandOpcode.WriteBuffer:
                {
                    var buffer = reader.ReadI32();
                    var offset = (int)reader.ReadU32();
                    var length = (int)reader.ReadU32();
                    // The payload is consumed even when the buffer is missing or too small, so the
                    // reader still lands on the next opcode.
                    var payload = reader.ReadBytes(length);
                    if (_buffers.TryGetValue(buffer, out var storage) && (uint)(offset + length) <= (uint)storage.Length)
                    {
                        payload.CopyTo(storage.AsSpan(offset));
                    }
                    break;
                }
                // Render commands have no effect here, but each field must be read at the width
                // and in the order it was encoded, or every later opcode would be read from the
                // wrong bytes.
                case CommandOpcode.BeginRenderPass:
                    reader.ReadI32();
                    reader.ReadU8();
                    reader.ReadU8();
                    for (var i = 0; i < 4; i++) reader.ReadF32();
                    reader.ReadI32();
                    reader.ReadI32();
                    reader.ReadU8();
                    reader.ReadI32();
                    reader.ReadF32();
                    break;
                case CommandOpcode.BeginRenderPassMrt:
                    // A count byte is followed by that many per-attachment records, and then the
                    // trailing fields appear once.
                    var count = reader.ReadU8();
                    for (var i = 0; i < count; i++)
                    {
                        reader.ReadI32();
                        reader.ReadU8();
                        reader.ReadU8();
                        for (var k = 0; k < 4; k++) reader.ReadF32();
                        reader.ReadI32();
                        reader.ReadI32();
                    }
                    reader.ReadU8();
                    reader.ReadI32();
                    reader.ReadF32();
                    break;
                case CommandOpcode.SetPipeline:
                    reader.ReadI32();
                    break;
                case CommandOpcode.SetVertexBuffer:
                    reader.ReadU32();
                    reader.ReadI32();
                    break;
                case CommandOpcode.SetIndexBuffer:
                    reader.ReadI32();
                    reader.ReadU8();
                    break;
                case CommandOpcode.SetViewport:
                    for (var i = 0; i < 6; i++) reader.ReadF32();
                    break;
                case CommandOpcode.SetScissor:
                    for (var i = 0; i < 4; i++) reader.ReadI32();
                    break;
                case CommandOpcode.Draw:
                    reader.ReadU32();
                    reader.ReadU32();
                    reader.ReadU32();
                    reader.ReadU32();
                    break;
                case CommandOpcode.DrawIndexed:
                    reader.ReadU32();
                    reader.ReadU32();
                    reader.ReadU32();
                    reader.ReadI32();
                    reader.ReadU32();
                    break;
                case CommandOpcode.DrawIndirect:
                case CommandOpcode.DrawIndexedIndirect:
                    reader.ReadI32();
                    reader.ReadU32();
                    break;
                case CommandOpcode.EndComputePass:
                case CommandOpcode.EndRenderPass:
                    break;
                // Any opcode without a case here throws, so a new opcode needs its own case that
                // reads its payload.
                default:
                    throw new InvalidOperationException($"Unknown opcode {op} in command stream.");
            }
        }
    }

    private void RunDispatch(int pipeline, int bindGroup, int gx, int gy, int gz)
    {
        if (!_kernels.TryGetValue(pipeline, out var kernel))
        {
            // Dispatches is not incremented on this path.
            return; // no registered implementation — the pass is recorded but models nothing
        }

        var (wx, wy, wz) = _pipelineWg.TryGetValue(pipeline, out var wg) ? wg : (1, 1, 1);

        // Stays empty when the bind group is unknown or has no buffer bindings, so the kernel then
        // receives no buffers.
        var bound = Array.Empty<byte[]>();
        if (_bindGroupBuffers.TryGetValue(bindGroup, out var map) && map.Count > 0)
        {
            // The array is sized by the highest binding number, so gaps stay null; bindings 0 and
            // 3, for example, give four slots with slots 1 and 2 null.
            var maxBinding = -1;
            foreach (var key in map.Keys)
            {
                if (key > maxBinding) maxBinding = key;
            }
            bound = new byte[maxBinding + 1][];
            foreach (var (binding, bufferId) in map)
            {
                // A binding whose buffer was destroyed or never created is also null.
                bound[binding] = _buffers.TryGetValue(bufferId, out var storage) ? storage : null!;
            }
        }

        // Every kernel call in this dispatch receives this same ComputeBuffers over the live
        // storage arrays, so its writes are visible through BufferBytes afterwards.
        var buffers = new ComputeBuffers(bound);
        // Counted before any thread runs, and only for dispatches that found a kernel.
        Dispatches++;
        if (_scheduler is not null)
        {
            SoftwareCompute.Dispatch(_scheduler, gx, gy, gz, wx, wy, wz, (ix, iy, iz) => kernel(ix, iy, iz, buffers));
        }
        else
        {
            SoftwareCompute.Dispatch(gx, gy, gz, wx, wy, wz, (ix, iy, iz) => kernel(ix, iy, iz, buffers));
        }
    }
}
