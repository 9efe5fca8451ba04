using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lornera.Engine.Scene;

/// <summary>Bounded orthogonal dense/chunked tile-layer import policy.</summary>
public sealed class TiledMapImportLimits
{
    /// <summary>Maximum JSON characters.</summary>
    public int MaxJsonCharacters { get; init; } = 16 * 1024 * 1024;

    /// <summary>Maximum aggregate decoded cells across rendered tile layers.</summary>
    public int MaxCells { get; init; } = 16 * 1024 * 1024;

    /// <summary>Maximum rendered tile layers including inlined group descendants.</summary>
    public int MaxTileLayers { get; init; } = 256;

    /// <summary>Maximum tilesets, including resolved external tilesets.</summary>
    public int MaxTilesets { get; init; } = 256;

    /// <summary>Maximum animation frames per tile.</summary>
    public int MaxAnimationFrames { get; init; } = 1024 * 1024;

    /// <summary>
    /// Every limit must be positive, because a zero or negative cap would reject all input.
    /// </summary>
    internal void Validate()
    {
        if (MaxJsonCharacters <= 0) throw new ArgumentOutOfRangeException(nameof(MaxJsonCharacters));
        if (MaxCells <= 0) throw new ArgumentOutOfRangeException(nameof(MaxCells));
        if (MaxTileLayers <= 0) throw new ArgumentOutOfRangeException(nameof(MaxTileLayers));
        if (MaxTilesets <= 0) throw new ArgumentOutOfRangeException(nameof(MaxTilesets));
        if (MaxAnimationFrames <= 0) throw new ArgumentOutOfRangeException(nameof(MaxAnimationFrames));
    }
}

/// <summary>Immutable retained tileset metadata referenced by a resolved tile layer.</summary>
public sealed class TiledTileset
{
    /// <summary>
    /// This single list backs both Animations and MutableAnimations, so entries added during import
    /// show up in the read-only view.
    /// </summary>
    private readonly List<TiledTileAnimation> _animations = new();

    /// <summary>Source path for an external TSJ tileset, or an empty string for embedded data.</summary>
    public string Source { get; internal set; } = "";

    /// <summary>Tileset name.</summary>
    public string Name { get; internal set; } = "";

    /// <summary>Globally unique GID assigned to local tile 0.</summary>
    public int FirstGlobalId { get; internal set; }

    /// <summary>Source image path; deliberately not loaded as a texture.</summary>
    public string Image { get; internal set; } = "";

    /// <summary>Individual tile width in source pixels.</summary>
    public int TileWidth { get; internal set; }

    /// <summary>Individual tile height in source pixels.</summary>
    public int TileHeight { get; internal set; }

    /// <summary>Number of local tile slots in the tileset.</summary>
    public int TileCount { get; internal set; }

    /// <summary>Authored atlas columns.</summary>
    public int Columns { get; internal set; }

    /// <summary>Source atlas image width in pixels.</summary>
    public int ImageWidth { get; internal set; }

    /// <summary>Source atlas image height in pixels.</summary>
    public int ImageHeight { get; internal set; }

    /// <summary>Individual tile-size geometry is present; atlas pixels are not required or loaded.</summary>
    public bool IsResolved { get; internal set; }

    /// <summary>True for a separate TSJ asset.</summary>
    public bool IsExternal => Source.Length != 0;

    /// <summary>All tile animations from this tileset.</summary>
    public IReadOnlyList<TiledTileAnimation> Animations => _animations;

    internal List<TiledTileAnimation> MutableAnimations => _animations;
}

/// <summary>One retained whole-tile animation definition.</summary>
public sealed class TiledTileAnimation
{
    /// <summary>Tile-local id within its owning tileset.</summary>
    public int LocalTileId { get; internal init; }

    /// <summary>Ordered runtime-tile-id frames.</summary>
    public IReadOnlyList<TiledAnimationFrame> Frames { get; internal init; } = Array.Empty<TiledAnimationFrame>();
}

/// <summary>
/// Immutable retained tile layer. Callers combine each cell's global id with
/// its <see cref="TileTransform"/> during rendering.
/// </summary>
public sealed class TiledTileLayer
{
    /// <summary>
    /// Parallel row-major arrays indexed as y * Width + x. Both must hold Width * Height entries.
    /// </summary>
    private readonly int[] _globalIds;
    private readonly TileTransform[] _transforms;

    /// <summary>Authored layer name.</summary>
    public string Name { get; internal init; } = "";

    /// <summary>Authored layer id, or zero when absent.</summary>
    public int Id { get; internal init; }

    /// <summary>Layer width in tiles.</summary>
    public int Width { get; }

    /// <summary>Layer height in tiles.</summary>
    public int Height { get; }

    /// <summary>True when the layer is visible after group visibility is applied.</summary>
    public bool Visible { get; internal init; }

    /// <summary>Effective opacity after ancestor group multiplication and clamping.</summary>
    public float Opacity { get; internal init; }

    /// <summary>World-unit X offset authored directly on this layer.</summary>
    public float OffsetX { get; internal init; }

    /// <summary>World-unit Y offset authored directly on this layer.</summary>
    public float OffsetY { get; internal init; }

    /// <summary>
    /// The arrays are stored by reference without a length check, so the caller must size them and
    /// must not modify them afterwards.
    /// </summary>
    internal TiledTileLayer(
        int width,
        int height,
        int[] globalIds,
        TileTransform[] transforms)
    {
        Width = width;
        Height = height;
        _globalIds = globalIds;
        _transforms = transforms;
    }

    /// <summary>Returns a cell's 32-bit global id; zero is empty.</summary>
    public int GetGlobalId(int x, int y)
    {
        ValidateCell(x, y);
        // For a layer 10 tiles wide, cell (3, 2) reads index 23.
        return _globalIds[y * Width + x];
    }

    /// <summary>Returns two-bit flip flags plus optional diagonal-rotate flag.</summary>
    public TileTransform GetTransform(int x, int y)
    {
        ValidateCell(x, y);
        return _transforms[y * Width + x];
    }

    /// <summary>
    /// Each axis is checked separately. A check on the flat index alone would let x = Width wrap
    /// around to column 0 of the next row.
    /// </summary>
    private void ValidateCell(int x, int y)
    {
        if (x < 0 || x >= Width) throw new ArgumentOutOfRangeException(nameof(x));
        if (y < 0 || y >= Height) throw new ArgumentOutOfRangeException(nameof(y));
    }
}
