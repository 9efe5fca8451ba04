/*
 * Turns Tiled map JSON text into an in-memory list of tile layers and tileset records, then builds
 * engine Tilemap objects from one layer and one tileset at a time. Parse checks size limits and
 * the map header, then ParseTilesets reads tilesets in firstgid order and ParseLayers splits each
 * tile layer's 32-bit cell values into plain global IDs and flip transforms. A tileset that names
 * a source is kept as an unresolved reference; the caller must hand its JSON to
 * ResolveExternalTileset before CreateTilemap will accept it. CreateTilemap rebases each global ID
 * to a 1-based local ID and copies that tileset's animations onto the Tilemap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// Imports a finite, non-infinite orthogonal or isometric Tiled JSON map without mutating process state.
/// Only inline external tileset metadata is accepted; external files and image paths are never opened.
/// </summary>
public sealed class TiledMapDocument
{
    /// <summary>
    /// In Tiled cell values the top four bits carry flip and rotation flags and the low 28 bits
    /// carry the global ID.
    /// </summary>
    private const uint HorizontalFlag = 0x80000000u;
    private const uint VerticalFlag = 0x40000000u;
    private const uint DiagonalFlag = 0x20000000u;
    private const uint HexRotationFlag = 0x10000000u;
    /// <summary>
    /// Union of all four flag bits, so value &amp; ~FlagMask keeps only the low 28 ID bits.
    /// </summary>
    private const uint FlagMask = 0xF0000000u;

    /// <summary>
    /// Holds tile layers only, in file order, so a layerIndex passed to CreateTilemap counts tile
    /// layers and not positions in the JSON layers array.
    /// </summary>
    private readonly List<TiledTileLayer> _layers = [];
    /// <summary>
    /// Kept in file order with strictly increasing FirstGlobalId; CreateTilemap reads the next
    /// entry to find where a tileset's ID range ends, and ResolveExternalTileset swaps an entry in
    /// place at the same index.
    /// </summary>
    private readonly List<TiledTileset> _tilesets = [];

    /// <summary>
    /// Gets the map width in tiles.
    /// </summary>
    public int Width { get; private init; }
    /// <summary>
    /// Gets the map height in tiles.
    /// </summary>
    public int Height { get; private init; }
    /// <summary>
    /// Gets the map tile width in pixels.
    /// </summary>
    public int TileWidth { get; private init; }
    /// <summary>
    /// Gets the map tile height in pixels.
    /// </summary>
    public int TileHeight { get; private init; }
    /// <summary>
    /// Gets the map orientation.
    /// </summary>
    public TiledMapOrientation Orientation { get; private init; }
    /// <summary>
    /// Gets the imported tile layers.
    /// </summary>
    public IReadOnlyList<TiledTileLayer> TileLayers => _layers;
    /// <summary>
    /// Gets the imported tileset references.
    /// </summary>
    public IReadOnlyList<TiledTileset> Tilesets => _tilesets;

    /// <summary>
    /// Parses a Tiled map from JSON without opening any file, image, or texture.
    /// </summary>
    public static TiledMapDocument Parse(string json, TiledMapImportLimits? limits = null)
    {
        ArgumentNullException.ThrowIfNull(json);
        limits ??= new TiledMapImportLimits();
        limits.Validate();
        // Length is checked before parsing, so oversized text is rejected without building a
        // JsonDocument.
        if (json.Length > limits.MaxJsonCharacters)
            throw new InvalidDataException($"Tiled JSON has {json.Length} characters; limit is {limits.MaxJsonCharacters}.");

        // Trailing commas and comments are rejected and nesting is capped at 64 levels; every
        // value used is copied out into ints, floats or strings before the document is disposed.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 64
        });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Tiled map root must be an object.");
        // An absent "infinite" counts as false; a present non-boolean value throws inside
        // OptionalBool.
        if (OptionalBool(root, "infinite", false))
            throw new NotSupportedException("Infinite Tiled chunk maps are not supported; export a finite map.");

        int width = RequiredPositiveInt(root, "width", "map");
        int height = RequiredPositiveInt(root, "height", "map");
        int tileWidth = RequiredPositiveInt(root, "tilewidth", "map");
        int tileHeight = RequiredPositiveInt(root, "tileheight", "map");
        // The product is taken in long so large sizes cannot wrap: 100000 x 100000 gives
        // 10000000000, which would overflow int but here compares correctly against MaxCells.
        long cells = (long)width * height;
        if (cells > limits.MaxCells)
            throw new InvalidDataException($"Tiled map has {cells} cells; limit is {limits.MaxCells}.");
        string orientation = RequiredString(root, "orientation", "map");
        // Only the exact lowercase names are accepted; anything else, including other Tiled
        // orientations, throws.
        TiledMapOrientation mapOrientation = orientation switch
        {
            "orthogonal" => TiledMapOrientation.Orthogonal,
            "isometric" => TiledMapOrientation.Isometric,
            _ => throw new NotSupportedException($"Tiled orientation '{orientation}' is unsupported; expected orthogonal or isometric.")
        };

        // Width and Height must be set before ParseLayers runs, because each layer's size is
        // compared against them.
        var result = new TiledMapDocument
        {
            Width = width,
            Height = height,
            TileWidth = tileWidth,
            TileHeight = tileHeight,
            Orientation = mapOrientation
        };
        ParseTilesets(root, result, limits);
        ParseLayers(root, result, limits);
        return result;
    }

    /// <summary>
    /// Creates a tilemap from one imported layer and its resolved embedded or externally supplied tileset.
    /// </summary>
    public Tilemap CreateTilemap(int layerIndex, int tilesetIndex)
    {
        if (layerIndex < 0 || layerIndex >= _layers.Count) throw new ArgumentOutOfRangeException(nameof(layerIndex));
        if (tilesetIndex < 0 || tilesetIndex >= _tilesets.Count) throw new ArgumentOutOfRangeException(nameof(tilesetIndex));
        TiledTileLayer layer = _layers[layerIndex];
        TiledTileset tileset = _tilesets[tilesetIndex];
        // An unresolved external reference carries no atlas metadata, so it cannot be mapped to
        // tiles yet.
        if (!tileset.IsResolved) throw new InvalidOperationException($"Tileset '{tileset.Source}' must be resolved before creating a Tilemap.");
        if (tileset.Columns <= 0 || tileset.TileCount <= 0) throw new InvalidOperationException($"Tileset '{tileset.Name}' is missing positive columns/tilecount metadata.");

        // The exclusive end of this tileset's GID range is the next tileset's firstgid; the last
        // tileset runs up to int.MaxValue. With firstgids 1 and 65, tileset 0 owns GIDs 1 to 64.
        int tilesetGidEnd = tilesetIndex + 1 < _tilesets.Count
            ? _tilesets[tilesetIndex + 1].FirstGlobalId
            : int.MaxValue;
        // AtlasTileV divides by the row count rounded up: TileCount 10 and Columns 4 give (10 + 3)
        // / 4 = 3 rows, so each tile spans 1/3 of the height.
        var map = new Tilemap(layer.Width, layer.Height, TileWidth, TileHeight,
            Orientation == TiledMapOrientation.Isometric)
        {
            AtlasColumns = tileset.Columns,
            AtlasTileU = 1f / tileset.Columns,
            AtlasTileV = 1f / ((tileset.TileCount + tileset.Columns - 1) / tileset.Columns),
            Tint = new Color(1f, 1f, 1f, layer.Opacity),
            Visible = layer.Visible,
            OffsetX = layer.OffsetX,
            OffsetY = layer.OffsetY
        };
        for (int y = 0; y < layer.Height; y++)
        for (int x = 0; x < layer.Width; x++)
        {
            int gid = layer.GetGlobalId(x, y);
            // GID 0 marks an empty cell and is left unset in the Tilemap.
            if (gid == 0) continue;
            // The tilecount test also catches IDs that sit in the gap before the next firstgid:
            // with FirstGlobalId 65 and TileCount 20, GID 90 gives local index 25 and throws.
            if (gid < tileset.FirstGlobalId || gid >= tilesetGidEnd || gid - tileset.FirstGlobalId >= tileset.TileCount)
                throw new InvalidOperationException($"Layer '{layer.Name}' cell [{x},{y}] uses GID {gid} outside tileset '{tileset.Name}'.");
            // The Tilemap receives 1-based local IDs, so the first tile of the tileset is 1; for
            // example GID 65 with FirstGlobalId 65 becomes 1.
            map.SetTile(x, y, gid - tileset.FirstGlobalId + 1, layer.GetTransform(x, y));
        }
        // Animations use the same +1 shift as cells, and durations go from milliseconds to
        // seconds, so 150 becomes 0.15.
        foreach (TiledTileAnimation animation in tileset.Animations)
        {
            var frames = new TileAnimationFrame[animation.Frames.Count];
            for (int i = 0; i < frames.Length; i++)
                frames[i] = new TileAnimationFrame(animation.Frames[i].LocalTileId + 1,
                    animation.Frames[i].DurationMilliseconds / 1000f);
            map.SetAnimation(new TileAnimation(animation.LocalTileId + 1, frames));
        }
        return map;
    }

    /// <summary>
    /// Resolves an external-tileset reference with metadata supplied by the application after its own safe lookup.
    /// No path or resource name is used here to open a file.
    /// </summary>
    public void ResolveExternalTileset(int tilesetIndex, string json, TiledMapImportLimits? limits = null)
    {
        if (tilesetIndex < 0 || tilesetIndex >= _tilesets.Count) throw new ArgumentOutOfRangeException(nameof(tilesetIndex));
        ArgumentNullException.ThrowIfNull(json);
        TiledTileset reference = _tilesets[tilesetIndex];
        if (!reference.IsExternal) throw new InvalidOperationException("The selected tileset is embedded, not external.");
        limits ??= new TiledMapImportLimits();
        limits.Validate();
        if (json.Length > limits.MaxJsonCharacters)
            throw new InvalidDataException($"Tiled tileset JSON has {json.Length} characters; limit is {limits.MaxJsonCharacters}.");

        // Options left unset keep the library defaults, which also reject comments and trailing
        // commas.
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 64 });
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Tiled tileset root must be an object.");
        // FirstGlobalId and Source come from the reference, so the GID range stays the same. Here
        // name, tilewidth, tileheight, tilecount and columns are required and must be positive;
        // embedded tilesets treat them as optional.
        var resolved = new TiledTileset
        {
            FirstGlobalId = reference.FirstGlobalId,
            Source = reference.Source,
            Name = RequiredString(root, "name", "tileset"),
            Image = OptionalString(root, "image"),
            TileWidth = RequiredPositiveInt(root, "tilewidth", "tileset"),
            TileHeight = RequiredPositiveInt(root, "tileheight", "tileset"),
            TileCount = RequiredPositiveInt(root, "tilecount", "tileset"),
            Columns = RequiredPositiveInt(root, "columns", "tileset"),
            ImageWidth = OptionalNonNegativeInt(root, "imagewidth", "tileset"),
            ImageHeight = OptionalNonNegativeInt(root, "imageheight", "tileset"),
            IsResolved = true
        };
        // Animations are parsed after TileCount is known so their IDs are bounded by it. The list
        // entry is replaced only after every step has succeeded, so a throw leaves the old
        // reference in place.
        ParseAnimations(root, resolved, limits);
        _tilesets[tilesetIndex] = resolved;
    }

    private static void ParseTilesets(JsonElement root, TiledMapDocument result, TiledMapImportLimits limits)
    {
        // The tilesets array must exist but may be empty, in which case CreateTilemap rejects
        // every tilesetIndex.
        if (!root.TryGetProperty("tilesets", out var value) || value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Tiled map must contain a tilesets array.");
        // Starting at 0 with every firstgid positive makes the first check pass; after that, equal
        // or decreasing values throw.
        int previousGid = 0;
        foreach (JsonElement item in value.EnumerateArray())
        {
            // The limit is checked before each add, so a map with exactly MaxTilesets entries is
            // accepted.
            if (result._tilesets.Count >= limits.MaxTilesets)
                throw new InvalidDataException($"Tiled map exceeds the {limits.MaxTilesets} tileset limit.");
            int firstGid = RequiredPositiveInt(item, "firstgid", "tileset");
            if (firstGid <= previousGid)
                throw new InvalidDataException("Tiled tileset firstgid values must be strictly increasing.");
            previousGid = firstGid;
            string source = OptionalString(item, "source");
            // An entry without "source" is embedded and counts as resolved at once. Its metadata
            // is optional and defaults to 0, which CreateTilemap later rejects for columns and
            // tilecount.
            var tileset = new TiledTileset
            {
                FirstGlobalId = firstGid,
                Source = source,
                Name = OptionalString(item, "name"),
                Image = OptionalString(item, "image"),
                TileWidth = OptionalNonNegativeInt(item, "tilewidth", "tileset"),
                TileHeight = OptionalNonNegativeInt(item, "tileheight", "tileset"),
                TileCount = OptionalNonNegativeInt(item, "tilecount", "tileset"),
                Columns = OptionalNonNegativeInt(item, "columns", "tileset"),
                ImageWidth = OptionalNonNegativeInt(item, "imagewidth", "tileset"),
                ImageHeight = OptionalNonNegativeInt(item, "imageheight", "tileset"),
                IsResolved = source.Length == 0
            };
            ParseAnimations(item, tileset, limits);
            result._tilesets.Add(tileset);
        }
    }

    /// <summary>
    /// Reads the optional "tiles" array; entries without an "animation" property are skipped.
    /// frameCount adds up frames across all animated tiles in this one call, not per tile.
    /// </summary>
    private static void ParseAnimations(JsonElement item, TiledTileset tileset, TiledMapImportLimits limits)
    {
        if (!item.TryGetProperty("tiles", out var tiles))
            return;
        if (tiles.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Tiled tileset 'tiles' must be an array.");
        int frameCount = 0;
        var localTileIds = new HashSet<int>();
        foreach (JsonElement tile in tiles.EnumerateArray())
        {
            if (!tile.TryGetProperty("animation", out JsonElement animation)) continue;
            int localTileId = RequiredNonNegativeInt(tile, "id", "tileset tile");
            // A local tile may carry only one animation; a repeated id throws.
            if (!localTileIds.Add(localTileId))
                throw new InvalidDataException($"Tileset repeats animation for local tile {localTileId}.");
            // When TileCount is 0 (unknown for an embedded tileset without tilecount), tile IDs
            // cannot be bounded and are accepted.
            if (tileset.TileCount > 0 && localTileId >= tileset.TileCount)
                throw new InvalidDataException($"Animated local tile {localTileId} exceeds tilecount {tileset.TileCount}.");
            if (animation.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Tile animation must be an array.");
            var frames = new List<TiledAnimationFrame>();
            foreach (JsonElement frameElement in animation.EnumerateArray())
            {
                if (++frameCount > limits.MaxAnimationFrames)
                    throw new InvalidDataException($"Tiled map exceeds the {limits.MaxAnimationFrames} animation-frame limit.");
                int tileId = RequiredNonNegativeInt(frameElement, "tileid", "animation frame");
                int duration = RequiredPositiveInt(frameElement, "duration", "animation frame");
                if (tileset.TileCount > 0 && tileId >= tileset.TileCount)
                    throw new InvalidDataException($"Animation frame tile {tileId} exceeds tilecount {tileset.TileCount}.");
                frames.Add(new TiledAnimationFrame(tileId, duration));
            }
            // An empty frame array is rejected, so every stored animation has at least one frame.
            if (frames.Count == 0)
                throw new InvalidDataException($"Animation for local tile {localTileId} has no frames.");
            tileset.MutableAnimations.Add(new TiledTileAnimation { LocalTileId = localTileId, Frames = frames.ToArray() });
        }
    }

    private static void ParseLayers(JsonElement root, TiledMapDocument result, TiledMapImportLimits limits)
    {
        // The layers array must exist; it may hold no tile layers, leaving TileLayers empty.
        if (!root.TryGetProperty("layers", out var layers) || layers.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Tiled map must contain a layers array.");

        foreach (JsonElement item in layers.EnumerateArray())
        {
            // Every layer must have a non-empty "type"; layers of other types are skipped and do
            // not count toward MaxTileLayers.
            if (RequiredString(item, "type", "layer") != "tilelayer") continue;
            if (result._layers.Count >= limits.MaxTileLayers)
                throw new InvalidDataException($"Tiled map exceeds the {limits.MaxTileLayers} tile-layer limit.");
            // A "chunks" property is rejected whatever its value.
            if (item.TryGetProperty("chunks", out _))
                throw new NotSupportedException("Chunked Tiled layers are unsupported; export a finite map.");
            int width = RequiredPositiveInt(item, "width", "tile layer");
            int height = RequiredPositiveInt(item, "height", "tile layer");
            if (width != result.Width || height != result.Height)
                throw new InvalidDataException($"Tile layer size {width}x{height} does not match map size {result.Width}x{result.Height}.");
            // checked makes an overflowing product throw instead of wrapping into a wrong array
            // size.
            int expected = checked(width * height);
            if (!item.TryGetProperty("data", out var data))
                throw new InvalidDataException("Tile layer is missing data.");
            uint[] raw = ParseData(data, expected);
            var gids = new int[expected];
            var transforms = new TileTransform[expected];
            for (int i = 0; i < expected; i++)
            {
                uint value = raw[i];
                if ((value & HexRotationFlag) != 0)
                    throw new NotSupportedException($"Tile layer cell {i} uses the hexagonal 120-degree rotation flag.");
                // Horizontal maps to bit 1, vertical to bit 2 and diagonal to
                // TileTransform.FlipDiagonal's value. For example 0xC0000005 has both H and V set,
                // giving transform 1 | 2 = 3 and GID 5.
                transforms[i] = (TileTransform)(((value & HorizontalFlag) == 0 ? 0 : 1)
                    | ((value & VerticalFlag) == 0 ? 0 : 2)
                    | ((value & DiagonalFlag) == 0 ? 0 : (uint)TileTransform.FlipDiagonal));
                uint globalId = value & ~FlagMask;
                if (globalId > int.MaxValue)
                    throw new InvalidDataException($"Tile layer cell {i} GID exceeds Int32 range.");
                gids[i] = (int)globalId;
            }

            // Opacity defaults to 1 when absent; NaN and infinities fail IsFinite and are rejected
            // with out-of-range values.
            float opacity = OptionalFloat(item, "opacity", 1f);
            if (!float.IsFinite(opacity) || opacity < 0f || opacity > 1f)
                throw new InvalidDataException("Tile layer opacity must be finite and between 0 and 1.");
            // Id defaults to 0 when absent and Visible to true.
            result._layers.Add(new TiledTileLayer(width, height, gids, transforms)
            {
                Id = OptionalNonNegativeInt(item, "id", "tile layer"),
                Name = OptionalString(item, "name"),
                Visible = OptionalBool(item, "visible", true),
                Opacity = opacity,
                OffsetX = OptionalFloat(item, "offsetx", 0f),
                OffsetY = OptionalFloat(item, "offsety", 0f)
            });
        }
    }

    /// <summary>
    /// Accepts the two plain Tiled encodings and fills exactly expected cells, throwing as soon as
    /// a surplus cell appears instead of reading the rest.
    /// </summary>
    private static uint[] ParseData(JsonElement data, int expected)
    {
        var result = new uint[expected];
        int count = 0;
        if (data.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement element in data.EnumerateArray())
            {
                if (count >= expected) throw new InvalidDataException($"Tile layer has more than {expected} cells.");
                // Negative, fractional or larger-than-UInt32 numbers fail TryGetUInt32.
                if (!element.TryGetUInt32(out result[count]))
                    throw new InvalidDataException($"Tile layer cell {count} is not a UInt32 GID.");
                count++;
            }
        }
        else if (data.ValueKind == JsonValueKind.String)
        {
            // The CSV form is split on commas and each piece is trimmed, so pieces holding only
            // whitespace are skipped: "1, 2,\n3," yields 1, 2 and 3.
            string text = data.GetString() ?? "";
            foreach (Range range in text.AsSpan().Split(','))
            {
                var cell = text.AsSpan()[range].Trim();
                if (cell.IsEmpty) continue;
                if (count >= expected) throw new InvalidDataException($"Tile layer has more than {expected} CSV cells.");
                if (!uint.TryParse(cell, out result[count]))
                    throw new InvalidDataException($"Tile layer CSV cell {count} is not a UInt32 GID.");
                count++;
            }
        }
        else
        {
            // Any other JSON value kind for data throws.
            throw new NotSupportedException("Tile layer data must be a JSON array or CSV string; encoded/compressed data is unsupported.");
        }
        // Too few cells also throw, so a returned array is always completely filled.
        if (count != expected) throw new InvalidDataException($"Tile layer has {count} cells; expected {expected}.");
        return result;
    }

    /// <summary>
    /// Throws for a missing property, a number that is fractional or outside Int32 range, or a
    /// value of zero or less.
    /// </summary>
    private static int RequiredPositiveInt(JsonElement item, string name, string context)
    {
        if (!item.TryGetProperty(name, out var value) || !value.TryGetInt32(out int result) || result <= 0)
            throw new InvalidDataException($"Tiled {context} requires positive integer '{name}'.");
        return result;
    }

    /// <summary>
    /// An absent property yields 0, but a present value that is fractional, negative or outside
    /// Int32 range throws.
    /// </summary>
    private static int OptionalNonNegativeInt(JsonElement item, string name, string context)
    {
        if (!item.TryGetProperty(name, out var value)) return 0;
        if (!value.TryGetInt32(out int result) || result < 0)
            throw new InvalidDataException($"Tiled {context} '{name}' must be a non-negative integer.");
        return result;
    }

    private static int RequiredNonNegativeInt(JsonElement item, string name, string context)
    {
        if (!item.TryGetProperty(name, out var value) || !value.TryGetInt32(out int result) || result < 0)
            throw new InvalidDataException($"Tiled {context} requires non-negative integer '{name}'.");
        return result;
    }

    /// <summary>
    /// An empty string is treated the same as a missing property.
    /// </summary>
    private static string RequiredString(JsonElement item, string name, string context)
    {
        string result = OptionalString(item, name);
        if (result.Length == 0) throw new InvalidDataException($"Tiled {context} requires string '{name}'.");
        return result;
    }

    /// <summary>
    /// A missing property or one that is not a JSON string both yield an empty string.
    /// </summary>
    private static string OptionalString(JsonElement item, string name)
        => item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// JSON null or a quoted "true" is rejected; only literal true and false are accepted.
    /// </summary>
    private static bool OptionalBool(JsonElement item, string name, bool fallback)
    {
        if (!item.TryGetProperty(name, out var value)) return fallback;
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidDataException($"Tiled '{name}' must be boolean.");
        return value.GetBoolean();
    }

    /// <summary>
    /// An absent property yields the fallback; a present value must convert to a single-precision
    /// number.
    /// </summary>
    private static float OptionalFloat(JsonElement item, string name, float fallback)
    {
        if (!item.TryGetProperty(name, out var value)) return fallback;
        if (!value.TryGetSingle(out float result))
            throw new InvalidDataException($"Tiled '{name}' must be numeric.");
        return result;
    }
}
