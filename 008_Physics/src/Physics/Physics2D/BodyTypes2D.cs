namespace Lornera.Engine.Physics.Physics2D;

/// <summary>Rigid-body simulation modes.</summary>
public enum BodyType2D : byte
{
    /// <summary>Immovable; infinite mass; contact-only (never drifts).</summary>
    Static,
    /// <summary>Scripted motion; infinite mass; excluded from island solving.</summary>
    Kinematic,
    /// <summary>Full rigid-body simulation with contact + impulse solving.</summary>
    Dynamic,
}
