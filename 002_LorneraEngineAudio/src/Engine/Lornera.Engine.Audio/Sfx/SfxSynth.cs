/*
 * Renders procedural sound effects from parameter sets and reads or writes those parameters as
 * JSON. Render normalizes the parameters, runs a Voice at a fixed 44,100 Hz reference rate until
 * its envelope ends or its pitch falls past the minimum, then converts to the requested rate.
 * Rates below 0.98 of the reference use a windowed-sinc low-pass resampler, and all other rates
 * use linear interpolation. RenderWav wraps the result as mono 16-bit PCM. The serializer writes
 * normalized parameters and reads them back over an optional basis, either leniently keeping prior
 * values or, in strict mode, throwing on any bad field.
 */
using System.Text.Json;

namespace Lornera.Engine.Audio.Sfx;

public static class SfxSynth
{
    /// <summary>
    /// Inclusive bounds for the requested output rate; Render throws ArgumentOutOfRangeException
    /// outside them.
    /// </summary>
    public const int MinSampleRate = 8_000, MaxSampleRate = 192_000;
    public static AudioClipData Render(SfxParameters parameters, int sampleRate = 48_000)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (sampleRate is < MinSampleRate or > MaxSampleRate)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate), $"SFX sample rate must be in {MinSampleRate}..{MaxSampleRate}.");
        }
        // The voice always renders at 44,100 Hz, so a request for exactly that rate skips
        // resampling.
        var native = RenderReference(parameters.Normalized()); if (sampleRate == 44_100) return new AudioClipData(native, 1, sampleRate);
        // Output length scales by the rate ratio, is rounded up and is at least 1: 44,100
        // reference samples at 48,000 Hz give 48,000 samples. The checked cast throws
        // OverflowException rather than wrapping.
        var destination = new float[Math.Max(1, checked((int)Math.Ceiling(native.Length * (double)sampleRate / 44_100)))];
        // Source samples advanced per output sample, e.g. 2.0 at 22,050 Hz.
        var ratio = 44_100 / (double)sampleRate;
        var downscale = sampleRate / 44_100d;
        // Only real downsampling needs anti-alias filtering; upsampling and rates within 2% below
        // the reference fall through to linear interpolation.
        if (downscale < 0.98)
        {
            // Stronger reduction gets a wider kernel: 22,050 Hz (downscale 0.5) uses half-width 96
            // and 192 taps, 11,025 Hz (0.25) uses 192 and 384 taps.
            var halfWidth = downscale <= 0.25 ? 192 : downscale <= 0.5 ? 96 : 48;
            var taps = halfWidth * 2;
            const double LanczosTightness = 0.42;
            // Cutoff as a fraction of the reference rate: at 22,050 Hz it is 0.21, about 9,261 Hz,
            // below the 11,025 Hz Nyquist of the output.
            var cutoff = LanczosTightness * downscale;
            // One kernel row per 1/256 fractional source position, precomputed so the per-sample
            // loop only multiplies and adds.
            var kernels = new double[256 * taps];
            for (var phase = 0; phase < 256; phase++)
            {
                var fraction = phase / 256d;
                var sum = 0d;
                var row = phase * taps;
                for (var tap = 0; tap < taps; tap++)
                {
                    // Distance from the fractional source position to this tap; at fraction 0, tap
                    // halfWidth-1 sits exactly on the centre sample.
                    var offset = tap - halfWidth + 1 - fraction;
                    var x = offset / halfWidth;
                    // Blackman window over the half-width, zero at and beyond its edges.
                    var window = Math.Abs(x) >= 1 ? 0d : 0.42 + 0.5 * Math.Cos(Math.PI * x) + 0.08 * Math.Cos(2 * Math.PI * x);
                    var angle = 2 * Math.PI * cutoff * offset;
                    // Sinc low-pass at the cutoff; at zero offset the limit 2*cutoff replaces the
                    // 0/0 division.
                    var weight = (Math.Abs(angle) < 1.0E-12 ? 2 * cutoff : Math.Sin(angle) / (Math.PI * offset)) * window;
                    kernels[row + tap] = weight; sum += weight;
                }
                // Each row is scaled to sum to 1 so a constant signal passes at unity gain.
                if (sum != 0) for (var tap = 0; tap < taps; tap++) kernels[row + tap] /= sum;
            }
            for (var i = 0; i < destination.Length; i++)
            {
                // The fractional position is quantized to 256 steps; rounding up to 256 rolls over
                // to the next centre sample at phase 0 so the row index stays in range.
                var source = i * ratio; var center = (int)Math.Floor(source); var phase = (int)Math.Round((source - center) * 256);
                if (phase == 256) (center, phase) = (center + 1, 0);
                // Taps cover source indices center-halfWidth+1 through center+halfWidth.
                var row = phase * taps; var first = center - halfWidth + 1; var value = 0d; var weightSum = 0d;
                for (var tap = 0; tap < taps; tap++)
                {
                    var index = first + tap;
                    // The unsigned comparison rejects both negative indices and indices past the
                    // end, so taps outside the clip are skipped.
                    if ((uint)index >= (uint)native.Length) continue;
                    var weight = kernels[row + tap]; value += native[index] * weight; weightSum += weight;
                }
                // Dividing by the weights actually used keeps level at the clip edges where taps
                // were skipped; the result is clamped to [-1, 1].
                destination[i] = weightSum == 0 ? 0 : Math.Clamp((float)(value / weightSum), -1, 1);
            }
            return new AudioClipData(destination, 1, sampleRate);
        }
        for (var i = 0; i < destination.Length; i++)
        {
            // Linear interpolation between neighbours; near the end both indices clamp to the last
            // sample, so the tail holds that value.
            var source = i * ratio; var index = Math.Min((int)source, native.Length - 1);
            var next = Math.Min(index + 1, native.Length - 1);
            destination[i] = (float)(native[index] + (native[next] - native[index]) * (source - index));
        }
        return new AudioClipData(destination, 1, sampleRate);
    }
    public static byte[] RenderWav(SfxParameters parameters, int sampleRate = 48_000)
    {
        var clip = Render(parameters, sampleRate);
        // Always encoded as one channel.
        return WavDecoder.EncodePcm16(clip.Samples, 1, clip.SampleRate);
    }

    private static float[] RenderReference(SfxParameters p)
    {
        // Upper bound on voice length: the three envelope stage lengths, computed as in
        // Voice.Reset, plus a small margin. The buffer is further clamped to 441,000 samples, ten
        // seconds at 44,100 Hz.
        var maxSamples = (int)(p.Attack * p.Attack * 99999) + 1 + (int)(p.Sustain * p.Sustain * 99999) + 1 + (int)(p.Decay * p.Decay * 99999) + 1 + 3;
        var samples = new float[Math.Clamp(maxSamples, 1, 441_000)];
        var voice = new Voice(p);
        var count = 0;
        while (count < samples.Length && voice.TryNext(out samples[count])) count++;
        // An immediately silent voice still yields one zero sample so callers never get an empty
        // clip.
        if (count == 0) return new float[1];
        Array.Resize(ref samples, count);
        return samples;
    }

    /// <summary>
    /// Holds one effect's oscillator, envelope, filter, phaser, vibrato and noise state; each
    /// TryNext call advances it by one reference-rate sample built from eight subsamples.
    /// </summary>
    private sealed class Voice
    {
        private readonly SfxParameters _p;
        private int _phase;
        private double _period, _maxPeriod, _slide, _deltaSlide;
        private double _arpMod;
        private float _squareDuty, _squareSlide;
        private int _envStage, _envTime, _envLength0, _envLength1, _envLength2;
        private float _envVolume;
        private float _phaserPhase, _phaserDelta;
        private readonly float[] _phaser = new float[1024];
        private int _phaserOffset, _phaserCursor;
        private float _low, _lowDelta, _lowCutoff, _lowSweep, _lowDamping;
        private float _highAccumulator, _highCutoff, _highSweep;
        private float _vibratoPhase, _vibratoSpeed, _vibratoDepth;
        private readonly float[] _noise = new float[32];
        private int _repeatTime, _repeatLimit, _arpTime, _arpLimit;
        private bool _playing = true;
        private ulong _noiseState;
        public Voice(SfxParameters parameters)
        {
            // The noise generator state is derived from the seed, so equal parameters and seed
            // render identical noise.
            _p = parameters; _noiseState = unchecked((ulong)(parameters.Seed ^ unchecked((long)0xD1B54A32D192ED03UL))); Reset(false);
        }
        /// <summary>
        /// Reset(true) is the repeat restart: it restores pitch, slide, duty and arpeggio but keeps
        /// oscillator phase, filters, envelope and phaser running.
        /// </summary>
        private void Reset(bool restart)
        {
            if (!restart) _phase = 0;
            // Period varies inversely with squared frequency; the 0.001 term prevents division by
            // zero. StartFrequency 0.3 gives about 100/0.091, roughly 1,099 subsamples.
            _period = 100d / (_p.StartFrequency * _p.StartFrequency + 0.001);
            _maxPeriod = 100d / (_p.MinimumFrequency * _p.MinimumFrequency + 0.001);
            // Per-sample period multiplier: positive slide is below 1, shortening the period and
            // raising pitch; Slide 0.5 gives 0.99875.
            _slide = 1 - _p.Slide * _p.Slide * _p.Slide * 0.01;
            _deltaSlide = -_p.DeltaSlide * _p.DeltaSlide * _p.DeltaSlide * 0.000001;
            _squareDuty = 0.5f - _p.SquareDuty * 0.5f; _squareSlide = -_p.DutySweep * 0.00005f;
            // One-time pitch jump factor: positive amounts shorten the period (ChangeAmount 0.5
            // gives 0.775), negative ones lengthen it up to 11 times.
            _arpMod = _p.ChangeAmount >= 0f ? 1 - _p.ChangeAmount * _p.ChangeAmount * 0.9 : 1 + _p.ChangeAmount * _p.ChangeAmount * 10;
            // ChangeSpeed 1 disables the jump; ChangeSpeed 0 delays it by 20,032 samples.
            _arpTime = 0; var arpLimit = 1 - _p.ChangeSpeed; _arpLimit = arpLimit == 0 ? 0 : (int)(arpLimit * arpLimit * 20000 + 32);
            if (restart) return;
            _low = _lowDelta = 0;
            _lowCutoff = _p.LowPassCutoff * _p.LowPassCutoff * _p.LowPassCutoff * 0.1f;
            _lowSweep = 1 + _p.LowPassSweep * 0.0001f;
            // Damping rises with cutoff and falls with resonance, capped at 0.8 to keep the filter
            // from overdamping.
            _lowDamping = 5 / (1 + _p.LowPassResonance * _p.LowPassResonance * 20) * (0.01f + _lowCutoff);
            _lowDamping = Math.Min(_lowDamping, 0.8f);
            _highAccumulator = 0; _highCutoff = _p.HighPassCutoff * _p.HighPassCutoff * 0.1f;
            _highSweep = 1 + _p.HighPassSweep * 0.0003f;
            _vibratoPhase = 0; _vibratoSpeed = _p.VibratoSpeed * _p.VibratoSpeed * 0.01f; _vibratoDepth = _p.VibratoDepth * 0.5f;
            _envStage = _envTime = 0; _envVolume = 0;
            // Stage lengths are at least one sample; a value of 1 gives 100,000 samples.
            _envLength0 = (int)(_p.Attack * _p.Attack * 99999) + 1;
            _envLength1 = (int)(_p.Sustain * _p.Sustain * 99999) + 1;
            _envLength2 = (int)(_p.Decay * _p.Decay * 99999) + 1;
            // Phaser position keeps its sign while growing quadratically; only its magnitude is
            // used as the delay.
            _phaserPhase = _p.PhaserOffset * _p.PhaserOffset * 1020f; if (_p.PhaserOffset < 0) _phaserPhase = -_phaserPhase;
            _phaserDelta = _p.PhaserSweep * _p.PhaserSweep; if (_p.PhaserSweep < 0) _phaserDelta = -_phaserDelta;
            _phaserOffset = Math.Abs((int)_phaserPhase); _phaserCursor = 0; Array.Clear(_phaser);
            // RepeatSpeed 0 disables repeating; otherwise the restart comes after 32 to 20,032
            // samples.
            RefreshNoise(); _repeatTime = 0; _repeatLimit = _p.RepeatSpeed == 0 ? 0 : (int)((1 - _p.RepeatSpeed) * (1 - _p.RepeatSpeed) * 20000 + 32);
        }
        public bool TryNext(out float output)
        {
            output = 0;
            if (!_playing) return false;
            // Zeroing the limit means the repeat fires at most once.
            if (_repeatLimit != 0 && ++_repeatTime >= _repeatLimit) { _repeatTime = 0; _repeatLimit = 0; Reset(true); }
            // Likewise the arpeggio jump applies only once.
            if (_arpLimit != 0 && ++_arpTime >= _arpLimit) { _arpLimit = 0; _period *= _arpMod; }
            _slide += _deltaSlide; _period *= _slide;
            // Pitch cannot fall below the minimum; when a positive minimum frequency is set,
            // reaching it ends the sound.
            if (_period > _maxPeriod)
            {
                _period = _maxPeriod;
                if (_p.MinimumFrequency > 0) { _playing = false; return false; }
            }
            var renderedPeriod = _period;
            if (_vibratoDepth > 0)
            {
                _vibratoPhase += _vibratoSpeed;
                renderedPeriod *= 1 + Math.Sin(_vibratoPhase) * _vibratoDepth;
            }
            // At least 8 subsamples per cycle, keeping the waveform index math defined.
            var period = Math.Max(8, (int)renderedPeriod);
            _squareDuty = Math.Clamp(_squareDuty + _squareSlide, 0f, 0.5f);
            // Exceeding a stage's length moves to the next stage; leaving the third (decay) stage
            // ends the voice.
            if (++_envTime > EnvelopeLength(_envStage)) { _envTime = 0; if (++_envStage == 3) { _playing = false; return false; } }
            // Attack ramps 0 to 1, sustain starts at 1+2*punch and falls to 1, decay ramps 1 to 0.
            _envVolume = _envStage switch
            {
                0 => _envTime / (float)_envLength0,
                1 => 1 + (1 - _envTime / (float)_envLength1) * 2 * _p.SustainPunch,
                _ => 1 - _envTime / (float)_envLength2
            };
            // Clamped to 1023 so the delayed read stays inside the 1024-entry phaser buffer.
            _phaserPhase += _phaserDelta; _phaserOffset = Math.Min(1023, Math.Abs((int)_phaserPhase));
            _highCutoff = Math.Clamp(_highCutoff * _highSweep, 0.00001f, 0.1f);
            var mixed = 0f;
            // Eight subsamples per output sample are summed to smooth the raw waveforms.
            for (var eight = 0; eight < 8; eight++)
            {
                if (++_phase >= period)
                {
                    _phase %= period;
                    // The noise wave draws fresh values each time the period wraps.
                    if (_p.Wave == SfxWave.Noise) RefreshNoise();
                }
                var position = _phase / (float)period;
                var sample = _p.Wave switch
                {
                    SfxWave.Square => position < _squareDuty ? .5f : -.5f,
                    SfxWave.Saw => 1 - position * 2,
                    SfxWave.Sine => MathF.Sin(position * 2 * MathF.PI),
                    SfxWave.Triangle => 1 - Math.Abs(position * 4 - 2),
                    _ => _noise[Math.Min(31, _phase * 32 / period)]
                };
                var previous = _low;
                _lowCutoff = Math.Clamp(_lowCutoff * _lowSweep, 0f, 0.1f);
                // A cutoff of exactly 1 bypasses the low-pass, copying the input and clearing its
                // delta.
                if (_p.LowPassCutoff != 1)
                {
                    _lowDelta += (sample - _low) * _lowCutoff;
                    _lowDelta -= _lowDelta * _lowDamping;
                }
                else { _low = sample; _lowDelta = 0; }
                _low += _lowDelta;
                // High-pass as a leaky accumulation of the low-pass output's change, decayed by
                // the swept cutoff.
                _highAccumulator += _low - previous;
                _highAccumulator -= _highAccumulator * _highCutoff;
                sample = _highAccumulator;
                // The buffer index wraps with a 1023 mask, and the read point lags the write point
                // by the phaser offset.
                _phaser[_phaserCursor & 1023] = sample;
                sample += _phaser[(_phaserCursor - _phaserOffset + 1024) & 1023];
                _phaserCursor = (_phaserCursor + 1) & 1023;
                mixed += sample * _envVolume;
            }
            // The eight-subsample sum is scaled by 0.025 and the gain, then clamped to [-1, 1].
            output = Math.Clamp(mixed * .025f * _p.Gain, -1f, 1f);
            return true;
        }
        private int EnvelopeLength(int stage) => stage == 0 ? _envLength0 : stage == 1 ? _envLength1 : _envLength2;
        private void RefreshNoise()
        {
            for (var i = 0; i < _noise.Length; i++)
            {
                // Xorshift steps; the top 24 bits map onto [-1, 1].
                _noiseState ^= _noiseState << 13; _noiseState ^= _noiseState >> 7; _noiseState ^= _noiseState << 17;
                var value = (uint)(_noiseState >> 40);
                _noise[i] = value * (2f / 16777215f) - 1;
            }
        }
    }
}
/// <summary>
/// Converts SfxParameters to and from a flat JSON object whose property names match
/// IsKnownProperty.
/// </summary>
public static class SfxParameterSerializer
{
    public static void Write(Utf8JsonWriter writer, SfxParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(writer); ArgumentNullException.ThrowIfNull(parameters);
        // Writing the normalized copy makes the JSON match what Render would actually use.
        var p = parameters.Normalized();
        writer.WriteStartObject();
        writer.WriteString("preset", SfxPresets.Name(p.Preset));
        writer.WriteNumber("seed", p.Seed);
        writer.WriteString("wave", p.Wave.ToString());
        writer.WriteNumber("gain", p.Gain);
        Write(writer, "attack", p.Attack); Write(writer, "sustain", p.Sustain);
        Write(writer, "sustainPunch", p.SustainPunch); Write(writer, "decay", p.Decay);
        Write(writer, "startFrequency", p.StartFrequency); Write(writer, "minimumFrequency", p.MinimumFrequency);
        Write(writer, "slide", p.Slide); Write(writer, "deltaSlide", p.DeltaSlide);
        Write(writer, "vibratoDepth", p.VibratoDepth); Write(writer, "vibratoSpeed", p.VibratoSpeed);
        Write(writer, "changeAmount", p.ChangeAmount); Write(writer, "changeSpeed", p.ChangeSpeed);
        Write(writer, "squareDuty", p.SquareDuty); Write(writer, "dutySweep", p.DutySweep);
        Write(writer, "repeatSpeed", p.RepeatSpeed); Write(writer, "phaserOffset", p.PhaserOffset);
        Write(writer, "phaserSweep", p.PhaserSweep); Write(writer, "lowPassCutoff", p.LowPassCutoff);
        Write(writer, "lowPassSweep", p.LowPassSweep); Write(writer, "lowPassResonance", p.LowPassResonance);
        Write(writer, "highPassCutoff", p.HighPassCutoff); Write(writer, "highPassSweep", p.HighPassSweep);
        writer.WriteEndObject();
    }
    /// <summary>
    /// A non-object yields the normalized basis, or defaults, unless strict mode throws.
    /// </summary>
    public static SfxParameters Read(JsonElement element, SfxParameters? basis = null, bool strict = false)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            if (strict) throw new InvalidOperationException("SFX parameters must be an object.");
            return (basis ?? new SfxParameters()).Normalized();
        }
        if (strict)
        {
            // Strict mode rejects unknown keys before any field is applied.
            foreach (var property in element.EnumerateObject())
            {
                if (!IsKnownProperty(property.Name)) throw new InvalidOperationException($"Unknown SFX parameter '{property.Name}'.");
            }
        }
        // Properties absent from the JSON keep the basis or default values.
        var result = basis?.Clone() ?? new SfxParameters();
        if (element.TryGetProperty("preset", out var presetElement))
        {
            if (presetElement.ValueKind != JsonValueKind.String && strict) throw new InvalidOperationException("SFX preset must be a string.");
            if (presetElement.ValueKind == JsonValueKind.String)
            {
                // An unrecognized preset name is ignored in lenient mode and rethrown in strict
                // mode.
                try { result.Preset = SfxPresets.Parse(presetElement.GetString()); }
                catch (InvalidOperationException) when (!strict) { }
            }
        }
        if (element.TryGetProperty("wave", out var wave))
        {
            // Wave names match case-insensitively; IsDefined rejects numeric strings that parse to
            // values outside the enum.
            if (wave.ValueKind != JsonValueKind.String || !Enum.TryParse<SfxWave>(wave.GetString(), true, out var parsedWave) || !Enum.IsDefined(parsedWave))
            {
                if (strict) throw new InvalidOperationException("SFX wave must be Square, Saw, Sine, or Noise.");
            }
            else result.Wave = parsedWave;
        }
        if (element.TryGetProperty("seed", out var seedElement))
        {
            // Seeds must be non-negative and fit in a long.
            if (seedElement.ValueKind != JsonValueKind.Number || !seedElement.TryGetInt64(out var seed) || seed < 0)
            {
                if (strict) throw new InvalidOperationException("SFX seed must be a non-negative integer.");
            }
            else result.Seed = seed;
        }
        // Each numeric field is range-checked; in lenient mode a bad value keeps the previous one.
        result.Gain = Number(element, "gain", result.Gain, 0, 2, strict);
        result.Attack = Number(element, "attack", result.Attack, 0, 1, strict);
        result.Sustain = Number(element, "sustain", result.Sustain, 0, 1, strict);
        result.SustainPunch = Number(element, "sustainPunch", result.SustainPunch, 0, 1, strict);
        result.Decay = Number(element, "decay", result.Decay, 0, 1, strict);
        result.StartFrequency = Number(element, "startFrequency", result.StartFrequency, 0, 1, strict);
        result.MinimumFrequency = Number(element, "minimumFrequency", result.MinimumFrequency, 0, 1, strict);
        result.Slide = Number(element, "slide", result.Slide, -1, 1, strict);
        result.DeltaSlide = Number(element, "deltaSlide", result.DeltaSlide, -1, 1, strict);
        result.VibratoDepth = Number(element, "vibratoDepth", result.VibratoDepth, 0, 1, strict);
        result.VibratoSpeed = Number(element, "vibratoSpeed", result.VibratoSpeed, 0, 1, strict);
        result.ChangeAmount = Number(element, "changeAmount", result.ChangeAmount, -1, 1, strict);
        result.ChangeSpeed = Number(element, "changeSpeed", result.ChangeSpeed, 0, 1, strict);
        result.SquareDuty = Number(element, "squareDuty", result.SquareDuty, 0, 1, strict);
        result.DutySweep = Number(element, "dutySweep", result.DutySweep, -1, 1, strict);
        result.RepeatSpeed = Number(element, "repeatSpeed", result.RepeatSpeed, 0, 1, strict);
        result.PhaserOffset = Number(element, "phaserOffset", result.PhaserOffset, -1, 1, strict);
        result.PhaserSweep = Number(element, "phaserSweep", result.PhaserSweep, -1, 1, strict);
        result.LowPassCutoff = Number(element, "lowPassCutoff", result.LowPassCutoff, 0, 1, strict);
        result.LowPassSweep = Number(element, "lowPassSweep", result.LowPassSweep, -1, 1, strict);
        result.LowPassResonance = Number(element, "lowPassResonance", result.LowPassResonance, 0, 1, strict);
        result.HighPassCutoff = Number(element, "highPassCutoff", result.HighPassCutoff, 0, 1, strict);
        result.HighPassSweep = Number(element, "highPassSweep", result.HighPassSweep, -1, 1, strict);
        return result.Normalized();
    }
    private static bool IsKnownProperty(string name)
    {
        return name is "preset" or "seed" or "wave" or "gain" or "attack"
            or "sustain" or "sustainPunch" or "decay" or "startFrequency"
            or "minimumFrequency" or "slide" or "deltaSlide" or "vibratoDepth"
            or "vibratoSpeed" or "changeAmount" or "changeSpeed" or "squareDuty"
            or "dutySweep" or "repeatSpeed" or "phaserOffset" or "phaserSweep"
            or "lowPassCutoff" or "lowPassSweep" or "lowPassResonance" or "highPassCutoff"
            or "highPassSweep";
    }
    private static void Write(Utf8JsonWriter writer, string name, float value) => writer.WriteNumber(name, value);
    /// <summary>
    /// A missing property returns the fallback without error even in strict mode.
    /// </summary>
    private static float Number(JsonElement element, string name, float fallback, float minimum, float maximum, bool strict)
    {
        if (!element.TryGetProperty(name, out var value)) return fallback;
        // Non-numbers, values not representable as a finite float and values outside [minimum,
        // maximum] are all treated as invalid.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out var result) || !float.IsFinite(result) || result < minimum || result > maximum)
        {
            if (strict) throw new InvalidOperationException($"SFX parameter '{name}' must be a finite number in {minimum}..{maximum}.");
            return fallback;
        }
        return result;
    }
}
