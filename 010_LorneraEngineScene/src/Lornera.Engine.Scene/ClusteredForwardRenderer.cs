/*
 * Submit calls only append to per-frame lists (draws, instance matrices, particles). The exception
 * is SubmitSkinned, which writes its palette into a pooled bone buffer at once. EndFrame's
 * UploadFrame then creates or refreshes every GPU resource those records need, so Record can
 * assume material bind groups, per-view buffers and instance buffers exist. Many GPU objects live
 * across frames: pipelines cached by state key, materials by reference, per-view bind groups and
 * bone slots that grow and are reused, and render targets that follow the frame size. Calls must
 * run as BeginFrame, submits, EndFrame, with one frame open at a time.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene.Animation;
using Lornera.Engine.Scene.Render3D;
using Lornera.Engine.Shaders;

namespace Lornera.Engine.Scene;

/// <summary>
/// The engine's 3D forward renderer. Per frame: <see cref="BeginFrame"/> opens recording on a
/// <see cref="FrameRecorder"/>; <see cref="Submit(Mesh, StandardMaterial, in Matrix4x4)"/>,
/// <see cref="SubmitSkinned"/> and <see cref="SubmitParticles"/> queue work; <see cref="EndFrame"/> bins the
/// lights into a <see cref="ClusteredLightGrid"/> for <see cref="Camera"/>'s first view, uploads the
/// frame's uniforms and instance data, draws every view of the camera into a linear HDR target with the
/// clustered PBR shader (opaque, then blended back to front, then particles) and tone-maps it to the
/// backbuffer with the HDR composite shader. Shadows and the reflection probe are bound off.
/// </summary>
public sealed class ClusteredForwardRenderer : IDisposable
{
    /// <summary>
    /// Byte sizes of uniform blocks. UploadFrame fills CameraSize as 92 floats (view-projection in
    /// 0..15, camera position in 16..18, forward in 20..22, the rest zero). It fills
    /// ParticleCameraSize as 24 floats, EnvSize as 16 floats and CompositeSize as 12 floats.
    /// </summary>
    private const int CameraSize = 368, EnvSize = 64, CompositeSize = 48, ParticleCameraSize = 96;
    private const TextureFormat HdrFormat = TextureFormat.Rgba16Float, DepthFormat = TextureFormat.Depth32Float;

    private readonly IGraphicsDevice _device;
    private readonly TextureFormat _surfaceFormat;
    private readonly ClusteredLightGrid _grid = new();
    private readonly List<GpuLight> _lights = new();
    private readonly List<Matrix4x4> _instances = new();
    private readonly List<ParticleInstance> _particles = new();
    private readonly List<Draw> _draws = new();
    private readonly List<(int First, int Count, ParticleBlendMode Blend)> _particleBatches = new();
    /// <summary>
    /// Pool of bone storage buffers indexed by the order of skinned submissions within a frame. A
    /// slot is reused next frame and reallocated only when a palette outgrows it.
    /// </summary>
    private readonly List<(BufferId Buffer, BindGroupId Group, int Joints)> _bones = new();
    /// <summary>
    /// Keyed by object identity, so two materials with equal settings still get separate uniform
    /// buffers and bind groups.
    /// </summary>
    private readonly Dictionary<StandardMaterial, MaterialGpu> _materials = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<(bool Skinned, CullMode Cull, BlendState Blend), PipelineId> _pipelines = new();
    private readonly Dictionary<ParticleBlendMode, PipelineId> _particlePipelines = new();
    /// <summary>
    /// One entry per camera view, grown on demand and never shrunk; index v matches views[v] of the
    /// camera.
    /// </summary>
    private readonly List<(BufferId Camera, BindGroupId Frame, BufferId ParticleCamera, BindGroupId ParticleFrame)> _views = new();
    private readonly ShaderId _pbr, _skinned, _particle, _composite;
    private readonly BindGroupLayoutId _frameLayout, _materialLayout, _bonesLayout, _particleLayout, _compositeLayout;
    private readonly BufferId _lightBuffer, _envBuffer, _clusterParams, _clusterBuffer, _compositeParams;
    private readonly TextureId _white, _flatNormal, _black, _shadowMap, _probe;
    private readonly SamplerId _materialSampler, _shadowSampler, _clampSampler;
    private readonly PipelineId _compositePipeline;
    private readonly byte[] _lightBytes, _clusterBytes;
    private BufferId _instanceBuffer, _particleBuffer;
    private int _instanceCapacity, _particleCapacity;
    private TextureId _hdr, _depth;
    private BindGroupId _compositeGroup;
    private int _targetWidth, _targetHeight, _width, _height;
    private long _frame;
    private bool _disposed;

    private readonly record struct Draw(Mesh? Mesh, SkinnedMesh? Skinned, StandardMaterial Material, int FirstInstance, int InstanceCount, int Bones, float Distance);

    private sealed class MaterialGpu
    {
        public BufferId Uniform;
        public BindGroupId Group;
        public (TextureId, TextureId, TextureId, TextureId, SamplerId) Bound;
        public long LastFrame;
    }

    public ClusteredForwardRenderer(IGraphicsDevice device)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _surfaceFormat = device.Capabilities.PreferredSurfaceFormat;
        const ShaderStage VsFs = ShaderStage.Vertex | ShaderStage.Fragment, Fs = ShaderStage.Fragment;
        _pbr = device.CreateShaderModule(new ShaderModuleDesc(VsFs, BuiltinShaders.StandardPbrWgsl, label: "pbr"));
        _skinned = device.CreateShaderModule(new ShaderModuleDesc(VsFs, BuiltinShaders.SkinnedPbrWgsl, label: "pbr.skinned"));
        _particle = device.CreateShaderModule(new ShaderModuleDesc(VsFs, BuiltinShaders.ParticleWgsl, label: "particles"));
        _composite = device.CreateShaderModule(new ShaderModuleDesc(VsFs, BuiltinShaders.HdrCompositeWgsl, label: "hdr.composite"));
        // Binding numbers are the argument positions (see Layout), so this frame layout's nine
        // entries must match the BindGroupEntry numbers built in UploadFrame.
        _frameLayout = Layout("pbr.frame", (BindingType.UniformBuffer, VsFs), (BindingType.UniformBuffer, Fs), (BindingType.DepthTexture, Fs),
            (BindingType.ComparisonSampler, Fs), (BindingType.UniformBuffer, Fs), (BindingType.CubeTexture, Fs), (BindingType.Sampler, Fs),
            (BindingType.ReadOnlyStorageBuffer, Fs), (BindingType.UniformBuffer, Fs));
        _materialLayout = Layout("pbr.material", (BindingType.UniformBuffer, Fs), (BindingType.SampledTexture, Fs), (BindingType.SampledTexture, Fs),
            (BindingType.SampledTexture, Fs), (BindingType.SampledTexture, Fs), (BindingType.Sampler, Fs));
        _bonesLayout = Layout("pbr.bones", (BindingType.ReadOnlyStorageBuffer, ShaderStage.Vertex));
        _particleLayout = Layout("particles", (BindingType.UniformBuffer, ShaderStage.Vertex));
        _compositeLayout = Layout("hdr.composite", (BindingType.SampledTexture, Fs), (BindingType.SampledTexture, Fs), (BindingType.SampledTexture, Fs),
            (BindingType.Sampler, Fs), (BindingType.UniformBuffer, Fs), (BindingType.SampledTexture, Fs), (BindingType.SampledTexture, Fs));

        _lightBytes = new byte[ClusteredLightGrid.LightBufferSize(BuiltinShaders.MaxForwardLights)];
        _clusterBytes = new byte[_grid.ClusterBufferSize];
        _lightBuffer = Uniform(_lightBytes.Length, "pbr.lights");
        _envBuffer = Uniform(EnvSize, "pbr.env");
        _clusterParams = Uniform(ClusteredLightGrid.ShaderParamsSize, "pbr.clusterParams");
        _clusterBuffer = device.CreateBuffer(new BufferDesc(BufferUsage.Storage | BufferUsage.CopyDst, _clusterBytes.Length, label: "pbr.clusters"));
        _compositeParams = Uniform(CompositeSize, "hdr.params");

        _white = Texture1x1(255, 255, 255, 255, "white");
        _flatNormal = Texture1x1(128, 128, 255, 255, "flat-normal");
        _black = Texture1x1(0, 0, 0, 255, "black");
        _shadowMap = device.CreateTexture(new TextureDesc(1, 1, DepthFormat, 1, true, default, "shadow.off"));
        // The 24 zero bytes are one 4-byte texel for each of the six cube faces.
        _probe = device.CreateTexture(new TextureDesc(1, 1, TextureFormat.Rgba8Unorm, 1, false, new byte[24], "probe.off", cube: true));
        _materialSampler = device.CreateSampler(SamplerDesc.LinearRepeat);
        _shadowSampler = device.CreateSampler(SamplerDesc.Shadow);
        _clampSampler = device.CreateSampler(SamplerDesc.LinearClamp);
        _compositePipeline = device.CreateRenderPipeline(new RenderPipelineDesc(_composite, Array.Empty<VertexBufferLayout>(), _surfaceFormat,
            cull: CullMode.None, bindGroupLayouts: new[] { _compositeLayout }, label: "hdr.composite"));
    }

    /// <summary>The camera drawn by <see cref="EndFrame"/>; its views must be up to date (e.g. <see cref="Scene.Camera.UpdateMono"/>).</summary>
    public Camera? Camera { get; set; }
    /// <summary>The recorder between <see cref="BeginFrame"/> and <see cref="EndFrame"/>; null when no frame is open.</summary>
    public FrameRecorder? ActiveRecorder { get; private set; }
    public Vector3 SkyColor { get; set; } = new(0.45f, 0.55f, 0.7f);
    public Vector3 GroundColor { get; set; } = new(0.22f, 0.2f, 0.18f);
    /// <summary>Diffuse ambient strength of the sky/ground environment.</summary>
    public float AmbientIntensity { get; set; } = 1f;
    /// <summary>Glossy environment reflection strength.</summary>
    public float Reflections { get; set; } = 1f;
    public Vector3 FogColor { get; set; } = new(0.6f, 0.65f, 0.7f);
    /// <summary>Exponential fog density per world unit; 0 = off.</summary>
    public float FogDensity { get; set; }
    public float Exposure { get; set; } = 1f;
    public TonemapMode Tonemap { get; set; } = TonemapMode.Aces;
    public IReadOnlyList<GpuLight> Lights => _lights;
    /// <summary>Scene draw calls recorded by the last <see cref="EndFrame"/>.</summary>
    public int DrawCalls { get; private set; }
    /// <summary>Mesh instances drawn by the last <see cref="EndFrame"/>.</summary>
    public int Instances { get; private set; }

    /// <summary>Replace the light list (at most <see cref="BuiltinShaders.MaxForwardLights"/> are used).</summary>
    public void SetLights(IReadOnlyList<GpuLight> lights)
    {
        ArgumentNullException.ThrowIfNull(lights);
        _lights.Clear();
        for (int i = 0; i < lights.Count && i < BuiltinShaders.MaxForwardLights; i++)
        {
            lights[i].Validate();
            _lights.Add(lights[i]);
        }
    }

    public void BeginFrame(FrameRecorder recorder, int width = 0, int height = 0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (ActiveRecorder != null) throw new InvalidOperationException("A renderer frame is already open.");
        ActiveRecorder = recorder ?? throw new ArgumentNullException(nameof(recorder));
        // A width or height of 0 falls back to the surface size, clamped to at least 1 so the
        // render targets are never zero-sized.
        _width = width > 0 ? width : Math.Max(1, _device.SurfaceWidth);
        _height = height > 0 ? height : Math.Max(1, _device.SurfaceHeight);
        // The frame counter lets a material's uniform upload happen once per frame and lets
        // eviction measure how long a material has gone unused.
        _frame++;
        _draws.Clear(); _instances.Clear(); _particles.Clear(); _particleBatches.Clear();
    }

    /// <summary>
    /// Wraps the single matrix as a one-element span without copying it, so both overloads share
    /// one path.
    /// </summary>
    public void Submit(Mesh mesh, StandardMaterial material, in Matrix4x4 world) =>
        Submit(mesh, material, MemoryMarshal.CreateReadOnlySpan(in world, 1));

    /// <summary>Draw <paramref name="mesh"/> once per world matrix in one instanced call.</summary>
    public void Submit(Mesh mesh, StandardMaterial material, ReadOnlySpan<Matrix4x4> worlds)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(material);
        RequireFrame();
        if (worlds.IsEmpty) return;
        // The draw records where its matrices start in the shared instance list. Only the first
        // matrix's eye distance is kept, and only the blended ordering in EndFrame uses it.
        _draws.Add(new Draw(mesh, null, material, _instances.Count, worlds.Length, -1, EyeDistance(worlds[0].Translation)));
        foreach (ref readonly Matrix4x4 m in worlds) _instances.Add(m);
    }

    /// <summary>Draw a skinned mesh with <paramref name="palette"/> (world-space skinning matrices, see <see cref="SkinnedModel.SamplePalette"/>).</summary>
    public void SubmitSkinned(SkinnedMesh mesh, StandardMaterial material, Matrix4x4[] palette, ref Matrix4x4 world)
    {
        ArgumentNullException.ThrowIfNull(mesh);
        ArgumentNullException.ThrowIfNull(material);
        ArgumentNullException.ThrowIfNull(palette);
        var recorder = RequireFrame();
        if (palette.Length < mesh.JointCount) throw new ArgumentException("The palette has fewer matrices than the mesh has joints.", nameof(palette));
        // The slot is the number of skinned draws already queued this frame: the first skinned
        // submit uses slot 0, the second slot 1, and so on.
        int slot = _draws.Count(d => d.Bones >= 0);
        // A new slot is added when the pool is exhausted, and an existing one is replaced when its
        // buffer holds fewer matrices than this palette; each matrix takes 64 bytes.
        if (slot == _bones.Count || _bones[slot].Joints < palette.Length)
        {
            if (slot < _bones.Count) { _device.DestroyBindGroup(_bones[slot].Group); _device.DestroyBuffer(_bones[slot].Buffer); }
            var buffer = _device.CreateBuffer(new BufferDesc(BufferUsage.Storage | BufferUsage.CopyDst, palette.Length * 64, label: "pbr.bones"));
            var group = _device.CreateBindGroup(new BindGroupDesc(_bonesLayout, new[] { BindGroupEntry.ReadOnlyStorageBuffer(0, buffer) }, "pbr.bones"));
            if (slot == _bones.Count) _bones.Add((buffer, group, palette.Length)); else _bones[slot] = (buffer, group, palette.Length);
        }
        // Unlike other submits, the palette is written into the recorder now, so the caller may
        // reuse or change the array as soon as this returns.
        recorder.WriteBuffer(_bones[slot].Buffer, 0, MemoryMarshal.AsBytes(palette.AsSpan()));
        _draws.Add(new Draw(null, mesh, material, 0, 1, slot, EyeDistance(world.Translation)));
    }

    /// <summary>Queue camera-facing particles (drawn after the scene, depth-tested, not depth-written).</summary>
    public void SubmitParticles(ReadOnlySpan<ParticleInstance> particles, ParticleBlendMode blend)
    {
        RequireFrame();
        if (particles.IsEmpty) return;
        _particleBatches.Add((_particles.Count, particles.Length, blend));
        foreach (ref readonly ParticleInstance p in particles) _particles.Add(p);
    }

    /// <summary>Upload the frame, record the scene and composite passes, and close the frame.</summary>
    public void EndFrame()
    {
        // The finally block clears ActiveRecorder even when drawing throws, so the next BeginFrame
        // is not refused with the frame still marked open.
        var r = RequireFrame();
        try
        {
            var camera = Camera ?? throw new InvalidOperationException("ClusteredForwardRenderer needs a Camera to end a frame.");
            ReadOnlySpan<View> views = camera.Views;
            // Uploading comes first because it creates the material bind groups, per-view buffers
            // and instance buffers that Record looks up. Calling Record before it would fail on
            // the material dictionary lookup.
            UploadFrame(r, camera, views);
            EnsureTargets();
            r.BeginRenderPass(new RenderPassDesc(new ColorAttachment(_hdr, LoadOp.Clear, camera.ClearColor), true, _depth, 1f));
            DrawCalls = Instances = 0;
            for (int v = 0; v < views.Length; v++)
            {
                Rect vp = views[v].Viewport;
                // Viewport rectangles are fractions of the frame, scaled here to pixels; for
                // example a 0.5-wide view on a 1920-pixel frame spans 960 pixels.
                r.SetViewport(vp.X * _width, vp.Y * _height, vp.Width * _width, vp.Height * _height);
                // Opaque draws go first in submission order and write depth. Blended draws follow
                // sorted farthest first by their stored eye distance, then particles, so both are
                // depth-tested against the finished opaque scene.
                foreach (var d in _draws) if (!d.Material.Blend.Enabled) Record(r, d, v);
                foreach (var d in _draws.Where(d => d.Material.Blend.Enabled).OrderByDescending(d => d.Distance)) Record(r, d, v);
                foreach (var (first, count, blend) in _particleBatches)
                {
                    r.SetPipeline(ParticlePipeline(blend));
                    r.SetBindGroup(0, _views[v].ParticleFrame);
                    r.SetVertexBuffer(0, _particleBuffer);
                    // Six vertices per particle instance; the first-instance argument selects this
                    // batch's range in the shared particle buffer.
                    r.Draw(6, (uint)count, 0, (uint)first);
                    DrawCalls++;
                }
            }
            r.EndRenderPass();
            r.BeginRenderPass(new RenderPassDesc(ColorAttachment.ClearBackbuffer(new Color(0f, 0f, 0f))));
            r.SetPipeline(_compositePipeline);
            r.SetBindGroup(0, _compositeGroup);
            // A three-vertex draw with no vertex buffer reads the HDR target through the composite
            // bind group and writes the backbuffer.
            r.Draw(3);
            r.EndRenderPass();
            // Eviction runs only after a successful frame, when every material used this frame
            // already has its LastFrame set.
            EvictMaterials();
        }
        finally
        {
            ActiveRecorder = null;
        }
    }

    private void Record(FrameRecorder r, in Draw d, int view)
    {
        bool skinned = d.Skinned != null;
        // Pipeline choice depends on skinning, cull mode and blend state; each combination is
        // built once and cached.
        r.SetPipeline(ScenePipeline(skinned, d.Material.Cull, d.Material.Blend));
        r.SetBindGroup(0, _views[view].Frame);
        r.SetBindGroup(1, _materials[d.Material].Group);
        if (skinned)
        {
            // Skinned draws bind their bone slot as group 2 and draw a single instance; their
            // world placement is already in the palette.
            r.SetBindGroup(2, _bones[d.Bones].Group);
            r.SetVertexBuffer(0, d.Skinned!.VertexBuffer);
            r.SetIndexBuffer(d.Skinned.IndexBuffer, d.Skinned.IndexFormat);
            r.DrawIndexed((uint)d.Skinned.IndexCount);
        }
        else
        {
            r.SetVertexBuffer(0, d.Mesh!.VertexBuffer);
            // Static meshes take per-instance world matrices from vertex slot 1, starting at this
            // draw's offset in the instance buffer.
            r.SetVertexBuffer(1, _instanceBuffer);
            r.SetIndexBuffer(d.Mesh.IndexBuffer, d.Mesh.IndexFormat);
            r.DrawIndexed((uint)d.Mesh.IndexCount, (uint)d.InstanceCount, 0, 0, (uint)d.FirstInstance);
        }
        DrawCalls++;
        Instances += d.InstanceCount;
    }

    private void UploadFrame(FrameRecorder r, Camera camera, ReadOnlySpan<View> views)
    {
        // Lights are binned once, against the first view: every eye looks clusters up in that space.
        View primary = views[0];
        // Clusters and light assignment use only the first view's projection and view matrix, then
        // all lights, cluster lists and cluster parameters are written once for every view.
        _grid.BuildClusters(primary.ProjectionMatrix, camera.NearPlane, camera.FarPlane);
        _grid.AssignLights(_lights, primary.ViewMatrix);
        ClusteredLightGrid.PackLightBuffer(_lights, BuiltinShaders.MaxForwardLights, _lightBytes);
        _grid.PackClusterBuffer(_clusterBytes);
        Span<byte> clusterParams = stackalloc byte[ClusteredLightGrid.ShaderParamsSize];
        _grid.PackShaderParams(primary.ViewMatrix, clusterParams);
        r.WriteBuffer(_lightBuffer, 0, _lightBytes);
        r.WriteBuffer(_clusterBuffer, 0, _clusterBytes);
        r.WriteBuffer(_clusterParams, 0, clusterParams);
        // Env block as four vec4s: sky color with ambient strength, ground color with reflections,
        // fog color with density, and exposure.
        WriteFloats(r, _envBuffer, stackalloc float[16]
        {
            SkyColor.X, SkyColor.Y, SkyColor.Z, AmbientIntensity,
            GroundColor.X, GroundColor.Y, GroundColor.Z, Reflections,
            FogColor.X, FogColor.Y, FogColor.Z, FogDensity,
            Exposure, 0f, 0f, 0f,
        });
        // Exposure sits in float 0 and the tone-map mode, cast to float, in float 3.
        WriteFloats(r, _compositeParams, stackalloc float[12] { Exposure, 0f, 0f, (float)Tonemap, 1f, 1f, 0f, 0f, 0f, 0f, 0f, 0f });

        // Per-view resources are created lazily; a camera that gains views gets new buffers and
        // bind groups, while a smaller count leaves the extra entries unused.
        while (_views.Count < views.Length)
        {
            var cam = Uniform(CameraSize, "pbr.camera");
            var pcam = Uniform(ParticleCameraSize, "particles.camera");
            var frame = _device.CreateBindGroup(new BindGroupDesc(_frameLayout, new[]
            {
                BindGroupEntry.UniformBuffer(0, cam), BindGroupEntry.UniformBuffer(1, _lightBuffer),
                BindGroupEntry.DepthTexture(2, _shadowMap), BindGroupEntry.ComparisonSampler(3, _shadowSampler),
                BindGroupEntry.UniformBuffer(4, _envBuffer), BindGroupEntry.CubeTexture(5, _probe),
                BindGroupEntry.SamplerEntry(6, _clampSampler), BindGroupEntry.ReadOnlyStorageBuffer(7, _clusterBuffer),
                BindGroupEntry.UniformBuffer(8, _clusterParams),
            }, "pbr.frame"));
            var pframe = _device.CreateBindGroup(new BindGroupDesc(_particleLayout, new[] { BindGroupEntry.UniformBuffer(0, pcam) }, "particles.frame"));
            _views.Add((cam, frame, pcam, pframe));
        }
        Span<float> c = stackalloc float[CameraSize / 4];
        Span<float> pc = stackalloc float[ParticleCameraSize / 4];
        for (int v = 0; v < views.Length; v++)
        {
            // Inverting the view matrix gives the camera's world transform: row 4 is its position,
            // row 3 its backward axis (negated here for forward), and rows 1 and 2 its right and
            // up axes.
            Matrix4x4.Invert(views[v].ViewMatrix, out Matrix4x4 eye);
            // The whole block is zeroed first so padding, the w lanes and fields not written here
            // upload as zero rather than last view's values.
            c.Clear();
            Copy(views[v].ViewProjection, c);
            c[16] = eye.M41; c[17] = eye.M42; c[18] = eye.M43;           // camPos, w = 0: shadows off
            c[20] = -eye.M31; c[21] = -eye.M32; c[22] = -eye.M33;        // camFwd, w = 0 cascades
            r.WriteBuffer(_views[v].Camera, 0, MemoryMarshal.AsBytes(c));
            pc.Clear();
            Copy(views[v].ViewProjection, pc);
            pc[16] = eye.M11; pc[17] = eye.M12; pc[18] = eye.M13;        // camera right
            pc[20] = eye.M21; pc[21] = eye.M22; pc[22] = eye.M23;        // camera up
            r.WriteBuffer(_views[v].ParticleCamera, 0, MemoryMarshal.AsBytes(pc));
        }

        if (_instances.Count > 0)
        {
            // Instance and particle buffers grow only when the frame's count exceeds capacity;
            // their whole contents are rewritten each frame, so growing without copying loses
            // nothing.
            Grow(ref _instanceBuffer, ref _instanceCapacity, _instances.Count, 64, "pbr.instances");
            r.WriteBuffer(_instanceBuffer, 0, MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(_instances)));
        }
        if (_particles.Count > 0)
        {
            Grow(ref _particleBuffer, ref _particleCapacity, _particles.Count, 48, "particles.instances");
            r.WriteBuffer(_particleBuffer, 0, MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(_particles)));
        }
        Span<byte> uniform = stackalloc byte[StandardMaterial.UniformSize];
        foreach (var d in _draws)
        {
            var gpu = MaterialFor(d.Material);
            // A material shared by several draws gets its uniform packed and uploaded once per
            // frame; MaterialFor still runs for every draw so its bind group exists before
            // recording.
            if (gpu.LastFrame == _frame) continue;
            gpu.LastFrame = _frame;
            d.Material.PackUniform(uniform);
            r.WriteBuffer(gpu.Uniform, 0, uniform);
        }
    }

    private MaterialGpu MaterialFor(StandardMaterial m)
    {
        if (!_materials.TryGetValue(m, out var gpu))
            _materials[m] = gpu = new MaterialGpu { Uniform = Uniform(StandardMaterial.UniformSize, "pbr.material") };
        // Bind-group inputs are the four texture handles and the sampler. Any change in one
        // rebuilds the group, while the uniform buffer is kept.
        var bound = (m.BaseColorTexture, m.MetallicRoughnessTexture, m.NormalTexture, m.EmissiveTexture, m.Sampler);
        if (gpu.Group.IsValid && bound == gpu.Bound) return gpu;
        if (gpu.Group.IsValid) _device.DestroyBindGroup(gpu.Group);
        gpu.Bound = bound;
        // Unset textures fall back to white, a flat normal (128, 128, 255) for the normal slot,
        // and the default linear repeat sampler.
        gpu.Group = _device.CreateBindGroup(new BindGroupDesc(_materialLayout, new[]
        {
            BindGroupEntry.UniformBuffer(0, gpu.Uniform),
            BindGroupEntry.SampledTexture(1, m.BaseColorTexture.IsValid ? m.BaseColorTexture : _white),
            BindGroupEntry.SampledTexture(2, m.MetallicRoughnessTexture.IsValid ? m.MetallicRoughnessTexture : _white),
            BindGroupEntry.SampledTexture(3, m.NormalTexture.IsValid ? m.NormalTexture : _flatNormal),
            BindGroupEntry.SampledTexture(4, m.EmissiveTexture.IsValid ? m.EmissiveTexture : _white),
            BindGroupEntry.SamplerEntry(5, m.Sampler.IsValid ? m.Sampler : _materialSampler),
        }, "pbr.material"));
        return gpu;
    }

    // Materials not drawn for a while (e.g. dropped tint variants) release their uniform and bind group.
    private void EvictMaterials()
    {
        // Nothing is evicted until more than 1024 materials are cached. Past that, any material
        // not drawn in the last 120 frames loses its buffer and bind group.
        if (_materials.Count <= 1024) return;
        // The matches are copied into an array first so entries can be removed from the dictionary
        // during the loop.
        foreach (var (m, gpu) in _materials.Where(p => _frame - p.Value.LastFrame > 120).ToArray())
        {
            _device.DestroyBindGroup(gpu.Group);
            _device.DestroyBuffer(gpu.Uniform);
            _materials.Remove(m);
        }
    }

    private PipelineId ScenePipeline(bool skinned, CullMode cull, BlendState blend)
    {
        var key = (skinned, cull, blend);
        if (_pipelines.TryGetValue(key, out var id)) return id;
        var layouts = skinned ? new[] { SkinnedVertex.Layout } : new[] { MeshPrimitives.VertexLayout, MeshPrimitives.InstanceLayout };
        var groups = skinned ? new[] { _frameLayout, _materialLayout, _bonesLayout } : new[] { _frameLayout, _materialLayout };
        // Blended pipelines test depth but never write it, so transparent surfaces don't hide each
        // other or later particles.
        id = _device.CreateRenderPipeline(new RenderPipelineDesc(skinned ? _skinned : _pbr, layouts, HdrFormat, cull: cull, blend: blend,
            depthTest: true, depthWrite: !blend.Enabled, depthFormat: DepthFormat, bindGroupLayouts: groups, label: skinned ? "pbr.skinned" : "pbr"));
        _pipelines[key] = id;
        return id;
    }

    private PipelineId ParticlePipeline(ParticleBlendMode mode)
    {
        if (_particlePipelines.TryGetValue(mode, out var id)) return id;
        // Per-instance layout of three vec4s in 48 bytes, matching the stride Grow uses for the
        // particle buffer.
        var layout = new VertexBufferLayout(48, new[]
        {
            new VertexAttribute(0, VertexFormat.Float32x4, 0),
            new VertexAttribute(1, VertexFormat.Float32x4, 16),
            new VertexAttribute(2, VertexFormat.Float32x4, 32),
        }, perInstance: true);
        id = _device.CreateRenderPipeline(new RenderPipelineDesc(_particle, new[] { layout }, HdrFormat, cull: CullMode.None,
            blend: mode == ParticleBlendMode.Additive ? BlendState.Additive : BlendState.AlphaBlend, depthTest: true, depthWrite: false,
            depthFormat: DepthFormat, bindGroupLayouts: new[] { _particleLayout }, label: "particles"));
        _particlePipelines[mode] = id;
        return id;
    }

    private void EnsureTargets()
    {
        // Targets are recreated only on the first frame or a size change. The composite bind group
        // references the HDR texture, so it is destroyed and rebuilt with it.
        if (_hdr.IsValid && _targetWidth == _width && _targetHeight == _height) return;
        if (_hdr.IsValid) { _device.DestroyBindGroup(_compositeGroup); _device.DestroyTexture(_hdr); _device.DestroyTexture(_depth); }
        _targetWidth = _width; _targetHeight = _height;
        _hdr = _device.CreateTexture(new TextureDesc(_width, _height, HdrFormat, 1, true, default, "hdr.scene"));
        _depth = _device.CreateTexture(new TextureDesc(_width, _height, DepthFormat, 1, true, default, "hdr.depth", sampleable: false));
        // Composite bindings 1, 2, 5 and 6 are filled with the black and white placeholder
        // textures.
        _compositeGroup = _device.CreateBindGroup(new BindGroupDesc(_compositeLayout, new[]
        {
            BindGroupEntry.SampledTexture(0, _hdr), BindGroupEntry.SampledTexture(1, _black), BindGroupEntry.SampledTexture(2, _white),
            BindGroupEntry.SamplerEntry(3, _clampSampler), BindGroupEntry.UniformBuffer(4, _compositeParams),
            BindGroupEntry.SampledTexture(5, _black), BindGroupEntry.SampledTexture(6, _black),
        }, "hdr.composite"));
    }

    private FrameRecorder RequireFrame() =>
        ActiveRecorder ?? throw new InvalidOperationException("Submit between BeginFrame and EndFrame.");

    /// <summary>
    /// View-space length from the first view of the current Camera at submit time; with no camera
    /// or no views every draw gets 0, and blended order falls back to submission order.
    /// </summary>
    private float EyeDistance(Vector3 p) => Camera is { ViewCount: > 0 } cam ? Vector3.Transform(p, cam.Views[0].ViewMatrix).Length() : 0f;

    private void Grow(ref BufferId buffer, ref int capacity, int count, int stride, string label)
    {
        if (count <= capacity) return;
        if (buffer.IsValid) _device.DestroyBuffer(buffer);
        // Capacity rounds up to a power of two with a floor of 256; for example 300 instances
        // become 512, a 32768-byte buffer at stride 64.
        capacity = Math.Max(256, (int)BitOperations.RoundUpToPowerOf2((uint)count));
        buffer = _device.CreateBuffer(new BufferDesc(BufferUsage.Vertex | BufferUsage.CopyDst, capacity * stride, label: label));
    }

    private BindGroupLayoutId Layout(string label, params (BindingType Type, ShaderStage Stages)[] entries)
    {
        var e = new BindGroupLayoutEntry[entries.Length];
        // Binding numbers follow argument order, starting at 0.
        for (int i = 0; i < e.Length; i++) e[i] = new BindGroupLayoutEntry(i, entries[i].Type, entries[i].Stages);
        return _device.CreateBindGroupLayout(new BindGroupLayoutDesc(e, label));
    }

    private BufferId Uniform(int size, string label) =>
        _device.CreateBuffer(new BufferDesc(BufferUsage.Uniform | BufferUsage.CopyDst, size, label: label));

    private TextureId Texture1x1(byte r, byte g, byte b, byte a, string label) =>
        _device.CreateTexture(new TextureDesc(1, 1, TextureFormat.Rgba8Unorm, 1, false, new[] { r, g, b, a }, label));

    /// <summary>
    /// Copies the matrix's 16 floats row by row into the start of dst.
    /// </summary>
    private static void Copy(in Matrix4x4 m, Span<float> dst) =>
        MemoryMarshal.Cast<Matrix4x4, float>(MemoryMarshal.CreateReadOnlySpan(in m, 1)).CopyTo(dst);

    private static void WriteFloats(FrameRecorder r, BufferId buffer, ReadOnlySpan<float> values) =>
        r.WriteBuffer(buffer, 0, MemoryMarshal.AsBytes(values));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var gpu in _materials.Values) { _device.DestroyBindGroup(gpu.Group); _device.DestroyBuffer(gpu.Uniform); }
        foreach (var b in _bones) { _device.DestroyBindGroup(b.Group); _device.DestroyBuffer(b.Buffer); }
        foreach (var v in _views)
        {
            _device.DestroyBindGroup(v.Frame); _device.DestroyBindGroup(v.ParticleFrame);
            _device.DestroyBuffer(v.Camera); _device.DestroyBuffer(v.ParticleCamera);
        }
        foreach (var p in _pipelines.Values.Concat(_particlePipelines.Values).Append(_compositePipeline)) _device.DestroyPipeline(p);
        if (_hdr.IsValid) { _device.DestroyBindGroup(_compositeGroup); _device.DestroyTexture(_hdr); _device.DestroyTexture(_depth); }
        // Instance and particle buffers stay invalid until a frame first needs them, hence the
        // validity check.
        foreach (var b in new[] { _lightBuffer, _envBuffer, _clusterParams, _clusterBuffer, _compositeParams, _instanceBuffer, _particleBuffer })
            if (b.IsValid) _device.DestroyBuffer(b);
        foreach (var t in new[] { _white, _flatNormal, _black, _shadowMap, _probe }) _device.DestroyTexture(t);
        foreach (var s in new[] { _materialSampler, _shadowSampler, _clampSampler }) _device.DestroySampler(s);
        foreach (var l in new[] { _frameLayout, _materialLayout, _bonesLayout, _particleLayout, _compositeLayout }) _device.DestroyBindGroupLayout(l);
        foreach (var s in new[] { _pbr, _skinned, _particle, _composite }) _device.DestroyShaderModule(s);
    }
}
