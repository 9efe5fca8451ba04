/*
 * Holds a keyframe curve and maps any time to a value. The constructor keeps a sorted private copy
 * of the keys. Evaluate clamps to the end keys and binary-searches the span that covers the time.
 * It then blends that span's two values linearly, with a smoothstep weight, or by holding the
 * earlier value. Parse and Serialize convert to and from a text form. Serialize writes the mode in
 * lower case and floats with round-trip formatting, so Parse reads its output back to an equal
 * curve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Lornera.Engine.Core;

/// <summary>A single keyframe on a <see cref="ResponseCurve"/>.</summary>
public readonly struct CurveKey
{
    public readonly float Time, Value;
    public CurveKey(float time, float value) { Time = time; Value = value; }
}

/// <summary>
/// A sampled keyframe curve (animation channel, response curve, terrain hardness...).
/// Keys sorted by time; evaluation clamps outside the key range. Authoring string:
/// <c>"key,key,..."</c> with <c>"key"</c> = <c>time:value</c>,
/// optional leading <c>"smooth; "</c> / <c>"step; "</c> interpolation (default linear).
/// </summary>
public sealed class ResponseCurve
{
    /// <summary>
    /// Sorted ascending by Time and owned by this instance; no member writes to it after
    /// construction.
    /// </summary>
    private readonly CurveKey[] _keys;

    public CurveInterpolation Interpolation { get; }

    public ResponseCurve(CurveKey[] keys, CurveInterpolation interpolation = CurveInterpolation.Linear)
    {
        if (keys == null || keys.Length == 0) throw new ArgumentException("A curve needs at least one key.", nameof(keys));
        // Cloning means later edits to the caller's array cannot reorder or change this curve.
        // Array.Sort is not stable, so keys with equal times end up in an unspecified order.
        _keys = (CurveKey[])keys.Clone();
        Array.Sort(_keys, (a, b) => a.Time.CompareTo(b.Time));
        Interpolation = interpolation;
    }

    public int KeyCount => _keys.Length;

    /// <summary>
    /// Indexes the sorted order, not the order the keys were given in.
    /// </summary>
    public CurveKey KeyAt(int i) => _keys[i];

    /// <summary>
    /// A single key makes Evaluate return value for every time.
    /// </summary>
    public static ResponseCurve Constant(float value) => new(new[] { new CurveKey(0f, value) });

    public static ResponseCurve Linear(float t0, float v0, float t1, float v1) =>
        new(new[] { new CurveKey(t0, v0), new CurveKey(t1, v1) });

    public float Evaluate(float time)
    {
        // Handles the one-key case and every time at or before the first key.
        if (_keys.Length == 1 || time <= _keys[0].Time) return _keys[0].Value;
        if (time >= _keys[_keys.Length - 1].Time) return _keys[_keys.Length - 1].Value;

        // keys are sorted by Time; binary-search the covering span
        int lo = 0, hi = _keys.Length - 1;
        // Loop invariant: _keys[lo].Time <= time < _keys[hi].Time, ending with hi == lo + 1.
        // Example: keys (0,0), (1,10), (3,20) and time 2 give lo=0 and hi=2, then mid=1 sets lo=1,
        // so the span is (1,10)-(3,20).
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (_keys[mid].Time <= time) lo = mid;
            else hi = mid;
        }
        CurveKey a = _keys[lo], b = _keys[lo + 1];

        float span = b.Time - a.Time;
        // Continuing the example, t = (2-1)/2 = 0.5. Linear gives 15, Smooth weights by 0.25*(3-1)
        // = 0.5 and also gives 15, and Step gives 10. A zero-length span gives t = 0.
        float t = span <= 0f ? 0f : (time - a.Time) / span;
        return Interpolation switch
        {
            CurveInterpolation.Step => a.Value,
            CurveInterpolation.Smooth => a.Value + (b.Value - a.Value) * (t * t * (3f - 2f * t)),
            _ => a.Value + (b.Value - a.Value) * t,
        };
    }

    /// <summary>Parses the authoring string (empty/blank → constant 0). Keys that fail to parse are
    /// skipped; if none survive, falls back to constant 0.</summary>
    public static ResponseCurve Parse(string? text)
    {
        var keys = new List<CurveKey>();
        var interpolation = CurveInterpolation.Linear;

        if (!string.IsNullOrEmpty(text))
        {
            string s = text!;
            // Only the first ';' separates the mode. Text before it that is not "smooth" or "step"
            // selects Linear and is discarded.
            int semi = s.IndexOf(';');
            if (semi >= 0)
            {
                string mode = s.Substring(0, semi).Trim().ToLowerInvariant();
                if (string.Equals(mode, "smooth", StringComparison.OrdinalIgnoreCase)) interpolation = CurveInterpolation.Smooth;
                else if (string.Equals(mode, "step", StringComparison.OrdinalIgnoreCase)) interpolation = CurveInterpolation.Step;
                else interpolation = CurveInterpolation.Linear;
                s = s.Substring(semi + 1);
            }

            foreach (string part in s.Split(','))
            {
                string part1 = part.Trim();
                int colon = part1.IndexOf(':');
                // Skips entries that have no colon or nothing before it, such as "bad" or ":3".
                if (colon <= 0) continue;
                // Invariant culture makes "0.5" parse the same on every machine locale.
                if (float.TryParse(part1.Substring(0, colon).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float time) &&
                    float.TryParse(part1.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                {
                    keys.Add(new CurveKey(time, value));
                }
            }
        }

        // Together with skipped entries, "smooth; 0:0, bad, 1:2.5" yields a Smooth curve with two
        // keys. Text that yields none becomes the single key (0,0).
        if (keys.Count == 0) keys.Add(new CurveKey(0f, 0f));
        // Keys may appear in any order in the text, because the constructor sorts them.
        return new ResponseCurve(keys.ToArray(), interpolation);
    }

    public string Serialize()
    {
        var sb = new StringBuilder();
        // Linear is written with no prefix, matching Parse's default.
        if (Interpolation != CurveInterpolation.Linear) sb.Append(Interpolation.ToString().ToLowerInvariant()).Append("; ");
        for (int i = 0; i < _keys.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(_keys[i].Time.ToString("R", CultureInfo.InvariantCulture)).Append(':').Append(_keys[i].Value.ToString("R", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}
