using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>Mutable deterministic state of one Maw; the simulation owns the fields, callers read copies.</summary>
public struct MawState
{
    internal int IdValue;
    internal string? LabelValue;
    internal bool IsBotValue;
    internal bool AliveValue;
    internal FixVec2 PositionValue;
    internal FixVec2 VelocityValue;
    internal int MassValue;
    internal int ScoreValue;
    internal int BlessingTicksValue;
    internal long LastKillTickValue;
    internal int ConsumedByMawIdValue;
    internal bool IsOutsideSafeZoneValue;
    internal long ZoneDrainAccumulatorRawValue;

    /// <summary>Stable one-based identity in roster order.</summary>
    public readonly int Id => IdValue;

    /// <summary>Roster label.</summary>
    public readonly string? Label => LabelValue;

    /// <summary>True when the simulation steers this Maw.</summary>
    public readonly bool IsBot => IsBotValue;

    /// <summary>False once swallowed or burned.</summary>
    public readonly bool Alive => AliveValue;

    /// <summary>Mouth center in simulation X/Y meters.</summary>
    public readonly FixVec2 Position => PositionValue;

    /// <summary>Movement of the most recent tick, in meters per second.</summary>
    public readonly FixVec2 Velocity => VelocityValue;

    /// <summary>Current mass in mass units.</summary>
    public readonly int Mass => MassValue;

    /// <summary>Accumulated score.</summary>
    public readonly int Score => ScoreValue;

    /// <summary>Remaining ticks of the post-kill speed blessing.</summary>
    public readonly int BlessingTicks => BlessingTicksValue;

    /// <summary>Tick of the latest Maw kill, or -1 for none.</summary>
    public readonly long LastKillTick => LastKillTickValue;

    /// <summary>Identity of the Maw that swallowed this one, or zero.</summary>
    public readonly int ConsumedByMawId => ConsumedByMawIdValue;

    /// <summary>True while the Maw stands in the King's Purge fire.</summary>
    public readonly bool IsOutsideSafeZone => IsOutsideSafeZoneValue;

    /// <summary>One-based growth level reached at the current mass.</summary>
    public readonly int Level => HollowCrownBalance.GetLevelForMass(MassValue).Level;
}
