using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>Which of the two particle textures a 2D particle draws with.</summary>
public enum ParticleTexture2D : byte
{
    Soft,
    Solid,
}

/// <summary>Everything needed to emit one 2D particle.</summary>
public readonly record struct Particle2DSpawn(
    Vector2 Position,
    Vector2 Velocity,
    float Lifetime,
    float Size,
    Color Color,
    float Gravity = 0f,
    float Drag = 0.9f,
    ParticleTexture2D Texture = ParticleTexture2D.Soft);

/// <summary>Read-only snapshot of a live 2D particle.</summary>
public readonly record struct Particle2DState(
    Vector2 Position,
    Vector2 Velocity,
    float Life,
    float MaxLife,
    float Size,
    Color Color,
    ParticleTexture2D Texture);

/// <summary>Read-only snapshot of a live floating text.</summary>
public readonly record struct FloatingText2DState(
    Vector2 Position,
    string Text,
    float Life,
    float MaxLife,
    float Scale,
    Color Color);
