namespace Lornera.Engine.Framework;

/// <summary>One retained over-budget script callback, as reported by <see cref="ScriptExecutionWatchdog"/>.</summary>
public readonly struct ScriptExecutionIncident
{
    /// <summary>
    /// Values are stored as given; the watchdog bounds the text and clamps the elapsed time before
    /// building an incident.
    /// </summary>
    public ScriptExecutionIncident(ulong sequence, Guid entityId, string entityName, string componentType,
        ScriptExecutionPhase phase, double elapsedMilliseconds, double budgetMilliseconds, int strikes,
        int strikesToQuarantine, bool autoQuarantined, bool textTruncated, bool elapsedClamped)
    {
        Sequence = sequence;
        EntityId = entityId;
        EntityName = entityName;
        ComponentType = componentType;
        Phase = phase;
        ElapsedMilliseconds = elapsedMilliseconds;
        BudgetMilliseconds = budgetMilliseconds;
        Strikes = strikes;
        StrikesToQuarantine = strikesToQuarantine;
        AutoQuarantined = autoQuarantined;
        TextTruncated = textTruncated;
        ElapsedClamped = elapsedClamped;
    }

    /// <summary>
    /// Sequences start at 1, so zero marks a default value rather than a recorded incident.
    /// </summary>
    public ulong Sequence { get; }
    public Guid EntityId { get; }
    public string EntityName { get; }
    public string ComponentType { get; }
    public ScriptExecutionPhase Phase { get; }
    public double ElapsedMilliseconds { get; }
    public double BudgetMilliseconds { get; }
    /// <summary>
    /// Instance strikes for the scheduler slot, the event slot or the phase, capped at
    /// MaxStrikesToQuarantine.
    /// </summary>
    public int Strikes { get; }
    public int StrikesToQuarantine { get; }
    /// <summary>This incident quarantined the component instance.</summary>
    public bool AutoQuarantined { get; }
    /// <summary>The entity name or type name was cut to <see cref="ScriptExecutionWatchdog.MaxIncidentTextLength"/>.</summary>
    public bool TextTruncated { get; }
    /// <summary>The elapsed time was clamped to <see cref="ScriptExecutionWatchdog.MaxReportedElapsedMilliseconds"/>.</summary>
    public bool ElapsedClamped { get; }
    /// <summary>
    /// These are set through the initializer after construction, so a default incident reports zero
    /// type strikes and no type quarantine.
    /// </summary>
    public int TypeStrikes { get; init; }
    public int TypeStrikesToQuarantine { get; init; }
    /// <summary>This incident quarantined the component's whole runtime type.</summary>
    public bool TypeAutoQuarantined { get; init; }
}
