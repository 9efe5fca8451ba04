/*
 * Merges several IVfsSource mounts into one virtual path namespace. Mount turns a prefix into a
 * trailing-slash directory form and keeps the mounts sorted by prefix length, then by registration
 * order, both descending. Exists and Read therefore try the most specific, most recent mount
 * first, and Read returns the first non-null result. List queries each mount whose prefix lies
 * above or below the requested prefix and merges the results ordinally without duplicates.
 * MemoryVfsSource is a dictionary-backed source that copies bytes on add and on read.
 */
using System;
using System.Collections.Generic;

namespace Lornera.Engine.Platform
{
    /// <summary>
    /// The virtual asset/CRF view: one canonical namespace for read-only loose data, packed
    /// archives and an optional writable product-support layer. Game code and the CRF loader
    /// never see a platform path.
    /// </summary>
    public sealed class VirtualFileSystem
    {
        /// <summary>
        /// Kept sorted after every Mount; _nextOrder only increases, so it records registration
        /// order.
        /// </summary>
        private readonly List<MountEntry> _mounts = new List<MountEntry>();
        private int _nextOrder;

        /// <summary>
        /// Exposes a source's files under <paramref name="prefix"/>, ordered by longest prefix then
        /// later registration — a patch archive mounted over the base pack overrides it on clashes.
        /// </summary>
        public VirtualFileSystem Mount(string prefix, IVfsSource source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // "data" becomes "data/", and an empty prefix becomes "", a root mount that matches
            // every path and sorts last.
            _mounts.Add(new MountEntry(NormalizeDir(prefix), source, _nextOrder++));
            // Two mounts at "data/" with orders 0 and 1 put order 1 first. A "data/maps/" mount
            // precedes both because it is longer.
            _mounts.Sort((a, b) =>
            {
                int byLength = b.Prefix.Length.CompareTo(a.Prefix.Length);
                return byLength != 0 ? byLength : b.Order.CompareTo(a.Order);
            });
            return this;
        }

        /// <summary>True if any mount serves the path.</summary>
        public bool Exists(string path)
        {
            // A null or invalid path gives false rather than an exception.
            if (!TryNormalizeVirtual(path, false, out string normalized))
            {
                return false;
            }

            for (int i = 0; i < _mounts.Count; i++)
            {
                // If a matching mount lacks the file, the search falls through to lower-priority
                // mounts.
                if (Match(_mounts[i], normalized, out string relative) && _mounts[i].Source.Exists(relative))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Reads the path from the highest-priority mount that has it.</summary>
        public byte[] Read(string path)
        {
            if (!TryNormalizeVirtual(path, false, out string normalized))
            {
                return null;
            }

            for (int i = 0; i < _mounts.Count; i++)
            {
                // A null return from a source means not found, and the next matching mount is
                // tried; an empty array is returned as found.
                if (Match(_mounts[i], normalized, out string relative))
                {
                    byte[] bytes = _mounts[i].Source.Read(relative);
                    if (bytes != null)
                    {
                        return bytes;
                    }
                }
            }

            return null;
        }

        /// <summary>All served paths under a prefix, ordinal-sorted and de-duplicated across mounts.</summary>
        public IReadOnlyList<string> List(string prefix)
        {
            if (!TryNormalizeVirtual(prefix, true, out string normalized))
            {
                return Array.Empty<string>();
            }

            var paths = new SortedSet<string>(StringComparer.Ordinal);
            foreach (MountEntry mount in _mounts)
            {
                string relativeQuery;
                // A query below a mount is trimmed to that mount, so query "data/maps" with mount
                // "data/" asks for "maps". A query above it, such as "data" or "", lists the whole
                // mount, because the match is by characters.
                if (normalized.Length >= mount.Prefix.Length && normalized.StartsWith(mount.Prefix, StringComparison.Ordinal))
                {
                    relativeQuery = normalized.Substring(mount.Prefix.Length);
                }
                else if (mount.Prefix.StartsWith(normalized, StringComparison.Ordinal))
                {
                    relativeQuery = string.Empty;
                }
                else
                {
                    continue;
                }

                foreach (string relative in mount.Source.List(relativeQuery))
                {
                    // Re-attaching the mount prefix gives virtual paths; the sorted set drops a
                    // path served by several mounts.
                    paths.Add(mount.Prefix + relative);
                }
            }

            return new List<string>(paths);
        }

        /// <summary>
        /// Converts backslashes to forward slashes and trims leading separators, then validates the
        /// result as a canonical relative virtual path.
        /// </summary>
        public static bool TryNormalizePath(string path, out string normalized, bool allowEmpty = false)
            => TryNormalizeVirtual(path, allowEmpty, out normalized);

        /// <summary>
        /// The trailing slash on prefixes keeps "data/" from matching "database/x"; the root mount
        /// returns the whole path as relative.
        /// </summary>
        private static bool Match(in MountEntry m, string path, out string relative)
        {
            if (path.StartsWith(m.Prefix, StringComparison.Ordinal))
            {
                relative = path.Substring(m.Prefix.Length);
                return true;
            }

            relative = "";
            return false;
        }

        /// <summary>
        /// Does no validation; null and empty both map to "".
        /// </summary>
        internal static string Normalize(string path)
            => string.IsNullOrEmpty(path) ? "" : path.Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// An invalid prefix throws at registration time, not at lookup time.
        /// </summary>
        private static string NormalizeDir(string prefix)
        {
            if (!TryNormalizeVirtual(prefix, true, out string normalized))
            {
                throw new ArgumentException("A VFS mount prefix must be a canonical relative virtual path.", nameof(prefix));
            }

            return normalized.Length == 0 ? "" : normalized + "/";
        }

        /// <summary>
        /// Null is rejected before Replace, which would otherwise throw.
        /// </summary>
        private static bool TryNormalizeVirtual(string path, bool allowEmpty, out string normalized)
        {
            if (path == null)
            {
                normalized = string.Empty;
                return false;
            }

            return VfsPath.TryNormalizeRelative(path.Replace('\\', '/').TrimStart('/'), allowEmpty, out normalized);
        }

        private readonly struct MountEntry
        {
            public readonly string Prefix;
            public readonly IVfsSource Source;
            public readonly int Order;

            public MountEntry(string prefix, IVfsSource source, int order)
            {
                Prefix = prefix;
                Source = source;
                Order = order;
            }
        }
    }

    /// <summary>An in-memory VFS source - tests and generated content without a filesystem dependency.</summary>
    public sealed class MemoryVfsSource : IVfsSource
    {
        /// <summary>
        /// Ordinal keys, so lookups are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        /// <summary>Adds a file at a relative path (copies the bytes).</summary>
        public MemoryVfsSource Add(string path, byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            if (!VfsPath.TryNormalizeRelative(path, false, out string normalized))
            {
                throw new ArgumentException("A memory VFS entry must be a canonical relative virtual path.", nameof(path));
            }

            // Stores a copy, so later changes to the caller's array do not change the file;
            // re-adding a path overwrites it.
            _files[normalized] = (byte[])bytes.Clone();
            return this;
        }

        /// <inheritdoc />
        public bool Exists(string path)
        {
            return VfsPath.TryNormalizeRelative(path, false, out string normalized)
                && _files.ContainsKey(normalized);
        }

        /// <inheritdoc />
        public byte[] Read(string path)
        {
            if (!VfsPath.TryNormalizeRelative(path, false, out string normalized))
            {
                return null;
            }

            // Returns a copy, so callers cannot change the stored bytes.
            return _files.TryGetValue(normalized, out byte[] bytes) ? (byte[])bytes.Clone() : null;
        }

        /// <inheritdoc />
        public IEnumerable<string> List(string prefix)
        {
            // Filters by string prefix, not by directory boundary, and returns full
            // source-relative paths in ordinal order.
            if (!VfsPath.TryNormalizeRelative(prefix, true, out string normalized))
            {
                return Array.Empty<string>();
            }

            var found = new List<string>();
            foreach (string path in _files.Keys)
            {
                if (path.StartsWith(normalized, StringComparison.Ordinal))
                {
                    found.Add(path);
                }
            }

            found.Sort(StringComparer.Ordinal);
            return found;
        }
    }
}
