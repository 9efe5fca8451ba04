using System.Numerics;

namespace Lornera.Engine.Framework;

/// <summary>
/// Anchored placement inside the parent UI rectangle: anchors are fractions of the parent,
/// offsets are reference pixels added to the anchored edges. The default fills the parent.
/// </summary>
public sealed class UiRectTransformComponent : Component
{
    public Vector2 AnchorMin { get; set; } = Vector2.Zero;
    public Vector2 AnchorMax { get; set; } = Vector2.One;
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }

    /// <summary>Screen rectangle resolved by the last UI build.</summary>
    public UiRect ResolvedRect { get; internal set; }
}
