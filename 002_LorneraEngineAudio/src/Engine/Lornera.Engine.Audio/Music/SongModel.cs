/*
 * Plain mutable data for a song: tracks of MIDI clips and notes, instrument and oscillator
 * settings, mixer channels with effect chains and sends, and automation curves. Song keeps a
 * master channel at index 0, and tracks address channels through MixChannel indices that Normalize
 * pulls back into range. The Clone methods give instrument, effect, clip and note data independent
 * copies. Song.LengthTicks is the larger of the furthest clip end and the declared bar length.
 * Instrument and effect Type strings are the names that MusicFactory switches on.
 */
using System;
using System.Collections.Generic;

namespace Lornera.Engine.Audio.Music;

public sealed class OscSettings
{
    public Wave Wave = Wave.Sine;
    public float Detune;
    public float Mix = 1f;
    public float Phase;
    public float PulseWidth = .5f;
    /// <summary>
    /// Copies every field, so a cloned oscillator can be edited without affecting the source.
    /// </summary>
    public OscSettings Clone() => new()
    {
        Wave = Wave,
        Detune = Detune,
        Mix = Mix,
        Phase = Phase,
        PulseWidth = PulseWidth
    };
}
/// <summary>
/// A value type, so assigning it (as in the Clone methods) copies all four stages.
/// </summary>
public struct AdsrSettings
{
    public float Attack, Decay, Sustain, Release;
    public AdsrSettings(float a, float d, float s, float r)
    {
        Attack = a;
        Decay = d;
        Sustain = s;
        Release = r;
    }
    public static AdsrSettings Default => new(0.005f, 0.1f, 0.7f, 0.2f);
    public static AdsrSettings Pluck => new(0.002f, 0.12f, 0f, 0.08f);
}
public sealed class FilterSettings
{
    public bool Enabled = true;
    public BiquadKind Type = BiquadKind.LowPass;
    public float Cutoff = 8000f, Q = 0.707f;
    public float EnvAmount;
    public AdsrSettings Env = new(0.01f, 0.2f, 0.4f, 0.2f);
    /// <summary>
    /// Env is a struct, so this assignment copies the envelope rather than sharing it.
    /// </summary>
    public FilterSettings Clone() => new()
    {
        Enabled = Enabled,
        Type = Type,
        Cutoff = Cutoff,
        Q = Q,
        EnvAmount = EnvAmount,
        Env = Env
    };
}
/// <summary>
/// The fields for every instrument kind live on this one class. Type decides which of them an
/// instrument reads, so synth, sampler and Sfxr fields coexist unused.
/// </summary>
public sealed class InstrumentSettings
{
    public string Type = "PolySynth";
    public OscSettings[] Oscillators = new[]
    {
        new OscSettings { Wave = Wave.Saw },
        new OscSettings { Wave = Wave.Off },
        new OscSettings { Wave = Wave.Off }
    };
    public AdsrSettings Amp = AdsrSettings.Default;
    public FilterSettings Filter = new();
    public int Voices = 16;
    public float Glide;
    public float Gain = 0.8f, Pan;
    public string SampleAsset = "";
    public int RootKey = 60;
    public Lornera.Engine.Audio.Sfx.SfxParameters Sfx = Lornera.Engine.Audio.Sfx.SfxPresets.Create(Lornera.Engine.Audio.Sfx.SfxPreset.Pickup, 0);
    public bool SampleLoop;
    public int StartFrame, EndFrame;
    public static InstrumentSettings DefaultSynth() => new();
    /// <summary>
    /// Filter is null for sampler and Sfxr defaults, so any code reading Filter must allow for
    /// null, as Clone does with ?.
    /// </summary>
    public static InstrumentSettings DefaultSampler() => new()
    {
        Type = "Sampler",
        Amp = new AdsrSettings(0.001f, 0.2f, 1f, 0.1f),
        Filter = null
    };
    public static InstrumentSettings DefaultSfxr() => new()
    {
        Type = "Sfxr",
        Filter = null,
        Voices = 16,
        Gain = .8f,
        RootKey = 60,
        Sfx = Lornera.Engine.Audio.Sfx.SfxPresets.Create(Lornera.Engine.Audio.Sfx.SfxPreset.Pickup, 0)
    };
    /// <summary>
    /// This is a deep copy: oscillators, filter and Sfx parameters are each cloned, and Amp is
    /// copied by value. Editing the clone leaves the source unchanged.
    /// </summary>
    public InstrumentSettings Clone()
    {
        var oscs = new OscSettings[Oscillators.Length];
        for (var i = 0; i < oscs.Length; i++)oscs[i] = Oscillators[i].Clone();
        return new InstrumentSettings
        {
            Type = Type,
            Oscillators = oscs,
            Amp = Amp,
            Filter = Filter?.Clone(),
            Voices = Voices,
            Glide = Glide,
            Gain = Gain,
            Pan = Pan,
            SampleAsset = SampleAsset,
            RootKey = RootKey,
            SampleLoop = SampleLoop,
            StartFrame = StartFrame,
            EndFrame = EndFrame,
            Sfx = Sfx.Clone()
        };
    }
}
public sealed class EffectSettings
{
    public string Type = "Reverb";
    public bool Enabled = true;
    public float Wet = 1f;
    /// <summary>
    /// Parameter keys ignore case, so "RoomSize" and "roomSize" name the same entry. Numbers and
    /// strings are kept in separate maps.
    /// </summary>
    public readonly Dictionary<string, double> Params = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> StringParams = new(StringComparer.OrdinalIgnoreCase);
    public double GetD(string key, double fallback) => Params.TryGetValue(key, out var v) ? v : fallback;
    /// <summary>
    /// The stored double is narrowed to float, and a missing key returns the fallback.
    /// </summary>
    public float GetF(string key, float fallback) => Params.TryGetValue(key, out var v) ? (float)v : fallback;
    public string GetS(string key, string fallback) => StringParams.TryGetValue(key, out var v) ? v : fallback;
    public void Set(string key, double v) => Params[key] = v;
    public void Set(string key, string v) => StringParams[key] = v;
    /// <summary>
    /// The dictionaries are readonly fields, so they are copied entry by entry into the new
    /// instance's own maps.
    /// </summary>
    public EffectSettings Clone()
    {
        var c = new EffectSettings { Type = Type, Enabled = Enabled, Wet = Wet };
        foreach (var kv in Params) c.Params[kv.Key] = kv.Value;
        foreach (var kv in StringParams) c.StringParams[kv.Key] = kv.Value;
        return c;
    }
}
public sealed class Note
{
    public int Key = 60;
    public int StartTick;
    public int LengthTicks = 48;
    public float Velocity = .8f, Pan;
    /// <summary>
    /// EndTick is exclusive: a note at 96 with length 48 ends at 144.
    /// </summary>
    public int EndTick => StartTick + LengthTicks;
    public Note() { }
    public Note(int key, int start, int len, float vel = .8f, float pan = 0f)
    {
        Key = key;
        StartTick = start;
        LengthTicks = len;
        Velocity = vel;
        Pan = pan;
    }
    /// <summary>
    /// Forces the note into valid ranges. For example, Key 130 becomes 127, LengthTicks 0 becomes
    /// 1, StartTick -5 becomes 0, Velocity 1.3 becomes 1 and Pan -2 becomes -1.
    /// </summary>
    public void Clamp()
    {
        Key = Math.Clamp(Key, 0, 127);
        if (LengthTicks < 1)LengthTicks = 1;
        if (StartTick < 0)StartTick = 0;
        Velocity = Math.Clamp(Velocity, 0f, 1f);
        Pan = Math.Clamp(Pan, -1f, 1f);
    }
    public Note Clone() => new(Key, StartTick, LengthTicks, Velocity, Pan);
}
public sealed class MidiClip
{
    public string Name = "";
    public int StartTick;
    public int LengthTicks = 192;
    public readonly List<Note> Notes = new();
    public bool Muted;
    public int EndTick => StartTick + LengthTicks;
    public MidiClip Clone()
    {
        var c = new MidiClip { Name = Name, StartTick = StartTick, LengthTicks = LengthTicks, Muted = Muted };
        foreach (var n in Notes)c.Notes.Add(n.Clone());
        return c;
    }
}
public sealed class MusicTrack
{
    public string Name = "Track";
    public TrackKind Kind = TrackKind.Midi;
    public bool Muted, Solo;
    public float Volume = 1f;
    public int MixChannel;
    public InstrumentSettings Instrument = InstrumentSettings.DefaultSynth();
    public readonly List<MidiClip> Clips = new();
    public readonly List<AutomationClip> Automation = new();
    public float Pan;
    /// <summary>
    /// The furthest clip end, muted clips included, or 0 for a track with no clips.
    /// </summary>
    public int LengthTicks
    {
        get
        {
            var max = 0;
            foreach (var c in Clips)if (c.EndTick > max)max = c.EndTick;
            return max;
        }
    }
}
public sealed class MixChannel
{
    public string Name = "Channel";
    public float Volume = 1f, Pan;
    public bool Muted, Solo;
    public readonly List<EffectSettings> Effects = new();
    public readonly List<Send> Sends = new();
    public MixChannel() { }
    public MixChannel(string name) { Name = name; }
}
public sealed class AutomationClip
{
    public AutoTarget Target = AutoTarget.ChannelVolume;
    public int ChannelOrTrack;
    public int EffectIndex;
    public string ParamName = "";
    public readonly List<AutoPoint> Points = new();
    /// <summary>
    /// Linear interpolation between points, taken in list order. It returns NaN with no points and
    /// holds the first or last value outside their range. Example: points (0, 0) and (100, 1) at
    /// tick 25 give 0.25.
    /// </summary>
    public float Sample(double tick)
    {
        if (Points.Count == 0)return float.NaN;
        if (tick <= Points[0].Tick)return Points[0].Value;
        for (var i = 1; i < Points.Count; i++)
        {
            if (tick <= Points[i].Tick)
            {
                var a = Points[i - 1];
                var b = Points[i];
                var span = b.Tick - a.Tick;
                // Two points on the same tick make a step, so the later point's value is used.
                if (span <= 0)return b.Value;
                var f = (tick - a.Tick) / span;
                return (float)(a.Value + (b.Value - a.Value) * f);
            }
        }
        return Points[^1].Value;
    }
}
public sealed class Song
{
    public string Name = "Untitled";
    public double Bpm = 120;
    public int TimeSigNumerator = 4, TimeSigDenominator = 4;
    public float MasterVolume = .8f;
    public readonly List<MixChannel> Channels = new();
    public readonly List<MusicTrack> Tracks = new();
    public int LengthBars = 8;
    public bool LoopEnabled;
    public int LoopStartBar;
    public int LoopEndBar = 8;
    /// <summary>
    /// Every song, including one built by CreateEmpty, starts with a master channel at index 0.
    /// </summary>
    public Song() => EnsureMaster();
    /// <summary>
    /// Calls EnsureMaster first, so Channels[0] exists even if the list was cleared.
    /// </summary>
    public List<EffectSettings> MasterEffects
    {
        get
        {
            EnsureMaster();
            return Channels[0].Effects;
        }
    }
    /// <summary>
    /// Adds a master channel only when the list is empty, and names an unnamed first channel
    /// "Master". An existing channel 0 is kept as the master whatever it holds.
    /// </summary>
    public void EnsureMaster()
    {
        if (Channels.Count == 0)Channels.Add(new MixChannel("Master"));
        else if (string.IsNullOrEmpty(Channels[0].Name))Channels[0].Name = "Master";
    }
    public Timing TimingAt(int sampleRate) => new(Bpm, sampleRate, TimeSigNumerator, TimeSigDenominator);
    public int LengthTicks
    {
        get
        {
            var max = 0;
            foreach (var t in Tracks)
            {
                var e = t.LengthTicks;
                if (e > max)max = e;
            }
            // Integer math: 4/4 gives 192 per bar, so 8 bars give 1536. 6/8 gives 1152 / 8 = 144
            // per bar.
            var barsTicks = LengthBars * (192 * TimeSigNumerator / TimeSigDenominator);
            return Math.Max(max, barsTicks);
        }
    }
    /// <summary>
    /// Repairs values the rest of the code relies on: a master channel, a positive tempo and time
    /// signature, master volume in 0 to 2, valid channel indices on tracks, and clamped notes.
    /// </summary>
    public void Normalize()
    {
        EnsureMaster();
        if (Bpm <= 0)Bpm = 120;
        if (TimeSigNumerator < 1)TimeSigNumerator = 4;
        if (TimeSigDenominator < 1)TimeSigDenominator = 4;
        MasterVolume = Math.Clamp(MasterVolume, 0f, 2f);
        foreach (var t in Tracks)
        {
            // A track pointing at a missing channel is rerouted to the master channel.
            if (t.MixChannel < 0 || t.MixChannel >= Channels.Count)t.MixChannel = 0;
            foreach (var c in t.Clips)foreach (var n in c.Notes)n.Clamp();
        }
    }
    public static Song CreateEmpty(string name = "Untitled") => new() { Name = name };
    public static Song CreateDefault(string name = "Untitled")
    {
        var s = new Song { Name = name, Bpm = 120 };
        // Added after the master channel, so it sits at index 1. The lead track keeps its default
        // MixChannel 0, and this song adds no send to the reverb channel.
        var reverb = new MixChannel("Reverb");
        var e = new EffectSettings { Type = "Reverb" };
        e.Set("roomSize", .9);
        e.Set("damping", .5);
        // "wet" goes into the Params map and is separate from the EffectSettings.Wet field.
        e.Set("wet", 1);
        reverb.Effects.Add(e);
        s.Channels.Add(reverb);
        var t = new MusicTrack
        {
            Name = "Lead",
            Instrument = InstrumentSettings.DefaultSynth()
        };
        s.Tracks.Add(t);
        return s;
    }
}
