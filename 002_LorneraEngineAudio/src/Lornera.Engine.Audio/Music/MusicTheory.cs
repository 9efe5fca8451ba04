/*
 * Converts between MIDI-style key numbers, frequencies and note names, and turns a mode name plus
 * a roman-numeral symbol into chord offsets. NameToKey wraps TryParseKey with a fallback, and
 * KeyToName goes the other way using sharp spellings only. TryBuildRomanChord first resolves the
 * mode through TryGetMode, then reads the numeral and the quality suffix. It writes the
 * root-plus-quality offsets into a span the caller supplies. All scale and chord tables are static
 * arrays shared by every call.
 */
using System;
using System.Globalization;

namespace Lornera.Engine.Audio.Music;

/// <summary>Pitch math and mode/roman-numeral utilities.</summary>
public static class MusicTheory
{
    /// <summary>
    /// Equal temperament with key 69 at 440 Hz; key 81 gives 440 × 2^1 = 880. Because key is a
    /// double, fractional keys give pitches between semitones.
    /// </summary>
    public static double FrequencyOf(double key) => 440.0 * Math.Pow(2.0, (key - 69.0) / 12.0);

    private static readonly string[] SharpNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    public static string KeyToName(int key)
    {
        // Out-of-range keys are clamped rather than rejected, so -5 prints as "C-1" and 200 as
        // "G9".
        if (key < 0) key = 0;
        if (key > 127) key = 127;
        // Octave numbering puts key 60 in octave 4: 60/12 − 1 = 4 and 60 % 12 = 0, giving "C4".
        int octave = (key / 12) - 1;
        return SharpNames[key % 12] + octave.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Accepts "C4", "C#3", "Db2" or a raw "0..127" number.</summary>
    public static bool TryParseKey(string s, out int key)
    {
        // The out value is set to 60 before any check, so every failed parse still leaves 60 in
        // key.
        key = 60;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int asInt))
        {
            // A plain integer is clamped, so "200" succeeds as 127, while a note name outside
            // 0..127 fails instead.
            key = Math.Clamp(asInt, 0, 127);
            return true;
        }

        int i = 0;
        char letter = char.ToUpperInvariant(s[i]);
        int baseIndex = letter switch { 'C' => 0, 'D' => 2, 'E' => 4, 'F' => 5, 'G' => 7, 'A' => 9, 'B' => 11, _ => -1 };
        if (baseIndex < 0) return false;
        i++;
        // A run of accidentals adds up, so "C##4" raises the pitch by two and "Dbb4" lowers it by
        // two. Uppercase 'B' after the letter also counts as a flat. baseIndex may leave 0..11,
        // which moves the note into the next or previous octave.
        while (i < s.Length && (s[i] == '#' || s[i] == 'b' || s[i] == 'B' || s[i] == '♯' || s[i] == '♭'))
        {
            if (s[i] == '#' || s[i] == '♯') baseIndex++; else if (s[i] == 'b' || s[i] == 'B' || s[i] == '♭') baseIndex--;
            i++;
        }
        // The rest must be an integer octave, so "C#" with no octave fails and "C-1" parses.
        if (!int.TryParse(s.Substring(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out int octave))
            return false;
        // For "Db2", baseIndex is 1 and the octave is 2, so (2+1)*12+1 = 37. For "Cb4", baseIndex
        // is -1, so the result is 59.
        int result = ((octave + 1) * 12) + baseIndex;
        if (result < 0 || result > 127) return false;
        key = result;
        return true;
    }

    public static int NameToKey(string s, int fallback = 60) =>
        TryParseKey(s, out int k) ? k : fallback;

    // ---------- modes ----------

    private static readonly int[] Major = { 0, 2, 4, 5, 7, 9, 11 };
    /// <summary>
    /// Each mode lists the seven semitone offsets of its degrees from the tonic, ascending within
    /// one octave. TryBuildRomanChord indexes them by scale degree 0..6.
    /// </summary>
    private static readonly int[] Minor = { 0, 2, 3, 5, 7, 8, 10 };
    private static readonly int[] HarmonicMinor = { 0, 2, 3, 5, 7, 8, 11 };
    private static readonly int[] MelodicMinor = { 0, 2, 3, 5, 7, 9, 11 };
    private static readonly int[] Dorian = { 0, 2, 3, 5, 7, 9, 10 };
    private static readonly int[] Phrygian = { 0, 1, 3, 5, 7, 8, 10 };
    private static readonly int[] Lydian = { 0, 2, 4, 6, 7, 9, 11 };
    private static readonly int[] Mixolydian = { 0, 2, 4, 5, 7, 9, 10 };
    private static readonly int[] Locrian = { 0, 1, 3, 5, 6, 8, 10 };

    /// <summary>
    /// These are the primary names only; TryGetMode also accepts "ionian", "aeolian" and the spaced
    /// forms of the two minor variants.
    /// </summary>
    private static readonly string[] ModeNameValues =
        { "major", "minor", "harmonicMinor", "melodicMinor", "dorian", "phrygian", "lydian", "mixolydian", "locrian" };

    public static ReadOnlySpan<string> ModeNames => ModeNameValues;

    /// <summary>
    /// Names match ordinally and ignore case. A null name equals none of the strings and ends in
    /// the false branch.
    /// </summary>
    public static bool TryGetMode(string name, out ReadOnlyMemory<int> semitones)
    {
        if (string.Equals(name, "major", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "ionian", StringComparison.OrdinalIgnoreCase))
            semitones = Major;
        else if (string.Equals(name, "minor", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "aeolian", StringComparison.OrdinalIgnoreCase))
            semitones = Minor;
        else if (string.Equals(name, "harmonicMinor", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "harmonic minor", StringComparison.OrdinalIgnoreCase))
            semitones = HarmonicMinor;
        else if (string.Equals(name, "melodicMinor", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "melodic minor", StringComparison.OrdinalIgnoreCase))
            semitones = MelodicMinor;
        else if (string.Equals(name, "dorian", StringComparison.OrdinalIgnoreCase))
            semitones = Dorian;
        else if (string.Equals(name, "phrygian", StringComparison.OrdinalIgnoreCase))
            semitones = Phrygian;
        else if (string.Equals(name, "lydian", StringComparison.OrdinalIgnoreCase))
            semitones = Lydian;
        else if (string.Equals(name, "mixolydian", StringComparison.OrdinalIgnoreCase))
            semitones = Mixolydian;
        else if (string.Equals(name, "locrian", StringComparison.OrdinalIgnoreCase))
            semitones = Locrian;
        else
        {
            semitones = default;
            return false;
        }
        return true;
    }

    // ---------- roman-numeral chords ----------

    private static readonly int[] MajorTriad = { 0, 4, 7 };
    private static readonly int[] MinorTriad = { 0, 3, 7 };
    private static readonly int[] DiminishedTriad = { 0, 3, 6 };
    private static readonly int[] AugmentedTriad = { 0, 4, 8 };
    private static readonly int[] Sus2Triad = { 0, 2, 7 };
    private static readonly int[] Sus4Triad = { 0, 5, 7 };
    private static readonly int[] DominantSeventh = { 0, 4, 7, 10 };
    private static readonly int[] MajorSeventh = { 0, 4, 7, 11 };
    private static readonly int[] MinorSeventh = { 0, 3, 7, 10 };
    private static readonly int[] DiminishedSeventh = { 0, 3, 6, 9 };
    private static readonly int[] HalfDiminishedSeventh = { 0, 3, 6, 10 };

    /// <summary>Supports "I" "ii" "III" "IV" "V" "VI" "VII" plus quality suffixes
    /// (""/"dim"/"aug"/"sus2"/"sus4"/"7"/"maj7"/"dim7"/"m7b5").</summary>
    public static bool TryBuildRomanChord(string mode, string symbol, Span<int> semitoneOffsets, out int count)
    {
        count = 0;
        if (!TryGetMode(mode, out var modeSet) || string.IsNullOrWhiteSpace(symbol)) return false;

        string trimmed = symbol.Trim();
        int numeralEnd = 0;
        while (numeralEnd < trimmed.Length && (trimmed[numeralEnd] is 'I' or 'V' or 'i' or 'v')) numeralEnd++;
        if (numeralEnd == 0) return false;
        string numeral = trimmed.Substring(0, numeralEnd);
        int scaleDegree = numeral.ToUpperInvariant() switch
        {
            "I" => 0, "II" => 1, "III" => 2, "IV" => 3, "V" => 4, "VI" => 5, "VII" => 6, _ => -1
        };
        if (scaleDegree < 0) return false;
        bool upperCase = true, lowerCase = true;
        foreach (char c in numeral) { upperCase &= char.IsUpper(c); lowerCase &= char.IsLower(c); }
        // Mixed case such as "Iv" is rejected. Case chooses major or minor only for the empty
        // suffix and for "7".
        if (!upperCase && !lowerCase) return false;

        string suffix = trimmed.Substring(numeralEnd);
        ReadOnlySpan<int> quality;
        if (suffix.Length == 0) quality = upperCase ? MajorTriad : MinorTriad;
        else if (suffix.Equals("dim", StringComparison.OrdinalIgnoreCase) || suffix == "°" || suffix == "o") quality = DiminishedTriad;
        else if (suffix.Equals("aug", StringComparison.OrdinalIgnoreCase) || suffix == "+") quality = AugmentedTriad;
        else if (suffix.Equals("sus2", StringComparison.OrdinalIgnoreCase)) quality = Sus2Triad;
        else if (suffix.Equals("sus4", StringComparison.OrdinalIgnoreCase)) quality = Sus4Triad;
        else if (suffix == "7") quality = upperCase ? DominantSeventh : MinorSeventh;
        else if (suffix.Equals("maj7", StringComparison.OrdinalIgnoreCase)) quality = MajorSeventh;
        else if (suffix.Equals("dim7", StringComparison.OrdinalIgnoreCase) || suffix == "°7" || suffix == "o7") quality = DiminishedSeventh;
        else if (suffix.Equals("m7b5", StringComparison.OrdinalIgnoreCase) || suffix == "ø7") quality = HalfDiminishedSeventh;
        else return false;

        // Nothing is written when the span is too short: three slots are needed for triads and
        // four for sevenths.
        if (semitoneOffsets.Length < quality.Length) return false;
        // Offsets are measured from the mode's tonic and use fixed chord intervals rather than
        // notes taken from the mode. "V7" in major has its root at 7 and gives 7, 11, 14, 17, so
        // values can exceed 11.
        int rootSemitone = modeSet.Span[scaleDegree];
        for (int k = 0; k < quality.Length; k++) semitoneOffsets[k] = rootSemitone + quality[k];
        count = quality.Length;
        return true;
    }
}
