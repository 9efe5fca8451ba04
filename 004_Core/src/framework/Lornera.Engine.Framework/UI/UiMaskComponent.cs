namespace Lornera.Engine.Framework;

/// <summary>Clips the entity's UI descendants to its rectangle.</summary>
public sealed class UiMaskComponent : Component
{
    public bool ClipChildren { get; set; } = true;
}
