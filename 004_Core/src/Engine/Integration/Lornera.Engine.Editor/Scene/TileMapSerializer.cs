/*
 * Registers a custom JSON writer and reader for TileMapComponent with the editor's component
 * registry. Write emits the dimensions, flags, either one base64 "tiles" string or a "layers"
 * array, and the palette. Read parses the same shape back and checks sizes against the constants
 * before it applies grids, using the component's current width and height when they are absent.
 * DecodeGrid and Finite are the shared checks that turn bad payloads into InvalidDataException.
 */
using System;
using System.Text.Json;
using Lornera.Engine.Framework;

namespace Lornera.Engine.Editor;

public static class TileMapSerializer
{
    public const int MaxDimension = 1024;
    public const int MaxLayers = 64;
    /// <summary>
    /// Caps layers × width × height, checked before any layer is decoded. At the full 1024×1024
    /// size this allows 16 layers, since 16 × 1,048,576 equals the cap exactly and passes.
    /// </summary>
    public const int MaxTotalTileCells = 16_777_216;
    public const int MaxPaletteEntries = 256;

    public static void Override(EditorComponentRegistry registry)
    {
        registry.SetCustomSerializer<TileMapComponent>(Write, Read);
    }

    private static void Write(TileMapComponent t, Utf8JsonWriter w)
    {
        w.WriteNumber("width", t.Width); w.WriteNumber("height", t.Height);
        w.WriteNumber("tileSize", t.TileSize); w.WriteNumber("wallHeight", t.WallHeight);
        w.WriteBoolean("visible", t.Visible);
        // A single-layer map is stored in the flat "tiles" form, which Read handles in its
        // non-layer branch. Any other layer count writes the named "layers" array instead.
        if (t.LayerCount == 1)
        {
            w.WriteString("tiles", Convert.ToBase64String(t.Tiles));
        }
        else
        {
            w.WriteStartArray("layers");
            for (int i = 0; i < t.LayerCount; i++)
            {
                var layer = t.GetLayer(i);
                w.WriteStartObject();
                w.WriteString("name", layer.Name);
                w.WriteBoolean("visible", layer.Visible);
                w.WriteString("data", Convert.ToBase64String(layer.Data));
                w.WriteEndObject();
            }
            w.WriteEndArray();
        }
        w.WriteStartArray("palette");
        foreach (var e in t.Palette)
        {
            w.WriteStartObject(); w.WriteNumber("id", e.Id); w.WriteString("name", e.Name);
            w.WriteStartArray("color");
            w.WriteNumberValue(e.Color.R); w.WriteNumberValue(e.Color.G);
            w.WriteNumberValue(e.Color.B); w.WriteNumberValue(e.Color.A);
            w.WriteEndArray();
            w.WriteBoolean("solid", e.Solid); w.WriteNumber("height", e.Height);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }
    private static void Read(TileMapComponent t, JsonElement e)
    {
        int w = e.TryGetProperty("width", out var wp) ? wp.GetInt32() : t.Width;
        int h = e.TryGetProperty("height", out var hp) ? hp.GetInt32() : t.Height;
        // Checked before any grid or flag on the component is touched, so bad dimensions leave it
        // as it was.
        if (w <= 0 || h <= 0 || w > MaxDimension || h > MaxDimension)
            throw new System.IO.InvalidDataException($"Tile-map dimensions must be in [1,{MaxDimension}].");
        int cells = checked(w * h);
        if (e.TryGetProperty("tileSize", out var v)) t.TileSize = (float)Finite(v, "tileSize");
        if (e.TryGetProperty("wallHeight", out v)) t.WallHeight = (float)Finite(v, "wallHeight");
        if (e.TryGetProperty("visible", out v)) t.Visible = v.GetBoolean();
        if (e.TryGetProperty("layers", out var layers) && layers.ValueKind == JsonValueKind.Array)
        {
            // The long cast keeps the layer-count × cells product from overflowing int.
            if (layers.GetArrayLength() > MaxLayers || (long)layers.GetArrayLength() * cells > MaxTotalTileCells)
                throw new System.IO.InvalidDataException($"Tile-map layers exceed the {MaxLayers}-layer/{MaxTotalTileCells}-cell limit.");
            var restored = new System.Collections.Generic.List<TileLayer>();
            foreach (var o in layers.EnumerateArray())
            {
                string name = o.TryGetProperty("name", out var np) ? np.GetString() ?? "Layer" : "Layer";
                if (name.Length > 16_384) throw new System.IO.InvalidDataException("Tile-layer name is too long.");
                bool vis = !o.TryGetProperty("visible", out var vp) || vp.GetBoolean();
                // A layer without a string "data" property gets a zero-filled grid of exactly w ×
                // h bytes.
                byte[] data = o.TryGetProperty("data", out var dp) && dp.ValueKind == JsonValueKind.String
                    ? DecodeGrid(dp.GetString() ?? "", cells) : new byte[cells];
                restored.Add(new TileLayer(name, data) { Visible = vis });
            }
            t.ReplaceLayers(w, h, restored);
        }
        else if (e.TryGetProperty("tiles", out var tiles) && tiles.ValueKind == JsonValueKind.String)
        {
            byte[] d = DecodeGrid(tiles.GetString() ?? "", cells);
            // A decoded grid shorter than w × h is not applied and the map is only resized. Longer
            // grids, which DecodeGrid allows up to MaxDimension extra bytes, go to SetTiles.
            if (d.Length >= cells) t.SetTiles(w, h, d); else t.Resize(w, h);
        }
        else t.Resize(w, h);
        if (e.TryGetProperty("palette", out var pal) && pal.ValueKind == JsonValueKind.Array)
        {
            if (pal.GetArrayLength() > MaxPaletteEntries)
                throw new System.IO.InvalidDataException($"Tile-map palette exceeds {MaxPaletteEntries} entries.");
            // The existing palette is cleared only after the entry count passes the limit. Entries
            // are then appended in array order.
            t.Palette.Clear();
            foreach (var o in pal.EnumerateArray())
            {
                int rawId = o.GetProperty("id").GetInt32();
                // The unsigned cast rejects negatives as well: -1 becomes 4294967295.
                if ((uint)rawId > 255) throw new System.IO.InvalidDataException("Tile palette id must be in [0,255].");
                byte id = (byte)rawId;
                string name = o.TryGetProperty("name", out var np) ? np.GetString() ?? "" : "";
                if (name.Length > 16_384) throw new System.IO.InvalidDataException("Tile-palette name is too long.");
                var c = o.GetProperty("color");
                if (c.ValueKind != JsonValueKind.Array || c.GetArrayLength() < 4)
                    throw new System.IO.InvalidDataException("Tile-palette color must contain four numbers.");
                var color = new Lornera.Engine.Core.Color(
                    Finite(c[0], "color.r"), Finite(c[1], "color.g"), Finite(c[2], "color.b"), Finite(c[3], "color.a"));
                bool solid = o.TryGetProperty("solid", out var sp) && sp.GetBoolean();
                // A missing solid flag defaults to false, and a missing height defaults to 1.
                float height = o.TryGetProperty("height", out var hpp) ? Finite(hpp, "height") : 1f;
                t.Palette.Add(new TilePaletteEntry(id, name, color, solid, height));
            }
        }
    }
    private static byte[] DecodeGrid(string encoded, int cells)
    {
        // The allowed decoded size is the cell count plus MaxDimension bytes of slack. Checked
        // arithmetic throws OverflowException instead of wrapping.
        int encodedLimit = checked(cells + MaxDimension);
        // Rejects oversized text before decoding by bounding its base64 length. For a 2×2 map the
        // byte limit is 1028, so at most ((1028 + 2) / 3) × 4 + 4 = 1376 characters pass.
        if (encoded.Length > checked(((encodedLimit + 2) / 3) * 4 + 4))
            throw new System.IO.InvalidDataException("Tile-grid payload exceeds the bounded map dimensions.");
        try
        {
            byte[] decoded = Convert.FromBase64String(encoded);
            // The character bound can admit a few bytes more than the limit (1376 characters can
            // decode to 1032 bytes), so the decoded length is checked again.
            if (decoded.Length > encodedLimit)
                throw new System.IO.InvalidDataException("Tile-grid payload exceeds the bounded map dimensions.");
            return decoded;
        }
        catch (FormatException exception)
        {
            // Malformed base64 surfaces as the same exception type as the other validation
            // failures, with the FormatException kept as the inner exception.
            throw new System.IO.InvalidDataException("Tile-grid payload is not valid base64.", exception);
        }
    }

    private static float Finite(JsonElement value, string field)
    {
        // Non-numbers, values TryGetSingle rejects, and infinities or NaN all fail here, so
        // callers only receive finite floats.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out float result) || !float.IsFinite(result))
            throw new System.IO.InvalidDataException("Tile-map " + field + " must be finite.");
        return result;
    }
}
