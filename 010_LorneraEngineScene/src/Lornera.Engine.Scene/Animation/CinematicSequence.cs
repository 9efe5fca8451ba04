using System.Numerics;
using System.Text.Json;

namespace Lornera.Engine.Scene.Animation;

public enum SequenceTrackKind
{
    Camera,
    Geometry,
    Audio,
    Event,
}

/// <summary>A camera key: pose and vertical field of view (degrees) at a normalised sequence time.</summary>
public readonly record struct CameraKey(float Time, Vector3 Position, Quaternion Rotation, float FieldOfViewDegrees);

/// <summary>A sound to start when playback crosses <see cref="Time"/> (normalised).</summary>
public readonly record struct AudioCue(float Time, string Asset, float Volume);

/// <summary>A named event fired when playback crosses <see cref="Time"/> (normalised).</summary>
public readonly record struct SequenceEvent(float Time, string Name);

/// <summary>One track of a <see cref="CinematicSequence"/>. All times are normalised (0..1 of the sequence).</summary>
public sealed class SequenceTrack
{
    public SequenceTrackKind Kind { get; init; }
    /// <summary>Entity a geometry track drives.</summary>
    public Guid TargetId { get; init; }
    public string ClipName { get; init; } = "";
    /// <summary>Normalised time at which a geometry track's clip starts.</summary>
    public float StartTime { get; init; }
    public float Speed { get; init; } = 1f;
    public List<CameraKey> CameraKeys { get; } = new();
    public List<AudioCue> Cues { get; } = new();
    public List<SequenceEvent> Events { get; } = new();
}

/// <summary>
/// A cutscene timeline loaded from JSON: camera, geometry (skinned clip), audio and event tracks over a
/// <see cref="Duration"/> in seconds. Tracks key on normalised time, so one sequence can be retimed by its
/// duration alone.
/// <code>{"duration":8,"loop":false,"tracks":[{"kind":"camera","keys":[{"time":0,"position":[0,2,5],"rotation":[0,0,0,1],"fov":60}]},
/// {"kind":"geometry","target":"&lt;guid&gt;","clip":"Walk","start":0.25,"speed":1},{"kind":"audio","cues":[{"time":0.5,"asset":"boom.wav","volume":1}]},
/// {"kind":"event","events":[{"time":0.9,"name":"fade"}]}]}</code>
/// </summary>
public sealed class CinematicSequence
{
    public float Duration { get; set; } = 1f;
    public bool Loop { get; set; }
    public List<SequenceTrack> Tracks { get; } = new();

    /// <summary>Seconds → normalised time: wraps when looping, clamps otherwise.</summary>
    public float Normalize(float seconds)
    {
        if (Duration <= 0f || !float.IsFinite(seconds)) return 0f;
        float n = seconds / Duration;
        return Loop ? n - MathF.Floor(n) : Math.Clamp(n, 0f, 1f);
    }

    public static CinematicSequence FromJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        var seq = new CinematicSequence
        {
            Duration = root.TryGetProperty("duration", out var d) ? d.GetSingle() : 1f,
            Loop = root.TryGetProperty("loop", out var l) && l.GetBoolean(),
        };
        if (!float.IsFinite(seq.Duration) || seq.Duration <= 0f)
            throw new InvalidDataException("Sequence duration must be finite and positive.");
        if (!root.TryGetProperty("tracks", out var tracks)) return seq;
        foreach (JsonElement t in tracks.EnumerateArray())
        {
            var kind = Enum.Parse<SequenceTrackKind>(t.GetProperty("kind").GetString() ?? "", ignoreCase: true);
            var track = new SequenceTrack
            {
                Kind = kind,
                TargetId = t.TryGetProperty("target", out var g) ? Guid.Parse(g.GetString() ?? "") : Guid.Empty,
                ClipName = t.TryGetProperty("clip", out var c) ? c.GetString() ?? "" : "",
                StartTime = t.TryGetProperty("start", out var s) ? s.GetSingle() : 0f,
                Speed = t.TryGetProperty("speed", out var sp) ? sp.GetSingle() : 1f,
            };
            if (t.TryGetProperty("keys", out var keys))
                foreach (JsonElement k in keys.EnumerateArray())
                {
                    var p = Floats(k, "position", 3, 0f);
                    var r = Floats(k, "rotation", 4, 1f);
                    track.CameraKeys.Add(new CameraKey(k.GetProperty("time").GetSingle(), new Vector3(p[0], p[1], p[2]),
                        Quaternion.Normalize(new Quaternion(r[0], r[1], r[2], r[3])),
                        k.TryGetProperty("fov", out var f) ? f.GetSingle() : 60f));
                }
            if (t.TryGetProperty("cues", out var cues))
                foreach (JsonElement q in cues.EnumerateArray())
                    track.Cues.Add(new AudioCue(q.GetProperty("time").GetSingle(), q.GetProperty("asset").GetString() ?? "",
                        q.TryGetProperty("volume", out var v) ? v.GetSingle() : 1f));
            if (t.TryGetProperty("events", out var events))
                foreach (JsonElement e in events.EnumerateArray())
                    track.Events.Add(new SequenceEvent(e.GetProperty("time").GetSingle(), e.GetProperty("name").GetString() ?? ""));
            track.CameraKeys.Sort((a, b) => a.Time.CompareTo(b.Time));
            seq.Tracks.Add(track);
        }
        return seq;
    }

    /// <summary>Interpolate a camera track at normalised time <paramref name="t"/>; false for a track without camera keys.</summary>
    public static bool SampleCamera(SequenceTrack track, float t, out Vector3 position, out Quaternion rotation, out float fieldOfViewDegrees)
    {
        var keys = track.CameraKeys;
        if (track.Kind != SequenceTrackKind.Camera || keys.Count == 0)
        {
            position = default; rotation = Quaternion.Identity; fieldOfViewDegrees = 0f;
            return false;
        }
        int i = 0;
        while (i + 1 < keys.Count && keys[i + 1].Time <= t) i++;
        CameraKey a = keys[i], b = i + 1 < keys.Count ? keys[i + 1] : a;
        float f = b.Time > a.Time ? Math.Clamp((t - a.Time) / (b.Time - a.Time), 0f, 1f) : 0f;
        position = Vector3.Lerp(a.Position, b.Position, f);
        rotation = Quaternion.Normalize(Quaternion.Slerp(a.Rotation, b.Rotation, f));
        fieldOfViewDegrees = a.FieldOfViewDegrees + (b.FieldOfViewDegrees - a.FieldOfViewDegrees) * f;
        return true;
    }

    /// <summary>Audio cues crossed moving from <paramref name="previous"/> to <paramref name="current"/> (normalised; a wrap counts as crossing the end).</summary>
    public void CrossAudio(float previous, float current, List<AudioCue> output)
    {
        foreach (var track in Tracks)
            foreach (var cue in track.Cues)
                if (Crossed(previous, current, cue.Time)) output.Add(cue);
    }

    /// <summary>Event names crossed moving from <paramref name="previous"/> to <paramref name="current"/>.</summary>
    public void CrossEvents(float previous, float current, List<string> output)
    {
        foreach (var track in Tracks)
            foreach (var e in track.Events)
                if (Crossed(previous, current, e.Time)) output.Add(e.Name);
    }

    // Half-open [previous, current): a key fires once, on the tick that reaches it; the final key of a
    // clamped sequence fires when playback lands on 1.
    static bool Crossed(float previous, float current, float t)
    {
        if (current == previous) return false;
        if (current > previous) return (t >= previous && t < current) || (t >= 1f && current >= 1f);
        return t >= previous || t < current;
    }

    static float[] Floats(JsonElement e, string name, int count, float last)
    {
        var r = new float[count];
        r[count - 1] = last;
        if (e.TryGetProperty(name, out var arr))
        {
            int i = 0;
            foreach (var x in arr.EnumerateArray()) if (i < count) r[i++] = x.GetSingle();
        }
        return r;
    }
}
