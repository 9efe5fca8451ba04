/*
 * Holds one sfxr-style sound effect as plain fields and builds such sets from a preset and a seed.
 * `Normalized` copies the set and pulls each field into its range. `SfxPresets.Create` seeds a
 * SplitMix64 generator from the seed and the preset, draws values in a fixed order in that
 * preset's branch, then returns the normalized copy. `Name` and `Parse` convert between preset
 * values and the lowercase names in the `Names` table by index. Reordering or adding a draw in a
 * branch changes every later value for the same seed, so saved (preset, seed) pairs would then
 * give different sounds.
 */
namespace Lornera.Engine.Audio.Sfx;

/// <summary>Oscillator shapes of <see cref="SfxSynth"/>, in sfxr's order.</summary>
public enum SfxWave
{
    Square,
    Saw,
    Sine,
    Noise,
    Triangle,
    /// <summary>
    /// An alias with the same value as Saw, so `Enum.IsDefined` accepts it and casting 1 yields
    /// Saw.
    /// </summary>
    Sawtooth = Saw,
}

/// <summary>The sfxr generator families; <see cref="Custom"/> marks a hand-made parameter set.</summary>
public enum SfxPreset
{
    /// <summary>
    /// Value 0, so it is the default of the `Preset` field and the name `Name` falls back to.
    /// </summary>
    Custom,
    Pickup,
    Laser,
    Explosion,
    Powerup,
    Hit,
    Jump,
    Blip,
}

/// <summary>
/// One retro sound effect, in sfxr's parameter space: each value is normalized (0..1, or -1..1 for the
/// signed sweeps) and <see cref="SfxSynth"/> maps it onto envelope lengths, pitch, filters and effects.
/// </summary>
public sealed class SfxParameters
{
    public SfxPreset Preset;
    public long Seed;
    public SfxWave Wave = SfxWave.Square;
    public float Gain = 1f;
    public float Attack;
    public float Sustain = 0.3f;
    public float SustainPunch;
    public float Decay = 0.4f;
    public float StartFrequency = 0.3f;
    public float MinimumFrequency;
    public float Slide;
    public float DeltaSlide;
    public float VibratoDepth;
    public float VibratoSpeed;
    public float ChangeAmount;
    public float ChangeSpeed;
    public float SquareDuty;
    public float DutySweep;
    public float RepeatSpeed;
    public float PhaserOffset;
    public float PhaserSweep;
    public float LowPassCutoff = 1f;
    public float LowPassSweep;
    public float LowPassResonance;
    public float HighPassCutoff;
    public float HighPassSweep;

    /// <summary>
    /// Every field is an enum, a long or a float, so the memberwise copy shares nothing with the
    /// original.
    /// </summary>
    public SfxParameters Clone() => (SfxParameters)MemberwiseClone();

    /// <summary>A copy with every value inside its range (non-finite values take the default).</summary>
    public SfxParameters Normalized()
    {
        // A fresh instance supplies each field's initializer value as the fallback for non-finite
        // input.
        var d = new SfxParameters();
        var p = Clone();
        // Rejects integers cast outside the declared values, such as (SfxWave)7, which would
        // otherwise reach the synth.
        if (!Enum.IsDefined(p.Wave)) p.Wave = d.Wave;
        if (!Enum.IsDefined(p.Preset)) p.Preset = d.Preset;
        // Matches `Create`, which also turns negative seeds into 0.
        if (p.Seed < 0) p.Seed = 0;
        // Gain alone may exceed 1, up to 2.
        p.Gain = Fit(p.Gain, d.Gain, 0, 2);
        p.Attack = Fit(p.Attack, d.Attack, 0, 1);
        p.Sustain = Fit(p.Sustain, d.Sustain, 0, 1);
        p.SustainPunch = Fit(p.SustainPunch, d.SustainPunch, 0, 1);
        p.Decay = Fit(p.Decay, d.Decay, 0, 1);
        p.StartFrequency = Fit(p.StartFrequency, d.StartFrequency, 0, 1);
        p.MinimumFrequency = Fit(p.MinimumFrequency, d.MinimumFrequency, 0, 1);
        p.Slide = Fit(p.Slide, d.Slide, -1, 1);
        p.DeltaSlide = Fit(p.DeltaSlide, d.DeltaSlide, -1, 1);
        p.VibratoDepth = Fit(p.VibratoDepth, d.VibratoDepth, 0, 1);
        p.VibratoSpeed = Fit(p.VibratoSpeed, d.VibratoSpeed, 0, 1);
        p.ChangeAmount = Fit(p.ChangeAmount, d.ChangeAmount, -1, 1);
        p.ChangeSpeed = Fit(p.ChangeSpeed, d.ChangeSpeed, 0, 1);
        p.SquareDuty = Fit(p.SquareDuty, d.SquareDuty, 0, 1);
        p.DutySweep = Fit(p.DutySweep, d.DutySweep, -1, 1);
        p.RepeatSpeed = Fit(p.RepeatSpeed, d.RepeatSpeed, 0, 1);
        p.PhaserOffset = Fit(p.PhaserOffset, d.PhaserOffset, -1, 1);
        p.PhaserSweep = Fit(p.PhaserSweep, d.PhaserSweep, -1, 1);
        p.LowPassCutoff = Fit(p.LowPassCutoff, d.LowPassCutoff, 0, 1);
        p.LowPassSweep = Fit(p.LowPassSweep, d.LowPassSweep, -1, 1);
        p.LowPassResonance = Fit(p.LowPassResonance, d.LowPassResonance, 0, 1);
        p.HighPassCutoff = Fit(p.HighPassCutoff, d.HighPassCutoff, 0, 1);
        p.HighPassSweep = Fit(p.HighPassSweep, d.HighPassSweep, -1, 1);
        return p;
    }

    /// <summary>
    /// A NaN or infinite value takes the fallback rather than being clamped; for example Fit(NaN,
    /// 0.4, 0, 1) gives 0.4 and Fit(1.5, 0.4, 0, 1) gives 1.
    /// </summary>
    private static float Fit(float value, float fallback, float min, float max)
        => float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}

/// <summary>sfxr's randomized generators, driven by a seed so the same (preset, seed) always gives the same sound.</summary>
public static class SfxPresets
{
    /// <summary>
    /// The order must match the `SfxPreset` values, since `Name` indexes by the value and `Parse`
    /// casts the found index back.
    /// </summary>
    private static readonly string[] Names = { "custom", "pickup", "laser", "explosion", "powerup", "hit", "jump", "blip" };

    /// <summary>
    /// The uint cast makes negative values huge, so one comparison rejects both ends and any
    /// out-of-range value reads as "custom".
    /// </summary>
    public static string Name(SfxPreset preset)
        => (uint)preset < (uint)Names.Length ? Names[(int)preset] : Names[0];

    /// <summary>Parses a preset name (case-insensitive); an unknown name is an error.</summary>
    public static SfxPreset Parse(string? name)
    {
        // The input is trimmed, so " Laser " parses; a null name matches nothing and reaches the
        // throw.
        for (int i = 0; i < Names.Length; i++)
            if (string.Equals(Names[i], name?.Trim(), StringComparison.OrdinalIgnoreCase)) return (SfxPreset)i;
        throw new InvalidOperationException($"Unknown SFX preset '{name}'.");
    }

    public static SfxParameters Create(SfxPreset preset, long seed)
    {
        // Also stores the clamped seed in the result, so the set records what produced it.
        var p = new SfxParameters { Preset = preset, Seed = seed < 0 ? 0 : seed };
        // The preset goes into the top byte, so the same seed gives different streams per preset;
        // Laser (2) with seed 5 starts from 0x0200000000000005.
        var r = new Rng((ulong)p.Seed ^ ((ulong)preset << 56));
        // Custom has no case and keeps the field defaults apart from Preset and Seed.
        switch (preset)
        {
            case SfxPreset.Pickup:
                p.StartFrequency = 0.4f + r.F(0.5f);
                p.Attack = 0f; p.Sustain = r.F(0.1f); p.Decay = 0.1f + r.F(0.4f); p.SustainPunch = 0.3f + r.F(0.3f);
                if (r.I(1) == 1) { p.ChangeSpeed = 0.5f + r.F(0.2f); p.ChangeAmount = 0.2f + r.F(0.4f); }
                break;
            case SfxPreset.Laser:
                // I(2) gives 0 to 2, which is Square, Saw or Sine.
                p.Wave = (SfxWave)r.I(2);
                // A Sine draw is re-rolled half the time to Square or Saw, making Sine rarer.
                if (p.Wave == SfxWave.Sine && r.I(1) == 1) p.Wave = (SfxWave)r.I(1);
                p.StartFrequency = 0.5f + r.F(0.5f);
                // The floor keeps the slide target at 0.2 or above.
                p.MinimumFrequency = Math.Max(0.2f, p.StartFrequency - 0.2f - r.F(0.6f));
                p.Slide = -0.15f - r.F(0.2f);
                // Taken about one time in three, replacing all three pitch values drawn above.
                if (r.I(2) == 0) { p.StartFrequency = 0.3f + r.F(0.6f); p.MinimumFrequency = r.F(0.1f); p.Slide = -0.35f - r.F(0.3f); }
                if (r.I(1) == 1) { p.SquareDuty = r.F(0.5f); p.DutySweep = r.F(0.2f); }
                else { p.SquareDuty = 0.4f + r.F(0.5f); p.DutySweep = -r.F(0.7f); }
                p.Attack = 0f; p.Sustain = 0.1f + r.F(0.2f); p.Decay = r.F(0.4f);
                if (r.I(1) == 1) p.SustainPunch = r.F(0.3f);
                if (r.I(2) == 0) { p.PhaserOffset = r.F(0.2f); p.PhaserSweep = -r.F(0.2f); }
                if (r.I(1) == 1) p.HighPassCutoff = r.F(0.3f);
                break;
            case SfxPreset.Explosion:
                p.Wave = SfxWave.Noise;
                if (r.I(1) == 1) { p.StartFrequency = 0.1f + r.F(0.4f); p.Slide = -0.1f + r.F(0.4f); }
                else { p.StartFrequency = 0.2f + r.F(0.7f); p.Slide = -0.2f - r.F(0.2f); }
                // Squaring pulls the pitch down, for example 0.5 becomes 0.25.
                p.StartFrequency *= p.StartFrequency;
                if (r.I(4) == 0) p.Slide = 0f;
                if (r.I(2) == 0) p.RepeatSpeed = 0.3f + r.F(0.5f);
                p.Attack = 0f; p.Sustain = 0.1f + r.F(0.3f); p.Decay = r.F(0.5f);
                // Note this tests for 0, where the other coin flips test for 1; both are even
                // odds.
                if (r.I(1) == 0) { p.PhaserOffset = -0.3f + r.F(0.9f); p.PhaserSweep = -r.F(0.3f); }
                p.SustainPunch = 0.2f + r.F(0.6f);
                if (r.I(1) == 1) { p.VibratoDepth = r.F(0.7f); p.VibratoSpeed = r.F(0.6f); }
                // ChangeAmount lands in (-0.8, 0.8], so the step can go either way.
                if (r.I(2) == 0) { p.ChangeSpeed = 0.6f + r.F(0.3f); p.ChangeAmount = 0.8f - r.F(1.6f); }
                break;
            case SfxPreset.Powerup:
                if (r.I(1) == 1) p.Wave = SfxWave.Saw; else p.SquareDuty = r.F(0.6f);
                p.StartFrequency = 0.2f + r.F(0.3f);
                if (r.I(1) == 1) { p.Slide = 0.1f + r.F(0.4f); p.RepeatSpeed = 0.4f + r.F(0.4f); }
                else
                {
                    p.Slide = 0.05f + r.F(0.2f);
                    if (r.I(1) == 1) { p.VibratoDepth = r.F(0.7f); p.VibratoSpeed = r.F(0.6f); }
                }
                p.Attack = 0f; p.Sustain = r.F(0.4f); p.Decay = 0.1f + r.F(0.4f);
                break;
            case SfxPreset.Hit:
                // As in Laser, 0 to 2 picks Square, Saw or Sine, but here Sine becomes Noise.
                p.Wave = (SfxWave)r.I(2);
                if (p.Wave == SfxWave.Sine) p.Wave = SfxWave.Noise;
                if (p.Wave == SfxWave.Square) p.SquareDuty = r.F(0.6f);
                p.StartFrequency = 0.2f + r.F(0.6f); p.Slide = -0.3f - r.F(0.4f);
                p.Attack = 0f; p.Sustain = r.F(0.1f); p.Decay = 0.1f + r.F(0.2f);
                if (r.I(1) == 1) p.HighPassCutoff = r.F(0.3f);
                break;
            case SfxPreset.Jump:
                p.Wave = SfxWave.Square; p.SquareDuty = r.F(0.6f);
                p.StartFrequency = 0.3f + r.F(0.3f); p.Slide = 0.1f + r.F(0.2f);
                p.Attack = 0f; p.Sustain = 0.1f + r.F(0.3f); p.Decay = 0.1f + r.F(0.2f);
                if (r.I(1) == 1) p.HighPassCutoff = r.F(0.3f);
                if (r.I(1) == 1) p.LowPassCutoff = 1f - r.F(0.6f);
                break;
            case SfxPreset.Blip:
                // I(1) picks only Square or Saw.
                p.Wave = (SfxWave)r.I(1);
                if (p.Wave == SfxWave.Square) p.SquareDuty = r.F(0.6f);
                p.StartFrequency = 0.2f + r.F(0.4f);
                p.Attack = 0f; p.Sustain = 0.1f + r.F(0.1f); p.Decay = r.F(0.2f); p.HighPassCutoff = 0.1f;
                break;
        }
        // The result is always passed through `Normalized`, so every preset's output is in range
        // and finite.
        return p.Normalized();
    }

    /// <summary>SplitMix64: small, fast and the same on every platform and runtime.</summary>
    private struct Rng
    {
        /// <summary>
        /// Rng is a mutable struct held in a local, so each call on `r` advances that local's
        /// state; a copy of `r` would repeat the same sequence.
        /// </summary>
        private ulong _state;
        public Rng(ulong seed) => _state = seed;

        /// <summary>
        /// Adds a fixed increment to the state, then mixes the new state into the output, so the
        /// nth value depends only on the seed and n; `F` keeps the top 53 bits and scales them into
        /// [0, 1) before multiplying by the range.
        /// </summary>
        private ulong Next()
        {
            ulong z = _state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>Uniform integer in 0..max inclusive.</summary>
        public int I(int max) => (int)(Next() % (ulong)(max + 1));

        /// <summary>Uniform float in [0, range).</summary>
        public float F(float range) => (float)((Next() >> 11) * (1.0 / (1UL << 53)) * range);
    }
}
