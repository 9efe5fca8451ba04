namespace Lornera.Engine.Physics.Physics3D;

/// <summary>Rigid-body simulation modes in 3D.</summary>
public enum BodyType3D : byte
{
    /// <summary>Immovable; infinite mass; contact-only (never drifts).</summary>
    Static,
    /// <summary>Scripted motion; infinite mass; excluded from island solving.</summary>
    Kinematic,
    /// <summary>Full rigid-body simulation with contact + impulse solving.</summary>
    Dynamic,
}
