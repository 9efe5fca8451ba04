using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Lornera.Engine.Core;

namespace Lornera.Engine.Net.Serialization;

/// <summary>
/// Little-endian binary writer shared by network packets and saves. Fixed-size values take their
/// natural width; packed values are LEB128 varints (zigzag for signed); strings and byte arrays
/// carry a packed <c>length + 1</c> prefix, with 0 standing for null.
/// </summary>
public class Writer
{
    /// <summary>The default largest byte array <see cref="WriteBytes"/> accepts.</summary>
    public const int DefaultMaxBytesLength = 1024 * 1024;

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private readonly int _maxBytes;
    private byte[] _buffer;
    private int _length;

    public Writer()
        : this(64, Array.MaxLength)
    {
    }

    /// <param name="initialCapacity">Bytes reserved up front.</param>
    /// <param name="maxBytes">The most bytes this writer may hold; writing past it throws.</param>
    public Writer(int initialCapacity, int maxBytes)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(initialCapacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);
        _maxBytes = maxBytes;
        _buffer = new byte[Math.Min(initialCapacity, maxBytes)];
    }

    /// <summary>Bytes written so far.</summary>
    public int Length => _length;

    /// <summary>Forgets the written bytes and keeps the buffer.</summary>
    public void Reset() => _length = 0;

    public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

    /// <summary>The written bytes, without copying. Valid until the next write or <see cref="Reset"/>.</summary>
    public ArraySegment<byte> GetArraySegment() => new(_buffer, 0, _length);

    public void WriteByte(byte value) => Reserve(1)[0] = value;

    public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

    public void WriteUInt16(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), value);

    public void WriteUInt32(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Reserve(4), value);

    public void WriteInt32(int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);

    public void WriteInt64(long value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);

    public void WriteSingle(float value) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);

    public void WriteDouble(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Reserve(8), value);

    public void WritePackedUInt32(uint value) => WritePackedUInt64(value);

    public void WritePackedInt32(int value) => WritePackedUInt64(Varint.ZigZagEncode(value));

    public void WritePackedInt64(long value) => WritePackedUInt64(Varint.ZigZagEncode(value));

    /// <summary>Writes a UTF-8 string with a packed <c>byte length + 1</c> prefix; null writes 0.</summary>
    public void WriteString(string? value)
    {
        if (value is null)
        {
            WriteByte(0);
            return;
        }

        int byteCount = Utf8.GetByteCount(value);
        WritePackedUInt32((uint)byteCount + 1u);
        Utf8.GetBytes(value, Reserve(byteCount));
    }

    /// <summary>Writes a byte array with a packed <c>length + 1</c> prefix; null writes 0.</summary>
    public void WriteBytes(byte[]? value, int maxLength = DefaultMaxBytesLength)
    {
        if (value is null)
        {
            WriteByte(0);
            return;
        }

        if (value.Length > maxLength)
            throw new InvalidDataException($"Lornera writer: byte array length {value.Length} exceeds the maximum of {maxLength}.");
        WritePackedUInt32((uint)value.Length + 1u);
        value.CopyTo(Reserve(value.Length));
    }

    /// <summary>Appends bytes as they are, with no length prefix.</summary>
    public void WriteRaw(ArraySegment<byte> data) => data.AsSpan().CopyTo(Reserve(data.Count));

    private void WritePackedUInt64(ulong value) => Varint.Write(Reserve(Varint.SizeOf(value)), value);

    private Span<byte> Reserve(int count)
    {
        int required = _length + count;
        if ((uint)required > (uint)_maxBytes)
            throw new InvalidDataException($"Lornera writer: {count} more byte(s) would exceed the maximum of {_maxBytes}.");
        if (required > _buffer.Length)
        {
            int grown = (int)Math.Min(Math.Max((long)_buffer.Length * 2, required), _maxBytes);
            Array.Resize(ref _buffer, grown);
        }

        var span = _buffer.AsSpan(_length, count);
        _length = required;
        return span;
    }
}
