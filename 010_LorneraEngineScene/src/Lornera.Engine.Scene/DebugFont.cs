using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// A built-in 3×5 pixel font drawn as solid quads from a white texture — for debug overlays and floating
/// combat text, with no font asset. Lower case draws as upper case; unknown characters draw as '?'.
/// One glyph pixel is <c>scale</c> units; each character advances 4 pixels.
/// </summary>
public static class DebugFont
{
    public const int GlyphWidth = 3, GlyphHeight = 5, Advance = 4;

    // Rows top to bottom, 3 bits each ('1' = lit).
    private static readonly Dictionary<char, string> Glyphs = new()
    {
        ['0'] = "111101101101111", ['1'] = "010110010010111", ['2'] = "111001111100111", ['3'] = "111001111001111",
        ['4'] = "101101111001001", ['5'] = "111100111001111", ['6'] = "111100111101111", ['7'] = "111001010010010",
        ['8'] = "111101111101111", ['9'] = "111101111001111",
        ['A'] = "010101111101101", ['B'] = "110101110101110", ['C'] = "011100100100011", ['D'] = "110101101101110",
        ['E'] = "111100110100111", ['F'] = "111100110100100", ['G'] = "011100101101011", ['H'] = "101101111101101",
        ['I'] = "111010010010111", ['J'] = "001001001101010", ['K'] = "101101110101101", ['L'] = "100100100100111",
        ['M'] = "101111111101101", ['N'] = "110101101101101", ['O'] = "010101101101010", ['P'] = "110101110100100",
        ['Q'] = "010101101110011", ['R'] = "110101110101101", ['S'] = "011100010001110", ['T'] = "111010010010010",
        ['U'] = "101101101101111", ['V'] = "101101101101010", ['W'] = "101101111111101", ['X'] = "101101010101101",
        ['Y'] = "101101010010010", ['Z'] = "111001010100111",
        [' '] = "000000000000000", ['+'] = "000010111010000", ['-'] = "000000111000000", ['.'] = "000000000000010",
        [','] = "000000000010100", [':'] = "000010000010000", ['!'] = "010010010000010", ['?'] = "111001010000010",
        ['%'] = "101001010100101", ['/'] = "001001010100100", ['\''] = "010010000000000", ['('] = "010100100100010",
        [')'] = "010001001001010", ['='] = "000111000111000", ['x'] = "000101010101000", ['*'] = "000101010101000",
    };

    /// <summary>Width in units of <paramref name="text"/> at <paramref name="scale"/> (no trailing gap).</summary>
    public static float Width(string text, float scale)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text.Length == 0 ? 0f : (text.Length * Advance - 1) * scale;
    }

    /// <summary>Queue <paramref name="text"/> with its top-left at (x, y).</summary>
    public static void Draw(SpriteBatcher batch, TextureId whiteTexture, string text, float x, float y, float scale, Color color)
    {
        ArgumentNullException.ThrowIfNull(batch);
        ArgumentNullException.ThrowIfNull(text);
        for (int i = 0; i < text.Length; i++)
        {
            string rows = Lookup(text[i]);
            float left = x + i * Advance * scale;
            for (int p = 0; p < rows.Length; p++)
                if (rows[p] == '1')
                    batch.Draw(whiteTexture, left + p % GlyphWidth * scale, y + p / GlyphWidth * scale, scale, scale, 0f, 0f, 1f, 1f, color);
        }
    }

    internal static string Lookup(char c) =>
        Glyphs.TryGetValue(c, out var g) || Glyphs.TryGetValue(char.ToUpperInvariant(c), out g) ? g : Glyphs['?'];
}
