using System;

namespace Lornera.Engine.Audio.Music.Instruments;

/// <summary>
/// Polyphonic subtractive synth: up to 64 voices, each with 3 stacked oscillators (each detunable and mixed),
/// a per-voice glide stage (portamento slides <see cref="PolySynth.Voice.Freq"/> exponentially toward the target note),
/// an optional biquad filter whose cutoff is swept by its own ADSR, and an amp ADSR.
///
/// <para>The filter coefficients are recomputed once per 16-sample block per voice rather than every sample.
/// When Glide is 0 the frequency simply snaps to the target note.</para>
/// </summary>
public sealed class PolySynth : IInstrument
{
    sealed class Voice
    {
        public int OwnerId;
        public bool Active;
        public int Key;
        public float Velocity;
        public float Pan;
        public BiquadFilter? Filter;
        // Glide: Freq slides toward TargetFreq each sample using an exponential coefficient that is precomputed in Render().
        // When Glide is 0 the loop writes Freq = TargetFreq directly (no exp call).
        public float Freq;        // actual frequency driving Oscillator.Next
        public float TargetFreq;  // destination frequency (set by NoteOn)
        public int Age;
        public readonly Oscillator[] Osc = new Oscillator[3];
        public readonly float[] DetuneRatio = { 1f, 1f, 1f };
        public readonly float[] OscMix = new float[3];
        public readonly float[] PulseWidth = { 0.5f, 0.5f, 0.5f };
        public readonly EnvGen Amp = new();
        public readonly EnvGen FiltEnv = new();
    }

    InstrumentSettings _s = InstrumentSettings.DefaultSynth();
    Voice[] _voices = Array.Empty<Voice>();
    int _sampleRate = 48_000;
    int _ageCounter;

    public PolySynth(InstrumentSettings s) => Apply(s);

    public void Prepare(int sampleRate) => _sampleRate = sampleRate < 1 ? 48_000 : sampleRate;

    public bool HasActiveVoices
    {
        get
        {
            foreach (var v in _voices) if (v.Active) return true;
            return false;
        }
    }

    public void Apply(InstrumentSettings s)
    {
        _s = s;
        // Voice count is limited to 1..64. Existing voices are kept on resize so sounding notes
        // survive; shrinking drops the voices at the end of the array.
        int n = Math.Clamp(s.Voices, 1, 64);
        if (_voices.Length != n)
        {
            var nv = new Voice[n];
            for (int i = 0; i < n; i++) nv[i] = i < _voices.Length ? _voices[i] : new Voice();
            _voices = nv;
        }
    }

    public void NoteOn(int voiceId, int key, float velocity, float pan)
    {
        // Take a free voice, or steal the quietest, oldest one when all are busy.
        var v = Alloc();
        v.OwnerId = voiceId;
        v.Active = true;
        v.Key = key;
        v.Velocity = Math.Clamp(velocity, 0f, 1f);
        // Note pan and instrument pan are added, then limited to -1..1.
        v.Pan = Math.Clamp(pan + _s.Pan, -1f, 1f);
        v.Age = _ageCounter++;
        v.TargetFreq = (float)MusicTheory.FrequencyOf(key);
        // Glide: if Glide > 0, Freq starts where the previous note ended (fresh init to 0 for a new voice, but on voice
        // reuse Freq may still hold the prior note's frequency, giving a natural slide). Otherwise snap directly.
        v.Freq = _s.Glide > 0f && v.Freq > 0f ? v.Freq : v.TargetFreq;

        for (int i = 0; i < 3; i++)
        {
            // Missing oscillator settings count as Off.
            var o = i < _s.Oscillators.Length ? _s.Oscillators[i] : new OscSettings { Wave = Wave.Off };
            v.Osc[i].Wave = o.Wave;
            v.Osc[i].Phase = o.Phase;
            float detune = float.IsFinite(o.Detune) ? Math.Clamp(o.Detune, -120f, 120f) : 0f;
            // Detune is in semitones, limited to ±120 (ten octaves). For example, 12 gives a ratio
            // of 2.
            v.DetuneRatio[i] = MathF.Pow(2f, detune / 12f);
            v.OscMix[i] = float.IsFinite(o.Mix) ? Math.Clamp(o.Mix, 0f, 1f) : 0f;
            v.PulseWidth[i] = float.IsFinite(o.PulseWidth) ? Math.Clamp(o.PulseWidth, 0.05f, 0.95f) : 0.5f;
            // Per-voice, per-oscillator seed so noise oscillators produce independent (uncorrelated) waveforms.
            uint noiseSeed = (uint)(0x01234567u * (voiceId + 1) + (uint)i * 0x9E3779B1u);
            v.Osc[i].Seed(noiseSeed);
        }

        v.Amp.Configure(_s.Amp, _sampleRate);
        v.Amp.Reset();
        v.Amp.Trigger();

        var f = _s.Filter;
        if (f != null && f.Enabled)
        {
            v.Filter ??= new BiquadFilter();
            v.FiltEnv.Configure(f.Env, _sampleRate);
            v.FiltEnv.Reset();
            v.FiltEnv.Trigger();
        }
        else v.Filter = null;
    }

    public void NoteOff(int voiceId)
    {
        foreach (var v in _voices)
        {
            // Every active voice with this id is released, not just the first.
            if (!v.Active || v.OwnerId != voiceId) continue;
            v.Amp.Release();
            v.FiltEnv.Release();
        }
    }

    public void AllOff()
    {
        foreach (var v in _voices)
        {
            if (!v.Active) continue;
            v.Amp.Release();
            v.FiltEnv.Release();
        }
    }

    public void Reset()
    {
        foreach (var v in _voices)
        {
            v.Active = false;
            v.Amp.Reset();
            v.FiltEnv.Reset();
            v.Filter?.Reset();
        }
    }

    private Voice Alloc()
    {
        foreach (var v in _voices) if (!v.Active) return v;
        // All full: steal the quietest, oldest voice.
        var pick = _voices[0];
        float best = float.MaxValue;
        foreach (var v in _voices)
        {
            // Level dominates the score. A voice whose envelope has already finished gets -1, so
            // it wins over an active voice at the same level; ties go to the lowest Age.
            float score = v.Amp.Level * 1000f + (v.Amp.Active ? 0 : -1);
            if (score < best || (score == best && v.Age < pick.Age)) { best = score; pick = v; }
        }
        return pick;
    }

    public void Render(Span<float> stereo, int frames, int sampleRate)
    {
        float gain = _s.Gain;
        var f = _s.Filter;
        // Hoist filter settings out of the per-sample loop.
        bool filterEnabled = f != null && f.Enabled;
        // Glide decay coefficient; computed once per block (same for all samples and all voices).
        float glideCoef = _s.Glide > 0f ? MathF.Exp(-1f / MathF.Max(1f, _s.Glide * sampleRate)) : 0f;

        foreach (var v in _voices)
        {
            if (!v.Active) continue;
            // Equal-power pan: -1 gives left 1 and right 0, and 0 gives about 0.707 on each side.
            float ang = (v.Pan * 0.5f + 0.5f) * (MathF.PI / 2f);
            float pl = MathF.Cos(ang), pr = MathF.Sin(ang);
            float vel = gain * v.Velocity;
            var filt = filterEnabled ? v.Filter : null;
            float baseCut = filterEnabled ? f!.Cutoff : 0f;
            float envAmt = filterEnabled ? f!.EnvAmount : 0f;
            float maxCut = sampleRate * 0.45f;
            int coefTick = 0;

            for (int i = 0; i < frames; i++)
            {
                // Voice.Freq glides toward Target via exponential decay when Glide > 0;
                // when Glide == 0 Freq snaps directly to Target.
                if (glideCoef > 0f) v.Freq = v.TargetFreq + (v.Freq - v.TargetFreq) * glideCoef;
                else v.Freq = v.TargetFreq;

                float osc = 0f, mixSum = 0f;
                for (int o = 0; o < 3; o++)
                {
                    float mix = v.OscMix[o];
                    if (v.Osc[o].Wave == Wave.Off || mix <= 0f) continue;
                    float f0 = v.Freq * v.DetuneRatio[o];
                    osc += v.Osc[o].Next(f0, sampleRate, v.PulseWidth[o]) * mix;
                    mixSum += mix;
                }
                // Mixes that sum above 1 are normalised, so two oscillators at mix 1 are halved.
                // Sums below 1 are left quieter.
                if (mixSum > 1f) osc /= mixSum;

                float amp = v.Amp.Process();
                float fenv = filt != null ? v.FiltEnv.Process() : 0f;
                float s = osc * amp * vel;

                if (filt != null)
                {
                    // Recompute the biquad coefficients every 16 samples instead of per-sample.
                    if ((coefTick++ & 0xF) == 0)
                    {
                        float cut = baseCut + envAmt * fenv;
                        // The cutoff is kept between 20 Hz and 0.45 × sample rate, so the swept
                        // envelope cannot push it out of range.
                        if (cut < 20f) cut = 20f;
                        if (cut > maxCut) cut = maxCut;
                        filt.Set(f!.Type, cut, sampleRate, f.Q, 0f);
                    }
                    s = filt.Process(s);
                }

                stereo[i * 2] += s * pl;
                stereo[i * 2 + 1] += s * pr;

                // The sample on which the envelope ends is still mixed; the voice is freed after
                // it.
                if (!v.Amp.Active) { v.Active = false; break; }
            }
        }
    }
}
