/*
 * Checks TextureFormatInfo's format tables. Every declared format except Undefined is known, byte
 * sizes follow bytes per texel or per 4x4 block, and a block-compressed format is supported only
 * when the capabilities enable the matching compression feature.
 */
using Lornera.Engine.Graphics;

namespace Lornera.Tests.Graphics;

public class TextureFormatAndHandleTests
{
    [Fact]
    public void EveryFormatTheCodeUsesIsKnownAndUndefinedIsNot()
    {
        // Iterates every declared member, so any format missing from the tables fails, with its
        // name as the message.
        foreach (TextureFormat f in Enum.GetValues<TextureFormat>())
            Assert.True(TextureFormatInfo.IsKnown(f) == (f != TextureFormat.Undefined), f.ToString());
    }

    [Fact]
    public void MipSizesFollowTexelAndBlockLayout()
    {
        // Rgba8Unorm is 4 bytes per texel, so 4 x 3 x 5 = 60.
        Assert.Equal(4 * 3 * 5, TextureFormatInfo.MipByteLength(TextureFormat.Rgba8Unorm, 3, 5));
        Assert.Equal(2 * 7, TextureFormatInfo.MipBytesPerRow(TextureFormat.R16Uint, 7));
        // 5x5 BC7 = 2x2 blocks of 16 bytes; the chain goes 5x5, 2x2, 1x1 (one block each below).
        Assert.Equal(64 + 16 + 16, TextureFormatInfo.MipChainByteLength(TextureFormat.Bc7RgbaUnorm, 5, 5, 3));
        // Depth32Float has no row size here, and a zero width is out of range; both calls throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => TextureFormatInfo.MipBytesPerRow(TextureFormat.Depth32Float, 4));
        Assert.Throws<ArgumentOutOfRangeException>(() => TextureFormatInfo.MipByteLength(TextureFormat.Rgba8Unorm, 0, 1));
    }

    [Fact]
    public void CompressedFormatsNeedTheDeviceFeature()
    {
        var plain = GpuCapabilities.FullWebGpu();
        Assert.False(TextureFormatInfo.IsSupported(TextureFormat.Bc7RgbaUnorm, plain));
        Assert.True(TextureFormatInfo.IsSupported(TextureFormat.Bc7RgbaUnorm, GpuCapabilities.FullWebGpu(bcTextureCompression: true)));
        Assert.True(TextureFormatInfo.IsSupported(TextureFormat.Rgba8UnormSrgb, plain));
    }
}
