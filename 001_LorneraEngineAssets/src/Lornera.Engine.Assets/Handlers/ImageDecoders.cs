using Lornera.Engine.Assets.Gltf;
using StbImageSharp;

namespace Lornera.Engine.Assets;

/// <summary>PNG decoding to RGBA8 through StbImageSharp, bounded by the caller's working-set limits.</summary>
internal static class PngDecoder
{
    private static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    public static bool IsPng(ReadOnlySpan<byte> data) => data.StartsWith(Signature);

    /// <summary>
    /// Decodes after checking the header: the RGBA8 output must fit <paramref name="maxOutputBytes"/>
    /// and the inflated scanlines (one filter byte per row) <paramref name="maxInflatedBytes"/>.
    /// </summary>
    public static DecodedImage Decode(byte[] data, int maxOutputBytes, int maxInflatedBytes)
    {
        if (!IsPng(data)) throw new InvalidDataException("Image is not a PNG.");
        ImageInfo info = StbImage.ReadInfo(data) ?? throw new InvalidDataException("PNG header is unreadable.");
        long output = (long)info.Width * info.Height * 4;
        long inflated = info.Height * (1 + ((long)info.Width * (int)info.ColorComponents * info.BitsPerChannel + 7) / 8);
        if (output > maxOutputBytes || inflated > maxInflatedBytes)
            throw new InvalidDataException($"PNG {info.Width}x{info.Height} exceeds the decode working-set limit.");
        return StbImage.DecodeRgba(data, "PNG");
    }
}

/// <summary>JPEG decoding to RGBA8 through StbImageSharp.</summary>
internal static class JpegDecoder
{
    public static bool IsJpeg(ReadOnlySpan<byte> data) =>
        data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;

    /// <summary>
    /// Decodes after checking the header: the full-size RGBA8 output must fit <paramref name="maxOutputBytes"/>.
    /// Then box-filters down to at most <paramref name="maxDimension"/> per side (0: full size).
    /// </summary>
    public static DecodedImage Decode(byte[] data, int maxOutputBytes, int maxDimension)
    {
        if (!IsJpeg(data)) throw new InvalidDataException("Image is not a JPEG.");
        ImageInfo info = StbImage.ReadInfo(data) ?? throw new InvalidDataException("JPEG header is unreadable.");
        if ((long)info.Width * info.Height * 4 > maxOutputBytes)
            throw new InvalidDataException($"JPEG {info.Width}x{info.Height} exceeds the decode working-set limit.");
        return GltfModel.Downsample(StbImage.DecodeRgba(data, "JPEG"), maxDimension);
    }
}

internal static class StbImage
{
    public static ImageInfo? ReadInfo(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        return ImageInfo.FromStream(stream);
    }

    public static DecodedImage DecodeRgba(byte[] data, string kind)
    {
        ImageResult result;
        try { result = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
        catch (Exception ex) { throw new InvalidDataException($"{kind} image could not be decoded: {ex.Message}", ex); }
        return new DecodedImage(result.Width, result.Height, result.Data);
    }
}
