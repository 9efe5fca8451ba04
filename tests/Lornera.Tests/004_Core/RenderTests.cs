/*
 * Renders scenes through a headless Application on a NullGraphicsDevice and checks the device's
 * draw and pass counts and the renderer's cache counters. Cases: camera, lights and meshes with
 * culling and a visibility toggle; a frame with no camera; terrain, grass, water, tile maps,
 * particles and 2D lights with their caches. Also covers lowering a particle cap, removing a tile
 * layer, and glTF meshes loaded through a replaceable asset reader.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;
using Lornera.Tests.Assets;

namespace Lornera.Tests.Framework;

public class RenderTests
{
    private sealed class SceneApp : Application
    {
        public Action<World>? Build;
        protected override void OnStart() => Build?.Invoke(World);
    }

    /// <summary>
    /// Start runs OnStart, so Build has filled the world before the test's first Frame.
    /// </summary>
    private static SceneApp StartApp(Action<World> build, NullGraphicsDevice device)
    {
        var app = new SceneApp { Device = device, Build = build };
        app.Start();
        return app;
    }

    private static Entity Camera(World world, Vector3 position, ProjectionKind projection = ProjectionKind.Perspective)
    {
        var camera = world.CreateEntity("Camera");
        camera.Position = position;
        camera.Add<CameraComponent>().Projection = projection;
        return camera;
    }

    [Fact]
    public void ApplicationRendersCameraLightsAndMeshesIntoADeviceFrame()
    {
        var device = new NullGraphicsDevice(320, 180);
        var app = StartApp(world =>
        {
            Camera(world, new Vector3(0, 1, 8));
            var sun = world.CreateEntity("Sun").Add<LightComponent>();
            sun.Type = LightType.Directional;
            world.CreateEntity("Lamp").Add<LightComponent>().Range = 4f;
            world.CreateEntity("Box").Add<MeshRendererComponent>();
            var ball = world.CreateEntity("Ball");
            ball.Position = new Vector3(2, 0, 0);
            var mesh = ball.Add<MeshRendererComponent>();
            mesh.Shape = PrimitiveShape.Sphere;
            mesh.Color = new Color(1, 0, 0);
            var behind = world.CreateEntity("Behind");
            behind.Position = new Vector3(0, 0, 40);                // behind the camera: culled
            behind.Add<MeshRendererComponent>();
        }, device);

        app.Frame(1 / 30.0);
        Assert.Equal(2, device.Stats.DrawIndexedCalls);            // two visible meshes; the third is culled
        Assert.Equal(3, device.Stats.Passes);                       // HDR scene, composite, sprites (none)

        app.World.FindByName("Ball")!.Get<MeshRendererComponent>()!.Visible = false;
        app.Frame(1 / 30.0);
        // Hiding Ball leaves one indexed draw. The count falls from 2 to 1, so the stats are read
        // per frame rather than accumulated.
        Assert.Equal(1, device.Stats.DrawIndexedCalls);
    }

    [Fact]
    public void ApplicationWithoutACameraLeavesTheFrameToTheGame()
    {
        var device = new NullGraphicsDevice(64, 64);
        var app = StartApp(world => world.CreateEntity("Box").Add<MeshRendererComponent>(), device);
        app.Frame(1 / 30.0);
        // With no camera no pass is recorded, yet WorldRender still exists for the game to use.
        Assert.Equal(0, device.Stats.Passes);
        Assert.NotNull(app.WorldRender);
    }

    [Fact]
    public void TerrainGrassWaterTileMapsParticlesAndLitSpritesSubmit()
    {
        var device = new NullGraphicsDevice(320, 180);
        ParticleEmitterComponent? sparks = null;
        var app = StartApp(world =>
        {
            Camera(world, new Vector3(0, 20, 60));
            var terrain = world.CreateEntity("Terrain").Add<TerrainComponent>();
            terrain.Resolution = 9;
            terrain.Size = 16f;
            world.CreateEntity("Grass").Add<GrassComponent>().Density = 50;
            world.CreateEntity("Sea").Add<WaterComponent>().Size = 32f;
            var map = world.CreateEntity("Map").Add<TileMapComponent>();
            map.Resize(4, 2);
            map.Set(0, 0, 1);                                       // one wall, seven floor tiles
            sparks = world.CreateEntity("Sparks").Add<ParticleEmitterComponent>();
            sparks.PendingPreset = "sparks";
            world.CreateEntity("Ambient").Add<Ambient2DComponent>().Intensity = 0.2f;
            world.CreateEntity("Torch").Add<PointLight2DComponent>();
            world.CreateEntity("Hero").Add<SpriteRendererComponent>();
            world.CreateEntity("Rock").Add<SpriteRendererComponent>().OrderInLayer = 1;
        }, device);

        app.Frame(1 / 30.0);
        var render = app.WorldRender!;
        // One cache entry each for the single terrain, grass and tile map component.
        Assert.Equal(1, render.TerrainMeshCacheEntryCount);
        Assert.Equal(1, render.GrassCacheEntryCount);
        Assert.Equal(1, render.TileCacheEntryCount);
        Assert.True(sparks!.LiveCount > 0);                         // the preset's burst
        Assert.Equal(40, sparks.Config.Burst);
        // terrain, water, grass (instanced), floor tiles, wall tiles; particles; one sprite batch
        Assert.Equal(5, device.Stats.DrawIndexedCalls - 1);
        Assert.True(device.Stats.DrawCalls >= 2);                   // particles and the composite

        app.Frame(1 / 30.0);
        Assert.Equal(1, render.TerrainMeshBuildCount);              // cached meshes and transforms are reused
        Assert.Equal(1, render.TileCacheRebuildCount);
        // Changing one tile must cause exactly one more tile cache rebuild, on the next frame.
        app.World.FindByName("Map")!.Get<TileMapComponent>()!.Set(1, 1, 2);
        app.Frame(1 / 30.0);
        Assert.Equal(2, render.TileCacheRebuildCount);
    }

    [Fact]
    public void LoweringTheParticleCapBelowTheLiveCountKeepsTheCappedParticles()
    {
        // 100 emissions a second with a 10 s lifetime, so no particle dies during the test. Five
        // 0.1 s updates emit about 100*0.5 = 50.
        var config = new ParticleEmitterConfig { EmissionRate = 100f, LifetimeMin = 10f, LifetimeMax = 10f };
        var emitter = new ParticleEmitter(config);
        var world = Matrix4x4.Identity;
        for (int i = 0; i < 5; i++) emitter.Update(0.1f, ref world, playing: true);
        config.MaxParticles = 10;
        // The cap drops to 10, below the live count, and the next update must leave exactly 10
        // alive, neither clearing the emitter nor keeping the excess.
        emitter.Update(0.1f, ref world, playing: true);
        Assert.Equal(10, emitter.AliveCount);
    }

    [Fact]
    public void RemovingALayerBelowTheActiveOneKeepsItActive()
    {
        var map = new TileMapComponent();
        map.AddLayer("Props");
        map.ActiveLayer = map.AddLayer("Decals");
        map.AddLayer("Roofs");
        // Removing layer 0, below the active Decals layer, shifts the later indices down;
        // ActiveLayer must follow so it still names Decals.
        Assert.True(map.RemoveLayer(0));
        Assert.Equal("Decals", map.GetLayer(map.ActiveLayer).Name);
    }

    [Fact]
    public void MeshAssetsLoadThroughTheAssetReaderAndFailuresDrawNothing()
    {
        // Nine floats make three VEC3 positions, 36 bytes, matching the first view. The bytes
        // after them hold the index data read by the second, 6-byte view at offset 36.
        byte[] bin = [.. TestAssets.Floats(0, 0, 0, 1, 0, 0, 0, 1, 0), 0, 0, 1, 0, 2, 0, 0, 0];
        // The .bin is stored as models/tri.bin while the gltf names it tri.bin, so the buffer uri
        // must resolve relative to the gltf's folder.
        var assets = new Dictionary<string, byte[]>
        {
            ["models/tri.gltf"] = System.Text.Encoding.UTF8.GetBytes($$"""
                {"asset":{"version":"2.0"},"buffers":[{"uri":"tri.bin","byteLength":{{bin.Length}} }],
                 "bufferViews":[{"buffer":0,"byteLength":36},{"buffer":0,"byteOffset":36,"byteLength":6}],
                 "accessors":[{"bufferView":0,"componentType":5126,"count":3,"type":"VEC3"},{"bufferView":1,"componentType":5123,"count":3,"type":"SCALAR"}],
                 "meshes":[{"primitives":[{"attributes":{"POSITION":0},"indices":1}]}],"nodes":[{"mesh":0}]}
                """),
            ["models/tri.bin"] = bin,
        };
        var device = new NullGraphicsDevice(160, 90);
        var app = StartApp(world =>
        {
            Camera(world, new Vector3(0, 0, 5));
            world.CreateEntity("Tri").Add<MeshRendererComponent>().MeshAsset = "models/tri.gltf";
            world.CreateEntity("Ghost").Add<MeshRendererComponent>().MeshAsset = "models/ghost.gltf";
        }, device);
        var render = app.WorldRender!;
        // Set before the first Frame so the model loads read from the dictionary; ghost.gltf is
        // absent and yields null.
        render.ReadAssetBytes = a => assets.GetValueOrDefault(a)!;

        app.Frame(1 / 30.0);
        Assert.Equal(1, device.Stats.DrawIndexedCalls);
        Assert.Null(render.GetCachedModelLoadError("models/tri.gltf"));
        // The missing ghost model is cached as a FileNotFoundException and draws nothing, leaving
        // Tri's single indexed draw.
        Assert.IsType<FileNotFoundException>(render.GetCachedModelLoadError("models/ghost.gltf"));

        int destroyed = device.DestroyedBuffers;
        render.ReadAssetBytes = _ => null!;                         // a new source drops the loaded models
        // The two buffers are destroyed as soon as the reader is assigned, before any further
        // frame runs.
        Assert.Equal(destroyed + 2, device.DestroyedBuffers);
        app.Frame(1 / 30.0);
        // The new reader returns null for every asset, so the next frame draws no mesh.
        Assert.Equal(0, device.Stats.DrawIndexedCalls);
    }
}
