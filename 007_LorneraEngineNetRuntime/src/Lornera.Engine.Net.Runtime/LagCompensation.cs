using System;
using System.Collections.Generic;

namespace Lornera.Engine.Net.Runtime;

/// <summary>
/// Server-side lag compensation: a per-tick position history of track-listed server objects that lets the server re-test a client's input <em>against the past</em>, on the same tick the client was looking at when it fired.
/// Because the client sees interpolated remote transforms that are already old when they arrive, it fired at where the target <em>was</em>, not where it is now. Re-testing the shot against the recorded past state makes the hit land where the shooter aimed.
/// Histories are <em>explicit</em>: untracked objects keep zero per-tick cost. Positions are flat ground coordinates.
/// </summary>
/// <remarks>Construct with a history long enough to cover the longest lag a hit should be compensated for plus the client interpolation delay.</remarks>
public sealed class LagCompensator
{
    private readonly Dictionary<int, History> _histories = new();
    private readonly int _capacity;

    /// <summary>Initialises a compensator with a per-object history long enough for the given number of server ticks.</summary>
    /// <param name="historyTicks">How many server ticks of past each tracked object retains (clamped to a minimum of 2).</param>
    public LagCompensator(int historyTicks = 30)
    {
        // Fewer than two slots leaves nothing to interpolate between, so a request of 0 or 1
        // becomes 2.
        _capacity = historyTicks < 2 ? 2 : historyTicks;
    }

    /// <summary>How many server ticks each tracked object retains.</summary>
    public int Capacity => _capacity;

    /// <summary>The most recent tick any position was recorded for.</summary>
    public uint LatestTick { get; private set; }

    /// <summary>Starts tracking an object. No-op if already tracked.</summary>
    /// <param name="objectId">The object's network id.</param>
    public void Track(int objectId)
    {
        // An existing history is kept, so tracking an id twice does not wipe its past.
        if (!_histories.ContainsKey(objectId))
        {
            _histories[objectId] = new History(_capacity);
        }
    }

    /// <summary>Stops tracking an object and discards its history.</summary>
    /// <param name="objectId">The object's network id.</param>
    public void Untrack(int objectId) => _histories.Remove(objectId);

    /// <summary>Whether an object is currently tracked.</summary>
    /// <param name="objectId">The object's network id.</param>
    public bool IsTracking(int objectId) => _histories.ContainsKey(objectId);

    /// <summary>The number of objects currently tracked.</summary>
    public int TrackedCount => _histories.Count;

    /// <summary>Records one tracked object's position for a server tick.</summary>
    /// <param name="objectId">The tracked object's network id.</param>
    /// <param name="tick">The server tick the position is for.</param>
    /// <param name="position">The world-ground position at that tick.</param>
    public void Record(int objectId, uint tick, WorldPoint position)
    {
        // Recording for an untracked id starts tracking it implicitly.
        if (!_histories.TryGetValue(objectId, out var history))
        {
            history = new History(_capacity);
            _histories[objectId] = history;
        }

        // A second record for the newest tick replaces that sample instead of taking another slot.
        if (history.Count > 0 && history.Ring[history.Head].Tick == tick)
        {
            history.Ring[history.Head] = new Sample(tick, position);
        }
        else
        {
            // Head starts at -1, so the first record lands in slot 0. Once the ring is full, this
            // overwrites the oldest sample. With capacity 3, heads run 0, 1, 2, 0.
            history.Head = (history.Head + 1) % _capacity;
            history.Ring[history.Head] = new Sample(tick, position);
            if (history.Count < _capacity)
            {
                history.Count++;
            }
        }

        // LatestTick only rises; an older tick leaves it unchanged.
        if (tick > LatestTick)
        {
            LatestTick = tick;
        }
    }

    /// <summary>Records every tracked object's position for a server tick from a callback.</summary>
    /// <param name="tick">The server tick the positions are for.</param>
    /// <param name="positionOf">Returns a tracked object's current world-ground position by id.</param>
    public void RecordAll(uint tick, Func<int, WorldPoint> positionOf)
    {
        // positionOf is called once per tracked id. Untracked objects are never recorded here.
        foreach (var kvp in _histories)
        {
            var history = kvp.Value;
            var position = positionOf(kvp.Key);
            if (history.Count > 0 && history.Ring[history.Head].Tick == tick)
            {
                history.Ring[history.Head] = new Sample(tick, position);
            }
            else
            {
                history.Head = (history.Head + 1) % _capacity;
                history.Ring[history.Head] = new Sample(tick, position);
                if (history.Count < _capacity)
                {
                    history.Count++;
                }
            }
        }

        if (tick > LatestTick)
        {
            LatestTick = tick;
        }
    }

    /// <summary>Samples a tracked object's recorded position at a fractional tick, lerping between the two bracketing records and clamping to the retained window.</summary>
    /// <param name="objectId">The tracked object's network id.</param>
    /// <param name="tick">The (possibly fractional) past tick to query.</param>
    /// <param name="position">The recorded (or interpolated) ground position.</param>
    /// <returns><see langword="true"/> when the object is tracked and has at least one record.</returns>
    public bool SampleAt(int objectId, double tick, out WorldPoint position)
    {
        position = default;
        if (!_histories.TryGetValue(objectId, out var history) || history.Count == 0)
        {
            return false;
        }

        var newest = history.Ring[history.Head];
        // Ticks at or past the newest record clamp to it; there is no extrapolation.
        if (tick >= newest.Tick)
        {
            position = newest.Position;
            return true;
        }

        // Oldest retained record.
        var oldestIndex = history.Count < _capacity ? 0 : (history.Head + 1) % _capacity;
        // Until the ring wraps, slot 0 holds the oldest record because Head began at -1. After
        // wrapping, the slot after Head is the oldest.
        var oldest = history.Ring[oldestIndex];
        if (tick <= oldest.Tick)
        {
            position = oldest.Position;
            return true;
        }

        // Lerp between the pair straddling `tick` (walk backwards from the newest).
        var upper = newest;
        for (var step = 1; step < history.Count; step++)
        {
            // C# % keeps the dividend's sign, so adding the capacity before the second modulo
            // keeps the index non-negative. With Head 0, step 1 and capacity 30, the index is 29.
            var idx = ((history.Head - step) % _capacity + _capacity) % _capacity;
            var lower = history.Ring[idx];
            if (lower.Tick <= tick)
            {
                var span = (double)upper.Tick - lower.Tick;
                // With a lower tick of 10, an upper tick of 12 and a query of 10.5, f = 0.25. A
                // zero span forces f to 0 instead of dividing by zero.
                var f = span <= 0 ? 0f : (float)((tick - lower.Tick) / span);
                position = Lerp(lower.Position, upper.Position, f);
                return true;
            }

            upper = lower;
        }

        position = oldest.Position; // Unreachable with a consistent buffer; oldest is the safe fallback.
        return true;
    }

    /// <summary>Returns the nearest tracked object (excluding <paramref name="excludeId"/>, typically the shooter) that a ray hits at a past tick, with its hit fraction along the ray.</summary>
    /// <param name="atTick">The past server tick to test against.</param>
    /// <param name="from">The ray origin (ground coordinates).</param>
    /// <param name="to">The ray end (ground coordinates).</param>
    /// <param name="radius">The targets' radius.</param>
    /// <param name="hitId">The nearest hit object's id, or <c>-1</c> on a miss.</param>
    /// <param name="hitFraction">The hit fraction along the ray (<c>0..1</c>), or <see cref="float.PositiveInfinity"/> on a miss.</param>
    /// <param name="excludeId">An object id to skip (e.g. the shooter).</param>
    /// <returns><see langword="true"/> when something was hit.</returns>
    public bool RaycastNearest(double atTick, WorldPoint from, WorldPoint to, float radius, out int hitId, out float hitFraction, int excludeId = -1)
    {
        hitId = -1;
        hitFraction = float.PositiveInfinity;
        var best = float.PositiveInfinity;
        foreach (var kvp in _histories)
        {
            // Every candidate is sampled at the same past tick. The excluded id and ids with no
            // records are skipped.
            if (kvp.Key == excludeId || !SampleAt(kvp.Key, atTick, out var position))
            {
                continue;
            }

            // Keeps the smallest entry fraction, which is the target the ray reaches first. On a
            // tie, the one enumerated first wins.
            if (SegmentCircle(from, to, position, radius, out var t) && t < best)
            {
                best = t;
                hitId = kvp.Key;
            }
        }

        if (hitId < 0)
        {
            return false;
        }

        hitFraction = best;
        return true;
    }

    // ----- maths -----

    private static WorldPoint Lerp(WorldPoint a, WorldPoint b, float t) =>
        new(a.X + ((b.X - a.X) * t), a.Y + ((b.Y - a.Y) * t));

    /// <summary>Segment vs circle: whether segment <c>p0→p1</c> comes within <paramref name="radius"/> of <paramref name="centre"/>, and the earliest hit fraction.</summary>
    /// <param name="p0">The segment start.</param>
    /// <param name="p1">The segment end.</param>
    /// <param name="centre">The circle centre.</param>
    /// <param name="radius">The circle radius.</param>
    /// <param name="t">The hit fraction along the segment (<c>0..1</c>), valid only on a <see langword="true"/> return.</param>
    /// <returns><see langword="true"/> when the segment intersects the circle.</returns>
    private static bool SegmentCircle(WorldPoint p0, WorldPoint p1, WorldPoint centre, float radius, out float t)
    {
        t = 0f;
        var dx = p1.X - p0.X;
        var dy = p1.Y - p0.Y;
        var fx = p0.X - centre.X;
        var fy = p0.Y - centre.Y;
        var r2 = radius * radius;
        // An origin inside the circle counts as a hit at fraction 0.
        if ((fx * fx) + (fy * fy) <= r2)
        {
            return true; // Segment starts inside the circle.
        }

        var a = (dx * dx) + (dy * dy);
        // Guards the division by 2a below.
        if (a <= 1e-12f)
        {
            return false; // Zero-length ray and origin outside the circle: no hit.
        }

        var b = 2f * ((fx * dx) + (fy * dy));
        var c = (fx * fx) + (fy * fy) - r2;
        var disc = (b * b) - (4f * a * c);
        if (disc < 0f)
        {
            return false;
        }

        var root = (float)Math.Sqrt(disc);
        // Only the smaller root is used, which is where the segment enters the circle. From (0,0)
        // to (10,0) with centre (5,0) and radius 1: a = 100, b = -100, c = 24, disc = 400, hit =
        // (100 - 20) / 200 = 0.4.
        var hit = (-b - root) / (2f * a);
        // If the entry root falls outside 0..1, the circle lies behind the origin or beyond the
        // end, and this counts as a miss.
        if (hit < 0f || hit > 1f)
        {
            return false;
        }

        t = hit;
        return true;
    }

    /// <summary>A recorded position at a server tick.</summary>
    public readonly struct Sample
    {
        /// <summary>Initialises a sample.</summary>
        /// <param name="tick">The server tick this sample is for.</param>
        /// <param name="position">The world-ground position at that tick.</param>
        public Sample(uint tick, WorldPoint position)
        {
            Tick = tick;
            Position = position;
        }

        /// <summary>The server tick this sample is for.</summary>
        public uint Tick { get; }

        /// <summary>The world-ground position at that tick.</summary>
        public WorldPoint Position { get; }
    }

    /// <summary>One object's ring buffer of past positions.</summary>
    private sealed class History
    {
        public readonly Sample[] Ring;
        public int Head;   // Index of the newest record.
        public int Count;  // Number of valid records.

        public History(int capacity)
        {
            Ring = new Sample[capacity];
            // -1 makes the first increment in Record place the first sample at index 0. SampleAt
            // relies on that to find the oldest slot before the ring wraps.
            Head = -1;
        }
    }
}
