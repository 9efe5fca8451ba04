/*
 * Converts a World's entity hierarchy to and from an indented JSON scene format, and places single
 * entity records or prefab-instance records into an existing world. Writing walks HierarchyOrder
 * children recursively. Entities matched by the prefabOf callback become prefab-instance records
 * built by PrefabInstance.Serialize; all others are written in full with tags, transform,
 * registered components and children. Reading parses under size and depth caps, then runs a
 * separate validation pass over the whole document before ReadEntity creates any entity.
 * ReadEntity recurses through children, expands prefab-instance records through
 * PrefabInstance.Instantiate when a resolver is given, and fills a record-id to new-id table that
 * the outermost InstantiateEntity call uses to rewrite component entity references once.
 */
using System.Numerics;
using System.Text;
using System.Text.Json;
using Lornera.Engine.Framework;

namespace Lornera.Engine.Editor;

public static class SceneSerializer
{
    /// <summary>
    /// Written as the document's "version"; a scene without that property is read as version 0, and
    /// InstantiateEntity passes this value as the scene version.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>Defense-in-depth bounds for hostile scene/prefab files.</summary>
    public const int MaxDocumentBytes = 64 * 1024 * 1024;
    /// <summary>
    /// MaxJsonDepth goes to the parser's MaxDepth, while MaxHierarchyDepth counts entity nesting in
    /// ValidateEntityShape: top-level entities are depth 0, so levels 0 to 128 (129 in all) are
    /// accepted.
    /// </summary>
    public const int MaxJsonDepth = 256;
    public const int MaxHierarchyDepth = 128;
    /// <summary>
    /// Entity and component totals are summed over the whole document through one ValidationState,
    /// not per subtree.
    /// </summary>
    public const int MaxEntities = 262_144;
    public const int MaxComponents = 1_048_576;
    public const int MaxComponentsPerEntity = 1024;
    public const int MaxTagsPerEntity = 256;
    /// <summary>
    /// Counts every JSON value visited by ValidateUniqueProperties (objects, arrays and primitives
    /// alike), so it bounds the total work of the validation pass.
    /// </summary>
    public const int MaxJsonNodes = 4_194_304;
    /// <summary>
    /// Measured in UTF-16 characters and applied to names, ids, prefab keys, tags and component
    /// type ids.
    /// </summary>
    public const int MaxSchemaStringLength = 16_384;
    /// <summary>
    /// ReadEntity expands a prefab-instance record only while depth &lt;= 64, and each expansion
    /// passes depth + 1; beyond that, a missing-prefab placeholder is created instead of recursing
    /// further.
    /// </summary>
    private const int MaxInstanceDepth = 64;

    /// <summary>Serializes the hierarchy below the world root.</summary>
    /// <param name="prefabOf">Optional capture predicate → (prefab key, prefab JSON). Entities it matches are written
    /// as prefab-instance records instead of plain entity data.</param>
    public static string Serialize(
        World world,
        ComponentSerializerRegistry? registry = null,
        Func<Entity, (string Source, string Json)?>? prefabOf = null)
    {
        // Components whose type the registry does not know are left out of the output (see the
        // continue in WriteEntityFull).
        registry ??= new ComponentSerializerRegistry();
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteNumber("version", CurrentVersion);
        writer.WriteString("name", world.Name);
        writer.WriteStartArray("entities");
        // The root itself is never written; only its children, in HierarchyOrder order, each with
        // its own subtree.
        foreach (var child in HierarchyOrder.Children(world, world.Root))
            WriteEntity(writer, world, child, registry, prefabOf);
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        // The writer produced UTF-8 bytes, so they are decoded back into a .NET string for the
        // caller.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteEntity(
        Utf8JsonWriter w,
        World world,
        Entity e,
        ComponentSerializerRegistry registry,
        Func<Entity, (string Source, string Json)?>? prefabOf = null)
    {
        // prefabOf returns a nullable tuple; the property pattern matches only a non-null result,
        // so a null answer falls through to a full write.
        if (prefabOf?.Invoke(e) is { } prefab)
        {
            // The entity is first serialized in full as its own string (with prefabOf applied
            // again to its descendants) and wrapped by PrefabInstance.Serialize; parsing that
            // result and writing the element embeds it as a nested JSON object rather than as an
            // escaped string.
            using var doc = JsonDocument.Parse(PrefabInstance.Serialize(prefab.Source, prefab.Json,
                SerializeEntity(world, e, registry, prefabOf), e.Id));
            doc.RootElement.WriteTo(w);
            return;
        }
        WriteEntityFull(w, world, e, registry, prefabOf);
    }

    private static void WriteEntityFull(
        Utf8JsonWriter w,
        World world,
        Entity e,
        ComponentSerializerRegistry registry,
        Func<Entity, (string Source, string Json)?>? prefabOf = null)
    {
        w.WriteStartObject();
        w.WriteString("name", e.Name);
        // Written as text; the reader keeps an id only when Guid.TryParse accepts it.
        w.WriteString("id", e.Id.ToString());
        w.WriteBoolean("enabled", e.Enabled);
        // An empty tag list writes no "tags" property at all.
        if (e.Tags.Count > 0)
        {
            // The writer enforces the same tag-count and tag-length limits as the validator, so
            // written scenes stay loadable; throwing here leaves the writer mid-object and the
            // exception reaches the caller of Serialize.
            if (e.Tags.Count > MaxTagsPerEntity) throw new InvalidDataException($"An entity exceeds the {MaxTagsPerEntity}-tag limit.");
            w.WriteStartArray("tags");
            foreach (var tag in e.Tags)
            {
                if (tag.Length > MaxSchemaStringLength) throw new InvalidDataException($"Entity tag exceeds the {MaxSchemaStringLength}-character limit.");
                w.WriteStringValue(tag);
            }
            w.WriteEndArray();
        }
        // Skip the sentinel (-1) on write. Non-negative is an entity's explicit sibling position;
        // only those re-establish sort order on load.
        if (e.SiblingIndex >= 0)
            w.WriteNumber("siblingIndex", e.SiblingIndex);

        // The transform is always written; rotation is four numbers in X, Y, Z, W order, matching
        // ReadQuat.
        w.WriteStartObject("transform");
        WriteVec3(w, "position", e.Position);
        WriteQuat(w, "rotation", e.Rotation);
        WriteVec3(w, "scale", e.Scale);
        w.WriteEndObject();

        w.WriteStartArray("components");
        foreach (var c in e.Components)
        {
            if (!registry.TryGetByType(c.GetType(), out var entry)) continue;
            w.WriteStartObject();
            w.WriteString("type", entry.TypeId);
            // Version 0 is omitted, and the reader treats a missing "v" as 0, so the value
            // round-trips.
            if (entry.Version != 0) w.WriteNumber("v", entry.Version);
            w.WritePropertyName("data");
            w.WriteStartObject();
            // The entry writes its properties inside the "data" object opened and closed here, so
            // it must not open or close that object itself.
            entry.Write(c, w);
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();

        w.WriteStartArray("children");
        // Children go through WriteEntity, not WriteEntityFull, so each descendant is checked
        // against prefabOf again.
        foreach (var child in HierarchyOrder.Children(world, e.Node))
            WriteEntity(w, world, child, registry, prefabOf);
        w.WriteEndArray();

        w.WriteEndObject();
    }

    /// <summary>Deserializes a scene document into the world.</summary>
    /// <param name="resolvePrefab">Loads a nested prefab by asset key; without it, prefab-instance records are read as plain entities.</param>
    /// <param name="onInstance">Optional hook fired for each instantiated prefab record with its prefab key.</param>
    /// <param name="onMissing">Optional hook fired when a prefab-instance record can't be instantiated.
    /// The label is the asset key.</param>
    /// <param name="parentRoot">Optional parent for the loaded entities. When set, the document's name is not
    /// applied to the world.</param>
    public static void Deserialize(
        string json,
        World world,
        ComponentSerializerRegistry? registry = null,
        Func<string, string?>? resolvePrefab = null,
        Action<Entity, string>? onInstance = null,
        Action<Entity, string>? onMissing = null,
        Entity? parentRoot = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        registry ??= new ComponentSerializerRegistry();
        // The kind "scene" is used only in error messages.
        using var doc = ParseDocument(json, "scene");
        var root = doc.RootElement;
        // Without a resolver, prefab-instance records will be read as plain entities, so
        // validation must also check their entity fields and children.
        ValidateSceneDocument(root, instancesReadAsEntities: resolvePrefab == null);
        // The version is threaded through ReadEntity's recursion.
        var sceneVersion = root.TryGetProperty("version", out var vProp) ? vProp.GetInt32() : 0;
        // The document's name is applied only when loading at top level; a JSON null name keeps
        // the world's current name.
        if (parentRoot == null && root.TryGetProperty("name", out var nameProp))
            world.Name = nameProp.GetString() ?? world.Name;

        // A document without "entities" loads nothing, but its name may already have been applied
        // above.
        if (!root.TryGetProperty("entities", out var entities)) return;
        foreach (var entityJson in entities.EnumerateArray())
            ReadEntity(entityJson, world, parentRoot, registry, sceneVersion, adoptIds: true, resolvePrefab, onInstance, onMissing);
    }

    /// <summary>
    /// Deserializes a scene document FROM FILE. The primary untrusted-input
    /// entry: the file length is learned from the open handle and compared with the bytes actually read.
    /// </summary>
    public static void DeserializeFile(
        string path, World world, ComponentSerializerRegistry? registry = null,
        Func<string, string?>? resolvePrefab = null, Action<Entity, string>? onInstance = null,
        Action<Entity, string>? onMissing = null, Entity? parentRoot = null)
    {
        // Empty or whitespace-only paths are rejected before any file access.
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A scene path is required.", nameof(path));
        Deserialize(ReadBoundedTextFile(path, "Scene"), world, registry, resolvePrefab, onInstance, onMissing, parentRoot);
    }

    /// <summary>
    /// Serializes a subtree (children of <paramref name="parent"/>, with prefab-instance descendants written as
    /// prefab-instance records) into one scene-format document.
    /// </summary>
    public static string SerializeSubtree(
        World world, Entity parent, ComponentSerializerRegistry registry, string sceneName,
        Func<Entity, (string Source, string Json)?>? prefabOf = null)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteNumber("version", CurrentVersion);
        // Unlike Serialize, the document name is supplied by the caller, and the parent entity
        // itself is not written, only its children.
        writer.WriteString("name", sceneName);
        writer.WriteStartArray("entities");
        foreach (var child in HierarchyOrder.Children(world, parent.Node))
            WriteEntity(writer, world, child, registry, prefabOf);
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Serializes ONE entity in full — its transform, components and children, with matching
    /// descendants written as prefab-instance records.</summary>
    public static string SerializeEntity(
        World world, Entity entity, ComponentSerializerRegistry registry,
        Func<Entity, (string Source, string Json)?>? prefabOf = null)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        // Writes one bare entity object with no enclosing document; WriteEntity uses this to build
        // the body of a prefab-instance record.
        WriteEntityFull(writer, world, entity, registry, prefabOf);
        writer.Flush();
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Deserializes ONE entity object (any JSON object with <c>name</c>/<c>transform</c>/<c>components</c> — scene or
    /// prefab format) as a child of <paramref name="parent"/>, via the same code path scenes and nested prefab
    /// references use. A plain entity record gets the instance salt as its id, so instancing the same prefab N
    /// times yields N independent entities; entity references inside the new tree are remapped to the new ids.
    /// </summary>
    /// <param name="instanceSalt">Salt for the new entity's ids (default = random, for hand instantiation).</param>
    /// <param name="depth">Prefab-instance recursion depth (nested-prefab guard).</param>
    /// <param name="idRemap">Shared record-id → new-id table; when omitted, references are remapped here.</param>
    /// <param name="remapTargets">Entities whose component references are remapped.</param>
    public static Entity InstantiateEntity(
        string json, World world, Entity parent, ComponentSerializerRegistry registry,
        Func<string, string?>? resolvePrefab = null, Action<Entity, string>? onInstance = null,
        Action<Entity, string>? onMissing = null, Guid instanceSalt = default, int depth = 0,
        Dictionary<Guid, Guid>? idRemap = null, List<Entity>? remapTargets = null)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(registry);
        using var doc = ParseDocument(json, "prefab");
        ValidateEntityDocument(doc.RootElement, instancesReadAsEntities: resolvePrefab == null);
        // A default (all-zero) Guid means no salt was given, so a random one is drawn.
        var salt = instanceSalt != default ? instanceSalt : Guid.NewGuid();
        // Only the call that created the table does the rewrite, so nested instantiations sharing
        // idRemap and remapTargets only add entries, and references are rewritten once after the
        // whole tree exists.
        var ownsRemap = idRemap == null;
        idRemap ??= new Dictionary<Guid, Guid>();
        remapTargets ??= new List<Entity>();
        // adoptIds: false means plain records below the root keep the ids CreateEntity gives them;
        // the salt only derives ids for nested prefab-instance records.
        var entity = ReadEntity(doc.RootElement, world, parent, registry, CurrentVersion, adoptIds: false,
                                resolvePrefab, onInstance, onMissing, salt, depth, idRemap, remapTargets);
        if (!PrefabInstance.IsInstance(doc.RootElement))
        {
            // The root of a plain record takes the salt as its id. ReadEntity already mapped the
            // root's record id to the entity's earlier id, so that entry is overwritten here;
            // without this, references to the root would point at the discarded id.
            entity.SetId(salt);
            if (doc.RootElement.TryGetProperty("id", out var rootIdProp) && Guid.TryParse(rootIdProp.GetString(), out var rootRecId))
                idRemap[rootRecId] = salt;
        }
        if (ownsRemap) RemapEntityRefs(remapTargets, registry, idRemap);
        return entity;
    }

    internal static JsonDocument ParseDocument(string json, string kind)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Each UTF-16 char encodes to at least one UTF-8 byte, so a string longer than the limit
        // in chars is rejected without counting bytes; otherwise the exact byte count is checked.
        if (json.Length > MaxDocumentBytes || Encoding.UTF8.GetByteCount(json) > MaxDocumentBytes)
            throw new InvalidDataException($"{kind} JSON exceeds the {MaxDocumentBytes}-byte limit.");
        try
        {
            // Trailing commas and comments are rejected, and nesting deeper than MaxJsonDepth
            // makes the parser throw, which is rethrown below as InvalidDataException.
            return JsonDocument.Parse(json, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = MaxJsonDepth
            });
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"Invalid {kind} JSON: {exception.Message}", exception);
        }
    }

    internal static string ReadBoundedTextFile(string path, string kind)
    {
        FileStream stream;
        try
        {
            // FileShare.Read lets other readers open the file while writers are refused for as
            // long as this handle is open.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 64 * 1024, FileOptions.SequentialScan);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file and a missing directory are both reported as FileNotFoundException
            // carrying the path.
            throw new FileNotFoundException($"{kind} asset not found.", path, exception);
        }
        // The length is taken from the same open handle that is read, so the size check and the
        // read refer to one file.
        using (stream) return ReadBoundedText(stream, stream.Length, kind);
    }

    /// <summary>Reads a NEWLY (read-only) opened stream whose full size the caller already learned from its handle.
    /// The length is capped and EOF is required exactly there, so a truncated or grown source is a
    /// hard load failure instead of a plausible partial scene.</summary>
    internal static string ReadBoundedText(Stream stream, long expectedLength, string kind)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead) throw new ArgumentException("The scene/prefab stream must be readable.", nameof(stream));
        if (expectedLength < 0 || expectedLength > MaxDocumentBytes)
            throw new InvalidDataException($"{kind} asset exceeds the {MaxDocumentBytes}-byte limit.");
        // The cast cannot overflow because expectedLength was just capped at MaxDocumentBytes.
        var bytes = new byte[(int)expectedLength];
        var offset = 0;
        while (offset < bytes.Length)
        {
            int read = stream.Read(bytes, offset, bytes.Length - offset);
            // Reaching end of stream before expectedLength bytes means the source shrank after its
            // length was taken.
            if (read == 0) throw FileChanged(kind);
            offset += read;
        }
        // Any byte past expectedLength means the source grew, which is also rejected.
        if (stream.ReadByte() != -1) throw FileChanged(kind);
        using var memory = new MemoryStream(bytes, writable: false);
        // Decodes as UTF-8 unless a byte-order mark names another encoding; the mark itself is not
        // part of the returned text.
        using var reader = new StreamReader(memory, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static InvalidDataException FileChanged(string kind) =>
        new($"{kind} asset changed while it was being read.");

    /// <param name="instancesReadAsEntities">True when the document is loaded without a prefab resolver, so
    /// prefab-instance records are read as plain entities and their entity fields and children are validated too.</param>
    internal static void ValidateEntityDocument(JsonElement root, bool instancesReadAsEntities = false)
    {
        ValidateUniqueProperties(root);
        // In a prefab, prefab-instance records may share ids because those ids are not added to
        // the duplicate set; plain record ids must still be unique.
        var state = new ValidationState(allowDuplicateInstanceIds: true, instancesReadAsEntities);
        ValidateEntityShape(root, 0, state);
    }

    private static void ValidateSceneDocument(JsonElement root, bool instancesReadAsEntities)
    {
        // The uniqueness pass runs first and also enforces the node cap, before any entity-level
        // rule is checked.
        ValidateUniqueProperties(root);
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Scene root must be an object.");
        // Requiring an int32 here keeps the later GetInt32 in Deserialize from throwing.
        if (root.TryGetProperty("version", out var version)
            && (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out _)))
            throw new InvalidDataException("Scene version must be a 32-bit integer.");
        if (root.TryGetProperty("name", out var name)) ValidateBoundedString(name, "Scene name");
        if (!root.TryGetProperty("entities", out var entities)) return;
        if (entities.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Scene entities must be an array.");
        // In a scene, instance-record ids and plain ids share one set, so any repeated parsed id
        // is an error.
        var state = new ValidationState(allowDuplicateInstanceIds: false, instancesReadAsEntities);
        foreach (var entity in entities.EnumerateArray()) ValidateEntityShape(entity, 0, state);
    }

    private static void ValidateEntityShape(JsonElement entity, int depth, ValidationState state)
    {
        if (entity.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Every scene entity/prefab node must be an object.");
        // Every node counts toward the entity limit, prefab-instance records included, before its
        // content is checked.
        if (depth > MaxHierarchyDepth) throw new InvalidDataException($"Scene hierarchy exceeds the depth limit {MaxHierarchyDepth}.");
        if (++state.Entities > MaxEntities) throw new InvalidDataException($"Scene/prefab exceeds the {MaxEntities}-entity limit.");

        // The presence of a "prefab" property alone marks an instance record for validation.
        var isInstanceRecord = entity.TryGetProperty("prefab", out var prefab);
        if (isInstanceRecord)
        {
            ValidateBoundedString(prefab, "Prefab key");
            ValidatePersistedId(entity, state, isInstanceRecord: true);
            if (entity.TryGetProperty("overrides", out var overrides) && overrides.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("Prefab overrides must be an object.");
            // With a resolver the record expands to its prefab and nothing else of it is read.
            if (!state.InstancesReadAsEntities) return;
        }
        if (entity.TryGetProperty("name", out var name)) ValidateBoundedString(name, "Entity name");
        // An instance record's id was already added above; checking it again would add the same
        // Guid twice and raise a false duplicate error.
        if (!isInstanceRecord) ValidatePersistedId(entity, state, isInstanceRecord: false);
        // Guarantees the later GetBoolean in ReadEntity gets a boolean.
        if (entity.TryGetProperty("enabled", out var enabled)
            && enabled.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw new InvalidDataException("Entity enabled must be a boolean.");
        if (entity.TryGetProperty("siblingIndex", out var sibling)
            && (sibling.ValueKind != JsonValueKind.Number || !sibling.TryGetInt32(out _)))
            throw new InvalidDataException("Entity siblingIndex must be a 32-bit integer.");
        if (entity.TryGetProperty("tags", out var tags)) ValidateTags(tags);
        if (entity.TryGetProperty("transform", out var transform))
        {
            if (transform.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Entity transform must be an object.");
            ValidateVector(transform, "position", 3);
            ValidateVector(transform, "rotation", 4);
            ValidateVector(transform, "scale", 3);
        }
        if (entity.TryGetProperty("components", out var components))
        {
            if (components.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Entity components must be an array.");
            // The per-entity limit is checked first; the checked add then raises the running total
            // and throws on int overflow rather than wrapping.
            if (components.GetArrayLength() > MaxComponentsPerEntity)
                throw new InvalidDataException($"An entity exceeds the {MaxComponentsPerEntity}-component limit.");
            state.Components = checked(state.Components + components.GetArrayLength());
            if (state.Components > MaxComponents)
                throw new InvalidDataException($"Scene/prefab exceeds the {MaxComponents}-component limit.");
            foreach (var component in components.EnumerateArray()) ValidateComponentShape(component);
        }
        if (!entity.TryGetProperty("children", out var children)) return;
        if (children.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Entity children must be an array.");
        // Only child nesting increases the hierarchy depth; siblings share their parent's depth
        // plus one.
        foreach (var child in children.EnumerateArray()) ValidateEntityShape(child, depth + 1, state);
    }

    private static void ValidateComponentShape(JsonElement component)
    {
        if (component.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Every component record must be an object.");
        // "type" is required because ReadEntity reads it with GetProperty, which throws when the
        // property is absent.
        if (!component.TryGetProperty("type", out var type)) throw new InvalidDataException("A component record is missing its type id.");
        ValidateBoundedString(type, "Component type id");
        if (component.TryGetProperty("v", out var version)
            && (version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out _)))
            throw new InvalidDataException("Component version must be a 32-bit integer.");
        if (component.TryGetProperty("data", out var data) && data.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Component data must be an object.");
    }

    private static void ValidatePersistedId(JsonElement entity, ValidationState state, bool isInstanceRecord)
    {
        // A missing id is allowed, and an id string that does not parse as a Guid passes too; on
        // load it is ignored because TryParse fails.
        if (!entity.TryGetProperty("id", out var id)) return;
        ValidateBoundedString(id, "Entity id");
        if (!Guid.TryParse(id.GetString(), out var parsed)) return;
        if (isInstanceRecord && state.AllowDuplicateInstanceIds) return;
        // Comparison is on the parsed Guid, so the same id written in upper and lower case counts
        // as a duplicate.
        if (!state.PersistedIds.Add(parsed)) throw new InvalidDataException($"Scene/prefab contains duplicate entity id {parsed}.");
    }

    private static void ValidateBoundedString(JsonElement value, string label)
    {
        if (value.ValueKind != JsonValueKind.String) throw new InvalidDataException($"{label} must be a string.");
        // Length is in UTF-16 characters; a string-kind element never yields null, so the fallback
        // only guards the call.
        if ((value.GetString() ?? "").Length > MaxSchemaStringLength)
            throw new InvalidDataException($"{label} exceeds the {MaxSchemaStringLength}-character limit.");
    }

    private static void ValidateTags(JsonElement tags)
    {
        if (tags.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Entity tags must be an array.");
        if (tags.GetArrayLength() > MaxTagsPerEntity)
            throw new InvalidDataException($"An entity exceeds the {MaxTagsPerEntity}-tag limit.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var tag in tags.EnumerateArray())
        {
            ValidateBoundedString(tag, "Entity tag");
            var value = tag.GetString() ?? "";
            if (value.Length == 0) throw new InvalidDataException("Entity tags cannot be empty.");
            // The comparison is ordinal, so "Tag" and "tag" are both allowed, while an empty tag
            // or an exact repeat is rejected.
            if (!seen.Add(value)) throw new InvalidDataException($"Duplicate entity tag '{value}' is not allowed.");
        }
    }

    private static void ValidateVector(JsonElement owner, string property, int minimumLength)
    {
        if (!owner.TryGetProperty(property, out var value)) return;
        // Extra elements beyond minimumLength are allowed and left unchecked; the readers use only
        // the leading three or four.
        if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() < minimumLength)
            throw new InvalidDataException($"Transform {property} must contain at least {minimumLength} numbers.");
        for (var i = 0; i < minimumLength; i++)
        {
            // Only finite single-precision values pass, so GetSingle in ReadVec3 and ReadQuat
            // never meets a non-number or a non-finite value.
            if (value[i].ValueKind != JsonValueKind.Number || !value[i].TryGetSingle(out var number) || !float.IsFinite(number))
                throw new InvalidDataException($"Transform {property}[{i}] must be finite.");
        }
    }

    private static void ValidateUniqueProperties(JsonElement root)
    {
        var nodes = 0;
        // Each document gets its own node count starting at zero.
        ValidateUniqueProperties(root, ref nodes);
    }

    // Rewrites every component's entity references through the record-id → new-id map;
    // ids not in the map are left as they are.
    private static void RemapEntityRefs(List<Entity> entities, ComponentSerializerRegistry registry, Dictionary<Guid, Guid> map)
    {
        // With an empty table no reference can change, so the walk over components is skipped.
        if (map.Count == 0) return;
        // Example: if record id A was instantiated as entity B, a reference to A becomes B;
        // references to entities outside the new tree keep their ids.
        Guid Map(Guid id) => map.TryGetValue(id, out var mapped) ? mapped : id;
        foreach (var entity in entities)
            foreach (var component in entity.Components)
                if (registry.TryGetByType(component.GetType(), out var entry) && entry.RemapRefs != null)
                    entry.RemapRefs(component, Map);
    }

    private static Entity ReadEntity(
        JsonElement json, World world, Entity? parent, ComponentSerializerRegistry registry, int sceneVersion,
        bool adoptIds, Func<string, string?>? resolvePrefab = null, Action<Entity, string>? onInstance = null,
        Action<Entity, string>? onMissing = null, Guid instanceSalt = default, int depth = 0,
        Dictionary<Guid, Guid>? idRemap = null, List<Entity>? remapTargets = null)
    {
        // Without a resolver, prefab-instance records fall through and are read as plain entities.
        if (resolvePrefab != null && PrefabInstance.IsInstance(json))
        {
            // A prefab-instance record: expand the prefab under the parent with a deterministic id.
            var asset = json.TryGetProperty("prefab", out var k) ? k.GetString() : null;
            // With no salt (scene load) the persisted id is kept when it parses, else a new Guid
            // is drawn; with a salt, the id is derived from the salt and the prefab key, so the
            // same salt and key always give the same id.
            var instanceId = instanceSalt == default
                ? (json.TryGetProperty("id", out var iv) && Guid.TryParse(iv.GetString(), out var persisted) ? persisted : Guid.NewGuid())
                : PrefabInstance.CombineIds(instanceSalt, PrefabInstance.GuidFromString(asset ?? ""));
            // Past MaxInstanceDepth no expansion is attempted and the record is treated like a
            // failed instantiation.
            var instance = depth <= MaxInstanceDepth
                ? PrefabInstance.Instantiate(json, world, parent, registry, resolvePrefab, onInstance, onMissing,
                                             instanceId, depth + 1, idRemap, remapTargets)
                : null;
            if (instance != null)
            {
                // Remap table: record id → actual id.
                if (idRemap != null && json.TryGetProperty("id", out var recIdProp) && Guid.TryParse(recIdProp.GetString(), out var recId))
                    idRemap[recId] = instance.Id;
                // onInstance fires only when the record carries a prefab key.
                if (asset != null) onInstance?.Invoke(instance, asset);
                return instance;
            }
            // The placeholder gets no components, tags or children from the record; onMissing
            // receives an empty string when the record has no key.
            var missing = world.CreateEntity(asset != null ? $"(missing prefab: {asset})" : "(missing prefab)");
            if (parent != null) parent.AddChild(missing);
            onMissing?.Invoke(missing, asset ?? "");
            return missing;
        }
        // A missing or JSON null name becomes "Entity".
        string name = json.TryGetProperty("name", out var n) ? (n.GetString() ?? "Entity") : "Entity";
        var entity = world.CreateEntity(name);
        if (parent != null) parent.AddChild(entity);
        if (adoptIds)
        {
            if (json.TryGetProperty("id", out var id) && Guid.TryParse(id.GetString(), out var parsed))
                entity.SetId(parsed);   // top-level scene load: the record's persisted id is the entity's itself
        }
        // Tag values reached here were already checked as non-empty, unique strings.
        if (json.TryGetProperty("tags", out var tags))
            foreach (var tag in tags.EnumerateArray())
                entity.AddTag(tag.GetString());

        // Remap table: record id → actual id, only when the caller collects one.
        if (idRemap != null)
        {
            // Maps the record id to the entity's id as it stands now; for a plain root,
            // InstantiateEntity later replaces this entry after giving the root the salt as its
            // id.
            if (json.TryGetProperty("id", out var recId2) && Guid.TryParse(recId2.GetString(), out var recId2Guid))
                idRemap[recId2Guid] = entity.Id;
            // Entities are collected for remapping only when a table is being built.
            remapTargets?.Add(entity);
        }

        if (json.TryGetProperty("enabled", out var enabled)) entity.Enabled = enabled.GetBoolean();
        // Sibling order is editable organizational metadata, not geometry. Restoring the original
        // index before children are attached makes the hierarchy panel and HierarchyOrder agree on
        // first build instead of deriving an independent fallback order.
        if (json.TryGetProperty("siblingIndex", out var siblingIndex) && siblingIndex.TryGetInt32(out var sibling))
            entity.SiblingIndex = sibling;

        // A missing position gives zero, a missing scale gives one and a missing rotation gives
        // identity; with no "transform" at all the node's local transform is not set.
        if (json.TryGetProperty("transform", out var t))
        {
            var pos = ReadVec3(t, "position", Vector3.Zero);
            var rot = ReadQuat(t, "rotation");
            var scl = ReadVec3(t, "scale", Vector3.One);
            entity.Node.SetLocal(pos, rot, scl);
        }

        if (json.TryGetProperty("components", out var comps))
        {
            foreach (var c in comps.EnumerateArray())
            {
                var typeId = c.GetProperty("type").GetString() ?? "";
                if (!registry.TryGetById(typeId, out var entry)) continue; // unknown type — skip forward-compat
                // A missing "v" counts as version 0; e.g. a record without "v" and an entry at
                // Version 2 gets Read and then Migrate(instance, 0, data).
                var recordVersion = c.TryGetProperty("v", out var vp) ? vp.GetInt32() : 0;
                var instance = entry.Create();
                // The component is attached before its data is read, so a record without "data"
                // still adds a component in the state Create gives it.
                entity.Add(instance);
                if (c.TryGetProperty("data", out var data))
                {
                    entry.Read(instance, data);
                    // Migration runs after Read on the same data, and only when data is present
                    // and the record's version is older than the entry's.
                    if (entry.Migrate != null && recordVersion < entry.Version)
                        entry.Migrate(instance, recordVersion, data);
                }
            }
        }

        if (json.TryGetProperty("children", out var children))
        {
            int childIndex = 0;
            foreach (var childJson in children.EnumerateArray())
            {
                // The child salt depends on the child's position among all children, instance
                // records included, so reordering children changes derived ids; on a scene load it
                // stays default.
                var childSalt = instanceSalt != default ? PrefabInstance.CombineIndex(instanceSalt, childIndex) : default;
                // depth passes unchanged to children, since it counts only prefab expansions;
                // hierarchy nesting was already bounded by validation.
                ReadEntity(childJson, world, entity, registry, sceneVersion, adoptIds,
                           resolvePrefab, onInstance, onMissing, childSalt, depth, idRemap, remapTargets);
                childIndex++;
            }
        }

        return entity;
    }

    private static void WriteVec3(Utf8JsonWriter w, string name, Vector3 v)
    {
        // Written in X, Y, Z order, the order ReadVec3 expects.
        w.WriteStartArray(name); w.WriteNumberValue(v.X); w.WriteNumberValue(v.Y); w.WriteNumberValue(v.Z); w.WriteEndArray();
    }

    private static void WriteQuat(Utf8JsonWriter w, string name, Quaternion q)
    {
        w.WriteStartArray(name); w.WriteNumberValue(q.X); w.WriteNumberValue(q.Y); w.WriteNumberValue(q.Z); w.WriteNumberValue(q.W); w.WriteEndArray();
    }

    private static Vector3 ReadVec3(JsonElement parent, string name, Vector3 fallback)
    {
        // A missing or too-short array yields the fallback; elements past the third are ignored.
        if (!parent.TryGetProperty(name, out var arr) || arr.GetArrayLength() < 3) return fallback;
        return new Vector3(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle());
    }

    private static Quaternion ReadQuat(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var arr) || arr.GetArrayLength() < 4) return Quaternion.Identity;
        return new Quaternion(arr[0].GetSingle(), arr[1].GetSingle(), arr[2].GetSingle(), arr[3].GetSingle());
    }

    private static void ValidateUniqueProperties(JsonElement value, ref int nodes)
    {
        // Every value counts one node, so the walk stops after MaxJsonNodes values however the
        // document is shaped.
        if (++nodes > MaxJsonNodes)
            throw new InvalidDataException($"Scene/prefab JSON exceeds the {MaxJsonNodes}-node limit.");
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                // Names are compared ordinally, so "id" and "Id" are distinct; this guarantees
                // each lookup by name during loading sees exactly one value.
                if (!names.Add(property.Name))
                    throw new InvalidDataException($"Duplicate JSON property '{property.Name}' is not allowed.");
                ValidateUniqueProperties(property.Value, ref nodes);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) ValidateUniqueProperties(item, ref nodes);
        }
    }

    /// <summary>Resource/cardinality state threaded through one untrusted document before semantic deserialization.</summary>
    private sealed class ValidationState(bool allowDuplicateInstanceIds, bool instancesReadAsEntities)
    {
        public int Entities;
        public int Components;

        public bool AllowDuplicateInstanceIds { get; } = allowDuplicateInstanceIds;
        public bool InstancesReadAsEntities { get; } = instancesReadAsEntities;
        /// <summary>
        /// Holds every parsed persisted id that must be unique across the document.
        /// </summary>
        public readonly HashSet<Guid> PersistedIds = [];
    }
}
