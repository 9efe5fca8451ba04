namespace Lornera.Engine.Platform;

/// <summary>
/// Manages the main loop frame rate. Determines whether the present
/// interval already paces the loop, or whether software pacing is needed.
/// </summary>
public sealed class FramePacer
{
    /// <summary>Target FPS.</summary>
    public double TargetFps { get; set; } = 60.0;

    /// <summary>Present mode.</summary>
    public PresentMode Mode { get; set; }

    /// <summary>
    /// Whether presenting paces the loop. Immediate mode does not pace it.
    /// </summary>
    public bool IsSwapChainPaced => Mode != PresentMode.Immediate;

    /// <summary>
    /// Calculates how many milliseconds to sleep after the frame work
    /// to hit the target FPS. 0 if the present interval already paces the loop.
    /// </summary>
    public double SleepMillis(double frameWorkMillis)
    {
        // In every mode except Immediate, presenting is taken to pace the loop, so there is no
        // software sleep. A zero or negative target also disables pacing.
        if (Mode != PresentMode.Immediate || TargetFps <= 0)
        {
            return 0;
        }

        // Frame budget minus the work already done. At 60 FPS the budget is 16.67 ms, so 10 ms of
        // work sleeps 6.67 ms. Work over budget gives 0, never a negative value.
        double sleepMillis = 1000.0 / TargetFps - frameWorkMillis;
        return sleepMillis > 0 ? sleepMillis : 0;
    }
}
