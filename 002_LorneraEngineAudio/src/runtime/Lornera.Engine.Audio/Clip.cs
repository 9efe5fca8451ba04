/*
 * Container for decoded interleaved float PCM, with channel count and sample rate clamped to at
 * least 1, plus frame-based length and lookup helpers.
 */
using System.Buffers.Binary;

namespace Lornera.Engine.Audio;

public sealed class AudioClipData
{
    public static readonly AudioClipData Silent = new(Array.Empty<float>(), 1, 48000);
    public readonly float[] Samples;
    public readonly int Channels;
    public readonly int SampleRate;

    public AudioClipData(float[] samples, int channels, int sampleRate)
    {
        if (channels < 1) channels = 1;
        Samples = samples ?? Array.Empty<float>();
        Channels = channels;
        SampleRate = sampleRate < 1 ? 1 : sampleRate;
    }

    /// <summary>
    /// Integer division drops a trailing partial frame: 7 samples in 2 channels count as 3 frames.
    /// </summary>
    public int Frames => Samples.Length / Channels;
    public double Duration => (double)Frames / SampleRate;
    public float At(int frame, int channel)
    {
        // Out-of-range frames, negative ones included through the unsigned cast, read as silence.
        // Channels are clamped, so a mono clip returns channel 0 for any request.
        if ((uint)frame >= (uint)Frames) return 0f;
        var c = Channels == 1 ? 0 : Math.Clamp(channel, 0, Channels - 1);
        return Samples[frame * Channels + c];
    }
}
