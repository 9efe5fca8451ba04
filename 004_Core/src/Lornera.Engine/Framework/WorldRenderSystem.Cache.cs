/*
 * Keeps the render system's GPU-side caches and their budgets. Procedural materials and primitive
 * meshes are created on first request and then reused. Static models are prepared, uploaded,
 * charged to `_sourceModelResidentBytes` and admitted under least-recently-used eviction that they
 * share with skinned models, so that counter must stay equal to the summed ResidentBytes of
 * `_models` and `_skinned`. Tile maps are snapshotted into pooled arrays and rebuilt only when
 * they change, with `_tileCachedCellCapacity` and `_tileCachedMatrixCapacity` tracking the rented
 * lengths. Dispose and ResetAssetSourceCaches try every release, collect the failures and throw
 * them once at the end.
 */
using System.Buffers;
using System.Numerics;
using Lornera.Engine.Assets;
using Lornera.Engine.Assets.Gltf;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

// Resource caches of the world render system: procedural materials and primitives, static and
// skinned model admission under the resident-byte budget, tile-map instance caches, and disposal.
public sealed partial class WorldRenderSystem
{
    const byte TileFloor = 0;
    const byte TileSolid = 1;

    /// <summary>Releases every mesh, model, texture and pooled buffer the system created.</summary>
    public void Dispose()
    {
        // A second call returns at once, so disposal runs only once.
        if (_disposed) return;
        // The guards run before `_disposed` is set, so if either throws, the system stays live and
        // a later Dispose can try again.
        ThrowIfAssetSourceOperationInProgress("dispose");
        ThrowIfProceduralResourceOperationInProgress("dispose");
        _disposed = true;
        // A failed release does not stop the rest: exceptions gather here and are thrown together
        // only after every cache has been cleared.
        var failures = new List<Exception>();
        foreach (var mesh in _primitives.Values) TryDisposeMesh(mesh, failures);
        foreach (var model in _models.Values) TryDisposeModel(model, _device, failures);
        foreach (var model in _skinned.Values) TryDisposeSkinned(model, _device, failures);
        foreach (var entry in _terrainMeshes.Values) TryDisposeMesh(entry.Mesh, failures);
        if (_grassBlade is not null) TryDisposeMesh(_grassBlade, failures);
        if (_waterPlane is not null) TryDisposeMesh(_waterPlane, failures);
        // Zero-length arrays mean nothing was rented, here and in the tile code, so only non-empty
        // arrays go back to the pool.
        foreach (var entry in _grassTransforms.Values)
            if (entry.Transforms.Length != 0) TryReturnPooled(entry.Transforms, failures);
        ReleaseSpriteResources(failures);
        if (_whiteTexture.IsValid)
        {
            try { _device.DestroyTexture(_whiteTexture); }
            catch (Exception ex) { failures.Add(ex); }
        }
        foreach (var entry in _tileTransforms.Values)
        {
            if (entry.Matrices.Length != 0) TryReturnPooled(entry.Matrices, failures);
            if (entry.LayerData.Length != 0) TryReturnPooled(entry.LayerData, failures);
        }
        _primitives.Clear();
        _materials.Clear();
        _models.Clear();
        _skinned.Clear();
        _prepared.Clear();
        _terrainMeshes.Clear();
        _terrainResolvedHeightmaps.Clear();
        _grassTransforms.Clear();
        _tileTransforms.Clear();
        _tintVariants.Clear();
        _jointIndex.Clear();
        _renderRecordingUses.Clear();
        _sourceRecordingUses.Clear();
        _terrainRecordingUses.Clear();
        _grassBlade = null;
        _waterPlane = null;
        // The capacity counters are zeroed along with the arrays they tracked, which were returned
        // above.
        _grassCachedCapacity = _tileCachedMatrixCapacity = _tileCachedCellCapacity = 0;
        _sourceModelResidentBytes = 0;
        ThrowCleanupFailures("WorldRenderSystem disposal failed to release some resources.", failures);
    }

    /// <summary>The interned procedural material for these inputs (colour to 8 bits, scalars to 1/1000).</summary>
    private StandardMaterial GetMaterial(Color color, float metallic, float roughness,
        Vector3 emissive = default, bool additive = false, bool transparent = false)
    {
        // Quantizing keeps keys stable against tiny float differences. For example, roughness 0.8
        // and 0.80004 both become 800, so they share one material.
        var key = new MaterialKey(color.ToRgba8(), Quantize(metallic), Quantize(roughness),
            Quantize(emissive.X), Quantize(emissive.Y), Quantize(emissive.Z), additive, transparent);
        if (_materials.TryGetValue(key, out var cached)) return cached;
        var material = new StandardMaterial
        {
            Name = "procedural",
            BaseColor = color,
            Metallic = metallic,
            Roughness = roughness,
            Emissive = emissive,
            AlphaMode = transparent || additive ? AlphaMode.Blend : AlphaMode.Opaque,
        };
        // An additive material is already Blend through AlphaMode; it also gets the additive blend
        // state.
        if (additive) material.Blend = BlendState.Additive;
        // At the cap the whole cache is dropped, not a single entry. Callers keep the materials
        // they already hold, and the next request for the same inputs builds a fresh instance.
        if (_materials.Count >= MaxProceduralMaterialCacheEntries) _materials.Clear();
        _materials.Add(key, material);
        return material;
    }

    /// <summary>
    /// Clamping to ±1e6 keeps value × 1000 within ±1e9, so the cast to int stays in range.
    /// </summary>
    private static int Quantize(float value) => (int)MathF.Round(Math.Clamp(value, -1e6f, 1e6f) * 1000f);

    /// <summary>The shared unit mesh of a built-in primitive, created on first use.</summary>
    private Mesh GetPrimitive(PrimitiveShape shape)
    {
        // Only creation, not a cache hit, is bracketed as a procedural resource operation.
        if (_primitives.TryGetValue(shape, out var mesh)) return mesh;
        EnterProceduralResourceOperation($"the {shape} primitive");
        try
        {
            mesh = shape switch
            {
                PrimitiveShape.Cube => MeshPrimitives.Cube(_device),
                PrimitiveShape.Sphere => MeshPrimitives.Sphere(_device),
                PrimitiveShape.Plane => MeshPrimitives.Plane(_device),
                PrimitiveShape.Cylinder => MeshPrimitives.Cylinder(_device),
                PrimitiveShape.Cone => MeshPrimitives.Cone(_device),
                PrimitiveShape.Capsule => MeshPrimitives.Capsule(_device),
                _ => throw new ArgumentOutOfRangeException(nameof(shape), shape, "Unknown primitive shape."),
            };
            // The mesh is cached only after creation succeeds, so a throw (including an unknown
            // shape) caches nothing and the next call tries again.
            _primitives.Add(shape, mesh);
            return mesh;
        }
        finally { ExitProceduralResourceOperation(); }
    }

    /// <summary>
    /// Returns the cached static model for an authored key, uploading it (cooked or glTF) on first use.
    /// A failed load is cached with its diagnostic and draws nothing.
    /// </summary>
    private LoadedModel GetModel(string asset)
    {
        ThrowIfAssetSourceOperationInProgress("load a model");
        ValidateAuthoredModelAsset(asset);
        if (_models.TryGetValue(asset, out var cached))
        {
            // A hit refreshes the use stamp, which moves the model to the back of the eviction
            // order.
            cached.LastUseStamp = NextSourceModelUseStamp();
            return cached;
        }
        // A preloaded preparation is removed as it is used, so it serves exactly one load; without
        // one, the asset is prepared here, synchronously.
        var prepared = _prepared.TryRemove(asset, out var preloaded) ? preloaded : PrepareStaticAsset(asset);
        // A failed preparation still becomes a cached entry, so later calls hit the cache instead
        // of preparing the broken asset again.
        var loaded = new LoadedModel
        {
            SourceAddresses = prepared.SourceAddresses,
            Error = prepared.Error,
            Failed = prepared.Error is not null,
        };
        try
        {
            // Cooked data wins over Raw. With neither, the model has no draws and is charged only
            // for its addresses and error.
            if (prepared.Cooked is not null)
            {
                loaded.Cooked = CookedMeshHandler.Upload(prepared.Cooked, _device, asset);
                foreach (var draw in loaded.Cooked.Draws) loaded.Draws.Add((draw.Mesh, draw.Material, draw.Transform));
                loaded.ResidentBytes = EstimateCookedModelResidentBytes(prepared.Cooked);
            }
            else if (prepared.Raw is not null)
            {
                var raw = prepared.Raw;
                var meshes = raw.ToMeshes(_device);
                // The primitive meshes are flattened into one array so that disposal can free each
                // of them.
                loaded.RawMeshes = meshes.SelectMany(m => m.Select(p => p.Mesh)).ToArray();
                AllocateMaterialResourceStorage(raw.Materials.Count, out loaded.RawTextures, out loaded.RawSamplers);
                var materials = raw.ToStandardMaterials(_device);
                // Recording the distinct textures and samplers lets disposal release each shared
                // resource once.
                CaptureMaterialResources(materials, loaded.RawTextures, loaded.RawSamplers);
                // A primitive whose material index is negative or out of range draws with a white
                // material (metallic 0, roughness 0.5).
                var fallback = GetMaterial(Color.White, 0f, 0.5f);
                // Each mesh instance adds one draw per primitive, using the instance's local
                // transform; instances of the same mesh share its uploaded primitives.
                foreach (var (meshIndex, local) in raw.EnumerateInstances())
                    foreach (var primitive in meshes[meshIndex])
                        loaded.Draws.Add((primitive.Mesh,
                            primitive.MaterialIndex >= 0 && primitive.MaterialIndex < materials.Length ? materials[primitive.MaterialIndex] : fallback,
                            local));
                // Static raw models charge only the model's own ResidentBytes; the skinned
                // estimate adds a per-node cost.
                loaded.ResidentBytes = EstimateRawModelResidentBytes(raw, false);
            }
            // Checked addition turns an overflow into an OverflowException, which the catch below
            // handles like any upload failure.
            loaded.ResidentBytes = checked(loaded.ResidentBytes + EstimateSourceAddressResidentBytes(loaded.SourceAddresses) +
                (loaded.Error?.ResidentBytes ?? 0L));
        }
        catch (Exception error)
        {
            // Partly uploaded resources are freed before the error propagates, and the model is
            // never cached. If cleanup fails too, both exceptions are raised together.
            try { loaded.Dispose(_device); }
            catch (Exception cleanupError)
            {
                throw new AggregateException("Static model upload and resource cleanup both failed.", error, cleanupError);
            }
            throw;
        }
        // The order is stamp, add, charge, then enforce. Enforcement must see the new bytes, and
        // it passes over `loaded` itself, so even a model bigger than the whole budget is returned
        // usable.
        loaded.LastUseStamp = NextSourceModelUseStamp();
        _models.Add(asset, loaded);
        _sourceModelResidentBytes += loaded.ResidentBytes;
        EnforceSourceModelBudget(loaded);
        return loaded;
    }

    /// <summary>Caches a loaded skinned model and evicts least-recently-used models over budget.</summary>
    private void AdmitSkinnedModel(string asset, LoadedSkinned loaded)
    {
        // A replaced entry is uncharged and disposed first, so its bytes are not counted twice.
        if (_skinned.Remove(asset, out var replaced))
        {
            _sourceModelResidentBytes -= replaced.ResidentBytes;
            replaced.Dispose(_device);
        }
        _skinned.Add(asset, loaded);
        _sourceModelResidentBytes += loaded.ResidentBytes;
        EnforceSourceModelBudget(loaded);
    }

    /// <summary>
    /// Evicts the least-recently-used static or skinned models (never <paramref name="keep"/>, never one a
    /// pending frame still draws) until both the entry caps and the resident-byte budget hold.
    /// </summary>
    private void EnforceSourceModelBudget(object keep)
    {
        PruneSourceRecordingUses();
        while (_models.Count > MaxStaticModelCacheEntries || _skinned.Count > MaxSkinnedModelCacheEntries ||
               _sourceModelResidentBytes > MaxSourceModelResidentBytes)
        {
            string? staticVictim = null, skinnedVictim = null;
            long best = long.MaxValue;
            // If only the skinned cap is broken, only skinned models are candidates, and the
            // reverse for static. An over-budget byte total makes both kinds candidates.
            bool onlySkinned = _models.Count <= MaxStaticModelCacheEntries && _sourceModelResidentBytes <= MaxSourceModelResidentBytes;
            bool onlyStatic = _skinned.Count <= MaxSkinnedModelCacheEntries && _sourceModelResidentBytes <= MaxSourceModelResidentBytes;
            if (!onlySkinned)
                foreach (var (key, model) in _models)
                    if (!ReferenceEquals(model, keep) && model.LastUseStamp < best && !HasPendingSourceRecordingUse(model))
                    { staticVictim = key; best = model.LastUseStamp; }
            // A skinned model with a strictly older stamp clears the static pick, so the single
            // oldest model across both caches is evicted.
            if (!onlyStatic)
                foreach (var (key, model) in _skinned)
                    if (!ReferenceEquals(model, keep) && model.LastUseStamp < best && !HasPendingSourceRecordingUse(model))
                    { skinnedVictim = key; staticVictim = null; best = model.LastUseStamp; }
            // Eviction happens one model per iteration, and the loop condition is rechecked after
            // each.
            if (skinnedVictim is not null && _skinned.Remove(skinnedVictim, out var skinned))
            {
                _sourceModelResidentBytes -= skinned.ResidentBytes;
                skinned.Dispose(_device);
            }
            else if (staticVictim is not null && _models.Remove(staticVictim, out var model))
            {
                _sourceModelResidentBytes -= model.ResidentBytes;
                model.Dispose(_device);
            }
            else return;
        }
    }

    /// <summary>
    /// Pre-increment starts stamps at 1 and makes them strictly rising, so a lower stamp always
    /// means older use.
    /// </summary>
    private long NextSourceModelUseStamp() => ++_sourceModelUseStamp;

    /// <summary>
    /// Drops every model and heightmap resolution taken from the old asset source, so the next use reloads
    /// through the new resolver or reader. Refused while a pending frame still draws a model.
    /// </summary>
    private void ResetAssetSourceCaches()
    {
        ThrowIfAssetSourceOperationInProgress("change asset sources");
        PruneSourceRecordingUses();
        // Disposing models that a pending frame still draws would pull resources from under it, so
        // the reset is refused instead.
        if (_sourceRecordingUses.Count != 0)
            throw new InvalidOperationException("WorldRenderSystem cannot change asset sources while a pending frame draws a loaded model.");
        var failures = new List<Exception>();
        foreach (var model in _models.Values) TryDisposeModel(model, _device, failures);
        foreach (var model in _skinned.Values) TryDisposeSkinned(model, _device, failures);
        ReleaseSpriteResources(failures);
        _models.Clear();
        _skinned.Clear();
        _prepared.Clear();
        _jointIndex.Clear();
        _tintVariants.Clear();
        _sourceModelResidentBytes = 0;
        _terrainResolvedHeightmaps.Clear();
        // Terrain meshes are kept, but those built from a heightmap asset are flagged because
        // their heightmaps came from the old source. Terrain without a heightmap asset is left as
        // is.
        foreach (var entry in _terrainMeshes.Values)
            if (!string.IsNullOrEmpty(entry.Key.HeightmapAsset)) entry.Invalidated = true;
        ThrowCleanupFailures("Resetting the asset-source caches failed to release some resources.", failures);
    }

    /// <summary>Room for every distinct texture (four maps a material) and sampler of a model's materials.</summary>
    private static void AllocateMaterialResourceStorage(int materialCount, out TextureId[] textures, out SamplerId[] samplers)
    {
        // There are four slots per material, for the base colour, metallic-roughness, normal and
        // emissive textures captured below. A negative count gives empty arrays, and the checked
        // multiply throws on overflow.
        textures = new TextureId[checked(Math.Max(0, materialCount) * 4)];
        samplers = new SamplerId[Math.Max(0, materialCount)];
    }

    /// <summary>Records the distinct textures and samplers the materials own, so disposal releases each once.</summary>
    private static void CaptureMaterialResources(StandardMaterial[] materials, TextureId[] textures, SamplerId[] samplers)
    {
        // Each candidate is compared only against the filled prefix, so a resource shared by
        // several materials is recorded once. The length checks keep writes inside the arrays.
        int textureCount = 0, samplerCount = 0;
        foreach (var material in materials)
        {
            Add(material.BaseColorTexture);
            Add(material.MetallicRoughnessTexture);
            Add(material.NormalTexture);
            Add(material.EmissiveTexture);
            if (material.Sampler.IsValid && Array.IndexOf(samplers, material.Sampler, 0, samplerCount) < 0 && samplerCount < samplers.Length)
                samplers[samplerCount++] = material.Sampler;
        }

        void Add(TextureId texture)
        {
            if (texture.IsValid && Array.IndexOf(textures, texture, 0, textureCount) < 0 && textureCount < textures.Length)
                textures[textureCount++] = texture;
        }
    }

    /// <summary>
    /// Skinned models add 64 bytes per node on top of the model's own estimate.
    /// </summary>
    private static long EstimateRawModelResidentBytes(GltfModel model, bool skinned) =>
        skinned ? checked(model.ResidentBytes + model.Nodes.Count * 64L) : model.ResidentBytes;

    /// <summary>
    /// For example, one primitive with 300 vertex floats and 36 indices gives 64 + 1200 + 144 + 48
    /// = 1456 bytes, before texture pixels (+32 each), 96 per material and 80 per draw.
    /// </summary>
    private static long EstimateCookedModelResidentBytes(CookedMeshData data)
    {
        long bytes = 64;
        foreach (var primitive in data.Primitives)
            bytes = checked(bytes + primitive.Vertices.LongLength * sizeof(float) + primitive.Indices.LongLength * sizeof(int) + 48);
        foreach (var texture in data.Textures) bytes = checked(bytes + texture.Pixels.LongLength + 32);
        return checked(bytes + data.Materials.Length * 96L + data.Draws.Length * 80L);
    }

    /// <summary>
    /// The estimate is the list's 32 bytes, 8 per reference, then each string. One 10-character
    /// address gives 32 + 8 + (22 + 20) = 82.
    /// </summary>
    private static long EstimateSourceAddressResidentBytes(List<string> addresses)
    {
        long bytes = 32 + addresses.Count * 8L;
        foreach (var address in addresses) bytes = checked(bytes + EstimateStringResidentBytes(address));
        return bytes;
    }

    /// <summary>A string's object header, length and UTF-16 payload.</summary>
    private static long EstimateStringResidentBytes(string? text) => text is null ? 0 : 22 + 2L * text.Length;

    /// <summary>Exact bit equality of every matrix element (NaN and signed zero distinguished).</summary>
    private static bool MatrixBitsEqual(in Matrix4x4 left, in Matrix4x4 right)
    {
        // Elements are compared one by one rather than with float ==, which would call NaN unequal
        // to itself and treat 0 and -0 as equal.
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                if (!SingleBitsEqual(left[row, column], right[row, column])) return false;
        return true;
    }

    /// <summary>
    /// Draws one tile map: each visible cell becomes a floor plate or, for solid tiles, a box of its
    /// palette height, instanced per palette colour. The instance transforms are cached per map and
    /// rebuilt only when the map, its palette or its transform changes.
    /// </summary>
    private void SubmitTileMap(World world, TileMapComponent tileMap, Matrix4x4 origin, ClusteredForwardRenderer renderer, long pass)
    {
        ValidateTileMapInputs(tileMap, origin);
        // A map that cannot be cached is not drawn this pass; it is only counted as a bypass.
        if (!CanCacheTileMap(tileMap, out var cellsPerLayer, out var totalCells))
        {
            TileCacheBypassCount++;
            return;
        }
        if (!_tileTransforms.TryGetValue(tileMap, out var entry))
        {
            // Before a new entry is added, least-recently-used entries are evicted until the entry
            // cap has room or nothing is left to evict.
            while (_tileTransforms.Count >= MaxTileCacheEntries && EvictLeastRecentlyUsedTile(null)) { }
            // A new entry records its world and the current pass, which PruneTileCache compares
            // against.
            entry = new TileCacheEntry { OwnerWorld = world, LastSeenPass = pass };
            _tileTransforms.Add(tileMap, entry);
        }
        entry.LastUseStamp = ++_tileUseStamp;
        // The map is rebuilt only when its snapshot no longer matches. A failed rebuild removes
        // the entry, returning its pooled arrays, and the map draws nothing this pass.
        if (!TileSnapshotMatches(entry, tileMap, origin, cellsPerLayer, totalCells) &&
            !RebuildTileCache(entry, tileMap, origin, cellsPerLayer, totalCells))
        {
            RemoveTileCacheEntry(tileMap);
            TileCacheBypassCount++;
            return;
        }
        if (entry.BatchCount == 0) return;
        var cube = GetPrimitive(PrimitiveShape.Cube);
        var plane = GetPrimitive(PrimitiveShape.Plane);
        for (int i = 0; i < entry.BatchCount; i++)
        {
            var batch = entry.Batches[i];
            TrackRenderRecordingUse(renderer, null);
            // Solid batches draw as cubes and floors as planes. All tile materials use metallic 0
            // and roughness 0.8, so batches of the same colour share one material.
            renderer.Submit(batch.Kind == TileSolid ? cube : plane, GetMaterial(batch.Color, 0f, 0.8f),
                entry.Matrices.AsSpan(batch.Start, batch.Count));
        }
    }

    /// <summary>Snapshots the map and recomposes its instance batches; false when it exceeds the cache budget.</summary>
    private bool RebuildTileCache(TileCacheEntry entry, TileMapComponent tileMap, in Matrix4x4 origin, int cellsPerLayer, int totalCells)
    {
        // The snapshot is invalidated first, so any early false return leaves an entry that no
        // longer matches.
        entry.HasSnapshot = false;
        entry.BatchCount = 0;
        TileCacheRebuildCount++;
        int layerCount = tileMap.LayerCount, paletteCount = tileMap.Palette.Count;
        if (!EnsureTileCells(entry, totalCells)) return false;
        if (entry.LayerVisibility.Length != layerCount) entry.LayerVisibility = new bool[layerCount];
        if (entry.Palette.Length != paletteCount) entry.Palette = new TilePaletteSnapshot[paletteCount];
        for (int layer = 0; layer < layerCount; layer++)
        {
            var source = tileMap.GetLayer(layer);
            entry.LayerVisibility[layer] = source.Visible;
            // Layers are packed end to end: layer L starts at L × cellsPerLayer. With three 16×16
            // layers, that is 768 bytes, and layer 2 starts at 512.
            source.Data.AsSpan(0, cellsPerLayer).CopyTo(entry.LayerData.AsSpan(layer * cellsPerLayer, cellsPerLayer));
        }
        // Cells are bytes, so 256 slots cover every id a cell can hold. A slot of -1 means
        // unmapped, and a duplicate id keeps its first palette index.
        Span<short> slotOfId = stackalloc short[256];
        slotOfId.Fill(-1);
        for (int i = 0; i < paletteCount; i++)
        {
            var p = tileMap.Palette[i];
            entry.Palette[i] = new TilePaletteSnapshot(p.Id, p.Color, p.Solid, p.Height);
            if (slotOfId[p.Id] < 0) slotOfId[p.Id] = (short)i;
        }
        // A missing id draws as the first palette entry (a plain floor when the palette is empty).
        var fallback = paletteCount > 0 ? VisualOf(tileMap.Palette[0]) : new TileVisual(new Color(0.3f, 0.32f, 0.36f), false, 1f);
        Span<int> counts = stackalloc int[MaxTileBatches];
        counts.Clear();
        Span<int> next = stackalloc int[MaxTileBatches];
        int instances = 0;
        // Both passes walk the same cells. Pass 0 counts instances per slot; pass 1 lays the
        // batches out in slot order and writes the matrices. For example, slot counts 5, 0 and 3
        // give starts 0, 5 and 5, with the third batch covering 5 to 8.
        for (int pass = 0; pass < 2; pass++)
        {
            if (pass == 1)
            {
                // The matrix array is sized from pass 0's exact count; if it cannot fit the
                // budget, the rebuild is abandoned.
                if (!EnsureTileMatrices(entry, instances)) return false;
                int start = 0;
                for (int slot = 0; slot < MaxTileBatches; slot++)
                {
                    next[slot] = start;
                    if (counts[slot] == 0) continue;
                    var visual = slot < paletteCount ? VisualOf(tileMap.Palette[slot]) : fallback;
                    // The batch array doubles when full, starting from 4.
                    if (entry.Batches.Length == entry.BatchCount) Array.Resize(ref entry.Batches, Math.Max(4, entry.BatchCount * 2));
                    entry.Batches[entry.BatchCount++] = new TileBatch
                    {
                        Kind = visual.Solid ? TileSolid : TileFloor, Color = visual.Color, Start = start, Count = counts[slot],
                    };
                    start += counts[slot];
                }
            }
            for (int layer = 0; layer < layerCount; layer++)
            {
                if (!entry.LayerVisibility[layer]) continue;
                var cells = entry.LayerData.AsSpan(layer * cellsPerLayer, cellsPerLayer);
                for (int cell = 0; cell < cells.Length; cell++)
                {
                    byte id = cells[cell];
                    // On layer 0, id 0 still draws, as its palette entry or the fallback; only
                    // upper layers treat it as empty.
                    if (id == 0 && layer > 0) continue; // upper layers leave empty cells to the ones below
                    // An unmapped id uses slot 0. With an empty palette, slot 0 equals
                    // paletteCount, so the cell takes the fallback visual.
                    int slot = slotOfId[id] >= 0 ? slotOfId[id] : paletteCount > 0 ? 0 : paletteCount;
                    var visual = slot < paletteCount ? VisualOf(tileMap.Palette[slot]) : fallback;
                    // Solid tiles are skipped in both passes alike, so the counts and the matrix
                    // writes stay in step.
                    if (visual.Solid && !tileMap.DrawSolids) continue;
                    if (pass == 0) { counts[slot]++; instances++; continue; }
                    float size = tileMap.TileSize;
                    // Cells are row-major, with centres offset by half a tile. With Width 10 and
                    // TileSize 2, cell 23 lands at x = 3.5 × 2 = 7 and z = 2.5 × 2 = 5.
                    float x = (cell % tileMap.Width + 0.5f) * size, z = (cell / tileMap.Width + 0.5f) * size;
                    float height = visual.Solid ? tileMap.WallHeight * visual.Height : 1f;
                    // A solid box is scaled to WallHeight × its palette height and lifted by half
                    // of that, so its base rests at y = 0. Floors keep height 1 at y = 0, and both
                    // are then placed by the map origin.
                    entry.Matrices[next[slot]++] = Matrix4x4.CreateScale(size, height, size) *
                        Matrix4x4.CreateTranslation(x, visual.Solid ? height * 0.5f : 0f, z) * origin;
                }
            }
        }
        // The snapshot fields are written only after a complete rebuild, with HasSnapshot set
        // last.
        entry.RenderRevision = tileMap.RenderRevision;
        entry.Width = tileMap.Width;
        entry.Height = tileMap.Height;
        entry.LayerCount = layerCount;
        entry.PaletteCount = paletteCount;
        entry.CellCount = totalCells;
        entry.TileSize = tileMap.TileSize;
        entry.WallHeight = tileMap.WallHeight;
        entry.DrawSolids = tileMap.DrawSolids;
        entry.Origin = origin;
        entry.HasSnapshot = true;
        return true;
    }

    private bool EnsureTileCells(TileCacheEntry entry, int cells)
    {
        // The array only grows; one that is already large enough is reused.
        if (entry.LayerData.Length >= cells) return true;
        // The fit test is total capacity minus this entry's array plus the new need. For example,
        // 900 − 100 + 300 = 1100 exceeds a cap of 1000, so other entries (never this one) are
        // evicted until it fits or none remain.
        while (_tileCachedCellCapacity - entry.LayerData.Length + cells > MaxTileCachedCells && EvictLeastRecentlyUsedTile(entry)) { }
        if (_tileCachedCellCapacity - entry.LayerData.Length + cells > MaxTileCachedCells) return false;
        // The pool may hand back a longer array, so the capacity is charged by the length actually
        // rented.
        var resized = ArrayPool<byte>.Shared.Rent(cells);
        _tileCachedCellCapacity += resized.Length - entry.LayerData.Length;
        // Old contents are not copied, because RebuildTileCache overwrites every cell afterwards.
        if (entry.LayerData.Length != 0) ArrayPool<byte>.Shared.Return(entry.LayerData);
        entry.LayerData = resized;
        return true;
    }

    private bool EnsureTileMatrices(TileCacheEntry entry, int count)
    {
        // This mirrors EnsureTileCells, applied to the instance matrices and their own budget.
        if (entry.Matrices.Length >= count) return true;
        while (_tileCachedMatrixCapacity - entry.Matrices.Length + count > MaxTileCachedMatrices && EvictLeastRecentlyUsedTile(entry)) { }
        if (_tileCachedMatrixCapacity - entry.Matrices.Length + count > MaxTileCachedMatrices) return false;
        var resized = ArrayPool<Matrix4x4>.Shared.Rent(count);
        _tileCachedMatrixCapacity += resized.Length - entry.Matrices.Length;
        if (entry.Matrices.Length != 0) ArrayPool<Matrix4x4>.Shared.Return(entry.Matrices);
        entry.Matrices = resized;
        return true;
    }

    /// <summary>Drops the cache entries of <paramref name="world"/>'s maps that this pass did not see.</summary>
    private void PruneTileCache(World world, long pass)
    {
        // Removals are collected first and applied afterwards, because removing from
        // `_tileTransforms` while enumerating it would throw.
        _tilePrune.Clear();
        foreach (var (tileMap, entry) in _tileTransforms)
            if (ReferenceEquals(entry.OwnerWorld, world) && entry.LastSeenPass != pass) _tilePrune.Add(tileMap);
        foreach (var tileMap in _tilePrune) RemoveTileCacheEntry(tileMap);
        _tilePrune.Clear();
    }

    /// <summary>
    /// `except` shields the entry being grown. Returning false when nothing else can go ends the
    /// callers' eviction loops.
    /// </summary>
    private bool EvictLeastRecentlyUsedTile(TileCacheEntry? except)
    {
        TileMapComponent? victim = null;
        long best = long.MaxValue;
        foreach (var (tileMap, entry) in _tileTransforms)
            if (!ReferenceEquals(entry, except) && entry.LastUseStamp < best) { victim = tileMap; best = entry.LastUseStamp; }
        if (victim is null) return false;
        RemoveTileCacheEntry(victim);
        return true;
    }

    private void RemoveTileCacheEntry(TileMapComponent tileMap)
    {
        if (!_tileTransforms.Remove(tileMap, out var entry)) return;
        // The counters are uncharged by the same array lengths that the Ensure methods charged.
        _tileCachedMatrixCapacity -= entry.Matrices.Length;
        _tileCachedCellCapacity -= entry.LayerData.Length;
        if (entry.Matrices.Length != 0) ArrayPool<Matrix4x4>.Shared.Return(entry.Matrices);
        if (entry.LayerData.Length != 0) ArrayPool<byte>.Shared.Return(entry.LayerData);
        // Replacing the arrays with empty ones marks the entry as holding nothing rented, so the
        // same pooled array cannot be returned twice.
        entry.Matrices = [];
        entry.LayerData = [];
        entry.HasSnapshot = false;
    }
}
