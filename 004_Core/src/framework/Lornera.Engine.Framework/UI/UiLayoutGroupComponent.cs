namespace Lornera.Engine.Framework;

/// <summary>Arranges the entity's UI children in a row, column or grid.</summary>
public sealed class UiLayoutGroupComponent : Component
{
    public UiLayoutMode Mode { get; set; } = UiLayoutMode.Horizontal;
    public float PaddingLeft { get; set; }
    public float PaddingTop { get; set; }
    public float PaddingRight { get; set; }
    public float PaddingBottom { get; set; }
    public float SpacingX { get; set; }
    public float SpacingY { get; set; }
    /// <summary>Fixed child width; 0 shares the available space.</summary>
    public float ChildWidth { get; set; }
    /// <summary>Fixed child height; 0 shares the available space.</summary>
    public float ChildHeight { get; set; }
    /// <summary>Grid column count.</summary>
    public int Columns { get; set; } = 1;
    public bool Wrap { get; set; }
    public UiLayoutCrossAlignment CrossAlignment { get; set; } = UiLayoutCrossAlignment.Auto;
    public UiLayoutLineAlignment LineAlignment { get; set; } = UiLayoutLineAlignment.Start;
    /// <summary>Writes the laid-out content extent into a scroll view on the same entity.</summary>
    public bool AutoContentWidth { get; set; }
    public bool AutoContentHeight { get; set; }
}
