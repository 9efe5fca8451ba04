namespace Lornera.Engine.Framework;

/// <summary>Per-child sizing hints for a parent <see cref="UiLayoutGroupComponent"/>.</summary>
public sealed class UiLayoutElementComponent : Component
{
    public bool IgnoreLayout { get; set; }
    /// <summary>Use the measured text/image size when no preferred width is set.</summary>
    public bool UseIntrinsicWidth { get; set; }
    public bool UseIntrinsicHeight { get; set; }
    public float MinWidth { get; set; }
    public float MinHeight { get; set; }
    public float PreferredWidth { get; set; }
    public float PreferredHeight { get; set; }
    /// <summary>Share of the leftover main-axis space.</summary>
    public float FlexibleWidth { get; set; }
    public float FlexibleHeight { get; set; }
}
