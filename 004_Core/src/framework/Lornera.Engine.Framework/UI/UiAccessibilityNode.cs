namespace Lornera.Engine.Framework;

/// <summary>One entry of the world's read-only UI accessibility snapshot.</summary>
public readonly record struct UiAccessibilityNode(
    Entity Entity,
    UiAccessibilityRole Role,
    string Label,
    string Hint,
    string Value,
    UiRect Bounds,
    bool Focusable,
    bool Focused,
    bool Disabled,
    UiAccessibilityLiveRegion LiveRegion,
    Entity? Parent,
    bool ModalRoot,
    bool CanActivate);
