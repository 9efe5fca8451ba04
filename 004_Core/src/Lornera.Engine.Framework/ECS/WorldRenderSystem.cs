/*
 * Holds the render system's procedural and streamed world content. It keeps a pooled cache of
 * grass transforms and turns terrain heightmap names into mesh cache keys. It builds terrain
 * meshes and caches them with least-recently-used eviction, and records which frame recordings
 * still reference each cached mesh so that pinned meshes are not disposed. GetTerrainMeshEntry and
 * CommitTerrainRecordingUses need PrepareTerrainMeshes to have committed every key of the pass
 * first, and CompleteTerrainSubmission resets the per-pass state and disposes meshes that were
 * built but never committed. It also validates terrain, water, grass and mesh inputs, lazily
 * creates the shared water and grass meshes, simulates and submits particle emitters, and loads
 * preloaded glTF models.
 */
using Lornera.Engine.Assets.Gltf;
using System.Collections.Concurrent;
using System.Buffers;
using Lornera.Engine.Core;
using System.Numerics;
using Lornera.Engine.Core.Diagnostics;
using Lornera.Engine.Graphics;
using Lornera.Engine.Physics;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Render3D;
using Lornera.Engine.Shaders;
using Lornera.Engine.Assets;

namespace Lornera.Engine.Framework;

public sealed partial class WorldRenderSystem : IDisposable
{
    /// <summary>
    /// Drops a grass component's cached transforms and returns its pooled array to ArrayPool.
    /// _grassCachedCapacity stays equal to the summed lengths of the arrays still held.
    /// </summary>
    private void RemoveGrassCacheEntry(GrassComponent grass)
    {
        if (!_grassTransforms.Remove(grass, out var entry)) return;
        var transforms = entry.Transforms;
        if (transforms.Length == 0) return;
        _grassCachedCapacity -= transforms.Length;
        // The removed entry is left holding an empty array instead of one that the pool may lend
        // out again.
        entry.Transforms = [];
        ArrayPool<Matrix4x4>.Shared.Return(transforms, clearArray: false);
    }

    /// <summary>
    /// Pre-increment makes the first stamp 1, so a larger stamp always means a more recent use.
    /// </summary>
    private long NextGrassUseStamp() => ++_grassUseStamp;

    /// <summary>
    /// Returns every non-empty pooled array, then empties the cache, the prune list and the
    /// capacity total together so the three stay consistent.
    /// </summary>
    private void ClearGrassCache()
    {
        foreach (var entry in _grassTransforms.Values)
            if (entry.Transforms.Length != 0) ArrayPool<Matrix4x4>.Shared.Return(entry.Transforms, clearArray: false);
        _grassTransforms.Clear();
        _grassPrune.Clear();
        _grassCachedCapacity = 0;
    }

    /// <summary>
    /// Builds the key that decides whether two terrains share a mesh. Heightmap terrains zero the
    /// seed and octaves, so terrains that differ only in noise settings reuse one heightmap mesh.
    /// </summary>
    private TerrainMeshKey CreateTerrainMeshKey(TerrainComponent terrain)
    {
        ValidateTerrainInputs(terrain);
        var heightmapAsset = terrain.HeightmapAsset ?? string.Empty;
        bool proceduralHeightmap = heightmapAsset.Length == 0;
        string resolvedHeightmapAddress = string.Empty;
        bool addedResolvedHeightmap = false;
        ResolvedTerrainHeightmap resolvedHeightmap = default;
        if (!proceduralHeightmap)
        {
            ValidateLogicalAddressBudget(heightmapAsset, "Terrain heightmap address");
            if (!_terrainResolvedHeightmaps.TryGetValue(heightmapAsset, out var resolved))
            {
                // Resolution runs only on a cache miss. The new entry is inserted after the key is
                // built and checked, so a throw here or below leaves the name cache unchanged.
                resolvedHeightmapAddress = CanonicalLogicalAddress(ResolveTerrainAsset(heightmapAsset));
                resolved = new ResolvedTerrainHeightmap(resolvedHeightmapAddress, ++_terrainResolvedHeightmapUseStamp);
                addedResolvedHeightmap = true;
            }
            else
            {
                // The with expression yields a new value, so the refreshed stamp must be written
                // back into the dictionary.
                resolved = resolved with { LastUseStamp = ++_terrainResolvedHeightmapUseStamp };
                _terrainResolvedHeightmaps[heightmapAsset] = resolved;
            }
            resolvedHeightmap = resolved;
            resolvedHeightmapAddress = resolved.Address;
        }
        // Resolution is clamped exactly as in validation and mesh building, so resolutions of 300
        // and 255 both key as 255 and share one mesh.
        var key = new TerrainMeshKey(
            terrain.Size,
            Math.Clamp(terrain.Resolution, 2, 255),
            terrain.HeightScale,
            proceduralHeightmap ? terrain.Seed : 0,
            proceduralHeightmap ? terrain.Octaves : 0,
            resolvedHeightmapAddress);
        if (addedResolvedHeightmap)
        {
            TerrainMeshCacheEntry? target;
            // A mesh under this key that an earlier eviction invalidated may still be in use by a
            // pending frame. Re-adding its address would make that stale mesh look valid again, so
            // the call fails instead.
            if (_terrainMeshes.TryGetValue(key, out target) && target.Invalidated)
                throw new InvalidOperationException($"Terrain heightmap '{key.HeightmapAsset}' was invalidated while its frame is still pending.");
            // Caps the name cache at 256 entries. Passing the incoming address lets eviction keep
            // meshes alive when the victim resolved to the same file.
            if (_terrainResolvedHeightmaps.Count >= 256) EvictLeastRecentlyUsedResolvedTerrainHeightmap(resolvedHeightmap.Address);
            _terrainResolvedHeightmaps.Add(heightmapAsset, resolvedHeightmap);
        }
        return key;
    }

    /// <summary>
    /// Removes the logical name with the oldest stamp; on a tie the first one enumerated wins. Only
    /// when neither a remaining name nor the incoming one resolves to the same canonical address
    /// does it mark every mesh built from that address invalidated. Those meshes are left for
    /// PruneInvalidatedTerrainMeshes rather than disposed here.
    /// </summary>
    private void EvictLeastRecentlyUsedResolvedTerrainHeightmap(string replacementAddress)
    {
        string? logical = null;
        string? victimAddress = null;
        var bestStamp = long.MaxValue;
        foreach (var (candidate, resolved) in _terrainResolvedHeightmaps)
            if (resolved.LastUseStamp < bestStamp)
            {
                logical = candidate;
                victimAddress = resolved.Address;
                bestStamp = resolved.LastUseStamp;
            }
        // An empty name cache leaves nothing to evict.
        if (logical is null || victimAddress is null) return;
        _terrainResolvedHeightmaps.Remove(logical);
        if (string.Equals(victimAddress, replacementAddress, StringComparison.Ordinal)) return;
        foreach (var retained in _terrainResolvedHeightmaps.Values)
            if (string.Equals(retained.Address, victimAddress, StringComparison.Ordinal)) return;
        foreach (var cached in _terrainMeshes.Values)
            if (string.Equals(cached.Key.HeightmapAsset, victimAddress, StringComparison.Ordinal)) cached.Invalidated = true;
    }

    /// <summary>
    /// Rejects terrain settings that would give NaN, infinite or non-positive grid geometry, and
    /// procedural settings outside 1..30 octaves.
    /// </summary>
    private static void ValidateTerrainInputs(TerrainComponent terrain)
    {
        var size = terrain.Size;
        var heightScale = terrain.HeightScale;
        if (float.IsNaN(size) || float.IsInfinity(size) || size <= 0f)
            throw new ArgumentOutOfRangeException(nameof(terrain.Size), size, "Terrain size must be finite and positive.");
        if (float.IsNaN(heightScale) || float.IsInfinity(heightScale) || heightScale < 0f)
            throw new ArgumentOutOfRangeException(nameof(terrain.HeightScale), heightScale, "Terrain height scale must be finite and non-negative.");
        // A supplied heightmap bypasses noise entirely; an empty path deliberately means "use the procedural field".
        if (string.IsNullOrEmpty(terrain.HeightmapAsset) && (terrain.Octaves < 1 || terrain.Octaves > 30))
            throw new ArgumentOutOfRangeException(nameof(terrain.Octaves), terrain.Octaves, $"Procedural terrain requires 1..{30} octaves.");
        // Example: resolution 65 gives 64 cells, and size 128 gives spacing 2 and noiseScale 128.
        // The clamp matches the key, so the grid that is checked is the grid that is built.
        var cells = Math.Clamp(terrain.Resolution, 2, 255) - 1;
        var spacing = size / cells;
        var noiseScale = spacing * cells;
        // The heightScale / spacing test catches a large height scale over a tiny spacing whose
        // ratio overflows float to infinity.
        if (float.IsNaN(spacing) || float.IsInfinity(spacing) || spacing <= 0f ||
            float.IsNaN(noiseScale) || float.IsInfinity(noiseScale) || noiseScale <= 0f ||
            float.IsInfinity(heightScale / spacing))
            throw new ArgumentOutOfRangeException(nameof(terrain.Size), size, "Terrain size must produce finite positive grid and noise scales.");
    }

    /// <summary>
    /// Adds render checks on the transform, colour and roughness. It also requires the local box
    /// from the origin to (Size, HeightScale, Size) to stay finite once transformed.
    /// </summary>
    private static void ValidateTerrainRenderInputs(TerrainComponent terrain, in Matrix4x4 world)
    {
        ValidateTerrainInputs(terrain);
        if (!IsFinite(world))
            throw new ArgumentOutOfRangeException(nameof(world), "Terrain world transform must be finite.");
        if (!IsFinite(terrain.Color))
            throw new ArgumentOutOfRangeException(nameof(terrain.Color), "Terrain colour must be finite.");
        if (!float.IsFinite(terrain.Roughness))
            throw new ArgumentOutOfRangeException(nameof(terrain.Roughness), terrain.Roughness, "Terrain roughness must be finite.");
        var localBounds = new Aabb(Vector3.Zero, new Vector3(terrain.Size, terrain.HeightScale, terrain.Size));
        if (!TransformedBoundsAreFinite(localBounds, world))
            throw new ArgumentOutOfRangeException(nameof(world), "Terrain size and world transform must produce finite world-space bounds.");
    }

    /// <summary>
    /// Only finiteness is tested for the wave parameters, so negative amplitude or speed passes;
    /// size must also be positive.
    /// </summary>
    private static void ValidateWaterInputs(WaterComponent water, in Matrix4x4 world)
    {
        if (!float.IsFinite(water.Size) || water.Size <= 0f)
            throw new ArgumentOutOfRangeException(nameof(water.Size), water.Size, "Water size must be finite and positive.");
        if (!float.IsFinite(water.WaveAmplitude) || !float.IsFinite(water.WaveSpeed))
            throw new ArgumentOutOfRangeException(nameof(water.WaveAmplitude), "Water wave parameters must be finite.");
        if (!IsFinite(water.Color))
            throw new ArgumentOutOfRangeException(nameof(water.Color), "Water colour must be finite.");
        if (!IsFinite(world))
            throw new ArgumentOutOfRangeException(nameof(world), "Water world transform must be finite.");
    }

    /// <summary>
    /// An area of zero passes, but blade height must be strictly positive.
    /// </summary>
    private static void ValidateGrassInputs(GrassComponent grass, in Matrix4x4 world)
    {
        if (!float.IsFinite(grass.Area) || grass.Area < 0f)
            throw new ArgumentOutOfRangeException(nameof(grass.Area), grass.Area, "Grass area must be finite and non-negative.");
        if (!float.IsFinite(grass.BladeHeight) || grass.BladeHeight <= 0f)
            throw new ArgumentOutOfRangeException(nameof(grass.BladeHeight), grass.BladeHeight, "Grass blade height must be finite and positive.");
        if (!float.IsFinite(grass.GroundHeight))
            throw new ArgumentOutOfRangeException(nameof(grass.GroundHeight), grass.GroundHeight, "Grass ground height must be finite.");
        if (!IsFinite(grass.Color))
            throw new ArgumentOutOfRangeException(nameof(grass.Color), "Grass colour must be finite.");
        if (!IsFinite(world))
            throw new ArgumentOutOfRangeException(nameof(world), "Grass world transform must be finite.");
    }

    /// <summary>
    /// A colour counts as finite only when all four channels are.
    /// </summary>
    private static bool IsFinite(Color color) =>
        float.IsFinite(color.R) && float.IsFinite(color.G) && float.IsFinite(color.B) && float.IsFinite(color.A);

    private static bool IsFinite(in Matrix4x4 value) =>
        float.IsFinite(value.M11) && float.IsFinite(value.M12) && float.IsFinite(value.M13) && float.IsFinite(value.M14) &&
        float.IsFinite(value.M21) && float.IsFinite(value.M22) && float.IsFinite(value.M23) && float.IsFinite(value.M24) &&
        float.IsFinite(value.M31) && float.IsFinite(value.M32) && float.IsFinite(value.M33) && float.IsFinite(value.M34) &&
        float.IsFinite(value.M41) && float.IsFinite(value.M42) && float.IsFinite(value.M43) && float.IsFinite(value.M44);

    /// <summary>
    /// Builds a mesh for each key of the pass that is not already cached, makes room, then commits
    /// all of them. Building comes before eviction, so a failing build leaves the cache untouched.
    /// </summary>
    private void PrepareTerrainMeshes()
    {
        _stagedTerrainMeshes.Clear();
        for (var i = 0; i < _terrainOrderedKeys.Count; i++)
        {
            var key = _terrainOrderedKeys[i];
            // A cached but invalidated key throws, because its mesh can no longer be trusted for
            // this frame; a valid one is reused.
            if (_terrainMeshes.TryGetValue(key, out var cached))
            {
                if (cached.Invalidated) throw new InvalidOperationException("Terrain heightmap '" + key.HeightmapAsset + "' was invalidated while its frame is still pending.");
                continue;
            }
            _stagedTerrainMeshes.Add(new StagedTerrainMesh(key, BuildTerrainMesh(in key)));
        }
        // Reserving the limit up front means the commit loop's Add calls should not need to resize
        // the dictionary.
        _terrainMeshes.EnsureCapacity(MaxTerrainMeshCacheEntries);
        // Evicts until cached plus staged meshes fit the limit. For example, a limit of 8 with 7
        // cached and 3 staged needs two evictions.
        while (_terrainMeshes.Count + _stagedTerrainMeshes.Count > MaxTerrainMeshCacheEntries)
        {
            if (!EvictLeastRecentlyUsedTerrain())
                throw new InvalidOperationException("The terrain cache is full of meshes referenced by pending recordings or the current pass.");
        }
        // committed counts the dictionary inserts, so the catch undoes exactly those.
        var committed = 0;
        try
        {
            for (; committed < _stagedTerrainMeshes.Count; committed++)
            {
                var staged = _stagedTerrainMeshes[committed];
                _terrainMeshes.Add(staged.Key, new TerrainMeshCacheEntry(staged.Key, staged.Mesh, NextTerrainUseStamp()));
            }
            TerrainMeshBuildCount += committed;
            // Clearing the staged list hands ownership of the meshes to the cache. Until then,
            // CompleteTerrainSubmission is the one that disposes them.
            _stagedTerrainMeshes.Clear();
        }
        catch
        {
            // Rolled-back meshes stay in the staged list, so CompleteTerrainSubmission still
            // disposes them.
            for (var rollback = 0; rollback < committed; rollback++) _terrainMeshes.Remove(_stagedTerrainMeshes[rollback].Key);
            throw;
        }
    }

    /// <summary>
    /// Valid only after PrepareTerrainMeshes has committed the key. Each fetch refreshes the stamp,
    /// so meshes drawn this frame become the newest.
    /// </summary>
    private TerrainMeshCacheEntry GetTerrainMeshEntry(in TerrainMeshKey key)
    {
        if (!_terrainMeshes.TryGetValue(key, out var entry) || entry.Invalidated)
            throw new InvalidOperationException("A preflighted terrain mesh was not committed.");
        entry.LastUseStamp = NextTerrainUseStamp();
        return entry;
    }

    /// <summary>
    /// Resets the per-pass lists and the in-progress flag, then disposes leftover staged meshes
    /// from last to first. Only the first dispose failure is kept; the rest are still disposed, and
    /// the failure is returned rather than thrown.
    /// </summary>
    private Exception? CompleteTerrainSubmission()
    {
        _terrainPassItems.Clear();
        _terrainOrderedKeys.Clear();
        _terrainPassKeys.Clear();
        _terrainSubmissionInProgress = false;
        Exception? cleanupFailure = null;
        while (_stagedTerrainMeshes.Count != 0)
        {
            var last = _stagedTerrainMeshes.Count - 1;
            var staged = _stagedTerrainMeshes[last].Mesh;
            _stagedTerrainMeshes.RemoveAt(last);
            try { staged.Dispose(); }
            catch (Exception ex) { cleanupFailure ??= ex; }
        }
        return cleanupFailure;
    }

    /// <summary>
    /// Counts the (mesh, recorder, recording id) records this pass would add and fails before
    /// adding any if the total would pass 256. Returns null when the pass has no terrain.
    /// </summary>
    private FrameRecorder? PreflightTerrainRecordingUses(ClusteredForwardRenderer renderer)
    {
        if (_terrainOrderedKeys.Count == 0) return null;
        var recorder = renderer.ActiveRecorder ?? throw new InvalidOperationException("Terrain submission requires an open renderer frame.");
        var recordingId = recorder.RecordingId;
        var additions = 0;
        for (var i = 0; i < _terrainOrderedKeys.Count; i++)
            if (!_terrainMeshes.TryGetValue(_terrainOrderedKeys[i], out var entry) || !ContainsTerrainRecordingUse(entry, recorder, recordingId)) additions++;
        if (_terrainRecordingUses.Count + additions > 256)
            throw new InvalidOperationException($"Terrain has more than {256} pending recording dependencies.");
        // Reserving the capacity here lets CommitTerrainRecordingUses add records without growing
        // the list.
        _terrainRecordingUses.EnsureCapacity(_terrainRecordingUses.Count + additions);
        return recorder;
    }

    /// <summary>
    /// Every ordered key must already be in the cache, since the indexer throws otherwise. A key
    /// drawn twice in one pass records only one use.
    /// </summary>
    private void CommitTerrainRecordingUses(FrameRecorder recorder, long recordingId)
    {
        for (var i = 0; i < _terrainOrderedKeys.Count; i++)
        {
            var key = _terrainOrderedKeys[i];
            var entry = _terrainMeshes[key];
            if (!ContainsTerrainRecordingUse(entry, recorder, recordingId))
                _terrainRecordingUses.Add(new TerrainRecordingUse(entry, recorder, recordingId));
        }
    }

    /// <summary>
    /// Matches by reference identity of both entry and recorder plus the recording id, using a
    /// linear scan over at most 256 records.
    /// </summary>
    private bool ContainsTerrainRecordingUse(TerrainMeshCacheEntry entry, FrameRecorder recorder, long recordingId)
    {
        for (var i = 0; i < _terrainRecordingUses.Count; i++)
        {
            var use = _terrainRecordingUses[i];
            if (ReferenceEquals(use.Entry, entry) && ReferenceEquals(use.Recorder, recorder) && use.RecordingId == recordingId)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Any record for the entry pins it against eviction and pruning.
    /// </summary>
    private bool HasPendingTerrainUse(TerrainMeshCacheEntry entry)
    {
        for (var i = 0; i < _terrainRecordingUses.Count; i++)
            if (ReferenceEquals(_terrainRecordingUses[i].Entry, entry)) return true;
        return false;
    }

    /// <summary>
    /// A record expires once its recorder has moved on to another recording id or reports that
    /// recording submitted. The loop runs backward so RemoveAt does not skip the element shifted
    /// into the freed slot.
    /// </summary>
    private void PruneTerrainRecordingUses()
    {
        for (var i = _terrainRecordingUses.Count - 1; i >= 0; i--)
        {
            var use = _terrainRecordingUses[i];
            if (use.Recorder.RecordingId != use.RecordingId || use.Recorder.WasSubmitted(use.RecordingId))
                _terrainRecordingUses.RemoveAt(i);
        }
    }

    /// <summary>
    /// Disposes invalidated meshes that no pending recording uses. Keys are gathered first because
    /// the dictionary cannot change while it is enumerated, and pinned invalidated meshes wait for
    /// a later call.
    /// </summary>
    private void PruneInvalidatedTerrainMeshes()
    {
        _terrainPruneKeys.Clear();
        foreach (var (key, entry) in _terrainMeshes)
            if (entry.Invalidated && !HasPendingTerrainUse(entry)) _terrainPruneKeys.Add(key);
        for (var i = 0; i < _terrainPruneKeys.Count; i++) RemoveTerrainMesh(_terrainPruneKeys[i]);
        _terrainPruneKeys.Clear();
    }

    /// <summary>
    /// An empty address means procedural noise. Otherwise the encoded file is checked against the
    /// byte, side and pixel budgets before decoding and resampling.
    /// </summary>
    private Mesh BuildTerrainMesh(in TerrainMeshKey key)
    {
        if (key.HeightmapAsset.Length == 0)
            return HeightfieldMeshBuilder.FromNoise(_device, key.Resolution, key.Size, key.HeightScale, key.Seed, key.Octaves, "terrain");
        var encoded = ReadOptionalAssetBytes(key.HeightmapAsset)
            ?? throw new FileNotFoundException($"Terrain heightmap '{key.HeightmapAsset}' was not found.");
        if (encoded.Length > MaxTerrainHeightmapInputBytes)
            throw new InvalidDataException($"Terrain heightmap '{key.HeightmapAsset}' exceeds the {MaxTerrainHeightmapInputBytes}-byte encoded input limit.");
        // Reject oversized dimensions from the header before the decoder allocates the full frame.
        if (!ImageTextureHandler.TryReadDimensions(encoded, out var headerWidth, out var headerHeight))
            throw new InvalidDataException($"Terrain heightmap '{key.HeightmapAsset}' is not a supported bounded image.");
        // Each side is limited to 4096, and the product is computed in long so a large width times
        // height cannot overflow before the pixel budget test.
        if (headerWidth > 4096 ||
            headerHeight > 4096 ||
            (long)headerWidth * headerHeight > MaxTerrainHeightmapPixels)
            throw new InvalidDataException($"Terrain heightmap '{key.HeightmapAsset}' exceeds the {4096}×{4096} decode budget.");
        var (width, height, pixels) = ImageTextureHandler.DecodeRgba(encoded, key.HeightmapAsset);
        // The decoder must agree with the header, so the budget that was checked is the size
        // actually decoded.
        if (width != headerWidth || height != headerHeight)
            throw new InvalidDataException($"Terrain heightmap '{key.HeightmapAsset}' changed dimensions while decoding.");
        var image = new DecodedImage(width, height, pixels);
        var heights = ResampleHeightmap(in image, key.Resolution);
        // Example: size 100 at resolution 51 gives 50 cells and a spacing of 2.
        var spacing = key.Size / (key.Resolution - 1);
        return HeightfieldMeshBuilder.FromHeightmap(_device, heights, key.Resolution, spacing, key.HeightScale, "terrain");
    }

    /// <summary>
    /// Bilinearly resamples the image onto a resolution×resolution grid, with the first and last
    /// rows and columns landing exactly on the image edges. Example: image width 5 at resolution 3
    /// maps x = 0, 1, 2 to source columns 0, 2 and 4.
    /// </summary>
    private static float[] ResampleHeightmap(in DecodedImage image, int resolution)
    {
        var output = new float[checked(resolution * resolution)];
        var rgba = image.Rgba;
        for (var row = 0; row < resolution; row++)
        {
            var sourceY = row * (image.Height - 1f) / (resolution - 1);
            var y0 = (int)sourceY;
            // On the last row sourceY is already integral, so clamping y1 changes nothing because
            // yFraction is 0. A one-pixel-high image samples row 0 throughout.
            var y1 = Math.Min(y0 + 1, image.Height - 1);
            var yFraction = sourceY - y0;
            for (var x = 0; x < resolution; x++)
            {
                var sourceX = x * (image.Width - 1f) / (resolution - 1);
                var x0 = (int)sourceX;
                var x1 = Math.Min(x0 + 1, image.Width - 1);
                var xFraction = sourceX - x0;
                var top = Lerp(HeightLuminance(rgba, image.Width, x0, y0), HeightLuminance(rgba, image.Width, x1, y0), xFraction);
                var bottom = Lerp(HeightLuminance(rgba, image.Width, x0, y1), HeightLuminance(rgba, image.Width, x1, y1), xFraction);
                output[row * resolution + x] = Lerp(top, bottom, yFraction);
            }
        }
        return output;
    }

    private static float HeightLuminance(byte[] rgba, int width, int x, int y)
    {
        // Checked arithmetic makes an oversized index throw instead of wrapping.
        var p = checked((y * width + x) * 4);
        // The weights 54 + 183 + 19 sum to 256, so white gives 255·256/(255·256) = 1 and black
        // gives 0. Alpha is ignored.
        return (54 * rgba[p] + 183 * rgba[p + 1] + 19 * rgba[p + 2]) * (1f / (255f * 256f));
    }

    private static float Lerp(float from, float to, float amount) => from + (to - from) * amount;

    private long NextTerrainUseStamp() => ++_terrainUseStamp;

    /// <summary>
    /// Chooses the oldest-stamped mesh that is neither drawn in the current pass nor pinned by a
    /// pending recording, then removes and disposes it. Returns false when every mesh is pinned,
    /// which makes PrepareTerrainMeshes throw.
    /// </summary>
    private bool EvictLeastRecentlyUsedTerrain()
    {
        TerrainMeshKey victim = default;
        TerrainMeshCacheEntry? victimEntry = null;
        foreach (var (key, entry) in _terrainMeshes)
        {
            if (_terrainPassKeys.Contains(key) || HasPendingTerrainUse(entry)) continue;
            if (victimEntry is null || entry.LastUseStamp < victimEntry.LastUseStamp) { victim = key; victimEntry = entry; }
        }
        if (victimEntry is null) return false;
        _terrainMeshes.Remove(victim);
        victimEntry.Mesh.Dispose();
        return true;
    }
    /// <summary>
    /// Removes and disposes the mesh for the key, returning false when the key is not cached.
    /// </summary>
    private bool RemoveTerrainMesh(TerrainMeshKey key)
    {
        if (!_terrainMeshes.Remove(key, out var entry)) return false;
        entry.Mesh.Dispose();
        return true;
    }

    /// <summary>
    /// The first check skips the guarded section once the plane exists. The second, inside it,
    /// returns a plane created by another caller in the meantime, and a plane created after
    /// disposal is destroyed before the throw.
    /// </summary>
    private Mesh GetWaterPlane()
    {
        if (_waterPlane is not null) return _waterPlane;
        EnterProceduralResourceOperation("the water plane");
        try
        {
            if (_waterPlane is not null) return _waterPlane;
            var mesh = MeshPrimitives.Plane(_device, 1f);
            if (_disposed) { mesh.Dispose(); throw new ObjectDisposedException(nameof(WorldRenderSystem)); }
            _waterPlane = mesh;
            return mesh;
        }
        finally { ExitProceduralResourceOperation(); }
    }

    /// <summary>
    /// Same lazy pattern as the water plane, for the shared 0.3-sized blade plane.
    /// </summary>
    private Mesh GetGrassBlade()
    {
        if (_grassBlade is not null) return _grassBlade;
        EnterProceduralResourceOperation("the grass blade");
        try
        {
            if (_grassBlade is not null) return _grassBlade;
            var mesh = MeshPrimitives.Plane(_device, 0.3f);
            if (_disposed) { mesh.Dispose(); throw new ObjectDisposedException(nameof(WorldRenderSystem)); }
            _grassBlade = mesh;
            return mesh;
        }
        finally { ExitProceduralResourceOperation(); }
    }

    /// <summary>
    /// Advances every ECS particle emitter: spawn, integrate, retire, and fill the per-emitter
    /// <see cref="ParticleEmitterComponent.LiveBuffer"/>. Purely CPU, so it runs in the simulate
    /// phase — the GPU upload then happens at submit time, the only place a device call is legal.
    /// </summary>
    public void UpdateParticles(World world, float dt)
    {
        ThrowIfDisposed();
        // A multi-second hitch must not teleport every live particle across one tick.
        dt = Math.Clamp(dt, 0f, 0.1f);
        foreach (var em in world.Query<ParticleEmitterComponent>())
        {
            // Stale snapshot by default, so an inactive emitter never renders leftover particles.
            em.LiveCount = 0;
            var entity = em.Entity;
            if (!em.ActiveInHierarchy) continue;

            // A preset can be chosen before Runtime exists, or arrive while the component is detached.
            if (!string.IsNullOrEmpty(em.PendingPreset))
            {
                // Clearing Runtime makes the line below build a fresh emitter from the preset,
                // dropping any live particles.
                em.Config = ParticleEmitterConfig.Preset(em.PendingPreset);
                em.PendingPreset = null;
                em.Runtime = null;
            }
            var runtime = em.Runtime ??= new ParticleEmitter(em.Config);
            // Keeps the runtime on whatever Config object the component now holds, for example
            // after the config is replaced.
            if (!ReferenceEquals(runtime.Config, em.Config)) runtime.Config = em.Config;
            var world4 = entity.Node.WorldMatrix;
            // Bursts spawn at the entity's current world matrix before Update integrates this
            // step.
            if (em.PendingBurstCount > 0) { runtime.Emit(em.PendingBurstCount, ref world4); em.PendingBurstCount = 0; }
            runtime.Update(dt, ref world4, em.Playing);

            var count = runtime.AliveCount;
            if (count == 0) continue;
            // The buffer only grows, to at least 64 elements: 10 alive gives 64, and 100 alive
            // gives 100.
            if (em.LiveBuffer.Length < count) em.LiveBuffer = new ParticleInstance[Math.Max(count, 64)];
            em.LiveCount = runtime.WriteInstances(em.LiveBuffer);
        }
    }

    /// <summary>Hands each emitter's simulated particles to the renderer for this frame.</summary>
    public void SubmitParticlesTo(World world, ClusteredForwardRenderer renderer)
    {
        ThrowIfDisposed();
        // Reads the LiveCount written by UpdateParticles, so that call must run first in the
        // frame; otherwise stale or zero counts are submitted.
        foreach (var em in world.Query<ParticleEmitterComponent>())
        {
            if (!em.ActiveInHierarchy || em.LiveCount <= 0) continue;
            // Pass the buffer's exact span, never the whole array: the buffer may be larger than LiveCount.
            renderer.SubmitParticles(new ReadOnlySpan<ParticleInstance>(em.LiveBuffer, 0, em.LiveCount), em.Config.Blend);
        }
    }

    /// <summary>
    /// Validation runs before the null-frustum shortcut, so a bad transform throws even when
    /// culling is off.
    /// </summary>
    private static bool IsCulled(Frustum? cull, Mesh mesh, in Matrix4x4 world)
    {
        ValidateMeshSubmission(mesh, world);
        if (cull is null) return false;
        var localBounds = mesh.Bounds;
        // A mesh without bounds cannot be proven outside the frustum.
        if (localBounds.Max.X <= localBounds.Min.X && localBounds.Max.Y <= localBounds.Min.Y &&
            localBounds.Max.Z <= localBounds.Min.Z) return false;
        // The AABB's bounding sphere, moved into world space, gives a conservative test that can
        // keep off-screen meshes but never drops visible ones.
        var sphere = BoundingSphere.FromAabb(in localBounds).Transform(in world);
        if (!cull.Value.Intersects(in sphere))
        {
            // Only true frustum rejections count as culled.
            Counters.Add(EngineCounters.RenderCulled, 1L);
            return true;
        }
        return false;
    }


    private static void ValidateMeshSubmission(Mesh mesh, in Matrix4x4 world)
    {
        if (!IsFinite(world))
            throw new ArgumentOutOfRangeException(nameof(world), "A mesh submission transform must be finite.");
        var localBounds = mesh.Bounds;
        // A mesh with neither vertices nor authored bounds has no finite volume to transform.
        if (localBounds.Max.X <= localBounds.Min.X && localBounds.Max.Y <= localBounds.Min.Y &&
            localBounds.Max.Z <= localBounds.Min.Z) return;
        if (!TransformedBoundsAreFinite(localBounds, world))
            throw new ArgumentOutOfRangeException(nameof(world), "A mesh and world transform must produce finite world-space bounds.");
    }

    /// <summary>
    /// Returns false if any of the eight transformed box corners, including W, falls outside float
    /// range.
    /// </summary>
    private static bool TransformedBoundsAreFinite(in Aabb bounds, in Matrix4x4 world)
    {
        // AABB-over-corners is exact under affine transforms. Evaluate every corner as double, not as the
        // transform's float intermediate: adding finite world translations to finite corners cannot turn a
        // float-overflowed intermediate back into a finite render point.
        for (var corner = 0; corner < 8; corner++)
        {
            // Each bit of corner picks min or max: corner 5 (binary 101) uses Max X, Min Y and Max
            // Z.
            double x = ((corner & 1) == 0 ? bounds.Min.X : bounds.Max.X);
            double y = ((corner & 2) == 0 ? bounds.Min.Y : bounds.Max.Y);
            double z = ((corner & 4) == 0 ? bounds.Min.Z : bounds.Max.Z);
            // Uses the row-vector layout of System.Numerics, with translation in M41 to M43 and W
            // from the fourth column.
            double transformedX = x * world.M11 + y * world.M21 + z * world.M31 + world.M41;
            double transformedY = x * world.M12 + y * world.M22 + z * world.M32 + world.M42;
            double transformedZ = x * world.M13 + y * world.M23 + z * world.M33 + world.M43;
            double transformedW = x * world.M14 + y * world.M24 + z * world.M34 + world.M44;
            // A double can be finite yet above float.MaxValue, which would become infinity once
            // stored as float.
            if (!double.IsFinite(transformedX) || !double.IsFinite(transformedY) ||
                !double.IsFinite(transformedZ) || !double.IsFinite(transformedW) ||
                Math.Abs(transformedX) > float.MaxValue ||
                Math.Abs(transformedY) > float.MaxValue ||
                Math.Abs(transformedZ) > float.MaxValue ||
                Math.Abs(transformedW) > float.MaxValue)
                return false;
        }
        return true;
    }

    /// <summary>Loads any model asset a prefab or scene referenced, so rendering never pauses on one.</summary>
    public void DrainPreloads(World world)
    {
        // Fails if an asset source operation is already running, before touching the preload list.
        ThrowIfDisposed();
        ThrowIfAssetSourceOperationInProgress("drain model preloads");
        var pending = world.PendingPreloads;
        if (pending.Count == 0) return;
        // Every pending address is validated before any loading, so a bad one throws and leaves
        // the list intact.
        for (var p = 0; p < pending.Count; p++) ValidateAuthoredModelAsset(pending[p]);
        // Drained up front, so a referenced asset that fails to load cannot be re-queued forever.
        var todo = new List<string>();
        var queued = new HashSet<string>();
        foreach (var asset in pending)
            if (queued.Add(asset) && !_models.ContainsKey(asset) && !_prepared.ContainsKey(asset)) todo.Add(asset);
        var firstUnprocessed = 0;
        try
        {
            for (int waveEnd; firstUnprocessed < todo.Count; firstUnprocessed = waveEnd)
            {
                // Each wave holds one asset, so it is prepared and then promoted through GetModel
                // before the next starts.
                waveEnd = Math.Min(firstUnprocessed + 1, todo.Count);
                if (waveEnd - firstUnprocessed > 1)
                {
                    Parallel.For(firstUnprocessed, waveEnd, i =>
                        _prepared[todo[i]] = PrepareStaticAsset(todo[i]));
                }
                else _prepared[todo[firstUnprocessed]] = PrepareStaticAsset(todo[firstUnprocessed]);
                for (var i = firstUnprocessed; i < waveEnd; i++) GetModel(todo[i]);
            }
            for (var p = 0; p < pending.Count; p++)
                if (_prepared.ContainsKey(pending[p])) GetModel(pending[p]);
            // The list is cleared only after every asset succeeds, so a failure keeps it for a
            // later call.
            pending.Clear();
        }
        catch
        {
            // Drops the prepared results of the wave that failed. Waves that already completed
            // stay loaded.
            for (int waveEnd = Math.Min(firstUnprocessed + 1, todo.Count), i = firstUnprocessed; i < waveEnd; i++) _prepared.TryRemove(todo[i], out _);
            throw;
        }
    }

    /// <summary>
    /// Resolves and canonicalizes the address, records it as a source, reads it and parses it as
    /// glTF. Returns null when the file is absent, and routes each dependency read through
    /// ReadRequiredDependencyBytes.
    /// </summary>
    private GltfModel? ParseAsset(string asset, List<string> sourceAddresses)
    {
        EnterAssetSourceOperation();
        try
        {
            // Without a ResolveAssetPath hook the logical name is used as given.
            var resolved = ResolveAssetPath?.Invoke(asset) ?? asset;
            var address = CanonicalLogicalAddress(resolved);
            // Seeding the set from the existing list keeps addresses already recorded from being
            // added twice.
            var uniqueSources = new HashSet<string>(sourceAddresses, StringComparer.Ordinal);
            AddSourceAddress(sourceAddresses, uniqueSources, address);
            var bytes = ReadOptionalAssetBytes(address);
            if (bytes is null) return null;
            ValidateSourceModelInputSize(bytes.Length, $"glTF source '{address}'");
            // The memo starts from the main file's length and is shared by every dependency read
            // of this parse.
            var resources = new GltfResourceMemo { TotalBytes = bytes.Length };
            return GltfLoader.Parse(bytes, uri => ReadRequiredDependencyBytes(address, uri, sourceAddresses, uniqueSources, resources));
        }
        finally { ExitAssetSourceOperation(); }
    }
}
