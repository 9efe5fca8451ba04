using System.Numerics;

namespace Lornera.Engine.Scene.Animation;

/// <summary>One morph target = the shape's per-vertex deltas vs the BASE mesh. PositionDeltas (and optional NormalDeltas) are the target minus base — a target with zero deltas is a no-op.</summary>
public sealed class MorphTarget
{
    public readonly Vector3[] PositionDeltas;        // target[i] - base[i], indexed by vertex
    public readonly Vector3[]? NormalDeltas;          // optional, same vertex layout

    public MorphTarget(Vector3[] positionDeltas, Vector3[]? normalDeltas = null)
    {
        PositionDeltas = positionDeltas ?? throw new ArgumentNullException(nameof(positionDeltas));
        NormalDeltas = normalDeltas;
    }
}

/// <summary>
/// Morph-target (blendshape) set over one mesh: a BASE position/normal stream + N
/// MorphTargets + a per-target weight. Apply() composes the final vertex stream —
/// base + Σ(weight × deltas) — and writes it into the supplied buffer. Caller
/// re-uploads the buffer; this is the CPU-side core of facial expressions.
/// </summary>
public sealed class MorphTargetSet
{
    public readonly Vector3[] BasePositions;
    public readonly Vector3[]? BaseNormals;
    public readonly MorphTarget[] Targets;
    public readonly float[] Weights;

    public MorphTargetSet(Vector3[] basePositions, MorphTarget[] targets, Vector3[]? baseNormals = null)
    {
        BasePositions = basePositions ?? throw new ArgumentNullException(nameof(basePositions));
        Targets = targets ?? throw new ArgumentNullException(nameof(targets));
        BaseNormals = baseNormals;
        Weights = new float[targets.Length];
    }

    /// <summary>Vertex count for this set.</summary>
    public int VertexCount => BasePositions.Length;

    /// <summary>Compose `base + Σ(weight * delta)` for positions (and normals if both target-set AND destination are present) into the caller's buffers.</summary>
    public void Apply(Vector3[] outPositions, Vector3[]? outNormals = null)
    {
        int n = BasePositions.Length;
        // outPositions, and outNormals when used, must hold at least VertexCount entries. The base
        // is copied first, so repeated Apply calls never accumulate.
        Array.Copy(BasePositions, outPositions, n);
        bool normals = outNormals != null && BaseNormals != null;
        // When either normal stream is missing, outNormals is left untouched.
        if (normals) Array.Copy(BaseNormals!, outNormals!, n);

        for (int t = 0; t < Targets.Length; t++)
        {
            float w = Weights[t];
            // Only weights of exactly zero are skipped; negative weights subtract their deltas.
            if (w == 0f) continue;
            var target = Targets[t];
            // Each target's delta arrays must cover VertexCount vertices. A target without
            // NormalDeltas still moves positions.
            for (int i = 0; i < n; i++)
                outPositions[i] += target.PositionDeltas[i] * w;
            if (normals && target.NormalDeltas is { } nd)
                for (int i = 0; i < n; i++)
                    outNormals![i] += nd[i] * w;
        }
    }
}
