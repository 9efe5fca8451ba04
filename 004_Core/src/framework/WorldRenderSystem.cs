/*
 * Declares the private data types this render system keeps per loaded asset, per tile snapshot and
 * per cache key. Static and skinned model holders own GPU meshes, textures and samplers, along
 * with residency sizes, use stamps and failure state. Their Dispose methods first detach every
 * field, then attempt each release in turn and rethrow only the first failure. ModelLoadDiagnostic
 * reduces an exception to a category and a message of at most 512 characters, and can rebuild an
 * exception of the same category. The record structs and MaterialKey compare by value.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Lornera.Engine.Assets;
using Lornera.Engine.Assets.Gltf;
using Lornera.Engine.Core;
using Lornera.Engine.Graphics;
using Lornera.Engine.Physics;
using Lornera.Engine.Scene;
using Lornera.Engine.Scene.Animation;

namespace Lornera.Engine.Framework;

public sealed partial class WorldRenderSystem : IDisposable
{
    /// <summary>
    /// Record struct equality compares both members, so the same recorder with a different
    /// recording id is a different value.
    /// </summary>
    private readonly record struct RenderRecordingUse(FrameRecorder Recorder, long RecordingId);

    /// <summary>
    /// Owner takes part in equality, so one recording used by two owners yields two distinct
    /// values.
    /// </summary>
    private readonly record struct SourceRecordingUse(object Owner, FrameRecorder Recorder, long RecordingId);

    /// <summary>
    /// Equality and hashing both cover all eight fields. Two keys that differ only in Additive, for
    /// example, are unequal and usually hash apart.
    /// </summary>
    private readonly struct MaterialKey(
        uint rgba,
        int metal,
        int rough,
        int emissiveR,
        int emissiveG,
        int emissiveB,
        bool additive,
        bool transparent) : IEquatable<MaterialKey>
    {
        public readonly uint Rgba = rgba;
        public readonly int Metal = metal;
        public readonly int Rough = rough;
        public readonly int EmissiveR = emissiveR;
        public readonly int EmissiveG = emissiveG;
        public readonly int EmissiveB = emissiveB;
        public readonly bool Additive = additive;
        public readonly bool Transparent = transparent;

        /// <summary>
        /// If a field is added, it must be added here and in GetHashCode together, or equal keys
        /// could hash differently.
        /// </summary>
        public bool Equals(MaterialKey other) =>
            Rgba == other.Rgba && Metal == other.Metal && Rough == other.Rough &&
            EmissiveR == other.EmissiveR && EmissiveG == other.EmissiveG &&
            EmissiveB == other.EmissiveB && Additive == other.Additive && Transparent == other.Transparent;

        /// <summary>
        /// A boxed comparison goes through the typed Equals, and any object that is not a
        /// MaterialKey, including null, returns false.
        /// </summary>
        public override bool Equals(object? obj) => obj is MaterialKey key && Equals(key);

        public override int GetHashCode() => HashCode.Combine(
            Rgba, Metal, Rough, EmissiveR, EmissiveG, EmissiveB, Additive, Transparent);
    }

    private sealed class LoadedModel
    {
        /// <summary>
        /// When this is set, Dispose releases only the cooked asset and leaves the raw arrays to
        /// it.
        /// </summary>
        public CookedMeshAsset? Cooked;
        /// <summary>
        /// Each entry pairs a mesh with its material and its transform relative to the model root.
        /// </summary>
        public readonly List<(Mesh Mesh, StandardMaterial Mat, Matrix4x4 LocalToRoot)> Draws = new();
        public Mesh[] RawMeshes = [];
        public TextureId[] RawTextures = [];
        public SamplerId[] RawSamplers = [];
        public long ResidentBytes;
        public long LastUseStamp;
        public ModelLoadDiagnostic? Error;
        public bool Failed;
        public List<string> SourceAddresses = [];

        /// <summary>
        /// Fields are copied to locals and reset before any release, so the holder is already empty
        /// even if a release throws. Each release runs in its own try block, and only the first
        /// exception is kept. That exception is rethrown at the end through ExceptionDispatchInfo,
        /// which preserves its original stack trace.
        /// </summary>
        public void Dispose(IGraphicsDevice device)
        {
            var cooked = Cooked;
            var rawMeshes = RawMeshes;
            var rawTextures = RawTextures;
            var rawSamplers = RawSamplers;
            Cooked = null;
            Draws.Clear();
            RawMeshes = [];
            RawTextures = [];
            RawSamplers = [];
            ResidentBytes = 0;

            Exception? first = null;
            // Cooked and raw resources are alternatives here: with a cooked asset present, no raw
            // mesh, texture or sampler is destroyed.
            if (cooked != null)
            {
                try { cooked.Dispose(); }
                catch (Exception error) { first ??= error; }
            }
            else
            {
                foreach (var mesh in rawMeshes)
                {
                    // Null mesh slots are skipped rather than treated as errors.
                    if (mesh == null) continue;
                    try { mesh.Dispose(); }
                    catch (Exception error) { first ??= error; }
                }
                foreach (var texture in rawTextures)
                {
                    // Handles that report themselves invalid are skipped, so a partly filled array
                    // is tolerated.
                    if (!texture.IsValid) continue;
                    try { device.DestroyTexture(texture); }
                    catch (Exception error) { first ??= error; }
                }
                foreach (var sampler in rawSamplers)
                {
                    if (!sampler.IsValid) continue;
                    try { device.DestroySampler(sampler); }
                    catch (Exception error) { first ??= error; }
                }
            }
            // This is reached only after every release has been attempted, so one failure does not
            // leak the remaining resources.
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    private sealed class PreparedStaticModel
    {
        public GltfModel? Raw;
        public CookedMeshData? Cooked;
        public ModelLoadDiagnostic? Error;
        public List<string> SourceAddresses = [];
    }

    private sealed class GltfResourceMemo
    {
        /// <summary>
        /// Keys compare ordinally, so addresses that differ only in letter case are separate
        /// entries.
        /// </summary>
        public readonly Dictionary<string, byte[]> Bytes = new(StringComparer.Ordinal);
        public long TotalBytes;
    }

    private sealed class LoadedSkinned
    {
        public SkinnedModel? Model;
        public Pose? Pose;
        public StandardMaterial[] Materials = [];
        public TextureId[] Textures = [];
        public SamplerId[] Samplers = [];
        public Matrix4x4[] Palette = [];
        public Matrix4x4[] Scratch = [];
        public long ResidentBytes;
        public long LastUseStamp;
        public ModelLoadDiagnostic? Error;
        public bool Failed;
        public List<string> SourceAddresses = [];

        /// <summary>
        /// Unlike the static holder, this releases the model's meshes, textures and samplers
        /// together. Pose, palette and scratch arrays hold no GPU handles and are simply dropped.
        /// </summary>
        public void Dispose(IGraphicsDevice device)
        {
            var model = Model;
            var textures = Textures;
            var samplers = Samplers;
            Model = null;
            Materials = [];
            Textures = [];
            Samplers = [];
            Pose = null;
            Palette = [];
            Scratch = [];
            ResidentBytes = 0;

            Exception? first = null;
            if (model != null)
            {
                foreach (var mesh in model.Meshes)
                {
                    try { mesh.Dispose(); }
                    catch (Exception error) { first ??= error; }
                }
            }
            foreach (var texture in textures)
            {
                if (!texture.IsValid) continue;
                try { device.DestroyTexture(texture); }
                catch (Exception error) { first ??= error; }
            }
            foreach (var sampler in samplers)
            {
                if (!sampler.IsValid) continue;
                try { device.DestroySampler(sampler); }
                catch (Exception error) { first ??= error; }
            }
            // Same policy as the static holder: every release is attempted first, then the first
            // captured failure is rethrown.
            if (first != null) ExceptionDispatchInfo.Capture(first).Throw();
        }
    }

    /// <summary>Closed semantic grouping of recoverable model-load failures.</summary>
    private readonly record struct ModelLoadDiagnostic(
        ModelLoadFailureKind Kind,
        string Message)
    {
        /// <summary>
        /// Caps stored text so that a single diagnostic stays small however long the source message
        /// is.
        /// </summary>
        private const int MaxMessageCharacters = 512;

        public ModelLoadFailureKind Kind { get; init; } = Kind;
        public string Message { get; init; } = Message;

        /// <summary>
        /// Reading Message is guarded because a custom exception's getter can throw; the type name
        /// is the fallback. A 600-character message is cut to its first 512. Types that are not
        /// listed, such as UnauthorizedAccessException, fall to Io.
        /// </summary>
        public static ModelLoadDiagnostic Capture(Exception error)
        {
            string message;
            try { message = error.Message ?? error.GetType().Name; }
            catch { message = error.GetType().Name; }
            if (message.Length > MaxMessageCharacters) message = message[..MaxMessageCharacters];
            var kind = error switch
            {
                FileNotFoundException => ModelLoadFailureKind.FileNotFound,
                InvalidDataException => ModelLoadFailureKind.InvalidData,
                FormatException => ModelLoadFailureKind.Format,
                NotSupportedException => ModelLoadFailureKind.NotSupported,
                OverflowException => ModelLoadFailureKind.Overflow,
                System.Text.Json.JsonException => ModelLoadFailureKind.Json,
                _ => ModelLoadFailureKind.Io
            };
            return new ModelLoadDiagnostic(kind, message);
        }

        /// <summary>
        /// Returns a new exception carrying only the stored message, with no inner exception or
        /// original trace. The default arm makes Io round-trip to IOException.
        /// </summary>
        public Exception CreateException() => Kind switch
        {
            ModelLoadFailureKind.FileNotFound => new FileNotFoundException(Message),
            ModelLoadFailureKind.InvalidData => new InvalidDataException(Message),
            ModelLoadFailureKind.Format => new FormatException(Message),
            ModelLoadFailureKind.NotSupported => new NotSupportedException(Message),
            ModelLoadFailureKind.Overflow => new OverflowException(Message),
            ModelLoadFailureKind.Json => new System.Text.Json.JsonException(Message),
            _ => new System.IO.IOException(Message)
        };

        // The category and bounded text only; no exception chain, frame trace, or memory bytes.
        public long ResidentBytes => EstimateStringResidentBytes(Message) + 16;
    }

    /// <summary>
    /// Holds copied palette values, so later edits to the source palette do not alter the snapshot.
    /// </summary>
    private readonly record struct TilePaletteSnapshot(
        byte Id,
        Color Color,
        bool Solid,
        float Height)
    {
        public byte Id { get; init; } = Id;
        public Color Color { get; init; } = Color;
        public bool Solid { get; init; } = Solid;
        public float Height { get; init; } = Height;
    }

    /// <summary>
    /// Same visual fields as a palette snapshot without the id.
    /// </summary>
    private readonly record struct TileVisual(
        Color Color,
        bool Solid,
        float Height)
    {
        public Color Color { get; init; } = Color;
        public bool Solid { get; init; } = Solid;
        public float Height { get; init; } = Height;
    }

    /// <summary>
    /// Mutable snapshot of the bound world's tile generation. Layer and matrix buffers start empty.
    /// </summary>
    private sealed class TileCacheEntry
    {
        public World? OwnerWorld;
        public ulong RenderRevision;
        /// <summary>
        /// Stays false until a snapshot has been filled, because the size and buffer fields are
        /// zero or empty before that.
        /// </summary>
        public bool HasSnapshot;
        public int Width;
        public int Height;
        public int LayerCount;
        public int PaletteCount;
        public int CellCount;
        public float TileSize;
        public float WallHeight;
        public bool DrawSolids;
        public Matrix4x4 Origin;
        public int BatchCount;
        public long LastSeenPass;
        public long LastUseStamp;
        /// <summary>
        /// The buffers start as empty arrays rather than null, so length checks and loops work
        /// before the first snapshot.
        /// </summary>
        public byte[] LayerData = [];
        public bool[] LayerVisibility = [];
        public TilePaletteSnapshot[] Palette = [];
        public Matrix4x4[] Matrices = [];
        public TileBatch[] Batches = [];
    }

    /// <summary>
    /// Value identity for the CPU heightfield terrain tile. Different parameter sets get their own
    /// cache key and are never compared by reference.
    /// </summary>
    private readonly record struct TerrainMeshKey(
        float Size,
        int Resolution,
        float HeightScale,
        int Seed,
        int Octaves,
        string? HeightmapAsset)
    {
        /// <summary>
        /// Every parameter takes part in equality, and a null HeightmapAsset is a different key
        /// from any named asset.
        /// </summary>
        public float Size { get; init; } = Size;
        public int Resolution { get; init; } = Resolution;
        public float HeightScale { get; init; } = HeightScale;
        public int Seed { get; init; } = Seed;
        public int Octaves { get; init; } = Octaves;
        public string? HeightmapAsset { get; init; } = HeightmapAsset;
    }
}
