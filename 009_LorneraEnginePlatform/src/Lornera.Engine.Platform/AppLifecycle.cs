using System;

namespace Lornera.Engine.Platform;

/// <summary>
/// Lifecycle of an application (pause/resume on mobile and web).
/// </summary>
public sealed class AppLifecycle
{
    /// <summary>Current state.</summary>
    public AppState State { get; private set; }

    /// <summary>Fires on any state change.</summary>
    public event Action<AppState, AppState>? StateChanged;

    /// <summary>Whether the game has focus (desktop).</summary>
    public bool HasFocus { get; private set; } = true;

    /// <summary>Event about focus change.</summary>
    public event Action<bool>? FocusChanged;

    /// <summary>Low memory event (mobile platforms).</summary>
    public event Action? LowMemory;

    /// <summary>Pauses the application.</summary>
    public void Pause()
    {
        // Pause is ignored while suspended, so from Suspended only Resume changes the state; a
        // late pause request cannot turn a suspension into a pause.
        if (State != AppState.Suspended)
        {
            Transition(AppState.Paused);
        }
    }

    /// <summary>Resumes the application.</summary>
    public void Resume() => Transition(AppState.Running);

    /// <summary>Suspends the application (mobile background).</summary>
    public void Suspend() => Transition(AppState.Suspended);

    /// <summary>Whether the main loop should advance game logic.</summary>
    public bool ShouldTick => State == AppState.Running;

    /// <summary>Records focus change (called by the platform).</summary>
    public void SetFocus(bool focused)
    {
        // Repeated reports of the same focus are dropped, so FocusChanged fires only on an actual
        // change.
        if (HasFocus == focused)
        {
            return;
        }

        HasFocus = focused;
        FocusChanged?.Invoke(focused);
    }

    /// <summary>Notifies of memory shortage (caches can be freed).</summary>
    public void NotifyLowMemory() => LowMemory?.Invoke();

    private void Transition(AppState next)
    {
        // Requests for the current state raise no event, so StateChanged always receives two
        // different states.
        if (State == next)
        {
            return;
        }

        AppState previous = State;
        State = next;
        StateChanged?.Invoke(previous, next);
    }
}
