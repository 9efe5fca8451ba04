namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// Per-joint weight (0..1) used by masked blends — `Pose.BlendMaskedFrom` and
/// `LayeredBlendNode` consume one. `SetChain` walks a subtree from a chosen root
/// joint (e.g. "LeftUpLeg" + everything under it = full left leg) so callers can
/// think in body-part terms instead of joint indices.
/// </summary>
public sealed class BoneMask
{
    public readonly float[] Weights;

    /// <summary>Build a new mask with all joints at `fill` (default 0 = nothing blends in; you set bits explicitly with `Set`/`SetChain`).</summary>
    public BoneMask(int jointCount, float fill = 0f)
    {
        Weights = new float[jointCount];
        // A new float array is already all zero, so the fill is skipped for the default.
        if (fill != 0f) Array.Fill(Weights, fill);
    }

    /// <summary>Explicitly set one joint's weight.</summary>
    public void Set(int joint, float weight) => Weights[joint] = weight;

    /// <summary>Set a joint AND every descendant in one go — `SetChain(skeleton, jointIndex("LeftUpLeg"))` gives the full left leg mask. `rootJoint`'s parent isn't set, so the chain reads "from this joint down", suitable for layered body-part masks.</summary>
    public void SetChain(Skeleton skeleton, int rootJoint, float weight = 1f)
    {
        // A joint is in the chain iff it is rootJoint or its parent is already in the chain.
        // Because Skeleton guarantees parent < child (topological order), a single forward
        // pass propagates correctly.
        var inChain = new bool[skeleton.JointCount];
        for (int i = 0; i < skeleton.JointCount; i++)
        {
            int p = skeleton.Joints[i].Parent;
            inChain[i] = i == rootJoint || (p >= 0 && inChain[p]);
            // Only chain joints are written and the rest keep their weight, so successive
            // Set/SetChain calls combine, with the later call winning where they overlap. A
            // rootJoint outside 0..JointCount-1 sets nothing.
            if (inChain[i]) Weights[i] = weight;
        }
    }
}
