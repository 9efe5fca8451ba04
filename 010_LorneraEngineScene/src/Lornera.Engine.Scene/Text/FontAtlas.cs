using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// A <see cref="GlyphAtlas"/> uploaded to the GPU as an RGBA8 texture (white, atlas sample in alpha), so the
/// sprite shader's texture × colour draws coverage text and the signed-distance shader reads the field's alpha.
/// </summary>
public sealed class FontAtlas : IDisposable
{
    private readonly IGraphicsDevice _device;

    public FontAtlas(IGraphicsDevice device, GlyphAtlas data, string? label = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        Data = data ?? throw new ArgumentNullException(nameof(data));
        ReadOnlySpan<byte> samples = data.Coverage.Span;
        var rgba = new byte[samples.Length * 4];
        for (int i = 0; i < samples.Length; i++)
        {
            rgba[i * 4] = rgba[i * 4 + 1] = rgba[i * 4 + 2] = 255;
            rgba[i * 4 + 3] = samples[i];
        }
        Texture = device.CreateTexture(new TextureDesc(data.Width, data.Height, TextureFormat.Rgba8Unorm, 1, false, rgba, label ?? "font"));
    }

    public GlyphAtlas Data { get; }
    public TextureId Texture { get; }
    public bool IsDisposed { get; private set; }

    internal void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(IsDisposed, this);

    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;
        _device.DestroyTexture(Texture);
    }
}
