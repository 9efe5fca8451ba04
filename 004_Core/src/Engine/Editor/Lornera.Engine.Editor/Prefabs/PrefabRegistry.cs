/*
 * Maps prefab files under an Assets root to case-insensitive keys (relative path, forward slashes,
 * no extension), turns a key into complete entity JSON and finds files that reference a key. Scan
 * fills a key-to-path dictionary that TryGetPath, ResolveJson and VariantParentOf read, so keys
 * only resolve after a Scan. ResolveJson returns a plain prefab after validating it. For a variant
 * it first resolves the parent key recursively, then merges the variant's overrides over the
 * parent and validates the result. Static helpers build variant JSON, either empty or as a diff of
 * an entity against its parent. GetDependents reads the disk directly rather than the scanned
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lornera.Engine.Editor;

public sealed class PrefabRegistry
{
    public const string Extension = ".cqprefab";
    public const string SceneExtension = ".cqscene";
    public const int MaxPrefabFiles = 65_536;
    /// <summary>
    /// Depth starts at 0 for the requested key and only depth above 32 fails, so a chain can hold
    /// the key plus up to 32 ancestors.
    /// </summary>
    public const int MaxVariantDepth = 32;
    public const string VariantKey = "variantOf";

    public PrefabRegistry(string assetsDir)
    {
        if (string.IsNullOrWhiteSpace(assetsDir)) throw new ArgumentException("An Assets root is required.", nameof(assetsDir));
        // Normalising to a full path with no trailing separator keeps GetRelativePath in KeyFor
        // and IsInsideAssets consistent.
        AssetsDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(assetsDir));
    }

    public string AssetsDir { get; }
    /// <summary>
    /// This is a live view of the dictionary, so it changes when Scan runs again.
    /// </summary>
    public IReadOnlyCollection<string> Keys => _byKey.Keys;
    public int Count => _byKey.Count;

    public void Scan()
    {
        // The dictionary is cleared before the existence check, so a missing Assets folder leaves
        // an empty registry rather than stale keys.
        _byKey.Clear();
        if (!Directory.Exists(AssetsDir)) return;
        // Reparse points are skipped, so linked directories are not followed. Because
        // IgnoreInaccessible is false, access errors escape Scan. The extension match ignores
        // case.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false, ReturnSpecialDirectories = false, AttributesToSkip = FileAttributes.ReparsePoint, MatchCasing = MatchCasing.CaseInsensitive };
        foreach (var path in Directory.EnumerateFiles(AssetsDir, "*" + Extension, options))
        {
            // The check runs before each add, so the 65,537th file throws and leaves the entries
            // added so far in place.
            if (_byKey.Count >= MaxPrefabFiles) throw new InvalidDataException($"Prefab catalogue exceeds the {MaxPrefabFiles}-file limit.");
            var full = Path.GetFullPath(path);
            if (!IsInsideAssets(full)) continue;
            var key = KeyFor(full);
            // Keys compare without case, so on a case-sensitive file system "Props/Crate.cqprefab"
            // and "props/crate.cqprefab" collide here and the scan throws.
            if (!_byKey.TryAdd(key, full)) throw new InvalidDataException("Duplicate prefab key '" + key + "'.");
        }
    }

    /// <summary>
    /// The input is made absolute against the current directory, not AssetsDir. Example: root
    /// "/game/Assets" and "/game/Assets/Props/Crate.cqprefab" give "Props/Crate".
    /// </summary>
    public string KeyFor(string prefabPath)
    {
        if (string.IsNullOrWhiteSpace(prefabPath)) throw new ArgumentException("A prefab path is required.", nameof(prefabPath));
        var full = Path.GetFullPath(prefabPath);
        if (!IsInsideAssets(full)) throw new ArgumentException("Prefab path escapes the configured Assets root.", nameof(prefabPath));
        var key = Path.GetRelativePath(AssetsDir, full).Replace('\\', '/');
        // Only a trailing .cqprefab, in any case, is removed; other extensions stay part of the
        // key.
        if (key.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) key = key[..^Extension.Length];
        return key;
    }

    /// <summary>
    /// This only consults the last Scan and does not check that the file still exists.
    /// </summary>
    public bool TryGetPath(string key, out string? path) => _byKey.TryGetValue(key, out path);

    public string? ResolveJson(string key)
    {
        // Case-insensitive keys: Windows/NTFS paths can collide on case.
        if (string.IsNullOrEmpty(key) || key.Length > 16_384) return null;
        // Each public call starts a fresh visited set that compares like the dictionary, so "A"
        // and "a" count as the same prefab for cycle detection.
        return ResolveJson(key, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
    }

    private string? ResolveJson(string key, int depth, HashSet<string> resolving)
    {
        // Keys are never removed from the set, so a chain like A→B→A stops with null when A is
        // seen again.
        if (depth > MaxVariantDepth || !resolving.Add(key)) return null;  // cycle / overdeep
        // This covers a key that was never scanned and a file deleted since the scan.
        if (!_byKey.TryGetValue(key, out var path) || !File.Exists(path)) return null;
        try
        {
            var json = ReadBoundedText(path);
            using var doc = SceneSerializer.ParseDocument(json, "prefab");
            // Only an object root with a string variantOf is a variant; a JSON null there makes
            // GetString return null, and the file is then handled as a plain prefab.
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(VariantKey, out var parentEl))
            {
                var parentKey = parentEl.GetString();
                if (parentKey is not null)
                {
                    if (parentKey.Length > 16_384) return null;
                    var parentJson = ResolveJson(parentKey, depth + 1, resolving);
                    // A failure anywhere up the chain makes this variant unresolvable too.
                    if (parentJson is null) return null;           // missing / cyclic / unreadable parent
                    // A non-object overrides value rejects the variant; a missing overrides value
                    // passes null to Merge.
                    if (doc.RootElement.TryGetProperty("overrides", out var ov)
                        && ov.ValueKind != JsonValueKind.Object) return null;
                    var overrides = doc.RootElement.TryGetProperty("overrides", out ov)
                        ? JsonNode.Parse(ov.GetRawText()) : null;
                    using var parentDoc = SceneSerializer.ParseDocument(parentJson, "prefab");
                    SceneSerializer.ValidateEntityDocument(parentDoc.RootElement);
                    var merged = PrefabOverrides.Merge(parentDoc.RootElement, overrides);
                    var mergedJson = merged.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                    // The merged text is parsed and validated before it is returned, so callers
                    // get the same checks as for a plain prefab.
                    using var mergedDoc = SceneSerializer.ParseDocument(mergedJson, "prefab variant");
                    SceneSerializer.ValidateEntityDocument(mergedDoc.RootElement);
                    return mergedJson;
                }
            }
            // A plain prefab's text is returned unchanged after validation.
            SceneSerializer.ValidateEntityDocument(doc.RootElement);
            return json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return null;  // a broken/locked prefab is treated as unresolvable
        }
    }

    /// <summary>
    /// This reads the file's own variantOf without resolving the parent; it is null for a
    /// non-variant or unreadable file.
    /// </summary>
    public string? VariantParentOf(string key)
    {
        if (!_byKey.TryGetValue(key, out var path) || !File.Exists(path)) return null;
        return TryGetVariantParent(SafeRead(path), out var parent) ? parent : null;
    }

    /// <summary>If this prefab's JSON is an additive variant, returns its parent key. Otherwise false.</summary>
    public static bool TryGetVariantParent(string? json, out string parent)
    {
        // The out value is defined as an empty string on every false path.
        parent = "";
        if (string.IsNullOrEmpty(json)) return false;
        try
        {
            using var doc = SceneSerializer.ParseDocument(json, "prefab variant");
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(VariantKey, out var p)
                && p.GetString() is { } s) { parent = s; return true; }
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException) { }
        return false;
    }

    /// <summary>
    /// Example: "Props/Crate" gives an indented object with variantOf "Props/Crate" and an empty
    /// overrides object.
    /// </summary>
    public static string NewVariantJson(string parentKey)
    {
        ArgumentNullException.ThrowIfNull(parentKey);
        if (parentKey.Length > 16_384)
            throw new InvalidDataException($"Prefab key exceeds the {16_384}-character limit.");
        var o = new JsonObject { [VariantKey] = parentKey, ["overrides"] = new JsonObject() };
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static string SerializeVariant(string parentKey, string parentJson, string entityJson)
    {
        NewVariantJson(parentKey);  // enforces the key length cap up front
        using var parentDoc = SceneSerializer.ParseDocument(parentJson, "prefab");
        using var entityDoc = SceneSerializer.ParseDocument(entityJson, "prefab variant entity");
        SceneSerializer.ValidateEntityDocument(parentDoc.RootElement);
        SceneSerializer.ValidateEntityDocument(entityDoc.RootElement);
        // Diff keeps only what the entity changes relative to the parent, which ResolveJson later
        // merges back over the parent.
        var overrides = PrefabOverrides.Diff(parentDoc.RootElement, entityDoc.RootElement);
        overrides.Remove("id");  // identity comes from the newly created instance
        var o = new JsonObject { [VariantKey] = parentKey, ["overrides"] = overrides };
        return o.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Read failures become null, which TryGetVariantParent treats as not a variant.
    /// </summary>
    private static string? SafeRead(string path)
    {
        try { return ReadBoundedText(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// The delegate is bound to this instance, so later Scans change what it resolves.
    /// </summary>
    public Func<string, string?> Resolver => ResolveJson;

    /// <summary>
    /// Walking the disk instead of the dictionary means files added since the last Scan are still
    /// checked. The result holds full paths of files whose entities name the key, compared without
    /// case.
    /// </summary>
    public IReadOnlyList<string> GetDependents(string key)
    {
        var result = new List<string>();
        if (!Directory.Exists(AssetsDir)) return result;
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = false, ReturnSpecialDirectories = false, AttributesToSkip = FileAttributes.ReparsePoint };
        var seen = 0;
        foreach (var file in Directory.EnumerateFiles(AssetsDir, "*.*", options))
        {
            var full = Path.GetFullPath(file);
            if (!IsInsideAssets(full)) continue;
            var ext = Path.GetExtension(file);
            if (!ext.Equals(SceneExtension, StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(Extension, StringComparison.OrdinalIgnoreCase)) continue;
            // Only .cqscene and .cqprefab files count toward the cap, and hitting it stops
            // quietly, unlike Scan, which throws.
            if (++seen > MaxPrefabFiles) break;  // bounded; same cap as the registry scan
            try
            {
                using var doc = SceneSerializer.ParseDocument(ReadBoundedText(file), "scene/prefab dependency");
                if (ReferencesKey(doc.RootElement, key)) result.Add(Path.GetFullPath(file));
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // A locked/malformed scene should not block deleting another asset.
            }
        }
        return result;
    }

    /// <summary>
    /// A root with an entities array is treated as a scene and each entity is checked. Any other
    /// object root is checked as a single entity.
    /// </summary>
    private static bool ReferencesKey(JsonElement root, string key)
    {
        if (root.ValueKind != JsonValueKind.Object) return false;
        if (root.TryGetProperty("entities", out var entities) && entities.ValueKind == JsonValueKind.Array)
        {
            foreach (var entity in entities.EnumerateArray()) if (EntityReferencesKey(entity, key)) return true;
            return false;
        }
        return EntityReferencesKey(root, key);
    }

    /// <summary>
    /// An entity matches by its prefab or variantOf string, or through any descendant in its
    /// children arrays.
    /// </summary>
    private static bool EntityReferencesKey(JsonElement entity, string key)
    {
        if (entity.ValueKind != JsonValueKind.Object) return false;
        if (entity.TryGetProperty("prefab", out var prefab) && prefab.ValueKind == JsonValueKind.String
            && string.Equals(prefab.GetString(), key, StringComparison.OrdinalIgnoreCase)) return true;
        if (entity.TryGetProperty(VariantKey, out var variantOf) && variantOf.ValueKind == JsonValueKind.String
            && string.Equals(variantOf.GetString(), key, StringComparison.OrdinalIgnoreCase)) return true;
        if (entity.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
            foreach (var child in children.EnumerateArray())
                if (EntityReferencesKey(child, key)) return true;
        return false;
    }

    /// <summary>
    /// Example: with root "/game/Assets", "/game/Other/x" gives "../Other/x" and fails. A path on
    /// another drive yields a rooted result and fails. The root itself gives "." and passes.
    /// </summary>
    private bool IsInsideAssets(string fullPath)
    {
        var relative = Path.GetRelativePath(AssetsDir, fullPath);
        return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    private static string ReadBoundedText(string path) => SceneSerializer.ReadBoundedTextFile(path, "Prefab");

    /// <summary>
    /// Keys compare without case and map to absolute file paths.
    /// </summary>
    private readonly Dictionary<string, string> _byKey = new(StringComparer.OrdinalIgnoreCase);
}
