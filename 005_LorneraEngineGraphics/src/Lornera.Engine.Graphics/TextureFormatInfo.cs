/*
 * Computes the byte sizes needed to upload texture data for each format and checks formats against
 * device capabilities. Uncompressed formats are treated as 1x1 blocks, while BC7 and ASTC 4x4
 * formats use 4x4 blocks of 16 bytes. Row, image and mip chain sizes are all built from those
 * block sizes, and overflow in the arithmetic throws.
 */
namespace Lornera.Engine.Graphics;

/// <summary>
/// Pure format metadata for texture upload validation. The singular <see cref="TextureFormat.Undefined"/>
/// value is intentionally supported by none of these helpers.
/// </summary>
public static class TextureFormatInfo
{
    public static bool IsCompressed(TextureFormat format) => format is TextureFormat.Bc7RgbaUnorm or TextureFormat.Bc7RgbaUnormSrgb or TextureFormat.Astc4x4Unorm or TextureFormat.Astc4x4UnormSrgb;
    public static bool IsDepth(TextureFormat format) => format is TextureFormat.Depth24PlusStencil8 or TextureFormat.Depth32Float;
    /// <summary>
    /// Compressed families depend on the capability flags; every other format falls back to
    /// IsKnown, so depth formats report as supported here.
    /// </summary>
    public static bool IsSupported(TextureFormat format, in GpuCapabilities capabilities) => format switch
    {
        TextureFormat.Bc7RgbaUnorm or TextureFormat.Bc7RgbaUnormSrgb => capabilities.SupportsBcTextureCompression,
        TextureFormat.Astc4x4Unorm or TextureFormat.Astc4x4UnormSrgb => capabilities.SupportsAstcTextureCompression,
        _ => IsKnown(format),
    };
    /// <summary>
    /// The range test depends on the enum's declaration order between Rgba8Unorm and R16Uint.
    /// </summary>
    public static bool IsKnown(TextureFormat format) => format is >= TextureFormat.Rgba8Unorm and <= TextureFormat.R16Uint or TextureFormat.Depth24PlusStencil8 or TextureFormat.Depth32Float;
    /// <summary>
    /// Rounds the width up to whole blocks, for example Bc7 at width 10 gives 3 blocks times 16,
    /// which is 48 bytes, and Rgba8Unorm at width 10 gives 40 bytes.
    /// </summary>
    public static int MipBytesPerRow(TextureFormat format, int width) { if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width)); return checked(BlockCount(width, BlockWidth(format)) * BytesPerBlock(format)); }
    public static int MipRowsPerImage(TextureFormat format, int height) { if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height)); return BlockCount(height, BlockHeight(format)); }
    public static int MipByteLength(TextureFormat format, int width, int height) => checked(MipBytesPerRow(format, width) * MipRowsPerImage(format, height));
    /// <summary>
    /// Halves each dimension per level, rounding down but never below 1, for example Rgba8Unorm at
    /// 4x2 with 3 levels sums 32, 8 and 4 to give 44.
    /// </summary>
    public static long MipChainByteLength(TextureFormat format, int width, int height, int mipLevelCount) { if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width)); if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height)); if (mipLevelCount <= 0) throw new ArgumentOutOfRangeException(nameof(mipLevelCount)); long total = 0; for (int level = 0; level < mipLevelCount; level++) { total = checked(total + MipByteLength(format, width, height)); width = Math.Max(1, width / 2); height = Math.Max(1, height / 2); } return total; }
    /// <summary>
    /// ValidateAndOne calls BytesPerBlock only so that formats without an uploadable layout, such
    /// as depth formats, throw.
    /// </summary>
    private static int BlockWidth(TextureFormat format) => IsCompressed(format) ? 4 : ValidateAndOne(format);
    private static int BlockHeight(TextureFormat format) => IsCompressed(format) ? 4 : ValidateAndOne(format);
    private static int BytesPerBlock(TextureFormat format) => format switch
    {
        TextureFormat.R8Unorm => 1,
        TextureFormat.Rg8Unorm or TextureFormat.R16Uint => 2,
        TextureFormat.Rgba8Unorm or TextureFormat.Rgba8UnormSrgb or TextureFormat.Bgra8Unorm or TextureFormat.Bgra8UnormSrgb => 4,
        TextureFormat.Rgba16Float => 8,
        TextureFormat.Rgba32Float => 16,
        TextureFormat.Bc7RgbaUnorm or TextureFormat.Bc7RgbaUnormSrgb or TextureFormat.Astc4x4Unorm or TextureFormat.Astc4x4UnormSrgb => 16,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "The format has no uploadable color texel/block layout."),
    };
    private static int ValidateAndOne(TextureFormat format) { BytesPerBlock(format); return 1; }
    /// <summary>
    /// Uses ceiling division, so an extent of 10 with a block extent of 4 gives 13 / 4, which is 3.
    /// </summary>
    private static int BlockCount(int extent, int blockExtent) => checked(extent + blockExtent - 1) / blockExtent;
}
