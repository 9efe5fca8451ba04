using Lornera.Engine.Graphics;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// Thin shader reference plus render state: setting a material property is just
/// setting a field, with no builder.
/// </summary>
public sealed class Material
{
    public ShaderId Shader { get; set; }

    // Tint color; White is the identity modulate and the default.
    public Color Tint { get; set; } = Color.White;

    /// <summary>
    /// Optional explicit named pipeline. <see cref="PipelineId.None"/> by default.
    /// </summary>
    public PipelineId Pipeline { get; set; } = PipelineId.None;

    /// <summary>
    /// DepthTest and DepthWrite both default to false, so a new material has no depth testing until
    /// one is set.
    /// </summary>
    public bool DepthTest { get; set; }
    public bool DepthWrite { get; set; }
    public CullMode Cull { get; set; }
    /// <summary>
    /// The default is opaque; Sprite replaces it with alpha blending.
    /// </summary>
    public BlendState Blend { get; set; } = BlendState.Opaque;
    public TextureId MainTexture { get; set; }
    public SamplerId Sampler { get; set; }

    /// <summary>
    /// Sprite material: alpha blending, no culling, no depth test, named <c>"Sprite"</c>.
    /// </summary>
    public static Material Sprite(ShaderId shader, TextureId texture, SamplerId sampler) => new()
    {
        Shader = shader,
        MainTexture = texture,
        Sampler = sampler,
        Blend = BlendState.AlphaBlend,
        Cull = CullMode.None,
        DepthTest = false,
        Name = "Sprite",
    };

    /// <summary>
    /// The initializer runs at construction, before any object initializer, so Sprite's "Sprite"
    /// name overrides this default.
    /// </summary>
    public string Name { get; set; } = "Material";
}
