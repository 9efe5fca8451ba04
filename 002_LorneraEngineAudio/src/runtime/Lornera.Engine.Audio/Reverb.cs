/*
 * Processes one mono sample at a time. The input is scaled by InputGain and fed to all eight comb
 * delay lines in parallel. Their delayed outputs are summed, and the sum passes through the four
 * all-pass stages in order before being blended with the dry sample. Delay buffers, read positions
 * and comb filter memories persist between Process calls, so one instance serves one signal and
 * samples must arrive in order. The RoomSize and Damping setters derive the coefficients that
 * every comb reads.
 */
namespace Lornera.Engine.Audio;

/// <summary>
/// Mono Schroeder/Moorer reverb in the Freeverb layout: eight damped feedback combs in parallel, then four
/// series all-passes, delay lengths scaled from their 44.1 kHz tunings. <see cref="Process"/> returns the
/// dry/wet blend set by <see cref="Wet"/>.
/// </summary>
public sealed class Reverb
{
    /// <summary>
    /// Delay lengths in samples at 44.1 kHz; the constructor rescales them to the real sample rate.
    /// </summary>
    private static readonly int[] CombTunings = { 1116, 1188, 1277, 1356, 1422, 1491, 1557, 1617 };
    private static readonly int[] AllPassTunings = { 556, 441, 341, 225 };
    private const float InputGain = 0.015f, OutputGain = 3f, AllPassFeedback = 0.5f;

    private readonly float[][] _combs;
    private readonly float[] _combFilter;
    private readonly int[] _combPos;
    private readonly float[][] _allPasses;
    private readonly int[] _allPassPos;
    private float _feedback, _damp, _roomSize, _damping;

    public Reverb(int sampleRate, float roomSize = 0.84f, float damping = 0.5f)
    {
        // At 48000 Hz the scale is about 1.088, so the first comb gets (int)(1116 × 1.088) = 1214
        // samples. A zero or negative rate counts as 1 Hz, and Math.Max(1, …) keeps every buffer
        // at least one sample long.
        double scale = Math.Max(1, sampleRate) / 44100.0;
        _combs = Array.ConvertAll(CombTunings, t => new float[Math.Max(1, (int)(t * scale))]);
        _combFilter = new float[_combs.Length];
        _combPos = new int[_combs.Length];
        _allPasses = Array.ConvertAll(AllPassTunings, t => new float[Math.Max(1, (int)(t * scale))]);
        _allPassPos = new int[_allPasses.Length];
        RoomSize = roomSize;
        Damping = damping;
    }

    /// <summary>0 = dry only, 1 = reverb only.</summary>
    public float Wet { get; set; } = 0.3f;

    /// <summary>0..1; longer decay as it rises.</summary>
    public float RoomSize
    {
        get => _roomSize;
        // A non-finite value falls back to 0.84 before clamping. Feedback then spans 0.7 to 0.98,
        // so the default gives 0.9352 and stays below 1.
        set { _roomSize = Math.Clamp(float.IsFinite(value) ? value : 0.84f, 0f, 1f); _feedback = _roomSize * 0.28f + 0.7f; }
    }

    /// <summary>0..1; high frequencies die sooner as it rises.</summary>
    public float Damping
    {
        get => _damping;
        // Maps damping onto a coefficient from 0 to 0.4; the default 0.5 gives 0.2.
        set { _damping = Math.Clamp(float.IsFinite(value) ? value : 0.5f, 0f, 1f); _damp = _damping * 0.4f; }
    }

    public void Reset()
    {
        foreach (var c in _combs) Array.Clear(c);
        foreach (var a in _allPasses) Array.Clear(a);
        Array.Clear(_combFilter);
    }

    public float Process(float x)
    {
        float input = x * InputGain, sum = 0f;
        for (int i = 0; i < _combs.Length; i++)
        {
            var buf = _combs[i];
            int p = _combPos[i];
            float y = buf[p];
            // One-pole low-pass inside the feedback path: with _damp at 0.2, the new state is 80%
            // of the delayed sample plus 20% of the old state.
            _combFilter[i] = y * (1f - _damp) + _combFilter[i] * _damp;
            // The slot just read is overwritten and comes back after buf.Length samples, which
            // sets each comb's delay.
            buf[p] = input + _combFilter[i] * _feedback;
            _combPos[i] = p + 1 == buf.Length ? 0 : p + 1;
            sum += y;
        }
        for (int i = 0; i < _allPasses.Length; i++)
        {
            var buf = _allPasses[i];
            int p = _allPassPos[i];
            float delayed = buf[p];
            buf[p] = sum + delayed * AllPassFeedback;
            // The line stores the input plus half of its delayed value, and the stage outputs
            // delayed minus input to the next stage.
            sum = delayed - sum;
            _allPassPos[i] = p + 1 == buf.Length ? 0 : p + 1;
        }
        float wet = Math.Clamp(Wet, 0f, 1f);
        // Wet is clamped here, not in its setter. At Wet 0.3 the result is 0.7 × x plus 0.9 × the
        // reverb sum.
        return x * (1f - wet) + sum * OutputGain * wet;
    }
}
