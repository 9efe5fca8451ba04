using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>A filled rectangle behind the entity's UI content.</summary>
public sealed class UiPanelComponent : Component
{
    public bool UseTheme { get; set; } = true;
    public Color Color { get; set; } = new(0.10f, 0.11f, 0.14f, 0.92f);
    public bool Visible { get; set; } = true;
}
