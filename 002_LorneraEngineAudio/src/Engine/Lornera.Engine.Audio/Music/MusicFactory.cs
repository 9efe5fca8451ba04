/*
 * Maps instrument and effect type names to engine objects, descriptors and default settings, and
 * publishes the fixed name lists an editor can offer. The type strings from
 * InstrumentSettings.Type and EffectSettings.Type are matched by case-sensitive switch. Unknown
 * names fall back to PolySynth or Reverb in every method except DefaultInstrument, which throws.
 * DefaultEffect builds on DescribeEffect, so a parameter added to a descriptor is also pre-filled
 * in new effects. CreateEffect configures the effect it builds from the given settings before
 * returning it.
 */
using System;
using System.Collections.ObjectModel;
using Lornera.Engine.Audio.Music.Effects;
using Lornera.Engine.Audio.Music.Instruments;

namespace Lornera.Engine.Audio.Music;

public static class MusicFactory
{
    /// <summary>
    /// Read-only wrappers over fixed arrays, so callers can enumerate the names but cannot change
    /// the shared lists.
    /// </summary>
    public static ReadOnlyCollection<string> InstrumentTypes { get; } = Array.AsReadOnly(new[] { "PolySynth", "Sampler", "Sfxr" });
    public static ReadOnlyCollection<string> EffectTypes { get; } = Array.AsReadOnly(new[]
    {
        "Eq", "Filter", "Reverb", "Delay", "Distortion", "Compressor",
        "Chorus", "Flanger", "Phaser", "Bitcrush", "StereoWidth"
    });
    public static ReadOnlyCollection<string> Waves { get; } = Array.AsReadOnly(new[]
        { "Off", "Sine", "Triangle", "Saw", "Square", "Pulse", "Noise" });
    public static ReadOnlyCollection<string> FilterKinds { get; } = Array.AsReadOnly(new[]
        { "LowPass", "HighPass", "BandPass", "Notch", "Peaking", "LowShelf", "HighShelf" });
    /// <summary>
    /// The match is exact, so "sampler" or an empty Type gets a PolySynth rather than an error.
    /// </summary>
    public static IInstrument CreateInstrument(InstrumentSettings s) => s.Type switch
    {
        "Sampler" => new Sampler(s),
        "Sfxr" => new SfxrInstrument(s),
        _ => new PolySynth(s)
    };
    public static IAudioEffect CreateEffect(EffectSettings s, int sampleRate = 48000)
    {
        // Anything not listed, including "Reverb" itself and unknown names, builds a ReverbEffect.
        // This matches the "Reverb" default of EffectSettings.Type.
        IAudioEffect e = s.Type switch
        {
            "Eq" => new EqEffect(),
            "Filter" => new FilterEffect(),
            "Delay" => new DelayEffect(),
            "Distortion" => new DistortionEffect(),
            "Compressor" => new CompressorEffect(),
            "Chorus" => new ChorusEffect(),
            "Flanger" => new FlangerEffect(),
            "Phaser" => new PhaserEffect(),
            "Bitcrush" => new BitcrushEffect(),
            "StereoWidth" => new StereoWidthEffect(),
            _ => new ReverbEffect()
        };
        // The effect is configured once from the settings at the given sample rate, so a caller
        // that changes the settings later has to apply them again.
        e.Apply(s, sampleRate);
        return e;
    }
    // Describes an instrument type for the generic inspector.
    public static InstrumentDescriptor DescribeInstrument(string type) => type switch
    {
        "Sampler" => new InstrumentDescriptor("Sampler", "Plays a sample pitched from a root key; drums, one-shots, multisamples."),
        "Sfxr" => new InstrumentDescriptor("Sfxr", "Seeded procedural one-shot generator for pickups, lasers, explosions, hits, jumps, and blips."),
        _ => new InstrumentDescriptor("PolySynth", "3-oscillator subtractive synth with ADSR + resonant filter; leads, bass, pads, and (with a noise osc) drums."),
    };
    /// <summary>
    /// Unlike the other lookups here, this one has no fallback: an unlisted name, including null,
    /// throws InvalidOperationException.
    /// </summary>
    public static InstrumentSettings DefaultInstrument(string type) => type switch
    {
        "Sampler" => InstrumentSettings.DefaultSampler(),
        "Sfxr" => InstrumentSettings.DefaultSfxr(),
        "PolySynth" => InstrumentSettings.DefaultSynth(),
        _ => throw new InvalidOperationException("Unknown instrument '" + type + "'."),
    };
    /// <summary>
    /// Each descriptor lists the named parameters that DefaultEffect writes into a new
    /// EffectSettings. Names are later looked up case-insensitively in EffectSettings. The final
    /// arm also covers unknown names, so describing an unknown type yields the Reverb parameters.
    /// </summary>
    public static EffectDescriptor DescribeEffect(string type) => type switch
    {
        "Eq" => new EffectDescriptor("Eq", "3-band EQ (low shelf / mid peak / high shelf).",
            ParamSpec.Num("lowFreq", 20, 500, 120), ParamSpec.Num("lowGainDb", -24, 24, 0),
            ParamSpec.Num("midFreq", 200, 8000, 1000), ParamSpec.Num("midQ", 0.2, 8, 1),
            ParamSpec.Num("midGainDb", -24, 24, 0), ParamSpec.Num("highFreq", 2000, 18000, 8000),
            ParamSpec.Num("highGainDb", -24, 24, 0)),
        "Filter" => new EffectDescriptor("Filter", "Single resonant filter.",
            ParamSpec.Choice("type", FilterKinds, "LowPass"),
            ParamSpec.Num("cutoff", 20, 20000, 2000), ParamSpec.Num("q", 0.1, 12, 0.707)),
        "Delay" => new EffectDescriptor("Delay", "Stereo feedback echo; time in ms or tempo-synced beats.",
            ParamSpec.Num("timeMs", 1, 2000, 300), ParamSpec.Num("timeBeats", 0, 8, 0),
            ParamSpec.Num("feedback", 0, 0.95, 0.4), ParamSpec.Num("wet", 0, 1, 0.3),
            ParamSpec.Bool("pingPong", false)),
        "Distortion" => new EffectDescriptor("Distortion", "Waveshaper overdrive with a tone low-pass.",
            ParamSpec.Num("drive", 0.1, 20, 2), ParamSpec.Num("tone", 200, 20000, 12000),
            ParamSpec.Num("wet", 0, 1, 1), ParamSpec.Choice("mode", new[] { "tanh", "hardclip", "foldback" }, "tanh")),
        "Compressor" => new EffectDescriptor("Compressor", "Dynamics / limiter.",
            ParamSpec.Num("thresholdDb", -60, 0, -18), ParamSpec.Num("ratio", 1, 20, 4),
            ParamSpec.Num("attackMs", 0.1, 200, 10), ParamSpec.Num("releaseMs", 5, 1000, 100),
            ParamSpec.Num("makeupDb", 0, 24, 0), ParamSpec.Num("kneeDb", 0, 24, 6)),
        "Chorus" => new EffectDescriptor("Chorus", "Wide stereo chorus with a modulated fractional delay.",
            ParamSpec.Num("rateHz", 0.05, 10, 0.8), ParamSpec.Num("depthMs", 0, 20, 8),
            ParamSpec.Num("delayMs", 1, 40, 15), ParamSpec.Num("feedback", -0.95, 0.95, 0.1),
            ParamSpec.Num("stereoPhase", 0, 180, 90), ParamSpec.Num("wet", 0, 1, 0.5)),
        "Flanger" => new EffectDescriptor("Flanger", "Short modulated stereo delay with bipolar feedback.",
            ParamSpec.Num("rateHz", 0.05, 10, 0.25), ParamSpec.Num("depthMs", 0, 10, 1.25),
            ParamSpec.Num("delayMs", 0.1, 10, 1.5), ParamSpec.Num("feedback", -0.95, 0.95, 0.5),
            ParamSpec.Num("stereoPhase", 0, 180, 90), ParamSpec.Num("wet", 0, 1, 0.5)),
        "Phaser" => new EffectDescriptor("Phaser", "Swept multi-stage stereo all-pass phaser.",
            ParamSpec.Num("rateHz", 0.05, 10, 0.5), ParamSpec.Num("minFreq", 20, 5000, 300),
            ParamSpec.Num("maxFreq", 100, 16000, 1600), ParamSpec.Num("stages", 2, 12, 6),
            ParamSpec.Num("feedback", -0.95, 0.95, 0.2), ParamSpec.Num("stereoPhase", 0, 180, 90),
            ParamSpec.Num("wet", 0, 1, 0.5)),
        "Bitcrush" => new EffectDescriptor("Bitcrush", "Bit-depth reduction with linked stereo sample-and-hold.",
            ParamSpec.Num("bits", 1, 24, 8), ParamSpec.Num("downsample", 1, 64, 4),
            ParamSpec.Num("wet", 0, 1, 1)),
        "StereoWidth" => new EffectDescriptor("StereoWidth", "Mid/side stereo width; zero is mono and one is unchanged.",
            ParamSpec.Num("width", 0, 2, 1), ParamSpec.Num("wet", 0, 1, 1)),
        _ => new EffectDescriptor("Reverb", "Algorithmic reverb (room/hall).",
            ParamSpec.Num("roomSize", 0, 1, 0.84), ParamSpec.Num("damping", 0, 1, 0.5),
            ParamSpec.Num("wet", 0, 1, 0.3)),
    };
    // A fresh effect of [type] pre-filled with its declared defaults, so a new effect is audible/sensible.
    public static EffectSettings DefaultEffect(string type)
    {
        // The requested type is stored as given even when DescribeEffect falls back to Reverb, so
        // CreateEffect later sees the same name and also falls back to Reverb.
        var s = new EffectSettings { Type = type };
        // Choice parameters with a non-empty option list take their first option as the starting
        // value. All other parameters take the spec's Default. Set overwrites, so a repeated name
        // keeps its last value.
        foreach (var spec in DescribeEffect(type).Params)
            if (spec.Kind == "enum" && spec.Options is { Length: > 0 }) s.Set(spec.Name, spec.Options[0]);
            else s.Set(spec.Name, spec.Default);
        return s;
    }
}
