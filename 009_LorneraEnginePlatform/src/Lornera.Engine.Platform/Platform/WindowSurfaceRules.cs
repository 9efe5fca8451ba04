using System;
using System.Text;

namespace Lornera.Engine.Platform
{
    /// <summary>Checked-in native-window boundary rules used by every window backend.</summary>
    public static class WindowSurfaceRules
    {
        /// <summary>The canonical UTF-8 title limit shared by all desktop backends.</summary>
        public const int MaxTitleUtf8Bytes = 4096;

        /// <summary>The canonical UTF-8 clipboard limit shared by all desktop backends.</summary>
        public const int MaxClipboardUtf8Bytes = 1024 * 1024;

        /// <summary>The largest square or rectangular window-icon bitmap dimension accepted by the public native boundary.</summary>
        public const int MaxIconDimension = 512;

        /// <summary>True for non-null text without embedded NUL that has strict UTF-8 encoding within the shared bound.</summary>
        public static bool IsValidTitle(string title) => IsValidText(title, MaxTitleUtf8Bytes);

        /// <summary>True for non-null clipboard text without embedded NUL that has strict UTF-8 encoding within the shared bound.</summary>
        public static bool IsValidClipboardText(string text) => IsValidText(text, MaxClipboardUtf8Bytes);

        /// <summary>True for ordered positive size limits up to 32768, with -1 as the unbounded maximum sentinel.</summary>
        public static bool IsValidSizeLimits(int minWidth, int minHeight, int maxWidth, int maxHeight)
            => minWidth >= 1 && minWidth <= 32768 && minHeight >= 1 && minHeight <= 32768 &&
               (maxWidth == -1 || maxWidth >= 1 && maxWidth <= 32768) &&
               (maxHeight == -1 || maxHeight >= 1 && maxHeight <= 32768) &&
               (maxWidth == -1 || maxWidth >= minWidth) &&
               (maxHeight == -1 || maxHeight >= minHeight);

        /// <summary>True only when the RGBA bitmap exactly matches its bounded dimensions and byte length.</summary>
        public static bool IsValidIcon(int width, int height, byte[] rgba8)
            => rgba8 != null && width >= 1 && width <= MaxIconDimension && height >= 1 && height <= MaxIconDimension
               && (long)width * height * 4L == rgba8.Length;

        private static bool IsValidText(string text, int maxUtf8Bytes)
        {
            if (text == null || text.IndexOf('\0') >= 0)
            {
                return false;
            }

            try
            {
                // The throwing encoder rejects text such as a lone surrogate instead of
                // substituting it. The limit counts UTF-8 bytes, not chars: a 4096-byte title
                // holds at most 1365 three-byte characters.
                int bytes = new UTF8Encoding(false, true).GetByteCount(text);
                return bytes <= maxUtf8Bytes;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
        }
    }

    /// <summary>Pure deterministic multi-display selection for the public backend-neutral window configuration.</summary>
    public static class DisplaySelection
    {
        /// <summary>Selects the largest clipped-area overlap, then primary, then the first display; an empty list returns -1.</summary>
        public static int ByLargestOverlap(System.Collections.Generic.IReadOnlyList<DisplayMonitor> monitors,
                                           int x, int y, int width, int height)
        {
            if (monitors == null)
            {
                throw new ArgumentNullException(nameof(monitors));
            }

            if (monitors.Count == 0)
            {
                return -1;
            }

            // Edges are computed in long so x + width cannot overflow int; negative widths and
            // heights count as zero.
            long right = (long)x + Math.Max(0, width);
            long bottom = (long)y + Math.Max(0, height);
            long best = 0;
            int selected = -1;
            for (int index = 0; index < monitors.Count; index++)
            {
                DisplayMonitor monitor = monitors[index];
                // Clipped extents: a window at (0,0) sized 100x100 against a monitor at (50,0)
                // sized 200x200 overlaps 50 by 100, giving 5000.
                long overlapWidth = Math.Max(0, Math.Min(right, (long)monitor.X + Math.Max(0, monitor.Width)) - Math.Max(x, monitor.X));
                long overlapHeight = Math.Max(0, Math.Min(bottom, (long)monitor.Y + Math.Max(0, monitor.Height)) - Math.Max(y, monitor.Y));
                long overlap;
                // On overflow the area saturates to long.MaxValue and still compares as the
                // largest.
                try { overlap = checked(overlapWidth * overlapHeight); }
                catch (OverflowException) { overlap = long.MaxValue; }
                // A primary display replaces an earlier non-primary one only on an equal non-zero
                // overlap; otherwise the first best wins. Zero overlap never selects.
                if (overlap > best || (overlap == best && overlap > 0 && selected >= 0 && monitor.IsPrimary && !monitors[selected].IsPrimary))
                {
                    best = overlap;
                    selected = index;
                }
            }

            if (selected >= 0)
            {
                return selected;
            }

            // With no overlap anywhere, the primary display is chosen, else index 0.
            for (int index = 0; index < monitors.Count; index++)
            {
                if (monitors[index].IsPrimary)
                {
                    return index;
                }
            }

            return 0;
        }
    }
}
