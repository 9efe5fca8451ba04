using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>The humanoid bone roles. `HumanoidProfile` resolves each onto an arbitrary character's skeleton via a per-profile role→name table.</summary>
public enum HumanoidBone
{
    // Gap-free 0..16 — indexes HumanoidProfile's bone table.
    Hips = 0,
    LeftUpperLeg, LeftLowerLeg, LeftFoot,
    RightUpperLeg, RightLowerLeg, RightFoot,
    Spine, Chest, Neck, Head,
    LeftUpperArm, LeftLowerArm, LeftHand,
    RightUpperArm, RightLowerArm, RightHand,
}

/// <summary>
/// A humanoid BONE MAP for ONE skeleton: per `HumanoidBone`, the matching
/// Skeleton joint index (or -1). Source and target skeletons have different joint
/// sets/names/hierarchies; retargeting goes through the semantic role, never the
/// joint name/index (semantic-not-index alignment). This table is built once from
/// a per-character role → name map, then `BoneForJoint` resolves back.
/// </summary>
public sealed class HumanoidProfile
{
    readonly int[] _boneToJoint;
    readonly Dictionary<int, HumanoidBone> _jointToBone = new();
    /// <summary>
    /// This must equal the number of HumanoidBone values (Hips..RightHand is 17), because the enum
    /// value indexes the array directly.
    /// </summary>
    public const int BoneCount = 17;

    /// <summary>Resolve every humanoid bone on `skeleton` against the supplied role→name table (exact then fuzzy match via `Skeleton.FindJointByName`); unresolved bones are id -1 and drop out of the retarget.</summary>
    public HumanoidProfile(Skeleton skeleton, IReadOnlyDictionary<HumanoidBone, string> boneNames)
    {
        _boneToJoint = new int[BoneCount];
        // -1 marks a role that was not found on this skeleton.
        for (int i = 0; i < BoneCount; i++) _boneToJoint[i] = -1;
        foreach (var kv in boneNames)
        {
            // The substring fallback returns the first joint whose name contains the text, so a
            // short name can bind an unintended joint when no exact match exists.
            int j = skeleton.FindJointByName(kv.Value);
            if (j >= 0)
            {
                _boneToJoint[(int)kv.Key] = j;
                // If two roles resolve to the same joint, the reverse map keeps whichever role the
                // dictionary enumerates last.
                _jointToBone[j] = kv.Key;
            }
        }
    }

    /// <summary>Bone → matching joint index on this skeleton, -1 if unresolved.</summary>
    public int JointFor(HumanoidBone bone) => _boneToJoint[(int)bone];

    /// <summary>Joint → bone role, or null if that joint isn't part of this humanoid mapping (toes, fingers, etc.).</summary>
    public HumanoidBone? BoneForJoint(int joint) => _jointToBone.TryGetValue(joint, out var b) ? b : (HumanoidBone?)null;
}

/// <summary>
/// Clip-channel → profile-channel retarget: re-targets `clip` (every channel
/// bound to a joint on the SOURCE skeleton) onto a skeleton whose joints
/// carry different indices/names but the same SEMANTIC roles — Mixamo's
/// `mixamorig:Hips` ↔ another rig's `root`/`pelvis_joint`. Walks the clip's
/// channels by joint, asks the source profile for the source-bone role, then
/// asks the target profile for the joint to bind on the new channel — bones the target profile
/// dropped fall through, bones with no source match leave the target rest pose unchanged.
/// Quaternion tracks port straight across (the rotation reads identically on any
/// skeleton sharing a rest-pose orientation); other tracks port only in Full mode
/// (by default just the hips) — the target's clip can fail to match the source's
/// bone lengths, so callers that care should pass a `translationScale`.
/// </summary>
public static class ClipRetargeter
{
    /// <summary>Default per-bone retarget mode: ROOT translation + every rotation only — faithful to the source clip minus the spine/limb translation samples, which would squash a clip authored on one rig when retargeted onto a target with a different spine length.</summary>
    public static RetargetMode DefaultMode(HumanoidBone bone)
        => bone == HumanoidBone.Hips ? RetargetMode.Full : RetargetMode.RotationOnly;

    /// <summary>Re-target `clip` onto `target`, returning a brand-new `AnimationClip`. Channels whose source bone the target profile dropped are skipped; channels whose source joint resolved to no bone (auxiliary joints, jaw bones, etc.) are also skipped. The resulting clip is named `&lt;clip name&gt;_retargeted`.</summary>
    public static AnimationClip Retarget(
        AnimationClip clip,
        HumanoidProfile source,
        HumanoidProfile target,
        Func<HumanoidBone, RetargetMode>? modeFor = null,
        float translationScale = 1f)
    {
        modeFor ??= DefaultMode;
        // Loop is carried over. Channels are added only for roles that both profiles resolve.
        var result = new AnimationClip(clip.Name + "_retargeted") { Loop = clip.Loop };
        foreach (var ch in clip.Channels)
        {
            HumanoidBone? bone = source.BoneForJoint(ch.JointIndex);
            // Joints with no humanoid role, such as fingers, toes and extras, are dropped.
            if (bone is not { } b) continue;
            int targetJoint = target.JointFor(b);
            if (targetJoint < 0) continue;

            // Mode is read per role but consulted only for non-rotation channels; rotation
            // channels are copied in every mode.
            var mode = modeFor(b);
            // Rotation always retargets at face value; other tracks only when FULL mode is on.
            if (ch.Quat is not null)
                result.AddChannel(new AnimationChannel(targetJoint, ch.Quat));
            else if (mode == RetargetMode.Full)
            {
                // translationScale rescales ALL translation samples (the "scale the clip to the target's
                // proportions" knob — useful when the target's stride length differs from the source's).
                // LIMITATION: the scale is uniform, so lateral and vertical motion are scaled too.
                var outVec = ch.Vec;
                // Only translation paths are scaled; other vector paths in Full mode are copied
                // unchanged. Example: a scale of 0.8 turns (0, 1, 2) into (0, 0.8, 1.6).
                if (ch.Path == AnimationPath.Translation && translationScale != 1f)
                {
                    var scaled = new Vector3[outVec.Values.Length];
                    for (int i = 0; i < scaled.Length; i++) scaled[i] = outVec.Values[i] * translationScale;
                    // Times are cloned so that the new track does not share the source's times
                    // array.
                    outVec = new Vector3Track((float[])outVec.Times.Clone(), scaled, outVec.Mode);
                }
                result.AddChannel(new AnimationChannel(targetJoint, outVec, ch.Path));
            }
        }
        return result;
    }
}
