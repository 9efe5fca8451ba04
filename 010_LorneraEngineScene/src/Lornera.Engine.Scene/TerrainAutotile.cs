using System;

namespace Lornera.Engine.Scene;

/// <summary>Maps terrain neighbour connectivity masks to tile ids.</summary>
public sealed class TerrainAutotile
{
    private readonly int[] _tileByMask;

    /// <summary>Gets the terrain id matched by this rule.</summary>
    public int TerrainId { get; }

    /// <summary>Gets the neighbour-mask policy used by this rule.</summary>
    public TerrainConnectivity Connectivity { get; }

    /// <summary>Gets the number of exhaustively authored mask outcomes.</summary>
    public int RuleCount => _tileByMask.Length;

    /// <summary>
    /// Initializes a terrain rule. Four-way rules require 16 tile ids and
    /// eight-way blob rules require 256.
    /// </summary>
    public TerrainAutotile(
        int terrainId,
        TerrainConnectivity connectivity,
        ReadOnlySpan<int> tileByMask)
    {
        if (terrainId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(terrainId));
        }

        if (!Enum.IsDefined(connectivity))
        {
            throw new ArgumentOutOfRangeException(nameof(connectivity));
        }

        // Enum.IsDefined above guarantees a defined value, so every connectivity other than
        // FourWay needs the full 256-entry table.
        var requiredRules = connectivity == TerrainConnectivity.FourWay
            ? 16
            : 256;

        if (tileByMask.Length != requiredRules)
        {
            throw new ArgumentException(
                $"{connectivity} requires exactly {requiredRules} tile entries.",
                nameof(tileByMask));
        }

        // Stored as a copy, and entries are checked on the copy, so later changes to the caller's
        // memory cannot affect the lookup.
        _tileByMask = tileByMask.ToArray();

        for (int i = 0; i < _tileByMask.Length; i++)
        {
            if (_tileByMask[i] < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(tileByMask),
                    $"Tile entry {i} cannot be negative.");
            }
        }

        TerrainId = terrainId;
        Connectivity = connectivity;
    }

    /// <summary>Returns the tile for a validated neighbour mask.</summary>
    public int GetTile(int neighbourMask)
    {
        var maskCount = _tileByMask.Length;

        // The accepted range follows the table length: 0..15 for four-way rules, 0..255 for blob
        // rules.
        if (neighbourMask < 0 || neighbourMask >= maskCount)
        {
            throw new ArgumentOutOfRangeException(nameof(neighbourMask));
        }

        return _tileByMask[neighbourMask];
    }

    /// <summary>Resolves an eight-bit neighbourhood into its stored tile.</summary>
    internal int ResolveTile(int eightWayMask)
    {
        // This path has no range check. FourWay always lands in 0..15, but a blob mask must
        // already be within 0..255.
        var normalizedMask = Connectivity switch
        {
            TerrainConnectivity.FourWay => CompactCardinals(eightWayMask),
            TerrainConnectivity.EightWayBlob => NormalizeBlobCorners(eightWayMask),
            _ => eightWayMask
        };

        return _tileByMask[normalizedMask];
    }

    /// <summary>
    /// Compacts N/E/S/W occupancy bits 0, 2, 4 and 6 into a dense 0..15 mask.
    /// </summary>
    private static int CompactCardinals(int mask)
    {
        // Moves bit 0 to bit 0, bit 2 to bit 1, bit 4 to bit 2 and bit 6 to bit 3. For example,
        // 0x55 becomes 15 and 0x14 becomes 6. Diagonal and higher bits are dropped.
        return (mask & 0x01)
            | ((mask & 0x04) >> 1)
            | ((mask & 0x10) >> 2)
            | ((mask & 0x40) >> 3);
    }

    /// <summary>
    /// Clears diagonal bits unless both supporting cardinals are present. This
    /// maps 47 visually meaningful blob configurations into the 256 exhaustive
    /// entries consumed by the lookup.
    /// </summary>
    private static int NormalizeBlobCorners(int mask)
    {
        // The diagonal bit 1 survives only when bits 0 and 2 are both set, so 0x03 becomes 0x01.
        // Each block tests only cardinal bits and clears only one diagonal bit, so the four blocks
        // can run in any order.
        if ((mask & 0x05) != 0x05)
        {
            mask &= ~0x02;
        }

        if ((mask & 0x14) != 0x14)
        {
            mask &= ~0x08;
        }

        if ((mask & 0x50) != 0x50)
        {
            mask &= ~0x20;
        }

        if ((mask & 0x41) != 0x41)
        {
            mask &= ~0x80;
        }

        return mask;
    }
}
