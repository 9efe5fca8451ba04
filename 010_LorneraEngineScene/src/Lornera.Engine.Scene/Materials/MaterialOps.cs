/*
 * Blends two material nodes by a third node's X value, both when evaluating on the CPU and when
 * emitting WGSL or GLSL.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Lornera.Engine.Scene.Materials;

internal sealed class LerpNode : MaterialNode
{
    MaterialNode first, second, factor;
    public LerpNode(MaterialNode a, MaterialNode b, MaterialNode t) { first = a; second = b; factor = t; }
    /// <summary>
    /// Only the factor's X channel is used, so t = 0.25 gives 75% of first plus 25% of second in
    /// every channel.
    /// </summary>
    public override Vector4 Evaluate(in MaterialSample s)
    { var a = first.Evaluate(in s); var b = second.Evaluate(in s); float t = factor.Evaluate(in s).X; return Vector4.Lerp(a, b, t); }
    internal override IReadOnlyList<MaterialNode> Inputs => new[] { first, second, factor };
    /// <summary>
    /// The inputs follow the order of Inputs, so index 2 is the factor; its x is widened to four
    /// channels to match Evaluate.
    /// </summary>
    internal override string EmitWgsl(string[] inputs) => $"mix({inputs[0]}, {inputs[1]}, vec4<f32>({inputs[2]}.x))";
    internal override string EmitGlsl(string[] inputs) => $"mix({inputs[0]}, {inputs[1]}, vec4({inputs[2]}.x))";
}
