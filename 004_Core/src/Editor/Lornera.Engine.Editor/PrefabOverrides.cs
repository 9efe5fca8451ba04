using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lornera.Engine.Editor;
/// <summary>
/// Three pure operations over the serialized entity JSON tree (the prefab system's override layer):
/// <list type="bullet">
///   <item><description><see cref="Diff"/> – only values differing between prefab and instance → override record (what gets saved).</description></item>
///   <item><description><see cref="Merge"/> – apply an override record onto prefab JSON to get an instance tree (what instantiation consumes).</description></item>
///   <item><description><see cref="CountOverrides"/> – count differing leaf values in the diff (used for UI prompts).</description></item>
/// </list>
/// Both return fresh trees and never mutate inputs.
/// </summary>
public static class PrefabOverrides {
    /// <summary>Recursively diff two JSON element trees, returning only the nodes where they differ. Returns an empty object when trees are equal.</summary>
    public static JsonObject Diff(JsonElement prefab, JsonElement instance) => (JsonObject)(DiffValue(prefab, instance, "entity") ?? new JsonObject());

    /// <summary>Apply an override diff tree onto a prefab element to get the materializable instance tree.</summary>
    public static JsonNode Merge(JsonElement prefab, JsonNode? overrides) => MergeValue(prefab, overrides, "entity");

    /// <summary>Count the total number of differing leaf values in an override tree (used for UI prompts).</summary>
    public static int CountOverrides(JsonObject overrides) => CountLeaves(overrides);
    private static JsonNode? DiffValue(JsonElement b, JsonElement i, string key) {
        // A change of kind, such as a number replaced by a string, stores the whole instance
        // value.
        if (b.ValueKind != i.ValueKind) return Clone(i);
        switch (i.ValueKind) {
            case JsonValueKind.Object: {
                var diff = new JsonObject();
                foreach (JsonProperty p in i.EnumerateObject()) {
                    // Only the entity-level "id" is skipped. An "id" inside component data is
                    // diffed like any other field, because the key there is "data".
                    if (key == "entity" && p.Name == "id") continue; // instance ids are not saved as overrides
                    if (b.TryGetProperty(p.Name, out JsonElement bv)) {
                        JsonNode? d = DiffValue(bv, p.Value, p.Name);
                        // Cloning a JSON null yields a C# null, which would read as "no
                        // difference". The second test keeps an explicit null override when the
                        // instance nulls a prefab value. Properties found only in the prefab add
                        // no entry, so merging brings them back.
                        if (d is not null || (p.Value.ValueKind == JsonValueKind.Null && bv.ValueKind != JsonValueKind.Null)) diff[p.Name] = d;
                    } else diff[p.Name] = Clone(p.Value);
                }
                // Null signals equality; Diff turns a null at the top into an empty object.
                return diff.Count > 0 ? diff : null;
            }
            case JsonValueKind.Array:
                if (key == "components") return DiffComponents(b, i);
                if (key == "children") return DiffChildren(b, i);
                // Other arrays are not diffed per element: any difference stores the whole
                // instance array.
                return ArrayEquals(b, i) ? null : Clone(i);
            default:
                // Scalars are compared by raw text, so 1.0 and 1, or the same string escaped
                // differently, count as different.
                return RawEquals(b, i) ? null : Clone(i);
        }
    }

    /// <summary>
    /// Components are matched by "type", not by position, so reordering alone yields no diff.
    /// Changes are stored as {type, data}, additions as the full component, and removals as {type,
    /// removed: true}. With duplicate types, each one is compared against the first of that type.
    /// </summary>
    private static JsonNode? DiffComponents(JsonElement bArr, JsonElement iArr) {
        var diff = new JsonArray();
        foreach (JsonElement ic in iArr.EnumerateArray()) {
            string type = ic.GetProperty("type").GetString() ?? "";
            if (TryFindComponent(bArr, type, out JsonElement bc)) {
                // When either side has no "data", the component yields no entry.
                JsonNode? d = ic.TryGetProperty("data", out JsonElement idata) && bc.TryGetProperty("data", out JsonElement bdata)
                    ? DiffValue(bdata, idata, "data") : null;
                if (d is not null) Push(diff, new JsonObject { ["type"] = type, ["data"] = d });
            }
            else Push(diff, Clone(ic)); // added component
        }
        foreach (JsonElement bc in bArr.EnumerateArray()) {
            string type = bc.GetProperty("type").GetString() ?? "";
            if (!TryFindComponent(iArr, type, out _)) Push(diff, new JsonObject { ["type"] = type, ["removed"] = true });
        }
        return diff.Count > 0 ? diff : null;
    }

    /// <summary>
    /// Children are matched by position. For example, a prefab with 3 children and an instance with
    /// 2 gives entries for changed children 0 and 1 plus {index: 2, removed: true}. An instance
    /// with 4 adds {index: 3, added: {...}}.
    /// </summary>
    private static JsonNode? DiffChildren(JsonElement bArr, JsonElement iArr) {
        var diff = new JsonArray();
        int min = Math.Min(bArr.GetArrayLength(), iArr.GetArrayLength());
        for (int i = 0; i < min; i++) {
            if (DiffValue(bArr[i], iArr[i], "entity") is JsonObject cd && cd.Count > 0) { cd["index"] = i; Push(diff, cd); }
        }
        for (int i = min; i < iArr.GetArrayLength(); i++) Push(diff, new JsonObject { ["index"] = i, ["added"] = Clone(iArr[i]) });
        for (int i = min; i < bArr.GetArrayLength(); i++) Push(diff, new JsonObject { ["index"] = i, ["removed"] = true });
        return diff.Count > 0 ? diff : null;
    }

    private static JsonNode MergeValue(JsonElement b, JsonNode? ov, string key) {
        if (ov is null) return Clone(b);
        if (b.ValueKind == JsonValueKind.Object && ov is JsonObject oo) {
            var result = (JsonObject)Clone(b);
            // An explicit null override replaces the prefab value with null; keys absent from the
            // prefab are copied in as given.
            foreach (KeyValuePair<string, JsonNode?> kv in oo)
                result[kv.Key] = kv.Value is not null && b.TryGetProperty(kv.Key, out JsonElement bv) ? MergeValue(bv, kv.Value, kv.Key) : kv.Value?.DeepClone();
            return result;
        }
        if (b.ValueKind == JsonValueKind.Array && ov is JsonArray oa) {
            if (key == "components") return MergeComponents(b, oa);
            if (key == "children") return MergeChildren(b, oa);
        }
        // Scalars, kind mismatches and non-component, non-children arrays take the override value
        // whole.
        return Clone(ov);
    }

    private static JsonArray MergeComponents(JsonElement bArr, JsonArray ov) {
        var result = (JsonArray)Clone(bArr);
        foreach (JsonNode? node in ov) {
            if (node is not JsonObject diff) continue;
            string type = (string?)diff["type"] ?? "";
            int idx = IndexOfComponent(result, type);
            // Removal drops the first component of that type; a type that is not present is
            // ignored.
            if (diff.ContainsKey("removed")) { if (idx >= 0) result.RemoveAt(idx); continue; }
            // An unmatched type is appended as given, including a {type, data} change whose base
            // component is gone.
            if (idx < 0) { result.Add(diff.DeepClone()); continue; } // added
            var existing = (JsonObject)result[idx]!;
            if (diff["data"] is JsonObject dataDiff && existing["data"] is JsonObject existingData)
                existing["data"] = MergeObjectNodes(existingData, dataDiff);
            else if (diff["data"] is JsonObject wholeData)
                existing["data"] = wholeData.DeepClone();
        }
        return result;
    }

    private static JsonArray MergeChildren(JsonElement bArr, JsonArray ov) {
        var result = (JsonArray)Clone(bArr);
        var removed = new List<int>();
        foreach (JsonNode? node in ov) {
            if (node is not JsonObject diff) continue;
            int index = (int)(diff["index"] ?? (JsonNode)0);
            // Removals are deferred so that every entry's index keeps referring to prefab
            // positions while the other entries are applied.
            if (diff.ContainsKey("removed")) { removed.Add(index); continue; }
            JsonNode? added = diff["added"];
            // Added children are appended in diff order; their index does not affect placement.
            if (added is not null) { result.Add(added.DeepClone()); continue; }
            if (index >= result.Count) continue;
            var childDiff = new JsonObject();
            foreach (KeyValuePair<string, JsonNode?> kv in diff) if (kv.Key != "index") childDiff[kv.Key] = kv.Value?.DeepClone();
            result[index] = MergeObjectOverChild((JsonObject)result[index]!, childDiff);
        }
        removed.Sort();
        // Removing from the highest index down keeps earlier removals from shifting later ones.
        // For example, removing [1, 3] from five children deletes 3 first, then 1.
        for (int i = removed.Count - 1; i >= 0; i--) if (removed[i] < result.Count) result.RemoveAt(removed[i]);
        return result;
    }

    private static JsonNode MergeObjectOverChild(JsonObject baseChild, JsonObject ov) {
            // The child is round-tripped through text to get a JsonElement for MergeValue. Clone
            // detaches it from the document that is disposed on return.
            using var doc = JsonDocument.Parse(baseChild.ToJsonString());
            JsonElement root = doc.RootElement;
            return MergeValue(root.Clone(), ov, "entity");
    }

    /// <summary>Deep-merge a nested data object onto a base object — used when merging component data diffs where base stays and diff overwrites per-key.</summary>
    private static JsonObject MergeObjectNodes(JsonObject baseObj, JsonObject ov) {
        var result = (JsonObject)baseObj.DeepClone();
        foreach (KeyValuePair<string, JsonNode?> kv in ov) {
            // Nested objects merge key by key; arrays, scalars and null replace the base value
            // whole.
            if (result[kv.Key] is JsonObject cur && kv.Value is JsonObject sub) result[kv.Key] = MergeObjectNodes(cur, sub);
            else result[kv.Key] = kv.Value?.DeepClone();
        }
        return result;
    }

    /// <summary>Find a component entry by type within an array element (returns false if absent).</summary>
    private static bool TryFindComponent(JsonElement arr, string type, out JsonElement found) {
        foreach (JsonElement c in arr.EnumerateArray())
            if (c.TryGetProperty("type", out JsonElement t) && t.GetString() == type) { found = c; return true; }
        found = default;
        return false;
    }

    /// <summary>Get the zero-based index of a named component within a JsonArray, or -1 when not found.</summary>
    private static int IndexOfComponent(JsonArray arr, string type) {
        for (int i = 0; i < arr.Count; i++)
            if (arr[i] is JsonObject o && (string?)o["type"] == type) return i;
        return -1;
    }

    /// <summary>Compare two JSON arrays element-by-element using raw text.</summary>
    private static bool ArrayEquals(JsonElement a, JsonElement b) {
        if (a.GetArrayLength() != b.GetArrayLength()) return false;
        for (int i = 0; i < a.GetArrayLength(); i++) if (!RawEquals(a[i], b[i])) return false;
        return true;
    }

    /// <summary>Check whether two JSON elements have identical raw text (kind-agnostic equality).</summary>
    private static bool RawEquals(JsonElement a, JsonElement b) => a.GetRawText() == b.GetRawText();

    /// <summary>Append a node to a JsonArray.</summary>
    private static void Push(JsonArray a, JsonNode n) => a.Add(n);

    /// <summary>Clone a JsonElement subtree into a mutable JsonNode.</summary>
    private static JsonNode? Clone(JsonElement e) => JsonNode.Parse(e.GetRawText());

    /// <summary>Deep-clone a JsonNode (mutable duplicate).</summary>
    private static JsonNode? Clone(JsonNode n) => n.DeepClone();

    /// <summary>Recursively count leaf values in a JSON node (objects/arrays contribute their children's counts).</summary>
    private static int CountLeaves(JsonNode n) => n switch {
        JsonObject o => Sum(o),
        JsonArray a  => SumArr(a),
        _ => 1
    };
    private static int Sum(JsonObject o) {
        int total = 0;
        // Bookkeeping keys are skipped, so {type, removed: true} and {index, removed: true} count
        // 0, and {type: "X", data: {a: 1, b: {c: 2}}} counts 2. A null value falls to the default
        // arm and counts 1.
        foreach (var kv in o)
            if (kv.Key == "type" || kv.Key == "index" || kv.Key == "removed") continue;
            else total += CountLeaves(kv.Value!);
        return total;
    }

    /// <summary>Count leaves in a JSON array — array-of-scalars counts as one value; arrays containing objects/arrays delegate to recursive counting.</summary>
    private static int SumArr(JsonArray a) {
        bool hasContainer = false;
        foreach (JsonNode? v in a) { if (v is JsonObject or JsonArray) { hasContainer = true; break; } }
        // For example, [1, 2, 3] counts 1, while [{a: 1}, {b: 2}] counts 2.
        if (!hasContainer) return 1;
        int total = 0;
        foreach (JsonNode? v in a) total += CountLeaves(v!);
        return total;
    }
}
