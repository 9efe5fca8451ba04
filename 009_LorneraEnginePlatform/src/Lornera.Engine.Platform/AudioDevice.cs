using System;
using System.Numerics;

namespace Lornera.Engine.Platform;

/// <summary>The engine's sound output: load clips, play them flat or positioned, steer the voices and the listener.</summary>
public interface IAudioDevice
{
    AudioClip LoadClip(string address, ReadOnlySpan<byte> data);
    AudioVoice Play(AudioClip clip, float volume = 1f, bool loop = false);
    AudioVoice PlaySpatial(AudioClip clip, Vector3 position, float volume = 1f, bool loop = false);
    void Stop(AudioVoice voice);
    void SetVoiceVolume(AudioVoice voice, float volume);
    void SetVoicePitch(AudioVoice voice, float pitch);
    void SetVoicePosition(AudioVoice voice, Vector3 position);
    void SetListener(Vector3 position, Vector3 forward);
    void SetMasterVolume(float volume);
}

/// <summary>Handle of a loaded clip; id 0 (<see cref="None"/>) is no clip.</summary>
public readonly struct AudioClip
{
    public static readonly AudioClip None = default;

    public AudioClip(int id) => Id = id;

    public int Id { get; }

    public bool IsValid => Id != 0;
}

/// <summary>Handle of a playing voice; id 0 (<see cref="None"/>) is no voice.</summary>
public readonly struct AudioVoice
{
    public static readonly AudioVoice None = default;

    public AudioVoice(int id) => Id = id;

    public int Id { get; }

    public bool IsValid => Id != 0;
}

/// <summary>Distance falloff laws for positioned voices (see <see cref="SpatialMixer.Attenuation(AttenuationModel, float, float, float)"/>).</summary>
public enum AttenuationModel
{
    None = 0,
    Linear,
    Inverse,
    InverseSquare,
    Logarithmic,
}
