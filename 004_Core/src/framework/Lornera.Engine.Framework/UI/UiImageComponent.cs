using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>A textured UI rectangle, optionally nine-sliced by its borders.</summary>
public sealed class UiImageComponent : Component
{
    public bool UseTheme { get; set; }
    public string TextureAsset { get; set; } = "";
    public Color Tint { get; set; } = Color.White;
    public bool PreserveAspect { get; set; }
    /// <summary>Nine-slice borders in source pixels.</summary>
    public float BorderLeft { get; set; }
    public float BorderTop { get; set; }
    public float BorderRight { get; set; }
    public float BorderBottom { get; set; }
    public bool Visible { get; set; } = true;
}
