using System;
using System.Collections.Generic;

namespace Lornera.Engine.Platform
{
    /// <summary>A read-only file provider mounted into a <see cref="VirtualFileSystem"/>. Paths are canonical relative
    /// virtual paths (see <see cref="VfsPath"/>) below the mount point.</summary>
    public interface IVfsSource
    {
        /// <summary>True if the source holds the file.</summary>
        bool Exists(string path);

        /// <summary>The file's bytes, or null if the source does not hold it.</summary>
        byte[]? Read(string path);

        /// <summary>Every file path starting with <paramref name="prefix"/> ("" lists all).</summary>
        IEnumerable<string> List(string prefix);
    }

    /// <summary>The one rule for virtual paths: '/'-separated, relative, and unable to leave the root.</summary>
    public static class VfsPath
    {
        /// <summary>
        /// Accepts a canonical relative virtual path: no leading separator, drive or scheme, no backslash, NUL,
        /// '?' or '#', no empty, "." or ".." segment, no ':' and no surrounding white space. The empty path is
        /// accepted only when <paramref name="allowEmpty"/> (a mount root or "list everything" prefix).
        /// </summary>
        public static bool TryNormalizeRelative(string path, bool allowEmpty, out string normalized)
        {
            normalized = string.Empty;
            if (path == null)
            {
                return false;
            }

            if (path.Length == 0)
            {
                return allowEmpty;
            }

            if (string.IsNullOrWhiteSpace(path) || !string.Equals(path, path.Trim(), StringComparison.Ordinal) ||
                path[0] == '/' || path.IndexOfAny(new[] { '\0', '\\', '?', '#' }) >= 0)
            {
                return false;
            }

            foreach (string segment in path.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOf(':') >= 0)
                {
                    return false;
                }
            }

            normalized = path;
            return true;
        }
    }
}
