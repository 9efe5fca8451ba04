using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>A view into the world; the active camera with the highest <see cref="Priority"/> renders.</summary>
public sealed class CameraComponent : Component
{
    /// <summary>
    /// FieldOfViewDegrees applies to perspective views and OrthographicSize to orthographic ones.
    /// </summary>
    public ProjectionKind Projection { get; set; } = ProjectionKind.Perspective;
    public float FieldOfViewDegrees { get; set; } = 60f;
    /// <summary>Half the vertical extent of an orthographic view, in world units.</summary>
    public float OrthographicSize { get; set; } = 5f;
    public float NearPlane { get; set; } = 0.1f;
    public float FarPlane { get; set; } = 1000f;
    public int Priority { get; set; }
}

/// <summary>A light at the entity: directional and spot lights shine along the node's -Z axis.</summary>
public sealed class LightComponent : Component
{
    /// <summary>
    /// The spot angles below are in radians, unlike the camera's degrees. Their defaults are a 45°
    /// outer and a 30° inner half-angle.
    /// </summary>
    public LightType Type { get; set; } = LightType.Point;
    public Color Color { get; set; } = Color.White;
    public float Intensity { get; set; } = 1f;
    /// <summary>Reach of point and spot lights in world units.</summary>
    public float Range { get; set; } = 10f;
    /// <summary>Outer half-angle of a spot cone.</summary>
    public float SpotAngleRadians { get; set; } = MathF.PI / 4f;
    /// <summary>Half-angle inside which a spot shines at full strength.</summary>
    public float SpotInnerAngleRadians { get; set; } = MathF.PI / 6f;
}

/// <summary>Draws a built-in primitive, or the model named by <see cref="MeshAsset"/>, at the entity.</summary>
public sealed class MeshRendererComponent : Component
{
    /// <summary>
    /// Ignored when MeshAsset is non-empty, since the model replaces both primitive and material.
    /// </summary>
    public PrimitiveShape Shape { get; set; } = PrimitiveShape.Cube;
    /// <summary>glTF/cooked model asset; when set it replaces the primitive and its material.</summary>
    public string MeshAsset { get; set; } = "";
    public Color Color { get; set; } = Color.White;
    public TextureId BaseColorTexture { get; set; }
    public float Metallic { get; set; }
    public float Roughness { get; set; } = 0.5f;
    public Vector3 Emissive { get; set; }
    public bool Additive { get; set; }
    public bool Transparent { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>Draws a rigged model posed by <see cref="Clip"/> at <see cref="Time"/> seconds.</summary>
public sealed class SkinnedMeshRendererComponent : Component
{
    public string ModelAsset { get; set; } = "";
    /// <summary>Clip name; empty plays the model's first clip.</summary>
    public string Clip { get; set; } = "";
    /// <summary>
    /// Seconds into the clip.
    /// </summary>
    public float Time { get; set; }
    public Color Tint { get; set; } = Color.White;
    public bool Visible { get; set; } = true;
}

/// <summary>Picks one mesh of <see cref="Group"/> by camera distance.</summary>
public sealed class LodGroupComponent : Component
{
    public LodGroup? Group { get; set; }
    /// <summary>Material of every level; null draws the default white material.</summary>
    public StandardMaterial? Material { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>Keeps the entity on a named joint of a skinned mesh, with an offset.</summary>
public sealed class BoneAttachmentComponent : Component
{
    public SkinnedMeshRendererComponent? Target { get; set; }
    public string JointName { get; set; } = "";
    public Vector3 PositionOffset { get; set; }
    /// <summary>
    /// The default offsets, zero position, identity rotation and unit scale, leave the entity
    /// exactly on the joint.
    /// </summary>
    public Quaternion RotationOffset { get; set; } = Quaternion.Identity;
    public Vector3 Scale { get; set; } = Vector3.One;
}

/// <summary>Morph weights of a face: optionally opens the mouth from a speaking clip's loudness.</summary>
public sealed class MorphWeightDriver : Component
{
    public bool VisemeFromAudio { get; set; }
    /// <summary>Morph-target index used as the "mouth open" viseme.</summary>
    public int MouthOpenIndex { get; set; }
    public float AmplitudeGain { get; set; } = 1f;
}

/// <summary>Frame-wide look: exposure, tone mapping, environment light, fog and post effects.</summary>
public sealed class RenderSettingsComponent : Component
{
    public float Exposure { get; set; } = 1f;
    public TonemapMode Tonemap { get; set; } = TonemapMode.Aces;
    public bool Fxaa { get; set; } = true;
    public bool Bloom { get; set; } = true;
    public float BloomThreshold { get; set; } = 1f;
    public float BloomIntensity { get; set; } = 0.5f;
    public bool Ssao { get; set; }
    public float SsaoRadius { get; set; } = 0.5f;
    public float SsaoIntensity { get; set; } = 1f;
    public float AmbientIntensity { get; set; } = 1f;
    public float Reflections { get; set; } = 1f;
    public float ScreenSpaceReflections { get; set; }
    public float ScreenSpaceReflectionsGloss { get; set; } = 0.3f;
    public bool DepthOfField { get; set; }
    public float DofFocusDistance { get; set; } = 10f;
    public float DofFocusRange { get; set; } = 10f;
    public float DofMaxBlur { get; set; } = 8f;
    public float Contrast { get; set; } = 1f;
    public float Saturation { get; set; } = 1f;
    public float Temperature { get; set; }
    public float Tint { get; set; }
    public float Vignette { get; set; }
    public float ChromaticAberration { get; set; }
    public float FilmGrain { get; set; }
    public float GodRays { get; set; }
    public float GodRaysDensity { get; set; } = 1f;
    public float GodRaysDecay { get; set; } = 0.95f;
    public float GodRaysWeight { get; set; } = 0.5f;
    public float GodRaysThreshold { get; set; } = 0.8f;
    public bool Taa { get; set; }
    public float TaaHistoryWeight { get; set; } = 0.9f;
    public float ReflectionProbe { get; set; }
    public float ReflectionProbeResolution { get; set; } = 128f;
    public bool Sky { get; set; } = true;
    public Color SkyTop { get; set; } = new(0.45f, 0.55f, 0.7f);
    public Color SkyHorizon { get; set; } = new(0.7f, 0.75f, 0.8f);
    public Color SkyGround { get; set; } = new(0.22f, 0.2f, 0.18f);
    public bool Fog { get; set; }
    public Color FogColor { get; set; } = new(0.6f, 0.65f, 0.7f);
    public float FogDensity { get; set; } = 0.01f;
    public bool Shadows { get; set; } = true;

    /// <summary>Hands the settings the renderer draws with to <paramref name="renderer"/>.</summary>
    public void ApplyTo(ClusteredForwardRenderer renderer)
    {
        // Throws before any field is written, so a null never leaves a renderer half updated.
        ArgumentNullException.ThrowIfNull(renderer);
        renderer.Exposure = Exposure;
        renderer.Tonemap = Tonemap;
        renderer.AmbientIntensity = AmbientIntensity;
        renderer.Reflections = Reflections;
        // Only RGB is handed over; the colours' alpha is dropped.
        renderer.SkyColor = new Vector3(SkyTop.R, SkyTop.G, SkyTop.B);
        renderer.GroundColor = new Vector3(SkyGround.R, SkyGround.G, SkyGround.B);
        renderer.FogColor = new Vector3(FogColor.R, FogColor.G, FogColor.B);
        // Fog is turned off through a zero density, not a separate flag. FogDensity is kept, so
        // re-enabling Fog restores it.
        renderer.FogDensity = Fog ? FogDensity : 0f;
    }
}

/// <summary>A square heightfield tile: procedural fBm noise, or the heightmap image when one is named.</summary>
public sealed class TerrainComponent : Component
{
    public float Size { get; set; } = 128f;
    /// <summary>Grid vertices per side.</summary>
    public int Resolution { get; set; } = 64;
    public float HeightScale { get; set; } = 16f;
    public int Seed { get; set; }
    public int Octaves { get; set; } = 4;
    /// <summary>
    /// When this is empty, the terrain comes from Seed and Octaves noise instead.
    /// </summary>
    public string HeightmapAsset { get; set; } = "";
    public Color Color { get; set; } = new(0.35f, 0.5f, 0.25f);
    public float Roughness { get; set; } = 0.9f;
    public bool Visible { get; set; } = true;
}

/// <summary>Instanced grass blades scattered over a square area around the entity.</summary>
public sealed class GrassComponent : Component
{
    public float Area { get; set; } = 32f;
    public int Density { get; set; } = 1500;
    public float BladeHeight { get; set; } = 0.6f;
    /// <summary>Local height the blades stand on.</summary>
    public float GroundHeight { get; set; }
    public int Seed { get; set; }
    public Color Color { get; set; } = new(0.3f, 0.6f, 0.2f);
    public bool Visible { get; set; } = true;
}

/// <summary>A transparent square sea plane centred on the entity.</summary>
public sealed class WaterComponent : Component
{
    public float Size { get; set; } = 256f;
    public float WaveAmplitude { get; set; } = 0.2f;
    public float WaveSpeed { get; set; } = 1f;
    public Color Color { get; set; } = new(0.1f, 0.3f, 0.5f, 0.7f);
    public bool Visible { get; set; } = true;
}

/// <summary>World wind and the optional captured sky cubemap.</summary>
public sealed class EnvironmentComponent : Component
{
    public Vector3 WindDirection { get; set; } = Vector3.UnitX;
    public float WindStrength { get; set; } = 1f;
    public bool SkyCubemap { get; set; }
}
