/*
 * HudCommand is an immutable struct that describes one overlay draw: a plain rectangle, a text
 * label or an image. Hud2D records these commands in call order until Clear. Each static factory
 * fills the fields it does not use with fixed defaults: no text, Left and Top alignment, no wrap,
 * Overflow mode, zero borders with scale 1, and no clip. Clipping is added afterwards by WithClip,
 * which builds a clipped copy through AddClipped.
 */
using System.Collections.Generic;
using System.Buffers;
using System.Numerics;
using Lornera.Engine.Scene;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

/// <summary>
/// One draw command of the 2D HUD overlay: a rectangle, a text label or an image.
/// </summary>
public readonly struct HudCommand
{
    /// <summary>
    /// Only Label and LabelInRect set this to true. Rect and Image both leave it false and are told
    /// apart by ImageAsset through IsImage.
    /// </summary>
    public readonly bool IsText;
    public readonly float X, Y, W, H;
    public readonly Color Color;
    public readonly string? Text;      // when IsText
    public readonly float PixelHeight; // glyph height in pixels (when IsText)
    public readonly HudAlign Align;
    public readonly TextVerticalAlignment VerticalAlign;
    public readonly TextWrapMode Wrap;
    public readonly TextOverflowMode Overflow;
    /// <summary>
    /// Rect, Label and Image always store 0 here, and TextRect also passes 0 unless told otherwise.
    /// </summary>
    public readonly int MaxLines;
    /// <summary>
    /// Null for rectangles and text, so a non-null value marks an image command.
    /// </summary>
    public readonly string? ImageAsset;
    /// <summary>
    /// Only Image sets the four borders. Other commands store 0 for each, with BorderScale 1.
    /// </summary>
    public readonly float BorderLeft;
    public readonly float BorderTop;
    public readonly float BorderRight;
    public readonly float BorderBottom;
    public readonly float BorderScale;
    public readonly bool PreserveAspect;
    /// <summary>
    /// Only WithClip sets this to true. Otherwise the four clip fields stay at 0.
    /// </summary>
    public readonly bool HasClip;
    public readonly float ClipX;
    public readonly float ClipY;
    public readonly float ClipW;
    public readonly float ClipH;

    /// <summary>
    /// A Rect command is neither text nor image: IsText is false and ImageAsset is null.
    /// </summary>
    public bool IsImage => !IsText && ImageAsset is not null;

    /// <summary>
    /// The clip parameters default to unclipped, so the factories can leave them out.
    /// </summary>
    private HudCommand(
        bool isText, float x, float y, float w, float h, Color color,
        string? text, float px, HudAlign align,
        TextVerticalAlignment verticalAlign,
        TextWrapMode wrap,
        TextOverflowMode overflow,
        int maxLines,
        string? imageAsset,
        float borderLeft, float borderTop, float borderRight, float borderBottom,
        float borderScale, bool preserveAspect,
        bool hasClip = false, float clipX = 0f, float clipY = 0f,
        float clipW = 0f, float clipH = 0f)
    {
        IsText = isText; X = x; Y = y; W = w; H = h; Color = color;
        Text = text; PixelHeight = px; Align = align; VerticalAlign = verticalAlign;
        Wrap = wrap; Overflow = overflow; MaxLines = maxLines;
        ImageAsset = imageAsset;
        BorderLeft = borderLeft; BorderTop = borderTop;
        BorderRight = borderRight; BorderBottom = borderBottom;
        BorderScale = borderScale; PreserveAspect = preserveAspect;
        HasClip = hasClip; ClipX = clipX; ClipY = clipY;
        ClipW = clipW; ClipH = clipH;
    }

    public static HudCommand Rect(float x, float y, float w, float h, Color c)
        => new(false, x, y, w, h, c, null, 0f, HudAlign.Left, TextVerticalAlignment.Top, TextWrapMode.None, TextOverflowMode.Overflow, 0, null, 0f, 0f, 0f, 0f, 1f, false);

    /// <summary>
    /// Width and height are 0, so the label is placed at a point and positioned by align rather
    /// than laid out in a box.
    /// </summary>
    public static HudCommand Label(string text, float x, float y, float pixelHeight, Color c, HudAlign align)
        => new(true, x, y, 0f, 0f, c, text, pixelHeight, align, TextVerticalAlignment.Top, TextWrapMode.None, TextOverflowMode.Overflow, 0, null, 0f, 0f, 0f, 0f, 1f, false);

    public static HudCommand LabelInRect(
        string text, float x, float y, float width, float height, float pixelHeight,
        Color c, HudAlign align, TextVerticalAlignment verticalAlign, TextWrapMode wrap,
        TextOverflowMode overflow, int maxLines)
        => new(true, x, y, width, height, c, text, pixelHeight, align, verticalAlign, wrap, overflow, maxLines, null, 0f, 0f, 0f, 0f, 1f, false);

    /// <summary>
    /// This overload passes Top as the vertical alignment to the full LabelInRect.
    /// </summary>
    public static HudCommand LabelInRect(
        string text, float x, float y, float width, float height, float pixelHeight,
        Color c, HudAlign align, TextWrapMode wrap, TextOverflowMode overflow, int maxLines)
        => LabelInRect(text, x, y, width, height, pixelHeight, c, align,
            TextVerticalAlignment.Top, wrap, overflow, maxLines);

    public static HudCommand Image(
        string asset, float x, float y, float width, float height, Color tint,
        bool preserveAspect, float borderLeft, float borderTop,
        float borderRight, float borderBottom, float borderScale)
        => new(false, x, y, width, height, tint, null, 0f, HudAlign.Left, TextVerticalAlignment.Top,
            TextWrapMode.None, TextOverflowMode.Overflow, 0, asset, borderLeft, borderTop,
            borderRight, borderBottom, borderScale, preserveAspect);

    /// <summary>
    /// Copies every field and adds the clip rectangle. The original command is unchanged because
    /// the struct is readonly.
    /// </summary>
    internal HudCommand WithClip(float x, float y, float width, float height)
        => new(IsText, X, Y, W, H, Color, Text, PixelHeight, Align, VerticalAlign, Wrap, Overflow,
            MaxLines, ImageAsset, BorderLeft, BorderTop, BorderRight, BorderBottom, BorderScale,
            PreserveAspect, true, x, y, width, height);
}

public sealed class Hud2D
{
    /// <summary>
    /// Commands exposes this same list, not a copy, so callers see later additions and clears.
    /// </summary>
    private readonly List<HudCommand> _commands = new();

    /// <summary>Commands recorded since the last Clear.</summary>
    public IReadOnlyList<HudCommand> Commands => _commands;

    /// <summary>
    /// List.Clear empties the list but keeps its capacity, so the list can be refilled without
    /// reallocating.
    /// </summary>
    public void Clear() => _commands.Clear();

    public void Rect(float x, float y, float w, float h, Color color)
        => _commands.Add(HudCommand.Rect(x, y, w, h, color));

    public void Image(string asset, float x, float y, float width, float height, Color tint,
        bool preserveAspect = false, float borderLeft = 0f, float borderTop = 0f,
        float borderRight = 0f, float borderBottom = 0f, float borderScale = 1f)
        => _commands.Add(HudCommand.Image(asset, x, y, width, height, tint, preserveAspect,
            borderLeft, borderTop, borderRight, borderBottom, borderScale));

    /// <summary>
    /// With no alignment given, Left is used.
    /// </summary>
    public void Text(string text, float x, float y, float pixelHeight, Color color, HudAlign align = HudAlign.Left)
        => _commands.Add(HudCommand.Label(text, x, y, pixelHeight, color, align));

    /// <summary>
    /// Unlike Label, the defaults here are Word wrap and Clip overflow, with maxLines 0 and Top
    /// vertical alignment.
    /// </summary>
    public void TextRect(string text, float x, float y, float width, float height, float pixelHeight,
        Color color, HudAlign align = HudAlign.Left, TextWrapMode wrap = TextWrapMode.Word,
        TextOverflowMode overflow = TextOverflowMode.Clip, int maxLines = 0,
        TextVerticalAlignment verticalAlign = TextVerticalAlignment.Top)
        => _commands.Add(HudCommand.LabelInRect(text, x, y, width, height, pixelHeight, color,
            align, verticalAlign, wrap, overflow, maxLines));

    /// <summary>
    /// The clip rectangle is passed by in, and its X, Y, Width and Height are copied into the
    /// stored command.
    /// </summary>
    internal void AddClipped(HudCommand command, in UiRect clip)
        => _commands.Add(command.WithClip(clip.X, clip.Y, clip.Width, clip.Height));

    internal void Add(HudCommand command) => _commands.Add(command);
}
