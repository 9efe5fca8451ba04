using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// Marker/phase synchronisation — keeps a locomotion blend feet-planted: when
/// clips of different length or stride (3 strides vs 2.5 strides in the same span)
/// must advance together, you normalise each clip's time to [0,1], convert that to
/// a fractional "phase", and offset so the *same* marker ("left foot contact") lands
/// on the *same* blended frame in every clip. Without it you get foot-skate the
/// moment strides differ. Operates on each track's OWN named markers.
/// </summary>
public readonly struct SyncMarker
{
    public readonly float NormalizedTime; // in [0, 1) — a keyframe fraction of the clip
    public readonly string Name;
    public SyncMarker(float normalizedTime, string name) { NormalizedTime = normalizedTime; Name = name; }
}

/// <summary>An ordered list of named sync markers (foot contacts etc.) for one animation track.</summary>
public sealed class SyncTrack
{
    public readonly SyncMarker[] Markers;
    public readonly float DurationSeconds; // the source clip's length, to map phase back to time

    public SyncTrack(float durationSeconds, SyncMarker[] markers)
    {
        // Locate and TimeAtSegment index Markers[0] unconditionally, so an empty track is rejected
        // here.
        if (markers == null || markers.Length == 0) throw new ArgumentException("A sync track needs ≥1 marker.", nameof(markers));
        // Equal neighbouring times pass this check. They form an empty segment that Locate never
        // selects.
        for (int i = 1; i < markers.Length; i++)
            if (markers[i].NormalizedTime < markers[i - 1].NormalizedTime)
                throw new ArgumentException("Markers must be in ascending normalized time.", nameof(markers));
        // Non-positive durations become 1 second, so MapTime never divides by zero.
        DurationSeconds = durationSeconds <= 0f ? 1f : durationSeconds;
        Markers = markers;
    }

    /// <summary>Number of phase segments — one per marker; the segment between marker i and marker i+1 (wrapping) is a "phase segment".</summary>
    public int SegmentCount => Markers.Length;

    /// <summary>Locate the segment containing a NORMALIZED time, and how far into it (0..1).</summary>
    public void Locate(float normalizedTime, out int segment, out float fraction)
    {
        // fold into [0,1)
        float n = normalizedTime - MathF.Floor(normalizedTime);
        int count = Markers.Length;
        for (int i = 0; i < count; i++)
        {
            float a = Markers[i].NormalizedTime;
            float b = i + 1 < count ? Markers[i + 1].NormalizedTime : Markers[0].NormalizedTime + 1f; // last segment wraps to next cycle
            // Example: markers at 0.2 and 0.7 with n = 0.1. Segment 0 spans [0.2, 0.7) and misses
            // 1.1. Segment 1 spans [0.7, 1.2) and holds 1.1, giving a fraction of (1.1 − 0.7) /
            // 0.5 = 0.8.
            float searchN = n < a ? n + 1f : n;     // wraparound fold
            if (searchN >= a && searchN < b)
            {
                segment = i;
                fraction = b > a ? (searchN - a) / (b - a) : 0f;
                return;
            }
        }
        // This is reached only if no segment matched; it falls back to the start of segment 0.
        segment = 0; fraction = 0;
    }

    /// <summary>Phase time (seconds within this track) for `segment` + fractional progress.</summary>
    public float TimeAtSegment(int segment, float fraction)
    {
        int count = Markers.Length;
        float a = Markers[segment].NormalizedTime;
        float b = (segment + 1 < count) ? Markers[segment + 1].NormalizedTime : Markers[0].NormalizedTime + 1f;
        float phase = a + (b - a) * fraction;       // in [0, 2) before the upcoming fold
        // Example: segment 1 of markers 0.2/0.7 at fraction 0.8 gives 0.7 + 0.5 × 0.8 = 1.1, which
        // folds to 0.1 × DurationSeconds.
        if (phase >= 1f) phase -= 1f;                // fold into [0,1)
        return phase * DurationSeconds;
    }

    /// <summary>Name of the marker that begins `segment`.</summary>
    public string FromName(int segment) => Markers[segment].Name;
    /// <summary>Name of the marker that ends `segment` (wraps to marker 0 for the last segment).</summary>
    public string ToName(int segment) => Markers[(segment + 1) % Markers.Length].Name;
}

/// <summary>
/// Given a LEADER track and a FOLLOWER, finds the follower's matching "same-named
/// phase segment" and converts a leader phase time into a phase time in the
/// follower that has that segment at the same fractional progress.
/// </summary>
public static class MarkerPhaseSync
{
    /// <summary>Transfer normalized time from a LEADER track to a FOLLOWER: for the segment the leader is in (by name), find the follower's segment of the same name, then return the follower phase time that has the SAME fractional progress through that segment.</summary>
    public static float MapTime(SyncTrack leader, float leaderTimeSeconds, SyncTrack follower)
    {
        float leaderNorm = leaderTimeSeconds / leader.DurationSeconds;
        leader.Locate(leaderNorm, out int seg, out float frac);
        string fromName = leader.FromName(seg);
        string toName = leader.ToName(seg);

        int nFollower = follower.Markers.Length;
        // A match needs both boundary names. When names repeat, the first matching follower
        // segment wins.
        for (int i = 0; i < nFollower; i++)
        {
            if (follower.FromName(i) == fromName && follower.ToName(i) == toName)
                return follower.TimeAtSegment(i, frac);
        }
        // Fallback: no name match — just track the fractional phase linearly.
        return (leaderNorm - MathF.Floor(leaderNorm)) * follower.DurationSeconds;
    }

    /// <summary>Advance a set of parallel clip track times together so they stay marker-synced — the LEADER advances at its own speed and the others follow via phase mapping every tick.</summary>
    public static void Advance(SyncTrack[] tracks, float[] times, int leaderIndex, float dt)
    {
        if (tracks.Length != times.Length) throw new ArgumentException("tracks and times must be the same length.");
        var leader = tracks[leaderIndex];
        // Only the leader's time accumulates, and it is never wrapped because Locate folds it on
        // each call. Follower times are overwritten rather than advanced, so their previous values
        // are ignored.
        times[leaderIndex] += dt;

        for (int i = 0; i < tracks.Length; i++)
        {
            if (i == leaderIndex) continue;
            times[i] = MapTime(leader, times[leaderIndex], tracks[i]);
        }
    }
}
