using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Lornera.Engine.Platform;

/// <summary>The one persistence abstraction. Adapters: disk, in-memory.</summary>
public interface ISaveStore
{
    bool TryRead(string key, out byte[] data);
    void Write(string key, byte[] data);
    bool Delete(string key);
    bool Exists(string key);
    IEnumerable<string> Keys { get; }
}

/// <summary>Convenience encoding over any store.</summary>
public static class SaveStoreExtensions
{
    public static void WriteString(this ISaveStore store, string key, string value)
        => store.Write(key, Encoding.UTF8.GetBytes(value));

    public static string? ReadString(this ISaveStore store, string key)
        => store.TryRead(key, out byte[] data) ? Encoding.UTF8.GetString(data) : null;
}

/// <summary>Reference/test adapter. Keeps defensive copies of every value in memory.</summary>
public sealed class MemorySaveStore : ISaveStore
{
    private readonly Dictionary<string, byte[]> _entries = new();

    public bool TryRead(string key, out byte[] data)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        // Clone, so a caller mutating the returned array cannot change the stored value.
        if (_entries.TryGetValue(key, out byte[]? v)) { data = (byte[])v!.Clone(); return true; }
        data = Array.Empty<byte>();
        return false;
    }
    public void Write(string key, byte[] data)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        // Copy on write too, so later edits to the caller's array do not leak into the store.
        _entries[key] = (byte[])(data ?? throw new ArgumentNullException(nameof(data))).Clone();
    }
    public bool Delete(string key) => _entries.Remove(key);
    public bool Exists(string key) => _entries.ContainsKey(key);
    /// <summary>
    /// A snapshot array, so callers can Delete while iterating.
    /// </summary>
    public IEnumerable<string> Keys => _entries.Keys.ToArray();
    public int Count => _entries.Count;
}

/// <summary>One file per key in a directory. The desktop save location; survives restarts.</summary>
public sealed class FileSaveStore : ISaveStore
{
    /// <summary>
    /// No BOM, and throws on invalid data, which lets PathFor reject lone surrogates and
    /// TryDecodeFilename reject names that do not decode to valid UTF-8.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public FileSaveStore(string rootDirectory) : this(rootDirectory, null) { }

    internal FileSaveStore(string rootDirectory, Action<string, string>? beforePublish)
    {
        _root = rootDirectory;
        _beforePublish = beforePublish;
        Directory.CreateDirectory(_root);
    }

    /// <summary>The largest single payload this store will publish or return. Keeping the bound explicit makes
    /// untrusted/corrupt file metadata unable to force arbitrary memory growth in read-only consumers.</summary>
    public const int MaxValueBytes = 64 * 1024 * 1024;
    /// <summary>
    /// 180 bytes encode to 240 Base64 characters; with "k2_" and ".sav" the file name is 247
    /// characters.
    /// </summary>
    private const int MaxKeyUtf8Bytes = 180;
    private const string EncodedPrefix = "k2_";

    // Round-trip encoding admits every valid UTF-16 string (Unicode save IDs), and its filename alphabet has no
    // reserved-name or trailing-dot/space Windows behavior. The old per-character sanitizer remains as a fallback
    // for stores written by earlier versions. Unpadded Base64URL keeps the worst case inside the file-name budget
    // while remaining deterministic.
    private string PathFor(string key)
    {
        if (key == null) throw new ArgumentNullException(nameof(key));
        byte[] utf8;
        try { utf8 = StrictUtf8.GetBytes(key); } // rejects lone surrogates before any publish/delete filesystem work
        catch (EncoderFallbackException ex) { throw new ArgumentException("Save keys must contain valid Unicode scalar values.", nameof(key), ex); }
        if (utf8.Length > MaxKeyUtf8Bytes)
            throw new ArgumentOutOfRangeException(nameof(key),
                $"Save keys may contain at most {MaxKeyUtf8Bytes} UTF-8 bytes (received {utf8.Length}).");

        // Base64URL without padding, e.g. key "a" becomes "YQ" and the file k2_YQ.sav.
        string encoded = Convert.ToBase64String(utf8).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Path.Combine(_root, EncodedPrefix + encoded + ".sav");
    }

    private string LegacyPathFor(string key)
    {
        var sb = new StringBuilder(key.Length);
        foreach (char c in key) sb.Append(char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_');
        return Path.Combine(_root, sb + ".sav");
    }

    private static bool TryDecodeFilename(string filename, out string key)
    {
        key = string.Empty;
        // Names without the prefix are legacy files; Keys then reports the file name itself.
        if (!filename.StartsWith(EncodedPrefix, StringComparison.Ordinal)) return false;
        string encoded = filename.Substring(EncodedPrefix.Length)
            .Replace('-', '+').Replace('_', '/');
        // Restores the padding to a multiple of 4, e.g. "YQ" becomes "YQ==".
        encoded = encoded.PadRight((encoded.Length + 3) / 4 * 4, '=');
        try
        {
            key = StrictUtf8.GetString(Convert.FromBase64String(encoded));
            // Rejects decoded keys longer than PathFor accepts, so Keys never yields a key that
            // PathFor would throw on.
            return StrictUtf8.GetByteCount(key) <= MaxKeyUtf8Bytes;
        }
        catch (FormatException) { return false; }
        catch (DecoderFallbackException) { return false; }
    }

    public bool TryRead(string key, out byte[] data)
    {
        string path = PathFor(key);
        // The encoded file wins; the legacy name is tried only when it is absent.
        if (!File.Exists(path)) path = LegacyPathFor(key);
        if (File.Exists(path))
        {
            // Check the byte budget against the actual opened stream so the read stays bounded even if a
            // concurrent/crashed writer left an oversized object.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            long length = stream.Length;
            if (length > MaxValueBytes)
                throw new InvalidDataException(
                    $"Save value length {length} exceeds the {MaxValueBytes}-byte file-store limit.");

            // The cast cannot overflow because length is at most MaxValueBytes.
            data = new byte[(int)length];
            int read = 0;
            while (read < data.Length)
            {
                int fragment = stream.Read(data, read, data.Length - read);
                // A zero-byte read before the buffer is full means the file shrank after its
                // length was taken.
                if (fragment == 0) throw new EndOfStreamException("Save value was truncated while being read.");
                read += fragment;
            }

            // A sentinel EOF read detects a file that grew after its length was observed.
            if (stream.ReadByte() >= 0)
                throw new InvalidDataException(
                    $"Save value grew beyond the {MaxValueBytes}-byte file-store limit while being read.");
            return true;
        }

        data = Array.Empty<byte>();
        return false;
    }

    public void Write(string key, byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (data.Length > MaxValueBytes)
            throw new ArgumentOutOfRangeException(nameof(data),
                $"Save values may contain at most {MaxValueBytes} bytes (received {data.Length}).");

        string path = PathFor(key);
        // A unique temp name beside the target. CreateNew fails rather than overwrite an existing
        // file.
        string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                       FileShare.None, 64 * 1024, FileOptions.WriteThrough))
            {
                stream.Write(data, 0, data.Length);
                // Flushes to disk before publishing, so the rename never exposes a partly written
                // value.
                stream.Flush(true);
            }

            _beforePublish?.Invoke(temp, path);
            // File.Replace needs an existing destination and File.Move needs it absent, hence the
            // branch.
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }
        finally
        {
            // After a successful publish the temp file is gone. On failure it is removed here, and
            // cleanup errors are swallowed so the original exception propagates.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    public bool Delete(string key)
    {
        string path = PathFor(key), legacy = LegacyPathFor(key);
        bool removed = false;
        // Both files are removed, so an old legacy copy cannot resurface the key after the encoded
        // one is deleted. The equality check avoids deleting one path twice.
        if (!string.Equals(legacy, path, StringComparison.Ordinal) && File.Exists(legacy))
        {
            File.Delete(legacy);
            removed = true;
        }
        if (File.Exists(path)) { File.Delete(path); removed = true; }
        return removed;
    }

    public bool Exists(string key) => File.Exists(PathFor(key)) || File.Exists(LegacyPathFor(key));

    public IEnumerable<string> Keys
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string file in Directory.EnumerateFiles(_root, "*.sav"))
            {
                string filename = Path.GetFileNameWithoutExtension(file);
                // A legacy file yields its sanitized name, which need not equal the key it was
                // written with. The seen set drops duplicates.
                string key = TryDecodeFilename(filename, out string decoded) ? decoded : filename;
                if (seen.Add(key)) yield return key;
            }
        }
    }

    private readonly string _root;
    // Test hook invoked with the complete temporary file immediately before publish/replace. Production stores pass
    // null; keeping it here allows real filesystem fault injection without weakening the public abstraction.
    private readonly Action<string, string>? _beforePublish;
}
