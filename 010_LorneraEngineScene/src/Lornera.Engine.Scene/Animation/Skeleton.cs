using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// A skeleton: a flat joint array in TOPOLOGICAL ORDER (parent index &lt; child index,
/// root first) so "global = local × parent-global" is one forward pass with no
/// recursion. Names are opaque — retargeting/IK key off them, never a
/// hardcoded index.
/// </summary>
public sealed class Skeleton
{
    public readonly Joint[] Joints;

    public int JointCount => Joints.Length;

    public Skeleton(Joint[] joints)
    {
        Joints = joints;
        // parent must precede child — the single invariant every pass relies on.
        for (int i = 0; i < joints.Length; i++)
            if (joints[i].Parent >= i)
                throw new ArgumentException($"Joint {i} parent {joints[i].Parent} must precede it (topological order).");
    }

    /// <summary>Find a joint index by exact name (case-insensitive) first, then a substring match. Matches Mixamo's `mixamorig:LeftUpLeg` etc. for a partial name like `"LeftUpLeg"`.</summary>
    public int FindJointByName(string name)
    {
        // Null or empty names return -1 rather than substring-matching every joint.
        if (string.IsNullOrEmpty(name)) return -1;
        for (int i = 0; i < Joints.Length; i++)
            if (string.Equals(Joints[i].Name, name, StringComparison.OrdinalIgnoreCase)) return i;
        for (int i = 0; i < Joints.Length; i++)
        {
            string n = Joints[i].Name;
            // Joints with null names are skipped in the substring pass, and the first containing
            // match wins.
            if (n is not null && n.Contains(name, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>Identity pose = every joint at its rest local transform. The blend graph's starting accumulator (so nodes with nothing to contribute this frame leave their joints at bind, not at zero).</summary>
    public Pose CreateBindPose()
    {
        var pose = new Pose(Joints.Length);
        // Only LocalBind is read, so InverseBind plays no part in the bind pose.
        for (int i = 0; i < Joints.Length; i++) pose.Joints[i] = Joints[i].LocalBind;
        return pose;
    }

    /// <summary>Forward-kinematics pass: fills `outGlobals` with each joint's model-space matrix given the sampled pose. One pass, no recursion (relies on topological order).</summary>
    public void ComputeGlobalTransforms(Pose pose, Matrix4x4[] outGlobals)
    {
        for (int i = 0; i < Joints.Length; i++)
        {
            Matrix4x4 local = pose.Joints[i].ToMatrix();
            int p = Joints[i].Parent;
            // Under the row-vector convention this is local × parent global. outGlobals[p] is
            // already filled because p < i. outGlobals must hold at least JointCount matrices.
            outGlobals[i] = p < 0 ? local : local * outGlobals[p];
        }
    }

    /// <summary>Full skinning build: fills `outPalette` with each joint's InverseBind × Global — the matrix the vertex shader multiplies a vertex by to warp it to the posed skeleton. `scratchGlobals` is optional; when null the function allocates.</summary>
    public void ComputeSkinningMatrices(Pose pose, Matrix4x4[] outPalette, Matrix4x4[]? scratchGlobals = null)
    {
        // Passing scratchGlobals avoids allocating a matrix array on every call; it must hold at
        // least JointCount entries.
        var globals = scratchGlobals ?? new Matrix4x4[Joints.Length];
        ComputeGlobalTransforms(pose, globals);
        for (int i = 0; i < Joints.Length; i++)
            outPalette[i] = Joints[i].InverseBind * globals[i];
    }

    /// <summary>Recompute every joint's InverseBind from the current bind pose — useful after retargeting rebuilds the joint set or once a model's been normalised to a different scale/orientation.</summary>
    public void RecomputeInverseBinds()
    {
        var globals = new Matrix4x4[Joints.Length];
        var bind = CreateBindPose();
        ComputeGlobalTransforms(bind, globals);
        for (int i = 0; i < Joints.Length; i++)
            Matrix4x4.Invert(globals[i], out Joints[i].InverseBind);
    }
}

/// <summary>Per-joint LOCAL transform (relative to parent). SoA-friendly struct so a pose array iterates cache-tight.</summary>
public struct JointPose
{
    public Vector3 Translation;
    public Quaternion Rotation;
    public Vector3 Scale;

    /// <summary>Identity transform (zero translation, unit rotation/scale) — overlay contribution = no change.</summary>
    public static JointPose Identity => new JointPose { Translation = Vector3.Zero, Rotation = Quaternion.Identity, Scale = Vector3.One };

    /// <summary>Compose local TRS: M = S * R * T (row-vector convention).</summary>
    public readonly Matrix4x4 ToMatrix()
        => Matrix4x4.CreateScale(Scale) * Matrix4x4.CreateFromQuaternion(Rotation) * Matrix4x4.CreateTranslation(Translation);

    /// <summary>Blend between two posed transforms by t in [0,1] — slerp for rotation, lerp for translation/scale (the canonical TRS blend).</summary>
    public static JointPose Blend(in JointPose a, in JointPose b, float t)
        => new JointPose
        {
            Translation = Vector3.Lerp(a.Translation, b.Translation, t),
            Rotation = Quaternion.Normalize(Quaternion.Slerp(a.Rotation, b.Rotation, t)),
            Scale = Vector3.Lerp(a.Scale, b.Scale, t),
        };

    /// <summary>Apply an ADDITIVE pose delta on top of a base transform, scaled by weight. Delta must be Identity for joints the overlay doesn't touch.</summary>
    public static JointPose Additive(in JointPose baseP, in JointPose delta, float weight)
        => new JointPose
        {
            Translation = baseP.Translation + delta.Translation * weight,
            // Quaternion delta composed on top: base_rot * Slerp(Identity, delta_rot, weight) — the standard
            // partial-rotation additive recipe.
            Rotation = Quaternion.Normalize(baseP.Rotation * Quaternion.Slerp(Quaternion.Identity, delta.Rotation, weight)),
            // Scales compose as multipliers: source_scale * Lerp(Identity, delta_scale, weight).
            Scale = baseP.Scale * Vector3.Lerp(Vector3.One, delta.Scale, weight),
        };

    /// <summary>
    /// Compute the delta from `reference` to `source` for additive composition:
    /// translation subtracts, scale divides; rotation = `Conjugate(reference) * source`
    /// (quaternion multiplication reads right-to-left: rotate source's frame by
    /// reference's inverse).
    /// </summary>
    public static JointPose Delta(in JointPose source, in JointPose reference)
        => new JointPose
        {
            Translation = source.Translation - reference.Translation,
            Rotation = Quaternion.Normalize(Quaternion.Conjugate(reference.Rotation) * source.Rotation),
            Scale = new Vector3(
                reference.Scale.X != 0f ? source.Scale.X / reference.Scale.X : 1f,
                reference.Scale.Y != 0f ? source.Scale.Y / reference.Scale.Y : 1f,
                reference.Scale.Z != 0f ? source.Scale.Z / reference.Scale.Z : 1f),
        };
}

/// <summary>A skeleton pose — one JointPose per joint, the per-frame working set every node sample / blend writes into.</summary>
public sealed class Pose
{
    public readonly JointPose[] Joints;

    /// <summary>
    /// A new pose holds all-zero structs, with zero rotation and zero scale rather than identity,
    /// so callers must fill it before reading.
    /// </summary>
    public Pose(int jointCount) => Joints = new JointPose[jointCount];

    /// <summary>Overwrite every joint with `other`'s.</summary>
    public void CopyFrom(Pose other) => Array.Copy(other.Joints, Joints, Joints.Length);

    /// <summary>Per-joint lerp/slerp from `a` toward `b` by `t`, written into this pose.</summary>
    public void BlendFrom(Pose a, Pose b, float t)
    {
        // Each joint is read before it is written, so this pose may also be a or b.
        for (int i = 0; i < Joints.Length; i++) Joints[i] = JointPose.Blend(a.Joints[i], b.Joints[i], t);
    }

    /// <summary>Additive blend: bake the OVERLAY (with reference subtracted) on top of BASE weighted by `weight`.</summary>
    public void AddFrom(Pose baseP, Pose additive, float weight)
    {
        // Example: base scale 2, delta scale 1.5 and weight 0.5 give 2 × 1.25 = 2.5. At weight 1,
        // the delta from DeltaFrom(source, base) reproduces source, since base × Conjugate(base) ×
        // source = source.
        for (int i = 0; i < Joints.Length; i++) Joints[i] = JointPose.Additive(baseP.Joints[i], additive.Joints[i], weight);
    }

    /// <summary>Per-joint delta of `source` relative to `reference`, for additive layers.</summary>
    public void DeltaFrom(Pose source, Pose reference)
    {
        // Zero reference scale components yield a ratio of 1 instead of dividing by zero.
        for (int i = 0; i < Joints.Length; i++) Joints[i] = JointPose.Delta(source.Joints[i], reference.Joints[i]);
    }

    /// <summary>Masked blend. For each joint, the output is `a.lerp(b, t * weights[joint])` — so a joint with weight 1 takes the overlay at full `t`, a joint with weight 0 stays on the base regardless of `t`, and a 0.5 weight gets half of `t`; joints beyond the weights span take weight 1. Used by `LayeredBlendNode` to layer (e.g.) an upper-body attack overlay over a full-body locomotion base.</summary>
    public void BlendMaskedFrom(Pose a, Pose b, float t, ReadOnlySpan<float> jointWeights)
    {
        for (int i = 0; i < Joints.Length; i++)
        {
            // Example: t = 0.8 on a joint weighted 0.5 blends at 0.4.
            float weight = i < jointWeights.Length ? jointWeights[i] : 1f;
            Joints[i] = JointPose.Blend(a.Joints[i], b.Joints[i], t * weight);
        }
    }
}
