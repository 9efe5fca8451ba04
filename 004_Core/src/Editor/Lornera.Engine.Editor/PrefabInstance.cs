using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lornera.Engine.Framework;

namespace Lornera.Engine.Editor;

/// <summary>
/// A prefab instance is an entity record `{ "prefab": key, "overrides": { ... } }`
/// that means "this subtree is prefab X, but with these overrides applied".
/// Instantiating it merges the overrides onto the prefab, so the result drops
/// straight into the normal entity materialization path.
/// </summary>
public static class PrefabInstance {
    public const string PrefabKey = "prefab";

    /// <summary>True when the serialized entity JSON is a prefab instance record (has "prefab").</summary>
    public static bool IsInstance(JsonElement entityJson) =>
        entityJson.ValueKind == JsonValueKind.Object && entityJson.TryGetProperty(PrefabKey, out _);

    /// <summary>Serialize a prefab instance by diffing <paramref name="instanceEntityJson"/> against the prefab's
    /// entity JSON. The resulting record references the prefab and stores only what differs. The `id`
    /// is excluded from overrides — the record carries it separately.</summary>
    public static string Serialize(string prefabKey, string prefabJson, string instanceEntityJson, Guid id) {
        if (prefabKey is null) throw new ArgumentNullException(nameof(prefabKey));
        // Keys longer than 16384 characters are rejected before any JSON is parsed.
        if (prefabKey.Length > 16384)
            throw new InvalidDataException("Prefab key exceeds the 16384-character limit.");
        using var prefabDoc = SceneSerializer.ParseDocument(prefabJson, PrefabKey);
        using var instanceDoc = SceneSerializer.ParseDocument(instanceEntityJson, "prefab instance");
        SceneSerializer.ValidateEntityDocument(prefabDoc.RootElement);
        SceneSerializer.ValidateEntityDocument(instanceDoc.RootElement);

        // Diff already skips the entity-level "id"; removing it again keeps the record's own "id"
        // field as the only id, whatever the diff holds.
        JsonObject overrides = PrefabOverrides.Diff(prefabDoc.RootElement, instanceDoc.RootElement);
        overrides.Remove("id");

        var record = new JsonObject {
            [PrefabKey] = prefabKey,
            ["id"] = id.ToString(),
            ["overrides"] = overrides,
        };
        return record.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Count the number of overridden leaf values in a serialized prefab-instance record (for UI prompts).</summary>
    public static int OverrideCount(string instanceRecordJson) {
        using var doc = SceneSerializer.ParseDocument(instanceRecordJson, "prefab instance");
        SceneSerializer.ValidateEntityDocument(doc.RootElement);
        // A record with no "overrides", or with a non-object "overrides", counts as zero
        // overrides.
        if (!doc.RootElement.TryGetProperty("overrides", out JsonElement ov) || ov.ValueKind != JsonValueKind.Object) return 0;
        var node = JsonNode.Parse(ov.GetRawText()) as JsonObject;
        return node is null ? 0 : PrefabOverrides.CountOverrides(node);
    }

    /// <summary>
    /// Materialize a prefab instance record into a world: resolve the prefab, merge it with the overrides, then
    /// reuse the standard entity + children materialization path. <paramref name="resolvePrefab"/> returns the
    /// referenced prefab's entity JSON, or null when it is missing; in that case null is returned.
    /// <paramref name="onInstance"/> and <paramref name="onMissing"/> are passed on to the entity materialization.
    /// </summary>
    public static Entity? Instantiate(JsonElement record, World world, Entity? parent, ComponentSerializerRegistry registry,
                                      Func<string, string?> resolvePrefab,
                                      Action<Entity, string>? onInstance = null,
                                      Action<Entity, string>? onMissing = null,
                                      Guid assignedId = default, int depth = 0,
                                      Dictionary<Guid, Guid>? idRemap = null,
                                      List<Entity>? remapTargets = null) {
        SceneSerializer.ValidateEntityDocument(record);

        // A JSON null "prefab" value becomes an empty key and is still passed to resolvePrefab.
        string key = record.GetProperty(PrefabKey).GetString() ?? "";
        string? prefabJson = resolvePrefab(key);
        // An unresolved prefab returns before anything is added to the world.
        if (prefabJson is null) return null;

        using var prefabDoc = SceneSerializer.ParseDocument(prefabJson, PrefabKey);
        SceneSerializer.ValidateEntityDocument(prefabDoc.RootElement);
        // Absent or non-object overrides merge to a plain copy of the prefab tree.
        JsonNode? overrides = record.TryGetProperty("overrides", out JsonElement ov) && ov.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(ov.GetRawText()) : null;
        JsonNode merged = PrefabOverrides.Merge(prefabDoc.RootElement, overrides);

        // Instantiate the merged tree with the assigned id, else the record's id, else a fresh one.
        Guid id = assignedId != Guid.Empty ? assignedId
                : (record.TryGetProperty("id", out JsonElement liv) && Guid.TryParse(liv.GetString(), out Guid recordId) ? recordId : Guid.NewGuid());

        Entity e = SceneSerializer.InstantiateEntity(merged.ToJsonString(), world, parent, registry, resolvePrefab, onInstance, onMissing, id, depth, idRemap, remapTargets);
        e.SetId(id);
        return e;
    }

    // ---- deterministic id derivation ----

    /// <summary>Deterministically combine two ids into a new Guid.</summary>
    internal static Guid CombineIds(Guid salt, Guid other) {
        Span<byte> a = stackalloc byte[16]; salt.TryWriteBytes(a);
        Span<byte> b = stackalloc byte[16]; other.TryWriteBytes(b);
        return FoldTwo(a, b);
    }

    /// <summary>Deterministically combine a GUID salt with a numeric index into a child GUID.</summary>
    internal static Guid CombineIndex(Guid salt, int index) {
        Span<byte> a = stackalloc byte[16]; salt.TryWriteBytes(a);
        // The index is written in the machine's native byte order, so ids derived from it differ
        // between little- and big-endian machines.
        Span<byte> b = stackalloc byte[sizeof(int)]; BitConverter.TryWriteBytes(b, index);
        return FoldTwo(a, b);
    }

    /// <summary>Convert any string into a deterministic GUID via FNV-folding its UTF-8 bytes.</summary>
    internal static Guid GuidFromString(string s) {
        // With an empty second span, both halves hash only the string's bytes and differ only
        // through their seeds.
        return FoldTwo(System.Text.Encoding.UTF8.GetBytes(s), []);
    }

    /// <summary>Fold two byte spans into two FNV-1a 64-bit halves (one over a then b, one over b then a) to produce a 128-bit deterministic Guid.</summary>
    private static Guid FoldTwo(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) {
        // The second half is seeded with the FNV prime instead of the offset basis and reads b
        // before a. The two halves therefore come from different seeds and byte orders rather than
        // repeating each other.
        ulong h1 = Fnv(14695981039346656037UL, a, b), h2 = Fnv(1099511628211UL, b, a);
        Span<byte> out16 = stackalloc byte[16];
        BitConverter.TryWriteBytes(out16[..8], h1); BitConverter.TryWriteBytes(out16[8..], h2);
        // The first eight bytes come from h1 and the last eight from h2, each in native byte
        // order.
        return new Guid(out16);
    }

    /// <summary>Standard FNV-1a accumulate over two byte spans (seeded externally).</summary>
    private static ulong Fnv(ulong seed, ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) {
        const ulong Prime = 1099511628211UL;
        ulong h = seed;
        // Each byte is XORed in before the multiply (the 1a order). The ulong multiply wraps
        // modulo 2^64 in C#'s default unchecked context.
        foreach (byte v in a) { h ^= v; h *= Prime; }
        foreach (byte v in b) { h ^= v; h *= Prime; }
        return h;
    }
}
