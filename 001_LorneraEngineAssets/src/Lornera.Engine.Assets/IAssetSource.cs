namespace Lornera.Engine.Assets;

/// <summary>
/// An abstract source of asset bytes addressed by a stable relative path. Sources return copies
/// because callers may decode or transform the bytes independently.
/// </summary>
public interface IAssetSource
{
    /// <summary>
    /// Each call returns a fresh array the caller may modify freely.
    /// </summary>
    ValueTask<byte[]> ReadBytesAsync(string address, CancellationToken ct = default);
    ValueTask<bool> ExistsAsync(string address, CancellationToken ct = default);
}
