namespace Lornera.Engine.Scene;

/// <summary>Light kinds, in the order the shaders encode them (dirCone.w: 0 directional, 1 point, 2+ spot).</summary>
public enum LightType
{
    Directional,
    Point,
    Spot,
}

public enum ProjectionKind
{
    Perspective,
    Orthographic,
}

/// <summary>Tone-mapping operator, numbered as the HDR composite shader's <c>params.w</c>.</summary>
public enum TonemapMode
{
    Aces,
    Reinhard,
    Filmic,
    None,
}

/// <summary>glTF alpha modes.</summary>
public enum AlphaMode
{
    Opaque,
    Mask,
    Blend,
}
