namespace Lornera.Engine.Audio.Music.Instruments;

using System;

/// <summary>The contract every instrument implements. Mirrors a synth's job: hold voices,
/// accept note on/off with velocity and pan, and render an interleaved stereo mix of
/// all active voices into the buffer.</summary>
public interface IInstrument
{
    /// <summary>Prepare internal state for the current render sample rate.</summary>
    void Prepare(int sampleRate);

    /// <summary>Start a voice. <paramref name="voiceId"/> is a handle so the matching voice can be
    /// released later.</summary>
    void NoteOn(int voiceId, int key, float velocity, float pan);

    /// <summary>Release a voice that was started with the matching id.</summary>
    void NoteOff(int voiceId);

    /// <summary>Cut all sound, e.g. on stop or instrument swap.</summary>
    void AllOff();

    /// <summary>Render <paramref name="frames"/> samples into <paramref name="stereo"/> (interleaved L,R)
    /// without clearing — multiple voices and tracks sum into the same buffer. Callers clear once.</summary>
    void Render(Span<float> stereo, int frames, int sampleRate);

    /// <summary>True if any voice is still sounding.</summary>
    bool HasActiveVoices { get; }

    /// <summary>Apply a settings snapshot from the UI or a loaded song. Unknown or out-of-range values must be
    /// ignored rather than raising so a stale project file still loads.</summary>
    void Apply(InstrumentSettings s);

    /// <summary>Reset the instrument by cutting all sound.</summary>
    public void Reset()
    {
        // Default interface method that routes a reset through AllOff, so an implementer gets
        // reset for free. A class can still supply its own Reset, but a call through IInstrument
        // only reaches it if the class implements this member.
        AllOff();
    }
}
