using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>Mutable deterministic state of one spawned prop; the simulation owns the fields, callers read copies.</summary>
public struct PropState
{
    internal int IdValue;
    internal PropKind KindValue;
    internal FixVec2 PositionValue;
    internal PropLifecycle LifecycleValue;
    internal int ConsumeOwnerIdValue;
    internal int FallingTotalTicksValue;
    internal int FallingTicksRemainingValue;
    internal FixVec2 PreviousPositionValue;
    internal Fixed32 PreviousFallingProgressValue;

    /// <summary>Stable one-based identity in layout order.</summary>
    public readonly int Id => IdValue;

    /// <summary>Catalog kind.</summary>
    public readonly PropKind Kind => KindValue;

    /// <summary>Center in simulation X/Y meters.</summary>
    public readonly FixVec2 Position => PositionValue;

    /// <summary>Consumption lifecycle.</summary>
    public readonly PropLifecycle Lifecycle => LifecycleValue;

    /// <summary>Maw the prop is falling into or was swallowed by, or zero.</summary>
    public readonly int ConsumeOwnerId => ConsumeOwnerIdValue;

    /// <summary>Center before the most recent tick, for interpolation.</summary>
    public readonly FixVec2 PreviousPosition => PreviousPositionValue;

    /// <summary>Fall progress before the most recent tick, for interpolation.</summary>
    public readonly Fixed32 PreviousFallingProgress => PreviousFallingProgressValue;

    /// <summary>Fall progress from zero (standing) to one (swallowed).</summary>
    public readonly Fixed32 FallingProgress
    {
        get
        {
            if (LifecycleValue == PropLifecycle.Consumed)
                return Fixed32.One;
            if (LifecycleValue != PropLifecycle.Falling || FallingTotalTicksValue <= 0)
                return Fixed32.Zero;

            long elapsed = FallingTotalTicksValue - FallingTicksRemainingValue;
            return Fixed32.FromRaw((int)(elapsed * Fixed32.One.Raw / FallingTotalTicksValue));
        }
    }
}
