/*
 * Holds the authored settings for a particle effect, runs a seeded CPU simulation of it, and
 * exposes those settings on an entity component. Each `Update` call takes a time step, the
 * emitter's world matrix and a playing flag. The first playing frame resets timers and fires the
 * burst, and the emission rate then adds whole particles from a fractional carry. Each live
 * particle is aged, retired or moved by gravity and drag. `WriteInstances` turns live particles
 * into billboard instances, fading colour and size by age fraction. Settings are read from
 * `Config` on every call, so edits made through the component's forwarding properties take effect
 * on the next call.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Scene.Render3D;

namespace Lornera.Engine.Framework;

/// <summary>Where new particles appear, in the emitter's local space.</summary>
public enum ParticleEmitShape
{
    Point,
    Sphere,
    /// <summary>
    /// Cone spawns at the local origin like Point; its only effect is to add ConeAngle to Spread as
    /// launch jitter.
    /// </summary>
    Cone,
    Box,
}

/// <summary>Authored settings of one particle emitter. Shared by reference with its runtime.</summary>
public sealed class ParticleEmitterConfig
{
    /// <summary>
    /// Each Emit resizes the particle array to this value, treating a negative value as zero;
    /// shrinking drops the live particles past the new capacity.
    /// </summary>
    public int MaxParticles = 256;
    /// <summary>Particles per second (0 = burst-only).</summary>
    public float EmissionRate = 20f;
    /// <summary>
    /// When false, rate emission stops once Duration seconds have passed, while the start burst
    /// still fires and existing particles keep simulating.
    /// </summary>
    public bool Looping = true;
    /// <summary>Emission time in seconds when not looping.</summary>
    public float Duration = 2f;
    /// <summary>Particles spawned once when playback starts.</summary>
    public int Burst;
    /// <summary>
    /// Each particle's lifetime is a random value between these, clamped to at least 1 ms.
    /// </summary>
    public float LifetimeMin = 1f;
    public float LifetimeMax = 2f;
    public ParticleEmitShape Shape = ParticleEmitShape.Point;
    /// <summary>
    /// Used only by Sphere, which fills the ball evenly in volume.
    /// </summary>
    public float ShapeRadius = 0.5f;
    /// <summary>Cone half-angle in degrees.</summary>
    public float ConeAngle = 25f;
    /// <summary>
    /// Half extents: Box positions fall within plus or minus each component.
    /// </summary>
    public Vector3 BoxExtents = new(0.5f);
    /// <summary>Base launch direction (local).</summary>
    public Vector3 Direction = Vector3.UnitY;
    public float SpeedMin = 1f;
    public float SpeedMax = 2f;
    /// <summary>Launch-direction jitter in degrees.</summary>
    public float Spread = 10f;
    /// <summary>
    /// Acceleration added to velocity each step before drag damping.
    /// </summary>
    public Vector3 Gravity;
    /// <summary>
    /// Each step scales velocity by 1 / (1 + Drag * dt); for example Drag 0.3 and dt 0.1 give about
    /// 0.971. Negative values act as zero.
    /// </summary>
    public float Drag;
    public float StartSizeMin = 0.1f;
    public float StartSizeMax = 0.2f;
    /// <summary>Size at death divided by size at birth.</summary>
    public float EndSizeMultiplier = 1f;
    /// <summary>
    /// Colours are blended by age fraction; Intensity scales only RGB, so alpha fades as authored.
    /// </summary>
    public Color StartColor = Color.White;
    public Color EndColor = new(1f, 1f, 1f, 0f);
    /// <summary>HDR colour multiplier.</summary>
    public float Intensity = 1f;
    /// <summary>Billboard spin in radians per second.</summary>
    public float AngularVelocity;
    public ParticleBlendMode Blend = ParticleBlendMode.Alpha;

    /// <summary>A new config of a named look: fire, smoke, sparks, dust or magic.</summary>
    public static ParticleEmitterConfig Preset(string name) => name.ToLowerInvariant() switch
    {
        "fire" => new()
        {
            EmissionRate = 60f, LifetimeMin = 0.4f, LifetimeMax = 0.9f, Shape = ParticleEmitShape.Sphere, ShapeRadius = 0.2f,
            SpeedMin = 0.8f, SpeedMax = 1.6f, Gravity = new(0f, 1.5f, 0f), StartSizeMin = 0.25f, StartSizeMax = 0.4f,
            EndSizeMultiplier = 0.2f, StartColor = new(1f, 0.6f, 0.15f), EndColor = new(0.8f, 0.1f, 0f, 0f),
            Intensity = 3f, Blend = ParticleBlendMode.Additive,
        },
        "smoke" => new()
        {
            EmissionRate = 15f, LifetimeMin = 2f, LifetimeMax = 4f, Shape = ParticleEmitShape.Sphere, ShapeRadius = 0.3f,
            SpeedMin = 0.3f, SpeedMax = 0.7f, Spread = 20f, Gravity = new(0f, 0.4f, 0f), Drag = 0.3f,
            StartSizeMin = 0.4f, StartSizeMax = 0.7f, EndSizeMultiplier = 3f,
            StartColor = new(0.4f, 0.4f, 0.4f, 0.6f), EndColor = new(0.5f, 0.5f, 0.5f, 0f),
        },
        "sparks" => new()
        {
            EmissionRate = 0f, Burst = 40, Looping = false, LifetimeMin = 0.3f, LifetimeMax = 0.8f,
            SpeedMin = 3f, SpeedMax = 7f, Spread = 80f, Gravity = new(0f, -9.8f, 0f), StartSizeMin = 0.03f,
            StartSizeMax = 0.06f, StartColor = new(1f, 0.9f, 0.5f), EndColor = new(1f, 0.4f, 0.1f, 0f),
            Intensity = 4f, Blend = ParticleBlendMode.Additive,
        },
        "dust" => new()
        {
            EmissionRate = 8f, LifetimeMin = 3f, LifetimeMax = 6f, Shape = ParticleEmitShape.Box, BoxExtents = new(2f, 0.2f, 2f),
            SpeedMin = 0.05f, SpeedMax = 0.2f, Spread = 90f, StartSizeMin = 0.05f, StartSizeMax = 0.1f,
            StartColor = new(0.8f, 0.75f, 0.6f, 0.5f), EndColor = new(0.8f, 0.75f, 0.6f, 0f),
        },
        "magic" => new()
        {
            EmissionRate = 30f, LifetimeMin = 0.8f, LifetimeMax = 1.5f, Shape = ParticleEmitShape.Cone, ConeAngle = 35f,
            SpeedMin = 0.5f, SpeedMax = 1.2f, StartSizeMin = 0.08f, StartSizeMax = 0.15f, EndSizeMultiplier = 0f,
            StartColor = new(0.5f, 0.4f, 1f), EndColor = new(0.9f, 0.5f, 1f, 0f), Intensity = 2.5f,
            AngularVelocity = 3f, Blend = ParticleBlendMode.Additive,
        },
        _ => throw new ArgumentException($"Unknown particle preset '{name}'.", nameof(name)),
    };
}

/// <summary>CPU simulation of one emitter: spawns, integrates and retires particles deterministically.</summary>
public sealed class ParticleEmitter
{
    /// <summary>
    /// Colour and current size are not stored; WriteInstances derives them from Age / Lifetime.
    /// </summary>
    private struct Particle
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public float Age;
        public float Lifetime;
        public float Size;
        public float Rotation;
    }

    /// <summary>
    /// Live particles are packed in indices [0, AliveCount); order is not kept because removal
    /// swaps in the last particle.
    /// </summary>
    private Particle[] _particles = [];
    /// <summary>
    /// For a given seed and the same sequence of calls, spawned particles come out identical.
    /// </summary>
    private DetRandom _random;
    /// <summary>
    /// Fractional particles owed by the emission rate, carried between frames so low rates still
    /// emit.
    /// </summary>
    private float _spawnCarry;
    private float _elapsed;
    /// <summary>
    /// Cleared by any non-playing Update, so the next playing frame restarts Duration timing and
    /// fires the burst again.
    /// </summary>
    private bool _started;

    public ParticleEmitter(ParticleEmitterConfig config, uint seed = 0x9E3779B9u)
    {
        Config = config ?? throw new ArgumentNullException(nameof(config));
        _random = DetRandom.CreateSeeded(seed, 0, 0);
    }

    /// <summary>
    /// Read fresh on every Emit, Update and WriteInstances call, so assigning a new config applies
    /// on the next call.
    /// </summary>
    public ParticleEmitterConfig Config { get; set; }
    public int AliveCount { get; private set; }

    /// <summary>Spawns <paramref name="count"/> particles now (up to the config's capacity).</summary>
    public void Emit(int count, ref Matrix4x4 world)
    {
        var config = Config;
        int capacity = Math.Max(0, config.MaxParticles);
        if (_particles.Length != capacity) Array.Resize(ref _particles, capacity);
        AliveCount = Math.Min(AliveCount, capacity);
        // Spawns only into free slots: with capacity 256, 250 alive and count 40, six particles
        // spawn. A count of zero or less spawns nothing.
        count = Math.Min(count, capacity - AliveCount);
        for (int i = 0; i < count; i++) _particles[AliveCount++] = Spawn(config, in world);
    }

    /// <summary>Advances every live particle by <paramref name="dt"/>; a playing emitter also spawns.</summary>
    public void Update(float dt, ref Matrix4x4 world, bool playing)
    {
        var config = Config;
        if (playing)
        {
            if (!_started)
            {
                _started = true;
                _elapsed = 0f;
                _spawnCarry = 0f;
                // The burst is emitted before rate emission, so it takes capacity first.
                if (config.Burst > 0) Emit(config.Burst, ref world);
            }
            // The Duration test uses the elapsed time from before this frame's step: with Duration
            // 2 and dt 0.5, frames starting at 0, 0.5, 1 and 1.5 emit.
            if (config.EmissionRate > 0f && (config.Looping || _elapsed < config.Duration))
            {
                // Example: rate 20 and dt 0.016 add 0.32 a frame, so the fourth frame reaches
                // 1.28, spawns one and keeps 0.28.
                _spawnCarry += config.EmissionRate * dt;
                int spawn = (int)_spawnCarry;
                _spawnCarry -= spawn;
                if (spawn > 0) Emit(spawn, ref world);
            }
            _elapsed += dt;
        }
        else _started = false;

        float damping = 1f / (1f + Math.Max(0f, config.Drag) * dt);
        // The index only advances for survivors, so a particle swapped into a freed slot is still
        // aged once this frame.
        for (int i = 0; i < AliveCount;)
        {
            ref Particle p = ref _particles[i];
            p.Age += dt;
            if (p.Age >= p.Lifetime)
            {
                _particles[i] = _particles[--AliveCount];
                continue;
            }
            // Velocity is updated first and position then moves with the new velocity.
            p.Velocity = (p.Velocity + config.Gravity * dt) * damping;
            p.Position += p.Velocity * dt;
            p.Rotation += config.AngularVelocity * dt;
            i++;
        }
    }

    /// <summary>Writes the live particles as billboards into <paramref name="destination"/>; returns how many.</summary>
    public int WriteInstances(Span<ParticleInstance> destination)
    {
        var config = Config;
        // If the destination is short, only the first particles in array order are written.
        int count = Math.Min(AliveCount, destination.Length);
        for (int i = 0; i < count; i++)
        {
            ref readonly Particle p = ref _particles[i];
            // Age stays below Lifetime after Update and is zero for fresh spawns, so t lies in [0,
            // 1).
            float t = p.Age / p.Lifetime;
            var color = Color.Lerp(config.StartColor, config.EndColor, t);
            // Size scales linearly toward EndSizeMultiplier: with 0.2 at t = 0.5 the size is 0.6
            // times the birth size.
            float size = p.Size * (1f + (config.EndSizeMultiplier - 1f) * t);
            destination[i] = new ParticleInstance(p.Position, size,
                new Vector4(color.R * config.Intensity, color.G * config.Intensity, color.B * config.Intensity, color.A), p.Rotation);
        }
        return count;
    }

    private Particle Spawn(ParticleEmitterConfig config, in Matrix4x4 world)
    {
        // Sphere takes an even direction scaled by the radius times the cube root of a random
        // value, which spreads points evenly through the volume.
        Vector3 local = config.Shape switch
        {
            ParticleEmitShape.Sphere => RandomUnit() * (config.ShapeRadius * MathF.Cbrt(Next())),
            ParticleEmitShape.Box => new Vector3(Signed() * config.BoxExtents.X, Signed() * config.BoxExtents.Y, Signed() * config.BoxExtents.Z),
            _ => Vector3.Zero,
        };
        Vector3 axis = config.Direction.LengthSquared() > 1e-12f ? Vector3.Normalize(config.Direction) : Vector3.UnitY;
        // Example: the magic preset's Spread 10 plus ConeAngle 35 gives a 45-degree jitter cone.
        float jitter = config.Spread + (config.Shape == ParticleEmitShape.Cone ? config.ConeAngle : 0f);
        Vector3 direction = Jitter(axis, jitter * (MathF.PI / 180f));
        // TransformNormal ignores translation, and the result is renormalised so world scale does
        // not change launch speed; position uses the full transform.
        Vector3 worldDirection = Vector3.TransformNormal(direction, world);
        if (worldDirection.LengthSquared() > 1e-12f) worldDirection = Vector3.Normalize(worldDirection);
        // Random values are drawn in a fixed order (shape, direction, speed, lifetime, size,
        // rotation); reordering them changes every particle for a given seed.
        return new Particle
        {
            Position = Vector3.Transform(local, world),
            Velocity = worldDirection * Lerp(config.SpeedMin, config.SpeedMax, Next()),
            Lifetime = Math.Max(1e-3f, Lerp(config.LifetimeMin, config.LifetimeMax, Next())),
            Size = Lerp(config.StartSizeMin, config.StartSizeMax, Next()),
            Rotation = Next() * MathF.Tau,
        };
    }

    /// <summary>A direction within <paramref name="halfAngle"/> radians of <paramref name="axis"/>.</summary>
    private Vector3 Jitter(Vector3 axis, float halfAngle)
    {
        // Returns without drawing random values, which shifts the random sequence for later spawns
        // compared with a non-zero angle.
        if (halfAngle <= 0f) return axis;
        // Draws cos(theta) evenly between cos(halfAngle) and 1, which spreads directions evenly
        // over the spherical cap; the angle is capped at PI.
        float cosTheta = 1f - Next() * (1f - MathF.Cos(Math.Min(halfAngle, MathF.PI)));
        float sinTheta = MathF.Sqrt(Math.Max(0f, 1f - cosTheta * cosTheta));
        float phi = Next() * MathF.Tau;
        // Uses X as the helper vector when the axis is nearly parallel to Y, so the cross product
        // does not collapse toward zero.
        Vector3 tangent = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < 0.99f ? Vector3.UnitY : Vector3.UnitX));
        Vector3 bitangent = Vector3.Cross(axis, tangent);
        return axis * cosTheta + (tangent * MathF.Cos(phi) + bitangent * MathF.Sin(phi)) * sinTheta;
    }

    /// <summary>
    /// A half-angle of PI makes cos(theta) run over [-1, 1], giving an even direction over the
    /// whole sphere.
    /// </summary>
    private Vector3 RandomUnit() => Jitter(Vector3.UnitY, MathF.PI);

    /// <summary>
    /// Keeps the top 24 bits and scales them by 2^-24, giving a float in [0, 1) whose values are
    /// all exactly representable.
    /// </summary>
    private float Next() => (_random.NextUInt() >> 8) * (1f / 16777216f);

    private float Signed() => Next() * 2f - 1f;

    /// <summary>
    /// Unclamped, so a Min above its Max simply reverses the range.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}

/// <summary>An emitter at the entity; the world render system simulates it and draws its particles.</summary>
public sealed class ParticleEmitterComponent : Component
{
    /// <summary>
    /// Every forwarding property below reads and writes this object, so assigning another config
    /// (for example a preset) changes what they edit.
    /// </summary>
    public ParticleEmitterConfig Config { get; set; } = new();
    /// <summary>Runtime simulation, created on the first update.</summary>
    public ParticleEmitter? Runtime { get; set; }
    /// <summary>A preset name applied on the next update (see <see cref="ParticleEmitterConfig.Preset"/>).</summary>
    public string? PendingPreset { get; set; }
    /// <summary>Particles to spawn at once on the next update.</summary>
    public int PendingBurstCount { get; set; }
    public bool Playing { get; set; } = true;
    /// <summary>This frame's particles; only the first <see cref="LiveCount"/> are live.</summary>
    public ParticleInstance[] LiveBuffer { get; set; } = [];
    public int LiveCount { get; set; }

    /// <summary>
    /// These properties store nothing on the component; writes land in Config and reach any emitter
    /// holding that same object.
    /// </summary>
    public int MaxParticles { get => Config.MaxParticles; set => Config.MaxParticles = value; }
    public float EmissionRate { get => Config.EmissionRate; set => Config.EmissionRate = value; }
    public bool Looping { get => Config.Looping; set => Config.Looping = value; }
    public float Duration { get => Config.Duration; set => Config.Duration = value; }
    public int Burst { get => Config.Burst; set => Config.Burst = value; }
    public float LifetimeMin { get => Config.LifetimeMin; set => Config.LifetimeMin = value; }
    public float LifetimeMax { get => Config.LifetimeMax; set => Config.LifetimeMax = value; }
    public ParticleEmitShape Shape { get => Config.Shape; set => Config.Shape = value; }
    public float ShapeRadius { get => Config.ShapeRadius; set => Config.ShapeRadius = value; }
    public float ConeAngle { get => Config.ConeAngle; set => Config.ConeAngle = value; }
    public Vector3 BoxExtents { get => Config.BoxExtents; set => Config.BoxExtents = value; }
    public Vector3 Direction { get => Config.Direction; set => Config.Direction = value; }
    public float SpeedMin { get => Config.SpeedMin; set => Config.SpeedMin = value; }
    public float SpeedMax { get => Config.SpeedMax; set => Config.SpeedMax = value; }
    public float Spread { get => Config.Spread; set => Config.Spread = value; }
    public Vector3 Gravity { get => Config.Gravity; set => Config.Gravity = value; }
    public float Drag { get => Config.Drag; set => Config.Drag = value; }
    public float StartSizeMin { get => Config.StartSizeMin; set => Config.StartSizeMin = value; }
    public float StartSizeMax { get => Config.StartSizeMax; set => Config.StartSizeMax = value; }
    /// <summary>
    /// A value of 0 shrinks particles to nothing at death, as the magic preset does.
    /// </summary>
    public float EndSizeMultiplier { get => Config.EndSizeMultiplier; set => Config.EndSizeMultiplier = value; }
    public Color StartColor { get => Config.StartColor; set => Config.StartColor = value; }
    public Color EndColor { get => Config.EndColor; set => Config.EndColor = value; }
    public float Intensity { get => Config.Intensity; set => Config.Intensity = value; }
    public float AngularVelocity { get => Config.AngularVelocity; set => Config.AngularVelocity = value; }
    public ParticleBlendMode Blend { get => Config.Blend; set => Config.Blend = value; }
}
