using System.Buffers.Binary;

namespace Lornera.Engine.Framework;

/// <summary>
/// Tile-map file format: magic "CQMP", width, height as little-endian Int32s, then
/// width*height flat bytes (row-major), then a little-endian float32 wall height.
/// Files without the trailing wall height still load, defaulting to
/// <see cref="DefaultWallHeight"/>.
/// </summary>
public static class TileMapFile
{
    public const float DefaultWallHeight = 3.0f;

    /// <summary>Geometry, cells and wall height of a loaded map.</summary>
    public readonly record struct MapData(int Width, int Height, byte[] Tiles, float WallHeight)
    {
        /// <summary>
        /// Three-value overload so callers can destructure as (w, h, tiles) and skip the wall
        /// height. The record's own four-value Deconstruct still exists.
        /// </summary>
        public void Deconstruct(out int width, out int height, out byte[] tiles)
        {
            width = Width;
            height = Height;
            tiles = Tiles;
        }
    }

    private static ReadOnlySpan<byte> Magic => "CQMP"u8;

    public static void Save(string path, int width, int height, byte[] tiles,
        float wallHeight = DefaultWallHeight)
    {
        if (tiles.Length < width * height) throw new ArgumentException("tile array too small");
        using var stream = File.Create(path);
        // Magic(4) + width(4) + height(4) + tiles + wallHeight float32.
        Span<byte> header = stackalloc byte[12];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..8], width);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..12], height);
        stream.Write(header);
        // Only the first width*height bytes are written. Any extra bytes in the array are dropped.
        stream.Write(tiles, 0, width * height);
        Span<byte> heightBytes = stackalloc byte[4];
        BinaryPrimitives.WriteSingleLittleEndian(heightBytes, wallHeight);
        stream.Write(heightBytes);
    }

    public static void Save(string path, TileMapComponent tm) =>
        Save(path, tm.Width, tm.Height, tm.Tiles, tm.WallHeight);

    // Returns width, height, cell data and wall height; throws on a bad/truncated file.
    public static MapData Load(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // The 12-byte header (magic, width, height) must be present in full before any field is
        // read.
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual(Magic))
            throw new InvalidDataException("not a .cqmap file");
        int width  = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4, 4));
        int height = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8, 4));
        // Zero is allowed and yields an empty tile array. Only negative sizes are rejected.
        if (width < 0 || height < 0) throw new InvalidDataException("tile map dimensions are invalid");

        // Multiply in 64 bits. For example, 70000 * 70000 = 4,900,000,000, which would wrap as
        // Int32 and could pass the length check below.
        long cells = (long)width * height;
        if (bytes.Length < 12 + cells) throw new InvalidDataException(".cqmap truncated");

        // The cast fits in Int32 here, since cells is at most bytes.Length - 12.
        int tileLength = (int)cells;
        byte[] tiles = new byte[tileLength];
        Array.Copy(bytes, 12, tiles, 0, tileLength);
        // The wall height is optional: files ending right after the tiles get the default. Bytes
        // after the float are ignored.
        float wallHeight = bytes.Length >= 12 + tileLength + 4
            ? BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(12 + tileLength, 4))
            : DefaultWallHeight;

        return new MapData(width, height, tiles, wallHeight);
    }
}
