using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>Phases of the King's Purge schedule.</summary>
public enum SafeZonePhase : byte
{
    /// <summary>Opening grace period: the fire has not been lit.</summary>
    Dormant = 0,

    /// <summary>The safe circle is closing toward its target radius.</summary>
    Shrinking = 1,

    /// <summary>The safe circle holds its radius until the next closing.</summary>
    Holding = 2,

    /// <summary>The schedule has run out; the fire no longer burns.</summary>
    Finished = 3,
}

/// <summary>Immutable safe-zone interpretation for one tick.</summary>
public readonly struct SafeZoneState
{
    /// <summary>Creates one authored zone state; the previous circle equals the current one.</summary>
    public SafeZoneState(
        SafeZonePhase phase,
        FixVec2 center,
        Fixed32 radius,
        FixVec2 targetCenter,
        Fixed32 targetRadius,
        int drainPercentPerSecond,
        bool isActive,
        bool isShrinking,
        int ticksRemaining)
    {
        Phase = phase;
        Center = center;
        Radius = radius;
        TargetCenter = targetCenter;
        TargetRadius = targetRadius;
        DrainPercentPerSecond = drainPercentPerSecond;
        IsActive = isActive;
        IsShrinking = isShrinking;
        TicksRemaining = ticksRemaining;
        PreviousCenter = center;
        PreviousRadius = radius;
    }

    private SafeZoneState(in SafeZoneState current, FixVec2 previousCenter, Fixed32 previousRadius)
        : this(current.Phase, current.Center, current.Radius, current.TargetCenter, current.TargetRadius,
            current.DrainPercentPerSecond, current.IsActive, current.IsShrinking, current.TicksRemaining)
    {
        PreviousCenter = previousCenter;
        PreviousRadius = previousRadius;
    }

    /// <summary>Current schedule phase.</summary>
    public SafeZonePhase Phase { get; }

    /// <summary>Center of the safe circle.</summary>
    public FixVec2 Center { get; }

    /// <summary>Radius of the safe circle; Maws beyond it burn while the zone is active.</summary>
    public Fixed32 Radius { get; }

    /// <summary>Center the current phase ends at.</summary>
    public FixVec2 TargetCenter { get; }

    /// <summary>Radius the current phase ends at.</summary>
    public Fixed32 TargetRadius { get; }

    /// <summary>Share of a burning Maw's mass the fire takes per second.</summary>
    public int DrainPercentPerSecond { get; }

    /// <summary>True while the fire burns outside the circle.</summary>
    public bool IsActive { get; }

    /// <summary>True while the circle is closing.</summary>
    public bool IsShrinking { get; }

    /// <summary>Ticks until the current phase ends.</summary>
    public int TicksRemaining { get; }

    /// <summary>Center one tick earlier, for interpolation.</summary>
    public FixVec2 PreviousCenter { get; }

    /// <summary>Radius one tick earlier, for interpolation.</summary>
    public Fixed32 PreviousRadius { get; }

    /// <summary>Returns this state remembering the circle of the tick before.</summary>
    public SafeZoneState WithPrevious(FixVec2 previousCenter, Fixed32 previousRadius)
    {
        return new SafeZoneState(this, previousCenter, previousRadius);
    }
}
