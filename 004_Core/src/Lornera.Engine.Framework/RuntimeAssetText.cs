using System.Text;

namespace Lornera.Engine.Framework;

/// <summary>Text decoding for JSON-like runtime assets.</summary>
public static class RuntimeAssetText
{
    /// <summary>Decodes asset bytes as UTF-8 unless a UTF-8/UTF-16/UTF-32 byte-order mark says otherwise; the mark is dropped.</summary>
    public static string Decode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // With no byte-order mark the text is read as UTF-8, and invalid bytes become replacement
        // characters instead of throwing.
        using var reader = new StreamReader(new MemoryStream(bytes, writable: false), new UTF8Encoding(false),
            detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
}
