using Lornera.Engine.Core;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

public sealed class UiTextComponent : Component
{
    public string Text { get; set; } = "Text";
    public Color Color { get; set; } = Color.White;
    public HudAlign Alignment { get; set; }
    public float PixelHeight { get; set; } = 20.0f;
    public bool Visible { get; set; } = true;

    /// <summary>
    /// When true, this text takes its color from the UI theme.
    /// Individual labels can opt out by setting UseTheme = false.
    /// </summary>
    public bool UseTheme { get; set; } = true;
    /// <summary>
    /// The enum properties without an initializer start at their zero member. Only Overflow has an
    /// explicit default, Clip.
    /// </summary>
    public TextVerticalAlignment VerticalAlignment { get; set; }
    public TextWrapMode Wrap { get; set; }
    public TextOverflowMode Overflow { get; set; } = TextOverflowMode.Clip;
    /// <summary>
    /// Starts at 0. This component puts no range on it.
    /// </summary>
    public int MaxLines { get; set; }
}
