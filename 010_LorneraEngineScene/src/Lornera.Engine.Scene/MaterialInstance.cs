using System;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// A cheap per-entity override over a shared <see cref="StandardMaterial"/>.
/// It carries NO textures, shaders, or facts of its own — everything delegates to the shared
/// base except the uniform values it overrides. <see cref="PackUniform"/> therefore composes
/// final uniform bytes through <see cref="StandardMaterial.PackUniform"/> (single authority for
/// the uniform layout) with each override falling back to the base when null.
/// </summary>
public sealed class MaterialInstance
{
    /// <summary>
    /// Overrides are resolved against Base at pack time, so a change to the base reaches every
    /// instance that does not override that field.
    /// </summary>
    public StandardMaterial Base { get; }

    public MaterialInstance(StandardMaterial baseMaterial)
    {
        // A null base is rejected; the base is fixed for the instance's lifetime.
        Base = baseMaterial ?? throw new ArgumentNullException(nameof(baseMaterial));
    }

    /// <summary>Per-instance overrides; null = use the shared base.</summary>
    public Color? BaseColor { get; set; }
    /// <summary>Per-instance tint override. Null = base.</summary>
    public Color? TintColor { get; set; }
    /// <summary>
    /// Emissive, Metallic and Roughness follow the same null-means-base rule. Alpha cutoff and
    /// flags have no override and always come from Base.
    /// </summary>
    public Vector3? Emissive { get; set; }
    public float? Metallic { get; set; }
    public float? Roughness { get; set; }

    /// <summary>Cull mode — always the shared base's.</summary>
    public CullMode Cull => Base.Cull;

    /// <summary>Blend state — always the shared base's.</summary>
    public BlendState Blend => Base.Blend;

    /// <summary>Shared textures — never per-instance (a second texture = a different material).</summary>
    public TextureId BaseColorTexture => Base.BaseColorTexture;
    /// <summary>Shared textures — never per-instance (a second texture = a different material).</summary>
    public TextureId MetallicRoughnessTexture => Base.MetallicRoughnessTexture;
    /// <summary>Shared textures — never per-instance (a second texture = a different material).</summary>
    public TextureId NormalTexture => Base.NormalTexture;
    /// <summary>Shared textures — never per-instance (a second texture = a different material).</summary>
    public TextureId EmissiveTexture => Base.EmissiveTexture;
    /// <summary>Shared sampler — never per-instance.</summary>
    public SamplerId Sampler => Base.Sampler;

    /// <summary>Pack the uniform bytes: the overridden fields, else the shared base's.</summary>
    public void PackUniform(Span<byte> dst) => StandardMaterial.PackUniform(dst,
        BaseColor ?? Base.BaseColor,
        Emissive ?? Base.Emissive,
        Metallic ?? Base.Metallic,
        Roughness ?? Base.Roughness,
        Base.AlphaCutoff,
        Base.ComputeFlags(),
        TintColor ?? Base.TintColor);

    /// <summary>64 uniform bytes for this instance (the override-resolved buffer).</summary>
    public byte[] ToUniformBytes()
    {
        // A new array is allocated on every call, so callers may keep it. For repeated packing,
        // calling PackUniform on a reused span avoids the allocation.
        byte[] b = new byte[64];
        PackUniform(b);
        return b;
    }

    /// <summary>Quickest two-line override: a tinted variant of a shared base.</summary>
    public static MaterialInstance Tinted(StandardMaterial baseMaterial, Color tint) =>
        new(baseMaterial) { TintColor = tint };
}
