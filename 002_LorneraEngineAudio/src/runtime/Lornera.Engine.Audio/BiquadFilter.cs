/*
 * Second-order IIR filter: Set computes five normalized coefficients from a filter kind,
 * frequency, sample rate, Q and, for peaking and shelf kinds, gain in dB. Process then applies
 * them one sample at a time, using two past inputs and two past outputs. Set only replaces
 * coefficients, so history carries over; call Reset to clear it. The default constructor leaves a
 * pass-through (b0 = 1, every other coefficient 0).
 */
namespace Lornera.Engine.Audio;

/// <summary>Direct-form-I biquad implementing the Audio-EQ-Cookbook responses. Per-bus
/// insert filter — set once at bus level rather than per sample, so the cost of a sine
/// recompute amortizes cleanly across a mixer block.</summary>
public sealed class BiquadFilter
{
    private double _b0 = 1.0, _b1, _b2, _a1, _a2;
    private double _x1, _x2, _y1, _y2;
    public int SampleRate { get; private set; } = 48000;

    public BiquadFilter() { }
    public BiquadFilter(BiquadKind kind, float frequency, int sampleRate, float q = 0.70710677f, float gainDb = 0)
        => Set(kind, frequency, sampleRate, q, gainDb);

    public void Set(BiquadKind kind, float frequency, int sampleRate, float q = 0.70710677f, float gainDb = 0)
    {
        // The rate is clamped to at least 1 so w0 never divides by zero. A zero or negative Q
        // falls back to 1/sqrt(2), the Butterworth value for the low- and high-pass kinds.
        SampleRate = sampleRate < 1 ? 1 : sampleRate;
        if (q <= 0) q = 0.70710677f;
        // Worked example: 1 kHz at 48 kHz gives w0 ≈ 0.1309 rad, cos ≈ 0.9914 and sin ≈ 0.1305.
        // With Q = 0.7071, alpha ≈ 0.0923.
        double w0 = 2 * Math.PI * frequency / SampleRate;
        double cos = Math.Cos(w0);
        double sin = Math.Sin(w0);
        double alpha = sin / (2 * q);
        double b0, b1, b2, a0, a1, a2;

        switch (kind)
        {
            case BiquadKind.LowPass:
                b0 = (1 - cos) / 2; b1 = 1 - cos; b2 = (1 - cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case BiquadKind.HighPass:
                b0 = (1 + cos) / 2; b1 = -(1 + cos); b2 = (1 + cos) / 2;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case BiquadKind.BandPass:
                b0 = alpha; b1 = 0; b2 = -alpha;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case BiquadKind.Notch:
                b0 = 1; b1 = -2 * cos; b2 = 1;
                a0 = 1 + alpha; a1 = -2 * cos; a2 = 1 - alpha;
                break;
            case BiquadKind.Peaking:
            {
                // A is the square root of the linear gain (dB/40 rather than dB/20), so 6 dB gives
                // A ≈ 1.413. At 0 dB, A = 1 makes the numerator equal the denominator, giving a
                // flat response.
                double A = Math.Pow(10, gainDb / 40);
                b0 = 1 + alpha * A; b1 = -2 * cos; b2 = 1 - alpha * A;
                a0 = 1 + alpha / A; a1 = -2 * cos; a2 = 1 - alpha / A;
                break;
            }
            case BiquadKind.LowShelf:
            {
                double A = Math.Pow(10, gainDb / 40);
                double sqrtA2Alpha = 2 * Math.Sqrt(A) * alpha;
                b0 = A * (A + 1 - (A - 1) * cos + sqrtA2Alpha);
                b1 = 2 * A * (A - 1 - (A + 1) * cos);
                b2 = A * (A + 1 - (A - 1) * cos - sqrtA2Alpha);
                a0 = A + 1 + (A - 1) * cos + sqrtA2Alpha;
                a1 = -2 * (A - 1 + (A + 1) * cos);
                a2 = A + 1 + (A - 1) * cos - sqrtA2Alpha;
                break;
            }
            // Any kind not matched above, HighShelf included, takes this branch.
            default: // HighShelf
            {
                double A = Math.Pow(10, gainDb / 40);
                double sqrtA2Alpha = 2 * Math.Sqrt(A) * alpha;
                b0 = A * (A + 1 + (A - 1) * cos + sqrtA2Alpha);
                b1 = -2 * A * (A - 1 + (A + 1) * cos);
                b2 = A * (A + 1 + (A - 1) * cos - sqrtA2Alpha);
                a0 = A + 1 - (A - 1) * cos + sqrtA2Alpha;
                a1 = 2 * (A - 1 - (A + 1) * cos);
                a2 = A + 1 - (A - 1) * cos - sqrtA2Alpha;
                break;
            }
        }
        // Dividing everything by a0 normalizes the coefficients, so Process needs no a0 term.
        _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0; _a1 = a1 / a0; _a2 = a2 / a0;
    }

    public void Reset() { _x1 = _x2 = _y1 = _y2 = 0; }

    public float Process(float x)
    {
        // Difference equation y = b0·x + b1·x1 + b2·x2 − a1·y1 − a2·y2, evaluated in double; only
        // the returned value is narrowed to float.
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        // Shift the history: the oldest input and output drop out, and this sample becomes the
        // newest.
        _x2 = _x1; _x1 = x; _y2 = _y1; _y1 = y;
        return (float)y;
    }

    /// <summary>Convenience: filter an interleaved buffer in place; with more than one
    /// channel only the first channel of each frame is filtered.</summary>
    public void ProcessInterleaved(Span<float> samples, int channels)
    {
        // Each Process call advances the shared history, so one instance must see one channel's
        // samples in order.
        if (channels <= 1) { for (int i = 0; i < samples.Length; i++) samples[i] = Process(samples[i]); return; }
        for (int i = 0; i < samples.Length; i += channels) samples[i] = Process(samples[i]);
    }
}
