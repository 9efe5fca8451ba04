/*
 * Turns a world's components into draw submissions for a ClusteredForwardRenderer and keeps the
 * meshes, materials, models and per-component transforms that those submissions need from one
 * frame to the next. ApplyLights and ApplyRenderSettings are separate calls. SubmitMeshes draws
 * mesh renderers, skinned models, tile maps and LOD groups, then calls SubmitTerrain, which draws
 * terrain, water and grass in that order. Tile and grass caches record the pass that last saw each
 * component and the world that owns it, so a pass prunes only its own world's unseen entries.
 * Cleanup helpers gather exceptions into a list so that one failure does not stop the release of
 * the remaining resources.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Scene;
using Lornera.Engine.Graphics;
using Lornera.Engine.Shaders;
using Lornera.Engine.Assets;

namespace Lornera.Engine.Framework;

/// <summary>
/// Bridges the world to the scene layer: resolves the active <see cref="CameraComponent"/>, gathers
/// lights, applies render settings, and turns every <see cref="MeshRendererComponent"/> into renderer submissions.
/// </summary>
public sealed partial class WorldRenderSystem : IDisposable
{
    /// <summary>
    /// Required by the constructor and passed to model and skinned-model disposal.
    /// </summary>
    readonly IGraphicsDevice _device;
    const int MaxPendingRenderRecordingUses = 256;
    const int MaxPendingSourceRecordingUses = 4096;
    int _assetSourceOperationCount;
    int _proceduralResourceOperationCount;
    bool _disposed;
    long _sourceModelUseStamp;
    long _sourceModelResidentBytes;
    public const int MaxStaticModelCacheEntries = 128;
    public const int MaxSkinnedModelCacheEntries = 64;
    public const int MaxPreparedStaticModelCacheEntries = 1;
    /// <summary>
    /// 512 * 1024 * 1024 = 536,870,912 bytes, which still fits in int arithmetic before it widens
    /// to long.
    /// </summary>
    public const long MaxSourceModelResidentBytes = 512 * 1024 * 1024;
    /// <summary>
    /// 256 * 1024 * 1024 = 268,435,456 bytes.
    /// </summary>
    public const long MaxSourceModelInputBytes = 256 * 1024 * 1024;
    public const int MaxGltfDependencyAddresses = 4096;
    public const int MaxProceduralMaterialCacheEntries = 1024;
    public const int MaxTintVariantCacheEntries = 1024;
    public const int MaxJointIndexCacheEntries = 4096;

    Func<string, string> _resolveAssetPath;
    Func<string, byte[]> _readAssetBytes;
    Func<string, string> _resolveCookedMeshPath;

    public Func<string, string> ResolveAssetPath
    {
        get => _resolveAssetPath;
        // Assigning while disposed throws before anything is compared or reset.
        set
        {
            ThrowIfDisposed();
            // Reassigning the same delegate instance is a no-op, so the caches are kept; any other
            // value, null included, resets the asset source caches before it is stored.
            if (ReferenceEquals(_resolveAssetPath, value)) return;
            ResetAssetSourceCaches();
            _resolveAssetPath = value;
        }
    }
    public Func<string, byte[]> ReadAssetBytes
    {
        get => _readAssetBytes;
        set
        {
            ThrowIfDisposed();
            // Follows the same rule as ResolveAssetPath: only a different delegate instance resets
            // the source caches.
            if (ReferenceEquals(_readAssetBytes, value)) return;
            ResetAssetSourceCaches();
            _readAssetBytes = value;
        }
    }
    public Func<string, string> ResolveCookedMeshPath
    {
        get => _resolveCookedMeshPath;
        set
        {
            ThrowIfDisposed();
            // Follows the same reference-equality rule as the other two source delegates.
            if (ReferenceEquals(_resolveCookedMeshPath, value)) return;
            ResetAssetSourceCaches();
            _resolveCookedMeshPath = value;
        }
    }

    /// <summary>
    /// Returns normally for a null or empty list; rethrows a single failure with its original stack
    /// trace; wraps two or more in an AggregateException carrying the message.
    /// </summary>
    static void ThrowCleanupFailures(string message, List<Exception>? failures)
    {
        if (failures is null || failures.Count == 0) return;
        // ExceptionDispatchInfo.Throw never returns, so the aggregate below is reached only with
        // two or more failures.
        if (failures.Count == 1) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        throw new AggregateException(message, failures);
    }

    /// <summary>
    /// These Try helpers record a failure instead of propagating it, so a caller can keep releasing
    /// the other resources and report everything at the end through ThrowCleanupFailures.
    /// </summary>
    static void TryReturnPooled<T>(T[] array, List<Exception> failures)
    {
        try { ArrayPool<T>.Shared.Return(array); }
        catch (Exception ex) { failures.Add(ex); }
    }

    static void TryDisposeMesh(Mesh mesh, List<Exception> failures)
    {
        try { mesh.Dispose(); }
        catch (Exception ex) { failures.Add(ex); }
    }

    static void TryDisposeModel(LoadedModel model, IGraphicsDevice device, List<Exception> failures)
    {
        try { model.Dispose(device); }
        catch (Exception ex) { failures.Add(ex); }
    }

    static void TryDisposeSkinned(LoadedSkinned model, IGraphicsDevice device, List<Exception> failures)
    {
        try { model.Dispose(device); }
        catch (Exception ex) { failures.Add(ex); }
    }

    /// <summary>
    /// Keyed by shape; the constructor reserves six slots for it.
    /// </summary>
    readonly Dictionary<PrimitiveShape, Mesh> _primitives = new();
    readonly Dictionary<MaterialKey, StandardMaterial> _materials = new();
    readonly List<GpuLight> _lights = new();
    readonly Dictionary<string, LoadedModel> _models = new();              // cache keyed by asset path
    ConcurrentDictionary<string, PreparedStaticModel> _prepared = new();    // cache keyed by asset identity
    readonly Dictionary<string, LoadedSkinned> _skinned = new();           // skinned model cache
    /// <summary>
    /// Maps a (model, joint name) pair to a joint index.
    /// </summary>
    readonly Dictionary<(string model, string joint), int> _jointIndex = new();
    readonly List<RenderRecordingUse> _renderRecordingUses = new(8);
    readonly List<SourceRecordingUse> _sourceRecordingUses = new(32);
    /// <summary>
    /// Keyed by the base material together with a uint tint value.
    /// </summary>
    readonly Dictionary<(StandardMaterial, uint), StandardMaterial> _tintVariants = new();

    // Distinct tile maps are cached independently. The same map can therefore be submitted from several
    // cameras/views in one frame without sharing scratch state or rewriting another view's frozen snapshots.
    const int MaxTileCacheLayers = 64;
    /// <summary>
    /// 16 * 16 = 256 palette entries, so MaxTileBatches below comes to 257.
    /// </summary>
    const int MaxTileCachePaletteEntries = 16 * 16;
    const int MaxTileBatches = MaxTileCachePaletteEntries + 1;
    public const int MaxTileCacheEntries = 256;
    /// <summary>
    /// 256 * 1024 = 262,144 matrices across all tile cache entries.
    /// </summary>
    public const int MaxTileCachedMatrices = 256 * 1024;
    /// <summary>
    /// 16 * 256 * 256 = 1,048,576 grid cells.
    /// </summary>
    public const int MaxTileCachedCells = 16 * 256 * 256;
    int _tileCachedMatrixCapacity;
    int _tileCachedCellCapacity;
    /// <summary>
    /// Keyed by component reference, so each map instance gets its own entry even when two maps
    /// hold equal data.
    /// </summary>
    readonly Dictionary<TileMapComponent, TileCacheEntry> _tileTransforms = [];
    readonly List<TileMapComponent> _tilePrune = new(MaxTileCacheEntries);
    long _tilePass;
    long _tileUseStamp;
    public const int MaxTerrainMeshCacheEntries = 32;
    public const int MaxTerrainResolvedHeightmapAddresses = 256;
    public const int MaxLogicalAssetAddressChars = 4096;
    public const int MaxLogicalAssetAddressSegments = 256;
    public const int MaxTerrainHeightmapInputBytes = 64 * 1024 * 1024;
    public const int MaxTerrainPendingRecordingUses = 256;
    const int MaxTerrainHeightmapDimension = 4096;
    /// <summary>
    /// Computed in long: 4096 * 4096 = 16,777,216 pixels.
    /// </summary>
    const long MaxTerrainHeightmapPixels = (long)MaxTerrainHeightmapDimension * MaxTerrainHeightmapDimension;
    readonly Dictionary<TerrainMeshKey, TerrainMeshCacheEntry> _terrainMeshes = [];
    /// <summary>
    /// Ordinal comparison makes addresses that differ only in case separate keys.
    /// </summary>
    readonly Dictionary<string, ResolvedTerrainHeightmap> _terrainResolvedHeightmaps =
        new(StringComparer.Ordinal);
    /// <summary>
    /// These scratch collections are cleared at the start of each terrain pass and reused, so a
    /// pass does not allocate them.
    /// </summary>
    readonly HashSet<TerrainMeshKey> _terrainPassKeys = [];
    readonly List<TerrainMeshKey> _terrainOrderedKeys = new(MaxTerrainMeshCacheEntries);
    readonly List<TerrainPassItem> _terrainPassItems = new(MaxTerrainMeshCacheEntries);
    readonly List<StagedTerrainMesh> _stagedTerrainMeshes = new(MaxTerrainMeshCacheEntries);
    readonly List<TerrainRecordingUse> _terrainRecordingUses = new(32);
    readonly List<TerrainMeshKey> _terrainPruneKeys = new(MaxTerrainMeshCacheEntries);
    long _terrainUseStamp;
    long _terrainResolvedHeightmapUseStamp;
    /// <summary>
    /// Set on entry to SubmitTerrain; a nested call made while it is set throws.
    /// </summary>
    bool _terrainSubmissionInProgress;

    /// <summary>
    /// WaterPlaneCacheEntryCount reports 1 or 0 depending on whether _waterPlane is set.
    /// </summary>
    Mesh? _grassBlade;
    Mesh? _waterPlane;

    /// <summary>The number of entities with tile-map transform/layout cache entries.</summary>
    public int TileCacheEntryCount => _tileTransforms.Count;
    /// <summary>Authored tile transform entries retained across submitted layers.</summary>
    public int TileCachedMatrixCapacity => _tileCachedMatrixCapacity;
    /// <summary>Grid cell slots retained by all tile-map cache entries.</summary>
    public int TileCachedCellCapacity => _tileCachedCellCapacity;
    /// <summary>Times a tile cache was recomposed or its backing buffers were rewritten.</summary>
    public long TileCacheRebuildCount { get; private set; }
    /// <summary>Tile maps submitted after their per-frame cache budget and uncached fallback was exhausted.</summary>
    public long TileCacheBypassCount { get; private set; }
    public const int MaxGrassCacheEntries = 256;
    public const int MaxGrassCachedBlades = 256 * 1024;
    /// <summary>
    /// Sum of the extra lengths added by EnsureGrassCapacity; pooled arrays can be longer than
    /// requested, so this can exceed the blade count actually drawn.
    /// </summary>
    int _grassCachedCapacity;
    readonly Dictionary<GrassComponent, GrassCacheEntry> _grassTransforms = [];
    readonly List<GrassComponent> _grassPrune = new(MaxGrassCacheEntries);
    /// <summary>
    /// Advanced once per SubmitTerrain call; entries whose LastSeenPass differs from it are pruned
    /// for their world.
    /// </summary>
    long _grassPass;
    /// <summary>
    /// Monotonic counter for LRU order; the smallest stamp is evicted first.
    /// </summary>
    long _grassUseStamp;
    /// <summary>The number of entities with scatter-transform cache entries.</summary>
    public int GrassCacheEntryCount => _grassTransforms.Count;
    /// <summary>Blade transforms retained across all scatter caches.</summary>
    public int GrassCachedBladeCapacity => _grassCachedCapacity;
    /// <summary>Times a scatter miss rewrote transforms.</summary>
    public long GrassCacheRebuildCount { get; private set; }
    /// <summary>The authored terrain mesh entries retained across compatible entities and configurations.</summary>
    public int TerrainMeshCacheEntryCount => _terrainMeshes.Count;
    /// <summary>Complete terrain meshes committed from CPU geometry, including derived LOD chains.</summary>
    public long TerrainMeshBuildCount { get; private set; }
    /// <summary>Live authored heightmap address resolutions kept for committed cache keys.</summary>
    public int TerrainResolvedHeightmapAddressCount => _terrainResolvedHeightmaps.Count;
    internal int WaterPlaneCacheEntryCount => _waterPlane is not null ? 1 : 0;
    internal int PrimitiveMeshCacheEntryCount => _primitives.Count;
    internal int StaticModelCacheEntryCount => _models.Count;
    internal int SkinnedModelCacheEntryCount => _skinned.Count;
    internal int PreparedStaticModelCacheEntryCount => _prepared.Count;
    /// <summary>Exact source bytes currently retained by source-backed mesh/skin/dictionary snapshots.</summary>
    internal long SourceModelResidentBytes => _sourceModelResidentBytes;

    /// <summary>CPU-only read of an authored model's cached diagnostic; never loads, imports, or uploads.</summary>
    public Exception? GetCachedModelLoadError(string asset, bool skinned = false)
    {
        ThrowIfDisposed();
        // Also refuses to read while an asset source operation is running, just as submission
        // does.
        ThrowIfAssetSourceOperationInProgress("inspect model load errors");
        ValidateAuthoredModelAsset(asset);
        if (skinned)
        {
            // Looks only in the cache selected by skinned; a missing or non-failed entry gives
            // null, and so does a failed entry whose Error is null.
            return _skinned.TryGetValue(asset, out var model) && model.Failed ? model.Error?.CreateException() : null;
        }
        return _models.TryGetValue(asset, out var staticModel) && staticModel.Failed ? staticModel.Error?.CreateException() : null;
    }

    public WorldRenderSystem(IGraphicsDevice device)
    {
        // A null device throws immediately rather than failing later at disposal.
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // Pre-sizes the caches to their limits so that filling them up to the limit does not
        // rehash.
        _primitives.EnsureCapacity(6);
        _models.EnsureCapacity(MaxStaticModelCacheEntries);
        _skinned.EnsureCapacity(MaxSkinnedModelCacheEntries);
    }

    /// <summary>
    /// Resolves the camera to render through for <paramref name="world"/>, passing <paramref name="reuse"/> on to the
    /// scene camera resolver.
    /// </summary>
    public static Camera ResolveMainCamera(World world, Camera? reuse = null) =>
        SceneCameraResolver.ResolveMainCamera(world, reuse);

    /// <summary>Refreshes the renderer's light list from the active <see cref="LightComponent"/>s (falls back to one default light).</summary>
    public void ApplyLights(World world, ClusteredForwardRenderer renderer)
    {
        ThrowIfDisposed();
        // Cleared on every call, so lights from an earlier world or frame never carry over.
        _lights.Clear();
        foreach (var lc in world.Query<LightComponent>())
        {
            var e = lc.Entity;
            if (!lc.ActiveInHierarchy) continue;
            Matrix4x4 wm = e.Node.WorldMatrix;
            // Alpha is dropped; only RGB reaches the GPU light.
            Vector3 col = new(lc.Color.R, lc.Color.G, lc.Color.B);
            switch (lc.Type)
            {
                case LightType.Directional:
                    // -local-Z is the light's forward axis; TransformNormal ignores translation.
                    _lights.Add(GpuLight.Directional(Vector3.TransformNormal(-Vector3.UnitZ, wm), col, lc.Intensity));
                    break;
                case LightType.Point:
                    // Point lights use only the world position; their orientation is ignored.
                    _lights.Add(GpuLight.Point(wm.Translation, lc.Range, col, lc.Intensity));
                    break;
                case LightType.Spot:
                    _lights.Add(GpuLight.Spot(wm.Translation,
                        Vector3.TransformNormal(-Vector3.UnitZ, wm), lc.Range,
                        lc.SpotInnerAngleRadians, lc.SpotAngleRadians, col, lc.Intensity));
                    break;
                // An unknown enum value throws before SetLights, so the renderer keeps the light
                // list it already had.
                default: throw new InvalidOperationException($"Unsupported light type value {(int)lc.Type} on '{e.Name}'.");
            }
        }
        // Without any active light, a single fallback directional light is installed so that the
        // scene is not left unlit.
        if (_lights.Count == 0)
            _lights.Add(GpuLight.Directional(new Vector3(-0.4f, -1f, -0.3f), new Vector3(1f, 0.97f, 0.9f), 3.2f));
        renderer.SetLights(_lights);
    }

    /// <summary>Applies the first active <see cref="RenderSettingsComponent"/> (ambient, exposure).</summary>
    public void ApplyRenderSettings(World world, ClusteredForwardRenderer renderer)
    {
        ThrowIfDisposed();
        // The first active component in query order wins; with none, the renderer settings are
        // left as they were.
        foreach (var rs in world.Query<RenderSettingsComponent>())
            if (rs.ActiveInHierarchy) { rs.ApplyTo(renderer); break; }
    }

    /// <summary>Submits every active mesh renderer, skinned model, tile map, LOD group and terrain for drawing.</summary>
    public void SubmitMeshes(World world, ClusteredForwardRenderer renderer, Frustum? cull)
    {
        ThrowIfDisposed();
        ThrowIfAssetSourceOperationInProgress("submit meshes");
        foreach (var mr in world.Query<MeshRendererComponent>())
        {
            var e = mr.Entity;
            if (!mr.ActiveInHierarchy || !mr.Visible) continue;
            // A non-empty MeshAsset takes the model path, and Shape is ignored for that entity.
            if (!string.IsNullOrEmpty(mr.MeshAsset))
            {
                var model = GetModel(mr.MeshAsset);
                var m = e.Node.WorldMatrix;
                foreach (var (mesh, mat, local) in model.Draws)
                {
                    // In System.Numerics' row-vector order, the draw's local transform is applied
                    // before the entity's world matrix.
                    var view = local * m;
                    // Culled draws are neither tracked nor submitted.
                    if (IsCulled(cull, mesh, view)) continue;
                    // Model draws pass the model to tracking; primitive, terrain, water and grass
                    // submissions pass null.
                    TrackRenderRecordingUse(renderer, model);
                    renderer.Submit(mesh, mat, view);
                }
                continue;
            }
            var prim = GetPrimitive(mr.Shape);
            var m2 = e.Node.WorldMatrix;
            // Culling comes before the finiteness checks, so a culled primitive with non-finite
            // material values does not throw.
            if (IsCulled(cull, prim, m2)) continue;
            // One invalid renderer throws and aborts the rest of this call, including the skinned,
            // tile, LOD and terrain stages.
            if (!IsFinite(mr.Color) || !float.IsFinite(mr.Metallic) || !float.IsFinite(mr.Roughness)
                || !float.IsFinite(mr.Emissive.X) || !float.IsFinite(mr.Emissive.Y) || !float.IsFinite(mr.Emissive.Z))
                throw new ArgumentOutOfRangeException(nameof(mr), "Mesh material inputs must be finite.");
            var material = GetMaterial(mr.Color, mr.Metallic, mr.Roughness, mr.Emissive, mr.Additive, mr.Transparent);
            TrackRenderRecordingUse(renderer, null);
            renderer.Submit(prim, material, e.Node.WorldMatrix);
        }

        // Rigged (skinned) models: evaluate bones + per-joint draws following each entity's Node transform.
        foreach (var sk in world.Query<SkinnedMeshRendererComponent>())
        {
            var e = sk.Entity;
            if (!sk.ActiveInHierarchy || !sk.Visible) continue;
            // An empty model asset is skipped silently, whereas the mesh path falls back to a
            // primitive.
            if (string.IsNullOrEmpty(sk.ModelAsset)) continue;
            SubmitSkinned(sk, e.Node.WorldMatrix, renderer);
        }

        // Tile maps: every map seen this pass keeps its cache entry; entries of this world not seen are pruned.
        long tilePass;
        // Holding this lock covers the pass increment, the submissions and the pruning, so two
        // callers cannot interleave tile pass numbers.
        lock (_tileTransforms)
        {
            tilePass = ++_tilePass;
            foreach (var tile in world.Query<TileMapComponent>())
            {
                var e = tile.Entity;
                // The entry is refreshed before the active/visible check, so a hidden map keeps
                // its cache; only maps that drop out of the query lose their entries.
                if (_tileTransforms.TryGetValue(tile, out var cached))
                {
                    cached.OwnerWorld = world;
                    cached.LastSeenPass = tilePass;
                }
                if (!tile.ActiveInHierarchy || !tile.Visible) continue;
                SubmitTileMap(world, tile, e.Node.WorldMatrix, renderer, tilePass);
            }
            PruneTileCache(world, tilePass);
        }

        // LOD groups: pick one authored level by camera distance and draw it.
        var cam = renderer.Camera;
        // With no camera the eye sits at the origin, so LOD levels are chosen by distance from
        // there.
        Vector3 eye = cam?.Node.WorldPosition ?? Vector3.Zero;
        foreach (var lod in world.Query<LodGroupComponent>())
        {
            var e = lod.Entity;
            if (!lod.ActiveInHierarchy || !lod.Visible || lod.Group is null || lod.Group.LevelCount == 0)
                continue;
            var m = e.Node.WorldMatrix;
            // Distance runs from the entity's world translation to the eye; a negative level means
            // no level applies.
            int level = lod.Group.SelectLevel(Vector3.Distance(m.Translation, eye));
            if (level < 0) continue; // beyond the last level: cull the object entirely
            var mesh = lod.Group.Levels[level].Mesh;
            if (IsCulled(cull, mesh, m)) continue;
            // Falls back to a white material with metallic 0 and roughness 0.5 when the group has
            // none.
            renderer.Submit(mesh, lod.Material ?? GetMaterial(Color.White, 0f, 0.5f, Vector3.Zero, false, false), m);
        }

        SubmitTerrain(world, renderer, cull);
    }

    public void SubmitTerrain(World world, ClusteredForwardRenderer renderer, Frustum? cull)
    {
        ThrowIfDisposed();
        ThrowIfAssetSourceOperationInProgress("submit terrain");
        if (_terrainSubmissionInProgress)
            throw new InvalidOperationException("Terrain submission is not reentrant.");
        _terrainSubmissionInProgress = true;
        Exception? first = null;
        try
        {
            // Advanced here, ahead of the grass loop at the end of this method, so that loop
            // stamps entries with this pass.
            _grassPass++;
            PruneTerrainRecordingUses();
            PruneInvalidatedTerrainMeshes();
            _terrainPassKeys.Clear();
            _terrainOrderedKeys.Clear();
            _terrainPassItems.Clear();
            foreach (var terrain in world.Query<TerrainComponent>())
            {
                if (!terrain.ActiveInHierarchy || !terrain.Visible) continue;
                ValidateTerrainRenderInputs(terrain, terrain.Entity.Node.WorldMatrix);
                // Terrains with equal configurations share one key, so three identical terrains
                // give three items but a single mesh.
                var key = CreateTerrainMeshKey(terrain);
                _terrainPassItems.Add(new TerrainPassItem(terrain, key));
                if (_terrainPassKeys.Add(key))
                {
                    _terrainOrderedKeys.Add(key);
                    // The 33rd distinct configuration throws before any mesh is prepared.
                    if (_terrainPassKeys.Count > MaxTerrainMeshCacheEntries)
                        throw new InvalidOperationException($"One terrain pass cannot use more than {MaxTerrainMeshCacheEntries} distinct mesh configurations.");
                }
            }
            // Counts this pass's keys plus retained meshes that are still pending elsewhere; for
            // example, 30 pass keys and 3 other pending meshes give 33, which exceeds 32 and
            // throws.
            int resultSlots = _terrainPassKeys.Count;
            foreach (var retained in _terrainMeshes.Values)
            {
                // An invalidated mesh that this pass needs is a hard error rather than a silent
                // rebuild.
                if (retained.Invalidated && _terrainPassKeys.Contains(retained.Key))
                    throw new InvalidOperationException($"Terrain heightmap '{retained.Key.HeightmapAsset}' was invalidated while its frame is still pending.");
                if (_terrainPassKeys.Contains(retained.Key) || !HasPendingTerrainUse(retained)) continue;
                if (++resultSlots > MaxTerrainMeshCacheEntries)
                    throw new InvalidOperationException(
                        $"Pending terrain recordings and this pass exceed the {MaxTerrainMeshCacheEntries}-mesh cache budget.");
            }
            // The recording id is captured before preparation; the commit runs only when
            // PrepareTerrainMeshes returns, so a throw there skips the commit.
            var preflightRecording = PreflightTerrainRecordingUses(renderer);
            long preflightRecordingId = preflightRecording?.RecordingId ?? 0;
            PrepareTerrainMeshes();
            if (preflightRecording is not null)
                CommitTerrainRecordingUses(preflightRecording, preflightRecordingId);
            for (int i = 0; i < _terrainPassItems.Count; i++)
            {
                var item = _terrainPassItems[i];
                var terrain = item.Terrain;
                var entry = GetTerrainMeshEntry(item.Key);
                var mesh = entry.Mesh;
                var matrix = terrain.Entity.Node.WorldMatrix;
                // Revalidated against the current matrix right before submission.
                ValidateTerrainRenderInputs(terrain, matrix);
                if (IsCulled(cull, mesh, matrix)) continue;
                TrackRenderRecordingUse(renderer, null);
                renderer.Submit(mesh, GetMaterial(terrain.Color, 0, terrain.Roughness, default, false, false), matrix);
            }
        }
        catch (Exception ex)
        {
            // Caught so that CompleteTerrainSubmission below always runs, whether or not the pass
            // failed.
            first = ex;
        }

        var cleanupAndReleaseFailure = CompleteTerrainSubmission();
        // When both the pass and the cleanup fail, both are reported; when only one fails, it is
        // rethrown with its original stack trace.
        if (first is not null && cleanupAndReleaseFailure is not null)
            throw new AggregateException("Terrain submission and staged-resource cleanup both failed.", first, cleanupAndReleaseFailure);
        if (first is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(first).Throw();
        if (cleanupAndReleaseFailure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanupAndReleaseFailure).Throw();

        // Water planes: drawn as a scaled, transparent plane.
        foreach (var wc in world.Query<WaterComponent>())
        {
            var e = wc.Entity;
            if (!wc.ActiveInHierarchy || !wc.Visible) continue;
            ValidateWaterInputs(wc, e.Node.WorldMatrix);
            // The scale is applied in local space before the entity transform, so Size resizes the
            // plane along its own axes.
            var m = Matrix4x4.CreateScale(wc.Size) * e.Node.WorldMatrix;
            if (!IsFinite(m)) throw new ArgumentOutOfRangeException(nameof(wc.Size), "Water scale and world transform must compose to a finite matrix.");
            var plane = GetWaterPlane();
            ValidateMeshSubmission(plane, m);
            TrackRenderRecordingUse(renderer, null);
            renderer.Submit(plane, GetMaterial(wc.Color, 0.1f, 0.15f, Vector3.Zero, false, true), m);
        }

        // Procedural grass: scatter thin blades across each active component's area; the transforms are
        // rebuilt only when the scatter key (count, area, heights, seed, transform) changes.
        foreach (var grass in world.Query<GrassComponent>())
        {
            var e = grass.Entity;
            GrassCacheEntry? grassCache = null;
            // As with tiles, the entry is stamped before the visibility check, so a hidden grass
            // component keeps its transforms.
            if (_grassTransforms.TryGetValue(grass, out grassCache))
            {
                grassCache.OwnerWorld = world;
                grassCache.LastSeenPass = _grassPass;
            }
            if (!grass.ActiveInHierarchy || !grass.Visible) continue;
            // Density is clamped to the range 0 to 50000; a negative density acts as 0.
            int count = Math.Clamp(grass.Density, 0, 50000);
            if (count == 0)
            {
                // A zero count drops any existing entry instead of keeping its transforms.
                if (grassCache is not null) RemoveGrassCacheEntry(grass);
                continue;
            }
            var matrix = e.Node.WorldMatrix;
            ValidateGrassInputs(grass, matrix);
            // The key includes the world matrix, so moving the entity triggers a rebuild of every
            // blade transform.
            var key = new GrassScatterKey(count, grass.Area, grass.BladeHeight, grass.GroundHeight, grass.Seed, matrix);
            grassCache ??= AddGrassCacheEntry(grass, world);
            grassCache.LastSeenPass = _grassPass;
            grassCache.LastUseStamp = NextGrassUseStamp();
            // A rebuild runs when no key was ever published, for instance after a failed rebuild,
            // or when any scatter input changed.
            if (!grassCache.HasKey || grassCache.Key != key) RebuildGrassTransforms(grassCache, key);

            var blade = GetGrassBlade();
            var grassMat = GetMaterial(grass.Color, 0f, 0.8f, Vector3.Zero, false, false);
            TrackRenderRecordingUse(renderer, null);
            // Only the first Count matrices are submitted, because the pooled array can be longer.
            renderer.Submit(blade, grassMat, grassCache.Transforms.AsSpan(0, grassCache.Count));
        }

        // Runs after every component has been stamped, removing this world's entries that the
        // query did not return.
        PruneGrassCache(world, _grassPass);
    }

    GrassCacheEntry AddGrassCacheEntry(GrassComponent grass, World world)
    {
        // Evict least-recently-used entries until there is room for one more.
        while (_grassTransforms.Count >= MaxGrassCacheEntries && EvictLeastRecentlyUsed()) { }
        var entry = new GrassCacheEntry { OwnerWorld = world, LastSeenPass = _grassPass, LastUseStamp = NextGrassUseStamp() };
        _grassTransforms.Add(grass, entry);
        return entry;
    }

    void RebuildGrassTransforms(GrassCacheEntry entry, in GrassScatterKey key)
    {
        // Invalidate before mutating so any unexpected rent failure cannot preserve Key/HasKey and skip retry.
        entry.HasKey = false;
        entry.Count = 0;
        EnsureGrassCapacity(entry, key.Count);
        var transforms = entry.Transforms;
        var worldTransform = key.WorldTransform;
        // A flat 0.3 by 0.3 footprint used only to check that the transformed bounds stay finite.
        var bladeBounds = new Aabb(new Vector3(-0.15f, 0, -0.15f), new Vector3(0.15f, 0, 0.15f));
        for (int i = 0; i < key.Count; i++)
        {
            // Each blade's random values come from its index and the seed, so equal keys reproduce
            // the same scatter.
            float rx = Noise.Value2(i * 0.37f, 0.13f, key.Seed);
            float rz = Noise.Value2(0.71f, i * 0.29f, key.Seed + 7);
            float rotY = Noise.Value2(i * 0.5f, i * 0.5f, key.Seed + 3) * MathF.PI * 2f;
            // The blade is scaled in height, rotated about Y, then moved; for example, rx = 0.75
            // with Area = 10 places it at x = (0.75 - 0.5) * 10 = 2.5.
            var local = Matrix4x4.CreateScale(1f, key.BladeHeight, 1f) *
                        Matrix4x4.CreateRotationY(rotY) *
                        Matrix4x4.CreateTranslation((rx - 0.5f) * key.Area, key.GroundHeight, (rz - 0.5f) * key.Area);
            var transform = local * worldTransform;
            // A non-finite blade throws with HasKey still false, so the partially written array is
            // never reused.
            if (!IsFinite(transform))
                throw new ArgumentOutOfRangeException(nameof(key), "Grass scatter inputs must compose to finite instance transforms.");
            if (!TransformedBoundsAreFinite(bladeBounds, transform))
                throw new ArgumentOutOfRangeException(nameof(key), "Grass scatter inputs must produce finite blade bounds.");
            transforms[i] = transform;
        }
        // Publish only after the complete scatter has succeeded. A throw above leaves HasKey false,
        // so the next eligible submission rebuilds instead of treating a partial array as valid.
        entry.Key = key;
        entry.HasKey = true;
        entry.Count = key.Count;
        GrassCacheRebuildCount++;
    }

    void EnsureGrassCapacity(GrassCacheEntry entry, int needed)
    {
        // Capacity only grows; a shorter scatter reuses the existing array.
        if (entry.Transforms.Length >= needed) return;
        var resized = ArrayPool<Matrix4x4>.Shared.Rent(needed);
        // Counts the pool's actual length, which can be larger than needed.
        int addedCapacity = resized.Length - entry.Transforms.Length;
        // Evicts other entries, never the one being grown, until the new total fits or no other
        // entry is left.
        while (_grassCachedCapacity + addedCapacity > MaxGrassCachedBlades && EvictLeastRecentlyUsed(except: entry)) { }
        var old = entry.Transforms;
        entry.Transforms = resized;
        _grassCachedCapacity += addedCapacity;
        // A zero-length array is not returned to the pool.
        if (old.Length != 0) ArrayPool<Matrix4x4>.Shared.Return(old);
    }

    void PruneGrassCache(World world, long pass)
    {
        // Victims are collected first because removing entries while enumerating the dictionary
        // would throw.
        _grassPrune.Clear();
        foreach (var kvp in _grassTransforms)
        {
            // Only entries owned by the given world are considered, so one world's pass never
            // prunes another world's caches.
            if (kvp.Value.OwnerWorld == world && kvp.Value.LastSeenPass != pass) _grassPrune.Add(kvp.Key);
        }
        for (int i = 0; i < _grassPrune.Count; i++) RemoveGrassCacheEntry(_grassPrune[i]);
    }

    bool EvictLeastRecentlyUsed(GrassCacheEntry? except = null)
    {
        // A linear scan for the smallest use stamp, skipping except; it returns false when there
        // is no candidate, which ends the callers' loops.
        GrassComponent? victim = null;
        long victimStamp = long.MaxValue;
        foreach (var kvp in _grassTransforms)
        {
            var entry = kvp.Value;
            if (!ReferenceEquals(entry, except) && entry.LastUseStamp < victimStamp)
            {
                victim = kvp.Key;
                victimStamp = entry.LastUseStamp;
            }
        }
        if (victim is null) return false;
        RemoveGrassCacheEntry(victim);
        return true;
    }
}
