namespace Lornera.Engine.Audio;

/// <summary>
/// Feed-forward peak compressor with soft knee. State per instance — instantiate one
/// per bus, master, or singleton. The transfer curve is computed in dB; gain is applied
/// as a linear multiplier and smoothed by independent attack / release one-pole filters.
/// </summary>
public sealed class Compressor
{
    public float ThresholdDb { get; set; } = -18f;
    /// <summary>Compression ratio. 1 = bypass, 4 = 4:1.</summary>
    public float Ratio { get; set; } = 4f;
    /// <summary>Knee width centered on threshold (dB). 0 = hard knee.</summary>
    public float KneeDb { get; set; } = 6f;
    /// <summary>Post-compression boost to compensate for the average gain reduction.</summary>
    public float MakeupDb { get; set; }
    public int SampleRate { get; private set; } = 48000;

    /// <summary>
    /// Per-sample one-pole weights in (0, 1]. A value of 1 makes the envelope jump straight to the
    /// input.
    /// </summary>
    private double _attackCoeff = 0.01, _releaseCoeff = 0.001, _env;
    private float _gainReductionDb;

    /// <summary>Last computed gain reduction in dB (negative or zero). Useful for host
    /// visualization of input vs output levels.</summary>
    public float GainReductionDb => _gainReductionDb;

    public Compressor() { SetTimes(10f, 100f, 48000); }

    public Compressor(float thresholdDb, float ratio, float attackMs, float releaseMs, int sampleRate,
                       float makeupDb = 0f, float kneeDb = 6f)
    {
        ThresholdDb = thresholdDb;
        Ratio = ratio;
        MakeupDb = makeupDb;
        KneeDb = kneeDb;
        SetTimes(attackMs, releaseMs, sampleRate);
    }

    public void SetTimes(float attackMs, float releaseMs, int sampleRate)
    {
        SampleRate = sampleRate < 1 ? 1 : sampleRate;
        _attackCoeff = TimeToCoeff(attackMs, SampleRate);
        _releaseCoeff = TimeToCoeff(releaseMs, SampleRate);
    }

    /// <summary>
    /// Example: 10 ms at 48 kHz is 480 samples, giving 1 − e^(−1/480) ≈ 0.00208. The envelope
    /// covers about 63% of a step in that time.
    /// </summary>
    private static double TimeToCoeff(float ms, int sampleRate)
    {
        if (ms <= 0) return 1.0; // instant
        double samples = ms * 0.001 * sampleRate;
        return 1.0 - Math.Exp(-1.0 / samples);
    }

    public void Reset() { _env = 0; _gainReductionDb = 0f; }

    /// Process one mono sample: the gain is computed from its magnitude and the
    /// compressed sample is returned.
    public float Process(float x)
    {
        float level = Math.Abs(x);
        float gainLin = ComputeGain(level);
        return x * gainLin;
    }

    public void ProcessStereo(ref float left, ref float right)
    {
        // Both channels get one gain, taken from the louder side, so the left/right balance is
        // kept.
        float peak = MathF.Max(MathF.Abs(left), MathF.Abs(right));
        float gain = ComputeGain(peak);
        left *= gain;
        right *= gain;
    }

    public float ComputeGain(float rectified)
    {
        // Envelope follower: use attack on riser, release on falling.
        double target = rectified > _env ? _attackCoeff : _releaseCoeff;
        _env += target * (rectified - _env);
        // The floor at 1e-9 (−180 dB) keeps Log10 away from zero after silence.
        if (_env < 1e-9) _env = 1e-9;
        double envDb = 20.0 * Math.Log10(_env);

        // GainReductionDb reports only the curve's reduction. MakeupDb is added afterwards and is
        // not included in it.
        double gainReductionDb = KneeReductionDb(envDb);
        _gainReductionDb = (float)gainReductionDb;
        return (float)DbToLin(gainReductionDb + MakeupDb);
    }

    private double KneeReductionDb(double levelDb)
    {
        // A ratio at or below 1 gives no reduction, but makeup gain still applies.
        if (Ratio <= 1f) return 0;
        double half = KneeDb * 0.5;
        double overshoot = levelDb - ThresholdDb;
        double slope = 1.0 - 1.0 / Ratio;
        // Within ±knee/2 of the threshold, reduction grows quadratically and meets the straight
        // line at the knee top. Example with threshold −18, ratio 4, knee 6: −18 dB gives
        // −0.75·9/12 ≈ −0.56 dB, and −12 dB gives −0.75·6 = −4.5 dB.
        if (KneeDb > 0 && overshoot > -half && overshoot < half)
        {
            // Quadratic knee curve.
            double x = overshoot + half;
            return -slope * (x * x) / (2 * KneeDb);
        }
        if (overshoot <= -half) return 0;
        return -slope * overshoot;
    }

    private static double DbToLin(double db) => Math.Pow(10.0, db / 20.0);

    public void ProcessInterleavedStereo(Span<float> samples)
    {
        // A trailing odd sample is left untouched.
        for (int i = 0; i + 1 < samples.Length; i += 2)
        {
            float l = samples[i], r = samples[i + 1];
            ProcessStereo(ref l, ref r);
            samples[i] = l;
            samples[i + 1] = r;
        }
    }
}
