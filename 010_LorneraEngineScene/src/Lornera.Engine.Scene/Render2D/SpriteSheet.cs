/*
 * Parse reads sprite-sheet JSON into atlas size, a frame array, tags, events and an optional
 * pivot, accepting fields either at the root or under "meta". Uv maps a frame to normalised atlas
 * coordinates. ToAnimations turns tags into SpriteAnimation clips: Expand orders frame indices by
 * direction, then BuildClip converts millisecond durations to seconds and attaches events. Missing
 * numeric fields read as 0 through GetInt, while a frame without "frame" makes GetProperty throw.
 */
using System.Text.Json;
using System.Numerics;
using System;
using System.Collections.Generic;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Scene.Render2D;

/// <summary>
/// A parsed sprite sheet in Aseprite-style JSON (frames array, frameTags, optional events and pivot).
/// Atlas coordinates are pixels with (0,0) top-left; <see cref="Uv"/> converts to 0..1.
/// </summary>
public sealed class SpriteSheet
{
    public string Image { get; private set; } = "";
    public int AtlasWidth { get; private set; }
    public int AtlasHeight { get; private set; }
    public Frame[] Frames { get; private set; } = Array.Empty<Frame>();
    public System.Collections.Generic.List<TagInfo> Tags { get; } = new();
    public System.Collections.Generic.List<(int Frame, string Name)> Events { get; } = new();
    public (int X, int Y)? Pivot { get; private set; }

    public int FrameCount => Frames.Length;

    public static SpriteSheet Parse(string json)
    {
        var sheet = new SpriteSheet();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("image", out var img) && img.ValueKind == JsonValueKind.String)
        {
            sheet.Image = img.GetString() ?? "";
        }

        // The top-level "size" wins; otherwise meta.size is read into the same variable.
        if (root.TryGetProperty("size", out var size) || (root.TryGetProperty("meta", out var sizeMeta) && sizeMeta.TryGetProperty("size", out size)))
        {
            sheet.AtlasWidth = GetInt(size, "w");
            sheet.AtlasHeight = GetInt(size, "h");
        }

        var frames = new System.Collections.Generic.List<Frame>();
        // Only the array form of "frames" is read; any other form leaves the sheet with zero
        // frames.
        if (root.TryGetProperty("frames", out var framesEl) && framesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in framesEl.EnumerateArray())
            {
                var r = f.GetProperty("frame");
                int offX = 0, offY = 0;
                // spriteSourceSize gives the trim offset of the packed rect inside the untrimmed
                // source.
                if (f.TryGetProperty("spriteSourceSize", out var ss))
                {
                    offX = GetInt(ss, "x");
                    offY = GetInt(ss, "y");
                }

                // Source size defaults to the packed rect; the Frame constructor also substitutes
                // w and h for non-positive sizes.
                int sourceW = GetInt(r, "w"), sourceH = GetInt(r, "h");
                if (f.TryGetProperty("sourceSize", out var srcSize))
                {
                    sourceW = GetInt(srcSize, "w");
                    sourceH = GetInt(srcSize, "h");
                }
                // 100 ms default; GetInt32 throws if "duration" is not an integral number.
                int duration = 100;
                if (f.TryGetProperty("duration", out var d))
                {
                    duration = d.GetInt32();
                }

                frames.Add(new Frame(GetInt(r, "x"), GetInt(r, "y"), GetInt(r, "w"), GetInt(r, "h"), offX, offY, duration, sourceW, sourceH));
            }
        }
        sheet.Frames = frames.ToArray();

        // Falling back to the root lets flat layouts be read; the meta image is used only when no
        // top-level image was found.
        JsonElement meta = root.TryGetProperty("meta", out var metaEl) ? metaEl : root;
        if (sheet.Image.Length == 0 && meta.TryGetProperty("image", out var img2) && img2.ValueKind == JsonValueKind.String)
        {
            sheet.Image = img2.GetString() ?? "";
        }
        if (meta.TryGetProperty("frameTags", out var tags) && tags.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in tags.EnumerateArray())
            {
                // Missing name and direction default to "tag" and "forward". Repeat accepts a
                // numeric string such as "3" or a number; when absent it reads as 0.
                sheet.Tags.Add(new TagInfo(
                    t.TryGetProperty("name", out var nm) ? nm.GetString() ?? "tag" : "tag",
                    GetInt(t, "from"), GetInt(t, "to"),
                    t.TryGetProperty("direction", out var dir) ? dir.GetString() ?? "forward" : "forward",
                    t.TryGetProperty("repeat", out var rep) && rep.ValueKind == JsonValueKind.String && int.TryParse(rep.GetString(), out var repN) ? repN : GetInt(t, "repeat")));
            }
        }
        if (meta.TryGetProperty("events", out var ev) && ev.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in ev.EnumerateArray())
            {
                sheet.Events.Add((GetInt(e, "frame"), e.TryGetProperty("name", out var nm2) ? nm2.GetString() ?? "" : ""));
            }
        }

        // Presence alone sets Pivot; a missing x or y becomes 0.
        if (root.TryGetProperty("pivot", out var pivotEl))
        {
            sheet.Pivot = (GetInt(pivotEl, "x"), GetInt(pivotEl, "y"));
        }

        return sheet;
    }

    /// <summary>Atlas UV rect as (u0,v0,u1,v1) in 0..1.</summary>
    public (float U0, float V0, float U1, float V1) Uv(int frameIndex)
    {
        // The unsigned casts reject negative indices as well as indices past the end; such cases
        // and an unknown atlas size return the full 0..1 rect. Example: X = 32, W = 16 on a
        // 64-wide atlas gives u0 = 0.5, u1 = 0.75.
        if (AtlasWidth <= 0 || AtlasHeight <= 0 || (uint)frameIndex >= (uint)Frames.Length)
        {
            return (0f, 0f, 1f, 1f);
        }

        var f = Frames[frameIndex];
        return (
            (float)f.X / AtlasWidth,
            (float)f.Y / AtlasHeight,
            (float)(f.X + f.W) / AtlasWidth,
            (float)(f.Y + f.H) / AtlasHeight);
    }

    /// <summary>Builds one <see cref="SpriteAnimation"/> per tag (durations converted ms -> s). With no
    /// tags, yields a single clip over all frames.</summary>
    public System.Collections.Generic.IReadOnlyList<SpriteAnimation> ToAnimations()
    {
        var animations = new System.Collections.Generic.List<SpriteAnimation>();
        if (Frames.Length == 0)
        {
            return animations;
        }

        if (Tags.Count == 0)
        {
            // With no tags, one looping clip covers every frame in order.
            animations.Add(BuildClip("default", ExpandLinear(0, Frames.Length - 1), loop: true));
            return animations;
        }

        foreach (var tag in Tags)
        {
            // A tag's repeat of 0 (infinite) makes the clip loop.
            animations.Add(BuildClip(tag.Name, Expand(tag.From, tag.To, tag.Direction), loop: tag.Repeat == 0));
        }

        return animations;
    }

    private SpriteAnimation BuildClip(string name, System.Collections.Generic.List<int> order, bool loop)
    {
        // Guard so a clip always holds at least one frame index.
        if (order.Count == 0)
        {
            order.Add(0);
        }

        int[] frameArr = order.ToArray();
        float[] durations = new float[frameArr.Length];
        for (int i = 0; i < frameArr.Length; i++)
        {
            int f = frameArr[i];
            // Tag ranges can reach past the parsed frames; such indices get 100 ms. Example: 120
            // ms becomes 0.12 s.
            durations[i] = ((uint)f < (uint)Frames.Length ? Frames[f].DurationMs : 100) / 1000f;
        }

        var clip = new SpriteAnimation(name, frameArr, durations, loop);
        // Per-frame events from the sheet are re-attached at sequence-positions: a frame appearing multiple
        // times in a pingpong sequence fires on every occurrence.
        foreach (var e in Events)
        {
            for (int i = 0; i < frameArr.Length; i++)
            {
                if (frameArr[i] == e.Frame)
                {
                    // The event index is the sequence position i, not the atlas frame number.
                    clip.AddEvent(i, e.Name);
                }
            }
        }
        return clip;
    }

    /// <summary>Ascending inclusive frame indices between <paramref name="from"/> and <paramref name="to"/>.</summary>
    private static System.Collections.Generic.List<int> ExpandLinear(int from, int to)
    {
        var list = new System.Collections.Generic.List<int>();
        // Argument order does not matter: (5, 2) yields 2, 3, 4, 5.
        int lo = Math.Min(from, to), hi = Math.Max(from, to);
        for (int i = lo; i <= hi; i++)
        {
            list.Add(i);
        }
        return list;
    }

    /// <summary>Expands an Aseprite animation direction over a tag range (inclusive frame indices).</summary>
    private static System.Collections.Generic.List<int> Expand(int from, int to, string direction)
    {
        int lo = Math.Min(from, to), hi = Math.Max(from, to);
        var forward = ExpandLinear(lo, hi);
        // Matching ignores case; a null or unknown direction plays forward.
        switch (direction?.ToLowerInvariant())
        {
            case "reverse":
                forward.Reverse();
                return forward;
            // Ping-pong skips both endpoints on the way back, so looping shows no doubled frame.
            // Example: lo = 2, hi = 5 gives 2, 3, 4, 5, 4, 3. A one-frame range falls through to
            // default.
            case "pingpong" when forward.Count > 1:
                var down = new System.Collections.Generic.List<int>(forward);
                for (int i = hi - 1; i > lo; i--)
                {
                    down.Add(i);
                }
                return down;
            // Mirrors pingpong from the top: 5, 4, 3, 2, 3, 4 for the same range.
            case "pingpong_reverse" when forward.Count > 1:
                var up = new System.Collections.Generic.List<int>();
                for (int i = hi; i >= lo; i--)
                {
                    up.Add(i);
                }
                for (int i = lo + 1; i < hi; i++)
                {
                    up.Add(i);
                }
                return up;
            default:
                return forward;
        }
    }

    /// <summary>Atlas frame rect + source pivot/trim info for a frame.</summary>
    public readonly struct Frame
    {
        public readonly int X, Y, W, H, OffsetX, OffsetY, SourceW, SourceH, DurationMs;
        public Frame(int x, int y, int w, int h, int offX, int offY, int durationMs, int sourceW = 0, int sourceH = 0)
        {
            X = x;
            Y = y;
            W = w;
            H = h;
            OffsetX = offX;
            OffsetY = offY;
            SourceW = sourceW > 0 ? sourceW : w;
            SourceH = sourceH > 0 ? sourceH : h;
            DurationMs = durationMs;
        }
    }

    /// <summary>A named frame range and its playback direction (frameTags).</summary>
    public readonly struct TagInfo
    {
        public readonly string Name, Direction;
        public readonly int From, To, Repeat;
        public TagInfo(string name, int from, int to, string direction, int repeat)
        {
            Name = name;
            From = from;
            To = to;
            Direction = direction;
            Repeat = repeat;
        }
    }

    /// <summary>
    /// Returns 0 when the property is absent or not a number; a non-integral or out-of-range number
    /// makes GetInt32 throw.
    /// </summary>
    private static int GetInt(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
    }
}
