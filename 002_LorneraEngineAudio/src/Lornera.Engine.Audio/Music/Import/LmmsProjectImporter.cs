/*
 * Turns LMMS project bytes into a Song. Decompress returns the XML text, either as it is or by
 * inflating a zlib stream that follows a 4-byte prefix. Import then reads tempo, time signature
 * and master volume from the head element and hands each track element to ImportTrack. ImportTrack
 * keeps only type-0 tracks, turns each pattern that has notes into a MidiClip, and picks a preset
 * through MapInstrument and MapWave. Every numeric read goes through Num, which takes an attribute
 * or a child element's value attribute, and falls back to a default when neither parses.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Lornera.Engine.Audio.Music;

namespace Lornera.Engine.Audio.Music.Import;

/// <summary>
/// Reads LMMS project files: uncompressed XML (<c>.lmms</c>, <c>.mmp</c>) and zlib-compressed projects
/// (<c>.mmpz</c>, 4-byte uncompressed size + zlib stream). Supports tempo, time signature, instrument tracks, one
/// MIDI-style clip per pattern, and a few built-in instruments mapped to synth/sampler presets.
/// Other plugins fall back to the default synth preset.
/// </summary>
public static class LmmsProjectImporter
{
    public static bool IsLmms(ReadOnlySpan<byte> data)
    {
        // This is only a quick check. It skips leading whitespace and UTF-8 byte-order-mark bytes
        // and accepts a '<'; failing that, it accepts a zlib header byte at offset 4 as a
        // compressed project. Input under five bytes is never accepted.
        if (data.Length < 5) return false;
        int i = 0;
        while (i < data.Length && (data[i] == ' ' || data[i] == '\n' || data[i] == '\r' || data[i] == '\t' || data[i] == 0xEF || data[i] == 0xBB || data[i] == 0xBF)) i++;
        if (i < data.Length && data[i] == '<') return true;
        // .mmpz: zlib header after a 4-byte length
        return data.Length > 6 && data[4] == 0x78;
    }

    public static Song ImportFile(string path) => Import(File.ReadAllBytes(path));

    public static Song Import(ReadOnlySpan<byte> data)
    {
        string xmlText = Decompress(data);
        var doc = XDocument.Parse(xmlText);
        var root = doc.Root ?? throw new InvalidOperationException("empty LMMS project");
        // The head element may sit directly under the root or deeper. When the root has no song
        // element, the root itself is searched for the track container.
        var head = root.Element("head") ?? root.Descendants("head").FirstOrDefault();
        var song = root.Element("song") ?? root;

        var s = new Song { Name = "Imported", Bpm = 140 };
        s.Channels.Clear();
        s.EnsureMaster();
        if (head != null)
        {
            s.Bpm = Num(head, "bpm", 140);
            s.TimeSigNumerator = (int)Num(head, "timesig_numerator", 4);
            s.TimeSigDenominator = (int)Num(head, "timesig_denominator", 4);
            // mastervol is read as a percentage: 100 gives 1.0, 150 gives 1.5, and anything above
            // 200 is held at 2.
            s.MasterVolume = (float)Math.Clamp(Num(head, "mastervol", 100) / 100.0, 0, 2);
        }

        var trackContainer = song.Descendants("trackcontainer").FirstOrDefault();
        if (trackContainer != null)
            foreach (var trackEl in trackContainer.Elements("track")) ImportTrack(trackEl, s);
        if (s.Tracks.Count == 0) s.Tracks.Add(new MusicTrack { Name = "Lead" });

        // This is a ceiling division of the song's ticks by ticks per bar, with a floor of four
        // bars; 700 ticks at 192 per bar gives (700 + 191) / 192 = 4. Math.Max(1, ...) keeps a
        // zero bar length from dividing by zero.
        s.LengthBars = Math.Max(4, (s.LengthTicks + s.TimingAt(48000).TicksPerBar - 1) / Math.Max(1, s.TimingAt(48000).TicksPerBar));
        s.Normalize();
        return s;
    }

    private static void ImportTrack(XElement track, Song s)
    {
        int type = (int)Num(track, "type", 0);
        if (type != 0) return; // only instrument tracks are imported

        // Any parsed muted value of 0.5 or more counts as muted.
        var t = new MusicTrack { Name = Str(track, "name", "Track"), Muted = Num(track, "muted", 0) >= 0.5 };

        // Instrument record: <instrumenttrack vol=".." pan=".."><instrument name="..">…</instrument></instrumenttrack>
        var inst = track.Element("instrumenttrack");
        if (inst != null)
        {
            t.Volume = (float)Math.Clamp(Num(inst, "vol", 100) / 100.0, 0, 2);
            // Pan is read as a percentage, so -50 becomes -0.5 and values beyond ±100 are clamped
            // to the ends.
            t.Pan = (float)Math.Clamp(Num(inst, "pan", 0) / 100.0, -1, 1);
            t.Instrument = MapInstrument(inst.Element("instrument"));
        }

        foreach (var patternEl in track.Elements("pattern"))
        {
            var clip = new MidiClip { Name = Str(patternEl, "name", ""), StartTick = (int)Num(patternEl, "pos", 0) };
            int maxEnd = 0;
            foreach (var noteEl in patternEl.Elements("note"))
            {
                int key = (int)Num(noteEl, "key", 60);
                int pos = (int)Num(noteEl, "pos", 0);
                int len = (int)Num(noteEl, "len", 48);
                double vol = Num(noteEl, "vol", 100);
                double pan = Num(noteEl, "pan", 0);
                // Zero or negative lengths fall back to 48 ticks, so every note has a duration.
                if (len <= 0) len = 48;
                // Velocity is vol/127 clamped to 0.05..1, so the default 100 gives about 0.79 and
                // a vol of 0 still sounds at 0.05. Note pan is a percentage like the track pan.
                var n = new Note(key, pos, len, (float)Math.Clamp(vol / 127.0, 0.05, 1), (float)Math.Clamp(pan / 100.0, -1, 1));
                n.Clamp(); clip.Notes.Add(n);
                int end = pos + len;
                if (end > maxEnd) maxEnd = end;
            }
            int declaredLen = (int)Num(patternEl, "len", 0); // TCO length in ticks
            // The clip spans the larger of the declared length and the last note end, and is never
            // shorter than 48 ticks; notes ending at 96 in a pattern declared 192 long give 192.
            // Patterns with no notes are dropped on the next line.
            clip.LengthTicks = Math.Max(Math.Max(declaredLen, maxEnd), 48);
            if (clip.Notes.Count > 0) t.Clips.Add(clip);
        }
        s.Tracks.Add(t);
    }

    static InstrumentSettings MapInstrument(XElement? i)
    {
        if (i == null) return InstrumentSettings.DefaultSynth();
        var name = Str(i, "name", "").ToLowerInvariant();

        if (name == "tripleoscillator")
        {
            var o = i.Element("tripleoscillator");
            var set = InstrumentSettings.DefaultSynth();
            if (o != null)
                for (int k = 0; k < 3; k++)
                {
                    // The wave number comes from wavetype{k}, then from wave{k}. When both are
                    // absent, the first oscillator defaults to 2 (saw) and the others to -1, which
                    // MapWave turns into Off.
                    int wave = (int)Num(o, $"wavetype{k}", (int)Num(o, $"wave{k}", k == 0 ? 2 : -1));
                    // By default only the first oscillator is audible: vol 33 becomes mix 0.33.
                    // Coarse is passed as Detune, which PolySynth reads as semitones.
                    double vol = Num(o, $"vol{k}", k == 0 ? 33 : 0);
                    double coarse = Num(o, $"coarse{k}", 0);
                    set.Oscillators[k] = new OscSettings { Wave = MapWave(wave), Mix = (float)Math.Clamp(vol / 100.0, 0, 1), Detune = (float)coarse };
                }
            return set;
        }

        if (name is "audiofileprocessor" or "sf2player" or "patman")
        {
            var set = InstrumentSettings.DefaultSampler();
            // For sample-based plugins the sample path is the src attribute of the instrument's
            // first child element, or empty when there is none.
            var afp = i.Elements().FirstOrDefault();
            set.SampleAsset = afp != null ? Str(afp, "src", "") : "";
            return set;
        }

        // Unknown plugins → a sensible synth so the song still plays something.
        return InstrumentSettings.DefaultSynth();
    }

    /// <summary>
    /// Numbers other than 0–3 and 6, including -1, map to Off, so unrecognised shapes are silent.
    /// </summary>
    private static Wave MapWave(int w) => w switch
    {
        0 => Wave.Sine,
        1 => Wave.Triangle,
        2 => Wave.Saw,
        3 => Wave.Square,
        6 => Wave.Noise,
        _ => Wave.Off,
    };

    private static string Decompress(ReadOnlySpan<byte> data)
    {
        // XML input is decoded as UTF-8 unchanged; anything else is treated as the compressed
        // form.
        if (IsXml(data)) return Encoding.UTF8.GetString(data.ToArray());
        // .mmpz: u32 uncompressed size + zlib
        var arr = data.ToArray();
        // The first four bytes hold a size that is not read. Inflation runs over the remaining
        // bytes and the output stream grows as needed.
        using var ms = new MemoryStream(arr, 4, arr.Length - 4);
        using var inflate = new ZLibStream(ms, CompressionMode.Decompress);
        using var outMs = new MemoryStream();
        inflate.CopyTo(outMs);
        return Encoding.UTF8.GetString(outMs.ToArray());
    }

    private static bool IsXml(ReadOnlySpan<byte> data)
    {
        int i = 0;
        while (i < data.Length && (data[i] == ' ' || data[i] == '\n' || data[i] == '\r' || data[i] == '\t' || data[i] == 0xEF || data[i] == 0xBB || data[i] == 0xBF)) i++;
        return i < data.Length && data[i] == '<';
    }

    private static double Num(XElement e, string attr, double fallback)
    {
        var a = e.Attribute(attr);
        // The invariant culture makes "140.5" parse the same under any locale. An attribute that
        // fails to parse falls through to the child-element form.
        if (a != null && double.TryParse(a.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return v;
        var child = e.Element(attr);
        if (child != null)
        {
            var av = child.Attribute("value");
            if (av != null && double.TryParse(av.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out var v2)) return v2;
        }
        return fallback;
    }

    /// <summary>
    /// Unlike Num, this reads only attributes.
    /// </summary>
    private static string Str(XElement e, string attr, string fallback) => e.Attribute(attr)?.Value ?? fallback;
}
