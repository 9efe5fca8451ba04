namespace Lornera.Engine.Framework;

/// <summary>The watchdog's observation of one finished script callback.</summary>
public readonly struct ScriptExecutionResult
{
    /// <summary>
    /// A default value (not quarantined, no strike, zero elapsed) is what End returns for a lease
    /// that is already completed or belongs to another watchdog.
    /// </summary>
    public ScriptExecutionResult(bool quarantined, bool newlyQuarantined, bool exceededBudget, int strikes,
        double elapsedMilliseconds)
    {
        Quarantined = quarantined;
        NewlyQuarantined = newlyQuarantined;
        ExceededBudget = exceededBudget;
        Strikes = strikes;
        ElapsedMilliseconds = elapsedMilliseconds;
    }

    /// <summary>The component (or its runtime type) is quarantined after this callback.</summary>
    public bool Quarantined { get; }

    /// <summary>This callback's strike is the one that quarantined it.</summary>
    public bool NewlyQuarantined { get; }

    public bool ExceededBudget { get; }

    /// <summary>Consecutive over-budget strikes for the observed phase or slot.</summary>
    public int Strikes { get; }

    /// <summary>
    /// Zero when the callback could not be timed. Otherwise at most MaxReportedElapsedMilliseconds.
    /// </summary>
    public double ElapsedMilliseconds { get; }
}
