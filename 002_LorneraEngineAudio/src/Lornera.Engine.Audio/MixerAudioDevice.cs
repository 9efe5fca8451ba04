/*
 * Plays sound effects and background music through one stereo mixer: clips are registered either
 * as decoded PCM or, when long enough, as encoded Ogg that a background task decodes into a
 * bounded stream per voice. Starting a clip rents a pooled voice state, computes its left/right
 * gains from volume and optionally from listener position, and records both the voice and its
 * spatial settings under the same id. Render refreshes spatial gains after listener changes,
 * rebuilds the voice list only when voices were added or removed, mixes it, adds music scaled by
 * the master volume, then reclaims voices that are no longer active. The dictionaries, counters,
 * listener snapshot and music engine are touched under _sync, which the music wrappers take
 * re-entrantly.
 */
using System.Numerics;
using Lornera.Engine.Audio.Music;
using Lornera.Engine.Core;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Audio;

public sealed class MixerAudioDevice : IAudioDevice, IAudioRenderSource, IMusicDevice
{
    private readonly AudioMixer _mixer;
    /// <summary>
    /// Clip ids come from one counter shared with _streamingOggClips, so an id lives in at most one
    /// of the two dictionaries.
    /// </summary>
    private readonly Dictionary<int, AudioClipData> _clips = new();
    /// <summary>
    /// Keeps the whole encoded Ogg; each Play decodes it again into a fresh stream, so one asset
    /// can sound on several voices at once.
    /// </summary>
    private readonly Dictionary<int, StreamingOggAsset> _streamingOggClips = new();
    /// <summary>
    /// _spatial is keyed by the same voice ids; Stop, StopAllVoices and Render remove from both so
    /// they stay paired.
    /// </summary>
    private readonly Dictionary<int, AudioVoiceState> _voices = new();
    private readonly Dictionary<int, SpatialVoiceState> _spatial = new();
    /// <summary>
    /// Holds one token source per Ogg-streaming voice; entries are removed and cancelled by
    /// CancelStreamProducerLocked.
    /// </summary>
    private readonly Dictionary<int, CancellationTokenSource> _streamProducers = new();
    /// <summary>
    /// Reused across Render calls and rebuilt from _voices only when _renderListDirty is set.
    /// </summary>
    private readonly List<AudioVoiceState> _renderList = [];
    /// <summary>
    /// Returned voices are reset by the pool, which keeps at most 1024 of them.
    /// </summary>
    private readonly ObjectPool<AudioVoiceState> _voicePool = new(() => new AudioVoiceState(), v => v.Reset(), maxRetained: 1024);
    private readonly object _sync = new();
    private int _nextClip = 1;
    private int _nextVoice = 1;
    private MusicEngine? _music;
    private bool _renderListDirty = true;
    /// <summary>
    /// Starts at version 0, equal to _renderedListenerVersion, so the first Render skips the
    /// refresh pass.
    /// </summary>
    private ListenerSnapshot _listener = new(AudioListener.Default, AttenuationModel.Inverse, 1f, 50f, 0);
    /// <summary>
    /// Listener version whose gains Render last applied; compared with _listener.Version to decide
    /// whether spatial voices need recomputing.
    /// </summary>
    private ulong _renderedListenerVersion;
    private long _listenerRefreshPasses;
    private long _listenerVoicesRefreshed;
    /// <summary>
    /// Incremented from producer tasks outside the lock, so it is written with
    /// Interlocked.Increment and read with Interlocked.Read.
    /// </summary>
    private long _streamDecodeFailures;
    private float _master = 1f;
    /// <summary>
    /// Grows to the largest batch seen and is reused, so Render does not allocate per call once
    /// sized.
    /// </summary>
    private float[] _musicScratch = Array.Empty<float>();

    /// <summary>
    /// Decoded PCM voices keep the fully deterministic higher-quality resampler. Runtime-loaded Ogg voices
    /// that exceed this threshold are encoded and decoded incrementally, so large content shards never make
    /// the ECS frame wait for a complete Ogg-to-PCM expansion. Set zero to disable automatic streaming.
    /// </summary>
    public int AutomaticStreamingThresholdSeconds { get; set; } = 10;

    /// <summary>
    /// Read without the lock; new voices and SetVoiceVolume or SetVoicePosition use the current
    /// values, while Render's refresh uses those captured by the last SetListener.
    /// </summary>
    public AttenuationModel Model { get; set; } = AttenuationModel.Inverse;
    public float MinDistance { get; set; } = 1f;
    public float MaxDistance { get; set; } = 50f;

    public MixerAudioDevice(int outputRate = 48000) => _mixer = new AudioMixer(outputRate);

    public int SampleRate => _mixer.OutputRate;
    public AudioMixer Mixer => _mixer;

    /// <summary>
    /// Streamed background-music player, mixed into every Render batch after the SFX voices. It shares
    /// the device's transport thread and respects <see cref="SetMasterVolume"/>. Created lazily, so a
    /// game that never loads a song pays nothing.
    /// </summary>
    public MusicEngine Music
    {
        get
        {
            lock (_sync)
            {
                // Created on first access under the lock; the IMusicDevice wrappers below go
                // through this getter, so any music call creates the engine.
                return _music ??= new MusicEngine(_mixer.OutputRate);
            }
        }
    }

    // ---- IMusicDevice (lock-delegating wrappers: the engine may be built before any music ever plays) ----

    public void SetSong(Song song)
    {
        // The Music getter takes _sync again on this thread, which the re-entrant monitor allows.
        lock (_sync)
        {
            Music.SetSong(song);
        }
    }

    public void PlayMusic(bool restart = true)
    {
        lock (_sync)
        {
            Music.Play(restart);
        }
    }

    public void StopMusic()
    {
        lock (_sync)
        {
            Music.Stop();
        }
    }

    public void PauseMusic(bool paused)
    {
        lock (_sync)
        {
            Music.Pause(paused);
        }
    }

    public void SeekMusic(double seconds)
    {
        lock (_sync)
        {
            Music.Seek(seconds);
        }
    }

    public void SeekMusicTicks(double ticks)
    {
        lock (_sync)
        {
            Music.SeekTicks(ticks);
        }
    }

    public void SetMusicVolume(float volume)
    {
        lock (_sync)
        {
            // Negative volumes become zero; unlike SetMasterVolume there is no upper clamp.
            Music.MasterGain = volume < 0f ? 0f : volume;
        }
    }

    public MusicTransportState MusicState
    {
        get
        {
            lock (_sync)
            {
                return Music.State;
            }
        }
    }

    /// <summary>
    /// Long Ogg files are kept encoded and streamed; everything else is fully decoded now. With the
    /// default 10 s threshold, a 44100 Hz stereo file of 441000 frames or more takes the streaming
    /// path, while files with more than two channels always decode fully.
    /// </summary>
    public AudioClip LoadClip(string address, ReadOnlySpan<byte> data)
    {
        var threshold = AutomaticStreamingThresholdSeconds;
        if (threshold > 0 && OggVorbisDecoder.TryReadInfo(data, out var ogg) && ogg.Channels <= 2 &&
            ogg.TotalFrames >= (long)ogg.SampleRate * threshold)
        {
            // Sizes the decode cap as frames plus 8192 slack times channels; 480000 stereo frames
            // give 976384 samples. If the product exceeds int.MaxValue the file falls through to
            // full decoding.
            long cacheSamples = Math.Min(int.MaxValue, ogg.TotalFrames + 8192L) * ogg.Channels;
            if (cacheSamples <= int.MaxValue)
            {
                // Copies the span because the producer task reads the bytes long after this call
                // returns.
                var encoded = data.ToArray();
                lock (_sync)
                {
                    var streamed = _nextClip++;
                    _streamingOggClips[streamed] = new StreamingOggAsset(encoded, ogg, (int)cacheSamples);
                    return new AudioClip(streamed);
                }
            }
        }

        AudioClipData decoded;
        // A failed or throwing decode registers silence, so the caller still gets a playable id
        // rather than an error.
        try { decoded = AudioDecoders.TryDecode(data, out var content) ? content : AudioClipData.Silent; }
        catch { decoded = AudioClipData.Silent; }
        lock (_sync)
        {
            var id = _nextClip++;
            _clips[id] = decoded;
            return new AudioClip(id);
        }
    }

    /// <summary>
    /// Registers an already-decoded PCM clip. The runtime decoder/conformer remains job-system driven;
    /// this intentionally small sink keeps the privacy-sensitive content service out of Lornera.Engine.Audio.
    /// </summary>
    public AudioClip LoadClip(AudioClipData decoded)
    {
        lock (_sync)
        {
            var id = _nextClip++;
            // A null clip is stored as silence.
            _clips[id] = decoded ?? AudioClipData.Silent;
            return new AudioClip(id);
        }
    }

    /// <summary>
    /// Uses the mixer's output rate as the source rate.
    /// </summary>
    public StreamingAudioClip CreateStreamingClip(int channels, int capacityFrames = 48000)
        => new(this, capacityFrames, channels, SampleRate);

    /// <summary>
    /// Creates a caller-lifetime PCM stream whose source rate is resampled per read by the playback rate.
    /// Non-integer rates use a streaming linear resampler; integer ratios intentionally stay sample-copy
    /// / decimate for legacy fixed-rate producers.
    /// </summary>
    public StreamingAudioClip CreateStreamingClip(int channels, int sourceSampleRate, int capacityFrames)
        => new(this, capacityFrames, channels, sourceSampleRate);

    public AudioVoice Play(StreamingAudioClip stream, float volume = 1f)
        => StartStream(stream, spatial: false, Vector3.Zero, volume);

    public AudioVoice PlaySpatial(StreamingAudioClip stream, Vector3 position, float volume = 1f)
        => StartStream(stream, spatial: true, position, volume);

    public AudioVoice Play(AudioClip clip, float volume = 1f, bool loop = false)
        => Start(clip, spatial: false, Vector3.Zero, volume, loop);

    public AudioVoice PlaySpatial(AudioClip clip, Vector3 position, float volume = 1f, bool loop = false)
        => Start(clip, spatial: true, position, volume, loop);

    private AudioVoice Start(AudioClip clip, bool spatial, Vector3 position, float volume, bool loop)
    {
        lock (_sync)
        {
            // Streaming assets are checked first; each play gets its own stream and producer.
            if (_streamingOggClips.TryGetValue(clip.Id, out var encoded))
                return StartStreamingAssetLocked(encoded, spatial, position, volume, loop);
            // Unknown ids return AudioVoice.None without renting a voice.
            if (!_clips.TryGetValue(clip.Id, out var data)) return AudioVoice.None;
            var v = _voicePool.Rent();
            v.Id = _nextVoice++; v.Clip = data; v.Cursor = 0; v.Pitch = 1f; v.Loop = loop; v.BusIndex = 0; v.Active = true;
            ApplyGains(v, spatial, position, volume, _listener.Listener, Model, MinDistance, MaxDistance);
            _voices[v.Id] = v;
            // Keeps position and volume so later listener, position or volume changes can
            // recompute the gains.
            _spatial[v.Id] = new SpatialVoiceState(spatial, position, volume, _listener.Version);
            // Marks the list dirty so the next Render picks up the new voice.
            _renderListDirty = true;
            return new AudioVoice(v.Id);
        }
    }

    private AudioVoice StartStreamingAssetLocked(StreamingOggAsset asset, bool spatial, Vector3 position, float volume, bool loop)
    {
        // The bounded destination stores source frames, not mixer output frames, so a 0.25x voice uses the
        // same natural-time pre-roll per output millisecond as an ordinary 48 kHz source.
        int prerollFrames = Math.Clamp(asset.Info.SampleRate, 4096, 1 << 20);
        var stream = new StreamingAudioClip(this, prerollFrames, asset.Info.Channels, asset.Info.SampleRate);
        // A freshly made stream should be claimable; if not, nothing has been registered or
        // started yet.
        if (!stream.TryClaimConsumer()) return AudioVoice.None;
        var voice = _voicePool.Rent();
        voice.Id = _nextVoice++;
        voice.Stream = stream;
        voice.Cursor = 0;
        voice.Pitch = 1f;
        voice.Loop = false; // looping is performed by the producer so only the final pass closes the stream.
        voice.BusIndex = 0;
        voice.Active = true;
        ApplyGains(voice, spatial, position, volume, _listener.Listener, Model, MinDistance, MaxDistance);
        _voices[voice.Id] = voice;
        _spatial[voice.Id] = new SpatialVoiceState(spatial, position, volume, _listener.Version);
        _renderListDirty = true;
        var voiceId = voice.Id;
        var cancellation = new CancellationTokenSource();
        _streamProducers[voiceId] = cancellation;
        // The producer runs outside the lock and only writes into the stream; Stop or Render
        // cancels it through the stored token.
        _ = Task.Run(() => RunStreamingProducer(asset, stream, loop, cancellation.Token));
        return new AudioVoice(voiceId);
    }

    /// <summary>
    /// Repeats whole decode passes while looping until cancelled; cancellation is swallowed, other
    /// failures are counted, and writing is always completed so the reading voice can reach the
    /// end.
    /// </summary>
    private void RunStreamingProducer(StreamingOggAsset asset, StreamingAudioClip destination, bool loop, CancellationToken cancellationToken)
    {
        try
        {
            do
            {
                OggVorbisDecoder.DecodeToStreamPass(asset.Encoded, destination, asset.MaxDecodedSamples, cancellationToken);
            }
            while (loop && !cancellationToken.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch
        {
            Interlocked.Increment(ref _streamDecodeFailures);
        }
        finally
        {
            destination.CompleteWriting();
        }
    }

    private AudioVoice StartStream(StreamingAudioClip stream, bool spatial, Vector3 position, float volume)
    {
        // Null is rejected before the lock is taken.
        ArgumentNullException.ThrowIfNull(stream);
        lock (_sync)
        {
            // A stream from another device or one already claimed by a voice yields
            // AudioVoice.None, so one stream feeds at most one voice.
            if (!stream.IsOwnedBy(this) || !stream.TryClaimConsumer()) return AudioVoice.None;
            var v = _voicePool.Rent();
            v.Id = _nextVoice++; v.Stream = stream; v.Cursor = 0; v.Pitch = 1f; v.Loop = false; v.BusIndex = 0; v.Active = true;
            ApplyGains(v, spatial, position, volume, _listener.Listener, Model, MinDistance, MaxDistance);
            _voices[v.Id] = v;
            _spatial[v.Id] = new SpatialVoiceState(spatial, position, volume, _listener.Version);
            _renderListDirty = true;
            return new AudioVoice(v.Id);
        }
    }

    public void Stop(AudioVoice voice)
    {
        lock (_sync)
        {
            // Removal makes a second Stop for the same id a no-op.
            if (_voices.Remove(voice.Id, out var v))
            {
                // Cancels any Ogg producer before the state goes back to the pool so the
                // background task stops writing.
                CancelStreamProducerLocked(voice.Id);
                _spatial.Remove(voice.Id);
                v.Active = false;
                _voicePool.Return(v);
                _renderListDirty = true;
            }
        }
    }

    public void SetVoiceVolume(AudioVoice voice, float volume)
    {
        lock (_sync)
        {
            if (!_voices.TryGetValue(voice.Id, out var v)) return;
            if (!_spatial.TryGetValue(voice.Id, out var s)) return;
            // SpatialVoiceState is a struct, so the modified copy must be written back to the
            // dictionary.
            s.Volume = volume; s.ListenerVersion = _listener.Version; _spatial[voice.Id] = s;
            ApplyGains(v, s.Spatial, s.Position, volume, _listener.Listener, Model, MinDistance, MaxDistance);
        }
    }

    public void SetVoicePitch(AudioVoice voice, float pitch)
    {
        lock (_sync)
        {
            // Pitch changes apply only to clip voices; streaming voices keep their rate and the
            // call is ignored.
            if (_voices.TryGetValue(voice.Id, out var v) && v.Stream is null) v.Pitch = AudioPlaybackRate.Sanitize(pitch);
        }
    }

    public void SetVoicePosition(AudioVoice voice, Vector3 position)
    {
        lock (_sync)
        {
            if (!_voices.TryGetValue(voice.Id, out var v)) return;
            // Non-spatial voices ignore position updates.
            if (!_spatial.TryGetValue(voice.Id, out var s) || !s.Spatial) return;
            s.Position = position; s.ListenerVersion = _listener.Version; _spatial[voice.Id] = s;
            ApplyGains(v, true, position, s.Volume, _listener.Listener, Model, MinDistance, MaxDistance);
        }
    }

    public void SetListener(Vector3 position, Vector3 forward) => SetListener(position, forward, Vector3.UnitY);

    public void SetListener(Vector3 position, Vector3 forward, Vector3 up)
    {
        // Captures the current attenuation settings with the listener and bumps the version; gains
        // are recomputed lazily in the next Render, not here.
        lock (_sync) { _listener = new ListenerSnapshot(new AudioListener(position, forward, up), Model, MinDistance, MaxDistance, _listener.Version + 1); }
    }

    public void SetMasterVolume(float volume)
    {
        // Clamps to 0..1, so 1.5 becomes 1 and -0.2 becomes 0; the mixer and the music path both
        // use this value.
        lock (_sync) { _master = volume < 0f ? 0f : volume > 1f ? 1f : volume; _mixer.Master = _master; }
    }

    /// <summary>
    /// Read without taking the lock.
    /// </summary>
    public float MasterVolume => _master;

    public int ActiveVoiceCount { get { lock (_sync) return _voices.Count; } }

    internal (int Registered, int Producers, long DecodeFailures) StreamingDiagnostics
    {
        get { lock (_sync) return (_streamingOggClips.Count, _streamProducers.Count, Interlocked.Read(ref _streamDecodeFailures)); }
    }

    /// <summary>
    /// Immediately returns every active voice; used at resource teardown before the owning Audio engine
    /// thread has stopped, guaranteeing a later Render cannot reference a disposed decoded PCM array.
    /// </summary>
    public void StopAllVoices()
    {
        lock (_sync)
        {
            // Copies the keys because cancelling removes entries from the dictionary being
            // enumerated.
            foreach (var producerVoice in _streamProducers.Keys.ToArray()) CancelStreamProducerLocked(producerVoice);
            foreach (var voice in _voices.Values)
            {
                voice.Active = false;
                _voicePool.Return(voice);
            }

            _voices.Clear();
            _spatial.Clear();
            _renderListDirty = true;
        }
    }

    /// <summary>
    /// Immutable, so Render reads listener and attenuation settings that were set together by one
    /// SetListener call.
    /// </summary>
    private readonly struct ListenerSnapshot
    {
        public ListenerSnapshot(AudioListener listener, AttenuationModel model, float minDistance, float maxDistance, ulong version)
        {
            Listener = listener; Model = model; MinDistance = minDistance; MaxDistance = maxDistance; Version = version;
        }

        public AudioListener Listener { get; }
        public AttenuationModel Model { get; }
        public float MinDistance { get; }
        public float MaxDistance { get; }
        public ulong Version { get; }
    }

    private void CancelStreamProducerLocked(int voiceId)
    {
        if (!_streamProducers.Remove(voiceId, out var cancellation)) return;
        cancellation.Cancel();
    }

    /// <summary>
    /// Non-spatial voices get the raw volume on both channels with no distance attenuation.
    /// </summary>
    private static void ApplyGains(AudioVoiceState v, bool spatial, Vector3 position, float volume,
        in AudioListener listener, AttenuationModel model, float minDistance, float maxDistance)
    {
        if (!spatial) { v.GainL = v.GainR = volume; return; }
        var mix = SpatialMixer.Compute(in listener, position, volume, model, minDistance, maxDistance);
        v.GainL = mix.Left; v.GainR = mix.Right;
    }

    /// <summary>
    /// Only called from Render under the lock. Voices already stamped with the current version, for
    /// example moved after the last SetListener, are skipped; each recomputed voice is stamped so
    /// it is not redone.
    /// </summary>
    private void RefreshListenerGains()
    {
        var listener = _listener;
        // Skips the loop when the listener has not changed since the last Render.
        if (_renderedListenerVersion == listener.Version) return;
        foreach (var (id, v) in _voices)
        {
            if (!_spatial.TryGetValue(id, out var state) || !state.Spatial || state.ListenerVersion == listener.Version) continue;
            ApplyGains(v, true, state.Position, state.Volume, listener.Listener, listener.Model, listener.MinDistance, listener.MaxDistance);
            state.ListenerVersion = listener.Version;
            _spatial[id] = state;
            _listenerVoicesRefreshed++;
        }
        _renderedListenerVersion = listener.Version;
        _listenerRefreshPasses++;
    }

    internal (ulong ListenerVersion, ulong RenderedListenerVersion, long Passes, long VoicesRefreshed) ListenerRefreshDiagnostics
    {
        get { lock (_sync) return (_listener.Version, _renderedListenerVersion, _listenerRefreshPasses, _listenerVoicesRefreshed); }
    }

    /// <summary>
    /// Fills frames stereo frames into stereoInterleaved, which must hold at least frames * 2
    /// floats for the music addition below.
    /// </summary>
    public void Render(Span<float> stereoInterleaved, int frames)
    {
        lock (_sync)
        {
            RefreshListenerGains();
            if (_renderListDirty)
            {
                _renderList.Clear();
                foreach (var v in _voices.Values) _renderList.Add(v);
                _renderListDirty = false;
            }
            _mixer.Render(_renderList, stereoInterleaved, frames);
            if (_music is not null)
            {
                // Music is mixed after the mixer's master gain, so it takes the device master here.
                if (_musicScratch.Length < frames * 2) _musicScratch = new float[frames * 2];
                var music = _musicScratch.AsSpan(0, frames * 2);
                music.Clear();
                _music.MixInto(music, frames);
                // Music is added on top of the mixer output scaled by the clamped master volume.
                for (int i = 0; i < music.Length; i++) stereoInterleaved[i] += music[i] * _master;
            }
            // Iterates backwards so RemoveAt does not shift entries not yet visited; voices that
            // are inactive after mixing are dropped and pooled.
            for (int i = _renderList.Count - 1; i >= 0; i--)
            {
                var v = _renderList[i];
                if (!v.Active)
                {
                    // Stops any producer still feeding a finished streaming voice.
                    CancelStreamProducerLocked(v.Id);
                    _voices.Remove(v.Id);
                    _spatial.Remove(v.Id);
                    _renderList.RemoveAt(i);
                    _voicePool.Return(v);
                }
            }
        }
    }

    /// <summary>
    /// Stored by value in _spatial; callers copy, modify and write back.
    /// </summary>
    private struct SpatialVoiceState
    {
        public bool Spatial;
        public Vector3 Position;
        public float Volume;
        public ulong ListenerVersion;
        public SpatialVoiceState(bool spatial, Vector3 position, float volume, ulong listenerVersion)
        {
            Spatial = spatial; Position = position; Volume = volume; ListenerVersion = listenerVersion;
        }
    }

    /// <summary>
    /// MaxDecodedSamples carries the cap computed in LoadClip and is passed to each decode pass.
    /// </summary>
    private sealed record StreamingOggAsset(byte[] Encoded, OggVorbisInfo Info, int MaxDecodedSamples);
}
