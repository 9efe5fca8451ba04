/*
 * Holds one mixer bus's gain and optional insert effects, a biquad and a reverb. Each effect is
 * kept as separate left and right instances so each channel has its own history, and null means
 * the effect is bypassed.
 */
namespace Lornera.Engine.Audio;

public sealed class AudioBus
{
    public string Name;
    public float Gain;
    public BiquadFilter? FilterLeft;
    public BiquadFilter? FilterRight;
    public Reverb? ReverbLeft;
    public Reverb? ReverbRight;

    public AudioBus(string name, float gain = 1f)
    {
        Name = name;
        Gain = gain;
    }

    /// <summary>
    /// This creates fresh instances, so any previous filter history is dropped. The mixer applies
    /// filters only when both sides are non-null.
    /// </summary>
    public void SetFilter(BiquadKind kind, float frequency, int sampleRate, float q = 0.70710677f, float gainDb = 0f)
    {
        FilterLeft = new BiquadFilter(kind, frequency, sampleRate, q, gainDb);
        FilterRight = new BiquadFilter(kind, frequency, sampleRate, q, gainDb);
    }

    public void ClearFilter()
    {
        FilterLeft = null;
        FilterRight = null;
    }

    public void SetReverb(int sampleRate, float roomSize = 0.84f, float damping = 0.5f, float wet = 0.3f)
    {
        ReverbLeft = new Reverb(sampleRate, roomSize, damping) { Wet = wet };
        ReverbRight = new Reverb(sampleRate, roomSize, damping) { Wet = wet };
    }

    public void ClearReverb()
    {
        ReverbLeft = null;
        ReverbRight = null;
    }
}
