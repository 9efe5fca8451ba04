using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Lornera.Engine.Core;

namespace Lornera.Engine.Net.Serialization;

/// <summary>
/// Reads what <see cref="Writer"/> wrote. Running out of bytes throws <see cref="EndOfStreamException"/>;
/// malformed values (overlong varints, invalid UTF-8, oversized lengths) throw <see cref="InvalidDataException"/>.
/// </summary>
public class Reader
{
    /// <summary>How deeply <see cref="EnterObject"/> scopes may nest.</summary>
    public const int MaxObjectDepth = 64;

    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    private ArraySegment<byte> _data;
    private int _position;
    private int _depth;
    private Action<int>? _deferReference;

    public Reader(byte[] data)
        : this(new ArraySegment<byte>(data ?? throw new ArgumentNullException(nameof(data))))
    {
    }

    public Reader(ArraySegment<byte> data) => SetBuffer(data);

    /// <summary>Bytes not read yet.</summary>
    public int Remaining => _data.Count - _position;

    /// <summary>The decoding context, e.g. the reference resolver of the role that reads.</summary>
    public object? Context { get; set; }

    /// <summary>Points the reader at a new buffer and clears all reading state.</summary>
    protected void SetBuffer(ArraySegment<byte> data)
    {
        if (data.Array is null)
            throw new ArgumentException("A reader needs an array-backed segment.", nameof(data));
        _data = data;
        _position = 0;
        _depth = 0;
        _deferReference = null;
        Context = null;
    }

    public byte ReadByte() => Take(1)[0];

    public bool ReadBool()
    {
        byte value = ReadByte();
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new InvalidDataException($"Lornera reader: {value} is not a boolean."),
        };
    }

    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));

    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));

    public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));

    public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));

    public float ReadSingle() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));

    public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

    public uint ReadPackedUInt32() => (uint)ReadPackedUInt64(32);

    public int ReadPackedInt32() => (int)Varint.ZigZagDecode(ReadPackedUInt64(32));

    public long ReadPackedInt64() => Varint.ZigZagDecode(ReadPackedUInt64(64));

    /// <summary>Reads a string written by <see cref="Writer.WriteString"/>; null when it was null.</summary>
    public string? ReadString()
    {
        int? length = ReadLengthPrefix("string", int.MaxValue);
        if (length is null)
            return null;
        try
        {
            return Utf8.GetString(Take(length.Value));
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException("Lornera reader: string is not valid UTF-8.", ex);
        }
    }

    /// <summary>Reads a byte array written by <see cref="Writer.WriteBytes"/>; null when it was null.</summary>
    public byte[]? ReadBytes(int maxLength = Writer.DefaultMaxBytesLength)
    {
        int? length = ReadLengthPrefix("byte array", maxLength);
        return length is null ? null : Take(length.Value).ToArray();
    }

    /// <summary>
    /// Marks the start of a nested object named <paramref name="typeName"/>; dispose the result when
    /// the object is read. Nesting deeper than <see cref="MaxObjectDepth"/> throws.
    /// </summary>
    public ObjectScope EnterObject(string typeName)
    {
        if (_depth >= MaxObjectDepth)
            throw new InvalidDataException($"Lornera reader: nesting of {typeName} exceeds the maximum depth of {MaxObjectDepth}.");
        _depth++;
        return new ObjectScope(this);
    }

    /// <summary>
    /// Routes network-object references that cannot be resolved yet to <paramref name="onDeferred"/>
    /// until the returned scope is disposed, which restores the previous route.
    /// </summary>
    public IDisposable EnterDeferredReferenceScope(Action<int> onDeferred)
    {
        ArgumentNullException.ThrowIfNull(onDeferred);
        var scope = new DeferredReferenceScope(this, _deferReference);
        _deferReference = onDeferred;
        return scope;
    }

    /// <summary>
    /// Called by a network-object reference reader for an object id its resolver does not know yet.
    /// Returns false when no deferred-reference scope is open.
    /// </summary>
    public bool DeferReference(int objectId)
    {
        if (_deferReference is null)
            return false;
        _deferReference(objectId);
        return true;
    }

    private int? ReadLengthPrefix(string what, int maxLength)
    {
        uint encoded = ReadPackedUInt32();
        if (encoded == 0)
            return null;
        uint length = encoded - 1;
        if (length > (uint)maxLength)
            throw new InvalidDataException($"Lornera reader: {what} length {length} exceeds the maximum of {maxLength}.");
        if (length > (uint)Remaining)
            throw new EndOfStreamException($"Lornera reader: {what} length {length} exceeds the remaining payload of {Remaining} byte(s).");
        return (int)length;
    }

    private ulong ReadPackedUInt64(int bits)
    {
        ulong result = 0;
        for (int shift = 0; shift < bits; shift += 7)
        {
            byte b = ReadByte();
            ulong chunk = (ulong)(b & 0x7F);
            if (bits - shift < 7 && chunk >> (bits - shift) != 0)
                throw new InvalidDataException($"Lornera reader: packed value overflows {bits} bits.");
            result |= chunk << shift;
            if ((b & 0x80) == 0)
                return result;
        }
        throw new InvalidDataException($"Lornera reader: packed value is longer than {bits} bits allow.");
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count > Remaining)
            throw new EndOfStreamException($"Lornera reader: {count} byte(s) needed, {Remaining} remaining.");
        var span = _data.AsSpan(_position, count);
        _position += count;
        return span;
    }

    /// <summary>The depth guard returned by <see cref="EnterObject"/>.</summary>
    public readonly struct ObjectScope : IDisposable
    {
        private readonly Reader _reader;

        internal ObjectScope(Reader reader) => _reader = reader;

        public void Dispose()
        {
            if (_reader is not null && _reader._depth > 0)
                _reader._depth--;
        }
    }

    private sealed class DeferredReferenceScope : IDisposable
    {
        private readonly Reader _reader;
        private readonly Action<int>? _previous;
        private bool _disposed;

        public DeferredReferenceScope(Reader reader, Action<int>? previous)
        {
            _reader = reader;
            _previous = previous;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _reader._deferReference = _previous;
        }
    }
}
