using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using Lornera.Engine.Audio;
using Lornera.Engine.Audio.Music;
using Lornera.Engine.Audio.Music.Effects;
using Lornera.Engine.Audio.Music.Import;
using Lornera.Engine.Audio.Music.Instruments;
using static Lornera.Tests.Audio.AudioTestSignals;

namespace Lornera.Tests.Audio;

public class MusicTests
{
    /// <summary>
    /// At 120 BPM in 4/4, the 192-tick bar lasts 2 s and 48 ticks make a 0.5 s beat. Note 60 plays
    /// from 0 to 0.5 s and note 67 from 1.0 to 1.5 s.
    /// </summary>
    private static Song Tune(string instrument = "PolySynth", int channel = 0)
    {
        var song = new Song { Bpm = 120, LengthBars = 1 };
        var track = new MusicTrack { Name = instrument, MixChannel = channel, Instrument = MusicFactory.DefaultInstrument(instrument) };
        // Only the Sampler gets an asset name. Play's resolver answers any name with a 262 Hz
        // tone.
        track.Instrument.SampleAsset = instrument == "Sampler" ? "tone" : "";
        var clip = new MidiClip { LengthTicks = 192 };
        clip.Notes.Add(new Note(60, 0, 48));
        clip.Notes.Add(new Note(67, 96, 48));
        track.Clips.Add(clip);
        song.Tracks.Add(track);
        return song;
    }

    private static float[] Play(Song song, int frames, Action<MusicEngine>? setup = null)
    {
        var engine = new MusicEngine(48000) { SampleResolver = _ => new AudioClipData(Sine(262, 0.5), 1, 48000) };
        engine.SetSong(song);
        setup?.Invoke(engine);
        engine.Play();
        var mix = new float[frames * 2];
        // The song renders in 512-frame blocks with a shorter final block, and each block is
        // offset by done * 2 in the interleaved buffer.
        for (int done = 0; done < frames; done += 512) engine.MixInto(mix.AsSpan(done * 2), Math.Min(512, frames - done));
        return mix;
    }

    [Fact]
    public void EveryInstrumentSoundsThroughTheEngine()
    {
        foreach (var type in MusicFactory.InstrumentTypes)
            Assert.True(Rms(Play(Tune(type), 12000), 0) > 0.01, type);
        var silent = Tune();
        silent.Tracks[0].Muted = true;
        // A muted track must give exact zero, not just a low level.
        Assert.Equal(0, Rms(Play(silent, 12000), 0));
    }

    [Fact]
    public void ChannelEffectsSendsAndAutomationShapeTheMix()
    {
        // A hard-left track on a channel whose StereoWidth is 0 comes out in both ears.
        var song = Tune(channel: 1);
        song.Tracks[0].Pan = -1;
        song.Channels.Add(new MixChannel("Mono"));
        var width = MusicFactory.DefaultEffect("StereoWidth");
        width.Set("width", 0);
        song.Channels[1].Effects.Add(width);
        var mix = Play(song, 12000);
        Assert.True(Rms(mix, 1) > 0.01);
        // Zero width collapses the stereo image, so both ears carry the same level.
        Assert.Equal(Rms(mix, 0), Rms(mix, 1), 4);

        // A send into a reverb return leaves a tail after the last note's release.
        Song WithSend(float amount)
        {
            var s = Tune(channel: 2);
            s.Channels.Add(new MixChannel("Reverb"));
            s.Channels[1].Effects.Add(MusicFactory.DefaultEffect("Reverb"));
            s.Channels[1].Effects[0].Set("wet", 1);
            s.Channels.Add(new MixChannel("Dry"));
            s.Channels[2].Sends.Add(new Send(1, amount));
            s.LoopEnabled = true;
            return s;
        }
        // 0.75..0.94 s: the first note and its release are over, the second has not begun.
        Assert.Equal(0, Rms(Play(WithSend(0), 45000), 0, 36000));
        Assert.True(Rms(Play(WithSend(1), 45000), 0, 36000) > 1e-3);

        // Master-volume automation silences; effect automation sweeps a channel's filter shut.
        var muted = Tune();
        var lane = new AutomationClip { Target = AutoTarget.MasterVolume };
        // A single point at tick 0 holds master volume at zero for the whole song.
        lane.Points.Add(new AutoPoint(0, 0));
        muted.Tracks[0].Automation.Add(lane);
        Assert.Equal(0, Rms(Play(muted, 12000), 0));

        var swept = Tune();
        swept.MasterEffects.Add(MusicFactory.DefaultEffect("Filter"));
        var cutoff = new AutomationClip { Target = AutoTarget.EffectParam, ChannelOrTrack = 0, EffectIndex = 0, ParamName = "cutoff" };
        // With the cutoff held at 20 from the start, output must drop below a tenth of the
        // unfiltered tune.
        cutoff.Points.Add(new AutoPoint(0, 20));
        swept.Tracks[0].Automation.Add(cutoff);
        Assert.True(Rms(Play(swept, 12000), 0) < 0.1 * Rms(Play(Tune(), 12000), 0));
    }

    [Fact]
    public void TransportPlaysPausesSeeksAndLoops()
    {
        var engine = new MusicEngine(48000);
        var song = Tune();
        song.LengthBars = 2;
        engine.SetSong(song);
        engine.Play();
        var buffer = new float[48000 * 2];
        // Run uses whole 4800-frame (100 ms) blocks only, so 2.5 s is 25 blocks.
        void Run(double seconds) { for (int i = 0; i < (int)(seconds * 48000) / 4800; i++) engine.MixInto(buffer, 4800); }
        Run(0.5);                                                  // one beat at 120 BPM
        // Bar and beat count from 1: 0.5 s is the start of beat 2 in bar 1.
        Assert.Equal(new MusicTransportState(true, false, 0.5, 1, 2), engine.State);
        engine.Pause(true);
        Run(0.5);
        // A paused transport does not advance while mixing.
        Assert.Equal(0.5, engine.State.PositionSeconds, 6);
        engine.Pause(false);
        engine.Seek(2.5);                                          // bar 2, beat 2 in 4/4
        Assert.Equal((2, 2), (engine.State.Bar, engine.State.Beat));
        Run(2);                                                    // runs past the 4 s song end
        Assert.False(engine.State.Playing);

        song.LoopEnabled = true;
        song.LoopStartBar = 0;
        song.LoopEndBar = 1;
        engine.SetSong(song);
        engine.Play();
        Run(2.5);                                                  // around a 2 s loop
        Assert.Equal(0.5, engine.State.PositionSeconds, 3);
        Assert.True(engine.State.Playing);
        engine.Play();                                             // restarts at the loop start
        Assert.Equal(0, engine.State.PositionSeconds, 6);
        engine.Seek(3);                                            // past the loop end
        // From 3 s, 1.5 s of play passes the 4 s song end without wrapping, so a position beyond
        // the loop end is not pulled back into the loop.
        Run(1.5);
        Assert.False(engine.State.Playing);
        song.LoopEndBar = 2;
        engine.SetSong(song);
        engine.Play();
        engine.Seek(5);                                            // past the loop end and the song end
        Run(0.5);
        Assert.False(engine.State.Playing);
    }

    [Fact]
    public void PolySynthStealsTheOldestOfEquallyLoudVoices()
    {
        var settings = InstrumentSettings.DefaultSynth();
        // Each note is at the same velocity, so voice age is the only thing that decides stealing.
        settings.Voices = 2;
        settings.Amp = new AdsrSettings(0, 0, 1, 0);
        var synth = new PolySynth(settings);
        for (int id = 1; id <= 4; id++) synth.NoteOn(id, 60 + id, 1, 0);
        // With two voices, notes 3 and 4 took the voices of notes 1 and 2. Releasing them leaves
        // nothing sounding only if the oldest voices were the ones stolen.
        synth.NoteOff(3);
        synth.NoteOff(4);
        synth.Render(new float[64], 32, 48000);
        Assert.False(synth.HasActiveVoices);
    }

    [Fact]
    public void SongsRoundTripThroughJsonAndBadInputIsReplacedWithWarnings()
    {
        var song = Song.CreateDefault("Theme");
        song.Tracks[0].Clips.Add(Tune().Tracks[0].Clips[0]);
        song.Channels[1].Effects.Add(MusicFactory.DefaultEffect("Delay"));
        var lane = new AutomationClip { Target = AutoTarget.TrackPan, ChannelOrTrack = 0 };
        lane.Points.Add(new AutoPoint(0, -1));
        lane.Points.Add(new AutoPoint(96, 1));
        song.Tracks[0].Automation.Add(lane);
        string json = SongSerializer.Serialize(song);
        // Serialising a parsed song must reproduce the same text.
        Assert.Equal(json, SongSerializer.Serialize(SongSerializer.Deserialize(json)));

        var loaded = SongSerializer.Deserialize("""
            { "channels": [ { "name": "Master", "effects": [
                { "type": "Wobble" }, { "type": "delay", "params": { "feedback": 5, "pingPong": true } } ] } ],
              "tracks": [ { "name": "T", "instrument": { "type": "Theremin" }, "clips": [] } ] }
            """, out var warnings);
        // The unknown effect becomes a Reverb and the lowercase "delay" is still recognised. The
        // feedback of 5 is clamped to 0.95, and the unknown instrument falls back to PolySynth.
        Assert.Equal("Reverb", loaded.Channels[0].Effects[0].Type);
        Assert.Equal(0.95, loaded.Channels[0].Effects[1].GetD("feedback", 0));
        Assert.Equal("PolySynth", loaded.Tracks[0].Instrument.Type);
        // The count fixes how many of these repairs are reported.
        Assert.Equal(3, warnings.Count);
        Assert.Contains("track 'T' has no notes", SongSerializer.Validate(loaded));
    }

    [Fact]
    public void LmmsProjectsImportFromMmpAndMmpz()
    {
        const string mmp = """
            <?xml version="1.0"?>
            <lmms-project version="1.0" type="song">
              <head bpm="100" timesig_numerator="3" timesig_denominator="4" mastervol="100"/>
              <song><trackcontainer type="song">
                <track type="0" name="Bass" muted="0">
                  <instrumenttrack vol="50" pan="-100"><instrument name="tripleoscillator">
                    <tripleoscillator wavetype0="3" vol0="80" coarse0="-12" vol1="0" vol2="0"/></instrument></instrumenttrack>
                  <pattern pos="0" len="192" name="riff"><note key="48" pos="0" len="48" vol="127" pan="0"/>
                    <note key="55" pos="96" len="24" vol="64" pan="50"/></pattern>
                </track>
                <track type="2" name="Samples"/>
              </trackcontainer></song>
            </lmms-project>
            """;
        var xml = Encoding.UTF8.GetBytes(mmp);
        using var packed = new MemoryStream();
        // The .mmpz form is a 4-byte big-endian uncompressed length followed by a zlib stream. The
        // 4 bytes are written as a placeholder and filled in after compressing.
        packed.Write(new byte[4]);
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) z.Write(xml);
        BinaryPrimitives.WriteInt32BigEndian(packed.GetBuffer(), xml.Length);

        foreach (var bytes in new[] { xml, packed.ToArray() })
        {
            Assert.True(LmmsProjectImporter.IsLmms(bytes));
            var song = LmmsProjectImporter.Import(bytes);
            Assert.Equal((100.0, 3, 4), (song.Bpm, song.TimeSigNumerator, song.TimeSigDenominator));
            // The empty type-2 track is not imported, so only Bass remains.
            var track = Assert.Single(song.Tracks);
            // vol 50 becomes 0.5 and pan -100 becomes -1.
            Assert.Equal(("Bass", 0.5f, -1f), (track.Name, track.Volume, track.Pan));
            // wavetype0 3 becomes Square, vol0 80 becomes a mix of 0.8, and coarse -12 becomes a
            // detune of -12.
            Assert.Equal((Wave.Square, 0.8f, -12f), (track.Instrument.Oscillators[0].Wave, track.Instrument.Oscillators[0].Mix, track.Instrument.Oscillators[0].Detune));
            var notes = Assert.Single(track.Clips).Notes;
            // The note's pan of 50 becomes 0.5.
            Assert.Equal((55, 96, 24, 0.5f), (notes[1].Key, notes[1].StartTick, notes[1].LengthTicks, notes[1].Pan));
            Assert.True(Rms(Play(song, 12000), 0) > 0.005);
        }
    }

    [Fact]
    public void RendererWritesTheWholeSongAndItsTailToWav()
    {
        var wav = MusicRenderer.RenderToWav(Tune(), 48000, tailSeconds: 0.5);
        var clip = WavDecoder.Decode(wav);
        Assert.Equal((2, 48000, 120000), (clip.Channels, clip.SampleRate, clip.Frames)); // 2 s bar + 0.5 s tail
        Assert.True(AudioAnalyzer.Analyze(clip).RootMeanSquare > 0.01);
    }

    [Fact]
    public void MusicTheoryNamesKeysAndBuildsChords()
    {
        Assert.Equal(440, MusicTheory.FrequencyOf(69), 9);
        Assert.Equal("C#4", MusicTheory.KeyToName(61));
        Assert.Equal(61, MusicTheory.NameToKey("Db4"));
        Assert.Equal(63, MusicTheory.NameToKey("EB4"));
        Assert.Equal(60, MusicTheory.NameToKey("H2"));
        Span<int> chord = stackalloc int[4];
        Assert.True(MusicTheory.TryBuildRomanChord("minor", "V7", chord, out int count));
        Assert.Equal(new[] { 7, 11, 14, 17 }, chord[..count].ToArray());
        // A mixed-case numeral is rejected.
        Assert.False(MusicTheory.TryBuildRomanChord("minor", "Iv", chord, out _));
    }

    [Fact]
    public void MixerDevicePlaysMusicUnderItsMasterVolume()
    {
        var device = new MixerAudioDevice(48000);
        device.SetSong(Tune());
        device.PlayMusic();
        double full = Rms(AudioRenderer.RenderInterleaved(device, 12000), 0);
        Assert.True(full > 0.01 && device.MusicState.Playing);
        // Seeking back makes both renders cover the same passage, so halving the music volume must
        // halve the RMS.
        device.SeekMusic(0);
        device.SetMusicVolume(0.5f);
        Assert.Equal(full / 2, Rms(AudioRenderer.RenderInterleaved(device, 12000), 0), 3);
        device.SeekMusic(0);
        device.SetMasterVolume(0);
        Assert.Equal(0, Rms(AudioRenderer.RenderInterleaved(device, 12000), 0));
    }

    [Fact]
    public void EveryEffectProcessesAndDelaysEchoOnTime()
    {
        // 9600 floats are 4800 stereo frames. The left and right sines differ, so width and pan
        // effects have something to change.
        var input = new float[9600];
        for (int i = 0; i < input.Length / 2; i++)
        {
            input[i * 2] = 0.9f * MathF.Sin(i * 0.06f);
            input[i * 2 + 1] = 0.9f * MathF.Sin(i * 0.7f);
        }
        foreach (var type in MusicFactory.EffectTypes)
        {
            var settings = MusicFactory.DefaultEffect(type);
            // Eq gets a 12 dB low boost and StereoWidth gets zero width, so each one must change
            // the signal measurably.
            if (type == "Eq") settings.Set("lowGainDb", 12);
            if (type == "StereoWidth") settings.Set("width", 0);
            var chain = new EffectChain();
            chain.Add(MusicFactory.CreateEffect(settings), settings);
            var output = (float[])input.Clone();
            chain.Process(output, output.Length / 2, 48000);
            Assert.True(Array.TrueForAll(output, float.IsFinite), type);
            Assert.True(Rms(Diff(output, input)) > 0.005, type);
        }

        var delay = MusicFactory.DefaultEffect("Delay");
        delay.Set("timeMs", 10);
        delay.Set("feedback", 0);
        var echo = new EffectChain();
        echo.Add(MusicFactory.CreateEffect(delay), delay);
        // Fully wet output removes the dry impulse and leaves only the echo.
        echo.SetAutomatedParameter(0, "wet", 1, 48000);
        var impulse = new float[2000];
        impulse[0] = impulse[1] = 1;
        echo.Process(impulse, 1000, 48000);
        // 10 ms at 48 kHz is 480 frames, which is index 960 for the left channel.
        Assert.Equal(1, impulse[960]);                             // 10 ms later, the dry impulse gone
        Assert.Equal(0, impulse[0]);

        echo.SetAutomatedParameter(0, "timeBeats", 0.5f, 48000);
        echo.SetBpm(240);                                          // half a beat at 240 BPM = 125 ms
        // Reset clears the earlier impulse from the delay line.
        echo.Reset();
        impulse = new float[14000];
        impulse[0] = 1;
        echo.Process(impulse, 7000, 48000);
        // 125 ms is 6000 frames, which is index 12000 for the left channel.
        Assert.Equal(1, impulse[6000 * 2]);
    }

    private static float[] Diff(float[] a, float[] b)
    {
        var d = new float[a.Length];
        for (int i = 0; i < a.Length; i++) d[i] = a[i] - b[i];
        return d;
    }
}
