using Lornera.Engine.Graphics;

namespace Lornera.Engine.Assets;

/// <summary>A decoded cooked texture: base dimensions, its mip count and every mip's pixels in one buffer.</summary>
public sealed class CookedTextureData
{
    private readonly int _sourceFormat;
    private readonly bool? _srgb;

    public CookedTextureData(int width, int height, int mipCount, int sourceFormat, byte[] pixels, bool? srgb)
    {
        Width = width;
        Height = height;
        MipCount = mipCount;
        _sourceFormat = sourceFormat;
        Pixels = pixels;
        _srgb = srgb;
    }

    public int Width { get; }
    public int Height { get; }
    public int MipCount { get; }
    public byte[] Pixels { get; }

    /// <summary>
    /// The GPU format to upload as. A version 2 container declares its colour space; a version 1
    /// container has none, so <paramref name="legacySrgb"/> decides.
    /// </summary>
    public TextureFormat GpuFormat(bool legacySrgb)
    {
        bool srgb = _srgb ?? legacySrgb;
        return _sourceFormat switch
        {
            CookedTextureHandler.FormatBc7 => srgb ? TextureFormat.Bc7RgbaUnormSrgb : TextureFormat.Bc7RgbaUnorm,
            CookedTextureHandler.FormatAstc => srgb ? TextureFormat.Astc4x4UnormSrgb : TextureFormat.Astc4x4Unorm,
            _ => srgb ? TextureFormat.Rgba8UnormSrgb : TextureFormat.Rgba8Unorm,
        };
    }
}
