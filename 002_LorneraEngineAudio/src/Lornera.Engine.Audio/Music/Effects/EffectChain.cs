using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lornera.Engine.Audio.Music.Effects;

/// <summary>An insert effect of a mix channel, working in place on interleaved stereo.</summary>
public interface IAudioEffect
{
    /// <summary>Takes the settings' parameters. Re-applying at the same rate keeps the effect's running state
    /// (delay lines, envelopes), so automation can call it every block.</summary>
    void Apply(EffectSettings settings, int sampleRate);

    void Process(Span<float> stereo, int frames);

    /// <summary>Silences tails and clears state, e.g. on seek or stop.</summary>
    void Reset();

    /// <summary>Song tempo, for tempo-synced effects.</summary>
    void SetBpm(double bpm) { }
}

/// <summary>A mix channel's ordered effects. Disabled effects are skipped; each one's
/// <see cref="EffectSettings.Wet"/> blends its output with its input.</summary>
public sealed class EffectChain
{
    private readonly List<Entry> _entries = new();
    private double _bpm = 120;
    private float[] _dry = Array.Empty<float>();

    public int Count => _entries.Count;

    public void Clear() => _entries.Clear();

    public void Add(IAudioEffect effect, EffectSettings settings)
    {
        ArgumentNullException.ThrowIfNull(effect);
        ArgumentNullException.ThrowIfNull(settings);
        effect.SetBpm(_bpm);
        _entries.Add(new Entry(effect, settings));
    }

    public void SetBpm(double bpm)
    {
        _bpm = double.IsFinite(bpm) && bpm > 0 ? bpm : 120;
        foreach (var e in _entries) e.Effect.SetBpm(_bpm);
    }

    public void Reset()
    {
        foreach (var e in _entries) e.Effect.Reset();
    }

    public void Process(Span<float> stereo, int frames, int sampleRate)
    {
        int n = Math.Min(frames * 2, stereo.Length);
        if (n <= 0) return;
        var block = stereo.Slice(0, n);
        foreach (var e in _entries)
        {
            if (!e.Settings.Enabled) continue;
            if (e.Rate != sampleRate)
            {
                e.Effect.Apply(e.Settings, sampleRate);
                e.Rate = sampleRate;
            }
            float wet = float.IsFinite(e.Settings.Wet) ? Math.Clamp(e.Settings.Wet, 0f, 1f) : 1f;
            if (wet <= 0f) continue;
            if (wet >= 1f) { e.Effect.Process(block, n / 2); continue; }
            if (_dry.Length < n) _dry = new float[n];
            block.CopyTo(_dry);
            e.Effect.Process(block, n / 2);
            for (int i = 0; i < n; i++) block[i] = _dry[i] + (block[i] - _dry[i]) * wet;
        }
    }

    /// <summary>Sets one parameter of the effect at <paramref name="index"/> and re-applies its settings.</summary>
    public void SetAutomatedParameter(int index, string name, float value, int sampleRate)
    {
        if ((uint)index >= (uint)_entries.Count || string.IsNullOrEmpty(name) || !float.IsFinite(value)) return;
        var e = _entries[index];
        e.Settings.Set(name, value);
        e.Effect.Apply(e.Settings, sampleRate);
        e.Rate = sampleRate;
    }

    private sealed class Entry
    {
        public readonly IAudioEffect Effect;
        public readonly EffectSettings Settings;
        public int Rate;

        public Entry(IAudioEffect effect, EffectSettings settings)
        {
            Effect = effect;
            Settings = settings;
        }
    }
}

/// <summary>Reads effect parameters against the ranges and defaults <see cref="MusicFactory.DescribeEffect"/> declares.</summary>
internal static class EffectParams
{
    private static readonly ConcurrentDictionary<string, ParamSpec[]> Specs = new();

    public static float Num(EffectSettings s, string type, string name)
    {
        var spec = Find(type, name);
        double v = s.GetD(name, spec.Default);
        return (float)Math.Clamp(double.IsFinite(v) ? v : spec.Default, spec.Min, spec.Max);
    }

    public static bool Flag(EffectSettings s, string type, string name) => Num(s, type, name) >= 0.5f;

    public static string Choice(EffectSettings s, string type, string name)
    {
        var spec = Find(type, name);
        var options = spec.Options ?? Array.Empty<string>();
        var fallback = options.Length > 0 ? options[(int)spec.Default] : "";
        var v = s.GetS(name, fallback);
        foreach (var o in options)
            if (o.Equals(v, StringComparison.OrdinalIgnoreCase)) return o;
        return fallback;
    }

    private static ParamSpec Find(string type, string name)
    {
        foreach (var spec in Specs.GetOrAdd(type, t => MusicFactory.DescribeEffect(t).Params))
            if (spec.Name == name) return spec;
        throw new ArgumentException($"Effect '{type}' declares no parameter '{name}'.", nameof(name));
    }
}
