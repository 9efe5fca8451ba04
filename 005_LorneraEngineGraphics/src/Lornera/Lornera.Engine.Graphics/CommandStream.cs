namespace Lornera.Engine.Graphics;

/// <summary>
/// Opcodes for the encoded frame command stream. A single byte comes before every command.
/// The framing is explicit rather than an implicit struct layout.
/// </summary>
public enum CommandOpcode : byte
{
    /// <summary>
    /// These numbers are the bytes in the stream, and SoftwareComputeDevice switches on them.
    /// Renumbering breaks any stream that was already encoded.
    /// </summary>
    BeginRenderPass = 1,
    SetPipeline = 2,
    SetBindGroup = 3,
    SetVertexBuffer = 4,
    SetIndexBuffer = 5,
    SetViewport = 6,
    SetScissor = 7,
    Draw = 8,
    DrawIndexed = 9,
    WriteBuffer = 10,
    EndRenderPass = 11,
    /// <summary>
    /// The aliases at the end share values with this member and DispatchWorkgroups. A switch may
    /// list only one name of each pair, or it fails to compile.
    /// </summary>
    BeginRenderPassMrt = 12,
    /// <summary>Opens a compute pass. Carries no payload.</summary>
    BeginComputePass = 13,
    /// <summary>Selects a compute pipeline: <c>pipeline:i32</c>.</summary>
    SetComputePipeline = 14,
    /// <summary>Dispatches groups of threads: <c>x:u32, y:u32, z:u32</c>.</summary>
    DispatchWorkgroups = 15,
    /// <summary>Closes the pass opened by <see cref="BeginComputePass"/>.</summary>
    EndComputePass = 16,
    /// <summary>Indirect draw: <c>bufferId:i32, offsetBytes:u32</c>. The GPU supplies
    /// <c>vertexCount, instanceCount, firstVertex, firstInstance</c> (four LE uint32).</summary>
    DrawIndirect = 17,
    /// <summary>Indirect indexed draw: <c>bufferId:i32, offsetBytes:u32</c>. The GPU supplies
    /// <c>indexCount, instanceCount, firstIndex, baseVertex, firstInstance</c> (five LE uint32).</summary>
    DrawIndexedIndirect = 18,
    /// <summary>End-of-frame marker.</summary>
    EndFrame = 255,

    /// <summary>Alias of <see cref="BeginRenderPassMrt"/>.</summary>
    BeginRenderPassMrT = BeginRenderPassMrt,
    /// <summary>Alias of <see cref="DispatchWorkgroups"/>.</summary>
    DispatchCompute = DispatchWorkgroups,
}
