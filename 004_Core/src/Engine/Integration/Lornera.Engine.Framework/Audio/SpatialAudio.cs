/*
 * Drives spatial audio from scene nodes. Each frame, AudioListenerComponent derives position,
 * orientation and velocity from its node's world matrix, sends position and forward to the active
 * device, and publishes position, velocity and Doppler factor through the static
 * RuntimeAudioListenerState. AudioSourceComponent starts voices on the active device and remembers
 * which device owns its voice. In late update it moves spatial voices and scales their pitch by a
 * Doppler factor computed against the listener published for that same device.
 * RuntimeAudioKinematics supplies the shared non-finite guards and the frame-difference velocity.
 */
using System;
using System.Numerics;
using Lornera.Engine.Audio;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

public sealed class AudioListenerComponent : ScriptComponent
{
    /// <summary>
    /// The device the last update published to. It is compared each update to detect a device swap
    /// and is passed to Clear on detach.
    /// </summary>
    private IAudioDevice? _device;
    private Vector3 _previousPosition;
    private bool _hasPreviousPosition;

    /// <summary>Intensity of listener motion in the Doppler factor,
    /// clamped to [0,1]. Zero disables it.</summary>
    public float DopplerFactor = 1f;

    public override void OnUpdate(in RenderContext ctx)
    {
        IAudioDevice device = AudioSystem.Active;
        System.Numerics.Matrix4x4 m = Node.WorldMatrix;

        // A non-finite translation reuses the last sampled position, or the origin on the first
        // sample.
        Vector3 position = RuntimeAudioKinematics.FiniteOr(
            m.Translation,
            _hasPreviousPosition ? _previousPosition : Vector3.Zero);

        // A replaced device has no sample for this listener yet; avoid
        // comparing against the previous device's motion state.
        if (!ReferenceEquals(device, _device)) _hasPreviousPosition = false;
        // Computes the frame-difference velocity and stores this position as the next frame's
        // previous sample.
        Vector3 velocity = RuntimeAudioKinematics.SampleVelocity(
            position,
            ctx.FrameSeconds,
            ref _previousPosition,
            ref _hasPreviousPosition);

        // Forward is the negated third row of the world matrix, which is the node's local -Z axis.
        // Up is its second row, the local Y axis.
        Vector3 forward = -new Vector3(m.M31, m.M32, m.M33);
        Vector3 up = new Vector3(m.M21, m.M22, m.M23);

        var listener = new AudioListener(position, forward, up);
        device.SetListener(listener.Position, listener.Forward);

        // Only one listener state exists, so whichever listener updates last is the one sources
        // read. The factor is clamped to [0,1], and NaN or infinity is treated as 1.
        RuntimeAudioListenerState.Publish(
            this, device, listener.Position, velocity,
            RuntimeAudioKinematics.ClampFinite(DopplerFactor, 0f, 1f, 1f));
        _device = device;
    }


    public override void OnDetach()
    {
        // Clear does nothing if another listener or device has published since, so detaching a
        // stale listener leaves the current one intact.
        RuntimeAudioListenerState.Clear(this, _device);
        _device = null;
        // Do not retain a listener/scene-relative spatial frame across a
        // detach-reattach boundary.
        _hasPreviousPosition = false;
        _previousPosition = Vector3.Zero;
    }
}

public sealed class AudioSourceComponent : ScriptComponent
{
    public AudioClip Clip;
    public string ClipAsset = "";
    public float Volume = 1f;
    public float Pitch = 1f;
    /// <summary>Dimensionless Doppler intensity, [0,5]; 0 disables the
    /// pitch response while the voice position still follows the node.</summary>
    public float DopplerLevel = 0f;
    public bool Loop;
    public bool PlayOnStart;
    public bool Spatial = true;

    /// <summary>
    /// The tracked voice. Voices from PlayOneShot and PlayAtPoint are returned to the caller and
    /// not tracked here, so Stop and OnDetach do not end them.
    /// </summary>
    private AudioVoice _voice = AudioVoice.None;
    public bool IsPlaying => _voice.IsValid;
    /// <summary>
    /// The device that created _voice. Later pitch, position and stop calls go to it even if
    /// AudioSystem.Active changes.
    /// </summary>
    private IAudioDevice? _voiceDevice;
    /// <summary>
    /// Captured at Play, so toggling Spatial afterwards does not change how the running voice is
    /// updated.
    /// </summary>
    private bool _voiceSpatial;
    private Vector3 _previousPosition;
    private bool _hasPreviousPosition;

    public override void OnStart()
    {
        LoadAssetIfNeeded();
        // PlayOnStart has no effect when no clip could be resolved.
        if (PlayOnStart && Clip.IsValid) Play();
    }

    private void LoadAssetIfNeeded()
    {
        if (Clip.IsValid || string.IsNullOrEmpty(ClipAsset)) return;
        // Clip bytes are loaded only with a mixer device. With other devices Clip stays invalid
        // until it is set directly.
        if (AudioSystem.Active is MixerAudioDevice mixer)
        {
            var data = MusicRuntime.LoadClipData(ClipAsset);
            if (data != null) Clip = mixer.LoadClip(data);
        }
    }

    public AudioVoice Play()
    {
        // Ends any tracked voice first, so a component owns at most one tracked voice.
        Stop();
        if (!Clip.IsValid) return AudioVoice.None;
        IAudioDevice device = AudioSystem.Active;
        Vector3 position = RuntimeAudioKinematics.FiniteOr(Node.WorldPosition, default);
        bool positional = Spatial;
        AudioVoice voice = positional
            ? device.PlaySpatial(Clip, position, Volume, Loop)
            : device.Play(Clip, Volume, Loop);
        if (!voice.IsValid) return AudioVoice.None;

        _voice = voice;
        _voiceDevice = device;
        _voiceSpatial = positional;
        _previousPosition = position;
        // Seeding the start position for spatial voices lets the first late update measure real
        // motion instead of reporting zero.
        _hasPreviousPosition = positional;
        // Base pitch is set right after the voice starts. Doppler scaling is applied later, in
        // OnLateUpdate.
        device.SetVoicePitch(voice, Pitch);
        return _voice;
    }

    public AudioVoice PlayOneShot(float volume = 1f, float pitch = 1f)
    {
        if (!Clip.IsValid) return AudioVoice.None;
        IAudioDevice device = AudioSystem.Active;
        Vector3 position = RuntimeAudioKinematics.FiniteOr(Node.WorldPosition, default);
        AudioVoice voice = Spatial
            ? device.PlaySpatial(Clip, position, volume, false)
            : device.Play(Clip, volume, false);
        // The per-call pitch multiplies the component's Pitch; for example, 1.5 × 0.8 gives 1.2.
        if (voice.IsValid) device.SetVoicePitch(voice, Pitch * pitch);
        return voice;
    }

    public static AudioVoice PlayAtPoint(AudioClip clip, Vector3 position, float volume = 1f, float pitch = 1f)
    {
        if (!clip.IsValid) return AudioVoice.None;
        IAudioDevice device = AudioSystem.Active;
        AudioVoice voice = device.PlaySpatial(
            clip, RuntimeAudioKinematics.FiniteOr(position, default), volume, false);
        if (voice.IsValid) device.SetVoicePitch(voice, pitch);
        return voice;
    }

    public void Stop()
    {
        AudioVoice voice = _voice;
        IAudioDevice? device = _voiceDevice;
        // Fields are reset before the device call, so the component is already idle even if
        // device.Stop throws.
        _voice = AudioVoice.None;
        _voiceDevice = null;
        _voiceSpatial = false;
        _hasPreviousPosition = false;
        _previousPosition = Vector3.Zero;
        if (voice.IsValid && device != null) device.Stop(voice);
    }

    public override void OnLateUpdate(in RenderContext ctx)
    {
        AudioVoice voice = _voice;
        IAudioDevice? device = _voiceDevice;
        if (!voice.IsValid || device == null) return;

        float pitch = Pitch;
        if (_voiceSpatial)
        {
            Vector3 position = RuntimeAudioKinematics.FiniteOr(
                Node.WorldPosition,
                _hasPreviousPosition ? _previousPosition : Vector3.Zero);
            Vector3 velocity = RuntimeAudioKinematics.SampleVelocity(
                position,
                ctx.FrameSeconds,
                ref _previousPosition,
                ref _hasPreviousPosition);

            device.SetVoicePosition(voice, position);

            // A non-finite DopplerLevel falls back to 0, which turns Doppler off.
            float sourceLevel = RuntimeAudioKinematics.ClampFinite(DopplerLevel, 0f, 5f, 0f);
            // The lookup only succeeds for the device that owns this voice.
            if (sourceLevel > 0 && RuntimeAudioListenerState.TryGet(
                device, out RuntimeAudioListener listener))
            {
                // Both velocities are scaled by the same magnitude before SpatialMixer.Doppler
                // compares them. For example, DopplerLevel 2 with a listener factor of 1 doubles
                // both velocities.
                float magnitude = sourceLevel * listener.DopplerFactor;
                float dopplerFactor = SpatialMixer.Doppler(
                    listener.Position,
                    listener.Velocity * magnitude,
                    position,
                    velocity * magnitude,
                    343f);
                pitch *= dopplerFactor;
            }
        }
        else
        {
            // Non-spatial voices keep no motion history.
            _hasPreviousPosition = false;
        }

        // Pitch is reapplied every frame, so changes to Pitch reach the running voice.
        device.SetVoicePitch(voice, pitch);
    }

    public override void OnDetach() => Stop();
}

/// <summary>
/// Immutable snapshot of the listener as last published.
/// </summary>
internal readonly struct RuntimeAudioListener
{
    public readonly Vector3 Position;
    public readonly Vector3 Velocity;
    public readonly float DopplerFactor;

    public RuntimeAudioListener(Vector3 position, Vector3 velocity, float dopplerFactor)
    {
        Position = position;
        Velocity = velocity;
        DopplerFactor = dopplerFactor;
    }
}

internal static class RuntimeAudioListenerState
{
    /// <summary>
    /// A non-null owner marks published state as present; TryGet checks it together with the
    /// device.
    /// </summary>
    private static AudioListenerComponent? _owner;
    private static IAudioDevice? _device;
    private static RuntimeAudioListener _listener;

    public static void Publish(
        AudioListenerComponent owner,
        IAudioDevice device,
        Vector3 position,
        Vector3 velocity,
        float dopplerFactor)
    {
        _owner = owner;
        _device = device;
        _listener = new RuntimeAudioListener(position, velocity, dopplerFactor);
    }

    public static bool TryGet(IAudioDevice device, out RuntimeAudioListener listener)
    {
        // A source never pairs one device's voice with another device's
        // listener state.
        if (_owner != null && ReferenceEquals(device, _device))
        {
            listener = _listener;
            return true;
        }

        listener = default;
        return false;
    }

    public static void Clear(AudioListenerComponent owner, IAudioDevice? device)
    {
        if (!ReferenceEquals(owner, _owner) || !ReferenceEquals(device, _device)) return;
        _owner = null;
        _device = null;
        _listener = default;
    }
}

internal static class RuntimeAudioKinematics
{
    /// <summary>
    /// Returns the fallback for a vector with any NaN or infinite component, and the origin if the
    /// fallback is non-finite too.
    /// </summary>
    public static Vector3 FiniteOr(Vector3 value, Vector3 fallback)
    {
        if (!IsFinite(value)) return IsFinite(fallback) ? fallback : Vector3.Zero;
        return value;
    }

    public static Vector3 SampleVelocity(
        Vector3 position,
        double frameSeconds,
        ref Vector3 previousPosition,
        ref bool hasPreviousPosition)
    {
        // Report zero for a component's first sample or an invalid timestep
        // and contribute no Doppler pitch for that frame.
        Vector3 velocity = Vector3.Zero;
        // Timesteps of one microsecond or less count as invalid, which avoids huge velocities from
        // dividing by nearly zero.
        if (hasPreviousPosition && double.IsFinite(frameSeconds) && frameSeconds > 0.000001d)
        {
            // For example, moving 1 unit in a 0.02 s frame gives 50 units per second.
            velocity = (position - previousPosition) * (float)(1d / frameSeconds);
            if (!IsFinite(velocity)) velocity = Vector3.Zero;
        }

        // The sample is stored even when velocity was zeroed, so the next frame differences
        // against this position.
        previousPosition = position;
        hasPreviousPosition = true;
        return velocity;
    }

    /// <summary>
    /// Clamps to the range, but returns the fallback for NaN or infinity.
    /// </summary>
    public static float ClampFinite(float value, float minimum, float maximum, float fallback)
        => float.IsFinite(value) ? Math.Clamp(value, minimum, maximum) : fallback;

    private static bool IsFinite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);
}

/// <summary>
/// Resolves the bytes of an audio asset by its logical id. When left null,
/// or when the resolver fails, no bytes are returned.
/// </summary>
public static class SequenceRuntime
{
    public static Func<string, byte[]?>? ReadAssetBytes { get; set; }

    internal static byte[]? Read(string asset)
    {
        // Empty or null ids never reach the resolver.
        if (string.IsNullOrEmpty(asset)) return null;
        byte[]? bytes = null;
        try { bytes = ReadAssetBytes?.Invoke(asset); } catch { }
        return bytes;
    }
}
