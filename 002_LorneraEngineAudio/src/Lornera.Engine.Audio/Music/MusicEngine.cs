/*
 * Turns a song model into realtime objects and mixes them block by block, additively, into an
 * interleaved stereo buffer. SetSong and the Rebuild/Apply methods build these objects under one
 * lock. Each track gets an instrument and a tick-sorted note event list. Each mix channel gets an
 * effect chain and a buffer. MixInto splits each block into segments at loop end, fires the events
 * whose tick falls in a segment, renders instruments, runs channels from the highest index down to
 * channel 0, and adds channel 0 to the output. The transport holds the position, and each track's
 * Cursor is re-aimed at it after any seek, song swap or timing change.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Lornera.Engine.Audio.Music.Effects;
using Lornera.Engine.Audio.Music.Instruments;

namespace Lornera.Engine.Audio.Music;

/// <summary>
/// Musikalisches Klangerzeuger-System.
///
/// <para>Der Motor rendert <b>block-weise</b>: ein Block wird am Loop-Ende an der
/// Frame-Grenze gesplittet; Note-On/Off-Events werden zu Beginn des Segments ausgelöst,
/// das ihren Tick enthält. Effekt-Parameter-Automation wird zu Beginn jedes Segments
/// hart gesetzt.</para>
///
/// <para>Architektur:</para>
/// <code>
/// Tracks ──(MIDI-Events tick-genau)──▶ Instrument ──▶ mix-channel (Puffer, pan, Volume)
/// Kanal n ──▶ EffectChain(Kanal n) ──▶ … ──▶ Kanal 0 (Master) ──▶ stereo out
/// </code>
///
/// <para>Der Transport (Position/Loop/Play) ist eine <b>eigene Klasse</b>:
/// <see cref="MusicTransport"/>. Intern arbeitet der Motor <b>tick-basiert</b>;
/// <see cref="Seek"/> nimmt Sekunden entgegen, <see cref="SeekTicks"/> Ticks.
/// Alle Zugriffe sind über eine Sperre serialisiert.</para>
/// </summary>
public sealed class MusicEngine
{
    /// <summary>
    /// Buf and Scratch are allocated with 16384 floats, which is 8192 stereo frames, so this cap
    /// keeps every segment's n2 inside those arrays.
    /// </summary>
    private const int MaxBlock = 8192;

    private readonly int _sampleRate;
    /// <summary>
    /// While null, MixInto and Play return at once, so the engine is silent.
    /// </summary>
    private Song? _song;

    /// <summary>Transport (Position, Loop, Play-/Pause-Zustand).</summary>
    public MusicTransport Transport { get; } = new();

    // Prepared, read-only during Render (swapped atomically as arrays).
    private Timing _timing;
    /// <summary>
    /// These arrays are replaced as a whole by SetSong, never resized in place.
    /// </summary>
    private LiveTrack[] _tracks = Array.Empty<LiveTrack>();
    private LiveChannel[] _channels = Array.Empty<LiveChannel>();
    private readonly object _lock = new(); // guards structural changes (song swap, instrument list)

    /// <summary>Asset-/Sample-Resolver für Sample-Instrumente (Pfad → Daten); von außen.</summary>
    public Func<string, AudioClipData?>? SampleResolver { get; set; }

    /// <summary>
    /// Multiplied with the song's master volume (or its automation) only in the final sum into the
    /// output.
    /// </summary>
    public float MasterGain { get; set; } = 1f;

    public MusicEngine(int sampleRate = 48000)
    {
        // Zero or negative rates fall back to 48000.
        _sampleRate = sampleRate < 1 ? 48000 : sampleRate;
        // Default 120 BPM, 4/4 timing, so Seek and the transport have valid conversions before any
        // song is set.
        _timing = new(120, _sampleRate, 4, 4);
        // Transport an diesen Motor binden.
        Transport.Bind(this);
        Transport.Clear(_timing);
    }

    public Song? Song => _song;
    public int SampleRate => _sampleRate;

    /// <summary>Transport-Snapshot. Position/Loop/Bar-Beat jederzeit aktuell (auch paused/gestoppt).</summary>
    public MusicTransportState State
    {
        get
        {
            // Taken under the lock so the snapshot never mixes fields from before and after a
            // MixInto position update.
            lock (_lock)
            {
                var (b, bt, _) = Transport.BarBeat;
                return new MusicTransportState(Transport.Playing, Transport.Paused, Transport.PositionSeconds, b, bt);
            }
        }
    }

    // ---- Song ----------------------------------------------------------------
    public void SetSong(Song? song)
    {
        lock (_lock)
        {
            _song = song;
            if (song is null)
            {
                _tracks = Array.Empty<LiveTrack>(); _channels = Array.Empty<LiveChannel>();
                Transport.Clear(_timing);
                return;
            }

            // The position is read before the timing changes, so playback stays at the same tick,
            // not the same second, after a song swap.
            double newTick = Transport.PositionTicks;
            song.Normalize();
            _timing = song.TimingAt(_sampleRate);
            _channels = new LiveChannel[song.Channels.Count];
            for (int i = 0; i < _channels.Length; i++)
            {
                // 16384 floats match MaxBlock stereo frames.
                var lc = new LiveChannel { Src = song.Channels[i], Buf = new float[16384] };
                BuildChain(lc.Chain, song.Channels[i].Effects);
                _channels[i] = lc;
            }
            _tracks = new LiveTrack[song.Tracks.Count];
            for (int i = 0; i < _tracks.Length; i++) _tracks[i] = BuildTrack(song.Tracks[i]);
            // Configure runs before the seek so the old tick is applied against the new song.
            // Cursors then use Transport.PositionTicks, not newTick, in case the transport
            // adjusted it.
            Transport.Configure(_timing, song);
            Transport.SeekTicksCore(newTick);
            ReseekAll(Transport.PositionTicks);
        }
    }

    public void Play(bool restart = true)
    {
        lock (_lock)
        {
            if (_song is null) return;
            if (restart)
                SeekTicksCore(Transport.LoopEnabled ? Transport.LoopStartTick : 0d);
            Transport.PlayCore(false);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            Transport.StopCore();
            // After stopping, instruments and effect chains are reset and cursors re-aimed at
            // whatever position StopCore left.
            ResetPlaybackAt(Transport.PositionTicks, resetEffects: true);
        }
    }

    public void Pause(bool paused)
    {
        // Only the flag changes; MixInto returns early while paused, so voices, cursors and effect
        // state stay as they were.
        lock (_lock) { Transport.PauseCore(paused); }
    }

    public void Seek(double seconds)
    {
        lock (_lock)
        {
            // Seconds convert through the current _timing, so the resulting tick depends on the
            // song's tempo.
            double tick = _timing.SecondsToTicks(seconds);
            SeekTicksCore(tick);
        }
    }

    public void SeekTicks(double ticks)
    {
        lock (_lock) { SeekTicksCore(ticks); }
    }

    private void SeekTicksCore(double ticks)
    {
        // Every public seek ends up here: hanging voices are cut by the instrument reset and
        // effect tails by the chain reset.
        Transport.SeekTicksCore(ticks);
        ResetPlaybackAt(Transport.PositionTicks, resetEffects: true);
    }

    private void ResetPlaybackAt(double tick, bool resetEffects)
    {
        foreach (var lt in _tracks) lt.Instrument.Reset();
        if (resetEffects) foreach (var lc in _channels) lc.Chain.Reset();
        ReseekAll(tick);
    }

    // ---- Prepare (build realtime objects from model) ----------------------
    private void BuildChain(EffectChain chain, System.Collections.Generic.List<EffectSettings> effects)
    {
        // Each setting is cloned, so the chain owns its copies. Later edits to the model reach the
        // running effects only through RebuildChannel.
        chain.Clear();
        foreach (var e in effects)
        {
            var clone = e.Clone();
            chain.Add(MusicFactory.CreateEffect(clone, _sampleRate), clone);
        }
        // Without a song, effects get 120 BPM.
        chain.SetBpm(_song?.Bpm ?? 120d);
    }

    private LiveTrack BuildTrack(MusicTrack t)
    {
        var lt = new LiveTrack { Src = t, Instrument = MusicFactory.CreateInstrument(t.Instrument), Scratch = new float[16384] };
        lt.Instrument.Prepare(_sampleRate);
        // With no resolver set, the sampler's Sample becomes null.
        if (lt.Instrument is Sampler s && !string.IsNullOrEmpty(t.Instrument.SampleAsset))
            s.Sample = SampleResolver?.Invoke(t.Instrument.SampleAsset);
        lt.Events = BuildEvents(t);
        lt.Cursor = 0;
        return lt;
    }

    /// <summary>
    /// Tick-genaue NoteOn/NoteOff-Events aus nicht stummgeschalteten Clips, am Clip-Ende abgeschnitten,
    /// pan-Snapshot pro Note; sortiert mit Off vor On beim selben Tick (retriggering).
    /// </summary>
    private static NoteEvent[] BuildEvents(MusicTrack t)
    {
        var list = new List<NoteEvent>();
        // Voice ids start at 1 and increase across all clips of the track. On/off pairs therefore
        // stay distinct and never collide with the negative preview ids.
        int voice = 1;
        foreach (var clip in t.Clips)
        {
            if (clip.Muted) continue;
            foreach (var n in clip.Notes)
            {
                // Note ticks are relative to their clip; the event tick is absolute in the song.
                int onRel = clip.StartTick + n.StartTick;
                int offRel = onRel + n.LengthTicks;
                int clipEnd = clip.StartTick + clip.LengthTicks;
                // Example: a clip at 0 with length 960 and a note at 900 with length 240 gives off
                // = 1140, which is cut to 960.
                if (offRel > clipEnd) offRel = clipEnd; // never past end of clip
                // Zero-length notes are dropped here. So is any note starting at or after its
                // clip's end, because its off tick is clamped to clipEnd, which is not greater
                // than its on tick.
                if (offRel > onRel)
                {
                    int vid = voice++;
                    list.Add(new NoteEvent { Tick = onRel, On = true, Key = n.Key, Vel = n.Velocity, Pan = n.Pan, VoiceId = vid });
                    list.Add(new NoteEvent { Tick = offRel, On = false, VoiceId = vid });
                }
            }
        }
        // Sorts by tick, then Off (0) before On (1). A note ending at tick T releases its voice
        // before a note starting at T is triggered.
        list.Sort((a, b) => a.Tick != b.Tick ? a.Tick.CompareTo(b.Tick) : (a.On ? 1 : 0).CompareTo(b.On ? 1 : 0));
        return list.ToArray();
    }

    public void RebuildTrack(int index)
    {
        lock (_lock)
        {
            // The uint cast rejects negative indices and indices past the end in one comparison.
            if (_song is null || (uint)index >= (uint)_tracks.Length) return;
            _tracks[index] = BuildTrack(_song.Tracks[index]);
            // The new instrument starts silent; the old instrument's sounding voices are discarded
            // with it.
            ReseekTrack(_tracks[index], Transport.PositionTicks);
        }
    }

    /// <summary>Wendet das aktuelle <see cref="Song.Tracks"/>-Instrument eines Tracks an, ohne den Track-Puffer/Effekte zu verlieren.</summary>
    public void ApplyInstrument(int index)
    {
        lock (_lock)
        {
            if (_song is null || (uint)index >= (uint)_tracks.Length) return;
            var lt = _tracks[index];
            // The existing instrument object is kept and reconfigured; the event list and cursor
            // stay unchanged.
            lt.Instrument.Apply(_song.Tracks[index].Instrument);
            if (lt.Instrument is Sampler s)
            {
                var asset = _song.Tracks[index].Instrument.SampleAsset;
                // An empty asset clears the sample rather than keeping the old one.
                s.Sample = string.IsNullOrEmpty(asset) ? null : SampleResolver?.Invoke(asset);
            }
        }
    }

    public void RebuildChannel(int index)
    {
        lock (_lock)
        {
            if (_song is null || (uint)index >= (uint)_channels.Length) return;
            // The chain is rebuilt in place; the channel's buffer and LiveChannel object are kept.
            BuildChain(_channels[index].Chain, _song.Channels[index].Effects);
        }
    }

    /// <summary>Berechnet das Timing des Songs neu und gibt <c>Song.Bpm</c> an alle Effektketten weiter.</summary>
    public void RefreshTiming()
    {
        lock (_lock)
        {
            if (_song is null) return;
            _timing = _song.TimingAt(_sampleRate);
            foreach (var lc in _channels) lc.Chain.SetBpm(_song.Bpm);
            // Same reseek order as in SetSong: tick first, then configure, then seek and reseek
            // from the transport's resulting position.
            double t = Transport.PositionTicks;
            Transport.Configure(_timing, _song);
            Transport.SeekTicksCore(t);
            ReseekAll(Transport.PositionTicks);
        }
    }

    // ---- Preview notes (editor keyboard) ----------------------------------
    /// <summary>Ad-hoc preview note (transportunabhängig, eigenes VoiceId negativ).</summary>
    public void NoteOnPreview(int track, int key, float velocity)
    {
        lock (_lock)
        {
            if ((uint)track >= (uint)_tracks.Length) return;
            // Preview voice id is -(key+1): key 60 gives -61 and key 0 gives -1, so it is always
            // negative. It is only heard while the transport plays, because MixInto returns before
            // rendering otherwise.
            _tracks[track].Instrument.NoteOn(-(key + 1), key, velocity, 0f);
        }
    }

    public void NoteOffPreview(int track, int key)
    {
        lock (_lock)
        {
            // Uses the same -(key+1) id as NoteOnPreview, so it releases exactly that preview
            // voice.
            if ((uint)track < (uint)_tracks.Length) _tracks[track].Instrument.NoteOff(-(key + 1));
        }
    }

    // ---- Cursor (re)positioning -------------------------------------------
    private void ReseekTrack(LiveTrack lt, double tick)
    {
        // A linear scan from the start puts the cursor on the first event with Tick at or after
        // tick. An event exactly at the seek tick still fires.
        int i = 0; while (i < lt.Events.Length && lt.Events[i].Tick < tick) i++;
        lt.Cursor = i;
    }

    private void ReseekAll(double tick) { foreach (var lt in _tracks) ReseekTrack(lt, tick); }

    // ---- Render ------------------------------------------------------------
    /// <summary>
    /// Mischt <paramref name="frames"/> Frames Stereo-Audio (interleaved) additiv in
    /// <paramref name="stereo"/> und rückt den Transport vor. Am Loop-Ende wird der Block
    /// an der Frame-Grenze gesplittet und zum Loop-Start gesprungen; ohne Loop stoppt die
    /// Wiedergabe am Songende.
    /// </summary>
    public void MixInto(Span<float> stereo, int frames)
    {
        lock (_lock)
        {
            if (_song is null || !Transport.Playing || Transport.Paused || frames <= 0) return;
            if (frames > MaxBlock) frames = MaxBlock; // realtime stack safety

            // Solo state is fixed once per block: if any track or channel is soloed, only soloed
            // ones of that kind are heard.
            bool anyTrackSolo = false; foreach (var t in _tracks) if (t.Src.Solo) { anyTrackSolo = true; break; }
            bool anyChanSolo = false; foreach (var c in _channels) if (c.Src.Solo) { anyChanSolo = true; break; }

            // Seg-Schleife: am Loop-Ende an Frame-Grenze splitten (tick-genau), Sprung, weiter.
            double tick = Transport.PositionTicks;
            // Counts frames already written; the output offset is outPos * 2 floats.
            int outPos = 0;
            while (outPos < frames)
            {
                int seg = frames - outPos;
                double segEnd = tick + _timing.FramesToTicks(seg);
                bool atLoop = false, atEnd = false;
                // This branch applies only when the segment crosses loop end from before it; a
                // position already past loop end falls through to the song-end check.
                if (Transport.LoopEnabled && segEnd >= Transport.LoopEndTick && tick < Transport.LoopEndTick)
                {
                    // Example: 256 frames with the loop end 10.4 frames ahead. Cut is 10, and
                    // those 10 frames end just short of the loop end, so no jump happens. The next
                    // pass gets cut 0, raised to 1, and that 1-frame segment crosses the loop end
                    // and jumps. The remaining 245 frames then render from the loop start.
                    int cut = (int)Math.Floor(_timing.TicksToFrames(Transport.LoopEndTick - tick));
                    // If the loop end is less than one frame ahead, cut would be 0 and the loop
                    // would make no progress.
                    if (cut < 1) cut = 1; // progress guarantee
                    if (cut < seg)
                    {
                        seg = cut;
                        atLoop = true;
                        segEnd = tick + _timing.FramesToTicks(seg);
                    }
                    else
                        atLoop = segEnd >= Transport.LoopEndTick;
                }
                else if ((!Transport.LoopEnabled || tick >= Transport.LoopEndTick) && segEnd >= Transport.EndTick)
                    atEnd = true; // stop at song end

                RenderSegment(stereo.Slice(outPos * 2, seg * 2), seg, tick, segEnd, anyTrackSolo, anyChanSolo);
                tick = segEnd;
                outPos += seg;

                // The jump uses AllOff, not Reset: notes are released, while instrument and effect
                // state carry across the loop seam.
                if (atLoop && tick >= Transport.LoopEndTick)
                {
                    tick = Transport.LoopStartTick;
                    foreach (var lt in _tracks) lt.Instrument.AllOff(); // dangling notes off
                    ReseekAll(tick);
                }
                else if (atEnd && tick >= Transport.EndTick)
                {
                    foreach (var lt in _tracks) lt.Instrument.AllOff();
                    Transport.StopCore();
                    ResetPlaybackAt(Transport.PositionTicks, resetEffects: true);
                    tick = Transport.PositionTicks;
                    // Frames after the stop are left untouched in the caller's buffer, since
                    // mixing is additive.
                    break;
                }
            }
            // Written back once per block; during the block only the local tick advances.
            Transport.PositionTicks = tick;
        }
    }

    /// <summary>
    /// Rendert ein Sub-Block tick-konstant (kein Intra-Segment-BPM-Drift bei Rampe).
    /// </summary>
    private void RenderSegment(Span<float> outSeg, int seg, double startTick, double endTick, bool anyTrackSolo, bool anyChanSolo)
    {
        int n2 = seg * 2;

        // Channels clear
        foreach (var lc in _channels) Array.Clear(lc.Buf, 0, n2);

        // Instruments: events + render into own mix channel, pan into that channel buffer
        for (int ti = 0; ti < _tracks.Length; ti++)
        {
            var lt = _tracks[ti];
            // events for this segment [startTick,endTick)
            while (lt.Cursor < lt.Events.Length && lt.Events[lt.Cursor].Tick < endTick)
            {
                var ev = lt.Events[lt.Cursor];
                // Events before startTick are passed over without firing.
                if (ev.Tick < startTick) { lt.Cursor++; continue; }
                // Events fire at the start of the segment, so their timing is only as fine as the
                // segment.
                if (ev.On) lt.Instrument.NoteOn(ev.VoiceId, ev.Key, ev.Vel, ev.Pan);
                else lt.Instrument.NoteOff(ev.VoiceId);
                lt.Cursor++;
            }
            Array.Clear(lt.Scratch, 0, n2);
            // Muted tracks are still rendered, so their voices keep advancing and unmuting does
            // not resume stale notes.
            lt.Instrument.Render(lt.Scratch.AsSpan(0, n2), seg, _sampleRate);

            bool active = !lt.Src.Muted && (!anyTrackSolo || lt.Src.Solo);
            if (!active) continue;
            float trackVol = SampleAuto(AutoTarget.TrackVolume, ti, startTick, lt.Src.Volume);
            float trackPan = SampleAuto(AutoTarget.TrackPan, ti, startTick, lt.Src.Pan);
            // A MixChannel index outside the channel array falls back to channel 0.
            int mixChannel = lt.Src.MixChannel >= 0 && lt.Src.MixChannel < _channels.Length ? lt.Src.MixChannel : 0;
            AddWithGainPan(_channels[mixChannel].Buf, lt.Scratch, n2, trackVol, trackPan);
        }

        // Channels high→low, damit Sends (nur an niedrigere Kanäle) vor deren Verarbeitung ankommen.
        for (int ci = _channels.Length - 1; ci >= 1; ci--)
        {
            var lc = _channels[ci];
            // Effect param automation for this channel (block-exact, applied at block start)
            ApplyEffectAutomation(lc.Chain, ci, startTick);
            // Effects run before the mute check, so a muted channel's effect state keeps advancing
            // but nothing is forwarded.
            lc.Chain.Process(lc.Buf.AsSpan(0, n2), seg, _sampleRate);

            bool active = !lc.Src.Muted && (!anyChanSolo || lc.Src.Solo);
            if (!active) continue;
            float vol = SampleAuto(AutoTarget.ChannelVolume, ci, startTick, lc.Src.Volume);
            float pan = SampleAuto(AutoTarget.ChannelPan, ci, startTick, lc.Src.Pan);
            // Gain and pan apply before the sends, so send levels follow the channel's volume and
            // pan.
            ApplyGainPan(lc.Buf, n2, vol, pan);
            // Sends
            foreach (var send in lc.Src.Sends)
            {
                // The uint cast rejects negative targets; only lower channels qualify, which this
                // loop processes later.
                if ((uint)send.TargetChannel < ci)
                    AddScaled(_channels[send.TargetChannel].Buf, lc.Buf, n2, send.Amount);
            }
            // Every active channel also goes in full to channel 0, in addition to any sends.
            AddScaled(_channels[0].Buf, lc.Buf, n2, 1f); // forward to master
        }

        // Channel 0
        var ch0 = _channels.Length > 0 ? _channels[0] : null;
        if (ch0 is not null)
        {
            ApplyEffectAutomation(ch0.Chain, 0, startTick);
            ch0.Chain.Process(ch0.Buf.AsSpan(0, n2), seg, _sampleRate);
            float vol0 = SampleAuto(AutoTarget.ChannelVolume, 0, startTick, ch0.Src.Volume);
            float pan0 = SampleAuto(AutoTarget.ChannelPan, 0, startTick, ch0.Src.Pan);
            ApplyGainPan(ch0.Buf, n2, vol0, pan0);

            // The MasterVolume lane ignores the index; without a song, the fallback is 1.
            float master = SampleAuto(AutoTarget.MasterVolume, 0, startTick,
                _song?.MasterVolume ?? 1f);
            float totalGain = MasterGain * master;
            for (int k = 0; k < n2; k++) outSeg[k] += ch0.Buf[k] * totalGain;
        }
    }

    /// <summary>First automation lane matching target+index with a finite sample at tick (else fallback value).</summary>
    private float SampleAuto(AutoTarget target, int targetIndex, double tick, float fallback)
    {
        // Lanes live on tracks but may target any track, channel or the master. The first finite
        // match in track order wins.
        foreach (var lt in _tracks)
            foreach (var a in lt.Src.Automation)
            {
                if (a.Target != target) continue;
                if (target != AutoTarget.MasterVolume && a.ChannelOrTrack != targetIndex) continue;
                float v = a.Sample(tick);
                // A non-finite sample means the lane gives no value at this tick, so the search
                // continues.
                if (float.IsFinite(v)) return v;
            }
        return fallback;
    }

    /// <summary>Applies effect-parameter automation lanes for <c>channel</c> at <c>tick</c> (hart im Block-Start gesetzt).</summary>
    private void ApplyEffectAutomation(EffectChain chain, int channel, double tick)
    {
        foreach (var lt in _tracks)
            foreach (var a in lt.Src.Automation)
            {
                // Every matching lane is applied in order, so a later lane on the same parameter
                // overrides an earlier one.
                if (a.Target != AutoTarget.EffectParam || a.ChannelOrTrack != channel) continue;
                float v = a.Sample(tick);
                if (float.IsFinite(v)) chain.SetAutomatedParameter(a.EffectIndex, a.ParamName, v, _sampleRate);
            }
    }

    private static void AddWithGainPan(float[] dst, float[] src, int n, float gain, float pan)
    {
        // equal-power pan of gain
        float a = (Math.Clamp(pan, -1f, 1f) * 0.5f + 0.5f) * (MathF.PI / 2f);
        float gl = MathF.Cos(a) * gain, gr = MathF.Sin(a) * gain;
        // The source is stereo, so each side is scaled by its own gain; this acts as a balance
        // control, not a mono pan.
        for (int i = 0; i < n; i += 2) { dst[i] += src[i] * gl; dst[i + 1] += src[i + 1] * gr; }
    }

    /// <summary>
    /// Same equal-power law as AddWithGainPan, applied in place to a channel buffer.
    /// </summary>
    private static void ApplyGainPan(float[] buf, int n, float gain, float pan)
    {
        float a = (Math.Clamp(pan, -1f, 1f) * 0.5f + 0.5f) * (MathF.PI / 2f);
        float gl = MathF.Cos(a) * gain, gr = MathF.Sin(a) * gain;
        for (int i = 0; i < n; i += 2) { buf[i] *= gl; buf[i + 1] *= gr; }
    }

    private static void AddScaled(float[] dst, float[] src, int n, float amount)
    {
        for (int i = 0; i < n; i++) dst[i] += src[i] * amount;
    }

    // ---- internal live/prepared types -------------------------------------
    private sealed class LiveTrack
    {
        public MusicTrack Src = null!;
        public IInstrument Instrument = null!;
        public NoteEvent[] Events = Array.Empty<NoteEvent>();
        /// <summary>
        /// Index into Events; it only moves forward during rendering and is reset by the reseek
        /// methods.
        /// </summary>
        public int Cursor;
        public float[] Scratch = Array.Empty<float>();
    }

    /// <summary>
    /// Realtime state for one mix channel: its effect chain and the buffer tracks and sends are
    /// summed into.
    /// </summary>
    private sealed class LiveChannel
    {
        public MixChannel Src = null!;
        public EffectChain Chain = new();
        public float[] Buf = Array.Empty<float>();
    }

    private struct NoteEvent
    {
        /// <summary>
        /// Built from integer clip and note ticks, but stored as double to compare with the
        /// fractional segment ticks.
        /// </summary>
        public double Tick; // absolute tick within song
        public bool On;
        public int Key;
        public float Vel;
        /// <summary>
        /// Only meaningful on On events; Off events carry just the tick and VoiceId.
        /// </summary>
        public float Pan;
        public int VoiceId;
    }
}
