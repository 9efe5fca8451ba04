/*
 * Builds the editor inspector rows for each built-in gameplay component type by chaining builder
 * calls onto the object returned by reg.For<T>(). Each row pairs a label with a getter and usually
 * a setter lambda on the component. Rows can also take numeric arguments, a trailing Tip, and a
 * Section call that opens a named group for the rows after it. Register keeps no state of its own;
 * all it does is hand these descriptions to the registry it is given.
 */
using System.IO;
using System.Numerics;
using Lornera.Engine.Audio;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Physics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Editor;

/// <summary>Registers editor widgets for the engine's gameplay components.</summary>
public static class BuiltinComponents
{
    /// <summary>
    /// Each statement starts from reg.For&lt;T&gt;() for one component type and is independent of
    /// the others. Rows are added in the order they are chained, and a Tip call follows the row it
    /// describes.
    /// </summary>
    public static void Register(EditorComponentRegistry reg)
    {
        // These rows pass ref-returning accessors such as c => ref c.Position instead of a getter
        // and setter pair, so the widget reads and writes the field through the returned
        // reference. Scale passes an extra 0f after its 0.02f that Position and Rotation do not.
        reg.For<TransformComponent>()
            .Vec3("Position", c => ref c.Position, 0.1f)
            .Vec3("Rotation", c => ref c.Rotation, 0.5f).Tip("Euler angles, degrees")
            .Vec3("Scale", c => ref c.Scale, 0.02f, 0f);

        // Only a getter, c => c.Value, is passed here, unlike almost every other row in this
        // method, which also supplies a setter lambda.
        reg.For<NameComponent>().String("Name", c => c.Value);

        // The rows fall into three sections: Advanced, Sky and Fog. The Shadows toggle comes after
        // the Fog rows with no new Section call. Probe Resolution is edited as a float slider
        // whose setter truncates with (int)v, stepping by 64 between 64 and 1024. The TAA Blend
        // slider's range arguments end at 0.99 rather than 1.
        reg.For<RenderSettingsComponent>()
            .Section("Advanced", false)
            .FloatSlider("Ray Decay", c => c.GodRaysDecay, (c, v) => c.GodRaysDecay = v, 0.7f, 1f, 0.01f).Tip("Ray falloff per sample (lower = shorter rays)")
            .FloatSlider("God Rays", c => c.GodRaysWeight, (c, v) => c.GodRaysWeight = v, 0f, 4f, 0.05f).Tip("Crepuscular ray radiance; 0 disables")
            .FloatSlider("Ray Threshold", c => c.GodRaysThreshold, (c, v) => c.GodRaysThreshold = v, 0f, 3f, 0.05f).Tip("Scene luminance that feeds the rays; raise to take bloom highlights only")
            .Bool("TAA", c => c.Taa, (c, v) => c.Taa = v)
            .FloatSlider("TAA Blend", c => c.TaaHistoryWeight, (c, v) => c.TaaHistoryWeight = v, 0f, 0.99f, 0.01f).Tip("Higher = more history (smoother, more ghosting)")
            .FloatSlider("GI Probe", c => c.ReflectionProbe, (c, v) => c.ReflectionProbe = v, 0f, 2f, 0.05f).Tip("Sky ambient + IBL reflections strength")
            .FloatSlider("Probe Resolution", c => c.ReflectionProbeResolution, (c, v) => c.ReflectionProbeResolution = (int)v, 64f, 1024f, 64f).Tip("IBL cubemap resolution (higher = sharper, more VRAM); picked up on the next probe bake")
            .Section("Sky", false)
            .Bool("Show Sky", c => c.Sky, (c, v) => c.Sky = v)
            .Color("Zenith", c => c.SkyTop, (c, v) => c.SkyTop = v)
            .Color("Horizon", c => c.SkyHorizon, (c, v) => c.SkyHorizon = v)
            .Color("Ground", c => c.SkyGround, (c, v) => c.SkyGround = v)
            .Section("Fog", false)
            .Bool("Show Fog", c => c.Fog, (c, v) => c.Fog = v)
            .Color("Fog Color", c => c.FogColor, (c, v) => c.FogColor = v)
            .FloatSlider("Density", c => c.FogDensity, (c, v) => c.FogDensity = v, 0f, 0.2f, 0.005f)
            .Bool("Shadows", c => c.Shadows, (c, v) => c.Shadows = v);

        // Playing lives on the component itself, while every other row reaches through c.Config.
        // Each FloatRange row (Lifetime, Speed, Size) binds a minimum and a maximum field as one
        // widget with two getter and setter pairs. Spin is the only row here whose lower bound is
        // negative, allowing -720 to 720 degrees per second.
        reg.For<ParticleEmitterComponent>()
            .Bool("Playing", c => c.Playing, (c, v) => c.Playing = v)
            .Int("Max Particles", c => c.Config.MaxParticles, (c, v) => c.Config.MaxParticles = v, 1, 100000)
            .Section("Emission", false)
            .FloatSlider("Rate", c => c.Config.EmissionRate, (c, v) => c.Config.EmissionRate = v, 0f, 5000f)
            .Bool("Looping", c => c.Config.Looping, (c, v) => c.Config.Looping = v)
            .Float("Duration", c => c.Config.Duration, (c, v) => c.Config.Duration = v, 0.1f)
                .Tip("Seconds; <= 0 = continuous")
            .Int("Burst", c => c.Config.Burst, (c, v) => c.Config.Burst = v, 0, 5000)
            .Section("Particle")
            .FloatRange("Lifetime", c => c.Config.LifetimeMin, (c, v) => c.Config.LifetimeMin = v,
                c => c.Config.LifetimeMax, (c, v) => c.Config.LifetimeMax = v, 0.05f)
            .Section("Shape", false)
            .Enum<ParticleEmitShape>("Shape", c => c.Config.Shape, (c, v) => c.Config.Shape = v)
            .Float("Radius", c => c.Config.ShapeRadius, (c, v) => c.Config.ShapeRadius = v, 0.01f,
                0f, 100f, 0.05f)
            .FloatSlider("Cone Angle", c => c.Config.ConeAngle, (c, v) => c.Config.ConeAngle = v,
                0f, 90f, 0.5f).Tip("Cone spread half-angle (degrees)")
            .Vec3("Box Extents", c => c.Config.BoxExtents, (c, v) => c.Config.BoxExtents = v, 0.05f, 0f)
            .Section("Velocity", false)
            .Vec3("Direction", c => c.Config.Direction, (c, v) => c.Config.Direction = v, 0.02f).Tip("Emit direction (auto-normalized)")
            .FloatRange("Speed", c => c.Config.SpeedMin, (c, v) => c.Config.SpeedMin = v,
                c => c.Config.SpeedMax, (c, v) => c.Config.SpeedMax = v, 0.1f)
            .FloatSlider("Spread", c => c.Config.Spread, (c, v) => c.Config.Spread = v, 0f, 1f, 0.02f)
                .Tip("0 = all along Direction, 1 = random sphere")
            .Section("Forces", false)
            .Vec3("Gravity", c => c.Config.Gravity, (c, v) => c.Config.Gravity = v, 0.05f)
            .FloatSlider("Drag", c => c.Config.Drag, (c, v) => c.Config.Drag = v, 0f, 10f, 0.05f)
                .Tip("Linear velocity damping")
            .Section("Appearance")
            .FloatRange("Size", c => c.Config.StartSizeMin, (c, v) => c.Config.StartSizeMin = v,
                c => c.Config.StartSizeMax, (c, v) => c.Config.StartSizeMax = v, 0.01f, 0f, 100f, 0.01f)
            .Float("End Size x", c => c.Config.EndSizeMultiplier, (c, v) => c.Config.EndSizeMultiplier = v,
                0.05f, 0f, 10f, 0.02f)
            .Color("Start Color", c => c.Config.StartColor, (c, v) => c.Config.StartColor = v)
            .Color("End Color", c => c.Config.EndColor, (c, v) => c.Config.EndColor = v)
            .Float("Intensity", c => c.Config.Intensity, (c, v) => c.Config.Intensity = v, 0.05f,
                0f, 100f, 0.05f)
            .Float("Spin", c => c.Config.AngularVelocity, (c, v) => c.Config.AngularVelocity = v,
                2f, -720f, 720f).Tip("Billboard spin, deg/s")
            .Enum<ParticleBlendMode>("Blend", c => c.Config.Blend, (c, v) => c.Config.Blend = v);

        // The Model row passes AssetType.Model, tying the picker to model assets. The clip is
        // entered as a free-form string name, and Time is a float given bounds 0 to 60.
        reg.For<SkinnedMeshRendererComponent>()
            .Asset("Model", c => c.ModelAsset, (c, v) => c.ModelAsset = v, AssetType.Model)
            .String("Clip", c => c.Clip, (c, v) => c.Clip = v)
            .Float("Time", c => c.Time, (c, v) => c.Time = v, 0.01f, 0f, 60f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Width and Height are never assigned directly; both go through Resize, passing the
        // current value of the other dimension. For example, setting Width to 10 on an 8 by 6 map
        // calls Resize(10, 6). Both are integers from 1 to 64.
        reg.For<TileMapComponent>()
            .Int("Width", c => c.Width, (c, v) => c.Resize(v, c.Height), 1, 64)
            .Int("Height", c => c.Height, (c, v) => c.Resize(c.Width, v), 1, 64)
            .Float("Tile Size", c => c.TileSize, (c, v) => c.TileSize = v, 0.1f, 0.1f, 20f)
            .Float("Wall Height", c => c.WallHeight, (c, v) => c.WallHeight = v, 0.1f, 0.1f, 10f)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // A folder exposes only its colour.
        reg.For<FolderComponent>().Color("Color", c => c.Color, (c, v) => c.Color = v);
        // Axis is a free Vec3 with no step or bounds. Degrees/s moves in steps of 5 between 0 and
        // 720.
        reg.For<SpinComponent>().Vec3("Axis", c => c.Axis, (c, v) => c.Axis = v).Float("Degrees/s", c => c.SpeedDegrees, (c, v) => c.SpeedDegrees = v, 5f, 0f, 720f);
        // Amplitude and Frequency are separate float rows, each with its own step and 0-based
        // bounds.
        reg.For<BobComponent>().Float("Amplitude", c => c.Amplitude, (c, v) => c.Amplitude = v, 0.05f, 0f, 1000f).Float("Frequency", c => c.Frequency, (c, v) => c.Frequency = v, 0.1f, 0f, 60f);
        // Velocity is the only row, passed with no numeric arguments.
        reg.For<MoveComponent>().Vec3("Velocity", c => c.Velocity, (c, v) => c.Velocity = v);
        // Center uses the same bare Vec3 form as Spin's Axis, and Degrees/s repeats Spin's 5-step,
        // 0 to 720 setup.
        reg.For<OrbitComponent>().Vec3("Center", c => c.Center, (c, v) => c.Center = v).Float("Degrees/s", c => c.SpeedDegrees, (c, v) => c.SpeedDegrees = v, 5f, 0f, 720f);
        // The outer row reads the whole c.Settings value. The nested Float rows take PulseSettings
        // by ref, so each changes that value in place, and the outer setter then writes the whole
        // struct back to c.Settings.
        reg.For<PulseComponent>().Struct("Pulse", c => c.Settings, (c, v) => c.Settings = v,
            s => s.Float("Min", x => x.Min, (ref PulseSettings v, float n) => v.Min = n, 0f, 4f, 0.05f).Tip("Scale at the trough")
                .Float("Max", x => x.Max, (ref PulseSettings v, float n) => v.Max = n, 0f, 4f, 0.05f).Tip("Scale at the crest")
                .Float("Speed", x => x.Speed, (ref PulseSettings v, float n) => v.Speed = n, 0f, 10f, 0.05f).Tip("Cycles per second"));
        // Loop and Play on Start are two separate toggles chained on one line. The Bake toggle's
        // tip describes output files, but the setter here only stores the flag.
        reg.For<MusicPlayerComponent>()
            .Asset("Song", c => c.SongAsset, (c, v) => c.SongAsset = v, AssetType.Audio)
            .Float("Volume", c => c.Volume, (c, v) => c.Volume = v, 0.01f, 0f, 1f)
            .Bool("Loop", c => c.Loop, (c, v) => c.Loop = v).Bool("Play on Start", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v)
            .Bool("Bake (Stream Muse)", c => c.Bake, (c, v) => c.Bake = v).Tip("Epsilon-stream the .muse best-effort lossless + batched PCM ANS entropy; .bak keeps the raw source, .bakmks the sample table");
        // Pitch has a lower bound of 0.1 rather than 0, so the row cannot set it to zero. Volume
        // is bounded 0 to 1. Loop, Spatial and Play on Start are three toggles chained on one
        // line.
        reg.For<AudioSourceComponent>()
            .Asset("Clip", c => c.ClipAsset, (c, v) => c.ClipAsset = v, AssetType.Audio)
            .Float("Volume", c => c.Volume, (c, v) => c.Volume = v, 0.01f, 0f, 1f)
            .Float("Pitch", c => c.Pitch, (c, v) => c.Pitch = v, 0.01f, 0.1f, 4f)
            .Float("Doppler", c => c.DopplerLevel, (c, v) => c.DopplerLevel = v, 0.05f, 0f, 5f).Tip("Pitch bend from relative approach speed at the listener; 0 = off")
            .Bool("Loop", c => c.Loop, (c, v) => c.Loop = v).Bool("Spatial", c => c.Spatial, (c, v) => c.Spatial = v).Bool("Play on Start", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v);
        // The listener exposes a single float, DopplerFactor, in steps of 0.05 between 0 and 5.
        reg.For<AudioListenerComponent>()
            .Float("Doppler", c => c.DopplerFactor, (c, v) => c.DopplerFactor = v, 0.05f, 0f, 5f).Tip("Global multiplier on every source's Doppler term");
        // Capacity is an integer from 1 to 1000.
        reg.For<InventoryComponent>()
            .Int("Capacity", c => c.Capacity, (c, v) => c.Capacity = v, 1, 1000);
        // Max and Current share the same 0 to 100000 bounds and a step of 1. Neither setter reads
        // the other field.
        reg.For<ResourceComponent>()
            .Float("Max", c => c.Max, (c, v) => c.Max = v, 1f, 0f, 100000f)
            .Float("Current", c => c.Current, (c, v) => c.Current = v, 1f, 0f, 100000f)
            .Float("Regen/s", c => c.RegenPerSecond, (c, v) => c.RegenPerSecond = v, 0.1f, 0f, 1000f).Tip("Passive recover; accrues fractionally (health packs, radiation damage). On Health: depletion drains Vitality, battery full refills it.");
        // The getter casts BaseXp to int for the Int widget, so any fractional part is dropped on
        // display. Per the tooltip formula, a Base XP of 100 with Growth 1.5 at level 2 gives 100
        // × 1.5² = 225.
        reg.For<ProgressionComponent>()
            .Int("Level", c => c.Level, (c, v) => c.Level = v, 1, 1000)
            .Int("Base XP", c => (int)c.BaseXp, (c, v) => c.BaseXp = v, 10, 1000000)
            .FloatSlider("Growth", c => c.Growth, (c, v) => c.Growth = v, 1f, 3f, 0.01f).Tip("XP needed for next level = base x growth^level");

        // Mouth Open Bone allows -1 as its lower bound, which the tip treats as "none"; valid bone
        // indices go up to 1024. Amplitude Gain is a float from 0 to 20.
        reg.For<MorphWeightDriver>()
            .Bool("Viseme From Audio", c => c.VisemeFromAudio, (c, v) => c.VisemeFromAudio = v)
            .Int("Mouth Open Bone", c => c.MouthOpenIndex, (c, v) => c.MouthOpenIndex = v, -1, 1024)
                .Tip("Skeleton BONE index of a 'mouth open' override (-1 = none). Use viseme_mouth_open.morph: one 0..1 curve over a bone moving its bound skin loses nothing of that max-error bound.")
            .Float("Amplitude Gain", c => c.AmplitudeGain, (c, v) => c.AmplitudeGain = v, 0.1f, 0f, 20f)
                .Tip("Overshoots jaw participation at full loudness without changing thresholds (0.2 = quarter jaw).");

        // The sequence is picked from assets of type Dialogue. Subtitle Y moves in steps of 5
        // between 0 and 600.
        reg.For<DialoguePlayerComponent>()
            .Asset("Dialogue Sequence", c => c.DialogueAsset, (c, v) => c.DialogueAsset = v, AssetType.Dialogue)
            .Bool("Play on Start", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v)
            .Float("Subtitle Y", c => c.SubtitleY, (c, v) => c.SubtitleY = v, 5f, 0f, 600f);

        // Camera Target uses an Entity row, the only one in this method that binds a reference to
        // another entity rather than a value or an asset.
        reg.For<CinematicSequenceComponent>()
            .Asset("Sequence", c => c.SequenceAsset, (c, v) => c.SequenceAsset = v, AssetType.Sequence)
            .Bool("Play on Start", c => c.PlayOnStart, (c, v) => c.PlayOnStart = v)
            .Bool("Loop", c => c.Loop, (c, v) => c.Loop = v)
            .Float("Speed", c => c.Speed, (c, v) => c.Speed = v, 0.05f, 0f, 10f)
            .Entity("Camera Target", c => c.CameraTarget, (c, v) => c.CameraTarget = v);

        // Terrain (procedural fBm heightmap + instanced grass) and sea level.
        reg.For<TerrainComponent>()
            .Float("Size (metres)", c => c.Size, (c, v) => c.Size = v, 1f, 16f, 16384f)
            .Int("Resolution", c => c.Resolution, (c, v) => c.Resolution = v, 32, 16, 1024)
                .Tip("Vertices per side")
            .Float("Height scale", c => c.HeightScale, (c, v) => c.HeightScale = v, 0.5f, 0f, 4096f)
            .Int("Seed", c => c.Seed, (c, v) => c.Seed = v)
            .Int("Octaves", c => c.Octaves, (c, v) => c.Octaves = v, 1, 1, 8)
            .Asset("Heightmap", c => c.HeightmapAsset, (c, v) => c.HeightmapAsset = v, AssetType.Image)
            .Tip("Image asset (.conimg) used as the terrain height, replacing the procedural noise. Images import as a raw conimg, and that raw asset is the editable, streamable one end to end. An asset never wins silently: a decode failure is a warning, and if the path/asset matches a mesh, that is surfaced here too. A .pages.conimg asset (baked with streaming) is far too large to decode at runtime, so it is rejected with a message. The asset bakes into the heightfield at startup: reimport rebuilds it.")
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .FloatSlider("Roughness", c => c.Roughness, (c, v) => c.Roughness = v, -2f, 2f, 0.02f)
                .Tip("Adds a fixed per-area height bias: low = flat plain, high = mountains")
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // As with Terrain's Resolution and Octaves, the three-number Int form puts an extra
        // leading value (1500 here) before the range pair used by two-number Int rows. Density
        // therefore spans 1 to 100000.
        reg.For<GrassComponent>()
            .Float("Area", c => c.Area, (c, v) => c.Area = v, 1f, 4f, 8192f)
            .Int("Density", c => c.Density, (c, v) => c.Density = v, 1500, 1, 100000)
            .Float("Blade height", c => c.BladeHeight, (c, v) => c.BladeHeight = v, 0.1f, 0.05f, 10f)
            .Int("Seed", c => c.Seed, (c, v) => c.Seed = v)
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Size has a lower bound of 16 and a step of 10. Wave speed is a slider, whereas Wave
        // amplitude is a plain float row.
        reg.For<WaterComponent>()
            .Float("Size (metres)", c => c.Size, (c, v) => c.Size = v, 10f, 16f, 100000f).Tip("Edge length of the square sea plane; centred on this entity")
            .Float("Wave amplitude", c => c.WaveAmplitude, (c, v) => c.WaveAmplitude = v, 0.05f, 0f, 20f).Tip("Depth of the sine ripple on the surface")
            .FloatSlider("Wave speed", c => c.WaveSpeed, (c, v) => c.WaveSpeed = v, 0f, 10f, 0.1f).Tip("Speed scale of the sine ripple (0 = static)")
            .Color("Color", c => c.Color, (c, v) => c.Color = v)
            .Bool("Visible", c => c.Visible, (c, v) => c.Visible = v);

        // Wind (and an optional skybox cubemap override).
        reg.For<EnvironmentComponent>()
            .Section("Wind")
            .Vec3("Direction", c => c.WindDirection, (c, v) => c.WindDirection = v)
            .FloatSlider("Strength", c => c.WindStrength, (c, v) => c.WindStrength = v, 0f, 5f, 0.05f)
            .Section("Skybox", false)
            .Bool("Convert image to 6 sides", c => c.SkyCubemap, (c, v) => c.SkyCubemap = v).Tip("If Image names an equirectangular image (for example a texdb PNG), tick this to convert it into a 6-face cubemap on the fly");
    }
}
