/*
 * Adapts the virtual file system to the asset-source interface by wrapping its synchronous calls
 * in completed ValueTasks. Cancellation is checked only before the lookup.
 */
using Lornera.Engine.Assets;
using Lornera.Engine.Platform;

namespace Lornera.Engine.Framework;

/// <summary>
/// Asset source backed by <see cref="VirtualFileSystem"/>.
/// </summary>
public sealed class VfsAssetSource : IAssetSource
{
    private readonly VirtualFileSystem _vfs;

    public VfsAssetSource(VirtualFileSystem vfs)
    {
        _vfs = vfs ?? throw new ArgumentNullException(nameof(vfs));
    }

    public ValueTask<byte[]> ReadBytesAsync(string address, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var data = _vfs.Read(address);
        // A null read becomes a faulted ValueTask carrying FileNotFoundException rather than a
        // synchronous throw, so the caller sees it when awaiting.
        if (data is null)
            return ValueTask.FromException<byte[]>(new FileNotFoundException($"Asset not found: {address}"));

        return new ValueTask<byte[]>(data);
    }

    public ValueTask<bool> ExistsAsync(string address, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return new ValueTask<bool>(_vfs.Exists(address));
    }
}
