using System;
using System.Numerics;

namespace Lornera.Engine.Platform;

/// <summary>No-op device for headless mode and tests.</summary>
public sealed class NullAudioDevice : IAudioDevice
{
    /// <summary>
    /// Clips and voices share one counter starting at 1, so handles from this device are distinct
    /// and nonzero until the counter overflows.
    /// </summary>
    private int _next = 1;

    public AudioClip LoadClip(string address, ReadOnlySpan<byte> data) => new(_next++);

    public AudioVoice Play(AudioClip clip, float volume = 1f, bool loop = false) => new(_next++);

    public AudioVoice PlaySpatial(AudioClip clip, Vector3 position, float volume = 1f, bool loop = false) => new(_next++);

    public void Stop(AudioVoice voice)
    {
        // no-op
    }

    public void SetVoiceVolume(AudioVoice voice, float volume)
    {
        // no-op
    }

    public void SetVoicePitch(AudioVoice voice, float pitch)
    {
        // Nothing is played, but pitch still goes through the shared rate check; its result is
        // discarded.
        AudioPlaybackRate.Sanitize(pitch);
    }

    public void SetVoicePosition(AudioVoice voice, Vector3 position)
    {
        // no-op
    }

    public void SetListener(Vector3 position, Vector3 forward)
    {
        // no-op
    }

    public void SetMasterVolume(float volume)
    {
        // no-op
    }
}

/// <summary>
/// Engine-level access to the active audio device. Defaults to a no-op device.
/// </summary>
public static class AudioSystem
{
    /// <summary>Active audio device.</summary>
    public static IAudioDevice Active { get; set; } = new NullAudioDevice();
}
