using System;
using System.Buffers.Binary;
using Lornera.Engine.Audio;

namespace Lornera.Tests.Audio;

/// <summary>Signals and measurements the audio tests make for themselves.</summary>
internal static class AudioTestSignals
{
    /// <summary>
    /// The length truncates, so 0.25 s at 22050 Hz gives 5512 samples, not 5512.5.
    /// </summary>
    public static float[] Sine(double hz, double seconds, int rate = 48000, float amplitude = 0.5f)
    {
        var s = new float[(int)(seconds * rate)];
        for (int i = 0; i < s.Length; i++) s[i] = amplitude * (float)Math.Sin(2 * Math.PI * hz * i / rate);
        return s;
    }

    /// <summary>RMS of one channel (0 = left, 1 = right) of interleaved stereo, frames [from, to).</summary>
    public static double Rms(float[] stereo, int channel, int from = 0, int to = -1)
    {
        // A negative end means the last frame; the frame count is half the interleaved length.
        if (to < 0) to = stereo.Length / 2;
        double sum = 0;
        for (int f = from; f < to; f++) sum += stereo[f * 2 + channel] * stereo[f * 2 + channel];
        // On an empty range, the Max keeps the division defined and the result is 0.
        return Math.Sqrt(sum / Math.Max(1, to - from));
    }

    public static double Rms(float[] mono)
    {
        double sum = 0;
        foreach (var v in mono) sum += v * v;
        return Math.Sqrt(sum / Math.Max(1, mono.Length));
    }

    /// <summary>Encodes mono PCM as the engine's CADP container (IMA-ADPCM), the inverse of ImaAdpcm.Decode.</summary>
    public static byte[] EncodeCadp(float[] mono, int rate, int block = 256)
    {
        // This table is indexed by the whole 4-bit code. The sign bit does not change the step
        // move, so the second half repeats the first.
        int[] indexTable = { -1, -1, -1, -1, 2, 4, 6, 8, -1, -1, -1, -1, 2, 4, 6, 8 };
        // Blocks round up, so 5512 samples make 22 blocks of 256. Each block holds 4 header bytes
        // plus two codes per byte, which is 132 bytes for 256 samples.
        int blocks = (mono.Length + block - 1) / block, bytesPerBlock = 4 + block / 2;
        var bytes = new byte[20 + blocks * bytesPerBlock];
        "CADP"u8.CopyTo(bytes);
        bytes[4] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), rate);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(12), mono.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(16), block);
        int predictor = 0, index = 0;
        for (int b = 0; b < blocks; b++)
        {
            int o = 20 + b * bytesPerBlock;
            // Every block header carries the running predictor and index, so a decoder can start
            // at any block.
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(o), (short)predictor);
            bytes[o + 2] = (byte)index;
            // The final block may be partial, and its unused code bytes stay zero.
            for (int i = 0; i < block && b * block + i < mono.Length; i++)
            {
                // The clamp stops +1.0 from scaling to 32768, which would overflow a short.
                int target = (int)Math.Clamp(mono[b * block + i] * 32768f, -32768f, 32767f);
                int step = ImaSteps[index], diff = target - predictor, nibble = 0;
                if (diff < 0) { nibble = 8; diff = -diff; }
                // The magnitude is quantised into three bits worth 1, 1/2 and 1/4 of the step.
                if (diff >= step) { nibble |= 4; diff -= step; }
                if (diff >= step >> 1) { nibble |= 2; diff -= step >> 1; }
                if (diff >= step >> 2) nibble |= 1;
                // Track the decoder's own reconstruction so the encoder never drifts from it.
                int delta = step >> 3;
                if ((nibble & 1) != 0) delta += step >> 2;
                if ((nibble & 2) != 0) delta += step >> 1;
                if ((nibble & 4) != 0) delta += step;
                predictor = Math.Clamp((nibble & 8) != 0 ? predictor - delta : predictor + delta, -32768, 32767);
                index = Math.Clamp(index + indexTable[nibble], 0, 88);
                // The even sample goes in the low nibble and the odd one in the high nibble.
                bytes[o + 4 + (i >> 1)] |= (byte)((i & 1) == 0 ? nibble : nibble << 4);
            }
        }
        return bytes;
    }

    // The standard IMA-ADPCM step table.
    private static readonly int[] ImaSteps =
    {
        7, 8, 9, 10, 11, 12, 13, 14, 16, 17, 19, 21, 23, 25, 28, 31, 34, 37, 41, 45, 50, 55, 60, 66, 73, 80, 88, 97,
        107, 118, 130, 143, 157, 173, 190, 209, 230, 253, 279, 307, 337, 371, 408, 449, 494, 544, 598, 658, 724, 796,
        876, 963, 1060, 1166, 1282, 1411, 1552, 1707, 1878, 2066, 2272, 2499, 2749, 3024, 3327, 3660, 4026, 4428,
        4871, 5358, 5894, 6484, 7132, 7845, 8630, 9493, 10442, 11487, 12635, 13899, 15289, 16818, 18500, 20350,
        22385, 24623, 27086, 29794, 32767,
    };
}
