using System.Text;

namespace Lornera.Engine.Net.Abstractions;

/// <summary>Stable 32-bit hashes for wire identifiers: the same on every run, process and platform.</summary>
public static class NetworkHash
{
    internal const uint OffsetBasis = 2166136261u;
    internal const uint Prime = 16777619u;

    /// <summary>FNV-1a over the UTF-8 bytes of <paramref name="value"/>.</summary>
    public static uint Of(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return Append(OffsetBasis, value);
    }

    internal static uint Append(uint hash, string value)
    {
        foreach (byte b in Encoding.UTF8.GetBytes(value))
            hash = (hash ^ b) * Prime;
        return hash;
    }

    internal static uint Append(uint hash, uint value)
    {
        for (int shift = 0; shift < 32; shift += 8)
            hash = (hash ^ (byte)(value >> shift)) * Prime;
        return hash;
    }
}
