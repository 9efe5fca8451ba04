namespace Lornera.Engine.Framework;

/// <summary>Authored accessibility semantics for a UI entity; unset text falls back to automatic labels.</summary>
public sealed class UiAccessibilityComponent : Component
{
    public UiAccessibilityRole Role { get; set; } = UiAccessibilityRole.Auto;
    public string Label { get; set; } = "";
    public string Hint { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>Hides this entity and its subtree from the accessibility snapshot.</summary>
    public bool Hidden { get; set; }
    public UiAccessibilityLiveRegion LiveRegion { get; set; } = UiAccessibilityLiveRegion.Off;
}
