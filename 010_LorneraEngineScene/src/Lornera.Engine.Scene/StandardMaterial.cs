using System.Buffers.Binary;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;

namespace Lornera.Engine.Scene;

/// <summary>
/// Metallic-roughness PBR material (glTF model): factors, optional maps and render state. The single
/// authority for the 64-byte uniform the clustered PBR shader reads as <c>Material</c>.
/// </summary>
public sealed class StandardMaterial
{
    /// <summary>Flag bits packed into the uniform (the shader tests 4 and 8).</summary>
    public const uint FlagBaseColorTexture = 1, FlagMetallicRoughnessTexture = 2, FlagNormalTexture = 4, FlagAlphaMask = 8;
    public const int UniformSize = 64;

    private BlendState? _blend;

    public string Name { get; set; } = "Material";
    public Color BaseColor { get; set; } = Color.White;
    /// <summary>Multiplier on base colour and alpha (team colours, hit flashes).</summary>
    public Color TintColor { get; set; } = Color.White;
    public Vector3 Emissive { get; set; }
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 0.5f;
    public AlphaMode AlphaMode { get; set; }
    public float AlphaCutoff { get; set; } = 0.5f;
    public bool DoubleSided { get; set; }
    public TextureId BaseColorTexture { get; set; }
    public TextureId MetallicRoughnessTexture { get; set; }
    public TextureId NormalTexture { get; set; }
    public TextureId EmissiveTexture { get; set; }
    public SamplerId Sampler { get; set; }

    public CullMode Cull => DoubleSided ? CullMode.None : CullMode.Back;

    /// <summary>Alpha blending for <see cref="AlphaMode.Blend"/>, else opaque, unless set explicitly (e.g. additive).</summary>
    public BlendState Blend
    {
        get => _blend ?? (AlphaMode == AlphaMode.Blend ? BlendState.AlphaBlend : BlendState.Opaque);
        set => _blend = value;
    }

    public static StandardMaterial Default() => new() { Name = "Default" };

    /// <summary>A copy sharing every texture and setting, with another tint.</summary>
    public StandardMaterial CloneWithTint(Color tint)
    {
        var clone = (StandardMaterial)MemberwiseClone();
        clone.TintColor = tint;
        return clone;
    }

    public uint ComputeFlags()
    {
        uint flags = 0;
        if (BaseColorTexture.IsValid) flags |= FlagBaseColorTexture;
        if (MetallicRoughnessTexture.IsValid) flags |= FlagMetallicRoughnessTexture;
        if (NormalTexture.IsValid) flags |= FlagNormalTexture;
        if (AlphaMode == AlphaMode.Mask) flags |= FlagAlphaMask;
        return flags;
    }

    public void PackUniform(Span<byte> dst) =>
        PackUniform(dst, BaseColor, Emissive, Metallic, Roughness, AlphaCutoff, ComputeFlags(), TintColor);

    /// <summary>std140 <c>Material</c>: baseColor, (emissive, metallic), (roughness, alphaCutoff, bitcast flags, 0), tint.</summary>
    public static void PackUniform(Span<byte> dst, Color baseColor, Vector3 emissive, float metallic, float roughness,
        float alphaCutoff, uint flags, Color tint)
    {
        if (dst.Length < UniformSize) throw new ArgumentException($"Material uniform needs {UniformSize} bytes.", nameof(dst));
        dst[..UniformSize].Clear();
        Span<float> f = stackalloc float[16]
        {
            baseColor.R, baseColor.G, baseColor.B, baseColor.A,
            emissive.X, emissive.Y, emissive.Z, metallic,
            roughness, alphaCutoff, BitConverter.UInt32BitsToSingle(flags), 0f,
            tint.R, tint.G, tint.B, tint.A,
        };
        for (int i = 0; i < 16; i++)
            BinaryPrimitives.WriteSingleLittleEndian(dst[(i * 4)..], f[i]);
    }
}
