using Lornera.Engine.Graphics;

namespace Lornera.Engine.Assets;

/// <summary>
/// Loads encoded images (PNG, JPEG, or an RGBA8 cooked texture) as RGBA8 textures, and offers the
/// header-only dimension probe and the RGBA decode the framework uses for heightmaps.
/// </summary>
public sealed class ImageTextureHandler : IAssetHandler<TextureAsset>
{
    private readonly bool _srgb;

    public ImageTextureHandler(bool srgb = true) => _srgb = srgb;

    public async ValueTask<TextureAsset> LoadAsync(AssetRef reference, AssetContext ctx, CancellationToken ct = default)
    {
        if (ctx.Device is null)
            throw new InvalidOperationException("Image texture loading requires a graphics device.");
        byte[] encoded = await ctx.Source.ReadBytesAsync(reference.Address, ct).ConfigureAwait(false);
        DecodedImage image = DecodeRgba(encoded, reference.Address);
        TextureId texture = ctx.Device.CreateTexture(new TextureDesc(
            image.Width, image.Height, _srgb ? TextureFormat.Rgba8UnormSrgb : TextureFormat.Rgba8Unorm,
            1, false, image.Rgba, reference.Address));
        return new TextureAsset(texture, image.Width, image.Height, image.Rgba.Length);
    }

    /// <summary>Reads the dimensions from the header alone, before anything allocates the full frame.</summary>
    public static bool TryReadDimensions(byte[] encoded, out int width, out int height)
    {
        if (PngDecoder.IsPng(encoded) || JpegDecoder.IsJpeg(encoded))
        {
            var info = StbImage.ReadInfo(encoded);
            width = info?.Width ?? 0;
            height = info?.Height ?? 0;
            return width > 0 && height > 0;
        }
        return CookedTextureHandler.TryReadRgbaDimensions(encoded, out width, out height);
    }

    /// <summary>Decodes the whole image to RGBA8 at its full size.</summary>
    public static DecodedImage DecodeRgba(byte[] encoded, string address = "")
    {
        if (PngDecoder.IsPng(encoded))
            return PngDecoder.Decode(encoded, CookedTextureHandler.MaxPayloadBytes, CookedTextureHandler.MaxPayloadBytes);
        if (JpegDecoder.IsJpeg(encoded))
            return JpegDecoder.Decode(encoded, CookedTextureHandler.MaxPayloadBytes, 0);
        return CookedTextureHandler.DecodeBaseRgba(encoded, address);
    }
}
