/*
 * Tests 2D rendering helpers against the null graphics device, whose stats count draw calls,
 * triangles and created buffers. Frame opens a frame and a render pass, runs one sprite batch with
 * a pixel camera and submits it, so each test checks counts after one complete frame. The tests
 * cover batching, Tiled map and Aseprite sheet import, retained tilemap geometry, deterministic
 * particles and floating text, font layout against a glyph atlas, and small 2D helpers for lights,
 * cameras, tile animation and autotiling.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Render2D;

namespace Lornera.Tests.Scene;

public class Scene2DTests
{
    /// <summary>
    /// A 1×1 white RGBA texture is enough wherever a texture id is needed.
    /// </summary>
    static TextureId Tex(NullGraphicsDevice d) => d.CreateTexture(new TextureDesc(1, 1, TextureFormat.Rgba8Unorm, 1, false, new byte[] { 255, 255, 255, 255 }));

    /// <summary>Open a frame and a pass, run <paramref name="draw"/> inside one sprite batch, submit, return the batch.</summary>
    static SpriteBatcher Frame(NullGraphicsDevice device, Action<SpriteBatcher> draw, SpriteBatcher? batch = null)
    {
        // Passing a batch in lets later frames reuse it, along with any geometry it retains.
        batch ??= new SpriteBatcher(device);
        var rec = device.BeginFrame();
        rec.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(Color.White)));
        var camera = new Camera();
        camera.UpdatePixelOrtho(device.SurfaceWidth, device.SurfaceHeight);
        // The batch starts inside the open render pass and must end before the pass ends.
        batch.Begin(rec, camera.Views[0].ViewProjection);
        draw(batch);
        batch.End();
        rec.EndRenderPass();
        device.SubmitFrame(rec);
        return batch;
    }

    [Fact]
    public void SpriteBatcherMergesConsecutiveSameTextureQuads()
    {
        var device = new NullGraphicsDevice(320, 240);
        TextureId a = Tex(device), b = Tex(device);
        var batch = Frame(device, s =>
        {
            s.Draw(a, 0, 0, 8, 8, 0, 0, 1, 1);
            s.Draw(a, 8, 0, 8, 8, 0, 0, 1, 1, new Color(1, 0, 0), 0.5f);
            s.Draw(b, 0, 8, 8, 8, 0, 0, 1, 1);
            s.Draw(a, 8, 8, 8, 8, 0, 0, 1, 1);
        });
        // The red tint and the 0.5 value do not split the first two quads, which share a texture.
        // Texture b and then a again each start a new draw, giving 3 draws for 4 quads, which is 8
        // triangles.
        Assert.Equal(3, batch.DrawCalls);
        Assert.Equal(3, device.Stats.DrawIndexedCalls);
        Assert.Equal(8, device.Stats.TrianglesApprox);
        // A second End with no open batch throws.
        Assert.Throws<InvalidOperationException>(() => batch.End());
    }

    /// <summary>
    /// A 3×2 map with one 2×2 tileset at first id 1, where tile 0 alternates with tile 1 every 100
    /// ms. It also has an empty group layer and one floor layer with opacity 0.5 in CSV form.
    /// </summary>
    const string TiledJson = """
    {"width":3,"height":2,"tilewidth":16,"tileheight":16,"orientation":"orthogonal","infinite":false,
     "tilesets":[{"firstgid":1,"name":"ground","tilewidth":16,"tileheight":16,"tilecount":4,"columns":2,
       "tiles":[{"id":0,"animation":[{"tileid":0,"duration":100},{"tileid":1,"duration":100}]}]}],
     "layers":[{"type":"group","name":"ignored","layers":[]},
       {"type":"tilelayer","name":"floor","width":3,"height":2,"opacity":0.5,"data":"1,2,0,2147483651,0,1"}]}
    """;

    [Fact]
    public void TiledMapParsesIntoAnimatedFlippedTilemapAndDraws()
    {
        var doc = TiledMapDocument.Parse(TiledJson);
        // The group layer is skipped, so only the floor tile layer remains.
        Assert.Single(doc.TileLayers);
        var map = doc.CreateTilemap(0, 0);
        // Data is read row by row. The fourth value carries tile 3 together with a horizontal
        // flip, which is how cell (0, 1) reads back.
        Assert.Equal((2, 0, 3), (map.GetTile(1, 0), map.GetTile(2, 0), map.GetTile(0, 1)));
        Assert.Equal(TileTransform.FlipHorizontal, map.GetTransform(0, 1));
        // The tileset has 4 tiles in 2 columns, which makes 2 rows, so each tile is half the atlas
        // height.
        Assert.Equal(0.5f, map.AtlasTileV);
        // The layer's opacity becomes the tint's alpha.
        Assert.Equal(0.5f, map.Tint.A);
        Assert.Equal(1, map.ResolveTile(0, 0));
        map.AdvanceAnimations(0.15f);
        // 0.15 s is past the first 100 ms frame, so the animated tile shows tile 1 plus the first
        // id, which is 2.
        Assert.Equal(2, map.ResolveTile(0, 0));

        var device = new NullGraphicsDevice(64, 64);
        map.Texture = Tex(device);
        Frame(device, s => map.Draw(s));
        // The four non-zero cells are drawn as 8 triangles.
        Assert.Equal(8, device.Stats.TrianglesApprox); // 4 filled cells
        Frame(device, s => map.Draw(s, new Rect(0, 0, 16, 32))); // first column only
        // The view covers only column 0, which holds two filled cells.
        Assert.Equal(4, device.Stats.TrianglesApprox);

        var external = TiledMapDocument.Parse("""
        {"width":1,"height":1,"tilewidth":8,"tileheight":8,"orientation":"isometric",
         "tilesets":[{"firstgid":1,"source":"t.tsj"}],"layers":[{"type":"tilelayer","width":1,"height":1,"data":[1]}]}
        """);
        // The tileset refers to an external file, so the map cannot be built until that tileset is
        // supplied.
        Assert.Throws<InvalidOperationException>(() => external.CreateTilemap(0, 0));
        external.ResolveExternalTileset(0, """{"name":"t","tilewidth":8,"tileheight":8,"tilecount":1,"columns":1}""");
        // Once the tileset is supplied the map builds, and the isometric orientation carries
        // through.
        Assert.True(external.CreateTilemap(0, 0).IsIsometric);
        // Infinite maps are rejected when parsed.
        Assert.Throws<NotSupportedException>(() => TiledMapDocument.Parse(TiledJson.Replace("\"infinite\":false", "\"infinite\":true")));
    }

    [Fact]
    public void StaticTilemapGeometryIsRetainedUntilEdited()
    {
        var device = new NullGraphicsDevice(64, 64);
        var map = new Tilemap(2, 1, 8, 8) { Texture = Tex(device) };
        map.SetTile(0, 0, 1);
        TextureId other = Tex(device);
        var batch = Frame(device, s =>
        {
            s.Draw(map.Texture, 0, 0, 8, 8, 0, 0, 1, 1);    // the capture follows a quad of its own texture
            map.Draw(s);
            s.Draw(other, 0, 0, 8, 8, 0, 0, 1, 1);
        });
        // The same-texture quad, the retained tilemap and the other texture each take one draw, so
        // the tilemap does not merge with the quad before it. The 6 triangles are 3 quads.
        Assert.Equal((3, 6), (batch.DrawCalls, device.Stats.TrianglesApprox));
        int buffers = device.CreatedBuffers.Count();
        Frame(device, s => map.Draw(s), batch);
        // Redrawing the unchanged map replays its geometry without new buffers.
        Assert.Equal(buffers, device.CreatedBuffers.Count()); // replayed, not re-uploaded
        // Editing a tile invalidates the retained geometry, so the next draw creates buffers again
        // for the 2 filled cells.
        map.SetTile(1, 0, 1, TileTransform.FlipDiagonal);
        Frame(device, s => map.Draw(s), batch);
        Assert.Equal(4, device.Stats.TrianglesApprox);
        Assert.True(device.CreatedBuffers.Count() > buffers);
    }

    [Fact]
    public void AsepriteSheetGivesUvsAndTaggedAnimationsWithEvents()
    {
        var sheet = SpriteSheet.Parse("""
        {"frames":[{"frame":{"x":0,"y":0,"w":16,"h":16},"duration":100},{"frame":{"x":16,"y":0,"w":16,"h":16},"duration":50},
                   {"frame":{"x":32,"y":0,"w":16,"h":16},"duration":100}],
         "meta":{"image":"hero.png","size":{"w":64,"h":16},
           "frameTags":[{"name":"walk","from":0,"to":2,"direction":"pingpong"},{"name":"hit","from":2,"to":2,"direction":"forward","repeat":1}],
           "events":[{"frame":1,"name":"step"}]}}
        """);
        Assert.Equal("hero.png", sheet.Image);
        // Frame 1 covers x 16 to 32 of a 64-wide, 16-high image, which gives u from 0.25 to 0.5
        // and v from 0 to 1.
        Assert.Equal((0.25f, 0f, 0.5f, 1f), sheet.Uv(1));
        var anims = sheet.ToAnimations();
        // Ping-pong over frames 0 to 2 goes back as far as frame 1 without repeating either end,
        // and the durations are converted from milliseconds to seconds.
        Assert.Equal(new[] { 0, 1, 2, 1 }, anims[0].Frames);
        Assert.Equal(new[] { 0.1f, 0.05f, 0.1f, 0.05f }, anims[0].Durations);
        Assert.True(anims[0].Loop);
        // Frame 1 appears twice in the ping-pong sequence, so its step event is attached twice.
        Assert.Equal(2, anims[0].Events.Count);
        // A repeat count of 1 makes the animation play once instead of looping.
        Assert.False(anims[1].Loop);

        // Aseprite writes a tag's repeat count as a string.
        var exported = SpriteSheet.Parse("""
        {"frames":[{"frame":{"x":0,"y":0,"w":16,"h":16},"duration":100}],
         "meta":{"image":"hero.png","size":{"w":16,"h":16},"frameTags":[{"name":"hit","from":0,"to":0,"direction":"forward","repeat":"2"}]}}
        """);
        Assert.False(exported.ToAnimations()[0].Loop);
    }

    [Fact]
    public void Fx2DEmitsUpdatesExpiresAndDrawsDeterministically()
    {
        Particle2DState[] Run()
        {
            var fx = new Fx2D(seed: 7);
            fx.Burst(new Vector2(50, 50), new Color(1, 0.5f, 0), 5, 100f);
            fx.Dust(new Vector2(10, 10));
            fx.Update(0.1f);
            var states = new Particle2DState[16];
            return states[..fx.CopyParticleStates(states)];
        }
        var first = Run();
        // With the same seed, the burst and the dust give 9 live particles, and the second run
        // matches the first exactly.
        Assert.Equal(9, first.Length);
        Assert.Equal(first, Run());
        // Every particle's remaining life has dropped by the 0.1 s step.
        Assert.All(first, p => Assert.Equal(p.MaxLife - 0.1f, p.Life, 4));

        var fx = new Fx2D(seed: 7);
        fx.AddText(new Vector2(100, 100), "+10", new Color(1, 1, 1), scale: 2f, lifetime: 1f, riseSpeed: 20f);
        fx.Spark(Vector2.Zero, new Color(1, 1, 1), 3);
        fx.Update(0.5f);
        var texts = new FloatingText2DState[1];
        fx.CopyTextStates(texts);
        // Text that starts at y 100 and rises 20 px/s for 0.5 s ends at y 90, so rising means a
        // smaller Y.
        Assert.Equal(90f, texts[0].Position.Y, 3);
        var device = new NullGraphicsDevice();
        TextureId white = Tex(device);
        var batch = Frame(device, s => { fx.DrawParticles(s, white, white); fx.DrawText(s, white); });
        Assert.Equal(22f, DebugFont.Width("+10", 2f));
        // The batch holds more sprites than there are particles because the text glyphs are drawn
        // as well.
        Assert.True(batch.SpriteCount > fx.ParticleCount);
        fx.Update(1f);
        // One more second expires the 1 s text and every particle.
        Assert.Equal((0, 0), (fx.ParticleCount, fx.TextCount));
        // A negative time step throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => fx.Update(-1f));
    }

    /// <summary>
    /// An 8×4 single-byte atlas of 32 bytes with glyphs for A, space and the fallback ?, plus a -1
    /// kerning pair for A followed by A.
    /// </summary>
    static GlyphAtlas Atlas() => new(8, 4, pixelHeight: 8, ascent: 6, descent: -2, lineGap: 0, fallbackCodePoint: '?',
        new[] { new FontGlyph('A', 4, 0, 4, 0, 0, 4, 4), new FontGlyph(' ', 2, 0, 0, 0, 0, 0, 0), new FontGlyph('?', 4, 0, 4, 4, 0, 4, 4) },
        new[] { new FontKerningPair('A', 'A', -1) }, new byte[32]);

    [Fact]
    public void TextLayoutWrapsKernsAlignsAndDrawsAgainstGlyphAtlas()
    {
        var atlas = Atlas();
        var layout = FontText.Layout(atlas, "AA A", new Rect(0, 0, 9, 100),
            new TextLayoutOptions { PixelHeight = 8, Wrap = TextWrapMode.Word, Horizontal = TextHorizontalAlignment.Center });
        Assert.Equal(2, layout.LineCount);
        // The -1 kerning makes "AA" 7 px wide, so centring it in 9 px starts it at 1 and puts the
        // second A at 4. The lone A, 4 px wide, starts at 2.5 on the next line.
        Assert.Equal(new[] { 1f, 4f, 2.5f }, layout.Glyphs.Select(g => g.Destination.X));
        // The second line sits 8 px lower: ascent 6 plus descent 2 plus a line gap of 0.
        Assert.Equal(new[] { 2f, 2f, 10f }, layout.Glyphs.Select(g => g.Destination.Y));
        // The A glyph takes the left half of the atlas and its full height.
        Assert.Equal((0f, 0f, 0.5f, 1f), (layout.Glyphs[0].U0, layout.Glyphs[0].V0, layout.Glyphs[0].U1, layout.Glyphs[0].V1));
        // A code point that is not in the atlas is drawn as the fallback glyph.
        Assert.Equal('?', FontText.Layout(atlas, "Z", new Rect(0, 0, 50, 50), new TextLayoutOptions()).Glyphs[0].CodePoint);
        // The serialised atlas begins with the 4 magic bytes shown.
        Assert.Equal("CQFT"u8.ToArray(), atlas.ToBytes()[..4]);

        var device = new NullGraphicsDevice();
        using var font = new FontAtlas(device, atlas);
        var batch = Frame(device, s => FontText.Draw(s, font, layout));
        // The space makes no sprite, and the three A glyphs share one atlas texture, so a single
        // draw covers them.
        Assert.Equal((3, 1), (batch.SpriteCount, batch.DrawCalls));
        var sdf = new FontAtlas(device, new GlyphAtlas(8, 4, 8, 6, -2, 0, '?', atlas.Glyphs, null, new byte[32], GlyphAtlasEncoding.SignedDistance, 4f));
        // Drawing from a signed-distance atlas this way throws.
        Assert.Throws<InvalidOperationException>(() => Frame(device, s => FontText.Draw(s, sdf, FontText.Layout(sdf.Data, "A", new Rect(0, 0, 9, 9), new TextLayoutOptions()))));
    }

    [Fact]
    public void TwoDimensionalHelpersLightsCameraTileAnimationAndAutotile()
    {
        var light = new PointLight2D(Vector2.Zero, 10f, new Color(1, 1, 1), flickerAmount: 0.5f, flickerFrequency: 1f, flickerPhase: MathF.PI / 2f);
        // At time 0 with phase π/2 the light is at its peak, 1 plus the full 0.5 amount. Without
        // flicker it stays at 1 at any time.
        Assert.Equal(1.5f, light.FlickerAt(0), 4);
        Assert.Equal(1f, new PointLight2D(Vector2.Zero, 1f, new Color(1, 1, 1)).FlickerAt(123));
        // A negative colour channel is rejected for ambient light.
        Assert.Throws<ArgumentException>(() => new Ambient2D(new Color(-1, 0, 0)));

        // Centring the 40×30 view on (10, 70) gives (-10, 55). Clamping to the 100×50 world's
        // range of 0 to 60 in X and 0 to 20 in Y gives (0, 20).
        Assert.Equal(new Vector2(0, 20), CameraFollow2D.ClampedOrigin(new Vector2(10, 70), new Vector2(40, 30), new Vector2(100, 50)));
        Assert.Equal(new Vector2(-10, 0), CameraFollow2D.ClampedOrigin(new Vector2(0, 0), new Vector2(60, 30), new Vector2(40, 50))); // view wider than world: centred
        // A responsiveness of 10 times 0.05 s is 0.5, and the camera covers half of the 10-unit
        // gap.
        Assert.Equal(new Vector2(5, 0), CameraFollow2D.Smooth(Vector2.Zero, new Vector2(10, 0), 0.05f, responsiveness: 10f));
        // The 100-unit gap is beyond the snap distance of 50, so the camera jumps straight to the
        // target.
        Assert.Equal(new Vector2(100, 0), CameraFollow2D.Smooth(Vector2.Zero, new Vector2(100, 0), 0.01f, snapDistance: 50f));

        var anim = new TileAnimation(5, new[] { new TileAnimationFrame(5, 0.1f), new TileAnimationFrame(6, 0.3f) });
        // One cycle lasts 0.1 + 0.3 = 0.4 s, so 0.41 wraps to 0.01 and shows the first frame
        // again.
        Assert.Equal((5, 6, 5), (anim.Resolve(0.05), anim.Resolve(0.2), anim.Resolve(0.41)));

        var tiles = Enumerable.Range(100, 16).ToArray();
        var auto = new TerrainAutotile(1, TerrainConnectivity.FourWay, tiles);
        // With four-way connectivity and 16 tiles from 100 to 115, mask 15 picks the last tile,
        // 115.
        Assert.Equal(115, auto.GetTile(15));
        Assert.Throws<ArgumentOutOfRangeException>(() => auto.GetTile(16));
        // The same 16 tiles are rejected for eight-way blob connectivity.
        Assert.Throws<ArgumentException>(() => new TerrainAutotile(1, TerrainConnectivity.EightWayBlob, tiles));
    }
}
