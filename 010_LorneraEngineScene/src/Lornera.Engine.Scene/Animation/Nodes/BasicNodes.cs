using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>Playback: samples an AnimationClip at its current time, advancing by dt × Speed each tick. Leaf node — the foundation.</summary>
public sealed class ClipNode : IPoseNode
{
    readonly AnimationClip _clip;
    readonly Pose _bind;          // rest-pose default for joints the clip doesn't animate
    public float Time;             // current sample position (seconds)
    public float Speed = 1f;       // playback rate; negative plays backwards

    public ClipNode(AnimationClip clip, Pose bindPose)
    {
        _clip = clip ?? throw new ArgumentNullException(nameof(clip));
        _bind = bindPose ?? throw new ArgumentNullException(nameof(bindPose));
    }

    public AnimationClip Clip => _clip;

    /// <summary>Advance the clip time and sample the clip over the bind pose into the output pose.</summary>
    public void Evaluate(Pose output, float dt)
    {
        // Time is never wrapped here. It grows by dt × Speed every tick and goes negative with a
        // negative Speed.
        Time += dt * Speed;
        // The bind pose is copied first so that Sample overwrites only animated joints; swapping
        // the order would wipe the sample.
        output.CopyFrom(_bind);
        _clip.Sample(Time, output);
    }
}

/// <summary>
/// 1D param blend: lerps between the two bracketing children of an ascending-sorted
/// sample set — e.g. locomotion speed 0 (idle), 1 (walk), 2 (jog), 3 (sprint).
/// Parameter clamps to [first, last]; exactly at a sample you get that sample,
/// between samples a per-joint slerp.
/// </summary>
public sealed class Blend1DNode : IPoseNode
{
    readonly float[] _positions;
    readonly IPoseNode[] _children;
    readonly Pose _a, _b;
    public float Parameter;

    /// <summary>(Position, Child) samples; sorted ascending by Position.</summary>
    public Blend1DNode(int jointCount, (float Position, IPoseNode Child)[] samples)
    {
        if (samples == null || samples.Length == 0)
            throw new ArgumentException("Blend1D needs ≥1 sample.", nameof(samples));
        // Sorting a clone leaves the caller's array order intact. Samples with equal positions end
        // up in unspecified order.
        var sorted = (ValueTuple<float, IPoseNode>[])samples.Clone();
        Array.Sort(sorted, (x, y) => x.Item1.CompareTo(y.Item1));
        _positions = new float[sorted.Length];
        _children = new IPoseNode[sorted.Length];
        for (int i = 0; i < sorted.Length; i++) { _positions[i] = sorted[i].Item1; _children[i] = sorted[i].Item2; }
        _a = new Pose(jointCount);
        _b = new Pose(jointCount);
    }

    /// <summary>Evaluate this node into the output pose for the current frame, blending its inputs by their weights.</summary>
    public void Evaluate(Pose output, float dt)
    {
        int n = _children.Length;
        // A single sample, or a parameter at or below the first position, uses child 0 alone.
        if (n == 1 || Parameter <= _positions[0])
        {
            _children[0].Evaluate(output, dt);
            return;
        }
        if (Parameter >= _positions[n - 1])
        {
            _children[n - 1].Evaluate(output, dt);
            return;
        }

        // Bracket index i where positions[i] <= p <= positions[i+1].
        int i0 = 0;
        while (i0 < n - 1 && Parameter > _positions[i0 + 1]) i0++;
        // Example: positions 0, 1, 2, 3 and Parameter 1.5 give i0 = 1 and t = 0.5.
        float range = _positions[i0 + 1] - _positions[i0];
        // Equal neighbouring positions give a zero range, so t falls back to 0 instead of dividing
        // by zero.
        float t = range > 0f ? (Parameter - _positions[i0]) / range : 0f;

        // Only the two bracketing children are evaluated this tick, so the other children's clocks
        // do not advance.
        _children[i0].Evaluate(_a, dt);
        _children[i0 + 1].Evaluate(_b, dt);
        output.BlendFrom(_a, _b, t);
    }
}

/// <summary>
/// 2D param blend over a rectangular grid of samples — e.g. X-axis = lean angle,
/// Y-axis = speed; bilinearly interpolate between the four bracketing child poses.
/// Parameter clamps to the grid bounds. Positions per axis are explicit, so they
/// may be non-uniform (e.g. exponential speed steps).
/// </summary>
public sealed class Blend2DNode : IPoseNode
{
    readonly float[] _xs, _ys;       // ascending positions per axis (column = X, row = Y)
    readonly IPoseNode[,] _grid;     // [row, col] = [yIndex, xIndex]
    readonly Pose _scratch;
    readonly IPoseNode[] _nodes = new IPoseNode[4];
    readonly float[] _weights = new float[4];
    public Vector2 Parameter;

    /// <summary>Build from per-axis position arrays AND a grid of child nodes laid out [Y row, X col].</summary>
    public Blend2DNode(int jointCount, float[] xPositions, float[] yPositions, IPoseNode[,] grid)
    {
        _xs = xPositions ?? throw new ArgumentNullException(nameof(xPositions));
        _ys = yPositions ?? throw new ArgumentNullException(nameof(yPositions));
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
        if (_xs.Length == 0 || _ys.Length == 0)
            throw new ArgumentException("Blend2D needs ≥1 position per axis.");
        // The grid is indexed [y, x], so dimension 0 is checked against yPositions.
        if (grid.GetLength(0) != _ys.Length || grid.GetLength(1) != _xs.Length)
            throw new ArgumentException("Blend2D grid dimensions must be [yPositions.Length, xPositions.Length].");
        // Strictly ascending positions keep every bracket range positive.
        RequireAscending(_xs, "xPositions");
        RequireAscending(_ys, "yPositions");
        _scratch = new Pose(jointCount);
    }

    /// <summary>Evaluate: bilinearly combine the four grid corners around `Parameter`, deduping shared corners into a single 4-pose accumulation.</summary>
    public void Evaluate(Pose output, float dt)
    {
        // At or beyond an edge, Bracket returns i0 == i1 with t = 0, so two corners name the same
        // child and Accumulate merges them.
        Bracket(_xs, Parameter.X, out int ix0, out int ix1, out float tx);
        Bracket(_ys, Parameter.Y, out int iy0, out int iy1, out float ty);

        // 4 bilinear weights, one per corner — combined INTO `output` progressively
        // by slerping (we can't accumulate whole poses directly; BlendFrom takes one t).
        int count = 0;
        // Example: tx = 0.25 and ty = 0.5 give weights 0.375, 0.125, 0.375 and 0.125, which always
        // sum to 1.
        Accumulate(ref count, _grid[iy0, ix0], (1f - tx) * (1f - ty));
        Accumulate(ref count, _grid[iy0, ix1], tx * (1f - ty));
        Accumulate(ref count, _grid[iy1, ix0], (1f - tx) * ty);
        Accumulate(ref count, _grid[iy1, ix1], tx * ty);

        // Cumulative weighted blend: first child seeds, subsequent children slerp in at (Wi / Wtotal).
        float totalSoFar = 0f;
        for (int k = 0; k < count; k++)
        {
            // Zero-weight corners are skipped entirely, so their child is not evaluated this tick.
            if (_weights[k] <= 0f) continue;
            _nodes[k].Evaluate(_scratch, dt);
            if (totalSoFar <= 0f)
            {
                output.CopyFrom(_scratch);
                totalSoFar = _weights[k];
            }
            else
            {
                // Blending weight w in at w / (total + w) keeps a running weighted average. For
                // example, weights 0.5, 0.3 and 0.2 blend in at 0.375 and then 0.2. This is exact
                // for translation and scale. BlendFrom reads each joint before writing it, so
                // output can serve as its own source.
                output.BlendFrom(output, _scratch, _weights[k] / (totalSoFar + _weights[k]));
                totalSoFar += _weights[k];
            }
        }
        if (totalSoFar <= 0f) output.CopyFrom(_scratch);
    }

    void Accumulate(ref int count, IPoseNode node, float weight)
    {
        for (int i = 0; i < count; i++)
            if (ReferenceEquals(_nodes[i], node)) { _weights[i] += weight; return; }
        _nodes[count] = node;
        _weights[count] = weight;
        count++;
    }

    static void Bracket(float[] positions, float value, out int i0, out int i1, out float t)
    {
        int n = positions.Length;
        if (n == 1 || value <= positions[0]) { i0 = i1 = 0; t = 0f; return; }
        if (value >= positions[n - 1]) { i0 = i1 = n - 1; t = 0f; return; }

        int i = 0;
        while (i < n - 1 && value > positions[i + 1]) i++;
        float range = positions[i + 1] - positions[i];
        i0 = i;
        i1 = i + 1;
        t = range > 0f ? (value - positions[i]) / range : 0f;
    }

    static void RequireAscending(float[] a, string name)
    {
        for (int i = 1; i < a.Length; i++)
            if (a[i] <= a[i - 1])
                throw new ArgumentException($"{name} must be strictly ascending.", name);
    }
}

/// <summary>
/// Additive layer blend: computes a delta-pose from (Additive - Reference) and bakes
/// it on top of Base, scaled by `Weight`. The canonical use is a full-body breathing
/// or gesture overlay drawn on top of locomotion without displacing it — the
/// additive counterpart to LayeredBlendNode's masked blend.
/// </summary>
public sealed class AdditiveNode : IPoseNode
{
    readonly IPoseNode _base;
    readonly IPoseNode _additive;
    readonly Pose _basePose;
    readonly Pose _addPose;
    readonly Pose _deltaScratch;

    /// <summary>Reference pose the additive is computed relative to — usually the same clip at t=0. When null, the additive is used directly as the delta; when provided, (Additive - Reference) is what actually lays on top of the base.</summary>
    public Pose? Reference;
    public float Weight = 1f;

    /// <summary>Build a new instance.</summary>
    public AdditiveNode(int jointCount, IPoseNode baseNode, IPoseNode additiveNode)
    {
        _base = baseNode ?? throw new ArgumentNullException(nameof(baseNode));
        _additive = additiveNode ?? throw new ArgumentNullException(nameof(additiveNode));
        _basePose = new Pose(jointCount);
        _addPose = new Pose(jointCount);
        _deltaScratch = new Pose(jointCount);
    }

    /// <summary>Evaluate this node into the output pose for the current frame, blending its inputs by their weights.</summary>
    public void Evaluate(Pose output, float dt)
    {
        _base.Evaluate(_basePose, dt);
        _additive.Evaluate(_addPose, dt);

        // Without Reference the additive pose itself is the delta, so any joint it should not
        // affect must be identity: zero translation, unit rotation and unit scale.
        Pose? apply = _addPose;
        if (Reference != null)
        {
            // The delta is recomputed every tick, and Reference must hold at least jointCount
            // joints.
            _deltaScratch.DeltaFrom(_addPose, Reference);
            apply = _deltaScratch;
        }

        // A Weight of 0 leaves the base unchanged; values above 1 exaggerate the delta.
        output.AddFrom(_basePose, apply, Weight);
    }
}

/// <summary>
/// Layered blend: full-body base with a bone-mask-limited overlay on top —
/// overlay joints per their mask weight, base joints elsewhere. Canonical
/// example: full-body sprint legs + a jab on the upper-body mask, each driven
/// independently upstream.
/// </summary>
public sealed class LayeredBlendNode : IPoseNode
{
    readonly IPoseNode _base;
    readonly IPoseNode _overlay;
    readonly BoneMask _mask;
    readonly Pose _basePose;
    readonly Pose _overlayPose;

    /// <summary>Overall blend weight, multiplied PER-JOINT against the mask's weights — 1 = full overlay within its mask, 0 = full base.</summary>
    public float Weight = 1f;

    /// <summary>Build a new instance.</summary>
    public LayeredBlendNode(int jointCount, IPoseNode baseNode, IPoseNode overlayNode, BoneMask mask)
    {
        _base = baseNode ?? throw new ArgumentNullException(nameof(baseNode));
        _overlay = overlayNode ?? throw new ArgumentNullException(nameof(overlayNode));
        _mask = mask ?? throw new ArgumentNullException(nameof(mask));
        _basePose = new Pose(jointCount);
        _overlayPose = new Pose(jointCount);
    }

    /// <summary>Evaluate this node into the output pose for the current frame, blending its inputs by their weights.</summary>
    public void Evaluate(Pose output, float dt)
    {
        // Both children are evaluated every tick even when Weight is 0, so the overlay keeps
        // advancing.
        _base.Evaluate(_basePose, dt);
        _overlay.Evaluate(_overlayPose, dt);
        // If the mask is shorter than the pose, the remaining joints take the full overlay.
        output.BlendMaskedFrom(_basePose, _overlayPose, Weight, _mask.Weights);
    }
}
