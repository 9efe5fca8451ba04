using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// Root-motion delta extraction — the CPU consumer of the retargeted clip's root
/// translation track (`ClipRetargeter` copies it on, so this is what a sprint
/// actually uses to carry the character forward).
///
/// Each tick, subtract the previous sample's root transform from the current one,
/// hand the translation+rotation delta to the entity's position/rotation, and
/// accumulate. Frame-rate independent.
/// </summary>
public static class RootMotion
{
    /// <summary>Extract the root delta (translation + rotation) between `prev` and `cur` — `cur.Translation - prev.Translation` and `cur.Rotation * Conjugate(prev.Rotation)`. Scale is ignored (callers needing it can extract the scale ratio separately via `JointPose.Delta`).</summary>
    public static (Vector3 T, Quaternion R) Delta(in JointPose prev, in JointPose cur)
    {
        // This is the rotation for which rot × prev equals cur.
        var rot = Quaternion.Normalize(cur.Rotation * Quaternion.Conjugate(prev.Rotation));
        // Translation is the raw difference in the root's parent space; it is not rotated into
        // prev's facing.
        var trans = cur.Translation - prev.Translation;
        return (trans, rot);
    }
}

/// <summary>
/// Per-frame root-motion accumulator: each tick, call `Advance(currentRoot)` to
/// get the delta — the caller applies it to the entity. State flow per tick:
/// `_prev ← currentRoot`. A first call with no prior `Reset` seeds the state and
/// returns the identity delta; subsequent calls return the delta from the last pose.
/// </summary>
public sealed class RootMotionAccumulator
{
    JointPose _prev;
    bool _has;

    /// <summary>Seed `_prev` with the current root pose — call once per new animation session before the first `Advance`.</summary>
    public void Reset(in JointPose root) { _prev = root; _has = true; }

    /// <summary>Returns the rotation+translation delta since the last seeded pose and updates `_prev`; if nothing was seeded yet, seeds it and returns an identity delta.</summary>
    public (Vector3 T, Quaternion R) Advance(in JointPose root)
    {
        // A first Advance without a Reset yields identity, so no motion is applied on the seeding
        // tick.
        if (!_has) { _prev = root; _has = true; return (Vector3.Zero, Quaternion.Identity); }
        var (t, r) = RootMotion.Delta(in _prev, in root);
        // Updating _prev after each delta makes consecutive translation deltas sum to the total
        // root travel.
        _prev = root;
        return (t, r);
    }
}
