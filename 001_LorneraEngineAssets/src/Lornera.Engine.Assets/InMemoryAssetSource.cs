/*
 * Serves asset bytes from an in-process dictionary keyed by address, storing text as UTF-8 and
 * returning a copy on each read.
 */
using System.Text;

namespace Lornera.Engine.Assets;

/// <summary>An <see cref="IAssetSource"/> backed by in-process byte buffers: tests, generated assets, or embedded bundles.</summary>
public sealed class InMemoryAssetSource : IAssetSource
{
    private readonly Dictionary<string, byte[]> _blobs = new();

    /// <summary>
    /// Adding an existing address replaces its bytes.
    /// </summary>
    public void Add(string address, byte[] bytes) => _blobs[address] = bytes;

    public void Add(string address, string text) => _blobs[address] = Encoding.UTF8.GetBytes(text);

    /// <summary>
    /// The clone keeps callers from modifying the stored buffer; an unknown address throws
    /// FileNotFoundException.
    /// </summary>
    public ValueTask<byte[]> ReadBytesAsync(string address, CancellationToken ct = default)
        => _blobs.TryGetValue(address, out var b)
            ? new ValueTask<byte[]>((byte[])b.Clone())
            : throw new FileNotFoundException("Asset not found: " + address);

    public ValueTask<bool> ExistsAsync(string address, CancellationToken ct = default)
        => new(_blobs.ContainsKey(address));
}
