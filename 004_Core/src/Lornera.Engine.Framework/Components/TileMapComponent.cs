using Lornera.Engine.Core;

namespace Lornera.Engine.Framework;

/// <summary>
/// A palette entry: a tile id, display name, render colour, solidity, and the height
/// of its visual (walls are tall, floor isn't). Height is authoring/render-only.
/// </summary>
public struct TilePaletteEntry
{
    public byte Id;
    public string Name;
    public Color Color;
    public bool  Solid;
    public float Height;

    /// <summary>
    /// Height defaults to 1 when omitted.
    /// </summary>
    public TilePaletteEntry(byte id, string name, Color color, bool solid, float height = 1f)
    {
        Id = id; Name = name; Color = color; Solid = solid; Height = height;
    }
}

/// <summary>One tile layer: <c>Width*Height</c> cells in row-major order, [y*Width+x].</summary>
public sealed class TileLayer(string name, byte[] data)
{
    public string Name = name;
    /// <summary>
    /// A public, mutable array. Replacing or editing it directly does not advance RenderRevision,
    /// so call MarkRenderDirty afterwards. Its length should be Width * Height.
    /// </summary>
    public byte[] Data = data;
    public bool Visible = true;
}

/// <summary>
/// Engine-native grid map from which the game builds walls, floor and gameplay.
///
/// A map holds ≥1 <b>layers</b> that all share the one palette and grid size. <c>Tiles</c>
/// is the <b>active</b> layer's data — <c>Get</c>/<c>Set</c>/<c>Fill</c>/<c>Tiles</c> touch
/// only the active layer. Indexed multi-layer access (per-layer get/set, visibility, move)
/// sits alongside.
///
/// The cells of all layers together are capped at <see cref="MaxTotalTileCells"/>. Cells are
/// one byte each (<c>0</c> = empty). <see cref="RenderRevision"/> is the renderer's dirty token.
/// </summary>
public sealed class TileMapComponent : Component
{
    /// <summary>
    /// One full 1024×1024 layer is 1,048,576 cells, so the total cap fits only 16 full-size layers.
    /// All 64 layers fit at 512×512 (64 × 262,144 = 16,777,216).
    /// </summary>
    public const int MaxDimension = 1024;
    public const int MaxLayers = 64;
    public const int MaxTotalTileCells = 16_777_216;

    /// <summary>
    /// Once advanced, this is never 0 again, because AdvanceRenderRevision skips 0 on wrap.
    /// </summary>
    private ulong _renderRevision;
    /// <summary>
    /// Always in [0, LayerCount - 1]; the stack never becomes empty after construction.
    /// </summary>
    private int _active;
    private float _tileSize = 1.0f;
    private float _wallHeight = 3.0f;
    private bool _drawSolids = true;

    public int Width { get; private set; }
    public int Height { get; private set; }

    // Assigning the same value does not advance RenderRevision.
    public float TileSize
    {
        get => _tileSize;
        // float.Equals treats NaN as equal to itself, so reassigning NaN does not bump the
        // revision either.
        set { if (_tileSize.Equals(value)) return; _tileSize = value; AdvanceRenderRevision(); }
    }

    public float WallHeight
    {
        get => _wallHeight;
        set { if (_wallHeight.Equals(value)) return; _wallHeight = value; AdvanceRenderRevision(); }
    }

    public bool DrawSolids
    {
        get => _drawSolids;
        set { if (_drawSolids == value) return; _drawSolids = value; AdvanceRenderRevision(); }
    }

    public ulong RenderRevision => _renderRevision;   // bumped on any tile/shape change

    /// <summary>
    /// Returns the live array. Writes through it do not advance RenderRevision.
    /// </summary>
    public byte[] Tiles => _layers[_active].Data;             // active layer
    public int LayerCount => _layers.Count;
    /// <summary>Which layer Tiles/Get/Set/Fill target. Clamped to the stack.</summary>
    public int ActiveLayer { get => _active; set => _active = Math.Clamp(value, 0, _layers.Count - 1); }
    /// <summary>Read-only access to a layer's metadata and data for rendering.</summary>
    public TileLayer GetLayer(int index) => _layers[index];

    /// <summary>
    /// Toggling this does not advance RenderRevision.
    /// </summary>
    public bool Visible { get; set; } = true;             // shared visibility — all tiles on/off

    // The ordered layer stack.
    private readonly List<TileLayer> _layers = new();

    /// <summary>
    /// A public list. Editing it directly bypasses the revision bump that SetPaletteEntry,
    /// AddPaletteEntry and RemovePaletteEntry perform.
    /// </summary>
    public List<TilePaletteEntry> Palette { get; } = new(DefaultPalette());

    /// <summary>
    /// Builds the single "Base" layer, so the active layer always exists.
    /// </summary>
    public TileMapComponent() => Resize(16, 16);

    public bool InBounds(int x, int y) => x >= 0 && x < Width && y >= 0 && y < Height;

    // Tile id at (x,y), or 0 (empty) if out of bounds.
    public byte Get(int x, int y) => InBounds(x, y) ? Tiles[y * Width + x] : (byte)0;

    // Write a tile on the ACTIVE layer; out-of-bounds is silently ignored.
    public void Set(int x, int y, byte id)
    {
        if (!InBounds(x, y)) return;
        int index = y * Width + x;
        if (Tiles[index] == id) return;
        Tiles[index] = id;
        AdvanceRenderRevision();
    }

    // ---- multi-layer tile access (by layer index) ----
    public byte GetAt(int layer, int x, int y) =>
        (uint)layer < (uint)_layers.Count && InBounds(x, y) ? _layers[layer].Data[y * Width + x] : (byte)0;

    /// <summary>
    /// The uint casts reject negative layer indices in the same comparison.
    /// </summary>
    public void SetAt(int layer, int x, int y, byte id)
    {
        if ((uint)layer >= (uint)_layers.Count || !InBounds(x, y)) return;
        int index = y * Width + x;
        var data = _layers[layer].Data;
        if (data[index] == id) return;
        data[index] = id;
        AdvanceRenderRevision();
    }

    public void Resize(int w, int h)
    {
        // Out-of-range sizes are clamped here, whereas SetTiles, ReplaceLayers and RestoreLayers
        // throw.
        w = Math.Clamp(w, 1, MaxDimension);
        h = Math.Clamp(h, 1, MaxDimension);
        // Max(1, …) covers the constructor call, which runs before any layer exists. Exceeding the
        // total cap throws before any layer changes.
        int cells = ValidateShape(w, h, Math.Max(1, _layers.Count));

        if (_layers.Count == 0) _layers.Add(new TileLayer("Base", new byte[cells]));
        else foreach (var layer in _layers)
        {
            var fresh = new byte[cells];
            var old = layer.Data;
            // Width and Height still hold the old size here and are assigned only after every
            // layer is copied. The overlapping top-left region survives; new cells are 0.
            for (int y = 0; y < Math.Min(h, Height); y++)
                for (int x = 0; x < Math.Min(w, Width); x++)
                    fresh[y * w + x] = old[y * Width + x];
            layer.Data = fresh;
        }

        Width = w;
        Height = h;
        // Bumps even when the size did not change.
        AdvanceRenderRevision();
    }

    // Loads a flat single-layer grid, replacing the whole layer stack with one full-size layer.
    public void SetTiles(int w, int h, byte[] tiles)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        int cells = ValidateShape(w, h, 1);
        // Only the first w*h entries are copied, so later edits to the caller's array do not reach
        // the map. Extra entries are ignored.
        if (tiles.Length < cells) throw new ArgumentException("tile array too small", nameof(tiles));
        Width = w; Height = h;
        var one = new byte[cells];
        Array.Copy(tiles, one, cells);
        _layers.Clear();
        _layers.Add(new TileLayer("Base", one));
        _active = 0;
        AdvanceRenderRevision();
    }

    public void Fill(byte id)
    {
        Array.Fill(Tiles, id);
        AdvanceRenderRevision();
    }

    // ---- layer stack ----
    public int AddLayer(string name)
    {
        // Throws before adding once the layer or cell cap would be exceeded.
        int cells = ValidateShape(Width, Height, checked(_layers.Count + 1));
        _layers.Add(new TileLayer(name, new byte[cells]));
        AdvanceRenderRevision();
        return _layers.Count - 1;
    }

    public bool RemoveLayer(int index)
    {
        // The last remaining layer can never be removed.
        if (_layers.Count <= 1 || (uint)index >= (uint)_layers.Count) return false;
        _layers.RemoveAt(index);
        // Keeps _active on the same layer object. If the active layer itself is removed, the next
        // layer takes its index, or the new last one if it was at the end.
        if (index < _active) _active--;
        else if (_active >= _layers.Count) _active = _layers.Count - 1;
        AdvanceRenderRevision();
        return true;
    }

    public void SetLayerVisible(int index, bool visible)
    {
        if ((uint)index >= (uint)_layers.Count || _layers[index].Visible == visible) return;
        _layers[index].Visible = visible;
        AdvanceRenderRevision();
    }

    /// <summary>
    /// Moves a layer while retaining its data/flags. The active index follows the
    /// selected layer object across every reorder.
    /// </summary>
    public void MoveLayer(int from, int to)
    {
        if ((uint)from >= (uint)_layers.Count || (uint)to >= (uint)_layers.Count || from == to) return;
        var layer = _layers[from];
        _layers.RemoveAt(from);
        _layers.Insert(to, layer);
        // Example: A, B, C, D with B active; moving 0 to 2 gives B, C, A, D with active 0, still
        // B.
        if (_active == from) _active = to;
        else if (from < _active && to >= _active) _active--;
        else if (from > _active && to <= _active) _active++;
        AdvanceRenderRevision();
    }

    /// <summary>
    /// Replaces geometry and the whole layer stack. Names and Visible are retained; Data is
    /// resized to the new grid where its length differs.
    /// </summary>
    public void ReplaceLayers(int w, int h, List<TileLayer> layers)
    {
        ArgumentNullException.ThrowIfNull(layers);
        int requestedLayers = Math.Max(1, layers.Count);
        // All validation runs before Width, Height or the stack change, so a bad list leaves the
        // map intact.
        int cells = ValidateShape(w, h, requestedLayers);
        ValidateLayers(layers);
        Width = w; Height = h; _layers.Clear();
        if (layers.Count == 0) _layers.Add(new TileLayer("Base", new byte[cells]));
        else foreach (var layer in layers)
        {
            // The caller's TileLayer objects are stored as they are, not copied. A layer of the
            // wrong length has its Data replaced by a zero-padded or truncated copy.
            if (layer.Data.Length != cells)
            {
                var d = new byte[cells]; Array.Copy(layer.Data, d, Math.Min(layer.Data.Length, cells));
                layer.Data = d;
            }
            _layers.Add(layer);
        }
        // The active layer is reset to the first one.
        _active = 0;
        AdvanceRenderRevision();
    }

    /// <summary>Independent cells, names and flags so restoring a snapshot cannot alias edits.</summary>
    public List<TileLayer> SnapshotLayers()
    {
        // A deep copy: editing the map later cannot change the snapshot, and vice versa.
        var list = new List<TileLayer>(_layers.Count);
        foreach (var layer in _layers)
            list.Add(new TileLayer(layer.Name, (byte[])layer.Data.Clone()) { Visible = layer.Visible });
        return list;
    }

    public void RestoreLayers(int w, int h, List<TileLayer> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        int cells = ValidateShape(w, h, Math.Max(1, snapshot.Count));
        ValidateLayers(snapshot);
        // Same count: retain the live layer objects while overwriting geometry, names,
        // flags and cells from the snapshot.
        if (snapshot.Count == _layers.Count)
        {
            // The same layer count keeps the live TileLayer objects, so references from GetLayer
            // stay valid and the active index is only clamped.
            Width = w; Height = h;
            for (int i = 0; i < _layers.Count; i++)
            {
                var live = _layers[i]; var saved = snapshot[i];
                live.Name = saved.Name; live.Visible = saved.Visible; live.Data = CopyLayerData(saved.Data, cells);
            }
            _active = Math.Clamp(_active, 0, _layers.Count - 1); AdvanceRenderRevision(); return;
        }
        var layers = new List<TileLayer>(snapshot.Count);
        foreach (var layer in snapshot)
            layers.Add(new TileLayer(layer.Name, CopyLayerData(layer.Data, cells)) { Visible = layer.Visible });
        // Data was already copied, so the snapshot stays unaliased and can be restored again. This
        // path resets the active layer to 0.
        ReplaceLayers(w, h, layers);
    }

    // Falls back to the first entry (else Floor) on a missing id, so a stale/empty cell
    // still renders as a plain floor tile rather than a blank.
    public TilePaletteEntry EntryFor(byte id)
    {
        // A linear scan; with duplicate ids the first entry wins.
        foreach (var e in Palette) if (e.Id == id) return e;
        return Palette.Count > 0 ? Palette[0] : new TilePaletteEntry(0, "Floor", new Color(0.3f, 0.32f, 0.36f), solid: false);
    }

    /// <summary>Update the properties of an existing tile kind (by id), or add it if the id is new.</summary>
    public void SetPaletteEntry(TilePaletteEntry entry)
    {
        for (int i = 0; i < Palette.Count; i++)
            if (Palette[i].Id == entry.Id)
            {
                if (PaletteEntryEquals(Palette[i], entry)) return;
                Palette[i] = entry; AdvanceRenderRevision(); return;
            }
        Palette.Add(entry); AdvanceRenderRevision();
    }

    /// <summary>Lowest unused tile id (for authoring new tile kinds in the editor).</summary>
    public byte NextFreeId()
    {
        // Starts at 1 so the empty id 0 is never handed out. With the default palette (ids 0–9)
        // this returns 10.
        for (int i = 1; i < 256; i++)
        {
            bool used = false;
            foreach (var e in Palette) if (e.Id == i) { used = true; break; }
            if (!used) return (byte)i;
        }
        return 255;
    }

    // Creates and appends a brand-new tile kind with a fresh id, returning that id.
    public byte AddPaletteEntry(string name, Color color, bool solid, float height = 1f)
    {
        byte id = NextFreeId();
        Palette.Add(new TilePaletteEntry(id, name, color, solid, height));
        AdvanceRenderRevision();
        return id;
    }

    /// <summary>Delete a tile kind and clear any cells using it (never the required empty id 0).</summary>
    public void RemovePaletteEntry(byte id)
    {
        if (id == 0) return;   // id 0 is the engine's mandatory "empty" sentinel — never removable
        bool changed = false;
        // Removes only the first entry with this id. Cells are cleared on every layer, not just
        // the active one.
        for (int i = 0; i < Palette.Count; i++)
            if (Palette[i].Id == id) { Palette.RemoveAt(i); changed = true; break; }
        foreach (var layer in _layers)
        {
            var data = layer.Data;
            for (int i = 0; i < data.Length; i++) if (data[i] == id) { data[i] = 0; changed = true; }
        }
        if (changed) AdvanceRenderRevision();
    }

    /// <summary>
    /// Explicit invalidation hook for public field mutation that cannot be observed by
    /// property setters. Prefer API mutators where possible; call this when direct code
    /// reaches the tile-layer storage through a mutable reference.
    /// </summary>
    public void MarkRenderDirty() => AdvanceRenderRevision();

    private void AdvanceRenderRevision()
    {
        // Advances on a changed palette entry or cell as well as on a shape change. Readers
        // compare the value rather than read a flag.
        _renderRevision++;
        // Skips 0 on overflow.
        if (_renderRevision == 0) _renderRevision = 1;
    }

    private static bool PaletteEntryEquals(in TilePaletteEntry left, in TilePaletteEntry right) =>
        left.Id == right.Id && string.Equals(left.Name, right.Name, StringComparison.Ordinal) &&
        left.Color.Equals(right.Color) && left.Solid == right.Solid && left.Height.Equals(right.Height);

    private static int ValidateShape(int width, int height, int layerCount)
    {
        if (width < 1 || width > MaxDimension) throw new ArgumentOutOfRangeException(nameof(width), $"Tile-map width must be in [1,{MaxDimension}].");
        if (height < 1 || height > MaxDimension) throw new ArgumentOutOfRangeException(nameof(height), $"Tile-map height must be in [1,{MaxDimension}].");
        if (layerCount < 1 || layerCount > MaxLayers) throw new InvalidOperationException($"Tile maps support at most {MaxLayers} layers.");
        // The multiply is done in long so the layer product cannot overflow int before the cap
        // check.
        long cells = (long)width * height;
        if (cells * layerCount > MaxTotalTileCells) throw new InvalidOperationException($"Tile-map storage exceeds the {MaxTotalTileCells}-cell limit.");
        return checked((int)cells);
    }

    private static void ValidateLayers(List<TileLayer> layers)
    {
        for (int i = 0; i < layers.Count; i++)
        {
            // Rejects a null layer or null Data before any caller mutates state.
            var layer = layers[i]; if (layer == null) throw new ArgumentException("Layer list contains null.", nameof(layers));
            if (layer.Data == null) throw new ArgumentException("Layer data cannot be null.", nameof(layers));
        }
    }

    private static byte[] CopyLayerData(byte[] source, int cells)
    {
        // A shorter source leaves the remaining cells 0; a longer one is truncated.
        var data = new byte[cells]; Array.Copy(source, data, Math.Min(source.Length, cells)); return data;
    }

    /// <summary>
    /// Yields fresh entries on each call. Id 0, "Floor", doubles as the empty cell id.
    /// </summary>
    public static IEnumerable<TilePaletteEntry> DefaultPalette()
    {
        yield return new TilePaletteEntry(0, "Floor",     new Color(0.32f, 0.34f, 0.38f), solid: false, height: 1.0f);
        yield return new TilePaletteEntry(1, "Wall",      new Color(0.55f, 0.56f, 0.60f), solid: true,  height: 1.0f);
        yield return new TilePaletteEntry(2, "Crate",     new Color(0.80f, 0.52f, 0.24f), solid: true,  height: 0.32f);
        yield return new TilePaletteEntry(3, "Barrel",    new Color(0.70f, 0.25f, 0.20f), solid: true,  height: 0.36f);
        yield return new TilePaletteEntry(4, "SpawnBlue", new Color(0.20f, 0.40f, 0.85f), solid: false, height: 1.0f);
        yield return new TilePaletteEntry(5, "SpawnRed",  new Color(0.85f, 0.30f, 0.30f), solid: false, height: 1.0f);
        yield return new TilePaletteEntry(6, "FlagBlue",  new Color(0.30f, 0.60f, 1.00f), solid: false, height: 1.0f);
        yield return new TilePaletteEntry(7, "FlagRed",   new Color(1.00f, 0.40f, 0.40f), solid: false, height: 1.0f);
        yield return new TilePaletteEntry(8, "Plant",     new Color(0.30f, 0.65f, 0.30f), solid: true,  height: 0.45f);
        yield return new TilePaletteEntry(9, "NoBuild",   new Color(0.65f, 0.62f, 0.25f), solid: false, height: 1.0f);
    }
}
