/*
 * Reads a cooked texture blob, checks it, and turns it into a GPU texture or raw pixels.
 * ValidateContainer is the one checker behind every entry point. It walks the header fields in
 * order through a bounded reader, checks each mip length against the format and size, and notes
 * where the base mip starts. CopyMipPayloads then walks the checked blob a second time using fixed
 * header sizes and copies every mip into one buffer. The TryRead methods run the same check but
 * return false on a bad blob instead of throwing.
 */
using System.Buffers.Binary;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Assets;

/// <summary>
/// Loads Lornera cooked textures. Version 1 carries no color-space declaration;
/// version 2 declares it explicitly. Either may contain an RGBA8, BC7 or
/// ASTC 4x4 mip chain.
/// </summary>
public sealed class CookedTextureHandler : IAssetHandler<TextureAsset>
{
    public const uint Magic = 0x58544351u;
    public const int LegacyVersion = 1;
    public const int Version = 2;
    public const int FormatRgba8 = 0;
    public const int FormatBc7 = 1;
    public const int FormatAstc = 2;
    public const int MaxDimension = 16_384;
    /// <summary>
    /// Matches the longest chain at MaxDimension: 16384 halves fourteen times down to 1, which
    /// gives 15 levels.
    /// </summary>
    public const int MaxMipCount = 15;
    /// <summary>
    /// Caps the sum of all mip lengths, 512 MiB, not the size of the blob.
    /// </summary>
    public const int MaxPayloadBytes = 512 * 1024 * 1024;

    /// <summary>
    /// Passed to GpuFormat on every load; version 1 headers leave the decoded Srgb as null.
    /// </summary>
    private readonly bool _legacySrgb;

    public CookedTextureHandler(bool srgb = true) => _legacySrgb = srgb;

    public async ValueTask<TextureAsset> LoadAsync(
        AssetRef reference, AssetContext ctx, CancellationToken ct = default)
    {
        // Checked before any bytes are read, so a load without a device does no I/O.
        if (ctx.Device is null)
            throw new InvalidOperationException(
                "Cooked texture loading requires a graphics device.");
        byte[] blob = await ctx.Source.ReadBytesAsync(reference.Address, ct)
            .ConfigureAwait(false);
        CookedTextureData data = Decode(blob, reference.Address);
        TextureFormat gpuFormat = data.GpuFormat(_legacySrgb);
        TextureDesc desc = new(
            data.Width, data.Height, gpuFormat, data.MipCount,
            false, data.Pixels, reference.Address);
        TextureId texture = ctx.Device.CreateTexture(ref desc);
        // The byte count is the packed total of all mips, not just the base level.
        return new TextureAsset(texture, data.Width, data.Height, data.Pixels.Length);
    }

    /// <summary>
    /// Validates a cooked texture container and copies all of its mip payloads
    /// into one contiguous buffer.
    /// </summary>
    public static CookedTextureData Decode(ReadOnlySpan<byte> blob, string address = "")
    {
        // A null required format accepts RGBA8, BC7 and ASTC alike.
        ValidatedTexture header = ValidateContainer(blob, address,
            requiredSourceFormat: null);
        byte[] payload = CopyMipPayloads(blob, in header);
        return new CookedTextureData(
            header.Width, header.Height, header.MipCount,
            header.SourceFormat, payload, header.Srgb);
    }

    /// <summary>
    /// Accepts RGBA8 blobs only and copies just mip 0, using the offset recorded during validation.
    /// </summary>
    internal static DecodedImage DecodeBaseRgba(
        ReadOnlySpan<byte> blob, string address = "")
    {
        ValidatedTexture header = ValidateContainer(blob, address,
            requiredSourceFormat: FormatRgba8);
        byte[] payload = blob.Slice(
            header.BasePayloadOffset, header.BasePayloadBytes).ToArray();
        return new DecodedImage(header.Width, header.Height, payload);
    }

    /// <summary>
    /// Validates the full container without reconstructing pixel bytes and
    /// returns the base mip's dimensions only when the blob is a complete and
    /// supported texture.
    /// </summary>
    public static bool TryReadDimensions(
        ReadOnlySpan<byte> blob, out int width, out int height)
        => TryReadDimensions(blob, requiredSourceFormat: null, out width, out height);

    internal static bool TryReadRgbaDimensions(
        ReadOnlySpan<byte> blob, out int width, out int height)
        => TryReadDimensions(blob, FormatRgba8, out width, out height);

    private static bool TryReadDimensions(
        ReadOnlySpan<byte> blob, int? requiredSourceFormat,
        out int width, out int height)
    {
        width = 0;
        height = 0;
        try
        {
            // No address is passed because any error this raises is turned into a false result.
            ValidatedTexture header = ValidateContainer(
                blob, string.Empty, requiredSourceFormat);
            width = header.Width;
            height = header.Height;
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or
                                   OverflowException or
                                   ArgumentOutOfRangeException)
        {
            width = 0;
            height = 0;
            return false;
        }
    }

    private static ValidatedTexture ValidateContainer(
        ReadOnlySpan<byte> blob, string address, int? requiredSourceFormat)
    {
        BoundedBlobReader reader = new(blob, "QCTX", address);
        if (reader.ReadUInt32("magic") != Magic)
            throw reader.Invalid("magic is not QCTX");

        int version = reader.ReadInt32("version");
        if (version is not (LegacyVersion or Version))
            throw reader.Invalid("version is unsupported");

        int sourceFormat = reader.ReadInt32("format");
        TextureFormat gpuFormat = sourceFormat switch
        {
            FormatRgba8 => TextureFormat.Rgba8Unorm,
            FormatBc7 => TextureFormat.Bc7Unorm,
            FormatAstc => TextureFormat.Astc4x4Unorm,
            _ => throw reader.Invalid("format is unknown"),
        };
        // Runs after the format is known to be valid, so an unknown format is reported before a
        // mismatch is.
        if (requiredSourceFormat is { } requiredFormat && sourceFormat != requiredFormat)
            throw reader.Invalid("GPU-compressed texture cannot be decoded to RGBA8");
        bool? srgb = null;
        if (version == Version)
        {
            srgb = reader.ReadInt32("color space") switch
            {
                0 => false,
                1 => true,
                _ => throw reader.Invalid("color space must be 0 (linear) or 1 (sRGB)"),
            };
        }

        int width = reader.ReadInt32("width");
        int height = reader.ReadInt32("height");
        if (width is < 1 or > MaxDimension || height is < 1 or > MaxDimension)
            throw reader.Invalid($"dimensions must be within 1..{MaxDimension}");

        // Counts levels until both sides reach 1: for 8x2 the chain is 8x2, 4x1, 2x1, 1x1, so the
        // maximum is 4.
        int declaredMipCount = reader.ReadInt32("mip count");
        int maximumMipCount = 1;
        for (int w = width, h = height; w > 1 || h > 1;
             w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
            maximumMipCount++;
        // Zero or negative counts fail here, as do counts longer than the chain for these
        // dimensions.
        if (declaredMipCount is < 1 || declaredMipCount > maximumMipCount ||
            declaredMipCount > MaxMipCount)
            throw reader.Invalid("mip count exceeds the texture's valid chain");

        long total = 0;
        int basePayloadOffset = 0;
        int basePayloadBytes = 0;
        int mipWidth = width;
        int mipHeight = height;
        for (int mip = 0; mip < declaredMipCount; mip++)
        {
            int length = reader.ReadInt32($"mip {mip} length");
            // Each stored length must equal the exact size expected for this format at this level,
            // so a padded or short mip is rejected.
            int expected = TextureFormatInfo.MipByteLength(gpuFormat, mipWidth, mipHeight);
            if (length != expected)
                throw reader.Invalid($"mip {mip} length is not {expected} {gpuFormat} bytes");
            // The running total is a long and is checked against the cap after each mip, so a
            // chain is stopped as soon as it passes the limit.
            total = checked(total + length);
            if (total > MaxPayloadBytes)
                throw reader.Invalid("pixel payload exceeds the runtime limit");
            if (mip == 0)
            {
                // At this point the reader has just consumed the length field, so Offset is the
                // first byte of mip 0.
                basePayloadOffset = reader.Offset;
                basePayloadBytes = length;
            }
            reader.Skip(length, $"mip {mip} payload");
            mipWidth = Math.Max(1, mipWidth / 2);
            mipHeight = Math.Max(1, mipHeight / 2);
        }
        // Trailing bytes are rejected, so the blob holds exactly the header, the length fields and
        // the payloads that CopyMipPayloads walks.
        reader.RequireEnd();
        return new ValidatedTexture(
            version, width, height, declaredMipCount, sourceFormat, srgb,
            checked((int)total), basePayloadOffset, basePayloadBytes);
    }

    private static byte[] CopyMipPayloads(
        ReadOnlySpan<byte> blob, in ValidatedTexture data)
    {
        byte[] payload = new byte[data.PayloadBytes];
        // 24 bytes covers six 4-byte fields: magic, version, format, width, height and mip count.
        // Version 2 adds the color space field, giving 28.
        int offset = data.Version == LegacyVersion ? 24 : 28;
        int outputOffset = 0;
        for (int mip = 0; mip < data.MipCount; mip++)
        {
            // Lengths are read again here without re-checking; this is sound only because
            // ValidateContainer has already accepted the same blob.
            int length = BinaryPrimitives.ReadInt32LittleEndian(
                blob.Slice(offset, 4));
            offset += 4;
            blob.Slice(offset, length).CopyTo(payload.AsSpan(outputOffset));
            offset += length;
            outputOffset += length;
        }
        return payload;
    }

    /// <summary>
    /// Carries the checked header facts from validation to the copy or slice step, so the blob is
    /// never parsed twice with different rules.
    /// </summary>
    private readonly record struct ValidatedTexture(
        int Version, int Width, int Height, int MipCount, int SourceFormat,
        bool? Srgb, int PayloadBytes, int BasePayloadOffset,
        int BasePayloadBytes);
}
