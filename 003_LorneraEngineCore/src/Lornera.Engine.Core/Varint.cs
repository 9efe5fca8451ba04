namespace Lornera.Engine.Core;

/// <summary>
/// LEB128 variable-length integer codec. Used by the snapshot delta stream to compress
/// component values: small magnitudes (positions, ids) cost 1 byte instead of 4-8.
/// </summary>
public static class Varint
{
    /// <summary>Encoded size in bytes of <paramref name="value"/>.</summary>
    public static int SizeOf(ulong value)
    {
        int bytes = 1;
        // Each byte carries 7 bits, so 300 needs 2 bytes and ulong.MaxValue needs 10.
        while (value >= 0x80) { value >>= 7; bytes++; }
        return bytes;
    }

    /// <summary>
    /// dest must hold SizeOf(value) bytes, or indexing throws. Example: 300 writes 0xAC 0x02, low
    /// group first, with the high bit set on every byte but the last.
    /// </summary>
    public static int Write(System.Span<byte> dest, ulong value)
    {
        int i = 0;
        while (value >= 0x80)
        {
            dest[i++] = (byte)((value & 0x7F) | 0x80);
            value >>= 7;
        }
        dest[i++] = (byte)value;
        return i;
    }

    /// <summary>Decodes a varint from <paramref name="src"/>; reports bytes consumed.</summary>
    public static ulong Read(System.ReadOnlySpan<byte> src, out int bytesRead)
    {
        ulong value = 0;
        int shift = 0;
        int i = 0;
        byte b;
        do
        {
            // A source that ends before a byte without the continuation bit throws from the span
            // index.
            b = src[i++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                bytesRead = i;
                return value;
            }
            // Input is capped at 10 bytes, so a tenth byte with the continuation bit still set
            // throws FormatException.
            shift += 7;
        } while (shift < 64);
        throw new System.FormatException("Varint is too long (corrupt stream).");
    }

    /// <summary>ZigZag-encodes a signed value so small negatives stay small.</summary>
    public static ulong ZigZagEncode(long value) => (ulong)((value << 1) ^ (value >> 63));
    /// <summary>
    /// Encode maps 0, -1, 1, -2 to 0, 1, 2, 3. Decode reverses it, so 3 gives 1 ^ -1 = -2 and 2
    /// gives 1.
    /// </summary>
    public static long  ZigZagDecode(ulong value) => (long)(value >> 1) ^ -((long)(value & 1));

    /// <summary>Encodes a signed integer as ZigZag + varint (negatives cost ~1-2 bytes, not 10).
    /// The wire format for genuinely signed snapshot symbols (position/velocity axes).</summary>
    public static int WriteSigned(System.Span<byte> dest, long value) => Write(dest, ZigZagEncode(value));

    public static long ReadSigned(System.ReadOnlySpan<byte> src, out int bytesRead)
        => ZigZagDecode(Read(src, out bytesRead));
}
