using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>A textured quad at the entity, optionally a frame of a sprite sheet.</summary>
public sealed class SpriteRendererComponent : Component
{
    /// <summary>Atlas image (or a .sheet.json shorthand).</summary>
    public string TextureAsset { get; set; } = "";
    /// <summary>Optional sheet with named animations, durations, trim and pivots.</summary>
    public string SpriteSheetAsset { get; set; } = "";
    public string Animation { get; set; } = "";
    public float AnimationSpeed { get; set; } = 1f;
    public bool Playing { get; set; } = true;
    public int Frame { get; set; }
    /// <summary>0 uses the source frame or texture width.</summary>
    public float Width { get; set; }
    /// <summary>0 uses the source frame or texture height.</summary>
    public float Height { get; set; }
    public float PivotX { get; set; } = 0.5f;
    public float PivotY { get; set; } = 0.5f;
    /// <summary>
    /// The sheet can carry its own pivots (see SpriteSheetAsset); this flag chooses between them
    /// and PivotX/PivotY.
    /// </summary>
    public bool UseSheetPivot { get; set; }
    public bool FlipX { get; set; }
    public bool FlipY { get; set; }
    public Color Tint { get; set; } = Color.White;
    /// <summary>
    /// SortingLayer and OrderInLayer both default to 0, so new sprites all start in the same layer
    /// and slot.
    /// </summary>
    public int SortingLayer { get; set; }
    public int OrderInLayer { get; set; }
    public float YSortOffset { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>The light every lit 2D sprite receives before point lights add to it.</summary>
public sealed class Ambient2DComponent : Component
{
    public Color Color { get; set; } = Color.White;
    public float Intensity { get; set; } = 1f;
}

/// <summary>A 2D point light at the entity with optional deterministic flicker.</summary>
public sealed class PointLight2DComponent : Component
{
    public Color Color { get; set; } = Color.White;
    public float Radius { get; set; } = 5f;
    public float Intensity { get; set; } = 1f;
    public float FalloffExponent { get; set; } = 2f;
    /// <summary>
    /// FlickerAmount defaults to 0, so a new light is steady until it is set.
    /// </summary>
    public float FlickerAmount { get; set; }
    public float FlickerFrequency { get; set; }
    public float FlickerPhase { get; set; }
}
