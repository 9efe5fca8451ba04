using System;

namespace Lornera.Engine.Audio.Music.Instruments;

/// <summary>
/// A single band-limited oscillator. Phase is normalized 0..1. Waveshapes are computed from the phase,
/// and PolyBLEP smooths the hard edges.
///
/// <see cref="Next"/> takes the frequency directly rather than holding it as a mutable field. The owning voice passes
/// <c>voice.Freq * detuneRatio</c> each sample so the per-voice glide stage can slide it smoothly.
/// </summary>
public struct Oscillator
{
    public Wave Wave;
    public float Phase;
    uint _rng;

    public void Seed(uint seed) => _rng = seed == 0 ? 0x9E3779B9u : seed;

    /// <param name="freq">The final oscillator frequency in Hz (note freq × detune ratio).</param>
    public float Next(float freq, int sampleRate, float pulseWidth = 0.5f)
    {
        // Off and Noise return before the phase update, so the phase of those oscillators never
        // advances.
        if (Wave == Wave.Off) return 0f;
        if (Wave == Wave.Noise) return NextNoise();

        int sr = sampleRate < 1 ? 1 : sampleRate;
        // The increment per sample is kept below 0.45 so the PolyBLEP regions of one cycle never
        // overlap. For example, 440 Hz at 48000 Hz gives about 0.00917.
        float rate = float.IsFinite(freq) ? Math.Clamp(freq / sr, 1e-6f, 0.45f) : 1e-6f;
        // Defensive: phase must always sit in [0, 1). Reduce any runaway value before use.
        if (!float.IsFinite(Phase)) Phase = 0f; else Phase -= MathF.Floor(Phase);
        float ph = Phase;
        float y;
        switch (Wave)
        {
            case Wave.Sine:
                y = MathF.Sin(MathF.Tau * ph);
                break;
            case Wave.Triangle:
                // Peaks at +1 when the phase is 0.5 and at -1 when the phase is 0 or 1.
                y = 4f * (ph < 0.5f ? ph : 1f - ph) - 1f;
                break;
            case Wave.Saw:
                // PolyBLEP is subtracted at the wrap from +1 to -1 to round off the falling edge.
                y = (2f * ph - 1f) - PolyBlep(ph, rate);
                break;
            case Wave.Square:
                y = ph < 0.5f ? 1f : -1f;
                y += PolyBlep(ph, rate);
                // The second edge, at half a cycle, falls, so its correction has the opposite
                // sign.
                y -= PolyBlep(Mod1(ph + 0.5f), rate);
                break;
            case Wave.Pulse:
                float pw = pulseWidth < 0.05f ? 0.05f : pulseWidth > 0.95f ? 0.95f : pulseWidth;
                y = ph < pw ? 1f : -1f;
                y += PolyBlep(ph, rate);
                // The falling edge sits at the pulse width, so the phase is shifted by pw before
                // correction.
                y -= PolyBlep(Mod1(ph - pw), rate);
                break;
            default:
                y = 0f;
                break;
        }
        Phase += rate;
        // A single subtraction is enough because the increment never exceeds 0.45.
        if (Phase >= 1f) Phase -= 1f;
        return y;
    }

    float NextNoise()
    {
        // Xorshift stays at 0 forever once seeded with 0, so 0 is always replaced.
        if (_rng == 0) _rng = 0x9E3779B9u;
        _rng ^= _rng << 13;
        _rng ^= _rng >> 17;
        _rng ^= _rng << 5;
        return (_rng / 4294967295f) * 2f - 1f;
    }

    private static float Mod1(float x)
    {
        x -= MathF.Floor(x);
        return x;
    }

    /// <summary>
    /// A two-sample polynomial correction: t is the phase, dt the increment per sample, and the
    /// result is nonzero only within dt of a wrap.
    /// </summary>
    private static float PolyBlep(float t, float dt)
    {
        if (t < dt)
        {
            t /= dt;
            return t + t - t * t - 1f;
        }
        if (t > 1f - dt)
        {
            t = (t - 1f) / dt;
            return t * t + t + t + 1f;
        }
        return 0f;
    }
}

/// <summary>Minimal linear ADSR, sample accurate. Levels are normalized 0..1 and scaled by velocity at the voice.</summary>
public sealed class EnvGen
{
    /// <summary>
    /// Stages are 0 off, 1 attack, 2 decay, 3 sustain and 4 release.
    /// </summary>
    int _stage;
    float _level;
    float _attackRate = 0.01f, _decayRate = 0.01f, _releaseRate = 0.01f, _sustain = 0.7f;
    int _sampleRate = 48000;
    AdsrSettings _s = AdsrSettings.Default;

    public bool Active => _stage != 0;
    public float Level => _level;

    public void Configure(AdsrSettings s, int sampleRate)
    {
        _s = s;
        _sampleRate = sampleRate < 1 ? 1 : sampleRate;
        _sustain = Math.Clamp(s.Sustain, 0f, 1f);
        // Rates are level change per sample; a time under one sample is treated as one sample. For
        // example, a 10 ms attack at 48000 Hz rises by 1/480 per sample.
        _attackRate = 1f / MathF.Max(1f, s.Attack * _sampleRate);
        _decayRate = (1f - _sustain) / MathF.Max(1f, s.Decay * _sampleRate);
    }

    public void Trigger()
    {
        _stage = 1;
        // A zero attack jumps straight to full level and skips into decay.
        if (_s.Attack <= 0f) { _level = 1f; _stage = 2; }
    }

    public void Release()
    {
        if (_stage == 0) return;
        // The release rate is taken from the current level, so release lasts the set time whether
        // it starts in attack, decay or sustain.
        _releaseRate = _level / MathF.Max(1f, _s.Release * _sampleRate);
        if (_s.Release <= 0f) { _level = 0f; _stage = 0; return; }
        _stage = 4;
    }

    public void Reset()
    {
        _stage = 0;
        _level = 0f;
    }

    public float Process()
    {
        switch (_stage)
        {
            case 1: // attack
                _level += _attackRate;
                if (_level >= 1f) { _level = 1f; _stage = 2; }
                break;
            case 2: // decay
                _level -= _decayRate;
                if (_level <= _sustain) { _level = _sustain; _stage = 3; }
                break;
            case 3: // sustain
                _level = _sustain;
                break;
            case 4: // release
                _level -= _releaseRate;
                if (_level <= 0f) { _level = 0f; _stage = 0; }
                break;
            default:
                _level = 0f;
                break;
        }
        return _level;
    }
}
