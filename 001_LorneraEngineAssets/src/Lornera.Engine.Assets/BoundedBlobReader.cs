using System.Buffers.Binary;

namespace Lornera.Engine.Assets;

/// <summary>
/// Little-endian reader over a binary asset blob that never reads past its end: every read names
/// its field, and a short blob fails with an <see cref="InvalidDataException"/> naming the asset.
/// </summary>
internal ref struct BoundedBlobReader
{
    private readonly ReadOnlySpan<byte> _blob;
    private readonly string _tag;
    private readonly string _address;

    public BoundedBlobReader(ReadOnlySpan<byte> blob, string tag, string address)
    {
        _blob = blob;
        _tag = tag;
        _address = address ?? string.Empty;
        Offset = 0;
    }

    /// <summary>Bytes consumed so far.</summary>
    public int Offset { get; private set; }

    public uint ReadUInt32(string field) => BinaryPrimitives.ReadUInt32LittleEndian(Take(4, field));

    public int ReadInt32(string field) => BinaryPrimitives.ReadInt32LittleEndian(Take(4, field));

    public float ReadSingle(string field) => BinaryPrimitives.ReadSingleLittleEndian(Take(4, field));

    public ReadOnlySpan<byte> ReadBytes(int length, string field) => Take(length, field);

    public void Skip(int length, string field) => Take(length, field);

    /// <summary>Fails unless every byte of the blob has been consumed.</summary>
    public void RequireEnd()
    {
        if (Offset != _blob.Length)
            throw Invalid($"{_blob.Length - Offset} trailing bytes follow the last field");
    }

    public InvalidDataException Invalid(string message) =>
        new(_address.Length == 0
            ? $"Invalid {_tag} data: {message}."
            : $"Invalid {_tag} asset '{_address}': {message}.");

    private ReadOnlySpan<byte> Take(int length, string field)
    {
        if (length < 0 || length > _blob.Length - Offset)
            throw Invalid(field + " is truncated");
        ReadOnlySpan<byte> slice = _blob.Slice(Offset, length);
        Offset += length;
        return slice;
    }
}
