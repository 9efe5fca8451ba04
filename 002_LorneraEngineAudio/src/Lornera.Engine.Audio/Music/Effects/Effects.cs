/*
 * Implements the insert effects a mix channel runs in place on interleaved stereo floats, with
 * left at even indices and right at odd. In Apply, each effect reads its parameters through
 * EffectParams under its own type name, which clamps every value to that type's declared range.
 * Effects with their own delay lines keep them across repeated Apply calls unless a line must grow
 * or, for the reverb, the rate changes. Process walks frames in order, so state carries from one
 * block to the next, and Reset zeroes tails without touching parameters. The reverb processes
 * nothing until Apply has created it.
 */
using System;

namespace Lornera.Engine.Audio.Music.Effects;

/// <summary>3-band EQ: low shelf, mid peak and high shelf per channel.</summary>
public sealed class EqEffect : IAudioEffect
{
    /// <summary>
    /// Filters are indexed as band × 2 + channel: 0–1 are the low shelf, 2–3 the mid peak and 4–5
    /// the high shelf, so each channel keeps its own filter state.
    /// </summary>
    private readonly BiquadFilter[] _bands = { new(), new(), new(), new(), new(), new() }; // low, mid, high × L/R

    public void Apply(EffectSettings s, int sampleRate)
    {
        // Cutoffs are capped at 45 % of the sample rate to keep each band below Nyquist; at 44100
        // Hz, a 22000 Hz high shelf is set at 19845 Hz.
        float nyquist = sampleRate * 0.45f;
        for (int ch = 0; ch < 2; ch++)
        {
            // The shelves use a fixed Q of 1/√2; only the mid peak takes its Q from the settings.
            _bands[ch].Set(BiquadKind.LowShelf, Math.Min(Num(s, "lowFreq"), nyquist), sampleRate, 0.70710677f, Num(s, "lowGainDb"));
            _bands[2 + ch].Set(BiquadKind.Peaking, Math.Min(Num(s, "midFreq"), nyquist), sampleRate, Num(s, "midQ"), Num(s, "midGainDb"));
            _bands[4 + ch].Set(BiquadKind.HighShelf, Math.Min(Num(s, "highFreq"), nyquist), sampleRate, 0.70710677f, Num(s, "highGainDb"));
        }
    }

    public void Process(Span<float> stereo, int frames)
    {
        // Walks interleaved samples rather than frames; i & 1 picks the channel, and each sample
        // passes through that channel's low shelf, then mid peak, then high shelf.
        for (int i = 0; i < frames * 2; i++)
        {
            int ch = i & 1;
            stereo[i] = _bands[4 + ch].Process(_bands[2 + ch].Process(_bands[ch].Process(stereo[i])));
        }
    }

    public void Reset()
    {
        foreach (var b in _bands) b.Reset();
    }

    private static float Num(EffectSettings s, string name) => EffectParams.Num(s, "Eq", name);
}

/// <summary>One resonant biquad (any <see cref="BiquadKind"/>) per channel.</summary>
public sealed class FilterEffect : IAudioEffect
{
    private readonly BiquadFilter _left = new(), _right = new();

    public void Apply(EffectSettings s, int sampleRate)
    {
        // The chosen option string is parsed as a BiquadKind member name, so the filter's declared
        // options must match the enum names; Choice returns the declared spelling whatever case
        // the settings store.
        var kind = Enum.Parse<BiquadKind>(EffectParams.Choice(s, "Filter", "type"));
        float cutoff = Math.Min(EffectParams.Num(s, "Filter", "cutoff"), sampleRate * 0.45f);
        float q = EffectParams.Num(s, "Filter", "q");
        // Both channels get identical coefficients but keep separate state.
        _left.Set(kind, cutoff, sampleRate, q);
        _right.Set(kind, cutoff, sampleRate, q);
    }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            stereo[i * 2] = _left.Process(stereo[i * 2]);
            stereo[i * 2 + 1] = _right.Process(stereo[i * 2 + 1]);
        }
    }

    public void Reset()
    {
        _left.Reset();
        _right.Reset();
    }
}

/// <summary>Algorithmic room/hall reverb: one <see cref="Reverb"/> per channel.</summary>
public sealed class ReverbEffect : IAudioEffect
{
    private Reverb? _left, _right;
    private int _rate;

    public void Apply(EffectSettings s, int sampleRate)
    {
        float room = EffectParams.Num(s, "Reverb", "roomSize"), damping = EffectParams.Num(s, "Reverb", "damping");
        // The reverbs are rebuilt only on first use or a rate change; otherwise only their
        // properties are updated, so automation calls keep the tail ringing.
        if (_left is null || _right is null || _rate != sampleRate)
        {
            _left = new Reverb(sampleRate, room, damping);
            _right = new Reverb(sampleRate, room, damping);
            _rate = sampleRate;
        }
        _left.RoomSize = _right.RoomSize = room;
        _left.Damping = _right.Damping = damping;
        _left.Wet = _right.Wet = EffectParams.Num(s, "Reverb", "wet");
    }

    public void Process(Span<float> stereo, int frames)
    {
        // Before the first Apply there is no reverb, and the block passes through unchanged.
        if (_left is null || _right is null) return;
        for (int i = 0; i < frames; i++)
        {
            stereo[i * 2] = _left.Process(stereo[i * 2]);
            stereo[i * 2 + 1] = _right.Process(stereo[i * 2 + 1]);
        }
    }

    public void Reset()
    {
        _left?.Reset();
        _right?.Reset();
    }
}

/// <summary>Stereo feedback echo. A non-zero <c>timeBeats</c> syncs the time to the song tempo; ping-pong
/// bounces each repeat to the other side.</summary>
public sealed class DelayEffect : IAudioEffect
{
    /// <summary>
    /// Caps the delay at ten seconds of samples, which bounds the line size.
    /// </summary>
    private const double MaxSeconds = 10;
    private float[] _left = new float[1], _right = new float[1];
    /// <summary>
    /// _pos is the write index into both lines; _rate starts at 48000 so that a SetBpm before Apply
    /// still yields a usable length.
    /// </summary>
    private int _pos, _delay = 1, _rate = 48000;
    private float _feedback, _wet;
    private bool _pingPong;
    private double _timeMs = 300, _timeBeats, _bpm = 120;

    public void Apply(EffectSettings s, int sampleRate)
    {
        _rate = Math.Max(1, sampleRate);
        _timeMs = EffectParams.Num(s, "Delay", "timeMs");
        _timeBeats = EffectParams.Num(s, "Delay", "timeBeats");
        _feedback = EffectParams.Num(s, "Delay", "feedback");
        _wet = EffectParams.Num(s, "Delay", "wet");
        _pingPong = EffectParams.Flag(s, "Delay", "pingPong");
        UpdateDelay();
    }

    /// <summary>
    /// Replaces the interface's empty default, so tempo changes passed down by EffectChain.SetBpm
    /// re-derive the synced length.
    /// </summary>
    public void SetBpm(double bpm)
    {
        _bpm = bpm > 0 ? bpm : 120;
        UpdateDelay();
    }

    private void UpdateDelay()
    {
        // A positive timeBeats takes priority over timeMs: 0.5 beats at 120 BPM is 0.25 s, which
        // at 48000 Hz is a delay of 12000 samples, kept between 1 and ten seconds' worth.
        double seconds = _timeBeats > 0 ? _timeBeats * 60.0 / _bpm : _timeMs / 1000.0;
        _delay = (int)Math.Clamp(Math.Round(seconds * _rate), 1, MaxSeconds * _rate);
        // The lines must be longer than the delay so the read index never lands on the write
        // index. They only grow; growing drops the old contents and restarts the write position,
        // while a shorter time reuses the larger lines.
        if (_left.Length <= _delay)
        {
            _left = new float[_delay + 1];
            _right = new float[_delay + 1];
            _pos = 0;
        }
    }

    public void Process(Span<float> stereo, int frames)
    {
        int len = _left.Length;
        for (int i = 0; i < frames; i++)
        {
            // Reads the sample written _delay frames ago, wrapping at the line length; for
            // example, _pos 100 with delay 12000 and length 12001 reads index 101.
            int read = _pos - _delay;
            if (read < 0) read += len;
            float dl = _left[read], dr = _right[read];
            float inL = stereo[i * 2], inR = stereo[i * 2 + 1];
            // Ping-pong writes the mono sum plus the scaled right echo into the left line, and
            // only the scaled left echo into the right line, so successive repeats alternate
            // sides.
            if (_pingPong)
            {
                _left[_pos] = (inL + inR) * 0.5f + dr * _feedback;
                _right[_pos] = dl * _feedback;
            }
            else
            {
                _left[_pos] = inL + dl * _feedback;
                _right[_pos] = inR + dr * _feedback;
            }
            // The effect's own wet crossfades from the dry input to the delayed signal;
            // EffectChain's Wet blends again on top of this.
            stereo[i * 2] = inL + (dl - inL) * _wet;
            stereo[i * 2 + 1] = inR + (dr - inR) * _wet;
            if (++_pos == len) _pos = 0;
        }
    }

    public void Reset()
    {
        Array.Clear(_left);
        Array.Clear(_right);
    }
}

/// <summary>Waveshaper overdrive (tanh, hard clip or fold-back) followed by a one-pole tone low-pass.</summary>
public sealed class DistortionEffect : IAudioEffect
{
    private float _drive, _wet, _toneCoeff;
    private string _mode = "tanh";
    private float _lowL, _lowR;

    public void Apply(EffectSettings s, int sampleRate)
    {
        _drive = EffectParams.Num(s, "Distortion", "drive");
        _wet = EffectParams.Num(s, "Distortion", "wet");
        _mode = EffectParams.Choice(s, "Distortion", "mode");
        float tone = Math.Min(EffectParams.Num(s, "Distortion", "tone"), sampleRate * 0.45f);
        // One-pole low-pass coefficient 1 − e^(−2π·tone/rate); for example, a 2000 Hz tone at
        // 48000 Hz gives about 0.23.
        _toneCoeff = 1f - MathF.Exp(-2f * MathF.PI * tone / Math.Max(1, sampleRate));
    }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float l = stereo[i * 2], r = stereo[i * 2 + 1];
            // The filter state runs on the shaped signal and persists across blocks until Reset;
            // the effect's wet then crossfades the input toward it.
            _lowL += (Shape(l * _drive) - _lowL) * _toneCoeff;
            _lowR += (Shape(r * _drive) - _lowR) * _toneCoeff;
            stereo[i * 2] = l + (_lowL - l) * _wet;
            stereo[i * 2 + 1] = r + (_lowR - r) * _wet;
        }
    }

    private float Shape(float x)
    {
        // Any mode string other than the two named ones falls back to tanh.
        switch (_mode)
        {
            case "hardclip":
                return Math.Clamp(x, -1f, 1f);
            case "foldback":
                // Fold-back as a triangle wave of period 4: x = 1.5 gives m = 2.5 and output 0.5,
                // and x = 3 gives −1. C#'s % keeps the sign of x + 1, so negative remainders are
                // shifted into [0, 4).
                float m = (x + 1f) % 4f;
                if (m < 0) m += 4f;
                return 1f - MathF.Abs(m - 2f);
            default:
                return MathF.Tanh(x);
        }
    }

    public void Reset() => _lowL = _lowR = 0f;
}

/// <summary>Linked-stereo dynamics on the engine's <see cref="Compressor"/>.</summary>
public sealed class CompressorEffect : IAudioEffect
{
    private readonly Compressor _compressor = new();

    public void Apply(EffectSettings s, int sampleRate)
    {
        _compressor.ThresholdDb = EffectParams.Num(s, "Compressor", "thresholdDb");
        _compressor.Ratio = EffectParams.Num(s, "Compressor", "ratio");
        _compressor.MakeupDb = EffectParams.Num(s, "Compressor", "makeupDb");
        _compressor.KneeDb = EffectParams.Num(s, "Compressor", "kneeDb");
        _compressor.SetTimes(EffectParams.Num(s, "Compressor", "attackMs"), EffectParams.Num(s, "Compressor", "releaseMs"), sampleRate);
    }

    /// <summary>
    /// Only the first frames × 2 samples go to the compressor, which treats each left/right pair
    /// together.
    /// </summary>
    public void Process(Span<float> stereo, int frames) => _compressor.ProcessInterleavedStereo(stereo.Slice(0, frames * 2));

    public void Reset() => _compressor.Reset();
}

/// <summary>
/// A fractional delay line per channel whose length a sine LFO sweeps between <c>delayMs</c> and
/// <c>delayMs + depthMs</c>, the right LFO offset by <c>stereoPhase</c> degrees, with feedback. Chorus and
/// flanger are this with different ranges.
/// </summary>
public abstract class ModulatedDelayEffect : IAudioEffect
{
    /// <summary>
    /// Parameter lookups use this type name, so Chorus and Flanger each get their own ranges and
    /// defaults.
    /// </summary>
    private readonly string _type;
    private float[] _left = new float[4], _right = new float[4];
    private int _pos;
    private double _phase, _phaseStep;
    private float _baseSamples, _depthSamples, _feedback, _wet, _stereoOffset;
    /// <summary>
    /// The last tapped outputs feed back into the next write.
    /// </summary>
    private float _outL, _outR;

    protected ModulatedDelayEffect(string type) => _type = type;

    public void Apply(EffectSettings s, int sampleRate)
    {
        float perMs = Math.Max(1, sampleRate) / 1000f;
        _phaseStep = EffectParams.Num(s, _type, "rateHz") / (double)Math.Max(1, sampleRate);
        _baseSamples = EffectParams.Num(s, _type, "delayMs") * perMs;
        _depthSamples = EffectParams.Num(s, _type, "depthMs") * perMs;
        _feedback = EffectParams.Num(s, _type, "feedback");
        _stereoOffset = EffectParams.Num(s, _type, "stereoPhase") / 360f;
        _wet = EffectParams.Num(s, _type, "wet");
        // Each line holds the longest possible delay plus a margin, so the interpolated tap and
        // its next sample stay inside the buffer; 20 ms plus 5 ms at 48000 Hz needs 960 + 240 + 4
        // = 1204 samples.
        int needed = (int)(_baseSamples + _depthSamples) + 4;
        if (_left.Length < needed)
        {
            _left = new float[needed];
            _right = new float[needed];
            _pos = 0;
        }
    }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float inL = stereo[i * 2], inR = stereo[i * 2 + 1];
            // The input plus feedback is written before tapping, so the one-sample minimum delay
            // in Tap still reads an older sample.
            _left[_pos] = inL + _outL * _feedback;
            _right[_pos] = inR + _outR * _feedback;
            _outL = Tap(_left, _phase);
            _outR = Tap(_right, _phase + _stereoOffset);
            stereo[i * 2] = inL + (_outL - inL) * _wet;
            stereo[i * 2 + 1] = inR + (_outR - inR) * _wet;
            if (++_pos == _left.Length) _pos = 0;
            // _phase counts LFO cycles in [0, 1), stepping by rateHz / sampleRate per frame; at
            // 0.5 Hz and 48000 Hz, a full sweep takes 96000 frames.
            _phase += _phaseStep;
            if (_phase >= 1) _phase -= 1;
        }
    }

    private float Tap(float[] line, double phase)
    {
        // Maps the sine to 0..1 and the delay to base..base + depth samples, never below one; a
        // phase pushed past 1 by the stereo offset is absorbed by the sine.
        float lfo = 0.5f + 0.5f * MathF.Sin((float)(phase * 2 * Math.PI));
        float delay = Math.Max(1f, _baseSamples + _depthSamples * lfo);
        float position = _pos - delay;
        if (position < 0) position += line.Length;
        // Linear interpolation between the two samples around the fractional position, wrapping
        // the upper index to 0 at the end of the line; position 10.25 returns line[10] +
        // 0.25·(line[11] − line[10]).
        int i0 = (int)position;
        float frac = position - i0;
        int i1 = i0 + 1 == line.Length ? 0 : i0 + 1;
        return line[i0] + (line[i1] - line[i0]) * frac;
    }

    public void Reset()
    {
        Array.Clear(_left);
        Array.Clear(_right);
        _outL = _outR = 0f;
        _phase = 0;
    }
}

public sealed class ChorusEffect : ModulatedDelayEffect
{
    public ChorusEffect() : base("Chorus") { }
}

public sealed class FlangerEffect : ModulatedDelayEffect
{
    public FlangerEffect() : base("Flanger") { }
}

/// <summary>A chain of first-order all-passes per channel whose break frequency a sine LFO sweeps
/// exponentially between <c>minFreq</c> and <c>maxFreq</c>; mixed with the input it cuts moving notches.</summary>
public sealed class PhaserEffect : IAudioEffect
{
    private const int MaxStages = 12;
    private readonly float[] _stateL = new float[MaxStages], _stateR = new float[MaxStages];
    private int _stages = 6, _rate = 48000;
    private double _phase, _phaseStep;
    private float _minFreq = 300, _maxFreq = 1600, _feedback, _wet, _stereoOffset, _lastL, _lastR;

    public void Apply(EffectSettings s, int sampleRate)
    {
        _rate = Math.Max(1, sampleRate);
        _phaseStep = EffectParams.Num(s, "Phaser", "rateHz") / (double)_rate;
        // Both ends are capped below Nyquist and swapped if given in reverse, so the sweep runs
        // from the lower to the higher frequency.
        float a = Math.Min(EffectParams.Num(s, "Phaser", "minFreq"), _rate * 0.45f);
        float b = Math.Min(EffectParams.Num(s, "Phaser", "maxFreq"), _rate * 0.45f);
        (_minFreq, _maxFreq) = a <= b ? (a, b) : (b, a);
        // The stage count is rounded from the float parameter and decides how many entries of each
        // state array AllPasses uses.
        _stages = (int)Math.Round(EffectParams.Num(s, "Phaser", "stages"));
        _feedback = EffectParams.Num(s, "Phaser", "feedback");
        _stereoOffset = EffectParams.Num(s, "Phaser", "stereoPhase") / 360f;
        _wet = EffectParams.Num(s, "Phaser", "wet");
    }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float inL = stereo[i * 2], inR = stereo[i * 2 + 1];
            // Each channel's previous all-pass output is fed back into its input; the right
            // channel reads the LFO shifted by stereoPhase as a fraction of a cycle.
            _lastL = AllPasses(_stateL, inL + _lastL * _feedback, Coefficient(_phase));
            _lastR = AllPasses(_stateR, inR + _lastR * _feedback, Coefficient(_phase + _stereoOffset));
            stereo[i * 2] = inL + (_lastL - inL) * _wet;
            stereo[i * 2 + 1] = inR + (_lastR - inR) * _wet;
            _phase += _phaseStep;
            if (_phase >= 1) _phase -= 1;
        }
    }

    private float Coefficient(double phase)
    {
        float lfo = 0.5f + 0.5f * MathF.Sin((float)(phase * 2 * Math.PI));
        // Exponential sweep: an lfo of 0 gives minFreq, 1 gives maxFreq and 0.5 the geometric
        // mean, so 300 and 1600 Hz give about 693 Hz at mid-sweep.
        float freq = _minFreq * MathF.Pow(_maxFreq / Math.Max(1f, _minFreq), lfo);
        // First-order all-pass coefficient (t − 1)/(t + 1) with t = tan(π·f/rate); a break at a
        // quarter of the rate gives t = 1 and a = 0.
        float t = MathF.Tan(MathF.PI * freq / _rate);
        return (t - 1f) / (t + 1f);
    }

    private float AllPasses(float[] state, float x, float a)
    {
        for (int s = 0; s < _stages; s++)
        {
            // Each stage is a transposed first-order all-pass, y = a·x + s and then s = x − a·y,
            // whose output feeds the next stage.
            float y = a * x + state[s];
            state[s] = x - a * y;
            x = y;
        }
        return x;
    }

    public void Reset()
    {
        Array.Clear(_stateL);
        Array.Clear(_stateR);
        _lastL = _lastR = 0f;
        _phase = 0;
    }
}

/// <summary>Bit-depth reduction plus a sample-and-hold that holds both channels together every <c>downsample</c> frames.</summary>
public sealed class BitcrushEffect : IAudioEffect
{
    private float _levels = 128, _wet = 1;
    private int _hold = 4, _counter;
    private float _heldL, _heldR;

    public void Apply(EffectSettings s, int sampleRate)
    {
        // The number of quantisation steps per unit is 2^(bits − 1): 8 bits gives 128, so 0.3
        // rounds to 38/128 = 0.296875.
        _levels = MathF.Pow(2f, EffectParams.Num(s, "Bitcrush", "bits") - 1f);
        _hold = Math.Max(1, (int)Math.Round(EffectParams.Num(s, "Bitcrush", "downsample")));
        _wet = EffectParams.Num(s, "Bitcrush", "wet");
    }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float l = stereo[i * 2], r = stereo[i * 2 + 1];
            // A new pair is sampled only when the counter is 0 and then held for _hold frames; the
            // counter carries across calls, so a hold can span block boundaries.
            if (_counter == 0)
            {
                _heldL = MathF.Round(l * _levels) / _levels;
                _heldR = MathF.Round(r * _levels) / _levels;
            }
            if (++_counter >= _hold) _counter = 0;
            stereo[i * 2] = l + (_heldL - l) * _wet;
            stereo[i * 2 + 1] = r + (_heldR - r) * _wet;
        }
    }

    public void Reset()
    {
        _counter = 0;
        _heldL = _heldR = 0f;
    }
}

/// <summary>Mid/side width: the side signal is scaled by <c>width</c> (0 = mono, 1 = unchanged, 2 = wider).</summary>
public sealed class StereoWidthEffect : IAudioEffect
{
    private float _width = 1, _wet = 1;

    public void Apply(EffectSettings s, int sampleRate)
    {
        _width = EffectParams.Num(s, "StereoWidth", "width");
        _wet = EffectParams.Num(s, "StereoWidth", "wet");
    }

    public void Process(Span<float> stereo, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            float l = stereo[i * 2], r = stereo[i * 2 + 1];
            // A width of 0 makes both sides equal the mid signal; a width of 2 turns l = 1, r = 0
            // into 1.5 and −0.5.
            float mid = (l + r) * 0.5f, side = (l - r) * 0.5f * _width;
            stereo[i * 2] = l + (mid + side - l) * _wet;
            stereo[i * 2 + 1] = r + (mid - side - r) * _wet;
        }
    }

    /// <summary>
    /// No state is held, so there is nothing to clear.
    /// </summary>
    public void Reset() { }
}
