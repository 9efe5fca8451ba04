using Lornera.Engine.Graphics;

namespace Lornera.Engine.Assets;

/// <summary>A stable reference to an asset by its logical address (a relative path in the asset source).</summary>
public readonly record struct AssetRef(string Address);

/// <summary>Lifecycle of an <see cref="AssetHandle{T}"/>.</summary>
public enum AssetState
{
    Loading,
    Loaded,
    Failed,
    Unloaded,
}

/// <summary>Loads one asset type for the <see cref="AssetRegistry"/>: reads bytes through the context's source and decodes (and, for GPU kinds, uploads) them.</summary>
public interface IAssetHandler<T>
{
    ValueTask<T> LoadAsync(AssetRef reference, AssetContext ctx, CancellationToken ct = default);
}

/// <summary>An asset that reports the bytes it keeps resident, so the registry can budget it in <see cref="AssetResidency"/>.</summary>
public interface IResidentAsset
{
    long ResidentBytes { get; }
}

/// <summary>A texture uploaded to the GPU: its device id, base dimensions and the bytes it occupies.</summary>
public sealed class TextureAsset : IResidentAsset
{
    public TextureAsset(TextureId id, int width, int height, long residentBytes)
    {
        Id = id;
        Width = width;
        Height = height;
        ResidentBytes = residentBytes;
    }

    public TextureId Id { get; }
    public int Width { get; }
    public int Height { get; }
    public long ResidentBytes { get; }
}

/// <summary>A decoded image: tightly packed RGBA8 rows, top row first.</summary>
public readonly record struct DecodedImage(int Width, int Height, byte[] Rgba);
