/*
 * Holds the colours a UI subtree inherits, for panels, images and scroll views that set UseTheme.
 * The panel colour, image tint and scrollbar defaults equal those components' own defaults, so a
 * default theme matches them.
 */
using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>Colors inherited by the entity's UI subtree for components with UseTheme set.</summary>
public sealed class UiThemeComponent : Component
{
    public Color PanelColor { get; set; } = new(0.10f, 0.11f, 0.14f, 0.92f);
    public Color ImageTint { get; set; } = Color.White;
    public Color TextColor { get; set; } = new(0.92f, 0.93f, 0.96f, 1f);
    public Color ButtonNormalColor { get; set; } = new(0.18f, 0.20f, 0.24f, 1f);
    public Color ButtonHoverColor { get; set; } = new(0.28f, 0.32f, 0.40f, 1f);
    public Color ButtonPressedColor { get; set; } = new(0.12f, 0.14f, 0.18f, 1f);
    public Color ButtonFocusedColor { get; set; } = new(0.34f, 0.38f, 0.48f, 1f);
    /// <summary>
    /// Only the disabled state lowers alpha, to 0.45, so a disabled button also lets what lies
    /// behind it show through.
    /// </summary>
    public Color ButtonDisabledColor { get; set; } = new(0.18f, 0.18f, 0.18f, 0.45f);
    public Color ScrollbarTrackColor { get; set; } = new(0.10f, 0.11f, 0.13f, 0.6f);
    public Color ScrollbarThumbColor { get; set; } = new(0.45f, 0.48f, 0.55f, 0.9f);
}
