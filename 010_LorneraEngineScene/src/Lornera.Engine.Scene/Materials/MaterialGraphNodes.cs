using System.Numerics;

namespace Lornera.Engine.Scene.Materials;

/// <summary>
/// A material as a node graph: one optional node per PBR output. Unset outputs take
/// <see cref="PbrParams.Default"/>. Metallic and roughness read the node's X lane, emissive its XYZ.
/// </summary>
public sealed class MaterialGraph
{
    public MaterialNode? BaseColor { get; set; }
    public MaterialNode? Metallic { get; set; }
    public MaterialNode? Roughness { get; set; }
    public MaterialNode? Emissive { get; set; }

    /// <summary>CPU evaluation of the graph at one sample — the reference the generated shader code must match.</summary>
    public PbrParams Evaluate(in MaterialSample sample)
    {
        var p = PbrParams.Default;
        if (BaseColor != null) p.BaseColor = BaseColor.Evaluate(in sample);
        if (Metallic != null) p.Metallic = Metallic.Evaluate(in sample).X;
        if (Roughness != null) p.Roughness = Roughness.Evaluate(in sample).X;
        if (Emissive != null)
        {
            Vector4 e = Emissive.Evaluate(in sample);
            p.Emissive = new Vector3(e.X, e.Y, e.Z);
        }
        return p;
    }
}

internal enum BinOp
{
    Mul,
    Add,
}

/// <summary>Two-colour checkerboard over UV: <c>scale</c> cells per UV unit, colour A on even cells.</summary>
internal sealed class CheckerNode : MaterialNode
{
    private readonly float _scale;
    private readonly Vector4 _a;
    private readonly Vector4 _b;

    public CheckerNode(float scale, Vector4 a, Vector4 b)
    {
        _scale = scale;
        _a = a;
        _b = b;
    }

    public override Vector4 Evaluate(in MaterialSample s)
    {
        int parity = ((int)MathF.Floor(s.Uv.X * _scale) + (int)MathF.Floor(s.Uv.Y * _scale)) & 1;
        return parity == 0 ? _a : _b;
    }

    internal override string EmitWgsl(string[] inputs) =>
        $"mix({V4(_a)}, {V4(_b)}, vec4<f32>(f32((i32(floor(uv.x * {F(_scale)})) + i32(floor(uv.y * {F(_scale)}))) & 1)))";

    internal override string EmitGlsl(string[] inputs) =>
        $"mix({V4G(_a)}, {V4G(_b)}, vec4(float((int(floor(uv.x * {F(_scale)})) + int(floor(uv.y * {F(_scale)}))) & 1)))";
}
