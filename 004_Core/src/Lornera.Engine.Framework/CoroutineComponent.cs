namespace Lornera.Engine.Framework;

/// <summary>
/// Represents a coroutine wait that resumes after the given number of ticks.
/// </summary>
public readonly struct WaitForTicks
{
    public WaitForTicks(int ticks)
    {
        if (ticks < 1)
            throw new ArgumentOutOfRangeException(
                nameof(ticks),
                "A coroutine wait must be at least one tick.");

        Ticks = ticks;
    }

    /// <summary>
    /// At least one when built by the constructor; default(WaitForTicks) leaves it zero.
    /// </summary>
    public int Ticks { get; }

    public static WaitForTicks NextTick => new(1);
}
