using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>One skeleton joint: name, parent index (-1 for a root, always below the joint's own index), rest local transform and inverse bind matrix.</summary>
public struct Joint
{
    public string Name;
    public int Parent;
    public JointPose LocalBind;
    public Matrix4x4 InverseBind;
}

/// <summary>A node of the animation blend graph: advances by <c>dt</c> seconds and writes its pose.</summary>
public interface IPoseNode
{
    void Evaluate(Pose output, float dt);
}

/// <summary>A named event keyed at a clip time in seconds (footstep, hit frame, ...).</summary>
public readonly record struct AnimationNotify(float Time, string Name);

/// <summary>One animated property of one joint: a rotation track, or a translation/scale track.</summary>
public sealed class AnimationChannel
{
    public int JointIndex { get; }
    public AnimationPath Path { get; }
    public QuaternionTrack? Quat { get; }
    public Vector3Track? Vec { get; }

    public AnimationChannel(int jointIndex, QuaternionTrack rotation)
    {
        JointIndex = jointIndex;
        Quat = rotation ?? throw new ArgumentNullException(nameof(rotation));
        Path = AnimationPath.Rotation;
    }

    public AnimationChannel(int jointIndex, Vector3Track track, AnimationPath path)
    {
        if (path == AnimationPath.Rotation)
            throw new ArgumentException("Rotation channels take a quaternion track.", nameof(path));
        JointIndex = jointIndex;
        Vec = track ?? throw new ArgumentNullException(nameof(track));
        Path = path;
    }

    public float Duration => Quat?.Duration ?? Vec!.Duration;
}

/// <summary>
/// A keyframed skeletal clip. Time is in SECONDS (<see cref="Sample"/>, as <see cref="ClipNode"/> drives it);
/// <see cref="Normalize"/> maps seconds to the 0..1 phase the framework's animators store, and
/// <see cref="SampleNormalized"/> samples at such a phase, so both callers agree on one timeline.
/// </summary>
public sealed class AnimationClip
{
    readonly List<AnimationChannel> _channels = new();

    public AnimationClip(string name) => Name = name ?? "";

    public string Name { get; }
    /// <summary>Looping clips wrap time past <see cref="Duration"/>; others hold their last pose.</summary>
    public bool Loop { get; set; } = true;
    /// <summary>Length in seconds: the last key over all channels.</summary>
    public float Duration { get; private set; }
    public IReadOnlyList<AnimationChannel> Channels => _channels;
    public List<AnimationNotify> Notifies { get; } = new();
    /// <summary>Named scalar curves carried with the clip; null when the clip has none.</summary>
    public Dictionary<string, FloatCurve>? Curves { get; set; }

    public void AddChannel(AnimationChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        _channels.Add(channel);
        Duration = MathF.Max(Duration, channel.Duration);
    }

    /// <summary>Seconds → phase in [0,1]: wraps for a looping clip, clamps otherwise. A zero-length clip is phase 0.</summary>
    public float Normalize(float seconds)
    {
        if (Duration <= 0f || !float.IsFinite(seconds)) return 0f;
        float phase = seconds / Duration;
        return Loop ? phase - MathF.Floor(phase) : Math.Clamp(phase, 0f, 1f);
    }

    /// <summary>Sample at <paramref name="timeSeconds"/> into <paramref name="pose"/>; joints without a channel keep their current value.</summary>
    public void Sample(float timeSeconds, Pose pose)
    {
        float t = Duration > 0f && Loop && (timeSeconds < 0f || timeSeconds > Duration)
            ? timeSeconds - MathF.Floor(timeSeconds / Duration) * Duration
            : timeSeconds;
        var joints = pose.Joints;
        foreach (var ch in _channels)
        {
            if ((uint)ch.JointIndex >= (uint)joints.Length) continue;
            ref JointPose j = ref joints[ch.JointIndex];
            switch (ch.Path)
            {
                case AnimationPath.Rotation: j.Rotation = ch.Quat!.Sample(t); break;
                case AnimationPath.Translation: j.Translation = ch.Vec!.Sample(t); break;
                case AnimationPath.Scale: j.Scale = ch.Vec!.Sample(t); break;
            }
        }
    }

    /// <summary>Sample at a 0..1 phase (see <see cref="Normalize"/>).</summary>
    public void SampleNormalized(float phase, Pose pose) => Sample(phase * Duration, pose);
}
