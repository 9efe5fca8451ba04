/*
 * Plays one shared decoded clip, assigned through the public Sample field, on a pool of up to 64
 * voices. NoteOn puts a voice's cursor at StartFrame and stores its pitch ratio against RootKey,
 * using 60 when RootKey is 0 or less. Render advances each cursor by that ratio times the
 * clip-to-output rate ratio, interpolating between neighbouring frames and wrapping into the loop
 * region when SampleLoop is set. A voice ends when its amp envelope finishes or, without looping,
 * when the cursor passes the end frame. Prepare sets the rate NoteOn uses to configure envelopes.
 */
using System;

namespace Lornera.Engine.Audio.Music.Instruments;

/// <summary>
/// Simple polyphonic sampler: a single decoded sample reused across voices, pitched by note, with linear interpolation,
/// one-shot or looped playback, and an amp ADSR. No filter is applied.
/// </summary>
public sealed class Sampler : IInstrument
{
    sealed class Voice
    {
        public int OwnerId;
        public bool Active;
        /// <summary>
        /// Fractional read position, in clip frames.
        /// </summary>
        public double Cursor;
        /// <summary>
        /// Playback speed relative to the root key; a value of 1 plays the clip at its recorded
        /// pitch.
        /// </summary>
        public double Ratio;
        public float Velocity;
        public float Pan;
        public readonly EnvGen Amp = new();
    }

    InstrumentSettings _s;
    Voice[] _voices;
    public AudioClipData? Sample;
    int _sampleRate = 48_000;

    public Sampler(InstrumentSettings s)
    {
        _s = s;
        _voices = new Voice[Math.Clamp(s.Voices, 1, 64)];
        for (int i = 0; i < _voices.Length; i++) _voices[i] = new Voice();
    }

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
        int n = Math.Clamp(s.Voices, 1, 64);
        // Existing voices keep their index and state, so notes already sounding carry on;
        // shrinking discards the highest slots.
        if (_voices.Length != n)
        {
            var nv = new Voice[n];
            for (int i = 0; i < n; i++) nv[i] = i < _voices.Length ? _voices[i] : new Voice();
            _voices = nv;
        }
    }

    public void NoteOn(int voiceId, int key, float velocity, float pan)
    {
        var v = Alloc();
        v.OwnerId = voiceId;
        v.Active = true;
        v.Cursor = _s.StartFrame;
        v.Velocity = Math.Clamp(velocity, 0f, 1f);
        v.Pan = Math.Clamp(pan + _s.Pan, -1f, 1f);
        double root = MusicTheory.FrequencyOf(_s.RootKey <= 0 ? 60 : _s.RootKey);
        v.Ratio = MusicTheory.FrequencyOf(key) / root;
        v.Amp.Configure(_s.Amp, _sampleRate);
        v.Amp.Reset();
        v.Amp.Trigger();
    }

    public void NoteOff(int voiceId)
    {
        foreach (var v in _voices)
            if (v.Active && v.OwnerId == voiceId) v.Amp.Release();
    }

    public void AllOff()
    {
        foreach (var v in _voices) if (v.Active) v.Amp.Release();
    }

    public void Reset()
    {
        foreach (var v in _voices)
        {
            v.Active = false;
            v.Cursor = 0;
            v.Amp.Reset();
        }
    }

    private Voice Alloc()
    {
        foreach (var v in _voices) if (!v.Active) return v;
        var pick = _voices[0];
        // Steals the voice with the lowest amp level; on ties the earliest slot wins.
        foreach (var v in _voices) if (v.Amp.Level < pick.Amp.Level) pick = v;
        return pick;
    }

    public void Render(Span<float> stereo, int frames, int sampleRate)
    {
        var clip = Sample;
        // With no usable clip the envelopes still run, so held voices time out and HasActiveVoices
        // eventually turns false.
        if (clip == null || clip.Frames <= 0)
        {
            foreach (var v in _voices)
                if (v.Active)
                    for (int i = 0; i < frames; i++)
                    {
                        v.Amp.Process();
                        if (!v.Amp.Active) { v.Active = false; break; }
                    }
            return;
        }
        int cf = clip.Frames;
        // Gives the clip frames advanced per output frame at ratio 1: a 44100 Hz clip rendered at
        // 48000 Hz steps 0.91875.
        double fileToOut = (double)clip.SampleRate / sampleRate;
        // An EndFrame of 0, or one beyond the clip, means the whole clip.
        int loopEnd = _s.EndFrame > 0 && _s.EndFrame <= cf ? _s.EndFrame : cf;

        foreach (var v in _voices)
        {
            if (!v.Active) continue;
            // Equal-power pan: -1 gives left 1 and right 0, while 0 gives about 0.707 on each
            // side.
            float ang = (v.Pan * 0.5f + 0.5f) * (MathF.PI / 2f);
            float pl = MathF.Cos(ang), pr = MathF.Sin(ang);
            double step = v.Ratio * fileToOut;

            for (int i = 0; i < frames; i++)
            {
                if (v.Cursor >= loopEnd)
                {
                    // The wrap keeps the overshoot: with loopEnd 1000 and StartFrame 200, a cursor
                    // at 1002.5 continues at 202.5.
                    if (_s.SampleLoop) v.Cursor = _s.StartFrame + (v.Cursor - loopEnd);
                    else { v.Active = false; break; }
                }
                int i0 = (int)v.Cursor;
                double fr = v.Cursor - i0;
                // At the last frame the interpolation partner is StartFrame when looping;
                // otherwise it is the same frame, which holds the final value.
                int i1 = i0 + 1; if (i1 >= cf) i1 = _s.SampleLoop ? _s.StartFrame : i0;
                float a0 = clip.At(i0, 0), a1 = clip.At(i1, 0);
                float spL = (float)(a0 + (a1 - a0) * fr);
                // Mono clips feed the same value to both sides.
                float spR = spL;
                if (clip.Channels > 1)
                {
                    float b0 = clip.At(i0, 1), b1 = clip.At(i1, 1);
                    spR = (float)(b0 + (b1 - b0) * fr);
                }
                float amp = v.Amp.Process();
                float vel = amp * v.Velocity;
                // stereo is interleaved left/right and mixed into, so it must hold at least 2 ×
                // frames values.
                stereo[i * 2] += spL * vel * pl;
                stereo[i * 2 + 1] += spR * vel * pr;
                v.Cursor += step;
                if (!v.Amp.Active) { v.Active = false; break; }
            }
        }
    }
}
