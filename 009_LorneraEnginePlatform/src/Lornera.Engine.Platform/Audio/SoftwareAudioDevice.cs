using System;
using System.Collections.Generic;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Platform;

/// <summary>An IAudioDevice that does the spatial math but makes no sound.
///
/// It runs anywhere (CI, headless), and it is a complete second implementation of the abstraction, which shows
/// the abstraction actually works. A real device is the same shape with a real backend.</summary>
public class SoftwareAudioDevice : IAudioDevice
{
    // A concrete dictionary: ActiveVoices is read by callers, so exposing IDictionary would let them write to it.
    private readonly Dictionary<int, VoiceState> _voices = new();
    private readonly Dictionary<int, string> _clips = new();   // address by clip id
    private int _nextClip = 1, _nextVoice = 1;
    private AudioListener _listener = AudioListener.Default;
    private float _master = 1f;

    public AttenuationModel Model { get; set; } = AttenuationModel.InverseSquare;
    public float MinDistance { get; set; } = 1f;
    public float MaxDistance { get; set; } = 50f;

    /// <summary>Inspectable state for the host and its tests.</summary>
    public IReadOnlyDictionary<int, VoiceState> ActiveVoices => _voices;
    public float MasterVolume => _master;
    public AudioListener Listener => _listener;

    /// <summary>
    /// The data bytes are not read or stored. Clip ids start at 1 and only increase; only the
    /// address is kept, keyed by id.
    /// </summary>
    public AudioClip LoadClip(string address, ReadOnlySpan<byte> data)
    {
        int id = _nextClip++;
        _clips[id] = address;
        return new AudioClip(id);
    }

    public AudioVoice Play(AudioClip clip, float volume = 1f, bool loop = false)
    {
        // Voice ids are never reused, so a handle kept after Stop misses the dictionary and the
        // setters below do nothing.
        int id = _nextVoice++;
        _voices[id] = new VoiceState { Clip = clip, Spatial = false, Volume = volume, Loop = loop };
        // Mix is computed immediately, so it reflects listener, master level and attenuation from
        // the first read instead of the 1,1 field default.
        Recompute(_voices[id]);
        return new AudioVoice(id);
    }

    public AudioVoice PlaySpatial(AudioClip clip, Vector3 position, float volume = 1f, bool loop = false)
    {
        int id = _nextVoice++;
        _voices[id] = new VoiceState { Clip = clip, Spatial = true, Position = position, Volume = volume, Loop = loop };
        Recompute(_voices[id]);
        return new AudioVoice(id);
    }

    /// <summary>
    /// Stopping an unknown or already removed voice is a no-op.
    /// </summary>
    public void Stop(AudioVoice voice) => _voices.Remove(voice.Id);

    public void SetVoiceVolume(AudioVoice voice, float volume)
    {
        if (_voices.TryGetValue(voice.Id, out VoiceState? v)) { v.Volume = volume; Recompute(v); }
    }

    public void SetVoicePitch(AudioVoice voice, float pitch)
    {
        // Pitch does not feed into Mix, so no Recompute is needed here.
        if (_voices.TryGetValue(voice.Id, out VoiceState? v)) v.Pitch = AudioPlaybackRate.Sanitize(pitch);
    }

    public void SetVoicePosition(AudioVoice voice, Vector3 position)
    {
        if (_voices.TryGetValue(voice.Id, out VoiceState? v)) { v.Position = position; Recompute(v); }
    }

    public void SetListener(Vector3 position, Vector3 forward) => SetListener(position, forward, Vector3.UnitY);

    public void SetListener(Vector3 position, Vector3 forward, Vector3 up)
    {
        _listener = new AudioListener(position, forward, up);
        foreach (VoiceState v in _voices.Values) Recompute(v);  // every source's balance depends on the ears
    }

    public void SetMasterVolume(float volume)
    {
        // Only the master level is clamped to 0..1; per-voice volume passes through as given.
        _master = SpatialMixer.Clamp(volume, 0f, 1f);
        foreach (VoiceState v in _voices.Values) Recompute(v);
    }

    private void Recompute(VoiceState v)
    {
        // Non-spatial voices ignore position and listener: volume 0.5 at master 0.8 gives 0.4 to
        // each ear.
        if (!v.Spatial) { float g = v.Volume * _master; v.Mix = new VoiceMix(g, g); return; }
        v.Mix = SpatialMixer.Compute(in _listener, v.Position, v.Volume * _master, Model, MinDistance, MaxDistance);
    }

    /// <summary>A voice's resolved state. Mutable, so the device can update it in place as volume, position,
    /// listener or master level change.</summary>
    public sealed class VoiceState
    {
        public AudioClip Clip;
        public bool Spatial;
        public Vector3 Position;
        public float Volume = 1f;
        public float Pitch = 1f;
        public bool Loop;
        public bool Playing = true;
        public VoiceMix Mix = new(1f, 1f);
    }
}
