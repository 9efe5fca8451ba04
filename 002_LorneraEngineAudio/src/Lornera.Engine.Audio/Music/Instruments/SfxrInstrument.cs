/*
 * Renders the SFXR settings into a single clip at the output rate and plays it back one-shot on a
 * pool of up to 64 voices. Prepare renders the clip. If that has not happened, NoteOn prepares
 * lazily at the stored rate, then takes a free voice or the oldest one and gives it a reference to
 * the current clip, a pitch step, a gain and a pan. Apply re-renders only after a Prepare, and
 * voices already playing keep the clip they started with. Settings are cloned on entry in both the
 * constructor and Apply.
 */
using System;
using Lornera.Engine.Audio.Sfx;

namespace Lornera.Engine.Audio.Music.Instruments;

/// <summary>
/// Renders one temporary SFXR clip per playback session, then triggers cached clips through polyphonic voices.
/// This replays the cached waveform and never re-renders on note-on (trigger-heavy SFX events stay responsive).
/// </summary>
public sealed class SfxrInstrument : IInstrument
{
    sealed class Voice
    {
        public bool Active;
        public int OwnerId;
        public AudioClipData? Clip;
        public double Cursor;
        public double Step;
        public float Amplitude;
        public float PanL;
        public float PanR;
        public int Age;
    }

    InstrumentSettings _settings;
    Voice[] _voices = Array.Empty<Voice>();
    AudioClipData _clip = AudioClipData.Silent;
    int _sampleRate = 48_000;
    int _age;
    bool _prepared;

    public SfxrInstrument(InstrumentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings.Clone();
        ResizeVoices(_settings.Voices);
    }

    public bool HasActiveVoices
    {
        get
        {
            foreach (var voice in _voices) if (voice.Active) return true;
            return false;
        }
    }

    public void Prepare(int sampleRate)
    {
        int rate = sampleRate < 1 ? 48_000 : sampleRate;
        AudioClipData clip = SfxSynth.Render(_settings.Sfx, rate);
        _sampleRate = rate;
        _clip = clip;
        _prepared = true;
    }

    public void Apply(InstrumentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        InstrumentSettings copy = settings.Clone();
        Voice[] voices = CreateResizedVoices(copy.Voices);
        // Every new value is built before any field changes, so if cloning or rendering throws,
        // the instrument keeps its previous settings, voices and clip.
        AudioClipData clip = _prepared
            ? SfxSynth.Render(copy.Sfx, _sampleRate)
            : _clip;
        _settings = copy;
        _voices = voices;
        _clip = clip;
    }

    public void NoteOn(int voiceId, int key, float velocity, float pan)
    {
        if (!_prepared) Prepare(_sampleRate);
        var voice = Allocate();
        // An empty rendered clip leaves the allocated voice inactive, so the note is silent.
        voice.Active = _clip.Frames > 0;
        voice.OwnerId = voiceId;
        voice.Clip = _clip;
        voice.Cursor = 0;
        int root = Math.Clamp(_settings.RootKey, 0, 127);
        // Step is 2^(semitones/12) from the root: key 72 with root 60 gives 2, which plays through
        // the clip twice as fast. Both key and root are clamped to 0–127.
        voice.Step = Math.Pow(2.0, (Math.Clamp(key, 0, 127) - root) / 12.0);
        // Gain is clamped to 0–2, and a non-finite gain uses 0.8 instead.
        voice.Amplitude = Math.Clamp(velocity, 0f, 1f) * (float.IsFinite(_settings.Gain) ? Math.Clamp(_settings.Gain, 0f, 2f) : 0.8f);
        float ang = (Math.Clamp(pan + _settings.Pan, -1f, 1f) * 0.5f + 0.5f) * (MathF.PI / 2f);
        voice.PanL = MathF.Cos(ang);
        voice.PanR = MathF.Sin(ang);
        voice.Age = _age++;
    }

    /// <summary>
    /// Notes play to the end of the clip whether or not a note-off arrives.
    /// </summary>
    public void NoteOff(int voiceId) { }

    /// <summary>
    /// Unlike PolySynth and Sampler, AllOff cuts every voice at once instead of releasing it.
    /// </summary>
    public void AllOff() => Reset();

    public void Reset()
    {
        foreach (var voice in _voices)
        {
            voice.Active = false;
            voice.Clip = null;
            voice.Cursor = 0;
        }
    }

    public void Render(Span<float> stereo, int frames, int sampleRate)
    {
        // Limits the loop to the interleaved pairs stereo can hold, so writes never run past the
        // buffer.
        int count = Math.Min(frames, stereo.Length / 2);
        foreach (var voice in _voices)
        {
            if (!voice.Active) continue;
            var clip = voice.Clip;
            if (clip == null || clip.Frames <= 0) continue;
            int clipFrames = clip.Frames;
            // A clip rendered at 48000 Hz and played into a 44100 Hz stream advances about 1.088
            // frames per output frame. Math.Max guards against a rate of 0.
            double fileToOut = (double)clip.SampleRate / Math.Max(1, sampleRate);
            double step = voice.Step * fileToOut;
            for (int i = 0; i < count; i++)
            {
                if (voice.Cursor >= clipFrames)
                {
                    voice.Active = false;
                    voice.Clip = null;
                    break;
                }
                int i0 = (int)voice.Cursor;
                int i1 = Math.Min(i0 + 1, clipFrames - 1);
                double frac = voice.Cursor - i0;
                // Samples is read at the frame index. i1 is clamped to the last frame, so the
                // final fraction interpolates toward itself.
                float value = (float)(clip.Samples[i0] + (clip.Samples[i1] - clip.Samples[i0]) * frac) * voice.Amplitude;
                stereo[i * 2] += value * voice.PanL;
                stereo[i * 2 + 1] += value * voice.PanR;
                voice.Cursor += step;
            }
        }
    }

    private Voice Allocate()
    {
        foreach (var voice in _voices) if (!voice.Active) return voice;

        var oldest = _voices[0];
        foreach (var voice in _voices)
        {
            // Comparing the difference rather than the raw ages keeps the pick right after _age
            // wraps past int.MaxValue, as long as ages stay within about 2^31 of each other. For
            // example, a wrapped int.MinValue minus int.MaxValue gives 1, so the newer voice is
            // not chosen.
            if (unchecked(voice.Age - oldest.Age) < 0) oldest = voice;
        }
        return oldest;
    }

    private void ResizeVoices(int count)
    {
        _voices = CreateResizedVoices(count);
    }

    private Voice[] CreateResizedVoices(int count)
    {
        int target = Math.Clamp(count, 1, 64);
        // The same length returns the existing array, so voice objects stay in place. Otherwise
        // surviving slots are carried over and new ones appended.
        if (_voices.Length == target) return _voices;

        var voices = new Voice[target];
        int keep = Math.Min(target, _voices.Length);
        for (int i = 0; i < keep; i++) voices[i] = _voices[i];
        for (int i = keep; i < target; i++) voices[i] = new Voice();
        return voices;
    }
}
