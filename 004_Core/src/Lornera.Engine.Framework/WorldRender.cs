/*
 * Declares private data types that WorldRenderSystem uses to cache terrain meshes and grass
 * transforms, and to group tiles into batches; they only hold state.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;
using Mesh = global::Lornera.Engine.Scene.Mesh;

namespace Lornera.Engine.Framework;

public sealed partial class WorldRenderSystem : IDisposable
{
    /// <summary>
    /// Key and Mesh are fixed at creation, while LastUseStamp stays settable so it can be refreshed
    /// whenever the entry is used.
    /// </summary>
    private sealed class TerrainMeshCacheEntry(
        TerrainMeshKey key,
        Mesh mesh,
        long lastUseStamp)
    {
        public TerrainMeshKey Key { get; } = key;
        public Mesh Mesh { get; } = mesh;
        public long LastUseStamp { get; set; } = lastUseStamp;
        public bool Invalidated { get; set; }
    }
    private readonly record struct TerrainPassItem(
        TerrainComponent Terrain,
        TerrainMeshKey Key);

    private readonly record struct StagedTerrainMesh(TerrainMeshKey Key, Mesh Mesh);

    private readonly record struct TerrainRecordingUse(
        TerrainMeshCacheEntry Entry,
        FrameRecorder Recorder,
        long RecordingId);

    private readonly record struct ResolvedTerrainHeightmap(
        string Address,
        long LastUseStamp);
    /// <summary>
    /// Record structs compare by value over every field, so a different seed or any change in the
    /// transform gives an unequal key.
    /// </summary>
    private readonly record struct GrassScatterKey(
        int Count,
        float Area,
        float BladeHeight,
        float GroundHeight,
        int Seed,
        Matrix4x4 WorldTransform);

    private sealed class GrassCacheEntry
    {
        public World? OwnerWorld;
        public GrassScatterKey Key;
        /// <summary>
        /// Records whether Key has been set, since a default Key cannot show that by itself.
        /// </summary>
        public bool HasKey;
        public Matrix4x4[] Transforms = Array.Empty<Matrix4x4>();
        public int Count;
        public long LastSeenPass;
        public long LastUseStamp;
    }

    private enum ModelLoadFailureKind : byte
    {
        FileNotFound,
        InvalidData,
        Io,
        Format,
        NotSupported,
        Overflow,
        Json
    }

    private struct TileBatch
    {
        public byte Kind;
        public Color Color;
        /// <summary>
        /// A run of Count items from Start: Start 10 with Count 4 covers 10 through 13.
        /// </summary>
        public int Start;
        public int Count;
    }
}
