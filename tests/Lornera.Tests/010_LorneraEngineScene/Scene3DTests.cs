/*
 * Exercises the 3D scene layer against a NullGraphicsDevice, which records buffers, pipelines,
 * passes and draw statistics instead of drawing, so each assertion reads back what the engine
 * asked of the device. The tests cover primitive meshes, the clustered forward renderer with
 * skinning and particles, material uniforms and graphs, light clustering, shadow cascades,
 * tonemapping, the frame graph, LOD selection, the scene graph and camera, and JSON cinematic
 * sequences. Each test builds its own device and objects, so no state is shared between them.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;
using Lornera.Engine.Scene.Materials;
using Lornera.Engine.Scene.Render3D;

namespace Lornera.Tests.Scene;

public class Scene3DTests
{
    [Fact]
    public void PrimitiveMeshesUploadWithBoundsAndRestateableBounds()
    {
        var device = new NullGraphicsDevice();
        // A size-2 cube gives 24 vertices (four per face, six faces) and 36 Uint16 indices (two
        // triangles of three indices per face), with bounds at half the size on each axis.
        var cube = MeshPrimitives.Cube(device, size: 2f);
        Assert.Equal((24, 36, IndexFormat.Uint16), (cube.VertexCount, cube.IndexCount, cube.IndexFormat));
        Assert.Equal((new Vector3(-1), new Vector3(1)), (cube.Bounds.Min, cube.Bounds.Max));
        // The sphere's bounds reach its radius of 2 on Y, compared to four decimal places.
        Assert.Equal(2f, MeshPrimitives.Sphere(device, radius: 2f).Bounds.Max.Y, 4);
        // The with-expression replaces only Bounds, so the copy keeps the same vertex buffer
        // handle while its bounds differ from the cube's.
        var restated = cube with { Bounds = new Aabb(Vector3.Zero, Vector3.One) };
        Assert.Equal(cube.VertexBuffer, restated.VertexBuffer);
        Assert.NotEqual(cube.Bounds.Min, restated.Bounds.Min);

        // three 16-bit indices are padded to the 4-byte copy alignment
        var tri = Mesh.Create(device, new byte[96], 3, MeshPrimitives.VertexLayout, new byte[6], 3, IndexFormat.Uint16, "tri");
        // TryGetBufferDesc reads back the description the device recorded, which shows the 6 bytes
        // of index data rounded up to 8.
        Assert.True(device.TryGetBufferDesc(tri.IndexBuffer, out var ib) && ib.SizeBytes == 8);
        // At 96 bytes for 3 vertices, each vertex is 32 bytes, so 10 bytes cannot hold 3 vertices
        // and Create throws.
        Assert.Throws<ArgumentException>(() => Mesh.Create(device, new byte[10], 3, MeshPrimitives.VertexLayout, new byte[6], 3, IndexFormat.Uint16));
        // Disposing twice destroys only the vertex and index buffers once each, so the count stays
        // at 2.
        tri.Dispose(); tri.Dispose();
        Assert.Equal(2, device.DestroyedBuffers);

        // every primitive winds counter-clockwise seen from outside, as the cube does, so back-face culling keeps it
        foreach (var mesh in new[] { cube, MeshPrimitives.Plane(device), MeshPrimitives.Cylinder(device), MeshPrimitives.Cone(device), MeshPrimitives.Sphere(device), MeshPrimitives.Capsule(device) })
        {
            Assert.True(device.TryGetBufferDesc(mesh.VertexBuffer, out var vbDesc));
            Assert.True(device.TryGetBufferDesc(mesh.IndexBuffer, out var ibDesc));
            // The recorded initial data is reinterpreted as MeshVertex and ushort arrays, which
            // relies on every primitive using 16-bit indices.
            var v = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, MeshVertex>(vbDesc.InitialData.Span).ToArray();
            var ix = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>(ibDesc.InitialData.Span).ToArray();
            // P(k) returns the position of the vertex named by the k-th index.
            Vector3 P(int k) => new(v[ix[k]].Px, v[ix[k]].Py, v[ix[k]].Pz);
            // The cross product of a triangle's two edges points along its face normal for
            // counter-clockwise winding. Its dot with the first vertex's stored normal must not be
            // negative; the small negative tolerance allows near-degenerate triangles.
            for (int t = 0; t < mesh.IndexCount; t += 3)
                Assert.True(Vector3.Dot(Vector3.Cross(P(t + 1) - P(t), P(t + 2) - P(t)), new Vector3(v[ix[t]].Nx, v[ix[t]].Ny, v[ix[t]].Nz)) > -1e-5f, $"{mesh.Label} triangle {t / 3} faces inward");
        }
    }

    [Fact]
    public void ForwardRendererDrawsLitSceneIntoHdrThenComposites()
    {
        // The device surface is 320 by 180, and the camera below is sized to match.
        var device = new NullGraphicsDevice(320, 180);
        using var renderer = new ClusteredForwardRenderer(device);
        var camera = new Camera();
        camera.Node.LocalPosition = new Vector3(0, 1, 6);
        camera.UpdateMono(320, 180);
        renderer.Camera = camera;
        // One directional light and one point light of radius 5 at (0, 1, 0).
        renderer.SetLights(new[] { GpuLight.Directional(new Vector3(-0.3f, -1, -0.2f), Vector3.One, 2f), GpuLight.Point(new Vector3(0, 1, 0), 5f, new Vector3(1, 0.5f, 0.2f)) });
        var cube = MeshPrimitives.Cube(device);
        var red = new StandardMaterial { BaseColor = new Color(1, 0, 0) };
        var glass = new StandardMaterial { AlphaMode = AlphaMode.Blend };

        // a one-joint skinned triangle posed by its model's clip at half phase
        var skeleton = new Skeleton(new[] { new Joint { Name = "root", Parent = -1, LocalBind = JointPose.Identity } });
        // Inverse bind matrices are derived from the identity bind pose before the palette is
        // sampled.
        skeleton.RecomputeInverseBinds();
        var clip = new AnimationClip("lift");
        // The root translation rises from zero to (0, 4, 0) between key times 0 and 2.
        clip.AddChannel(new AnimationChannel(0, new Vector3Track(new[] { 0f, 2f }, new[] { Vector3.Zero, new Vector3(0, 4, 0) }), AnimationPath.Translation));
        var skinned = SkinnedMesh.Create(device, new SkinnedVertex[3] { new() { W0 = 1 }, new() { Px = 1, W0 = 1 }, new() { Py = 1, W0 = 1 } }, new uint[] { 0, 1, 2 }, 1, "tri");
        var model = new SkinnedModel(new[] { skinned }, new[] { 0 }, skeleton, new List<AnimationClip> { clip });
        var palette = model.CreatePalette();
        var world = Matrix4x4.CreateTranslation(10, 0, 0);
        // FindClip("LIFT") finds the clip named "lift", and Normalize(1f) gives half phase. The
        // sampled translation (0, 2, 0) combined with the world translation (10, 0, 0) gives (10,
        // 2, 0) in the palette.
        model.SamplePalette(model.FindClip("LIFT"), clip.Normalize(1f), model.CreatePose(), palette, new Matrix4x4[1], ref world);
        Assert.Equal(new Vector3(10, 2, 0), palette[0].Translation);

        var rec = device.BeginFrame();
        renderer.BeginFrame(rec);
        // Between BeginFrame and EndFrame the renderer exposes the recorder it was given.
        Assert.Same(rec, renderer.ActiveRecorder);
        renderer.Submit(cube, red, Matrix4x4.Identity);
        // Passing an array of transforms submits one mesh and material with two instances.
        renderer.Submit(cube, red, new[] { Matrix4x4.CreateTranslation(2, 0, 0), Matrix4x4.CreateTranslation(-2, 0, 0) });
        // The glass material blends, so this cube takes the blended pipeline checked below.
        renderer.Submit(cube, glass, Matrix4x4.CreateTranslation(0, 0, 2));
        renderer.SubmitSkinned(skinned, red, palette, ref world);
        renderer.SubmitParticles(new[] { new ParticleInstance(Vector3.Zero, 0.5f, Vector4.One) }, ParticleBlendMode.Additive);
        renderer.EndFrame();
        device.SubmitFrame(rec);

        Assert.Null(renderer.ActiveRecorder);
        Assert.Equal(2, device.Stats.Passes);                    // HDR scene, then tonemap composite
        Assert.Equal(4, device.Stats.DrawIndexedCalls);          // instanced red cubes share one call
        Assert.Equal(2, device.Stats.DrawCalls);                 // particles + fullscreen composite
        // Four cubes of 12 triangles each, the one skinned triangle, two triangles for the
        // particle quad and one for the fullscreen composite give 52.
        Assert.Equal(12 * 4 + 1 + 2 + 1, device.Stats.TrianglesApprox);
        Assert.Equal((5, 5), (renderer.DrawCalls, renderer.Instances));
        // The blended pipeline turns blending on, does not write depth and still culls back faces.
        Assert.Contains(device.CreatedPipelines, p => p.Blend.Enabled && !p.DepthWrite && p.Cull == CullMode.Back);
        // Once EndFrame clears the active recorder, a late Submit throws.
        Assert.Throws<InvalidOperationException>(() => renderer.Submit(cube, red, Matrix4x4.Identity));
    }

    [Fact]
    public void MaterialUniformPacksOverridesFlagsAndTint()
    {
        var baseMat = new StandardMaterial { BaseColor = new Color(0.5f, 0.5f, 0.5f), Roughness = 0.7f, AlphaMode = AlphaMode.Mask, NormalTexture = new TextureId(3) };
        // A green tint is applied on top of the base material before packing it into uniform
        // bytes.
        var bytes = MaterialInstance.Tinted(baseMat, new Color(0, 1, 0)).ToUniformBytes();
        // F reads the i-th 4-byte float of the packed uniform.
        float F(int i) => BitConverter.ToSingle(bytes, i * 4);
        // Float 0 is the base color's red channel (0.5), float 8 is roughness (0.7), and float 9
        // holds 0.5.
        Assert.Equal((0.5f, 0.7f, 0.5f), (F(0), F(8), F(9)));
        // The flag word at byte 40 combines the bits for the normal texture and for mask alpha.
        Assert.Equal(StandardMaterial.FlagNormalTexture | StandardMaterial.FlagAlphaMask, BitConverter.ToUInt32(bytes, 40));
        // Floats 12 and 13 carry the tint's red and green, 0 and 1 for the green tint.
        Assert.Equal((0f, 1f), (F(12), F(13)));
        var clone = baseMat.CloneWithTint(new Color(1, 0, 0));
        // The clone keeps the normal texture, and the base material's tint stays white, so cloning
        // does not change the original.
        Assert.Equal((baseMat.NormalTexture, Color.White), (clone.NormalTexture, baseMat.TintColor));
        // A double-sided material disables culling.
        Assert.Equal(CullMode.None, new StandardMaterial { DoubleSided = true }.Cull);
        Assert.Equal(BlendState.Additive.DstColor, new StandardMaterial { Blend = BlendState.Additive }.Blend.DstColor);
    }

    [Fact]
    public void ClusteredLightsBinPerClusterAndShadeLikeTheReference()
    {
        // The four constructor arguments set the grid layout.
        var grid = new ClusteredLightGrid(4, 4, 8, 8);
        // The clusters are built for a 90-degree field of view, aspect 1, near 0.1 and far 100.
        grid.BuildClusters(MathF.PI / 2f, 1f, 0.1f, 100f);
        var lights = new[] { GpuLight.Point(new Vector3(0, 0, -5), 2f, Vector3.One), GpuLight.Point(new Vector3(0, 0, -50), 1f, Vector3.One) };
        // With an identity view, view space equals world space. The first light sits at z -5 with
        // radius 2, the second at z -50 with radius 1.
        grid.AssignLights(lights, Matrix4x4.Identity);
        int near = grid.ClusterIndexForViewPoint(new Vector3(0.1f, 0.1f, -5f));
        // The cluster containing a point at z -5 lists only light 0, because light 1 cannot reach
        // that far.
        Assert.Equal(new[] { 0 }, grid.LightsFor(near).ToArray());
        // A point at z -200 lies beyond the far plane at 100, so it has no cluster and the index
        // is -1.
        Assert.Equal(-1, grid.ClusterIndexForViewPoint(new Vector3(0, 0, -200)));

        // At z -6 the point is 1 unit from light 0, inside its radius of 2, and faces it along +Z.
        Vector3 lit = ClusteredShading.Shade(grid, lights, new Vector3(0.1f, 0.1f, -6f), Vector3.UnitZ, Vector3.One);
        // At z -8 the point is 3 units from light 0, outside its radius, and light 1 does not
        // reach it, so the result is zero.
        Vector3 dark = ClusteredShading.Shade(grid, lights, new Vector3(0.1f, 0.1f, -8f), Vector3.UnitZ, Vector3.One);
        Assert.True(lit.X > 0.1f && dark == Vector3.Zero);

        // A 16-byte header plus four 48-byte slots: the buffer is sized for a capacity of 4 even
        // though only two lights are given.
        Assert.Equal(16 + 4 * 48, ClusteredLightGrid.PackLightBuffer(lights, 4).Length);
        var shaderParams = new byte[ClusteredLightGrid.ShaderParamsSize];
        grid.PackShaderParams(Matrix4x4.Identity, shaderParams);
        // The unsigned integer at byte 128 of the packed parameters is 4.
        Assert.Equal(4u, BitConverter.ToUInt32(shaderParams, 128));
        // A near plane of 10 beyond a far plane of 1 is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => grid.BuildClusters(1f, 1f, 10f, 1f));
    }

    [Fact]
    public void ShadowCascadesSplitFitAndCullCasters()
    {
        // Four cascade splits between 0.1 and 100 must strictly increase and end at the far
        // distance.
        float[] splits = ShadowCascades.SplitDistances(4, 0.1f, 100f);
        Assert.True(splits.Zip(splits.Skip(1)).All(p => p.First < p.Second));
        Assert.Equal(100f, splits[^1], 2);

        var view = Matrix4x4.CreateLookAt(new Vector3(0, 5, 10), Vector3.Zero, Vector3.UnitY);
        var proj = Matrix4x4.CreatePerspectiveFieldOfView(1f, 16f / 9f, 0.1f, 50f);
        // ComputeCascades takes the inverse of the camera's view-projection.
        Matrix4x4.Invert(view * proj, out var inv);
        var cascades = new Matrix4x4[2];
        // The split fractions 0.25 and 1 give two cascades, written into the array.
        ShadowCascades.ComputeCascades(inv, new Vector3(-0.3f, -1f, -0.2f), new[] { 0.25f, 1f }, cascades, 2048);
        var box = new Aabb(new Vector3(-1), new Vector3(1));
        // A unit box at the origin falls inside the far cascade, while the same box moved 1000
        // units along X does not.
        Assert.True(ShadowCascades.IntersectsCascade(box, Matrix4x4.Identity, cascades[1]));
        Assert.False(ShadowCascades.IntersectsCascade(box, Matrix4x4.CreateTranslation(1000, 0, 0), cascades[1]));
    }

    [Fact]
    public void TonemapOperatorsMatchTheirCurves()
    {
        // The expected value 2.54 / 3.16 is the ACES curve's result at an input of 1.
        Assert.Equal(2.54f / 3.16f, Tonemap.Aces(1f), 5);
        // The output is clamped: negative input gives 0 and very large input gives 1.
        Assert.Equal((0f, 1f), (Tonemap.Aces(-3f), Tonemap.Aces(1000f)));
        // Reinhard maps 1 to 1 / (1 + 1) = 0.5.
        Assert.Equal(0.5f, Tonemap.Reinhard(1f));
        // With white point 4, an input of 4 gives 4 * (1 + 4/16) / 5 = 1.
        Assert.Equal(1f, Tonemap.ReinhardExtended(4f, 4f), 5);
        // An exposure of 2 on white matches Aces(2), so exposure scales the input before the
        // curve.
        Assert.Equal(Tonemap.Aces(2f), Tonemap.AcesRgb(Vector3.One, exposure: 2f).Y);
    }

    [Fact]
    public void MaterialGraphGeneratesMemoisedGlslAndEvaluatesOnCpu()
    {
        // The checker uses scale 2, red for even cells and blue for odd ones.
        var checker = MaterialNode.Checker(2f, new Vector4(1, 0, 0, 1), new Vector4(0, 0, 1, 1));
        var graph = new MaterialGraph { BaseColor = MaterialNode.Multiply(checker, checker), Roughness = MaterialNode.Scalar(0.25f) };
        string glsl = MaterialGlsl.Generate(graph);
        // The checker node is used twice but its floor expression appears only once, because the
        // generated code reuses a node already emitted.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(glsl, "floor\\(uv.x"));
        // v0 holds the checker and v1 its product with itself.
        Assert.Contains("vec4 v1 = (v0 * v0);", glsl);
        // Metallic is unset in the graph, so it is written as 0.0.
        Assert.Contains("m.metallic = 0.0;", glsl);
        // At uv (0.1, 0.1) with scale 2, both floors are 0, an even cell, so red; red times red
        // stays red.
        Assert.Equal(new Vector4(1, 0, 0, 1), graph.Evaluate(new MaterialSample(new Vector2(0.1f, 0.1f))).BaseColor);
        // At uv (0.6, 0.1) the floors are 1 and 0, an odd cell, so blue; blue times blue stays
        // blue.
        var p = graph.Evaluate(new MaterialSample(new Vector2(0.6f, 0.1f)));
        Assert.Equal((new Vector4(0, 0, 1, 1), 0.25f, 0f), (p.BaseColor, p.Roughness, p.Metallic));
    }

    [Fact]
    public void FrameGraphRunsPassesInOrderOnOneRecorder()
    {
        var device = new NullGraphicsDevice(64, 32);
        var graph = new FrameGraph();
        var order = new List<string>();
        // Each pass records its name, and the first opens a render pass that clears the
        // backbuffer.
        graph.AddPass("clear", ctx => { order.Add("clear"); ctx.Recorder.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(Color.CornflowerBlue))); });
        // The second pass reads the surface size from its context and closes the render pass.
        graph.AddPass("end", ctx => { order.Add($"end {ctx.SurfaceWidth}x{ctx.SurfaceHeight}"); ctx.Recorder.EndRenderPass(); });
        var rec = device.BeginFrame();
        // Both passes run in the order they were added, on the recorder and surface size carried
        // by the PassContext.
        graph.Execute(new PassContext(rec, 64, 32));
        device.SubmitFrame(rec);
        Assert.Equal(new[] { "clear", "end 64x32" }, order);
        Assert.Equal((1, Color.CornflowerBlue), (device.Stats.Passes, device.Stats.LastClearColor));
    }

    [Fact]
    public void LodGroupPicksLevelByDistanceAndCulls()
    {
        var device = new NullGraphicsDevice();
        Mesh near = MeshPrimitives.Sphere(device), far = MeshPrimitives.Cube(device);
        // The near level covers distances up to 10 and the far level up to 200, but a cull
        // distance of 100 drops everything past it.
        var lod = new LodGroup { CullDistance = 100f }.AddLevel(near, 10f).AddLevel(far, 200f);
        // Distance 5 selects level 0, 20 selects level 1, and 150 is past the cull distance, so
        // -1.
        Assert.Equal((0, 1, -1), (lod.SelectLevel(5f), lod.SelectLevel(20f), lod.SelectLevel(150f)));
        Assert.Same(far, lod.Select(20f));
        Assert.Null(lod.Select(150f));
        // by screen height, the same levels switch at the same distances
        Assert.Equal((0, 1, 1), (lod.SelectLevelByScreenHeight(5f, 1f, 1f), lod.SelectLevelByScreenHeight(15f, 1f, 1f), lod.SelectLevelByScreenHeight(150f, 1f, 1f)));
    }

    [Fact]
    public void SceneGraphComposesParentTransformsAndCameraBuildsViews()
    {
        var root = new GraphNode { LocalPosition = new Vector3(10, 0, 0) };
        var child = new GraphNode { LocalPosition = new Vector3(0, 2, 0), LocalScale = new Vector3(2) };
        root.AddChild(child);
        // The child's offset (0, 2, 0) is added to the root's (10, 0, 0); the child's own scale
        // does not move its origin.
        Assert.Equal(new Vector3(10, 2, 0), child.WorldPosition);
        root.LocalRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI / 2f);
        // A 90-degree turn about Z maps the offset (0, 2, 0) to (-2, 0, 0), giving (8, 0, 0).
        Assert.True(Vector3.Distance(new Vector3(8, 0, 0), child.WorldPosition) < 1e-4f); // rotation propagates down
        // Making the root a child of its own descendant would form a cycle and is rejected.
        Assert.Throws<InvalidOperationException>(() => child.AddChild(root));

        var camera = new Camera();
        camera.Node.LocalPosition = new Vector3(0, 0, 5);
        camera.UpdateMono(200, 100);
        Vector4 clip = Vector4.Transform(new Vector4(0, 0, 0, 1), camera.Views[0].ViewProjection);
        // After projection, x / w is near zero and w is positive, which means the origin is
        // centred horizontally and in front of the camera.
        Assert.True(MathF.Abs(clip.X / clip.W) < 1e-5f && clip.W > 0f); // origin is centred in front of the eye
        camera.UpdateStereo(200, 100);
        Assert.True(camera.IsStereo);
        // In stereo, the second view covers the right half of the surface.
        Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), camera.Views[1].Viewport);
    }

    [Fact]
    public void CinematicSequenceParsesSamplesCameraAndCrossesCues()
    {
        // The sequence lasts 4 seconds and has a camera, a geometry, an audio and an event track.
        var seq = CinematicSequence.FromJson("""
        {"duration":4,"tracks":[
          {"kind":"camera","keys":[{"time":0,"position":[0,0,0],"fov":40},{"time":1,"position":[8,0,0],"fov":80}]},
          {"kind":"geometry","target":"6f9619ff-8b86-d011-b42d-00c04fc964ff","clip":"Walk","start":0.5},
          {"kind":"audio","cues":[{"time":0.25,"asset":"boom.wav","volume":0.5}]},
          {"kind":"event","events":[{"time":1,"name":"end"}]}]}
        """);
        // 2 seconds out of a 4-second duration normalizes to 0.5.
        Assert.Equal(0.5f, seq.Normalize(2f));
        Assert.True(CinematicSequence.SampleCamera(seq.Tracks[0], 0.25f, out var pos, out _, out float fov));
        // Sampling at 0.25, a quarter of the way between the keys at 0 and 1, gives position x 2
        // (a quarter of 8) and fov 50 (a quarter of the way from 40 to 80).
        Assert.Equal((new Vector3(2, 0, 0), 50f), (pos, fov));
        // A geometry track has no camera keys, so sampling it fails.
        Assert.False(CinematicSequence.SampleCamera(seq.Tracks[1], 0.25f, out _, out _, out _));
        Assert.Equal("Walk", seq.Tracks[1].ClipName);
        var cues = new List<AudioCue>();
        seq.CrossAudio(0f, 0.3f, cues);
        seq.CrossAudio(0.3f, 0.6f, cues);
        // The cue at 0.25 fires in the window from 0 to 0.3 and is not repeated in the window from
        // 0.3 to 0.6.
        Assert.Equal("boom.wav", Assert.Single(cues).Asset);
        var events = new List<string>();
        seq.CrossEvents(0.9f, seq.Normalize(10f), events); // clamped at the end: the final key fires once
        // 10 seconds normalizes to the end at 1, and the following zero-length window at 1 does
        // not fire the end event a second time.
        seq.CrossEvents(1f, 1f, events);
        Assert.Equal(new[] { "end" }, events);
    }
}
