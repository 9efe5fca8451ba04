/*
 * Decode walks the RIFF chunk list that follows the 12-byte header. It takes the format fields
 * from fmt chunks and the samples from the first data chunk, then checks that the encoding is one
 * it can convert. Each sample becomes a float, interleaved in file order, and is returned in an
 * AudioClipData together with the channel count and sample rate. EncodePcm16 goes the other way:
 * it writes a fixed 44-byte header with one fmt and one data chunk, followed by clamped 16-bit
 * samples.
 */
using System.Buffers.Binary;

namespace Lornera.Engine.Audio;

/// <summary>RIFF/WAVE reader (PCM 8/16/24/32-bit, IEEE float 32/64, WAVE_FORMAT_EXTENSIBLE) and a 16-bit PCM writer.</summary>
public static class WavDecoder
{
    /// <summary>
    /// Chunk identifiers, compared against 32-bit words read little-endian.
    /// </summary>
    private const uint Riff = 0x46464952, Wave = 0x45564157, Fmt = 0x20746D66, Data = 0x61746164;

    /// <summary>
    /// Checks only the identifiers at offsets 0 and 8; the RIFF size field at offset 4 is ignored.
    /// </summary>
    public static bool IsWav(ReadOnlySpan<byte> data)
        => data.Length >= 12
           && BinaryPrimitives.ReadUInt32LittleEndian(data) == Riff
           && BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, 4)) == Wave;

    public static AudioClipData Decode(ReadOnlySpan<byte> data)
    {
        if (!IsWav(data)) throw new InvalidDataException("Not a RIFF/WAVE file.");
        int format = 0, channels = 0, sampleRate = 0, bits = 0;
        ReadOnlySpan<byte> payload = default;
        bool sawFmt = false, sawData = false;
        int offset = 12;
        // A chunk header needs 8 bytes, so a shorter tail ends the walk.
        while (offset <= data.Length - 8)
        {
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
            uint declared = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 4, 4));
            int start = offset + 8;
            // A declared size past the end is cut to the bytes left: declared 1000 with 600
            // remaining gives 600.
            int size = (int)Math.Min(declared, (uint)(data.Length - start));
            // A fmt chunk under 16 bytes is skipped, and a later valid fmt chunk overwrites the
            // fields of an earlier one.
            if (id == Fmt && size >= 16)
            {
                var fmt = data.Slice(start, size);
                // Format tag at 0, channels at 2, sample rate at 4 and bits per sample at 14.
                format = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(fmt.Slice(4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(14));
                // WAVE_FORMAT_EXTENSIBLE: the real format is the first two bytes of the sub-format GUID.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(fmt.Slice(24));
                sawFmt = true;
            }
            else if (id == Data && !sawData)
            {
                payload = data.Slice(start, size);
                sawData = true;
            }
            // Chunks are padded to an even length, and the declared size (not the clamped one) is
            // used. For declared 7 at start 20, the next chunk is at 28; long arithmetic keeps
            // large sizes from wrapping.
            long next = start + (long)declared + (declared & 1);
            if (next > data.Length) break;
            offset = (int)next;
        }
        if (!sawFmt || !sawData) throw new InvalidDataException("WAV is missing its fmt or data chunk.");
        if (channels < 1) throw new InvalidDataException("WAV declares no channels.");
        int bytesPerSample = bits / 8;
        bool isFloat = format == 3;
        // Accepts format 1 with 1 to 4 bytes per sample and format 3 with 4 or 8. A bit depth that
        // is not a multiple of 8, such as 12, is rejected.
        if ((format != 1 && !isFloat) || bits % 8 != 0 || bytesPerSample is < 1 or > 8
            || (isFloat && bytesPerSample is not (4 or 8)) || (!isFloat && bytesPerSample > 4))
            throw new InvalidDataException($"Unsupported WAV encoding (format {format}, {bits} bits).");

        // A trailing partial frame is dropped: 1003 bytes of 16-bit stereo give 250 frames.
        int frames = payload.Length / (bytesPerSample * channels);
        var samples = new float[frames * channels];
        for (int i = 0; i < samples.Length; i++)
        {
            var s = payload.Slice(i * bytesPerSample, bytesPerSample);
            // 8-bit data is unsigned around 128, so 0 maps to -1. 24-bit samples are shifted into
            // the top of an int so the sign carries, then divided by 2^31.
            samples[i] = (isFloat, bytesPerSample) switch
            {
                (true, 4) => BinaryPrimitives.ReadSingleLittleEndian(s),
                (true, _) => (float)BinaryPrimitives.ReadDoubleLittleEndian(s),
                (_, 1) => (s[0] - 128) / 128f,
                (_, 2) => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                (_, 3) => ((s[0] << 8) | (s[1] << 16) | (s[2] << 24)) / 2147483648f,
                _ => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
            };
        }
        return new AudioClipData(samples, channels, sampleRate);
    }

    /// <summary>Encodes interleaved float samples (clamped to [-1, 1]) as a 16-bit PCM WAV file.</summary>
    public static byte[] EncodePcm16(float[] interleaved, int channels, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(interleaved);
        // A channel count below 1 is written as 1.
        if (channels < 1) channels = 1;
        // Throws OverflowException rather than wrapping for very long inputs.
        int dataBytes = checked(interleaved.Length * 2);
        var bytes = new byte[44 + dataBytes];
        var span = bytes.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(span, Riff);
        // The RIFF size excludes the first 8 bytes: 36 header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), 36 + dataBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(8), Wave);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(12), Fmt);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16), 16);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(20), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(22), (ushort)channels);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(24), sampleRate);
        // Byte rate and block align assume 2 bytes per sample.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(28), sampleRate * channels * 2);
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(32), (ushort)(channels * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(34), 16);
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(36), Data);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(40), dataBytes);
        for (int i = 0; i < interleaved.Length; i++)
        {
            float v = interleaved[i];
            v = float.IsNaN(v) ? 0f : Math.Clamp(v, -1f, 1f);
            // Scaling by 32767 maps 1 to 32767 and -1 to -32767. Math.Round rounds halves to even,
            // so 0.5 × 32767 = 16383.5 becomes 16384.
            BinaryPrimitives.WriteInt16LittleEndian(span.Slice(44 + i * 2), (short)Math.Round(v * 32767f));
        }
        return bytes;
    }
}
