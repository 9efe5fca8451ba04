/*
 * Wraps a physics world snapshot in a fixed 64-byte header and verifies it on the way back. Encode
 * writes the magic, format version, last stepped tick, payload length and three hashes
 * little-endian, appends the payload, then stores a SHA-256 digest over everything except the
 * digest slot itself. Decode checks the magic, version, digest and length in that order before
 * returning a copy of the payload. The caller-supplied magic lets one codec serve the 2D and 3D
 * scenes without either accepting the other's data.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;

namespace Lornera.Engine.Framework;

internal static class PhysicsSceneSnapshotCodec
{
    private const int EvidenceBytes = 32;
    private const int DigestBytes = 32;
    /// <summary>
    /// Layout: magic at 0, version at 4, tick at 8, payload length at 16, configuration hash at 20,
    /// state hash at 24, binding hash at 28 and digest at 32 to 63, for 64 bytes in all.
    /// </summary>
    private const int HeaderBytes = 4 + 4 + sizeof(long) + 4 + 4 + 4 + 4 + DigestBytes;
    private const uint Version = 2u;

    public static byte[] Encode(uint magic, long lastTick, uint configurationHash, uint stateHash, uint bindingHash, byte[] worldSnapshot)
    {
        ArgumentNullException.ThrowIfNull(worldSnapshot);
        // The checked addition makes a payload near int.MaxValue throw OverflowException instead
        // of wrapping to a small size.
        var snapshot = new byte[checked(HeaderBytes + worldSnapshot.Length)];
        var header = snapshot.AsSpan(0, HeaderBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(header, magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], Version);
        BinaryPrimitives.WriteInt64LittleEndian(header[8..], lastTick);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], worldSnapshot.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], configurationHash);
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], stateHash);
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..], bindingHash);
        worldSnapshot.CopyTo(snapshot, HeaderBytes);
        // Must run last, once every header field and the payload are in place, because the digest
        // covers them.
        WriteDigest(snapshot);
        return snapshot;
    }

    public static (long LastTick, uint ConfigurationHash, uint StateHash, uint BindingHash, byte[] WorldSnapshot) Decode(uint expectedMagic, byte[] snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (snapshot.Length < HeaderBytes)
        {
            throw new InvalidDataException("Physics-scene snapshot is truncated.");
        }

        var header = snapshot.AsSpan(0, HeaderBytes);
        if (BinaryPrimitives.ReadUInt32LittleEndian(header) != expectedMagic)
        {
            throw new InvalidDataException("Physics-scene snapshot has the wrong dimension or signature.");
        }

        if (BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != Version)
        {
            throw new InvalidDataException("Physics-scene snapshot version is unsupported.");
        }
        // The digest is verified before the stored payload length is trusted.
        if (!DigestIsValid(snapshot))
        {
            throw new InvalidDataException("Physics-scene snapshot integrity evidence is invalid.");
        }

        var lastTick = BinaryPrimitives.ReadInt64LittleEndian(header[8..]);
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
        // The length must match the bytes after the header exactly, so both trailing and missing
        // bytes are rejected.
        if (payloadLength < 0 || payloadLength != snapshot.Length - HeaderBytes)
        {
            throw new InvalidDataException("Physics-scene snapshot payload length is invalid.");
        }

        var configurationHash = BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
        var stateHash = BinaryPrimitives.ReadUInt32LittleEndian(header[24..]);
        var bindingHash = BinaryPrimitives.ReadUInt32LittleEndian(header[28..]);
        return (lastTick, configurationHash, stateHash, bindingHash, snapshot.AsSpan(HeaderBytes, payloadLength).ToArray());
    }

    private static void WriteDigest(byte[] snapshot)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Hashes bytes 0 to 31 and the payload, skipping the digest slot at 32 to 63 that the
        // result is written into.
        hash.AppendData(snapshot.AsSpan(0, HeaderBytes - DigestBytes));
        hash.AppendData(snapshot.AsSpan(HeaderBytes));
        if (!hash.TryGetHashAndReset(snapshot.AsSpan(HeaderBytes - DigestBytes, DigestBytes), out var written) || written != DigestBytes)
        {
            throw new CryptographicException("Physics-scene snapshot digest could not be produced.");
        }
    }

    private static bool DigestIsValid(byte[] snapshot)
    {
        Span<byte> digest = stackalloc byte[DigestBytes];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(snapshot.AsSpan(0, HeaderBytes - DigestBytes));
        hash.AppendData(snapshot.AsSpan(HeaderBytes));
        if (!hash.TryGetHashAndReset(digest, out var written) || written != DigestBytes)
        {
            return false;
        }

        // Compares the computed and stored digests in constant time.
        return CryptographicOperations.FixedTimeEquals(digest, snapshot.AsSpan(HeaderBytes - DigestBytes, DigestBytes));
    }
}
