/*
 * Decodes a byte blob under a caller-supplied cap on total decoded samples. It tries WAV first,
 * then the CADP IMA-ADPCM container, then Ogg. WAV and CADP headers are parsed here and checked
 * against the cap before decoding; Ogg gets the cap passed into its decoder instead. Every decoded
 * clip is checked again afterward. Validation failures here throw InvalidDataException, and only
 * unrecognized data returns false with the Silent clip.
 */
using System.Buffers.Binary;

namespace Lornera.Engine.Audio;

/// <summary>Safely classifies and decodes engine audio containers with an explicit sample cap.
/// IMA-ADPCM blocks are additionally capped to keep corrupt data from pinning cores for minutes.</summary>
public static class BoundedAudioDecoder
{
    /// <summary>
    /// Upper bound on the per-block sample count read from a CADP header.
    /// </summary>
    private const int MaxAdpcmBlockSamples = 1 << 16;

    public static bool TryDecode(ReadOnlySpan<byte> data, int maxDecodedSamples, out AudioClipData clip)
    {
        // A cap below 1 is a caller error rather than bad data, so it throws
        // ArgumentOutOfRangeException.
        if (maxDecodedSamples < 1) throw new ArgumentOutOfRangeException(nameof(maxDecodedSamples));
        if (WavDecoder.IsWav(data))
        {
            ValidateWav(data, maxDecodedSamples);
            clip = WavDecoder.Decode(data);
            // The decoded clip is checked again: empty output, more samples than the cap, or a
            // channel count outside 1..2 each throw.
            ValidateResult(clip, maxDecodedSamples, "WAV");
            return true;
        }
        if (ImaAdpcm.IsAdpcm(data))
        {
            ValidateAdpcm(data, maxDecodedSamples);
            clip = ImaAdpcm.Decode(data);
            ValidateResult(clip, maxDecodedSamples, "CADP");
            return true;
        }
        if (OggVorbisDecoder.IsOgg(data))
        {
            clip = OggVorbisDecoder.Decode(data, maxDecodedSamples);
            ValidateResult(clip, maxDecodedSamples, "Ogg/Vorbis");
            return true;
        }
        clip = AudioClipData.Silent;
        return false;
    }

    private static void ValidateWav(ReadOnlySpan<byte> data, int maxDecodedSamples)
    {
        // The chunk walk starts at byte 12, just past the RIFF header and WAVE tag. A dataLength
        // of -1 marks that no data chunk has been seen yet.
        int offset = 12, sampleRate = 0, channels = 0, bits = 0, dataLength = -1;
        bool sawFmt = false;
        // Walk chunks while an 8-byte id and size header still fits. A later fmt or data chunk
        // overwrites earlier values.
        while (offset <= data.Length - 8)
        {
            uint id = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset, 4));
            uint declared = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset + 4, 4));
            int payload = offset + 8, available = data.Length - payload;
            // The declared size is compared as unsigned before the int cast, so sizes above
            // int.MaxValue are rejected instead of turning negative.
            if (declared > (uint)available) throw new System.IO.InvalidDataException("WAV chunk payload is truncated.");
            int size = (int)declared;
            // Channels, rate and bits sit at payload offsets 2, 4 and 14, so a fmt payload shorter
            // than 16 bytes cannot hold them.
            if (id == 0x20746D66) // fmt
            {
                if (size < 16) throw new System.IO.InvalidDataException("WAV fmt chunk is truncated.");
                channels = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(payload + 2, 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(payload + 4, 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(payload + 14, 2));
                sawFmt = true;
            }
            else if (id == 0x61746164) dataLength = size; // data
            // Chunks are padded to even length. The sum is done in long so a huge size cannot
            // wrap, and an offset past the end stops the walk.
            long next = payload + (long)size + (size & 1);
            if (next <= offset || next > data.Length) break;
            offset = (int)next;
        }
        if (!sawFmt) throw new System.IO.InvalidDataException("WAV is missing its fmt chunk.");
        if (dataLength < 0) throw new System.IO.InvalidDataException("WAV is missing its data chunk.");
        if (channels is < 1 or > 2) throw new System.IO.InvalidDataException($"WAV channel count {channels} is outside 1..{2}.");
        if (sampleRate is < 1 or > 384000) throw new System.IO.InvalidDataException("WAV sample rate is out of range.");
        // Bits must be a positive multiple of 8: 12 fails, while 24 gives 3 bytes per sample.
        int bytesPerSample = bits / 8;
        if (bytesPerSample < 1 || bits % 8 != 0) throw new System.IO.InvalidDataException("WAV bit depth is invalid.");
        int frameBytes = checked(channels * bytesPerSample);
        if (dataLength % frameBytes != 0) throw new System.IO.InvalidDataException("WAV data payload ends in an incomplete sample frame.");
        // Example: 400,000 bytes of 16-bit data make 200,000 samples, compared directly with the
        // cap.
        long samples = Math.Max(0, dataLength) / bytesPerSample;
        if (samples > maxDecodedSamples) throw new System.IO.InvalidDataException($"WAV expands to {samples:N0} samples; bounded limit is {maxDecodedSamples:N0}.");
    }

    private static void ValidateAdpcm(ReadOnlySpan<byte> data, int maxDecodedSamples)
    {
        if (data.Length < 20) throw new System.IO.InvalidDataException("CADP header is truncated.");
        // Header fields as read here: channel byte at 4, rate at 8, frame count at 12, block size
        // at 16. A channel byte of 0 is treated as mono.
        int channels = data[4]; if (channels < 1) channels = 1;
        int sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        int frames = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));
        int block = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(16, 4));
        if (channels > 2) throw new System.IO.InvalidDataException($"CADP channel count {channels} is outside 1..{2}.");
        if (sampleRate is < 1 or > 384000) throw new System.IO.InvalidDataException("CADP sample rate is out of range.");
        if (frames < 0) throw new System.IO.InvalidDataException("CADP frame count is negative.");
        // Block sizes below 2 are raised to 2 before the limit check.
        if (block < 2) block = 2;
        if (block > MaxAdpcmBlockSamples) throw new System.IO.InvalidDataException($"CADP block size {block:N0} exceeds the bounded limit of {MaxAdpcmBlockSamples:N0} samples.");
        long decoded = (long)frames * channels;
        if (decoded > maxDecodedSamples) throw new System.IO.InvalidDataException($"CADP expands to {decoded:N0} samples; bounded limit is {maxDecodedSamples:N0}.");
        // Example: 10,000 frames with block 1,024 need 10 blocks per channel, each 4 + 512 = 516
        // bytes. A stereo file therefore needs 20 + 2·10·516 = 10,340 bytes. All of this is
        // computed in long.
        long blocksPerChannel = frames == 0 ? 0 : ((long)frames + block - 1) / block;
        long bytesPerBlock = 4L + block / 2;
        if (20L + channels * blocksPerChannel * bytesPerBlock > data.Length) throw new System.IO.InvalidDataException("CADP block payload is truncated.");
    }

    private static void ValidateResult(AudioClipData clip, int maxDecodedSamples, string format)
    {
        // Zero frames rejects output that holds less than one whole frame, including an empty
        // result.
        if (clip.Frames == 0) throw new System.IO.InvalidDataException($"{format} contains no decodable audio.");
        if (clip.Samples.Length > maxDecodedSamples) throw new System.IO.InvalidDataException($"{format} produced {clip.Samples.Length:N0} samples; bounded limit is {maxDecodedSamples:N0}.");
        if (clip.Channels is < 1 or > 2) throw new System.IO.InvalidDataException($"{format} decoded an unsupported channel count {clip.Channels}.");
    }
}
