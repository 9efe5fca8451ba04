/*
 * Holds an immutable font atlas: a one-byte-per-pixel image of width × height samples, plus glyph
 * rectangles, line metrics and kerning adjustments, and can write it out as a little-endian binary
 * blob. The constructor validates its inputs, sorts glyphs by code point and kerning pairs by left
 * then right code point, and builds two dictionaries so lookups don't scan the arrays. After
 * construction nothing changes. The public collections are read-only views over the sorted arrays,
 * and ToBytes writes them in that same sorted order after a fixed header.
 */
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Text;

namespace Lornera.Engine.Scene;

public sealed class GlyphAtlas
{
    /// <summary>
    /// ToBytes writes this first, followed by Version, so readers can identify the format before
    /// parsing anything else.
    /// </summary>
    public const uint Magic = 0x5446_5143U; // CQFT
    public const int Version = 2;
    public const int LegacyVersion = 1;
    public const int MaxDimension = 4096;
    public const int MaxPixels = 4096 * 4096;
    public const int MaxGlyphs = 4096;
    public const int MaxKerningPairs = 262_144;
    /// <summary>
    /// Upper bound on the ToBytes output; it is checked only after the whole blob has been written
    /// into memory.
    /// </summary>
    public const int MaxSerializedBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Holds one byte per atlas pixel; the constructor requires exactly width * height bytes.
    /// </summary>
    private readonly byte[] _coverage;
    private readonly FontGlyph[] _glyphs;
    private readonly FontKerningPair[] _kerning;
    private readonly ReadOnlyCollection<FontGlyph> _glyphView;
    private readonly ReadOnlyCollection<FontKerningPair> _kerningView;
    /// <summary>
    /// Maps each code point to its index in the sorted _glyphs array; the constructor also uses it
    /// to detect duplicate glyphs.
    /// </summary>
    private readonly Dictionary<int, int> _glyphIndices;
    /// <summary>
    /// Keyed by PairKey(left, right), so one long packs both code points of a pair.
    /// </summary>
    private readonly Dictionary<long, float> _kerningValues;

    public GlyphAtlas(
        int width,
        int height,
        float pixelHeight,
        float ascent,
        float descent,
        float lineGap,
        int fallbackCodePoint,
        IEnumerable<FontGlyph> glyphs,
        IEnumerable<FontKerningPair>? kerning,
        ReadOnlySpan<byte> coverage,
        GlyphAtlasEncoding encoding = GlyphAtlasEncoding.Coverage,
        float distanceRange = 0f)
    {
        ArgumentNullException.ThrowIfNull(glyphs);
        ValidateDimension(width, nameof(width));
        ValidateDimension(height, nameof(height));
        // Checked arithmetic throws instead of wrapping, although with both dimensions at most
        // 4096 the product peaks at 16,777,216.
        int expectedCoverage = checked(width * height);
        if (expectedCoverage > MaxPixels)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Font atlas exceeds the pixel limit.");
        }

        if (coverage.Length != expectedCoverage)
        {
            throw new ArgumentException("Coverage length must equal width * height exactly.", nameof(coverage));
        }
        if (!Enum.IsDefined(encoding))
        {
            throw new ArgumentOutOfRangeException(nameof(encoding));
        }
        // Coverage atlases must pass exactly 0; any other encoding needs a finite range in [1,
        // 64]. For example, an SDF atlas with range 0.5 is rejected.
        if (encoding == GlyphAtlasEncoding.Coverage
            ? distanceRange != 0f
            : !float.IsFinite(distanceRange) || distanceRange is < 1f or > 64f)
        {
            throw new ArgumentOutOfRangeException(
                nameof(distanceRange),
                encoding == GlyphAtlasEncoding.Coverage
                    ? "Coverage atlases must use a zero distance range."
                    : "SDF distance range must be finite and in [1, 64] pixels.");
        }
        ValidateMetric(pixelHeight, nameof(pixelHeight), positive: true);
        ValidateMetric(ascent, nameof(ascent));
        ValidateMetric(descent, nameof(descent));
        ValidateMetric(lineGap, nameof(lineGap));
        // Requiring ascent > descent keeps ascent - descent positive. lineGap may still be
        // negative enough to cancel it, which the next check catches.
        if (ascent <= descent)
        {
            throw new ArgumentException("Font ascent must be greater than descent.", nameof(ascent));
        }
        // Example: ascent 10, descent -2, lineGap -12 gives 0, which is rejected below. With
        // lineGap 2 it gives 14.
        float lineHeight = ascent - descent + lineGap;
        if (!float.IsFinite(lineHeight) || lineHeight <= 0f)
        {
            throw new ArgumentException("Font line height must be positive and finite.", nameof(lineGap));
        }
        ValidateScalar(fallbackCodePoint, nameof(fallbackCodePoint));

        // Glyphs are sorted before indexing, so Glyphs, the index dictionary and the serialized
        // order all follow ascending code point.
        _glyphs = glyphs.OrderBy(static glyph => glyph.CodePoint).ToArray();
        if (_glyphs.Length is < 1 or > MaxGlyphs)
        {
            throw new ArgumentOutOfRangeException(nameof(glyphs), $"A font atlas must contain 1..{MaxGlyphs} glyphs.");
        }

        _glyphIndices = new Dictionary<int, int>(_glyphs.Length);
        for (int i = 0; i < _glyphs.Length; i++)
        {
            FontGlyph glyph = _glyphs[i];
            ValidateGlyph(glyph, width, height);
            // TryAdd fails on a second glyph with the same code point, which rejects duplicates.
            if (!_glyphIndices.TryAdd(glyph.CodePoint, i))
            {
                throw new ArgumentException($"Duplicate glyph U+{glyph.CodePoint:X}.", nameof(glyphs));
            }
        }
        // This guarantee is what lets GetGlyphOrFallback index the dictionary without a
        // TryGetValue.
        if (!_glyphIndices.ContainsKey(fallbackCodePoint))
        {
            throw new ArgumentException("Fallback code point must have a glyph entry.", nameof(fallbackCodePoint));
        }
        // Runs after per-glyph bounds checks, so every rectangle compared here already lies inside
        // the atlas.
        ValidateNoOverlaps(_glyphs);

        // A null kerning argument is treated as an empty set.
        _kerning = (kerning ?? Array.Empty<FontKerningPair>())
            .OrderBy(static pair => pair.LeftCodePoint)
            .ThenBy(static pair => pair.RightCodePoint)
            .ToArray();
        if (_kerning.Length > MaxKerningPairs)
        {
            throw new ArgumentOutOfRangeException(nameof(kerning), $"Kerning exceeds the {MaxKerningPairs}-pair limit.");
        }

        _kerningValues = new Dictionary<long, float>(_kerning.Length);
        foreach (FontKerningPair pair in _kerning)
        {
            // Both sides must name a glyph in the atlas, so every stored pair refers to known
            // glyphs.
            if (!_glyphIndices.ContainsKey(pair.LeftCodePoint) || !_glyphIndices.ContainsKey(pair.RightCodePoint))
            {
                throw new ArgumentException("Kerning pairs must reference glyphs present in the atlas.", nameof(kerning));
            }
            ValidateMetric(pair.Adjustment, nameof(kerning));
            long key = PairKey(pair.LeftCodePoint, pair.RightCodePoint);
            // Kerning pairs count as duplicates when both code points match, regardless of their
            // adjustments.
            if (!_kerningValues.TryAdd(key, pair.Adjustment))
            {
                throw new ArgumentException("Duplicate kerning pair.", nameof(kerning));
            }
        }

        Width = width;
        Height = height;
        PixelHeight = pixelHeight;
        Ascent = ascent;
        Descent = descent;
        LineGap = lineGap;
        FallbackCodePoint = fallbackCodePoint;
        Encoding = encoding;
        DistanceRange = distanceRange;
        // Copying the span means later writes to the caller's buffer do not change this atlas.
        _coverage = coverage.ToArray();
        _glyphView = Array.AsReadOnly(_glyphs);
        _kerningView = Array.AsReadOnly(_kerning);
    }

    public int Width { get; }
    public int Height { get; }
    public float PixelHeight { get; }
    public float Ascent { get; }
    public float Descent { get; }
    public float LineGap { get; }
    /// <summary>
    /// Recomputed on each access from the same values the constructor validated, so it stays
    /// positive and finite.
    /// </summary>
    public float LineHeight => Ascent - Descent + LineGap;
    public int FallbackCodePoint { get; }
    /// <summary>Interpretation of the atlas sample.</summary>
    public GlyphAtlasEncoding Encoding { get; }
    /// <summary>Distance range `d` of the alpha field, in atlas pixels. Zero for coverage atlases.</summary>
    public float DistanceRange { get; }
    /// <summary>
    /// Exposes the internal array as read-only memory without copying.
    /// </summary>
    public ReadOnlyMemory<byte> Coverage => _coverage;
    public IReadOnlyList<FontGlyph> Glyphs => _glyphView;
    public IReadOnlyList<FontKerningPair> KerningPairs => _kerningView;

    public bool TryGetGlyph(int codePoint, out FontGlyph glyph)
    {
        if (_glyphIndices.TryGetValue(codePoint, out int index))
        {
            glyph = _glyphs[index];
            return true;
        }
        glyph = default;
        return false;
    }

    public FontGlyph GetGlyphOrFallback(int codePoint)
    {
        // The fallback lookup cannot throw, because the constructor rejects atlases whose fallback
        // has no glyph.
        int index = _glyphIndices.TryGetValue(codePoint, out int found) ? found : _glyphIndices[FallbackCodePoint];
        return _glyphs[index];
    }

    /// <summary>
    /// Returns 0 for any pair without an entry, including code points not in the atlas.
    /// </summary>
    public float GetKerning(int leftCodePoint, int rightCodePoint) =>
        _kerningValues.GetValueOrDefault(PairKey(leftCodePoint, rightCodePoint));

    /// <summary>
    /// Layout: a 56-byte header of fourteen 4-byte fields, then one record per glyph, then one per
    /// kerning pair, then the raw coverage bytes. BinaryWriter always emits little-endian values.
    /// </summary>
    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(Magic);
            writer.Write(Version);
            writer.Write(Width);
            writer.Write(Height);
            writer.Write(PixelHeight);
            writer.Write(Ascent);
            writer.Write(Descent);
            writer.Write(LineGap);
            writer.Write(FallbackCodePoint);
            // These counts let a reader size the glyph, kerning and coverage sections before
            // reading them.
            writer.Write(_glyphs.Length);
            writer.Write(_kerning.Length);
            writer.Write(_coverage.Length);
            writer.Write((int)Encoding);
            writer.Write(DistanceRange);
            foreach (FontGlyph glyph in _glyphs)
            {
                writer.Write(glyph.CodePoint);
                writer.Write(glyph.Advance);
                writer.Write(glyph.BearingX);
                writer.Write(glyph.BearingY);
                writer.Write(glyph.AtlasX);
                writer.Write(glyph.AtlasY);
                writer.Write(glyph.Width);
                writer.Write(glyph.Height);
            }
            foreach (FontKerningPair pair in _kerning)
            {
                writer.Write(pair.LeftCodePoint);
                writer.Write(pair.RightCodePoint);
                writer.Write(pair.Adjustment);
            }
            // Writing a byte array adds no length prefix; the coverage length is already stored in
            // the header.
            writer.Write(_coverage);
            // Flushing pushes any buffered bytes into the stream so Length reflects the full blob
            // before the size check.
            writer.Flush();
            if (stream.Length > MaxSerializedBytes)
            {
                throw new InvalidOperationException("Serialized font exceeds the CQFT size limit.");
            }
            return stream.ToArray();
        }
    }

    private static void ValidateDimension(int value, string name)
    {
        if (value is < 1 or > MaxDimension)
        {
            throw new ArgumentOutOfRangeException(name, $"Font atlas dimensions must be 1..{MaxDimension}.");
        }
    }

    private static void ValidateGlyph(FontGlyph glyph, int atlasWidth, int atlasHeight)
    {
        ValidateScalar(glyph.CodePoint, nameof(glyph.CodePoint));
        ValidateMetric(glyph.Advance, nameof(glyph.Advance));
        ValidateMetric(glyph.BearingX, nameof(glyph.BearingX));
        ValidateMetric(glyph.BearingY, nameof(glyph.BearingY));
        if (glyph.Advance < 0f)
        {
            throw new ArgumentException("Glyph advance cannot be negative.");
        }
        if (glyph.Width < 0 || glyph.Height < 0 || glyph.AtlasX < 0 || glyph.AtlasY < 0)
        {
            throw new ArgumentException("Glyph atlas rectangles cannot contain negative values.");
        }
        // The long casts stop AtlasX + Width from overflowing int, for example AtlasX =
        // int.MaxValue with Width = 1.
        if ((long)glyph.AtlasX + glyph.Width > atlasWidth || (long)glyph.AtlasY + glyph.Height > atlasHeight)
        {
            throw new ArgumentException("Glyph rectangle lies outside the atlas.");
        }
        // A glyph with no bitmap, such as a space, must be 0 × 0; a 0 × 5 rectangle is rejected.
        if ((glyph.Width == 0) != (glyph.Height == 0))
        {
            throw new ArgumentException("A glyph bitmap must have both dimensions zero or both non-zero.");
        }
    }

    /// <summary>
    /// Compares every pair of glyphs that have bitmaps. At most 4096 glyphs gives about 8.4 million
    /// comparisons.
    /// </summary>
    private static void ValidateNoOverlaps(FontGlyph[] glyphs)
    {
        for (int i = 0; i < glyphs.Length; i++)
        {
            FontGlyph first = glyphs[i];
            // Testing Width alone is enough here, since ValidateGlyph already made Width and
            // Height zero together.
            if (first.Width == 0)
            {
                continue;
            }
            for (int j = i + 1; j < glyphs.Length; j++)
            {
                FontGlyph second = glyphs[j];
                if (second.Width == 0)
                {
                    continue;
                }
                // Rectangles are half-open, so touching edges do not count. For example, x = 0
                // with width 10 against x = 10 fails on 10 > 10.
                bool overlaps = first.AtlasX < second.AtlasX + second.Width
                    && first.AtlasX + first.Width > second.AtlasX
                    && first.AtlasY < second.AtlasY + second.Height
                    && first.AtlasY + first.Height > second.AtlasY;
                if (overlaps)
                {
                    throw new ArgumentException("Glyph rectangles overlap.", nameof(glyphs));
                }
            }
        }
    }

    private static void ValidateMetric(float value, string name, bool positive = false)
    {
        // Accepts finite values with magnitude up to 65,536. With positive set, it also rejects
        // zero and negatives, as used for pixelHeight.
        if (!float.IsFinite(value) || MathF.Abs(value) > 65_536f || (positive && value <= 0f))
        {
            throw new ArgumentOutOfRangeException(name, "Font metrics must be finite and bounded.");
        }
    }

    private static void ValidateScalar(int value, string name)
    {
        // Rune.IsValid rejects surrogates U+D800–U+DFFF and anything outside 0..0x10FFFF,
        // including negative values.
        if (!Rune.IsValid(value))
        {
            throw new ArgumentOutOfRangeException(name, "Value must be a Unicode scalar.");
        }
    }

    /// <summary>
    /// The uint cast stops a negative right value from sign-extending over the left half. For
    /// example, left 0x41 and right 0x56 give 0x0000004100000056.
    /// </summary>
    private static long PairKey(int left, int right) => ((long)left << 32) | (uint)right;
    private static int ReadI32(ReadOnlySpan<byte> bytes, ref int cursor)
    { int value = BinaryPrimitives.ReadInt32LittleEndian(bytes[cursor..]); cursor += 4; return value; }
    private static uint ReadU32(ReadOnlySpan<byte> bytes, ref int cursor)
    { uint value = BinaryPrimitives.ReadUInt32LittleEndian(bytes[cursor..]); cursor += 4; return value; }
    private static float ReadF32(ReadOnlySpan<byte> bytes, ref int cursor) => BitConverter.Int32BitsToSingle(ReadI32(bytes, ref cursor));
}
