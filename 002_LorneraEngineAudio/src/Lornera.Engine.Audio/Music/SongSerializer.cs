/*
 * Converts a Song to indented JSON and back. Serialize and SerializeBytes both run Write, which
 * emits the song header, loop, channels and tracks in a fixed order through WriteChannel,
 * WriteEffect, WriteTrack, WriteInstrument and WriteAdsr. Deserialize parses a JsonDocument and
 * Read walks the same shape through the matching Read methods. The Str, Num and Bool helpers fall
 * back to a default whenever a key is absent or has the wrong JSON kind. Effect parameters pass
 * through BoundedEffectNumber and BoundedEffectString on both sides, which clamp or snap values
 * against the specs from MusicFactory.DescribeEffect; while reading, each replacement is also
 * recorded as a warning.
 */
using System.IO;
using System.Text.Json;

namespace Lornera.Engine.Audio.Music;

using System;
using System.Collections.Generic;

/// <summary>The documented JSON song format. Escaped UTF-8 text files and every structured field are
/// written, and a complete song round-trips without flattening instrument, automation, or loop data.</summary>
public static class SongSerializer
{
    /// <summary>
    /// Written as the "version" field, but Read never inspects it, so a file with any version
    /// number parses the same way.
    /// </summary>
    public const int Version = 1;
    /// <summary>
    /// These limits are shared by writer and reader: at most 128 kept parameters per effect, names
    /// of 1 to 64 characters, and string values cut to 256 characters.
    /// </summary>
    const int MaxEffectParameters = 128;
    const int MaxEffectParameterNameLength = 64;
    const int MaxEffectStringLength = 256;

    /// <summary>
    /// The writer sits in its own using statement so it is disposed, and its buffered output
    /// flushed into the stream, before ToArray runs; reading the stream while the writer is still
    /// open could give truncated JSON.
    /// </summary>
    public static string Serialize(Song song)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true })) Write(w, song);
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Same output as Serialize, returned as the raw UTF-8 bytes without decoding to a string.
    /// </summary>
    public static byte[] SerializeBytes(Song song)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true })) Write(w, song);
        return ms.ToArray();
    }

    /// <summary>
    /// EnsureMaster runs on the caller's song before anything is written, so serializing can change
    /// that Song. Keys are then written in the order Read expects, with channels before tracks.
    /// </summary>
    static void Write(Utf8JsonWriter w, Song song)
    {
        song.EnsureMaster();
        w.WriteStartObject();
        w.WriteNumber("version", Version);
        w.WriteString("name", song.Name);
        w.WriteNumber("bpm", song.Bpm);
        // The time signature is stored as a two-number array [numerator, denominator]; Read
        // accepts it only when the array has at least two entries.
        w.WriteStartArray("timeSig"); w.WriteNumberValue(song.TimeSigNumerator);
        w.WriteNumberValue(song.TimeSigDenominator); w.WriteEndArray();
        w.WriteNumber("masterVolume", song.MasterVolume);
        w.WriteNumber("lengthBars", song.LengthBars);
        w.WriteStartObject("loop");
        w.WriteBoolean("enabled", song.LoopEnabled); w.WriteNumber("startBar", song.LoopStartBar);
        w.WriteNumber("endBar", song.LoopEndBar); w.WriteEndObject();
        w.WriteStartArray("channels");
        foreach (var ch in song.Channels) WriteChannel(w, ch);
        w.WriteEndArray();
        w.WriteStartArray("tracks");
        foreach (var t in song.Tracks) WriteTrack(w, t);
        w.WriteEndArray();
        w.WriteEndObject();
    }

    static void WriteChannel(Utf8JsonWriter w, MixChannel ch)
    {
        w.WriteStartObject();
        w.WriteString("name", ch.Name); w.WriteNumber("volume", ch.Volume); w.WriteNumber("pan", ch.Pan);
        w.WriteBoolean("muted", ch.Muted); w.WriteBoolean("solo", ch.Solo);
        w.WriteStartArray("effects");
        foreach (var fx in ch.Effects) WriteEffect(w, fx);
        w.WriteEndArray();
        w.WriteStartArray("sends");
        // Each send becomes an object holding the target channel index and the amount, which
        // ReadChannel reads back with defaults of 0.
        foreach (var s in ch.Sends) { w.WriteStartObject(); w.WriteNumber("target", s.TargetChannel); w.WriteNumber("amount", s.Amount); w.WriteEndObject(); }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    /// <summary>
    /// Applies the reader's rules on the way out: an empty type is written as "Reverb", and a
    /// non-finite wet becomes 1 while a finite one is clamped, so 1.4 is written as 1.
    /// </summary>
    static void WriteEffect(Utf8JsonWriter w, EffectSettings fx)
    {
        var type = string.IsNullOrEmpty(fx.Type) ? "Reverb" : fx.Type;
        w.WriteStartObject(); w.WriteString("type", type);
        w.WriteBoolean("enabled", fx.Enabled);
        w.WriteNumber("wet", float.IsFinite(fx.Wet) ? Math.Clamp(fx.Wet, 0f, 1f) : 1f);
        w.WriteStartObject("params");
        // One counter covers numeric and string parameters together, so the 128 cap is shared.
        // Numeric entries are written first and win when an effect has too many. Entries with
        // empty or over-long names are skipped and do not count.
        int written = 0;
        foreach (var kv in fx.Params)
        {
            if (written == MaxEffectParameters) break;
            if (string.IsNullOrEmpty(kv.Key) || kv.Key.Length > MaxEffectParameterNameLength) continue;
            w.WriteNumber(kv.Key, BoundedEffectNumber(type, kv.Key, kv.Value));
            written++;
        }
        foreach (var kv in fx.StringParams)
        {
            if (written == MaxEffectParameters) break;
            if (string.IsNullOrEmpty(kv.Key) || kv.Key.Length > MaxEffectParameterNameLength) continue;
            var value = kv.Value ?? "";
            // Cut to 256 characters before enum snapping, matching the order used by ReadEffect.
            if (value.Length > MaxEffectStringLength) value = value[..MaxEffectStringLength];
            w.WriteString(kv.Key, BoundedEffectString(type, kv.Key, value));
            written++;
        }
        w.WriteEndObject();
        w.WriteEndObject();
    }

    static void WriteTrack(Utf8JsonWriter w, MusicTrack t)
    {
        w.WriteStartObject();
        // The kind is written by name and read back with case-insensitive Enum.TryParse.
        w.WriteString("name", t.Name); w.WriteString("kind", t.Kind.ToString());
        w.WriteBoolean("muted", t.Muted); w.WriteBoolean("solo", t.Solo);
        w.WriteNumber("mixChannel", t.MixChannel); w.WriteNumber("volume", t.Volume); w.WriteNumber("pan", t.Pan);

        w.WritePropertyName("instrument"); WriteInstrument(w, t.Instrument);

        w.WriteStartArray("clips");
        foreach (var c in t.Clips)
        {
            w.WriteStartObject();
            w.WriteString("name", c.Name); w.WriteNumber("startTick", c.StartTick);
            w.WriteNumber("lengthTicks", c.LengthTicks); w.WriteBoolean("muted", c.Muted);
            w.WriteStartArray("notes");
            foreach (var n in c.Notes)
            {
                w.WriteStartObject();
                w.WriteNumber("key", n.Key); w.WriteNumber("start", n.StartTick); w.WriteNumber("len", n.LengthTicks);
                w.WriteNumber("vel", n.Velocity);
                // Pan is written only when it is nonzero; the reader defaults a missing pan to 0,
                // so the value still round-trips.
                if (n.Pan != 0f) w.WriteNumber("pan", n.Pan);
                w.WriteEndObject();
            }
            w.WriteEndArray(); w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteStartArray("automation");
        foreach (var a in t.Automation)
        {
            w.WriteStartObject();
            w.WriteString("target", a.Target.ToString()); w.WriteNumber("index", a.ChannelOrTrack);
            w.WriteNumber("effectIndex", a.EffectIndex); w.WriteString("param", a.ParamName);
            w.WriteStartArray("points");
            // Each automation point is a two-element array [tick, value], which ReadTrack expects.
            foreach (var p in a.Points) { w.WriteStartArray(); w.WriteNumberValue(p.Tick); w.WriteNumberValue(p.Value); w.WriteEndArray(); }
            w.WriteEndArray(); w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    static void WriteInstrument(Utf8JsonWriter w, InstrumentSettings ins)
    {
        w.WriteStartObject();
        w.WriteString("type", ins.Type);
        w.WriteStartArray("oscillators");
        foreach (var o in ins.Oscillators)
        {
            w.WriteStartObject(); w.WriteString("wave", o.Wave.ToString()); w.WriteNumber("detune", o.Detune);
            w.WriteNumber("mix", o.Mix); w.WriteNumber("phase", o.Phase); w.WriteNumber("pulseWidth", o.PulseWidth); w.WriteEndObject();
        }
        w.WriteEndArray();
        WriteAdsr(w, "amp", ins.Amp);
        // A filter object is written only when Filter is non-null; ReadInstrument sets Filter to
        // null when the key is missing, so having no filter round-trips.
        if (ins.Filter is { } f)
        {
            w.WriteStartObject("filter");
            w.WriteBoolean("enabled", f.Enabled); w.WriteString("type", f.Type.ToString());
            w.WriteNumber("cutoff", f.Cutoff); w.WriteNumber("q", f.Q); w.WriteNumber("envAmount", f.EnvAmount);
            WriteAdsr(w, "env", f.Env);
            w.WriteEndObject();
        }
        w.WriteNumber("voices", ins.Voices); w.WriteNumber("glide", ins.Glide);
        w.WriteNumber("gain", ins.Gain); w.WriteNumber("pan", ins.Pan);
        w.WriteString("sampleAsset", ins.SampleAsset); w.WriteNumber("rootKey", ins.RootKey);
        w.WriteBoolean("sampleLoop", ins.SampleLoop); w.WriteNumber("startFrame", ins.StartFrame);
        w.WriteNumber("endFrame", ins.EndFrame);
        w.WritePropertyName("sfx"); Lornera.Engine.Audio.Sfx.SfxParameterSerializer.Write(w, ins.Sfx);
        w.WriteEndObject();
    }

    static void WriteAdsr(Utf8JsonWriter w, string name, AdsrSettings a)
    {
        w.WriteStartObject(name);
        w.WriteNumber("attack", a.Attack); w.WriteNumber("decay", a.Decay);
        w.WriteNumber("sustain", a.Sustain); w.WriteNumber("release", a.Release);
        w.WriteEndObject();
    }

    /// <summary>Parse a song. Out-of-range or unknown values are replaced, and a list of
    /// human-readable warnings describes what was changed.</summary>
    public static Song Deserialize(string json) => Deserialize(json, out _);

    /// <summary>
    /// The span is copied to an array for JsonDocument.Parse. Warnings are gathered but discarded,
    /// and malformed JSON raises a JsonException from Parse.
    /// </summary>
    public static Song Deserialize(ReadOnlySpan<byte> utf8)
    {
        using var doc = JsonDocument.Parse(utf8.ToArray());
        var warnings = new List<string>();
        return Read(doc.RootElement, warnings);
    }

    public static Song Deserialize(string json, out List<string> warnings)
    {
        warnings = new List<string>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return Read(root, warnings);
    }

    /// <summary>
    /// Channels is cleared so that only channels from the file are kept. EnsureMaster then runs
    /// after the file's channels are added but before any track, and Normalize runs last on the
    /// finished song.
    /// </summary>
    static Song Read(JsonElement root, List<string> warn)
    {
        var song = new Song();
        song.Channels.Clear();
        song.Name = Str(root, "name", "Untitled");
        song.Bpm = Num(root, "bpm", 120);
        // Unlike the Num helper, these entries are read with GetInt32, so a non-integer entry
        // raises instead of falling back to 4/4.
        if (root.TryGetProperty("timeSig", out var ts) && ts.ValueKind == JsonValueKind.Array && ts.GetArrayLength() >= 2)
        { song.TimeSigNumerator = ts[0].GetInt32(); song.TimeSigDenominator = ts[1].GetInt32(); }
        song.MasterVolume = (float)Num(root, "masterVolume", 0.8);
        // Counts are read as doubles and cast, which truncates toward zero: 7.9 becomes 7.
        song.LengthBars = (int)Num(root, "lengthBars", 8);
        if (root.TryGetProperty("loop", out var loop) && loop.ValueKind == JsonValueKind.Object)
        {
            song.LoopEnabled = Bool(loop, "enabled", false);
            song.LoopStartBar = (int)Num(loop, "startBar", 0);
            // The default end is the LengthBars value read just above, so a loop object without
            // endBar runs to the end of the song. With no loop object at all, the loop fields keep
            // the Song's own values.
            song.LoopEndBar = (int)Num(loop, "endBar", song.LengthBars);
        }
        if (root.TryGetProperty("channels", out var chans) && chans.ValueKind == JsonValueKind.Array)
            foreach (var e in chans.EnumerateArray()) song.Channels.Add(ReadChannel(e, warn));
        song.EnsureMaster();
        if (root.TryGetProperty("tracks", out var tracks) && tracks.ValueKind == JsonValueKind.Array)
            foreach (var e in tracks.EnumerateArray()) song.Tracks.Add(ReadTrack(e, warn));
        song.Normalize();
        return song;
    }

    static MixChannel ReadChannel(JsonElement e, List<string> warn)
    {
        var ch = new MixChannel(Str(e, "name", "Channel"))
        {
            Volume = (float)Num(e, "volume", 1), Pan = (float)Num(e, "pan", 0),
            Muted = Bool(e, "muted", false), Solo = Bool(e, "solo", false),
        };
        if (e.TryGetProperty("effects", out var fx) && fx.ValueKind == JsonValueKind.Array)
            foreach (var f in fx.EnumerateArray()) ch.Effects.Add(ReadEffect(f, warn));
        if (e.TryGetProperty("sends", out var sends) && sends.ValueKind == JsonValueKind.Array)
            foreach (var s in sends.EnumerateArray())
                ch.Sends.Add(new Send((int)Num(s, "target", 0), (float)Num(s, "amount", 0)));
        return ch;
    }

    static EffectSettings ReadEffect(JsonElement e, List<string> warn)
    {
        // The type is matched case-insensitively, so "reverb" resolves to its declared spelling
        // without a warning. Any undeclared name becomes Reverb and is reported.
        var rawType = Str(e, "type", "Reverb");
        var type = CanonicalEffectType(rawType);
        if (!IsDeclaredEffectType(rawType)) warn.Add($"unknown effect '{rawType}', using Reverb");
        // Wet is read after the type is resolved, so its warnings name the canonical type.
        var effect = new EffectSettings { Type = type, Enabled = Bool(e, "enabled", true), Wet = ReadEffectWet(e, type, warn) };
        if (e.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object)
        {
            // kept counts only stored entries. Bad names and unsupported values are skipped
            // without using up the cap, and the warning fires only when a further entry exists
            // after 128 have been kept.
            int kept = 0;
            foreach (var kv in p.EnumerateObject())
            {
                if (kept == MaxEffectParameters)
                {
                    warn.Add($"effect '{type}' has more than {MaxEffectParameters} parameters; extras ignored");
                    break;
                }
                if (kv.Name.Length == 0 || kv.Name.Length > MaxEffectParameterNameLength)
                {
                    warn.Add($"effect '{type}' contains an invalid parameter name; entry ignored");
                    continue;
                }
                if (kv.Value.ValueKind == JsonValueKind.Number)
                {
                    // A number that TryGetDouble cannot read as a finite double is passed on as
                    // NaN, which BoundedEffectNumber turns into the spec default or 0. A finite
                    // value that changes, for example 1.5 clamped to 1 on a 0 to 1 spec, also adds
                    // a warning.
                    bool finite = kv.Value.TryGetDouble(out var raw) && double.IsFinite(raw);
                    double value = BoundedEffectNumber(type, kv.Name, finite ? raw : double.NaN);
                    if (!finite || value != raw)
                        warn.Add($"effect '{type}' parameter '{kv.Name}' was replaced with a bounded value");
                    effect.Params[kv.Name] = value;
                }
                else if (kv.Value.ValueKind == JsonValueKind.String)
                {
                    var raw = kv.Value.GetString() ?? "";
                    if (raw.Length > MaxEffectStringLength)
                    { raw = raw[..MaxEffectStringLength]; warn.Add($"effect '{type}' parameter '{kv.Name}' string was truncated"); }
                    var value = BoundedEffectString(type, kv.Name, raw);
                    if (!value.Equals(raw, StringComparison.Ordinal))
                        warn.Add($"effect '{type}' parameter '{kv.Name}' was replaced with '{value}'");
                    effect.StringParams[kv.Name] = value;
                }
                else if (kv.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    effect.Params[kv.Name] = kv.Value.GetBoolean() ? 1.0 : 0.0;
                else { warn.Add($"effect '{type}' parameter '{kv.Name}' has an unsupported value; entry ignored"); continue; }
                kept++;
            }
        }
        return effect;
    }

    static float ReadEffectWet(JsonElement effect, string type, List<string> warn)
    {
        // A missing wet silently means 1. A wet that is non-numeric or unreadable also becomes 1,
        // but with a warning. A value such as 1.2 is clamped to 1 and noted.
        if (!effect.TryGetProperty("wet", out var e)) return 1f;
        if (e.ValueKind != JsonValueKind.Number || !e.TryGetDouble(out var raw) || !double.IsFinite(raw))
        { warn.Add($"effect '{type}' wet value was replaced with 1"); return 1f; }
        var value = Math.Clamp(raw, 0d, 1d);
        if (value != raw) warn.Add($"effect '{type}' wet value was clamped");
        return (float)value;
    }

    /// <summary>Known effect names are mapped to their canonical spelling; unknown names fall
    /// back to Reverb.</summary>
    static string CanonicalEffectType(string type)
    {
        // The comparison ignores case and the first declared match wins, which gives back the
        // registry's spelling.
        foreach (var known in MusicFactory.EffectTypes)
            if (known.Equals(type, StringComparison.OrdinalIgnoreCase)) return known;
        return "Reverb";
    }

    /// <summary>
    /// Kept separate from CanonicalEffectType because that method also returns "Reverb" for unknown
    /// names; this lets ReadEffect tell a real Reverb from the fallback.
    /// </summary>
    static bool IsDeclaredEffectType(string type)
    {
        foreach (var known in MusicFactory.EffectTypes)
            if (known.Equals(type, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// With a known spec, a non-finite value becomes the default and is then clamped to Min..Max. A
    /// "bool" spec snaps the result, so 0.4 gives 0 and 0.5 gives 1. Without a spec a finite value
    /// passes through unchanged, and NaN or infinity becomes 0.
    /// </summary>
    static double BoundedEffectNumber(string type, string name, double value)
    {
        if (TryFindEffectParameter(type, name, out var spec))
        {
            if (!double.IsFinite(value)) value = spec.Default;
            value = Math.Clamp(value, spec.Min, spec.Max);
            if (spec.Kind == "bool") value = value >= 0.5 ? 1 : 0;
            return value;
        }
        return double.IsFinite(value) ? value : 0;
    }

    /// <summary>
    /// Only enum parameters with options are constrained. With options ["A","B"], "b" becomes "B"
    /// and "C" becomes "A", the first option. Any other parameter keeps its string as given.
    /// </summary>
    static string BoundedEffectString(string type, string name, string value)
    {
        if (!TryFindEffectParameter(type, name, out var spec) || spec.Kind != "enum" ||
            spec.Options is not { Length: > 0 })
            return value;
        foreach (var option in spec.Options)
            if (option.Equals(value, StringComparison.OrdinalIgnoreCase)) return option;
        return spec.Options[0];
    }

    static bool TryFindEffectParameter(string type, string name, out ParamSpec result)
    {
        // Parameter names are only an implementation convention. Respect the effect's declared
        // contract rather than applying one effect's control range to another effect's fields.
        var definition = CanonicalEffectType(type);
        // An undeclared type falls back to "Reverb" and fails this check, so its parameters get no
        // spec. That matters in the writer, where fx.Type is used as stored; ReadEffect has
        // already replaced an unknown type with its canonical name.
        if (!definition.Equals(type, StringComparison.OrdinalIgnoreCase))
        {
            result = default;
            return false;
        }
        foreach (var spec in MusicFactory.DescribeEffect(definition).Params)
        {
            // Spec names are matched ignoring case, and the first match is used.
            if (spec.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) { result = spec; return true; }
        }
        result = default;
        return false;
    }

    static MusicTrack ReadTrack(JsonElement e, List<string> warn)
    {
        var t = new MusicTrack
        {
            Name = Str(e, "name", "Track"), Muted = Bool(e, "muted", false), Solo = Bool(e, "solo", false),
            MixChannel = (int)Num(e, "mixChannel", 0), Volume = (float)Num(e, "volume", 1), Pan = (float)Num(e, "pan", 0),
        };
        // A kind that is missing or cannot be parsed leaves MusicTrack's default kind in place.
        if (e.TryGetProperty("kind", out var k) && Enum.TryParse<TrackKind>(k.GetString(), true, out var tk)) t.Kind = tk;
        // Without an "instrument" key the track keeps the instrument MusicTrack starts with.
        if (e.TryGetProperty("instrument", out var ins)) t.Instrument = ReadInstrument(ins, warn);

        if (e.TryGetProperty("clips", out var clips) && clips.ValueKind == JsonValueKind.Array)
            foreach (var ce in clips.EnumerateArray())
            {
                var clip = new MidiClip
                {
                    Name = Str(ce, "name", ""), StartTick = (int)Num(ce, "startTick", 0),
                    LengthTicks = (int)Num(ce, "lengthTicks", 192), Muted = Bool(ce, "muted", false),
                };
                if (ce.TryGetProperty("notes", out var notes) && notes.ValueKind == JsonValueKind.Array)
                    foreach (var ne in notes.EnumerateArray())
                    {
                        // A note missing fields defaults to key 60, length 48 (one beat) and
                        // velocity 0.8, and Clamp runs on every note before it is added.
                        var n = new Note((int)Num(ne, "key", 60), (int)Num(ne, "start", 0),
                            (int)Num(ne, "len", 48), (float)Num(ne, "vel", 0.8), pan: (float)Num(ne, "pan", 0));
                        n.Clamp();
                        clip.Notes.Add(n);
                    }
                t.Clips.Add(clip);
            }

        if (e.TryGetProperty("automation", out var autos) && autos.ValueKind == JsonValueKind.Array)
            foreach (var ae in autos.EnumerateArray())
            {
                var a = new AutomationClip
                {
                    ChannelOrTrack = (int)Num(ae, "index", 0), EffectIndex = (int)Num(ae, "effectIndex", 0), ParamName = Str(ae, "param", ""),
                };
                // A missing or unparsable target leaves the AutomationClip's default.
                if (ae.TryGetProperty("target", out var tg) && Enum.TryParse<AutoTarget>(tg.GetString(), true, out var at)) a.Target = at;
                if (ae.TryGetProperty("points", out var pts) && pts.ValueKind == JsonValueKind.Array)
                    foreach (var pe in pts.EnumerateArray())
                        if (pe.ValueKind == JsonValueKind.Array && pe.GetArrayLength() >= 2)
                            a.Points.Add(new AutoPoint(pe[0].GetInt32(), pe[1].GetSingle()));
                t.Automation.Add(a);
            }
        return t;
    }

    /// <summary>Parse a single instrument, discarding any warnings.</summary>
    public static InstrumentSettings ParseInstrument(JsonElement e) => ReadInstrument(e, new List<string>());

    static InstrumentSettings ReadInstrument(JsonElement e, List<string> warn)
    {
        var ins = new InstrumentSettings { Type = Str(e, "type", "PolySynth") };
        // The pattern compares exact strings, so "sampler" fails the check and becomes PolySynth
        // with a warning.
        if (ins.Type is not ("PolySynth" or "Sampler" or "Sfxr")) { warn.Add($"unknown instrument '{ins.Type}', using PolySynth"); ins.Type = "PolySynth"; }
        if (e.TryGetProperty("oscillators", out var oscs) && oscs.ValueKind == JsonValueKind.Array)
        {
            var list = new List<OscSettings>();
            foreach (var oe in oscs.EnumerateArray())
            {
                var o = new OscSettings { Detune = (float)Num(oe, "detune", 0), Mix = (float)Num(oe, "mix", 1), Phase = (float)Num(oe, "phase", 0), PulseWidth = (float)Num(oe, "pulseWidth", 0.5) };
                if (oe.TryGetProperty("wave", out var w) && Enum.TryParse<Wave>(w.GetString(), true, out var wv)) o.Wave = wv;
                list.Add(o);
            }
            while (list.Count < 3) list.Add(new OscSettings { Wave = Wave.Off });
            ins.Oscillators = list.ToArray();
        }
        ins.Amp = ReadAdsr(e, "amp", AdsrSettings.Default);
        if (e.TryGetProperty("filter", out var f) && f.ValueKind == JsonValueKind.Object)
        {
            // A filter object with missing fields gets these defaults: enabled, cutoff 8000, Q
            // 0.707, no envelope amount, and its own envelope fallback.
            var fs = new FilterSettings { Enabled = Bool(f, "enabled", true), Cutoff = (float)Num(f, "cutoff", 8000), Q = (float)Num(f, "q", 0.707), EnvAmount = (float)Num(f, "envAmount", 0), Env = ReadAdsr(f, "env", new AdsrSettings(0.01f, 0.2f, 0.4f, 0.2f)) };
            if (f.TryGetProperty("type", out var ft) && Enum.TryParse<BiquadKind>(ft.GetString(), true, out var fk)) fs.Type = fk;
            ins.Filter = fs;
        }
        else ins.Filter = null;
        ins.Voices = (int)Num(e, "voices", 16); ins.Glide = (float)Num(e, "glide", 0); ins.Gain = (float)Num(e, "gain", 0.8); ins.Pan = (float)Num(e, "pan", 0);
        ins.SampleAsset = Str(e, "sampleAsset", ""); ins.RootKey = (int)Num(e, "rootKey", 60); ins.SampleLoop = Bool(e, "sampleLoop", false);
        ins.StartFrame = (int)Num(e, "startFrame", 0); ins.EndFrame = (int)Num(e, "endFrame", 0);
        // A missing or non-object sfx block is replaced by a freshly created Pickup preset, so Sfx
        // is set in either case.
        ins.Sfx = e.TryGetProperty("sfx", out var sfx) && sfx.ValueKind == JsonValueKind.Object
            ? Lornera.Engine.Audio.Sfx.SfxParameterSerializer.Read(sfx, null, false)
            : Lornera.Engine.Audio.Sfx.SfxPresets.Create(Lornera.Engine.Audio.Sfx.SfxPreset.Pickup, 0);
        return ins;
    }

    static AdsrSettings ReadAdsr(JsonElement e, string name, AdsrSettings fallback)
    {
        // A missing envelope returns the whole fallback, and a missing field inside it takes only
        // that field's fallback value.
        if (!e.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Object) return fallback;
        return new AdsrSettings((float)Num(a, "attack", fallback.Attack), (float)Num(a, "decay", fallback.Decay),
            (float)Num(a, "sustain", fallback.Sustain), (float)Num(a, "release", fallback.Release));
    }

    /// <summary>
    /// The three helpers check the JSON kind before reading, so a value of another type falls back
    /// to the default; for example, "bpm": "140" gives 120.
    /// </summary>
    static string Str(JsonElement e, string k, string d) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? d : d;
    static double Num(JsonElement e, string k, double d) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : d;
    static bool Bool(JsonElement e, string k, bool d) => e.TryGetProperty(k, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) ? v.GetBoolean() : d;

    /// <summary>Check that a song actually contains audible content. Useful before export.</summary>
    public static List<string> Validate(Song song)
    {
        // Collects problems without throwing or changing the song; an empty list means every check
        // passed.
        var problems = new List<string>();
        if (song.Channels.Count == 0) problems.Add("song has no master channel");
        if (song.Tracks.Count == 0) problems.Add("song has no tracks");
        for (int i = 0; i < song.Tracks.Count; i++)
        {
            var t = song.Tracks[i];
            // Valid indices are 0 to Channels.Count - 1, so with three channels, index 3 is
            // reported.
            if (t.MixChannel < 0 || t.MixChannel >= song.Channels.Count) problems.Add($"track '{t.Name}' routes to missing channel {t.MixChannel}");
            // Notes are counted across every clip, muted clips included, so a track whose clips
            // are all muted still passes this check.
            int notes = 0; foreach (var c in t.Clips) notes += c.Notes.Count;
            if (notes == 0) problems.Add($"track '{t.Name}' has no notes");
            // The check uses the exact "Sampler" type string that ReadInstrument keeps.
            if (t.Instrument.Type == "Sampler" && string.IsNullOrEmpty(t.Instrument.SampleAsset))
                problems.Add($"sampler track '{t.Name}' has no sample assigned");
        }
        return problems;
    }
}
