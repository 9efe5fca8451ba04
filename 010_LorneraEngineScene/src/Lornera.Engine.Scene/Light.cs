using System;
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// Scene-graph light. Stores only light state; its transform comes from its
/// <see cref="Node"/>, so a parented light tracks its parent's transform.
/// </summary>
public sealed class Light
{
    /// <summary>
    /// Each light owns its own node, created without a mutation guard; the default inner cone
    /// (PI/6) is narrower than the outer cone (PI/4).
    /// </summary>
    public GraphNode Node { get; } = new GraphNode { Name = "Light" };
    public LightType Type { get; set; }
    public Color Color { get; set; } = Color.White;
    public float Intensity { get; set; } = 1f;
    public float Range { get; set; } = 10f;
    /// <summary>Spot inner-cone angle in radians.</summary>
    public float SpotInnerAngleRadians { get; set; } = MathF.PI / 6f;
    /// <summary>Spot outer-cone angle in radians.</summary>
    public float SpotAngleRadians { get; set; } = MathF.PI / 4f;
    public bool CastsShadows { get; set; }
}
