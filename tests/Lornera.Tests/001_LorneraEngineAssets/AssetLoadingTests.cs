/*
 * Exercises the asset layer from end to end: a file source confined to its root directory,
 * registry de-duplication and unloading, least-recently-used eviction under a byte budget, the
 * cooked texture container, and PNG and JPEG decoding into RGBA8 textures. Tests that use the
 * registry each build an in-memory source, a NullGraphicsDevice and an AssetRegistry with exactly
 * one handler, then check the texture descriptors and destroy counts the device recorded. Byte
 * sizes in the assertions are RGBA8, four bytes per texel, summed over every mip level.
 */
using Lornera.Engine.Assets;
using Lornera.Engine.Graphics;

namespace Lornera.Tests.Assets;

public class AssetLoadingTests
{
    /// <summary>
    /// Base64 of a small JPEG, turned into bytes with Convert.FromBase64String in the image test,
    /// which expects a 4x3 frame whose first pixel reads as opaque red.
    /// </summary>
    private const string RedJpeg4x3 =
        "/9j/4AAQSkZJRgABAQAAAQABAAD/2wCEABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2MBERISGBUYLxoaL2NCOEJjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY2NjY//AABEIAAMABAMBIgACEQEDEQH/xAGiAAABBQEBAQEBAQAAAAAAAAAAAQIDBAUGBwgJCgsQAAIBAwMCBAMFBQQEAAABfQECAwAEEQUSITFBBhNRYQcicRQygZGhCCNCscEVUtHwJDNicoIJChYXGBkaJSYnKCkqNDU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6g4SFhoeIiYqSk5SVlpeYmZqio6Slpqeoqaqys7S1tre4ubrCw8TFxsfIycrS09TV1tfY2drh4uPk5ebn6Onq8fLz9PX29/j5+gEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoLEQACAQIEBAMEBwUEBAABAncAAQIDEQQFITEGEkFRB2FxEyIygQgUQpGhscEJIzNS8BVictEKFiQ04SXxFxgZGiYnKCkqNTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqCg4SFhoeIiYqSk5SVlpeYmZqio6Slpqeoqaqys7S1tre4ubrCw8TFxsfIycrS09TV1tfY2dri4+Tl5ufo6ery8/T19vf4+fr/2gAMAwEAAhEDEQA/AMuiiiuI+mP/2Q==";

    [Fact]
    public async Task FileSourceReadsUnderItsRootAndRejectsTraversalAndLinks()
    {
        // Each run gets a fresh root, which the finally block removes recursively.
        string root = Directory.CreateTempSubdirectory("lornera-assets-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "models"));
            File.WriteAllBytes(Path.Combine(root, "models", "a.bin"), [1, 2, 3]);
            // Writes a sibling of the root in its parent directory, so a path escaping through
            // ".." would find a real file; the finally block deletes it through root + ".outside",
            // which is the same path.
            File.WriteAllBytes(Path.Combine(root, "..", Path.GetFileName(root) + ".outside"), [9]);
            // The link sits inside the root and targets an in-root file, so the rejection below
            // comes from it being a link, not from where it points.
            File.CreateSymbolicLink(Path.Combine(root, "link.bin"), Path.Combine(root, "models", "a.bin"));
            var source = new FileAssetSource(root);

            Assert.Equal(new byte[] { 1, 2, 3 }, await source.ReadBytesAsync("models/a.bin"));
            Assert.False(await source.ExistsAsync("models/missing.bin"));
            await Assert.ThrowsAsync<ArgumentException>(() => source.ReadBytesAsync("../" + Path.GetFileName(root) + ".outside").AsTask());
            // Even a ".." that resolves back inside the root is refused, so callers must pass
            // paths without parent segments.
            await Assert.ThrowsAsync<ArgumentException>(() => source.ReadBytesAsync("models/../models/a.bin").AsTask());
            await Assert.ThrowsAsync<InvalidDataException>(() => source.ReadBytesAsync("link.bin").AsTask());
            // A 2-byte cap against the 3-byte file must fail with InvalidDataException, not return
            // a truncated result.
            await Assert.ThrowsAsync<InvalidDataException>(() => new FileAssetSource(root, maxAssetBytes: 2).ReadBytesAsync("models/a.bin").AsTask());
        }
        finally
        {
            File.Delete(root + ".outside");
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task RegistryDedupesCookedTextureLoadsAndUnloadReleasesTheTexture()
    {
        var source = new InMemoryAssetSource();
        source.Add("tex/stone.qctx", TestAssets.CookedTexture(4, 2, mips: 3, srgb: true));
        var device = new NullGraphicsDevice();
        using var registry = new AssetRegistry(source, device);
        registry.RegisterHandler(new CookedTextureHandler());

        var first = registry.Load<TextureAsset>(new AssetRef("tex/stone.qctx"));
        var second = registry.Load<TextureAsset>(new AssetRef("tex/stone.qctx"));
        TextureAsset texture = await first.Completion;

        // Two Load calls for one reference, the second made before the first completes, return the
        // same handle instance, so the device records only one texture.
        Assert.Same(first, second);
        Assert.Equal(AssetState.Loaded, first.State);
        Assert.True(texture.Id.IsValid);
        // A 4x2 base with 3 mips is 4x2 + 2x1 + 1x1 = 11 texels, and at 4 bytes each that makes 44
        // resident bytes.
        Assert.Equal((4, 2, (4 * 2 + 2 * 1 + 1 * 1) * 4L), (texture.Width, texture.Height, texture.ResidentBytes));
        TextureDesc desc = Assert.Single(device.CreatedTextures);
        Assert.Equal((TextureFormat.Rgba8UnormSrgb, 3), (desc.Format, desc.MipLevelCount));

        registry.Unload<TextureAsset>(new AssetRef("tex/stone.qctx"));
        Assert.Equal(AssetState.Unloaded, first.State);
        Assert.False(registry.IsCached<TextureAsset>(new AssetRef("tex/stone.qctx")));
        Assert.Equal(1, device.DestroyedTextures);

        source.Add("tex/missing-handler", "x");
        // No handler is registered for string, so Load throws at once instead of returning a
        // failed handle.
        Assert.Throws<InvalidOperationException>(() => registry.Load<string>(new AssetRef("tex/missing-handler")));
        (await source.ReadBytesAsync("tex/missing-handler"))[0] = 0;
        // The first byte of the previously returned array was overwritten, yet this read still
        // sees 'x', so each read hands back its own array.
        Assert.Equal((byte)'x', (await source.ReadBytesAsync("tex/missing-handler"))[0]);
    }

    [Fact]
    public async Task ResidencyBudgetEvictsTheLeastRecentlyUsedTexture()
    {
        var source = new InMemoryAssetSource();
        source.Add("a.qctx", TestAssets.CookedTexture(4, 4, 1, srgb: false));
        source.Add("b.qctx", TestAssets.CookedTexture(4, 4, 1, srgb: false));
        source.Add("c.qctx", TestAssets.CookedTexture(4, 4, 1, srgb: false));
        var device = new NullGraphicsDevice();
        // Each 4x4 single-mip texture takes 64 bytes: two fit in 150, but a third would make 192,
        // so loading c must evict one.
        var residency = new AssetResidency(budgetBytes: 150);
        using var registry = new AssetRegistry(source, device, residency);
        registry.RegisterHandler(new CookedTextureHandler());

        await registry.LoadAsync<TextureAsset>(new AssetRef("a.qctx"));
        await registry.LoadAsync<TextureAsset>(new AssetRef("b.qctx"));
        registry.Load<TextureAsset>(new AssetRef("a.qctx")); // touch: b becomes least recently used
        await registry.LoadAsync<TextureAsset>(new AssetRef("c.qctx"));

        Assert.True(registry.IsCached<TextureAsset>(new AssetRef("a.qctx")));
        Assert.False(registry.IsCached<TextureAsset>(new AssetRef("b.qctx")));
        // Two textures remain at 2 x 64 = 128 bytes, and the device destroyed the evicted texture
        // of b.
        Assert.Equal((2, 128L, 1), (residency.ResidentCount, residency.Used, device.DestroyedTextures));
    }

    [Fact]
    public void CookedTextureDecodeReadsBothVersionsAndRejectsBadContainers()
    {
        byte[] blob = TestAssets.CookedTexture(2, 2, mips: 2, srgb: false, fill: 7);
        CookedTextureData data = CookedTextureHandler.Decode(blob, "t.qctx");
        // A 2x2 base plus a 1x1 mip is 5 texels, which gives 20 bytes of pixels.
        Assert.Equal((2, 2, 2, 20), (data.Width, data.Height, data.MipCount, data.Pixels.Length));
        // This blob was cooked with srgb: false and carries its colour-space word, so the
        // legacySrgb default is ignored; compare the version-1 case below.
        Assert.Equal(TextureFormat.Rgba8Unorm, data.GpuFormat(legacySrgb: true));
        Assert.True(CookedTextureHandler.TryReadDimensions(blob, out int w, out int h) && (w, h) == (2, 2));

        // Version 1 has no colour-space word: the handler's default decides.
        byte[] legacy = blob[..12].Concat(blob[16..]).ToArray();
        // The spliced copy drops bytes 12 to 15, which hold the colour-space word, and setting
        // offset 4 to 1 marks the container as version 1.
        legacy[4] = 1;
        // With no colour-space word, the legacySrgb flag decides, which gives the sRGB format.
        Assert.Equal(TextureFormat.Rgba8UnormSrgb, CookedTextureHandler.Decode(legacy).GpuFormat(legacySrgb: true));

        // A blob one byte short makes the dimension probe return false rather than throw.
        Assert.False(CookedTextureHandler.TryReadDimensions(blob[..^1], out _, out _));
        byte[] badMagic = (byte[])blob.Clone();
        badMagic[0] = (byte)'C';
        // The error message names the expected QCTX magic.
        Assert.Contains("QCTX", Assert.Throws<InvalidDataException>(() => CookedTextureHandler.Decode(badMagic)).Message);
        byte[] badMips = (byte[])blob.Clone();
        badMips[24] = 3; // three levels cannot follow a 2x2 base
        Assert.Throws<InvalidDataException>(() => CookedTextureHandler.Decode(badMips));
    }

    [Fact]
    public async Task PngAndJpegDecodeToRgbaAndLoadAsTextures()
    {
        // Two pixels, opaque red and half-transparent blue. PNG is lossless, so the decode must
        // match byte for byte, alpha included.
        byte[] rgba = [255, 0, 0, 255, 0, 0, 255, 128];
        byte[] png = TestAssets.Png(2, 1, rgba);
        Assert.True(ImageTextureHandler.TryReadDimensions(png, out int w, out int h) && (w, h) == (2, 1));
        Assert.Equal(rgba, ImageTextureHandler.DecodeRgba(png).Rgba);

        byte[] jpeg = Convert.FromBase64String(RedJpeg4x3);
        DecodedImage photo = ImageTextureHandler.DecodeRgba(jpeg);
        Assert.True(ImageTextureHandler.TryReadDimensions(jpeg, out w, out h) && (w, h) == (4, 3));
        Assert.Equal((4, 3), (photo.Width, photo.Height));
        // JPEG is lossy, so only thresholds are checked: strong red, weak green, and alpha filled
        // to 255.
        Assert.True(photo.Rgba[0] > 150 && photo.Rgba[1] < 90 && photo.Rgba[3] == 255);
        byte[] huge = (byte[])jpeg.Clone();                   // the frame header declares 12000x12000
        // In a baseline frame header the 0xC0 byte follows the 0xFF marker prefix; four bytes on,
        // past the two-byte length and one-byte precision, come the big-endian height and then the
        // width.
        int frame = Array.FindIndex(huge, 1, b => b == 0xC0) + 4;
        // Writes 12000 (0x2EE0) big-endian into both the height and the width.
        huge[frame] = huge[frame + 2] = 12000 >> 8;
        huge[frame + 1] = huge[frame + 3] = 12000 & 0xFF;
        // The probe reads only the header, so it reports the forged size without allocating a
        // frame.
        Assert.True(ImageTextureHandler.TryReadDimensions(huge, out w, out h) && (w, h) == (12000, 12000));
        // The header now implies 12000 x 12000 x 4 = 576,000,000 output bytes. JpegDecoder.Decode
        // throws InvalidDataException when that exceeds MaxPayloadBytes, and StbImage wraps any
        // decode failure in the same type.
        Assert.Throws<InvalidDataException>(() => ImageTextureHandler.DecodeRgba(huge));

        // A cooked blob matches neither signature, so DecodeRgba falls through to the cooked
        // decoder and returns only the 2x2 base level, 16 bytes.
        Assert.Equal(16, ImageTextureHandler.DecodeRgba(TestAssets.CookedTexture(2, 2, 1, srgb: true)).Rgba.Length);
        // The first 40 bytes keep the PNG signature, so PngDecoder takes the input and then fails
        // on the truncated data.
        Assert.Throws<InvalidDataException>(() => ImageTextureHandler.DecodeRgba(png[..40]));

        var source = new InMemoryAssetSource();
        source.Add("ui/icon.png", png);
        var device = new NullGraphicsDevice();
        using var registry = new AssetRegistry(source, device);
        // srgb: false selects Rgba8Unorm for the created texture.
        registry.RegisterHandler(new ImageTextureHandler(srgb: false));
        TextureAsset texture = await registry.LoadAsync<TextureAsset>(new AssetRef("ui/icon.png"));
        Assert.Equal((2, 1), (texture.Width, texture.Height));
        // The device receives the decoded RGBA bytes unchanged as the texture's initial data.
        Assert.Equal(rgba, Assert.Single(device.CreatedTextures).InitialData.ToArray());
    }
}
