/*
 * Turns a string into positioned, textured glyph quads measured against a glyph atlas, then draws
 * those quads through a sprite batcher. Layout validates the options, walks the text's Unicode
 * scalars to build lines with kerning, tab stops and optional word or character wrapping, then
 * aligns each line inside the bounds. It turns every visible glyph into a destination rectangle
 * and a normalized atlas UV range, and can clip both to the bounds. The immutable TextLayout keeps
 * the atlas it was built from, and Draw rejects a layout whose atlas is not the font's own data.
 */
using System.Globalization;
using System.Text;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// Output of FontText.Layout: final glyph quads plus the measured block size and the number of
/// committed lines.
/// </summary>
public sealed class TextLayout
{
    private readonly PositionedGlyph[] _glyphs;
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<PositionedGlyph> _glyphView;

    internal TextLayout(
        GlyphAtlas atlas,
        PositionedGlyph[] glyphs,
        float width,
        float height,
        int lineCount)
    {
        Atlas = atlas;
        _glyphs = glyphs;
        // The view wraps the same array; Layout hands in a freshly built array, so nothing else
        // holds a reference to it.
        _glyphView = Array.AsReadOnly(glyphs);
        Width = width;
        Height = height;
        LineCount = lineCount;
    }

    /// <summary>
    /// Kept so Draw can check by reference that a layout matches the font being drawn.
    /// </summary>
    internal GlyphAtlas Atlas { get; }
    public IReadOnlyList<PositionedGlyph> Glyphs => _glyphView;
    public float Width { get; }
    public float Height { get; }
    public int LineCount { get; }
}

public static class FontText
{
    public static TextLayout Layout(
        GlyphAtlas atlas,
        string text,
        in Rect bounds,
        in TextLayoutOptions options)
    {
        ArgumentNullException.ThrowIfNull(atlas);
        ArgumentNullException.ThrowIfNull(text);
        ValidateBounds(bounds);
        // NaN and infinities fail IsFinite, so this one check rejects them along with zero,
        // negative and oversized heights.
        if (!float.IsFinite(options.PixelHeight) || options.PixelHeight <= 0f || options.PixelHeight > 4096f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "Text pixel height must be finite and in (0, 4096].");
        }

        if (options.MaxGlyphs < 1 || options.MaxGlyphs > 16384)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                $"MaxGlyphs must be 1..{16384}.");
        }

        if (options.TabWidthInSpaces is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(options), "Tab width must be 1..32 spaces.");

        // Enum.IsDefined rejects integers cast to these enum types, so the switches further down
        // only see named values.
        if (!Enum.IsDefined(options.Horizontal) || !Enum.IsDefined(options.Vertical) ||
            !Enum.IsDefined(options.Wrap) || !Enum.IsDefined(options.Overflow))
        {
            throw new ArgumentOutOfRangeException(nameof(options), "Text alignment value is invalid.");
        }

        // With a limit set, lines past it are dropped by BreakLine, but their text is still
        // consumed and still counts toward MaxGlyphs.
        if (options.MaxLines is < 0 or > 4096)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "MaxLines must be 0 (unlimited) or 1..4096.");
        }

        // All atlas metrics are multiplied by this factor; for example, an atlas rasterized at 32
        // px drawn at 16 px gives 0.5.
        float scale = options.PixelHeight / atlas.PixelHeight;
        int maxLines = options.MaxLines;
        float wrapWidth = bounds.Width;
        FontGlyph spaceGlyph = atlas.GetGlyphOrFallback(' ');
        // A tab stop is the width of N scaled spaces but never less than the pixel height, so a
        // space with zero advance still gives a positive step. For example, advance 8 at scale 0.5
        // with 4 spaces gives 16.
        float tabStep = MathF.Max(
            spaceGlyph.Advance * scale * options.TabWidthInSpaces,
            options.PixelHeight);

        // Mutable state shared by the local functions: the glyphs of the open line, the pen x
        // offset, the previous atlas code point for kerning, a scalar counter, the CRLF flag, and
        // whether the open line has content yet.
        List<Line> lines = [];
        List<ShapedGlyph> current = [];
        float pen = 0f;
        int? previous = null;
        int consumed = 0;
        bool pendingCarriageReturnLineFeed = false;
        bool currentHasContent = false;

        // Commits the open line only while under the line limit. Because MaxLines is 0 or at least
        // 1, the first call always commits, so the lines list is never empty afterward. Pen and
        // kerning restart for the next line.
        void BreakLine()
        {
            if (maxLines == 0 || lines.Count < maxLines)
                lines.Add(new Line(current, pen));
            current = [];
            pen = 0f;
            previous = null;
            currentHasContent = false;
        }

        void ShapeValue(int codePoint)
        {
            if (codePoint == '\t')
            {
                // Moves the pen to the next stop strictly past it: with step 16, pen 20 gives
                // floor(1.25)+1 = 2, so 32; pen 32 gives 48.
                pen = (MathF.Floor(pen / tabStep) + 1f) * tabStep;
                previous = null;
                currentHasContent = true;
                return;
            }

            // Other control characters draw nothing and take no space, but they break the kerning
            // pair.
            if (Rune.GetUnicodeCategory(new Rune(codePoint)) == UnicodeCategory.Control)
            {
                previous = null;
                return;
            }

            FontGlyph glyph = atlas.GetGlyphOrFallback(codePoint);
            // Kerning uses the resolved glyph's code point, so a fallback glyph is kerned as
            // itself.
            if (previous is { } left)
                pen += atlas.GetKerning(left, glyph.CodePoint) * scale;
            // Glyphs with an empty bitmap, such as spaces, still advance the pen but add no quad.
            if (glyph.Width > 0 && glyph.Height > 0)
                current.Add(new ShapedGlyph(codePoint, glyph, pen));
            pen += glyph.Advance * scale;
            previous = glyph.CodePoint;
            currentHasContent = true;
        }

        // Repeats ShapeValue's pen math without changing shared state, so a word can be measured
        // before it is committed. It does not treat control characters specially; the callers
        // never pass them in.
        float PreviewValue(int codePoint, float startPen, ref int? prior)
        {
            if (codePoint == '\t')
            {
                prior = null;
                return (MathF.Floor(startPen / tabStep) + 1f) * tabStep;
            }

            FontGlyph glyph = atlas.GetGlyphOrFallback(codePoint);
            float measured = startPen;
            if (prior is { } before)
                measured += atlas.GetKerning(before, glyph.CodePoint) * scale;
            measured += glyph.Advance * scale;
            prior = glyph.CodePoint;
            return measured;
        }

        float PreviewSequence(List<int> sequence, float startPen, ref int? prior)
        {
            float measured = startPen;
            foreach (int codePoint in sequence)
                measured = PreviewValue(codePoint, measured, ref prior);
            return measured;
        }

        // Measures the pending whitespace plus the word from the current pen. If the open line
        // already has content and the result passes the wrap width, the line breaks and the
        // whitespace is dropped. Otherwise the whitespace is shaped before the word. For example,
        // with width 100, pen 80, a space of 5 and a word of 30, the total is 115, so the word
        // starts a new line at 0. A word wider than the bounds on an empty line is placed anyway.
        // Whitespace at the start of a line is never shaped.
        void FlushWord(List<int> word, List<int> pendingWhitespace)
        {
            if (word.Count == 0) return;
            float preview = pen;
            int? prior = previous;
            if (currentHasContent)
                preview = PreviewSequence(pendingWhitespace, preview, ref prior);
            preview = PreviewSequence(word, preview, ref prior);

            if (currentHasContent && preview > wrapWidth)
            {
                BreakLine();
                pendingWhitespace.Clear();
            }
            else if (currentHasContent)
            {
                foreach (int whitespace in pendingWhitespace) ShapeValue(whitespace);
            }

            foreach (int value in word) ShapeValue(value);
            word.Clear();
            pendingWhitespace.Clear();
        }

        if (options.Wrap == TextWrapMode.Word)
        {
            List<int> word = [];
            List<int> pendingWhitespace = [];
            foreach (Rune rune in text.EnumerateRunes())
            {
                int value = rune.Value;
                // \r breaks the line and sets the flag, so a \n right after it is skipped; the
                // CRLF pair gives one break, and the skipped \n is not counted.
                if (pendingCarriageReturnLineFeed && value == '\n')
                {
                    pendingCarriageReturnLineFeed = false;
                    continue;
                }
                pendingCarriageReturnLineFeed = false;
                // Every other scalar counts, including newlines, whitespace and controls. Passing
                // the limit throws instead of truncating.
                if (++consumed > options.MaxGlyphs)
                {
                    throw new ArgumentException(
                        $"Text exceeds its {options.MaxGlyphs}-scalar layout limit.", nameof(text));
                }
                if (value is '\n' or '\r')
                {
                    FlushWord(word, pendingWhitespace);
                    // FlushWord returns early when the word is empty, so any whitespace left
                    // before a newline would otherwise carry onto the next line; it is discarded
                    // here.
                    pendingWhitespace.Clear();
                    BreakLine();
                    pendingCarriageReturnLineFeed = value == '\r';
                    continue;
                }

                UnicodeCategory category = Rune.GetUnicodeCategory(rune);
                // Tabs and Unicode space, line and paragraph separators all act as break
                // opportunities and collect as pending whitespace.
                bool whitespace = value == '\t' ||
                    category is UnicodeCategory.SpaceSeparator or
                                UnicodeCategory.LineSeparator or
                                UnicodeCategory.ParagraphSeparator;
                if (whitespace)
                {
                    FlushWord(word, pendingWhitespace);
                    pendingWhitespace.Add(value);
                }
                else if (category != UnicodeCategory.Control)
                {
                    word.Add(value);
                }
                else
                {
                    // A control character ends the current word and breaks kerning across it, but
                    // is itself never shaped.
                    FlushWord(word, pendingWhitespace);
                    previous = null;
                }
            }
            // Trailing whitespace with no word after it is never shaped, so it adds nothing to the
            // line width.
            FlushWord(word, pendingWhitespace);
        }
        else
        {
            foreach (Rune rune in text.EnumerateRunes())
            {
                int value = rune.Value;
                if (pendingCarriageReturnLineFeed && value == '\n')
                {
                    pendingCarriageReturnLineFeed = false;
                    continue;
                }
                pendingCarriageReturnLineFeed = false;
                if (++consumed > options.MaxGlyphs)
                {
                    throw new ArgumentException(
                        $"Text exceeds its {options.MaxGlyphs}-scalar layout limit.", nameof(text));
                }
                if (value is '\n' or '\r')
                {
                    BreakLine();
                    pendingCarriageReturnLineFeed = value == '\r';
                    continue;
                }
                // In Character mode, a line breaks before any glyph that would push the pen past
                // the bounds width. It only breaks once the line has content, so at least one
                // glyph always lands on each line. In the other modes, only explicit newlines
                // break lines.
                if (options.Wrap == TextWrapMode.Character &&
                    Rune.GetUnicodeCategory(rune) != UnicodeCategory.Control)
                {
                    int? prior = previous;
                    if (currentHasContent &&
                        PreviewValue(value, pen, ref prior) > bounds.Width)
                    {
                        BreakLine();
                    }
                }
                ShapeValue(value);
            }
        }
        // Commits the last open line, even when it is empty.
        BreakLine();

        // A line's width is its final pen position, which includes the last glyph's advance and
        // any tab gaps.
        float width = lines.Max(line => line.Width);
        float ascent = atlas.Ascent * scale;
        float descent = atlas.Descent * scale;
        float lineHeight = atlas.LineHeight * scale;
        // For example, 3 lines with line height 20, ascent 15 and descent -5 give 2 × 20 + (15 −
        // (−5)) = 60.
        float height = (lines.Count - 1) * lineHeight + (ascent - descent);
        // When the text is taller than the bounds, Center and Bottom place the top above bounds.Y.
        float top = options.Vertical switch
        {
            TextVerticalAlignment.Top => bounds.Y,
            TextVerticalAlignment.Center => bounds.Y + (bounds.Height - height) * 0.5f,
            TextVerticalAlignment.Bottom => bounds.Bottom - height,
            _ => throw new ArgumentOutOfRangeException(nameof(options))
        };

        var positioned = new List<PositionedGlyph>(lines.Sum(line => line.Glyphs.Count));
        for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            Line line = lines[lineIndex];
            // Alignment is worked out for each line from that line's own width, not the block's
            // width.
            float left = options.Horizontal switch
            {
                TextHorizontalAlignment.Left => bounds.X,
                TextHorizontalAlignment.Center => bounds.X + (bounds.Width - line.Width) * 0.5f,
                TextHorizontalAlignment.Right => bounds.Right - line.Width,
                _ => throw new ArgumentOutOfRangeException(nameof(options))
            };
            // Each baseline sits one ascent below the block top, then one scaled line height per
            // line further down.
            float baseline = top + ascent + lineIndex * lineHeight;

            foreach (ShapedGlyph shaped in line.Glyphs)
            {
                FontGlyph g = shaped.Glyph;
                // Bearings place the bitmap relative to the pen and baseline; subtracting BearingY
                // lifts the quad top above the baseline in y-down space.
                float x = left + shaped.X + g.BearingX * scale;
                float y = baseline - g.BearingY * scale;
                var destination = new Rect(x, y, g.Width * scale, g.Height * scale);
                // Atlas pixel rectangles are divided by the atlas size to give texture coordinates
                // from 0 to 1.
                float u0 = g.AtlasX / (float)atlas.Width;
                float v0 = g.AtlasY / (float)atlas.Height;
                float u1 = (g.AtlasX + g.Width) / (float)atlas.Width;
                float v1 = (g.AtlasY + g.Height) / (float)atlas.Height;

                // Intersects the quad with the bounds and skips glyphs that fall fully outside.
                // The kept fraction is mapped into the UV range, so the texture is cropped rather
                // than squashed. For example, a quad at x 90 with width 20 and a right bound of
                // 100 keeps s from 0 to 0.5, moving u1 to the midpoint.
                if (options.Overflow == TextOverflowMode.Clip)
                {
                    float cleftP = MathF.Max(destination.X, bounds.X);
                    float ctopP = MathF.Max(destination.Y, bounds.Y);
                    float crightP = MathF.Min(destination.Right, bounds.Right);
                    float cbottomP = MathF.Min(destination.Bottom, bounds.Bottom);
                    if (crightP <= cleftP || cbottomP <= ctopP) continue;
                    float s0 = (cleftP - destination.X) / destination.Width;
                    float s1 = (crightP - destination.X) / destination.Width;
                    float t0 = (ctopP - destination.Y) / destination.Height;
                    float t1 = (cbottomP - destination.Y) / destination.Height;
                    // The original u0 and v0 are saved because u0 and v0 are overwritten before u1
                    // and v1 are computed from them.
                    float clipU0 = u0;
                    float clipV0 = v0;
                    u0 = clipU0 + (u1 - clipU0) * s0;
                    u1 = clipU0 + (u1 - clipU0) * s1;
                    v0 = clipV0 + (v1 - clipV0) * t0;
                    v1 = clipV0 + (v1 - clipV0) * t1;
                    destination = new Rect(
                        cleftP, ctopP,
                        crightP - cleftP, cbottomP - ctopP);
                }

                positioned.Add(new PositionedGlyph(
                    shaped.SourceCodePoint,
                    g.CodePoint,
                    destination,
                    u0, v0, u1, v1));
            }
        }

        return new TextLayout(
            atlas,
            [.. positioned],
            width,
            height,
            lines.Count);
    }

    /// <summary>
    /// Sends each precomputed quad to the batch with the font texture and an optional tint; no
    /// layout work happens here.
    /// </summary>
    public static void Draw(
        SpriteBatcher batch,
        FontAtlas font,
        TextLayout layout,
        Color? color = null)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(font);
        ArgumentNullException.ThrowIfNull(layout);
        font.ThrowIfDisposed();
        // Only coverage-encoded atlases can be drawn here; signed-distance atlases need their own
        // renderer.
        if (font.Data.Encoding != GlyphAtlasEncoding.Coverage)
        {
            throw new InvalidOperationException(
                "Signed-distance fonts must be drawn with SignedDistanceFontRenderer.");
        }
        // UVs are only valid for the atlas the layout was measured against, so the font's data
        // must be that same instance.
        if (!ReferenceEquals(font.Data, layout.Atlas))
            throw new ArgumentException("TextLayout was produced by a different glyph atlas.", nameof(layout));

        foreach (PositionedGlyph glyph in layout.Glyphs)
        {
            Rect destination = glyph.Destination;
            batch.Draw(
                font.Texture,
                destination.X, destination.Y,
                destination.Width, destination.Height,
                glyph.U0, glyph.V0, glyph.U1, glyph.V1,
                color);
        }
    }

    /// <summary>
    /// Lays out against the font's own atlas and draws at once. The layout is returned so the
    /// caller can read its size or draw it again without re-shaping.
    /// </summary>
    public static TextLayout Draw(
        SpriteBatcher batch,
        FontAtlas font,
        string text,
        in Rect bounds,
        in TextLayoutOptions options,
        Color? color = null)
    {
        TextLayout layout = Layout(font.Data, text, bounds, options);
        Draw(batch, font, layout, color);
        return layout;
    }

    /// <summary>
    /// Zero width or height is allowed. In word mode, zero width puts each word on its own line.
    /// </summary>
    private static void ValidateBounds(in Rect bounds)
    {
        if (!float.IsFinite(bounds.X) || !float.IsFinite(bounds.Y) ||
            !float.IsFinite(bounds.Width) || !float.IsFinite(bounds.Height) ||
            bounds.Width < 0f || bounds.Height < 0f)
        {
            throw new ArgumentOutOfRangeException(nameof(bounds), "Text bounds must be finite with non-negative size.");
        }
    }

    /// <summary>
    /// X is the pen offset from the line start, before the bearing is applied.
    /// </summary>
    private readonly record struct ShapedGlyph(
        int SourceCodePoint,
        FontGlyph Glyph,
        float X);

    /// <summary>
    /// Width is the pen position when the line was committed.
    /// </summary>
    private sealed record Line(List<ShapedGlyph> Glyphs, float Width);
}
