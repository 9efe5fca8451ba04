using System;
using System.Runtime.CompilerServices;
using System.Buffers.Binary;

using Lornera.Engine.Core;

namespace Lornera.Engine.Graphics
{
    /// <summary>
    /// Builds a compact, backend-agnostic command stream for one frame.
    /// <para>
    /// The recorder serialises render/compute state and draw calls into a byte buffer
    /// that an executor can decode and execute. The buffer's binary layout is the
    /// backend contract: any executor must read the same stream identically.
    /// </para>
    /// The stream never targets a specific graphics API type so a backend can
    /// replay it from a plain little-endian byte array.
    /// </summary>
    public sealed class FrameRecorder
    {
        /// <summary>The 32-bit magic value 'CGPU' (little-endian) at the start of every command stream.</summary>
        public const uint StreamMagic = 0x55_50_47_43u; // 'C' 'G' 'P' 'U'
        /// <summary>Command-stream binary version (the byte layout).</summary>
        public const ushort StreamVersion = 3;
        /// <summary>
        /// Upload data is written inline into the stream, so uploads also count toward the 64 MiB
        /// stream limit. In practice up to 48 MiB of uploads fit inside it.
        /// </summary>
        public const int MaxDynamicUploadBytes = 48 * 1024 * 1024;
        public const int MaxCommandStreamBytes = 64 * 1024 * 1024;

        private readonly ByteBuffer _buffer;
        private int _commandCount;
        private int _drawCount;
        private int _dynamicUploadBytes;
        private bool _inPass;
        private bool _inComputePass;
        private bool _ended;
        private long _recordingId;
        /// <summary>
        /// Bit n is set if the recording made n Resets ago was submitted. Bit 0 is the current
        /// RecordingId.
        /// </summary>
        private ulong _submittedHistory;

        /// <param name="initialCapacity">Initial size of the command buffer (grows as needed).</param>
        public FrameRecorder(int initialCapacity = 4096)
        {
            _buffer = new ByteBuffer(initialCapacity);
            // Until the first Reset every command throws through EnsureRecording, because no
            // header has been written yet.
            _ended = true; // no recording in progress
        }

        /// <summary>The recorded command stream (valid until <see cref="Reset"/>).</summary>
        public ReadOnlySpan<byte> CommandBuffer => _buffer.WrittenSpan;

        /// <summary>Raw byte-array view of the command stream for external executors.</summary>
        /// <remarks>
        /// May be longer than <see cref="ByteLength"/>; callers must slice to the written length.
        /// The returned array is invalidated by the next <see cref="Reset"/>.
        /// </remarks>
        public byte[] RawArray => _buffer.RawArray;

        public int CommandCount => _commandCount;
        public int DrawCount => _drawCount;
        public int ByteLength => _buffer.Length;
        public int DynamicUploadBytes => _dynamicUploadBytes;
        public int RemainingDynamicUploadBytes => MaxDynamicUploadBytes - _dynamicUploadBytes;
        public long RecordingId => _recordingId;

        /// <summary>Clears the recorder for reuse. Increments <see cref="RecordingId"/>.</summary>
        public void Reset()
        {
            _recordingId++;
            // Ages every earlier recording by one bit and starts the new one as not submitted.
            // Recordings more than 63 Resets old drop out of the 64-bit history.
            _submittedHistory <<= 1;
            _buffer.Clear();
            _commandCount = 0;
            _drawCount = 0;
            _dynamicUploadBytes = 0;
            _inPass = false;
            _inComputePass = false;
            // The header is written straight after Clear, so CommandBuffer always begins with
            // magic, version and reserved before any command.
            _ended = false;
            // Write version/magic header.
            _buffer.WriteUInt32(StreamMagic);
            _buffer.WriteUInt16(StreamVersion);
            _buffer.WriteUInt16(0); // reserved
        }

        /// <summary>True iff this exact recording was consumed by the underlying platform.</summary>
        public bool WasSubmitted(long recordingId)
        {
            // Age 0 is the current recording. With RecordingId 10, asking about 7 gives age 3 and
            // tests bit 3. A future id makes age negative, which the ulong cast turns huge, so it
            // returns false, as does any age of 64 or more.
            long age = _recordingId - recordingId;
            return (ulong)age < 64 && (_submittedHistory & (1UL << (int)age)) != 0;
        }

        /// <summary>
        /// Marks only the recording currently identified by RecordingId.
        /// </summary>
        internal void MarkSubmitted() => _submittedHistory |= 1;

        // --- Command recording (state commands) ---

        /// <summary>Starts a render pass. Must be matched by <see cref="EndRenderPass"/>.</summary>
        public void BeginRenderPass(in RenderPassDesc pass)
        {
            EnsureRecording();
            if (_inPass) throw new InvalidOperationException("Already inside a render pass.");
            if (_inComputePass) throw new InvalidOperationException("Cannot begin a render pass inside a compute pass.");
            // Room is checked before _inPass is set, so a rejected pass leaves the recorder
            // outside a pass. Each attachment is 30 bytes. The fixed part is 11 bytes (opcode,
            // count, has-depth, depth target, depth clear) for MRT and 10 for a single attachment.
            // For example, 3 colour targets reserve 11 + 90 = 101 bytes, and one target reserves
            // 40.
            EnsureStreamRoom(pass.ColorCount > 1 ? 11L + 30L * pass.ColorCount : 40L);
            _inPass = true;
            // A ColorCount of 0 or 1 uses the single-attachment layout, which always writes
            // pass.Color.
            if (pass.ColorCount > 1) { EncodeMrtPass(in pass); _commandCount++; return; }
            _buffer.WriteByte((byte)CommandOpcode.BeginRenderPass);
            WriteColorAttachment(in pass.Color);
            _buffer.WriteByte(pass.HasDepth ? (byte)1 : (byte)0);
            _buffer.WriteInt32(pass.DepthTarget.Value);
            _buffer.WriteSingle(pass.DepthClear);
            _commandCount++;
        }

        /// <summary>
        /// Serialises the multi-attachment pass body for
        /// <see cref="BeginRenderPass"/>'s MRT layout: opcode
        /// <see cref="CommandOpcode.BeginRenderPassMrt"/>, a byte colour count, then each slot
        /// (target/load/store/clear/resolve/arrayLayer) and the depth fields.
        /// </summary>
        private void EncodeMrtPass(in RenderPassDesc pass)
        {
            _buffer.WriteByte((byte)CommandOpcode.BeginRenderPassMrt);
            // The colour count is stored in one byte, followed by that many 30-byte attachment
            // records.
            _buffer.WriteByte((byte)pass.ColorCount);
            for (int i = 0; i < pass.ColorCount; i++)
            {
                var a = pass.ColorAt(i);
                WriteColorAttachment(in a);
            }
            _buffer.WriteByte(pass.HasDepth ? (byte)1 : (byte)0);
            _buffer.WriteInt32(pass.DepthTarget.Value);
            _buffer.WriteSingle(pass.DepthClear);
        }

        /// <summary>
        /// This 30-byte record order is target i32, load u8, store u8, clear RGBA as four f32,
        /// resolve i32, array layer i32. The executor must read it identically, so a change here
        /// means a new StreamVersion.
        /// </summary>
        private void WriteColorAttachment(in ColorAttachment a)
        {
            _buffer.WriteInt32(a.Target.Value);
            _buffer.WriteByte((byte)a.LoadOp);
            _buffer.WriteByte((byte)a.StoreOp);
            _buffer.WriteSingle(a.ClearColor.R);
            _buffer.WriteSingle(a.ClearColor.G);
            _buffer.WriteSingle(a.ClearColor.B);
            _buffer.WriteSingle(a.ClearColor.A);
            // Per-attachment MSAA resolve target.
            _buffer.WriteInt32(a.ResolveTarget.Value);
            // Which 2D-array layer to render into (0 for a non-array texture).
            _buffer.WriteInt32(a.ArrayLayer);
        }

        public void SetPipeline(PipelineId pipeline)
        {
            RequireRenderPass(nameof(SetPipeline));
            // Each reservation is one opcode byte plus its operands: here 1 + 4, and for
            // SetBindGroup 1 + 4 + 4 = 9.
            EnsureStreamRoom(5);
            _buffer.WriteByte((byte)CommandOpcode.SetPipeline);
            _buffer.WriteInt32(pipeline.Value);
            _commandCount++;
        }

        public void SetBindGroup(uint slot, BindGroupId group)
        {
            // Unlike the other binding commands, bind groups are accepted in either a render or a
            // compute pass.
            RequireAnyPass(nameof(SetBindGroup));
            EnsureStreamRoom(9);
            _buffer.WriteByte((byte)CommandOpcode.SetBindGroup);
            _buffer.WriteUInt32(slot);
            _buffer.WriteInt32(group.Value);
            _commandCount++;
        }

        public void SetVertexBuffer(uint slot, BufferId vb)
        {
            RequireRenderPass(nameof(SetVertexBuffer));
            EnsureStreamRoom(9);
            _buffer.WriteByte((byte)CommandOpcode.SetVertexBuffer);
            _buffer.WriteUInt32(slot);
            _buffer.WriteInt32(vb.Value);
            _commandCount++;
        }

        public void SetIndexBuffer(BufferId ib, IndexFormat format)
        {
            RequireRenderPass(nameof(SetIndexBuffer));
            EnsureStreamRoom(6);
            _buffer.WriteByte((byte)CommandOpcode.SetIndexBuffer);
            _buffer.WriteInt32(ib.Value);
            _buffer.WriteByte((byte)format);
            _commandCount++;
        }

        public void SetViewport(float x, float y, float width, float height, float minDepth = 0f, float maxDepth = 1f)
        {
            RequireRenderPass(nameof(SetViewport));
            EnsureStreamRoom(25);
            _buffer.WriteByte((byte)CommandOpcode.SetViewport);
            _buffer.WriteSingle(x);
            _buffer.WriteSingle(y);
            _buffer.WriteSingle(width);
            _buffer.WriteSingle(height);
            _buffer.WriteSingle(minDepth);
            _buffer.WriteSingle(maxDepth);
            _commandCount++;
        }

        public void SetScissor(int x, int y, int width, int height)
        {
            RequireRenderPass(nameof(SetScissor));
            EnsureStreamRoom(17);
            _buffer.WriteByte((byte)CommandOpcode.SetScissor);
            _buffer.WriteInt32(x);
            _buffer.WriteInt32(y);
            _buffer.WriteInt32(width);
            _buffer.WriteInt32(height);
            _commandCount++;
        }

        public void Draw(uint vertexCount, uint instanceCount = 1, uint firstVertex = 0, uint firstInstance = 0)
        {
            RequireRenderPass(nameof(Draw));
            EnsureStreamRoom(17);
            _buffer.WriteByte((byte)CommandOpcode.Draw);
            _buffer.WriteUInt32(vertexCount);
            _buffer.WriteUInt32(instanceCount);
            _buffer.WriteUInt32(firstVertex);
            _buffer.WriteUInt32(firstInstance);
            _commandCount++;
            _drawCount++;
        }

        public void DrawIndexed(uint indexCount, uint instanceCount = 1, uint firstIndex = 0,
                                int baseVertex = 0, uint firstInstance = 0)
        {
            RequireRenderPass(nameof(DrawIndexed));
            EnsureStreamRoom(21);
            _buffer.WriteByte((byte)CommandOpcode.DrawIndexed);
            _buffer.WriteUInt32(indexCount);
            _buffer.WriteUInt32(instanceCount);
            _buffer.WriteUInt32(firstIndex);
            _buffer.WriteInt32(baseVertex);
            _buffer.WriteUInt32(firstInstance);
            _commandCount++;
            _drawCount++;
        }

        /// <summary>Draws with vertex/instance counts read from an indirect-argument buffer at <paramref name="argOffset"/>. See CommandOpcode.DrawIndirect.</summary>
        public void DrawIndirect(BufferId argBuffer, int argOffset)
        {
            RequireRenderPass(nameof(DrawIndirect));
            EnsureStreamRoom(9);
            _buffer.WriteByte((byte)CommandOpcode.DrawIndirect);
            _buffer.WriteInt32(argBuffer.Value);
            _buffer.WriteUInt32((uint)argOffset);
            _commandCount++;
            _drawCount++;   // one submission, n draws unknown to the CPU
        }

        /// <summary>Indexed counterpart of <see cref="DrawIndirect"/>. See CommandOpcode.DrawIndexedIndirect.</summary>
        public void DrawIndexedIndirect(BufferId argBuffer, int argOffset)
        {
            RequireRenderPass(nameof(DrawIndexedIndirect));
            EnsureStreamRoom(9);
            _buffer.WriteByte((byte)CommandOpcode.DrawIndexedIndirect);
            _buffer.WriteInt32(argBuffer.Value);
            _buffer.WriteUInt32((uint)argOffset);
            _commandCount++;
            _drawCount++;
        }

        public void WriteBuffer(BufferId dst, int offset, ReadOnlySpan<byte> data)
        {
            // Buffer writes need only an open recording, not a pass, so they can sit between
            // passes.
            EnsureRecording();
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset), offset, "Buffer offsets cannot be negative.");
            // Both limits are checked before any byte is written, so a rejected upload leaves the
            // stream and the counters unchanged.
            EnsureDynamicUploadCapacity(data.Length);
            _buffer.WriteByte((byte)CommandOpcode.WriteBuffer);
            _buffer.WriteInt32(dst.Value);
            _buffer.WriteUInt32((uint)offset);
            _buffer.WriteUInt32((uint)data.Length);
            _buffer.WriteBytes(data);
            _dynamicUploadBytes += data.Length;
            _commandCount++;
        }

        /// <summary>
        /// Rejects a frame that would produce an unbounded command stream: the whole-frame
        /// guard on dynamic buffer uploads and on the encoded stream size.
        /// </summary>
        public void EnsureDynamicUploadCapacity(int dataLength)
            => EnsureDynamicUploadCapacity(dataLength, 1);

        /// <summary>
        /// Only checks and never reserves anything. Each upload costs 13 bytes of framing (opcode,
        /// dst, offset, length) plus its data. For example, 2 uploads totalling 1000 bytes need
        /// 1026 stream bytes.
        /// </summary>
        public void EnsureDynamicUploadCapacity(long dataLength, int uploadCount)
        {
            EnsureRecording();
            if (dataLength < 0)
                throw new ArgumentOutOfRangeException(nameof(dataLength));
            if (uploadCount < 0)
                throw new ArgumentOutOfRangeException(nameof(uploadCount));

            long nextDynamicBytes;
            long encodedLength;
            try
            {
                nextDynamicBytes = checked(_dynamicUploadBytes + dataLength);
                encodedLength = checked(dataLength + 13L * uploadCount);
            }
            catch (OverflowException)
            {
                // Arithmetic overflow is reported with the same message as the normal limit
                // breach.
                throw new InvalidOperationException(
                    $"Dynamic buffer uploads would exceed the {MaxDynamicUploadBytes}-byte per-frame limit.");
            }
            if (nextDynamicBytes > MaxDynamicUploadBytes)
                throw new InvalidOperationException(
                    $"Dynamic buffer uploads would exceed the {MaxDynamicUploadBytes}-byte per-frame limit.");
            EnsureStreamRoom(encodedLength);
        }

        public void EndRenderPass()
        {
            EnsureRecording();
            if (!_inPass) throw new InvalidOperationException("Not inside a render pass.");
            // Room is checked before _inPass is cleared, so if this throws the pass is still open.
            EnsureStreamRoom(1);
            _inPass = false;
            _buffer.WriteByte((byte)CommandOpcode.EndRenderPass);
            _commandCount++;
        }

        // --- Compute passes ---

        /// <summary>Starts a compute pass. Must be matched by <see cref="EndComputePass"/>.</summary>
        public void BeginComputePass()
        {
            EnsureRecording();
            if (_inPass) throw new InvalidOperationException("Cannot begin a compute pass inside a render pass.");
            if (_inComputePass) throw new InvalidOperationException("Already inside a compute pass.");
            EnsureStreamRoom(1);
            _inComputePass = true;
            _buffer.WriteByte((byte)CommandOpcode.BeginComputePass);
            _commandCount++;
        }

        /// <summary>Binds a compute pipeline. Must be inside a compute pass.</summary>
        public void SetComputePipeline(ComputePipelineId pipeline)
        {
            RequireComputePass(nameof(SetComputePipeline));
            EnsureStreamRoom(5);
            _buffer.WriteByte((byte)CommandOpcode.SetComputePipeline);
            _buffer.WriteInt32(pipeline.Value);
            _commandCount++;
        }

        /// <summary>
        /// Dispatches <paramref name="x"/>·<paramref name="y"/>·<paramref name="z"/>
        /// workgroups of the bound compute pipeline.
        /// </summary>
        public void DispatchWorkgroups(uint x, uint y = 1, uint z = 1)
        {
            RequireComputePass(nameof(DispatchWorkgroups));
            EnsureStreamRoom(13);
            _buffer.WriteByte((byte)CommandOpcode.DispatchWorkgroups);
            _buffer.WriteUInt32(x);
            _buffer.WriteUInt32(y);
            _buffer.WriteUInt32(z);
            _commandCount++;
        }

        /// <summary>Ends the current compute pass.</summary>
        public void EndComputePass()
        {
            EnsureRecording();
            if (!_inComputePass) throw new InvalidOperationException("Not inside a compute pass.");
            EnsureStreamRoom(1);
            _inComputePass = false;
            _buffer.WriteByte((byte)CommandOpcode.EndComputePass);
            _commandCount++;
        }

        /// <summary>Marks the end of the frame's recording.</summary>
        public void EndFrame()
        {
            EnsureRecording();
            if (_inPass) throw new InvalidOperationException("Render pass left open at end of frame.");
            if (_inComputePass) throw new InvalidOperationException("Compute pass left open at end of frame.");
            EnsureStreamRoom(1);
            _buffer.WriteByte((byte)CommandOpcode.EndFrame);
            _ended = true;
        }

        // --- Helpers ---

        private void EnsureRecording()
        {
            if (_ended)
                throw new InvalidOperationException(
                    "The frame recorder is closed. Begin a new recording before appending commands.");
        }

        private void RequireRenderPass(string operation)
        {
            EnsureRecording();
            if (!_inPass)
                throw new InvalidOperationException($"{operation} requires an open render pass.");
        }

        private void RequireComputePass(string operation)
        {
            EnsureRecording();
            if (!_inComputePass)
                throw new InvalidOperationException($"{operation} requires an open compute pass.");
        }

        private void RequireAnyPass(string operation)
        {
            EnsureRecording();
            if (!_inPass && !_inComputePass)
                throw new InvalidOperationException($"{operation} requires an open render or compute pass.");
        }

        /// <summary>
        /// The long arithmetic keeps the sum from wrapping. The limit includes the 8-byte header,
        /// and a negative length is rejected outright.
        /// </summary>
        private void EnsureStreamRoom(long encodedLength)
        {
            if (encodedLength < 0 || _buffer.Length + encodedLength > MaxCommandStreamBytes)
                throw new InvalidOperationException(
                    $"The frame command stream would exceed the {MaxCommandStreamBytes}-byte limit.");
        }

    }

}
