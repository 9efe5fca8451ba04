using System;
using System.Collections.Generic;
using System.Numerics;
using Lornera.Engine.Audio;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Framework;

/// <summary>
/// Runtime playback of a <see cref="CinematicSequence"/> loaded from a JSON sequence asset.
/// Camera tracks pose the <see cref="CameraTarget"/> entity and its field of view, geometry
/// tracks drive a skinned mesh's clip name and time, audio cues are played as they are
/// crossed, and named event keyframes are published on <see cref="OnSequenceEvent"/>.
/// Attach to any scene entity and point SequenceAsset at the file.
/// </summary>
public sealed class CinematicSequenceComponent : ScriptComponent
{
    /// <summary>Authored sequence asset path (JSON).</summary>
    public string SequenceAsset = "";
    public bool Loop;
    public bool PlayOnStart = true;
    public float Speed = 1f;
    /// <summary>Entity posed by camera-kind tracks (e.g. the player entity carrying
    /// CameraComponent).</summary>
    public EntityRef CameraTarget;
    /// <summary>Subscriber seam: fired once per crossed Event keyframe while this
    /// component ticks, with the keyframe name.</summary>
    public static Action<string>? OnSequenceEvent;

    private readonly List<string> _eventScratch = new();
    private readonly List<AudioCue> _audioScratch = new();
    private readonly Dictionary<string, AudioClip> _cueClips = new();
    private CinematicSequence? _seq;
    private float _time;
    private float _prevTime;
    private bool _playing;

    public bool IsPlaying => _playing;
    public float Time => _time;

    public override void OnStart()
    {
        Load();
        if (PlayOnStart) Play();
    }

    public bool Load()
    {
        try
        {
            byte[]? data = SequenceRuntime.Read(SequenceAsset);
            if (data is null) return false;
            _seq = CinematicSequence.FromJson(RuntimeAssetText.Decode(data));
            // The component flag can only turn looping on; it never clears a Loop set by the asset
            // itself.
            if (Loop) _seq.Loop = true;
        }
        catch { _seq = null; return false; }
        return true;
    }

    public void Play()
    {
        // Play loads on demand and always restarts from time zero, including after Stop.
        if (_seq is null) Load();
        _playing = _seq is not null;
        _time = 0f;
        _prevTime = 0f;
    }

    public void Stop() => _playing = false;

    public override void OnUpdate(in RenderContext ctx)
    {
        if (!_playing || _seq is null) return;
        World? world = Entity.World;
        if (world is null) return;

        // Both ends of the crossing window go through Normalize, so audio and events compare times
        // on the same scale; the window runs from last frame's normalized time to this one's.
        _prevTime = _seq.Normalize(_time);
        _time += (float)ctx.FrameSeconds * Speed;
        float norm = _seq.Normalize(_time);

        foreach (SequenceTrack track in _seq.Tracks)
        {
            switch (track.Kind)
            {
                case SequenceTrackKind.Geometry:
                {
                    Entity? target = world.Find(track.TargetId);
                    SkinnedMeshRendererComponent? skin = target?.Get<SkinnedMeshRendererComponent>();
                    if (skin is null) break;
                    // The clip name is reassigned every tick while the track exists, overriding
                    // changes made elsewhere.
                    if (!string.IsNullOrEmpty(track.ClipName)) skin.Clip = track.ClipName;
                    // Before StartTime the skin's time is left as it was. Example: norm 3,
                    // StartTime 1, Speed 2 gives skin time 4.
                    if (norm >= track.StartTime)
                        skin.Time = (norm - track.StartTime) * track.Speed;
                    break;
                }
                case SequenceTrackKind.Camera:
                {
                    Entity? cam = CameraTarget.Resolve(world);
                    if (cam is null) break;
                    if (CinematicSequence.SampleCamera(track, norm, out Vector3 position,
                        out System.Numerics.Quaternion rotation, out float fov))
                    {
                        cam.Position = position;
                        cam.Rotation = rotation;
                        CameraComponent? projection = cam.Get<CameraComponent>();
                        if (projection is not null) projection.FieldOfViewDegrees = fov;
                    }
                    break;
                }
            }
        }

        // The scratch list is reused across frames, so it must be cleared first or old cues would
        // play again.
        _audioScratch.Clear();
        _seq.CrossAudio(_prevTime, norm, _audioScratch);
        foreach (AudioCue cue in _audioScratch) PlayCue(cue);

        // Events are gathered only while someone is subscribed; events crossed with no subscriber
        // are dropped, not queued.
        if (OnSequenceEvent is not null)
        {
            _eventScratch.Clear();
            _seq.CrossEvents(_prevTime, norm, _eventScratch);
            foreach (string name in _eventScratch) OnSequenceEvent(name);
        }

        // The end test uses raw time rather than normalized time, and a looping sequence never
        // stops here.
        if (!_seq.Loop && _time >= _seq.Duration) _playing = false;
    }

    private void PlayCue(AudioCue cue)
    {
        if (string.IsNullOrEmpty(cue.Asset)) return;
        // Results are cached per asset path, including failures: a missing clip or a non-mixer
        // device stores AudioClip.None, which is never retried.
        if (!_cueClips.TryGetValue(cue.Asset, out AudioClip clip))
        {
            clip = AudioClip.None;
            if (AudioSystem.Active is MixerAudioDevice device)
            {
                AudioClipData? data = MusicRuntime.LoadClipData(cue.Asset);
                if (data is not null) clip = device.LoadClip(data);
            }
            _cueClips[cue.Asset] = clip;
        }
        if (clip.IsValid) AudioSystem.Active.Play(clip, cue.Volume, false);
    }

    /// <summary>
    /// Detaching only stops playback; the loaded sequence and cached clips are kept.
    /// </summary>
    public override void OnDetach() => Stop();
}
