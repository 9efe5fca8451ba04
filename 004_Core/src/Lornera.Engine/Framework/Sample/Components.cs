using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>Tint color of a folder entity.</summary>
public sealed class FolderComponent : Component
{
    public Color Color = new(0.92f, 0.78f, 0.42f, 1f);
}

/// <summary>Continuous local rotation about an axis.</summary>
public sealed class SpinComponent : ScriptComponent
{
    /// <summary>Axis to rotate around; need not be normalized.</summary>
    public Vector3 Axis { get; set; } = Vector3.UnitY;

    /// <summary>Rotation speed in degrees per second.</summary>
    public float SpeedDegrees { get; set; } = 90f;

    private Quaternion _base = Quaternion.Identity;
    private float _angleDeg;

    public override void OnStart()
    {
        // The start rotation is kept so each tick sets base × spin afresh instead of stacking
        // rotations. Other writes to LocalRotation are overwritten.
        _base = Node.LocalRotation;
    }

    public override void OnFixedTick(in TickContext ctx)
    {
        _angleDeg += SpeedDegrees * (float)ctx.DeltaSeconds;

        // A near-zero axis (length below 0.001) falls back to UnitY instead of being normalized.
        Vector3 axis = Axis.LengthSquared() > 1e-6f ? Vector3.Normalize(Axis) : Vector3.UnitY;
        // Example: 90 °/s over 0.5 s adds 45°, which is π/4 radians.
        Node.LocalRotation = _base * Quaternion.CreateFromAxisAngle(axis, _angleDeg * (MathF.PI / 180f));
    }
}

/// <summary>Bobs the entity up and down around its starting height.</summary>
public sealed class BobComponent : ScriptComponent
{
    /// <summary>Half-height of the bob.</summary>
    public float Amplitude { get; set; } = 0.5f;

    /// <summary>Oscillations per second.</summary>
    public float Frequency { get; set; } = 1f;

    private Vector3 _base;
    private float _t;

    public override void OnStart()
    {
        _base = Node.LocalPosition;
    }

    public override void OnFixedTick(in TickContext ctx)
    {
        _t += (float)ctx.DeltaSeconds;
        // Example: Frequency 1 and _t 0.25 give y = Amplitude. The height swings over base ±
        // Amplitude.
        float y = MathF.Sin(_t * Frequency * MathF.Tau) * Amplitude;
        Node.LocalPosition = _base + new Vector3(0f, y, 0f);
    }
}

/// <summary>Pulses the entity's uniform scale between a configured min and max.</summary>
public sealed class PulseComponent : ScriptComponent
{
    public PulseSettings Settings { get; set; } = new() { Min = 0.8f, Max = 1.2f, Speed = 1f };

    private Vector3 _base = Vector3.One;
    private float _t;

    public override void OnStart()
    {
        _base = Node.LocalScale;
    }

    public override void OnFixedTick(in TickContext ctx)
    {
        _t += (float)ctx.DeltaSeconds;
        // c runs from 0 to 1, so s runs from Min to Max. With the defaults, c = 0.5 gives a scale
        // of 1.0.
        float c = 0.5f + 0.5f * MathF.Sin(_t * Settings.Speed * MathF.Tau);
        float s = Settings.Min + (Settings.Max - Settings.Min) * c;
        // The pulse multiplies the start scale rather than replacing it.
        Node.LocalScale = _base * s;
    }
}

/// <summary>Moves the entity in a straight line at a fixed velocity.</summary>
public sealed class MoveComponent : ScriptComponent
{
    /// <summary>Local translation per second.</summary>
    public Vector3 Velocity { get; set; } = new Vector3(1f, 0f, 0f);

    public override void OnFixedTick(in TickContext ctx)
    {
        // Scaling by the tick time keeps the speed in units per second.
        Node.LocalPosition += Velocity * (float)ctx.DeltaSeconds;
    }
}

/// <summary>Orbits the entity around a fixed point on a horizontal plane.</summary>
public sealed class OrbitComponent : ScriptComponent
{
    /// <summary>Center the entity orbits around.</summary>
    public Vector3 Center { get; set; } = Vector3.Zero;

    /// <summary>Angular speed in degrees per second.</summary>
    public float SpeedDegrees { get; set; } = 60f;

    private float _radius;
    private float _phase;
    private float _y;
    private float _angle;

    public override void OnStart()
    {
        Vector3 pos = Node.LocalPosition;
        // Only X and Z set the radius. Height is kept separately.
        Vector3 offset = new(pos.X - Center.X, 0f, pos.Z - Center.Z);
        _radius = offset.Length();
        // The start angle makes the orbit begin at the current position. Example: an offset of (0,
        // 0, 2) gives radius 2 and phase π/2. A later change to Center does not recompute these.
        _phase = MathF.Atan2(offset.Z, offset.X);
        _y = pos.Y;
    }

    public override void OnFixedTick(in TickContext ctx)
    {
        _angle += SpeedDegrees * (float)ctx.DeltaSeconds * (MathF.PI / 180f);
        float a = _phase + _angle;
        Node.LocalPosition = new Vector3(
            Center.X + MathF.Cos(a) * _radius,
            _y,
            Center.Z + MathF.Sin(a) * _radius);
    }
}
