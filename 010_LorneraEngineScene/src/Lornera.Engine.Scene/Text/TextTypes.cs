using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>What an atlas texel holds: glyph coverage, or a signed distance (0.5 = the edge).</summary>
public enum GlyphAtlasEncoding
{
    Coverage,
    SignedDistance,
}

/// <summary>One glyph: metrics in atlas pixels at the atlas pixel height, and its atlas rectangle.</summary>
public readonly record struct FontGlyph(
    int CodePoint,
    float Advance,
    float BearingX,
    float BearingY,
    int AtlasX,
    int AtlasY,
    int Width,
    int Height);

/// <summary>Pen adjustment (atlas pixels) between two code points.</summary>
public readonly record struct FontKerningPair(int LeftCodePoint, int RightCodePoint, float Adjustment);

/// <summary>A laid-out glyph: its screen rectangle and atlas UVs.</summary>
public readonly record struct PositionedGlyph(
    int SourceCodePoint,
    int CodePoint,
    Rect Destination,
    float U0,
    float V0,
    float U1,
    float V1);

public enum TextHorizontalAlignment
{
    Left,
    Center,
    Right,
}

public enum TextVerticalAlignment
{
    Top,
    Center,
    Bottom,
}

public enum TextWrapMode
{
    None,
    Word,
    Character,
}

public enum TextOverflowMode
{
    Overflow,
    Clip,
    Ellipsis,
}

/// <summary>Layout settings for <see cref="FontText.Layout"/>.</summary>
public struct TextLayoutOptions
{
    public TextLayoutOptions() { }

    public float PixelHeight { get; set; } = 16f;
    public int MaxGlyphs { get; set; } = 4096;
    public int TabWidthInSpaces { get; set; } = 4;
    public TextHorizontalAlignment Horizontal { get; set; }
    public TextVerticalAlignment Vertical { get; set; }
    public TextWrapMode Wrap { get; set; }
    public TextOverflowMode Overflow { get; set; }
    /// <summary>0 = unlimited.</summary>
    public int MaxLines { get; set; }
}
