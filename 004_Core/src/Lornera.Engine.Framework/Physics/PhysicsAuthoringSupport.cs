/*
 * Maps a physics material preset to a friction and restitution pair, where Custom passes the
 * caller's own values through and any other undefined enum value throws.
 */
namespace Lornera.Engine.Framework;

internal static class PhysicsMaterialPresets
{
    /// <summary>
    /// For example, Rubber yields friction 0.90 and restitution 0.80 whatever custom values are
    /// passed.
    /// </summary>
    public static (float Friction, float Restitution) Resolve(PhysicsMaterialPreset preset, float customFriction, float customRestitution) => preset switch
    {
        PhysicsMaterialPreset.Custom => (customFriction, customRestitution),
        PhysicsMaterialPreset.Default => (0.30f, 0.00f),
        PhysicsMaterialPreset.Ice => (0.02f, 0.00f),
        PhysicsMaterialPreset.Rubber => (0.90f, 0.80f),
        PhysicsMaterialPreset.Wood => (0.45f, 0.15f),
        PhysicsMaterialPreset.Bouncy => (0.40f, 1.00f),
        _ => throw new InvalidOperationException($"Unknown physics material preset '{preset}'."),
    };
}
