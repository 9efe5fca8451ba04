/*
 * Decodes a recorded command stream in place: the constructor consumes and checks the 8-byte
 * header, then callers loop on Next for each opcode and pull that command's operands with the
 * typed Read methods. Every read advances one shared cursor, so operands must be read in the order
 * and widths the recorder wrote them, or every later opcode is misread.
 */
using System;
using System.Buffers.Binary;

namespace Lornera.Engine.Graphics
{
    /// <summary>
    /// Walks a Lornera GPU command stream without allocation, decoding a recording
    /// emitted by <see cref="FrameRecorder"/>.
    /// </summary>
    public ref struct CommandStreamReader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _pos;

        /// <summary>
        /// The header is read before any check, so a span shorter than 8 bytes fails inside Slice
        /// with an out-of-range exception instead of the messages below.
        /// </summary>
        public CommandStreamReader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _pos = 0;
            uint magic = ReadU32();
            ushort version = ReadU16();
            ReadU16();
            if (magic != FrameRecorder.StreamMagic)
                throw new InvalidOperationException("Not a Lornera GPU command stream.");
            if (version != FrameRecorder.StreamVersion)
                throw new InvalidOperationException($"Unsupported command-stream version {version}.");
        }

        public bool AtEnd => _pos >= _data.Length;

        /// <summary>
        /// Returns false both when the span runs out (op then reports EndFrame) and when an
        /// EndFrame byte is read; bytes after that EndFrame stay unread.
        /// </summary>
        public bool Next(out CommandOpcode op)
        {
            if (AtEnd) { op = CommandOpcode.EndFrame; return false; }
            op = (CommandOpcode)_data[_pos++];
            return op != CommandOpcode.EndFrame;
        }

        public byte ReadU8() => _data[_pos++];

        public ushort ReadU16()
        {
            ushort v = BinaryPrimitives.ReadUInt16LittleEndian(_data.Slice(_pos, 2));
            _pos += 2;
            return v;
        }

        public int ReadI32()
        {
            int v = BinaryPrimitives.ReadInt32LittleEndian(_data.Slice(_pos, 4));
            _pos += 4;
            return v;
        }

        public uint ReadU32()
        {
            uint v = BinaryPrimitives.ReadUInt32LittleEndian(_data.Slice(_pos, 4));
            _pos += 4;
            return v;
        }

        public float ReadF32()
        {
            int bits = BinaryPrimitives.ReadInt32LittleEndian(_data.Slice(_pos, 4));
            _pos += 4;
            return BitConverter.Int32BitsToSingle(bits);
        }

        /// <summary>
        /// The slice points into the source data rather than a copy, so it lives only as long as
        /// that span.
        /// </summary>
        public ReadOnlySpan<byte> ReadBytes(int length)
        {
            var slice = _data.Slice(_pos, length);
            _pos += length;
            return slice;
        }
    }
}
