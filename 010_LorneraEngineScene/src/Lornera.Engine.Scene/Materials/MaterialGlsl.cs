/*
 * Generate writes the struct, opens the function, then lowers the four graph outputs through Emit.
 * Emit walks each node's inputs depth-first and appends one vec4 binding per distinct node object,
 * placed after the bindings it reads. One name dictionary and one counter are shared by all four
 * outputs, so a node reached from several outputs is bound only once. Absent outputs get constants
 * equal to PbrParams.Default.
 */
using System.Text;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Lornera.Engine.Scene.Materials;

/// <summary>
/// Compiles a <see cref="MaterialGraph"/> into GLSL 450: a <c>struct ZenneroMaterial</c> plus a
/// <c>zennero_material(vec2 uv, float time)</c> function that returns it. The graph is acyclic, so node
/// expressions are memoised into let-bindings (one <c>vec4 v_N</c> per node, shared references stay shared)
/// instead of being textually duplicated.
/// </summary>
public static class MaterialGlsl
{
    /// <summary>The struct a material graph compiles to.</summary>
    public const string Struct =
        "struct ZenneroMaterial {\n" +
        "  vec4 baseColor;\n" +
        "  float metallic;\n" +
        "  float roughness;\n" +
        "  vec3 emissive;\n" +
        "};";

    /// <summary>
    /// Example: with BaseColor = Multiply(Uv(), Color(c)), Emit writes v0 for the uv node, v1 for
    /// the colour and v2 = (v0 * v1), giving m.baseColor = v2. If Metallic is null, the output gets
    /// m.metallic = 0.0.
    /// </summary>
    public static string Generate(MaterialGraph graph, string functionName = "zennero_material")
    {
        var sb = new StringBuilder();
        sb.Append(Struct).Append('\n').Append('\n');
        sb.Append("ZenneroMaterial ").Append(functionName).Append("(vec2 uv, float time) {\n");

        // Keyed by object identity, so two separate nodes with equal contents still get separate
        // bindings, while one shared node gets a single binding.
        var names = new Dictionary<MaterialNode, string>(ReferenceComparer.Instance);
        int next = 0;
        string? baseEx = Emit(graph.BaseColor, sb, names, ref next);
        string? metEx = Emit(graph.Metallic, sb, names, ref next);
        string? roughEx = Emit(graph.Roughness, sb, names, ref next);
        string? emisEx = Emit(graph.Emissive, sb, names, ref next);

        sb.Append("  ZenneroMaterial m;\n");
        sb.Append("  m.baseColor = ").Append(baseEx ?? "vec4(1.0, 1.0, 1.0, 1.0)").Append(";\n");
        // Scalar outputs read lane x; scalar constants fill all four lanes, so x holds the value.
        sb.Append("  m.metallic = ").Append(metEx == null ? "0.0" : metEx + ".x").Append(";\n");
        sb.Append("  m.roughness = ").Append(roughEx == null ? "0.5" : roughEx + ".x").Append(";\n");
        sb.Append("  m.emissive = ").Append(emisEx == null ? "vec3(0.0, 0.0, 0.0)" : emisEx + ".xyz").Append(";\n");
        sb.Append("  return m;\n}");
        return sb.ToString();
    }

    private static string? Emit(MaterialNode? node, StringBuilder sb, Dictionary<MaterialNode, string> names, ref int next)
    {
        if (node == null)
        {
            return null;
        }

        if (names.TryGetValue(node, out string? existing))
        {
            return existing;
        }

        var inputs = node.Inputs;
        string[] inputNames = new string[inputs.Count];
        for (int i = 0; i < inputs.Count; i++)
        {
            // Recursing first places every input binding above the line that uses it.
            inputNames[i] = Emit(inputs[i], sb, names, ref next)!;
        }

        // next is passed by ref through the whole recursion, so numbering stays unique across
        // every output in the function.
        string name = "v" + next++;
        names[node] = name;
        sb.Append("  vec4 ").Append(name).Append(" = ").Append(node.EmitGlsl(inputNames)).Append(";\n");
        return name;
    }

    private sealed class ReferenceComparer : IEqualityComparer<MaterialNode>
    {
        public static readonly ReferenceComparer Instance = new();

        public bool Equals(MaterialNode? a, MaterialNode? b) => ReferenceEquals(a, b);
        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores any GetHashCode override, matching the
        /// ReferenceEquals test above.
        /// </summary>
        public int GetHashCode(MaterialNode n) => RuntimeHelpers.GetHashCode(n);
    }
}
