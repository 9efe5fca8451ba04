namespace Lornera.Engine.Scene.Animation;

/// <summary>
/// A pose modifier that runs AFTER the animation graph has produced a pose, and
/// edits it before it reaches the GPU — IK, look-at, retargeting, any procedural
/// extra. Lets procedural behaviours (foot-plant, look-at, aim) compose on top of
/// graph-evaluated output without being baked into the graph itself. Because a
/// modifier can read global transforms, implementations compute a FRESH global pass
/// inside `Apply` (`Skeleton.ComputeGlobalTransforms`) rather than trusting stale
/// caller state. Order them: a stack evaluates them in the order added (resolve
/// children before a parent that aims at them — put look-at last).
/// </summary>
public interface ISkeletonModifier
{
    /// <summary>Mutate `pose` in place. You may recompute `skeleton.ComputeGlobalTransforms` internally if you need model-space info.</summary>
    void Apply(Pose pose, Skeleton skeleton);
}

/// <summary>
/// An ordered list of `ISkeletonModifier`s applied in order over one pose —
/// the post-`IPoseNode` correction passes run per frame before
/// `Skeleton.ComputeSkinningMatrices` reads the pose. So IK/look-at stay
/// correctly sequenced against the graph's poses.
/// </summary>
public sealed class SkeletonModifierStack : ISkeletonModifier
{
    /// <summary>
    /// Modifiers exposes this list itself, so later Add calls show up through it.
    /// </summary>
    readonly List<ISkeletonModifier> _modifiers = new();

    /// <summary>Add a modifier to run AFTER the last one — so the last one added resolves last (and sees every earlier edit, looking at the corrected pose). Returns self for chaining.</summary>
    public SkeletonModifierStack Add(ISkeletonModifier modifier)
    {
        // Null is rejected on insert, so Apply can call every entry unchecked.
        _modifiers.Add(modifier ?? throw new ArgumentNullException(nameof(modifier)));
        // Returning this allows Add(a).Add(b). The stack is itself a modifier, so stacks can nest.
        return this;
    }

    /// <summary>Current list of modifiers in execution order.</summary>
    public IReadOnlyList<ISkeletonModifier> Modifiers => _modifiers;

    /// <summary>Apply every modifier in order to the same pose.</summary>
    public void Apply(Pose pose, Skeleton skeleton)
    {
        // Each modifier sees the pose as the previous one left it. An empty stack leaves the pose
        // untouched.
        for (int i = 0; i < _modifiers.Count; i++)
            _modifiers[i].Apply(pose, skeleton);
    }
}
