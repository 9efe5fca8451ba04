using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>
/// Holds a button's pointer and focus flags plus its look settings. Only code inside this assembly
/// can set the flags.
/// </summary>
public sealed class UiButtonComponent : Component
{
    // ---------------------------------------------------------------
    // Transient interaction state
    // ---------------------------------------------------------------

    /// <summary>
    /// Pointer is currently over this button.
    /// </summary>
    public bool IsHovered { get; internal set; }

    /// <summary>
    /// Button is actively pressed.
    /// </summary>
    public bool IsPressed { get; internal set; }

    /// <summary>
    /// This button has UI keyboard focus.
    /// </summary>
    public bool IsFocused { get; internal set; }

    /// <summary>
    /// Counter that advances on every OnAttach / OnEnable / OnDisable /
    /// OnDetach transition.
    /// </summary>
    internal long LifecycleGeneration { get; private set; }

    public override void OnAttach()    => AdvanceLifecycle();
    public override void OnEnable()    => AdvanceLifecycle();
    /// <summary>
    /// Disabling first advances the generation, then drops hover, press and focus, so none of them
    /// survive the transition. Attach and enable only advance it.
    /// </summary>
    public override void OnDisable()
    {
        AdvanceLifecycle();
        ResetInteraction();
        ClearFocus();
    }
    public override void OnDetach()
    {
        AdvanceLifecycle();
        ResetInteraction();
        ClearFocus();
    }

    /// <summary>
    /// If a generation read earlier no longer matches, at least one lifecycle transition has
    /// happened since.
    /// </summary>
    private void AdvanceLifecycle() => LifecycleGeneration++;

    /// <summary>
    /// Focus is left untouched here. Use ClearFocus for that.
    /// </summary>
    internal void ResetInteraction()
    {
        IsHovered = false;
        IsPressed = false;
    }

    internal void ClearFocus() => IsFocused = false;

    // ---------------------------------------------------------------
    // Configurable state
    // ---------------------------------------------------------------

    /// <summary>
    /// When true, this button's colors come from the UI theme.
    /// Set UseTheme = false to keep the per-component colors below.
    /// </summary>
    public bool UseTheme { get; set; } = true;

    /// <summary>When false, the button does not react to interaction.</summary>
    public bool Interactable { get; set; } = true;

    /// <summary>When false, the button does not take focus.</summary>
    public bool Focusable { get; set; } = true;

    /// <summary>When false, the button is hidden.</summary>
    public bool Visible { get; set; } = true;

    /// <summary>When false, the button background is not drawn.</summary>
    public bool DrawBackground { get; set; } = true;

    // ---------------------------------------------------------------
    // State colors
    // ---------------------------------------------------------------

    public Color NormalColor   { get; set; } = new(0.18f, 0.20f, 0.24f, 1f);
    public Color HoverColor    { get; set; } = new(0.28f, 0.32f, 0.40f, 1f);
    public Color PressedColor  { get; set; } = new(0.12f, 0.14f, 0.18f, 1f);
    public Color FocusedColor  { get; set; } = new(0.34f, 0.38f, 0.48f, 1f);
    /// <summary>
    /// The disabled default is translucent (alpha 0.45), while the other state defaults are opaque.
    /// </summary>
    public Color DisabledColor { get; set; } = new(0.18f, 0.18f, 0.18f, 0.45f);
}
