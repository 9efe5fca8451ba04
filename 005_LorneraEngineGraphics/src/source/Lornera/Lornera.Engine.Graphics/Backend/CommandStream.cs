using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Lornera.Engine.Graphics
{
    /// <summary>
    /// Concatenates per-pass <see cref="FrameRecorder"/> command streams into a
    /// single stream. Each recorder's stream carries a 8-byte header
    /// (magic/version/reserved); the merged stream keeps one header and every
    /// recorder's command payload after it.
    /// </summary>
    public static class CommandStreamMerger
    {
        /// <summary>
        /// Every recorder stream starts with this header: u32 magic, u16 version, u16 reserved.
        /// </summary>
        private const int HeaderBytes = 8;

        public static byte[] Merge(IReadOnlyList<FrameRecorder> recorders)
        {
            if (recorders == null) throw new ArgumentNullException(nameof(recorders));

            // One header plus each recorder's payload plus a single trailing EndFrame byte. For
            // example, two payloads of 20 and 35 bytes give 8 + 55 + 1 = 64.
            int total = HeaderBytes + 1; // header + trailing EndFrame
            for (int i = 0; i < recorders.Count; i++) total += CommandLength(recorders[i].CommandBuffer);

            var merged = new byte[total];
            // 4-byte magic 'CGPU' | version 3 | reserved 0
            WriteU32(merged, 0, FrameRecorder.StreamMagic);
            WriteU16(merged, 4, FrameRecorder.StreamVersion);
            WriteU16(merged, 6, 0);

            int o = HeaderBytes;
            foreach (var r in recorders)
            {
                var src = r.CommandBuffer;
                int len = CommandLength(src);
                // A recorder that holds only a header, or nothing at all, adds no bytes and leaves
                // the write offset unchanged.
                if (len == 0) continue;
                src.Slice(HeaderBytes, len).CopyTo(merged.AsSpan(o));
                o += len;
            }
            // This is the only EndFrame in the merged stream, because CommandLength strips each
            // recorder's own terminator.
            merged[o] = (byte)CommandOpcode.EndFrame;
            return merged;
        }

        /// <summary>
        /// Payload length without the 8-byte header and without a final EndFrame byte. A 29-byte
        /// buffer whose last byte is EndFrame yields 20. A buffer of 8 bytes or fewer yields 0.
        /// </summary>
        private static int CommandLength(ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length <= HeaderBytes) return 0;
            int len = buffer.Length - HeaderBytes;
            if (buffer[buffer.Length - 1] == (byte)CommandOpcode.EndFrame) len--;
            return len >= 0 ? len : 0;
        }

        private static void WriteU32(byte[] b, int o, uint v)
        {
            b[o] = (byte)v; b[o + 1] = (byte)(v >> 8); b[o + 2] = (byte)(v >> 16); b[o + 3] = (byte)(v >> 24);
        }

        private static void WriteU16(byte[] b, int o, ushort v)
        {
            b[o] = (byte)v; b[o + 1] = (byte)(v >> 8);
        }
    }
}
