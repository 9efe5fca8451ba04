/*
 * Defines the material node model. MaterialSample carries uv and time into Evaluate, PbrParams
 * holds the surface outputs, and each MaterialNode subclass yields a CPU Vector4 plus WGSL and
 * GLSL expression text. Nodes are built through the static factories and composed by reference, so
 * one node may feed several others. Emitters receive already-generated expressions for their
 * Inputs in the same order. F formats every float literal so the shader text parses regardless of
 * the host culture.
 */
using System.Numerics;
using System.Globalization;
using System.Collections.Generic;
using System;

namespace Lornera.Engine.Scene.Materials;

/// <summary>
/// The input a material node is evaluated at: texture coordinates and time.
/// </summary>
public readonly struct MaterialSample
{
    public readonly Vector2 Uv;
    public readonly float Time;

    public MaterialSample(Vector2 uv, float time = 0f)
    {
        Uv = uv;
        Time = time;
    }
}

/// <summary>
/// PBR surface parameters. <see cref="Default"/> is a white, non-metallic surface with roughness 0.5 and
/// no emission.
/// </summary>
public struct PbrParams
{
    public Vector4 BaseColor;
    public float Metallic;
    public float Roughness;
    public Vector3 Emissive;

    public static PbrParams Default => new()
    {
        BaseColor = Vector4.One,
        Metallic = 0f,
        Roughness = 0.5f,
        Emissive = Vector3.Zero,
    };
}

/// <summary>A node in the material graph: a CPU evaluator plus WGSL and GLSL expression emitters.</summary>
public abstract class MaterialNode
{
    /// <summary>
    /// Called per sample; BinaryNode re-evaluates both children on every call, so shared subgraphs
    /// are computed again on the CPU path.
    /// </summary>
    public abstract Vector4 Evaluate(in MaterialSample s);

    /// <summary>
    /// inputs holds the expressions produced for Inputs, index for index; leaf nodes ignore it.
    /// </summary>
    internal abstract string EmitWgsl(string[] inputs);

    internal abstract string EmitGlsl(string[] inputs);

    /// <summary>The nodes this one reads; used by the GLSL emitter to memoise shared subgraphs.</summary>
    internal virtual IReadOnlyList<MaterialNode> Inputs => Array.Empty<MaterialNode>();

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, and the format forces at least one
    /// decimal place: F(3f) gives "3.0" and F(0.25f) gives "0.25", both valid float literals.
    /// </summary>
    internal static string F(float v) => v.ToString("0.0################", CultureInfo.InvariantCulture);

    internal static string V4(Vector4 c) => $"vec4<f32>({F(c.X)}, {F(c.Y)}, {F(c.Z)}, {F(c.W)})";

    internal static string V4G(Vector4 c) => $"vec4({F(c.X)}, {F(c.Y)}, {F(c.Z)}, {F(c.W)})";

    /// <summary>
    /// Multiply and Add build nodes that combine the four lanes component-wise.
    /// </summary>
    public static MaterialNode Color(Vector4 c) => new ConstColorNode(c);

    public static MaterialNode Scalar(float v) => new ConstScalarNode(v);

    public static MaterialNode Uv() => new UvNode();

    public static MaterialNode Multiply(MaterialNode a, MaterialNode b) => new BinaryNode(a, b, BinOp.Mul);

    public static MaterialNode Add(MaterialNode a, MaterialNode b) => new BinaryNode(a, b, BinOp.Add);

    public static MaterialNode Lerp(MaterialNode a, MaterialNode b, MaterialNode t) => new LerpNode(a, b, t);

    public static MaterialNode Checker(float scale, Vector4 a, Vector4 b) => new CheckerNode(scale, a, b);
}

internal sealed class ConstColorNode : MaterialNode
{
    private readonly Vector4 _c;

    public ConstColorNode(Vector4 c) => _c = c;

    public override Vector4 Evaluate(in MaterialSample s) => _c;

    internal override string EmitWgsl(string[] inputs) => V4(_c);

    internal override string EmitGlsl(string[] inputs) => V4G(_c);
}

internal sealed class ConstScalarNode : MaterialNode
{
    private float _value;
    private readonly Vector4 _v;

    public ConstScalarNode(float v)
    {
        _value = v;
        // The value is splatted to all four lanes so a scalar combines with colours lane by lane.
        _v = new Vector4(_value, _value, _value, _value);
    }

    public override Vector4 Evaluate(in MaterialSample s) => _v;

    internal override string EmitWgsl(string[] inputs) => "vec4<f32>(" + F(_value) + ")";

    /// <summary>
    /// A single-argument vec4 constructor in GLSL fills all four components, matching the CPU
    /// splat.
    /// </summary>
    internal override string EmitGlsl(string[] inputs) => "vec4(" + F(_value) + ")";
}

internal sealed class UvNode : MaterialNode
{
    /// <summary>
    /// z = 0 and w = 1, so the uv node can be used directly as an opaque colour.
    /// </summary>
    public override Vector4 Evaluate(in MaterialSample s) => new Vector4(s.Uv.X, s.Uv.Y, 0f, 1f);

    internal override string EmitWgsl(string[] inputs) => "vec4<f32>(uv.x, uv.y, 0.0, 1.0)";

    internal override string EmitGlsl(string[] inputs) => "vec4(uv.x, uv.y, 0.0, 1.0)";
}

internal sealed class BinaryNode : MaterialNode
{
    private MaterialNode _left;
    private MaterialNode _right;
    private BinOp _op;

    public BinaryNode(MaterialNode a, MaterialNode b, BinOp op)
    {
        _left = a;
        _right = b;
        _op = op;
    }

    public override Vector4 Evaluate(in MaterialSample s)
    {
        Vector4 a = _left.Evaluate(in s);
        Vector4 b = _right.Evaluate(in s);
        // Component-wise; any op other than Mul is treated as addition.
        return _op == BinOp.Mul ? a * b : a + b;
    }

    /// <summary>
    /// The order left, right fixes inputs[0] and inputs[1] in the emitters below; a new array is
    /// built on each access.
    /// </summary>
    internal override IReadOnlyList<MaterialNode> Inputs => new[] { _left, _right };

    internal override string EmitWgsl(string[] inputs) => $"({inputs[0]} {(_op == BinOp.Mul ? "*" : "+")} {inputs[1]})";

    internal override string EmitGlsl(string[] inputs) => $"({inputs[0]} {(_op == BinOp.Mul ? "*" : "+")} {inputs[1]})";
}
