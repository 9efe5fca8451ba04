using Lornera.Engine.Core;

namespace HollowCrown.Core;

/// <summary>Kinds of events one tick reports to presentation and audio.</summary>
public enum SimulationEventKind : byte
{
    /// <summary>Actor swallowed the Subject Maw; Value is the mass gained.</summary>
    MawConsumed,

    /// <summary>Actor changed level; Subject is the old level and Value the new one.</summary>
    LevelChanged,

    /// <summary>Subject prop started falling into Actor; Value is the fall length in ticks.</summary>
    PropFallStarted,

    /// <summary>Actor finished swallowing the Subject prop; Value is the mass gained.</summary>
    PropConsumed,

    /// <summary>The safe zone entered a new phase; Value is the new <see cref="SafeZonePhase"/>.</summary>
    SafeZonePhaseChanged,

    /// <summary>Actor left the safe zone.</summary>
    MawEnteredFire,

    /// <summary>Actor returned inside the safe zone.</summary>
    MawExitedFire,

    /// <summary>Actor burned to zero mass in the fire.</summary>
    MawConsumedByFire,

    /// <summary>The match ended; Actor is the winner (zero for none) and Value its mass.</summary>
    MatchCompleted,
}

/// <summary>One ordered event from the most recent tick.</summary>
/// <param name="Kind">What happened.</param>
/// <param name="Tick">Tick index the event belongs to.</param>
/// <param name="ActorId">Maw that acted, or zero.</param>
/// <param name="SubjectId">Maw, prop or old level acted upon, or zero.</param>
/// <param name="Position">World position of the event.</param>
/// <param name="Value">Kind-specific amount.</param>
public readonly record struct SimulationEvent(
    SimulationEventKind Kind,
    long Tick,
    int ActorId,
    int SubjectId,
    FixVec2 Position,
    int Value);
