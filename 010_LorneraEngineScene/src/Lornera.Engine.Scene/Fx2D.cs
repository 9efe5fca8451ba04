/*
 * Runs a bounded pool of particles and floating text labels plus a decaying screen shake, all
 * advanced together by Update. Callers spawn effects through Emit, AddText or the preset helpers
 * (Chips, Spark, Dust and so on); the presets draw their random values from one shared generator
 * and route through Emit for validation. Update ages every entry, applies motion, and compacts the
 * lists so that expired entries are dropped and the survivors keep their spawn order. Drawing
 * reads the same lists through a SpriteBatcher, and the Copy methods snapshot them into
 * caller-owned spans.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

public sealed class Fx2D
{
    private readonly List<Particle> _particles;
    private readonly List<FloatingText> _texts;
    private readonly int _maxParticles;
    private readonly int _maxTexts;
    /// <summary>
    /// Every preset's random position, speed, lifetime, size and direction comes from this
    /// generator, so the order of spawn calls determines which values each effect receives.
    /// </summary>
    private DetRandom _random;
    /// <summary>
    /// Shake strength in world units; it decays linearly in Update, and ShakeOffset reads it
    /// together with the phase.
    /// </summary>
    private float _shakeMagnitude;
    private float _shakePhase;

    public float ShakeDecayPerSecond { get; set; } = 34f;
    public float ShakeFrequency { get; set; } = 46f;
    public float TextRiseSpeed { get; set; } = 26f;

    public Fx2D(int maxParticles = 900, int maxTexts = 64, uint seed = 98765)
    {
        if (maxParticles is < 1 or > 1_048_576) throw new ArgumentOutOfRangeException(nameof(maxParticles));
        if (maxTexts is < 1 or > 65_536) throw new ArgumentOutOfRangeException(nameof(maxTexts));

        _maxParticles = maxParticles;
        _maxTexts = maxTexts;
        // Initial capacity is capped at 1024 particles and 64 texts, so a very large limit does
        // not preallocate the whole pool.
        _particles = new List<Particle>(Math.Min(maxParticles, 1024));
        _texts = new List<FloatingText>(Math.Min(maxTexts, 64));
        _random = DetRandom.CreateSeeded(seed, 0, 0xF22D);
    }

    public int ParticleCount => _particles.Count;
    public int TextCount => _texts.Count;
    public int MaxParticles => _maxParticles;
    public int MaxTexts => _maxTexts;
    public float ShakeMagnitude => _shakeMagnitude;
    public Vector2 ShakeOffset
    {
        get
        {
            // Below 0.01 the shake is treated as finished, which avoids tiny jitter while the
            // linear decay reaches zero.
            if (_shakeMagnitude <= 0.01f)
                return Vector2.Zero;
            return new Vector2(
                MathF.Sin(_shakePhase) * _shakeMagnitude,
                MathF.Sin(_shakePhase * 1.7f + 1.1f) * _shakeMagnitude);
        }
    }

    public void AddShake(float magnitude)
    {
        // Shakes do not stack: only the strongest request is kept, so a 4 arriving during a 10 is
        // ignored. Non-finite values are ignored silently.
        if (float.IsFinite(magnitude) && magnitude > _shakeMagnitude)
            _shakeMagnitude = magnitude;
    }

    public void Clear()
    {
        _particles.Clear();
        _texts.Clear();
        _shakeMagnitude = 0f;
        _shakePhase = 0f;
    }

    public int CopyParticleStates(Span<Particle2DState> destination)
    {
        // Copies at most as many entries as the span holds, oldest first, and returns how many
        // were written. A short span truncates the newest entries.
        var count = Math.Min(destination.Length, _particles.Count);
        for (var i = 0; i < count; i++)
        {
            var source = _particles[i];
            destination[i] = new Particle2DState(source.Position, source.Velocity,
                source.Life, source.MaxLife, source.Size, source.Color, source.Texture);
        }

        return count;
    }

    public int CopyTextStates(Span<FloatingText2DState> destination)
    {
        var count = Math.Min(destination.Length, _texts.Count);
        for (var i = 0; i < count; i++)
        {
            var source = _texts[i];
            destination[i] = new FloatingText2DState(source.Position, source.Text,
                source.Life, source.MaxLife, source.Scale, source.Color);
        }

        return count;
    }

    public void Update(float deltaSeconds)
    {
        if (!float.IsFinite(deltaSeconds) || deltaSeconds < 0f)
            throw new ArgumentOutOfRangeException(nameof(deltaSeconds));
        // A zero step returns early, leaving every lifetime and position untouched.
        if (deltaSeconds == 0f) return;

        // Negative or non-finite settings are treated as 0, which freezes the phase or stops the
        // decay instead of throwing.
        var frequency = FiniteNonNegative(ShakeFrequency);
        var decay = FiniteNonNegative(ShakeDecayPerSecond);
        _shakePhase += deltaSeconds * frequency;
        // With the default decay of 34 per second, a shake of magnitude 10 fades out in about 0.29
        // seconds.
        _shakeMagnitude = MathF.Max(0f, _shakeMagnitude - deltaSeconds * decay);

        var write = 0;
        for (var i = 0; i < _particles.Count; i++)
        {
            var p = _particles[i];
            p.Life -= deltaSeconds;
            // An entry whose life runs out this step is skipped and never written back, so it
            // disappears before it moves.
            if (p.Life <= 0f) continue;
            p.Velocity.Y += p.Gravity * deltaSeconds;
            // Drag is a per-1/60-second retention factor raised to the frame's share of that
            // interval. For example, drag 0.9 over a 1/30 s step keeps 0.81 of the velocity, which
            // keeps damping roughly independent of frame rate.
            p.Velocity *= MathF.Pow(p.Drag, deltaSeconds * 60f);
            // Velocity is updated before position, so this frame's gravity and drag already affect
            // this frame's movement.
            p.Position += p.Velocity * deltaSeconds;
            // Survivors are written back in order at the write index, which compacts the list in
            // place; the tail is trimmed afterwards.
            _particles[write++] = p;
        }
        if (write < _particles.Count) _particles.RemoveRange(write, _particles.Count - write);

        write = 0;
        var defaultRise = FiniteNonNegative(TextRiseSpeed);
        for (var i = 0; i < _texts.Count; i++)
        {
            var text = _texts[i];
            text.Life -= deltaSeconds;
            if (text.Life <= 0f) continue;
            // A negative stored speed is the marker left by AddText when no speed was given; such
            // labels follow the current TextRiseSpeed, so changing that property affects labels
            // already on screen.
            text.Position.Y -= (text.RiseSpeed < 0f ? defaultRise : text.RiseSpeed) * deltaSeconds;
            _texts[write++] = text;
        }
        if (write < _texts.Count) _texts.RemoveRange(write, _texts.Count - write);
    }

    public void Emit(in Particle2DSpawn spawn)
    {
        if (!IsFinite(spawn.Position) || !IsFinite(spawn.Velocity))
            throw new ArgumentOutOfRangeException(nameof(spawn), "Particle position and velocity must be finite.");
        if (!float.IsFinite(spawn.Lifetime) || spawn.Lifetime <= 0f)
            throw new ArgumentOutOfRangeException(nameof(spawn), "Particle lifetime must be finite and positive.");
        if (!float.IsFinite(spawn.Size) || spawn.Size <= 0f)
            throw new ArgumentOutOfRangeException(nameof(spawn), "Particle size must be finite and positive.");
        if (!float.IsFinite(spawn.Gravity) || !float.IsFinite(spawn.Drag) || spawn.Drag is < 0f or > 1f)
            throw new ArgumentOutOfRangeException(nameof(spawn), "Particle gravity must be finite and drag must be in [0,1].");

        // At capacity the oldest particle (index 0) is evicted, so new effects always appear and
        // the count never exceeds the limit.
        if (_particles.Count == _maxParticles)
            _particles.RemoveAt(0);

        _particles.Add(new Particle
        {
            Position = spawn.Position,
            Velocity = spawn.Velocity,
            Life = spawn.Lifetime,
            MaxLife = spawn.Lifetime,
            Size = spawn.Size,
            Gravity = spawn.Gravity,
            Drag = spawn.Drag,
            Color = spawn.Color,
            Texture = spawn.Texture
        });
    }

    public void AddText(Vector2 position, string text, Color color, float scale = 1.8f,
        float lifetime = 1.1f, float? riseSpeed = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!IsFinite(position) || !float.IsFinite(scale) || scale <= 0f ||
            !float.IsFinite(lifetime) || lifetime <= 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(position), "Text position, scale, and lifetime must be finite and valid.");
        }

        // A missing rise speed is stored as -1, which Update reads as "use the default"; an
        // explicit speed must be finite and non-negative.
        var rise = riseSpeed ?? -1f;
        if (riseSpeed is not null && (!float.IsFinite(rise) || rise < 0f))
            throw new ArgumentOutOfRangeException(nameof(riseSpeed));

        if (_texts.Count == _maxTexts)
            _texts.RemoveAt(0);

        _texts.Add(new FloatingText
        {
            Position = position,
            Text = text,
            Color = color,
            Scale = scale,
            Life = lifetime,
            MaxLife = lifetime,
            RiseSpeed = rise
        });
    }

    public void Chips(Vector2 position, Color color, int count = 7)
    {
        // BoundedCount runs on every loop test and throws on a negative count. Counts above the
        // particle limit are capped, because any extra particles would only evict ones from the
        // same burst.
        for (var i = 0; i < BoundedCount(count); i++)
            Add(position + RandomDirection() * Range(0f, 6f),
                RandomDirection() * Range(40f, 130f) + new Vector2(0f, -40f),
                Range(0.35f, 0.7f), Range(2.5f, 4.5f), color, 420f, 0.86f, ParticleTexture2D.Solid);
    }

    public void Spark(Vector2 position, Color color, int count = 10)
    {
        for (var i = 0; i < BoundedCount(count); i++)
            Add(position, RandomDirection() * Range(60f, 220f),
                Range(0.2f, 0.45f), Range(2f, 4f), color, 0f, 0.82f);
    }

    public void Dust(Vector2 position, int count = 4)
    {
        for (var i = 0; i < BoundedCount(count); i++)
            Add(position + new Vector2(Range(-5f, 5f), 0f),
                new Vector2(Range(-18f, 18f), Range(-26f, -8f)),
                Range(0.3f, 0.6f), Range(4f, 7f),
                new Color(0.74f, 0.70f, 0.60f, 0.7f), 0f, 0.9f);
    }

    public void Smoke(Vector2 position)
    {
        Add(position + new Vector2(Range(-3f, 3f), 0f),
            new Vector2(Range(-8f, 8f), Range(-34f, -22f)),
            Range(0.8f, 1.4f), Range(7f, 11f),
            new Color(0.32f, 0.30f, 0.30f, 0.5f), 0f, 0.96f);
    }

    public void Steam(Vector2 position)
    {
        Add(position + new Vector2(Range(-3f, 3f), 0f),
            new Vector2(Range(-10f, 10f), Range(-40f, -26f)),
            Range(0.6f, 1f), Range(5f, 8f),
            new Color(0.9f, 0.95f, 0.95f, 0.55f), 0f, 0.95f);
    }

    public void Ember(Vector2 position)
    {
        // Ember colour is a random blend between a yellow and an orange, using one extra random
        // draw per call.
        Add(position + new Vector2(Range(-7f, 7f), Range(-4f, 4f)),
            new Vector2(Range(-14f, 14f), Range(-70f, -34f)),
            Range(0.5f, 1f), Range(2.5f, 4.5f),
            Color.Lerp(new Color(1f, 0.85f, 0.35f, 1f), new Color(1f, 0.42f, 0.12f, 1f), Unit()), 0f, 0.95f);
    }

    public void Burst(Vector2 position, Color color, int count, float speed)
    {
        if (!float.IsFinite(speed) || speed < 0f)
            throw new ArgumentOutOfRangeException(nameof(speed));
        for (var i = 0; i < BoundedCount(count); i++)
            Add(position, RandomDirection() * Range(speed * 0.4f, speed),
                Range(0.3f, 0.7f), Range(3f, 6f), color, 0f, 0.85f);
    }

    public void DrawParticles(SpriteBatcher batch, TextureId softTexture, TextureId solidTexture)
    {
        ArgumentNullException.ThrowIfNull(batch);
        for (var i = 0; i < _particles.Count; i++)
        {
            var p = _particles[i];
            // Particles stay fully opaque until their life falls below 1/1.6 (62.5%) of the
            // maximum, then fade linearly. For example, a quarter of life remaining gives alpha
            // factor 0.4.
            var t = MathF.Min(1f, p.Life / p.MaxLife * 1.6f);
            var color = new Color(p.Color.R, p.Color.G, p.Color.B, p.Color.A * t);
            var texture = p.Texture == ParticleTexture2D.Solid ? solidTexture : softTexture;
            var size = p.Size;
            // Size acts as a half-extent: the quad is 2×size square and centred on the particle
            // position, with the full 0–1 texture range.
            batch.Draw(texture, p.Position.X - size, p.Position.Y - size, size * 2f, size * 2f,
                0f, 0f, 1f, 1f, color, 0f);
        }
    }

    public void DrawText(SpriteBatcher batch, TextureId whiteTexture)
    {
        ArgumentNullException.ThrowIfNull(batch);
        for (var i = 0; i < _texts.Count; i++)
        {
            var text = _texts[i];
            // Labels fade once their remaining life drops below two thirds of the maximum. The
            // text colour's own alpha is replaced by this factor.
            var t = MathF.Min(1f, text.Life / text.MaxLife * 1.5f);
            var width = DebugFont.Width(text.Text, text.Scale);
            // A black shadow at 55% of the fade alpha is drawn first, one unit right and down, so
            // the coloured text drawn next sits on top of it; both are centred horizontally on the
            // position using the measured width.
            DebugFont.Draw(batch, whiteTexture, text.Text, text.Position.X - width * 0.5f + 1f,
                text.Position.Y + 1f, text.Scale, new Color(0f, 0f, 0f, 0.55f * t));
            DebugFont.Draw(batch, whiteTexture, text.Text, text.Position.X - width * 0.5f,
                text.Position.Y, text.Scale, new Color(text.Color.R, text.Color.G, text.Color.B, t));
        }
    }

    private void Add(Vector2 position, Vector2 velocity, float life, float size,
        Color color, float gravity = 0f, float drag = 0.9f,
        ParticleTexture2D texture = ParticleTexture2D.Soft)
    {
        // Presets go through Emit so they get the same validation and the same oldest-first
        // eviction as external spawns.
        var spawn = new Particle2DSpawn(position, velocity, life, size, color, gravity, drag, texture);
        Emit(in spawn);
    }

    private int BoundedCount(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        return Math.Min(count, _maxParticles);
    }

    /// <summary>
    /// Keeps the top 24 bits of a random uint and scales them by 2^-24, giving a float in [0, 1)
    /// that never reaches 1.
    /// </summary>
    private float Unit() => (_random.NextUInt() >> 8) * (1f / 16777216f);
    private float Range(float minimum, float maximum) => minimum + Unit() * (maximum - minimum);
    private Vector2 RandomDirection()
    {
        var angle = Unit() * MathF.PI * 2f;
        return new Vector2(MathF.Cos(angle), MathF.Sin(angle));
    }

    private static bool IsFinite(Vector2 value) => float.IsFinite(value.X) && float.IsFinite(value.Y);
    /// <summary>
    /// Returns 0 for NaN, infinities, zero and negatives, and returns positive values unchanged.
    /// </summary>
    private static float FiniteNonNegative(float value) => float.IsFinite(value) && value > 0f ? value : 0f;

    private struct FloatingText
    {
        public Vector2 Position;
        public float Life;
        public float MaxLife;
        public float Scale;
        public float RiseSpeed;
        public string Text;
        public Color Color;
    }

    private struct Particle
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public float Life;
        public float MaxLife;
        public float Size;
        public float Gravity;
        public float Drag;
        public Color Color;
        public ParticleTexture2D Texture;
    }
}
