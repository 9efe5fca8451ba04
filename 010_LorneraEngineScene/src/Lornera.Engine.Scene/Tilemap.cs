using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// A grid of tiles drawn from one atlas texture. Tile ids are 1-based atlas indices (0 = empty), laid out
/// row-major in <see cref="AtlasColumns"/> columns. Orthogonal maps place cell (x, y) at
/// (x·TileWidth, y·TileHeight); isometric maps use Tiled's diamond layout. Animated ids resolve through
/// <see cref="SetAnimation"/> against the time accumulated by <see cref="AdvanceAnimations"/>.
/// </summary>
public sealed class Tilemap
{
    private readonly int[] _tiles;
    private readonly TileTransform[] _transforms;
    private readonly Dictionary<int, TileAnimation> _animations = new();
    private double _time;
    private StaticSpriteBatch? _static;
    private SpriteBatcher? _staticOwner;
    private bool _dirty = true;
    private (TextureId, Color, float, float, int, float, float) _staticKey;

    public Tilemap(int width, int height, int tileWidth, int tileHeight, bool isometric = false)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (tileWidth <= 0) throw new ArgumentOutOfRangeException(nameof(tileWidth));
        if (tileHeight <= 0) throw new ArgumentOutOfRangeException(nameof(tileHeight));
        Width = width;
        Height = height;
        TileWidth = tileWidth;
        TileHeight = tileHeight;
        IsIsometric = isometric;
        _tiles = new int[checked(width * height)];
        _transforms = new TileTransform[_tiles.Length];
    }

    public int Width { get; }
    public int Height { get; }
    public int TileWidth { get; }
    public int TileHeight { get; }
    public bool IsIsometric { get; }
    public TextureId Texture { get; set; }
    public int AtlasColumns { get; set; } = 1;
    /// <summary>Width of one atlas tile in UV units.</summary>
    public float AtlasTileU { get; set; } = 1f;
    /// <summary>Height of one atlas tile in UV units.</summary>
    public float AtlasTileV { get; set; } = 1f;
    public Color Tint { get; set; } = Color.White;
    public bool Visible { get; set; } = true;
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }

    public int GetTile(int x, int y) => _tiles[Index(x, y)];
    public TileTransform GetTransform(int x, int y) => _transforms[Index(x, y)];

    public void SetTile(int x, int y, int tileId, TileTransform transform = TileTransform.None)
    {
        if (tileId < 0) throw new ArgumentOutOfRangeException(nameof(tileId));
        int i = Index(x, y);
        _tiles[i] = tileId;
        _transforms[i] = transform;
        _dirty = true;
    }

    /// <summary>Animate every cell holding <see cref="TileAnimation.TileId"/> (replaces an earlier animation of that id).</summary>
    public void SetAnimation(TileAnimation animation)
    {
        ArgumentNullException.ThrowIfNull(animation);
        _animations[animation.TileId] = animation;
    }

    public void AdvanceAnimations(float elapsedSeconds)
    {
        if (!float.IsFinite(elapsedSeconds) || elapsedSeconds < 0) throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        _time += elapsedSeconds;
    }

    /// <summary>The id drawn at a cell now (animations resolved).</summary>
    public int ResolveTile(int x, int y)
    {
        int id = _tiles[Index(x, y)];
        return id != 0 && _animations.TryGetValue(id, out var animation) ? animation.Resolve(_time) : id;
    }

    /// <summary>World-space rectangle of a cell (for isometric maps, the diamond's bounding box).</summary>
    public Rect CellRect(int x, int y)
    {
        if (!IsIsometric) return new Rect(OffsetX + x * TileWidth, OffsetY + y * TileHeight, TileWidth, TileHeight);
        float left = OffsetX + (Height - 1 + x - y) * TileWidth * 0.5f;
        return new Rect(left, OffsetY + (x + y) * TileHeight * 0.5f, TileWidth, TileHeight);
    }

    /// <summary>Draw every cell. A map without animations is retained as static geometry and re-uploaded only after edits.</summary>
    public void Draw(SpriteBatcher batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (!Visible) return;
        if (_animations.Count > 0) { DrawCells(batch, null); return; }
        var key = (Texture, Tint, OffsetX, OffsetY, AtlasColumns, AtlasTileU, AtlasTileV);
        if (_static is null || _dirty || !ReferenceEquals(_staticOwner, batch) || key != _staticKey)
        {
            _staticKey = key;
            _static?.Dispose();
            _static = batch.CaptureStatic(Texture, b => DrawCells(b, null));
            _staticOwner = batch;
            _dirty = false;
        }
        batch.DrawStatic(_static);
    }

    /// <summary>Draw only the cells overlapping <paramref name="visibleWorldRect"/>.</summary>
    public void Draw(SpriteBatcher batch, in Rect visibleWorldRect)
    {
        ArgumentNullException.ThrowIfNull(batch);
        if (Visible) DrawCells(batch, visibleWorldRect);
    }

    private void DrawCells(SpriteBatcher batch, Rect? visible)
    {
        Span<Vector2> corners = stackalloc Vector2[4];
        Span<Vector2> uvs = stackalloc Vector2[4];
        int columns = Math.Max(1, AtlasColumns);
        for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            int id = ResolveTile(x, y);
            if (id == 0) continue;
            Rect r = CellRect(x, y);
            if (visible is { } v && (r.Right <= v.X || r.X >= v.Right || r.Bottom <= v.Y || r.Y >= v.Bottom)) continue;
            float u0 = (id - 1) % columns * AtlasTileU, v0 = (id - 1) / columns * AtlasTileV;
            TileTransform t = _transforms[y * Width + x];
            corners[0] = new(r.X, r.Y); corners[1] = new(r.Right, r.Y); corners[2] = new(r.Right, r.Bottom); corners[3] = new(r.X, r.Bottom);
            for (int c = 0; c < 4; c++)
            {
                // Source texel of each destination corner: undo vertical, horizontal, then diagonal flip.
                float sx = c is 1 or 2 ? 1f : 0f, sy = c >= 2 ? 1f : 0f;
                if ((t & TileTransform.FlipVertical) != 0) sy = 1f - sy;
                if ((t & TileTransform.FlipHorizontal) != 0) sx = 1f - sx;
                if ((t & TileTransform.FlipDiagonal) != 0) (sx, sy) = (sy, sx);
                uvs[c] = new Vector2(u0 + sx * AtlasTileU, v0 + sy * AtlasTileV);
            }
            batch.DrawQuad(Texture, corners, uvs, Tint);
        }
    }

    private int Index(int x, int y)
    {
        if ((uint)x >= (uint)Width) throw new ArgumentOutOfRangeException(nameof(x));
        if ((uint)y >= (uint)Height) throw new ArgumentOutOfRangeException(nameof(y));
        return y * Width + x;
    }
}
