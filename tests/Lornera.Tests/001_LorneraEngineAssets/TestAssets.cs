using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Lornera.Tests.Assets;

/// <summary>Small asset files the asset tests build in memory: cooked textures, PNGs and GLB containers.</summary>
internal static class TestAssets
{
    /// <summary>A version 2 RGBA8 cooked texture container ("QCTX") with a full mip chain of <paramref name="mips"/> levels.</summary>
    public static byte[] CookedTexture(int width, int height, int mips, bool srgb, byte fill = 0x80)
    {
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(0x58544351u); w.Write(2); w.Write(0); w.Write(srgb ? 1 : 0);
        w.Write(width); w.Write(height); w.Write(mips);
        for (int mip = 0; mip < mips; mip++, width = Math.Max(1, width / 2), height = Math.Max(1, height / 2))
        {
            w.Write(width * height * 4);
            w.Write(Enumerable.Repeat(fill, width * height * 4).ToArray());
        }
        return stream.ToArray();
    }

    /// <summary>An 8-bit RGBA PNG of unfiltered rows.</summary>
    public static byte[] Png(int width, int height, byte[] rgba)
    {
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, leaveOpen: true))
            for (int y = 0; y < height; y++) { z.WriteByte(0); z.Write(rgba, y * width * 4, width * 4); }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 6;
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", idat.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        var word = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        png.Write(word);
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(word, ~crc);
        png.Write(word);
    }

    /// <summary>A GLB container: the JSON chunk padded with spaces, then the BIN chunk padded with zeros.</summary>
    public static byte[] Glb(string json, byte[] bin)
    {
        var jsonBytes = Encoding.UTF8.GetBytes(json).ToList();
        while (jsonBytes.Count % 4 != 0) jsonBytes.Add((byte)' ');
        var binBytes = bin.ToList();
        while (binBytes.Count % 4 != 0) binBytes.Add(0);
        var stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write(0x46546C67u); w.Write(2); w.Write(12 + 8 + jsonBytes.Count + 8 + binBytes.Count);
        w.Write(jsonBytes.Count); w.Write(0x4E4F534Au); w.Write(jsonBytes.ToArray());
        w.Write(binBytes.Count); w.Write(0x004E4942u); w.Write(binBytes.ToArray());
        return stream.ToArray();
    }

    public static byte[] Floats(params float[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }
}
