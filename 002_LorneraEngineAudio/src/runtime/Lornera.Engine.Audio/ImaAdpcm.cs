using System.Buffers.Binary;

namespace Lornera.Engine.Audio;

/// <summary>
/// The engine's compact "CADP" container of IMA-ADPCM audio (4 bits a sample).
/// <code>
/// 0  "CADP"            4  u8 channels (1..2)   5..7 reserved
/// 8  i32 sample rate   12 i32 frames           16 i32 samples per block (at least 2)
/// 20 blocks: for each block index, one block per channel in channel order;
///    a block is i16 predictor, u8 step index, u8 reserved, then samples/2 bytes of nibbles (low nibble first).
/// </code>
/// Each channel's stream is cut into blocks of <c>samples per block</c>; the last block of a channel carries only
/// the frames that remain.
/// </summary>
public static class ImaAdpcm
{
    private static readonly int[] IndexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };

    private static readonly int[] StepTable =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428,
        4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350,
        22385, 24623, 27086, 29794, 32767,
    };

    public static bool IsAdpcm(ReadOnlySpan<byte> data)
        => data.Length >= 4 && data[0] == (byte)'C' && data[1] == (byte)'A' && data[2] == (byte)'D' && data[3] == (byte)'P';

    public static AudioClipData Decode(ReadOnlySpan<byte> data)
    {
        if (!IsAdpcm(data) || data.Length < 20) throw new InvalidDataException("Not a CADP container.");
        int channels = Math.Max(1, (int)data[4]);
        int sampleRate = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        int frames = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12, 4));
        int block = Math.Max(2, BinaryPrimitives.ReadInt32LittleEndian(data.Slice(16, 4)));
        if (frames < 0) throw new InvalidDataException("CADP frame count is negative.");
        int bytesPerBlock = 4 + block / 2;
        int blocks = frames == 0 ? 0 : (int)(((long)frames + block - 1) / block);
        if (20L + (long)channels * blocks * bytesPerBlock > data.Length) throw new InvalidDataException("CADP block payload is truncated.");

        var samples = new float[checked(frames * channels)];
        int offset = 20;
        for (int b = 0; b < blocks; b++)
        {
            int first = b * block;
            int count = Math.Min(block, frames - first);
            for (int c = 0; c < channels; c++)
            {
                var blk = data.Slice(offset, bytesPerBlock);
                offset += bytesPerBlock;
                int predictor = BinaryPrimitives.ReadInt16LittleEndian(blk);
                int index = Math.Clamp((int)blk[2], 0, StepTable.Length - 1);
                for (int i = 0; i < count; i++)
                {
                    int byteIndex = 4 + (i >> 1);
                    if (byteIndex < blk.Length)
                    {
                        int nibble = (i & 1) == 0 ? blk[byteIndex] & 0x0F : blk[byteIndex] >> 4;
                        int step = StepTable[index];
                        int diff = step >> 3;
                        if ((nibble & 1) != 0) diff += step >> 2;
                        if ((nibble & 2) != 0) diff += step >> 1;
                        if ((nibble & 4) != 0) diff += step;
                        predictor = Math.Clamp((nibble & 8) != 0 ? predictor - diff : predictor + diff, short.MinValue, short.MaxValue);
                        index = Math.Clamp(index + IndexTable[nibble], 0, StepTable.Length - 1);
                    }
                    samples[(first + i) * channels + c] = predictor / 32768f;
                }
            }
        }
        return new AudioClipData(samples, channels, sampleRate);
    }
}
