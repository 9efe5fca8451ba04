namespace Lornera.Engine.Scene;

/// <summary>Per-cell tile flips (Tiled's GID flag bits): horizontal, vertical and the anti-diagonal swap that with the flips makes 90° rotations.</summary>
[Flags]
public enum TileTransform : byte
{
    None = 0,
    FlipHorizontal = 1,
    FlipVertical = 2,
    FlipDiagonal = 4,
}

/// <summary>One frame of a runtime tile animation.</summary>
public readonly record struct TileAnimationFrame(int TileId, float DurationSeconds);

/// <summary>One frame of a Tiled tile animation as authored: tileset-local id and milliseconds.</summary>
public readonly record struct TiledAnimationFrame(int LocalTileId, int DurationMilliseconds);

public enum TiledMapOrientation
{
    Orthogonal,
    Isometric,
}

/// <summary>Neighbour-mask policy: 4 cardinal bits (16 tiles) or the 8-bit blob (256 entries).</summary>
public enum TerrainConnectivity
{
    FourWay,
    EightWayBlob,
}
