using Lornera.Engine.Audio;
using Lornera.Engine.Audio.Music;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

/// <summary>
/// Plays a song asset through the active device: live on its music engine, or, with
/// <see cref="Bake"/>, pre-rendered once to a clip and played as a voice.
/// </summary>
public sealed class MusicPlayerComponent : ScriptComponent
{
    public string SongAsset = "";
    public float Volume = 1f;
    public bool Loop = true;
    public bool PlayOnStart = true;
    /// <summary>Pre-render to a clip instead of live synthesis.</summary>
    public bool Bake;

    private Song? _song;
    private AudioClip _baked = AudioClip.None;
    private AudioVoice _voice = AudioVoice.None;
    private IAudioDevice? _device;
    private bool _live;

    public bool IsPlaying => _voice.IsValid || _live;

    public override void OnStart()
    {
        if (PlayOnStart) Play();
    }

    /// <summary>Loads the song on first use and starts it; false when there is no song or no device that can play it.</summary>
    public bool Play()
    {
        Stop();
        _song ??= LoadSong();
        if (_song is null) return false;
        IAudioDevice device = AudioSystem.Active;
        if (Bake)
        {
            if (device is not MixerAudioDevice mixer) return false;
            if (!_baked.IsValid)
                _baked = mixer.LoadClip(MusicRenderer.RenderToClip(_song, mixer.SampleRate, resolver: MusicRuntime.LoadClipData));
            _voice = device.Play(_baked, Volume, Loop);
            _device = device;
            return _voice.IsValid;
        }
        if (device is not IMusicDevice music) return false;
        _song.LoopEnabled = Loop;
        music.SetSong(_song);
        music.SetMusicVolume(Volume);
        music.PlayMusic(true);
        _device = device;
        _live = true;
        return true;
    }

    public void Stop()
    {
        if (_voice.IsValid) _device?.Stop(_voice);
        if (_live && _device is IMusicDevice music) music.StopMusic();
        _voice = AudioVoice.None;
        _live = false;
        _device = null;
    }

    public override void OnDetach() => Stop();

    private Song? LoadSong()
    {
        byte[]? data = SequenceRuntime.Read(SongAsset);
        if (data is null) return null;
        try { return SongSerializer.Deserialize(RuntimeAssetText.Decode(data)); }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidDataException or FormatException) { return null; }
    }
}
