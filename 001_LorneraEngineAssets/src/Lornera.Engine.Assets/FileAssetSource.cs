/*
 * Reads whole asset files from beneath a root directory that the constructor resolves once into a
 * link-free absolute path. Each read or existence check first validates the '/'-separated address
 * and maps it under that root. It then walks the root and every address component with
 * InspectEntry, which throws when it finds a link or reparse point. ReadBytesAsync measures the
 * file length three times: from a FileInfo before opening, from the opened stream, and from a
 * fresh FileInfo after reading. It also walks the path again after reading and throws IOException
 * if any of these checks disagree. The stream opener can be swapped through the internal
 * constructor.
 */
namespace Lornera.Engine.Assets;

/// <summary>
/// Serves bytes from files under a root directory. Normalizes separators, rejects traversal and
/// reparse/link components, and reads through an immutable path snapshot with a fixed byte limit.
/// </summary>
public sealed class FileAssetSource : IAssetSource
{
    /// <summary>
    /// 256 MiB (268,435,456 bytes), which is below Array.MaxLength, so the default passes the
    /// constructor's range check.
    /// </summary>
    public const long DefaultMaxAssetBytes = 256L * 1024 * 1024;

    /// <summary>
    /// CanonicalAddress keeps the caller's '/'-separated form for the component walk. PhysicalPath
    /// is the absolute OS path used for opening the file and reading its size.
    /// </summary>
    private readonly record struct ResolvedAsset(string CanonicalAddress, string PhysicalPath);

    /// <summary>
    /// Other covers devices and any path whose intermediate component is not a directory.
    /// ReadBytesAsync and ExistsAsync both treat it as unreadable.
    /// </summary>
    private enum EntryKind
    {
        Missing,
        Directory,
        RegularFile,
        Other
    }

    private readonly string _root;
    private readonly string _rootPrefix;
    private readonly long _maxAssetBytes;
    private readonly Func<string, Stream> _openRead;

    public FileAssetSource(string rootDirectory, long maxAssetBytes = DefaultMaxAssetBytes)
        : this(rootDirectory, maxAssetBytes, OpenReadStream) { }

    internal FileAssetSource(string rootDirectory, long maxAssetBytes, Func<string, Stream> openRead)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("An asset root directory is required.", nameof(rootDirectory));
        // The upper bound exists because the whole asset is read into one byte[].
        if (maxAssetBytes <= 0 || maxAssetBytes > Array.MaxLength)
            throw new ArgumentOutOfRangeException(nameof(maxAssetBytes));

        // Links above the root are resolved only here, so later walks start from a path that must
        // itself contain no link.
        _root = NormalizeAndValidateRoot(rootDirectory);
        // The trailing separator keeps a sibling such as "/assets2" from matching the root
        // "/assets" in IsWithinRoot. A bare root like "C:\" already ends in a separator and is
        // used as is.
        _rootPrefix = Path.EndsInDirectorySeparator(_root) ? _root : _root + Path.DirectorySeparatorChar;
        _maxAssetBytes = maxAssetBytes;
        _openRead = openRead ?? throw new ArgumentNullException(nameof(openRead));
    }

    public string RootDirectory => _root;
    public long MaxAssetBytes => _maxAssetBytes;

    public async ValueTask<byte[]> ReadBytesAsync(string address, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ResolvedAsset resolved = Resolve(address);
        // Missing becomes FileNotFoundException; a directory or device becomes
        // InvalidDataException.
        EntryKind initial = InspectResolvedPath(resolved.CanonicalAddress);
        if (initial == EntryKind.Missing)
            throw new FileNotFoundException("Asset not found: " + address, resolved.PhysicalPath);
        if (initial != EntryKind.RegularFile)
            throw new InvalidDataException("Asset is not a regular file: " + address);

        // The length taken here is the reference value for every later comparison.
        var snapshot = new FileInfo(resolved.PhysicalPath);
        snapshot.Refresh();
        long expectedLength = snapshot.Length;
        ValidateLength(expectedLength, address);

        await using Stream stream = _openRead(resolved.PhysicalPath);
        // Seeking is required because the stream's Length is read both before and after the copy.
        if (!stream.CanRead || !stream.CanSeek)
            throw new InvalidDataException("Asset is not a seekable regular file: " + address);
        long openedLength = stream.Length;
        ValidateLength(openedLength, address);
        if (openedLength != expectedLength)
            throw ChangedDuringRead(address);

        // ValidateLength has already capped the length at Array.MaxLength, so the cast fits in an
        // int. A zero-length file gives an empty array and skips the loop.
        var bytes = new byte[checked((int)expectedLength)];
        int offset = 0;
        while (offset < bytes.Length)
        {
            // ReadAsync may return fewer bytes than requested, so the loop advances offset until
            // the array is full.
            int count = await stream.ReadAsync(bytes.AsMemory(offset), ct).ConfigureAwait(false);
            // Zero bytes before the array is full means the file became shorter than the length
            // measured earlier.
            if (count == 0) throw ChangedDuringRead(address);
            offset += count;
        }
        ct.ThrowIfCancellationRequested();

        // These three post-read checks catch a length change or a component swapped for a link or
        // non-file while the stream was open.
        if (stream.Length != expectedLength)
            throw ChangedDuringRead(address);
        if (InspectResolvedPath(resolved.CanonicalAddress) != EntryKind.RegularFile)
            throw ChangedDuringRead(address);
        var finalSnapshot = new FileInfo(resolved.PhysicalPath);
        finalSnapshot.Refresh();
        if (finalSnapshot.Length != expectedLength)
            throw ChangedDuringRead(address);
        ct.ThrowIfCancellationRequested();
        return bytes;
    }

    /// <summary>
    /// An invalid or escaping address still throws ArgumentException rather than returning false. A
    /// link in the path throws through InspectEntry.
    /// </summary>
    public ValueTask<bool> ExistsAsync(string address, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ResolvedAsset resolved = Resolve(address);
        return ValueTask.FromResult(InspectResolvedPath(resolved.CanonicalAddress) == EntryKind.RegularFile);
    }

    private ResolvedAsset Resolve(string address)
    {
        ValidateLogicalAddress(address);
        // Backslashes were already rejected, so converting '/' is the only separator change
        // needed. GetFullPath plus IsWithinRoot then confirms the result stays under the root.
        string combined = Path.Combine(_root, address.Replace('/', Path.DirectorySeparatorChar));
        string full = Path.GetFullPath(combined);
        if (!IsWithinRoot(full))
            throw new ArgumentException("Asset address escapes the configured root.", nameof(address));
        // The address is kept unchanged as the canonical form because validation has already ruled
        // out empty, "." and ".." components.
        return new ResolvedAsset(address, full);
    }

    private static void ValidateLogicalAddress(string address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // For example, "textures/a.png" passes, while " a.png", "a\\b", "/a" and "C:x" are all
        // rejected.
        if (address.Length == 0 ||
            string.IsNullOrWhiteSpace(address) ||
            !string.Equals(address, address.Trim(), StringComparison.Ordinal) ||
            address.IndexOfAny(['\0', '?', '#', '\\']) >= 0 ||
            address[0] == '/' ||
            Path.IsPathRooted(address) ||
            LooksLikeWindowsRoot(address))
        {
            throw InvalidAddress(address);
        }

        // Split keeps empty entries, so "a//b" and "a/" produce an empty component and fail. Any
        // ':' inside a component is also refused.
        foreach (string component in address.Split('/'))
        {
            if (component.Length == 0 || component is "." or ".." || component.IndexOf(':') >= 0)
                throw InvalidAddress(address);
        }
    }

    /// <summary>
    /// This catches drive-letter forms like "C:x", which Path.IsPathRooted does not treat as rooted
    /// on non-Windows platforms.
    /// </summary>
    private static bool LooksLikeWindowsRoot(string address) =>
        address.Length >= 2 && char.IsAsciiLetter(address[0]) && address[1] == ':';

    private static ArgumentException InvalidAddress(string address) =>
        new("Asset address must be a canonical relative logical path: " + address, nameof(address));

    private EntryKind InspectResolvedPath(string canonicalAddress)
    {
        // The root is checked on every call. A vanished root reports Missing, while a root that
        // became a file or link throws.
        EntryKind root = InspectEntry(_root);
        if (root == EntryKind.Missing) return EntryKind.Missing;
        if (root != EntryKind.Directory) throw new InvalidDataException("Asset root is no longer a regular directory: " + _root);

        string current = _root;
        string[] parts = canonicalAddress.Split('/');
        // For "a/b.png", root/a must be a Directory, and the kind of root/a/b.png is returned as
        // is. A file where a directory is expected yields Other.
        for (int i = 0; i < parts.Length; i++)
        {
            current = Path.Combine(current, parts[i]);
            EntryKind kind = InspectEntry(current);
            if (kind == EntryKind.Missing) return EntryKind.Missing;
            if (i != parts.Length - 1 && kind != EntryKind.Directory) return EntryKind.Other;
            if (i == parts.Length - 1) return kind;
        }
        return EntryKind.Other;
    }

    private bool IsWithinRoot(string path)
    {
        // Windows paths compare case-insensitively; all other platforms compare ordinally.
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(path, _root, comparison) || path.StartsWith(_rootPrefix, comparison);
    }

    private void ValidateLength(long length, string address)
    {
        // The message includes both the measured size and the configured limit.
        if (length < 0 || length > _maxAssetBytes || length > Array.MaxLength)
            throw new InvalidDataException($"Asset '{address}' is {length} bytes; the configured limit is {_maxAssetBytes} bytes.");
    }

    private static IOException ChangedDuringRead(string address) =>
        new("Asset changed size or ended while it was being read: " + address);

    /// <summary>
    /// FileShare.Read refuses other handles write access while this stream is open.
    /// </summary>
    private static Stream OpenReadStream(string path) => new FileStream(
        path,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read,
        bufferSize: 64 * 1024,
        FileOptions.Asynchronous | FileOptions.SequentialScan);

    /// <summary>
    /// Walks from the filesystem root one component at a time. A link in an intermediate component
    /// is followed to its final target and the walk continues from there. A link as the last
    /// component is rejected, so the returned path is a real directory.
    /// </summary>
    private static string NormalizeAndValidateRoot(string rootDirectory)
    {
        string resolved = NormalizeRoot(rootDirectory);
        string? filesystemRoot = Path.GetPathRoot(resolved);
        if (string.IsNullOrEmpty(filesystemRoot))
            throw new ArgumentException("Asset root must have a filesystem root.", nameof(rootDirectory));

        string current = Path.GetFullPath(filesystemRoot);
        // A result of "." means the requested root is the filesystem root itself, such as "/" or
        // "C:\".
        string relative = Path.GetRelativePath(current, resolved);
        if (relative == ".")
        {
            if (InspectEntry(current) != EntryKind.Directory)
                throw new DirectoryNotFoundException("Asset root was not found: " + resolved);
            return NormalizeRoot(current);
        }

        string[] parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string path = Path.Combine(current, parts[i]);
            // A null result means neither a directory, a file, nor a link exists at this path.
            FileSystemInfo? entry = FindEntry(path) ?? throw new DirectoryNotFoundException("Asset root was not found: " + resolved);
            FileAttributes attributes;
            string? target;
            try { entry.Refresh(); attributes = entry.Attributes; target = entry.LinkTarget; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            { throw new InvalidDataException("Could not inspect asset root component: " + path, ex); }

            // Example: if "/data/link" points to "/mnt/store", the root "/data/link/assets"
            // resolves to "/mnt/store/assets". Passing "/data/link" itself as the root throws.
            if (target is not null || (attributes & FileAttributes.ReparsePoint) != 0)
            {
                if (i == parts.Length - 1) throw UnsafeLink(path);
                try
                {
                    FileSystemInfo? resolvedTarget = entry.ResolveLinkTarget(returnFinalTarget: true);
                    if (resolvedTarget is null)
                        throw new InvalidDataException("Asset root contains an unsupported reparse point: " + path);
                    current = NormalizeRoot(resolvedTarget.FullName);
                }
                catch (InvalidDataException) { throw; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
                { throw new InvalidDataException("Could not resolve asset root link: " + path, ex); }
            }
            else
            {
                current = NormalizeRoot(path);
            }
            // Every step, including a followed link target, must end on a plain directory, or the
            // walk throws.
            if (InspectEntry(current) != EntryKind.Directory)
                throw new InvalidDataException("Asset root is not a regular directory: " + resolved);
        }
        return current;
    }

    private static FileSystemInfo? FindEntry(string path)
    {
        // The LinkTarget checks keep links whose target is missing, because Exists reports false
        // for them.
        var directory = new DirectoryInfo(path);
        try
        {
            directory.Refresh();
            if (directory.Exists || directory.LinkTarget is not null) return directory;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new InvalidDataException("Could not inspect asset root component: " + path, ex); }

        var file = new FileInfo(path);
        try
        {
            file.Refresh();
            return file.Exists || file.LinkTarget is not null ? file : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new InvalidDataException("Could not inspect asset root component: " + path, ex); }
    }

    private static EntryKind InspectEntry(string path)
    {
        FileAttributes attributes;
        // Attributes describe only the named entry, which is why InspectResolvedPath calls this
        // once per component.
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException)
        {
            // A not-found lookup at a path that still carries a link is reported as a link, not as
            // Missing.
            if (HasLinkTarget(path)) throw UnsafeLink(path);
            return EntryKind.Missing;
        }
        catch (DirectoryNotFoundException)
        {
            if (HasLinkTarget(path)) throw UnsafeLink(path);
            return EntryKind.Missing;
        }
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw UnsafeLink(path);
        if ((attributes & FileAttributes.Directory) != 0) return EntryKind.Directory;
        // Device entries are classed as Other, which ReadBytesAsync rejects.
        if ((attributes & FileAttributes.Device) != 0) return EntryKind.Other;
        return EntryKind.RegularFile;
    }

    private static bool HasLinkTarget(string path)
    {
        try
        {
            var file = new FileInfo(path);
            file.Refresh();
            if (file.LinkTarget is not null) return true;
            var directory = new DirectoryInfo(path);
            directory.Refresh();
            return directory.LinkTarget is not null;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
    }

    private static InvalidDataException UnsafeLink(string path) =>
        new("Asset path contains a symbolic link or reparse point: " + path);

    /// <summary>
    /// TrimEndingDirectorySeparator leaves a bare root such as "/" intact and trims the separator
    /// from any other path.
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        string full = Path.GetFullPath(root);
        return Path.TrimEndingDirectorySeparator(full);
    }
}
