/*
 * Keeps one catalogue of component types, each entry holding a factory and an ordered list of
 * field accessors, and uses that list both to describe the fields and to serialize them to and
 * from JSON. Callers register types through Register<T> and chain Builder calls to declare fields,
 * or pass a finished ComponentInfo to Add. ToSerializerRegistry then turns every entry into a
 * ComponentSerializerRegistry entry. That entry uses either custom callbacks or the field-driven
 * WriteFields/ReadFields, plus a Guid-remapping hook when EntityRef fields exist. The three lookup
 * collections must stay in step, so every mutation updates all of them together.
 */
using Lornera.Engine.Framework;

namespace Lornera.Engine.Editor;

/// <summary>
/// Describes every component type the editor knows about: how to create it, what its editable
/// fields are, and how to (de)serialize it. One registry instance feeds the Add-Component menu,
/// the Inspector, and the scene serializer.
/// </summary>
public sealed class EditorComponentRegistry
{
    /// <summary>
    /// One registered component type; TypeId keys the id lookup and is the id handed to the
    /// serializer registry, and Type keys the type lookup and the custom-serializer table.
    /// </summary>
    public sealed class ComponentInfo
    {
        public required string TypeId;
        public required string DisplayName;
        public required System.Type Type;
        /// <summary>
        /// Factory used by both the serializer registry and any caller that needs a fresh instance;
        /// fields missing from JSON keep whatever value this creates.
        /// </summary>
        public required System.Func<Component> Create;
        /// <summary>
        /// Declaration order matters: WriteFields emits properties in this order, and the builders
        /// only ever append, so the last entry is the one Tip/Cat/Slider decorate.
        /// </summary>
        public readonly List<EditableField> Fields = new();
    }

    /// <summary>
    /// Type and id maps point at the same ComponentInfo objects that _ordered holds.
    /// </summary>
    private readonly Dictionary<System.Type, ComponentInfo> _byType = new();
    private readonly Dictionary<string, ComponentInfo> _byId = new();
    /// <summary>
    /// Registration order, exposed through All and walked by Search and ToSerializerRegistry.
    /// </summary>
    private readonly List<ComponentInfo> _ordered = new();
    /// <summary>
    /// Per-type JSON callbacks set by SetCustomSerializer; they take the Component base type and
    /// cast back to T inside the stored lambdas, so a callback only runs for instances of its
    /// registered type.
    /// </summary>
    private readonly Dictionary<System.Type, (System.Action<Component, System.Text.Json.Utf8JsonWriter> write,
        System.Action<Component, System.Text.Json.JsonElement> read)> _custom = new();

    public IReadOnlyList<ComponentInfo> All => _ordered;

    /// <summary>
    /// The null-forgiving out suppresses the warning only; on a miss info is null and the method
    /// returns false.
    /// </summary>
    public bool TryGetByType(System.Type t, out ComponentInfo info) => _byType.TryGetValue(t, out info!);

    public bool TryGetById(string id, out ComponentInfo info) => _byId.TryGetValue(id, out info!);

    /// <summary>Components whose display name contains <paramref name="query"/>.</summary>
    public IEnumerable<ComponentInfo> Search(string query)
    {
        // A null or empty query returns the whole ordered list rather than filtering.
        if (string.IsNullOrEmpty(query)) return _ordered;
        // Case-insensitive substring match on DisplayName only, e.g. query "ight" matches "Point
        // Light"; TypeId is not searched, and results keep registration order.
        return _ordered.Where(c => c.DisplayName.Contains(query, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Replaces rather than duplicates: an entry sharing the type or the id is dropped from the
    /// ordered list, and the new entry goes to the end of All.
    /// </summary>
    public void Add(ComponentInfo info)
    {
        // Re-registrable: replace the same type / id instead of duplicating it.
        if (_byType.TryGetValue(info.Type, out var oldT)) _ordered.Remove(oldT);
        // The identity check avoids a second Remove when the same old entry matched by both type
        // and id.
        if (_byId.TryGetValue(info.TypeId, out var oldI) && oldI != oldT) _ordered.Remove(oldI);
        _byType[info.Type] = info;
        _byId[info.TypeId] = info;
        _ordered.Add(info);
    }

    /// <summary>
    /// Removes every entry whose TypeId starts with the prefix, compared ordinally
    /// (case-sensitive); an empty prefix matches and removes all entries.
    /// </summary>
    public void RemoveByIdPrefix(string prefix)
    {
        // Matches are gathered first because removing from _ordered while the foreach walks it
        // would throw.
        var victims = new System.Collections.Generic.List<ComponentInfo>();
        foreach (var c in _ordered)
            if (c.TypeId.StartsWith(prefix, System.StringComparison.Ordinal)) victims.Add(c);
        foreach (var c in victims) { _ordered.Remove(c); _byType.Remove(c.Type); _byId.Remove(c.TypeId); }
    }

    /// <summary>Registers a component type; returns a builder to declare its fields.</summary>
    public Builder<T> Register<T>(string typeId, string? displayName = null,
        System.Func<T>? create = null) where T : Component, new()
    {
        // When no factory is given the parameterless constructor is used; DisplayName falls back
        // to the CLR type name, e.g. typeof(T).Name.
        var info = new ComponentInfo
        {
            TypeId = typeId,
            DisplayName = displayName ?? typeof(T).Name,
            Type = typeof(T),
            Create = create is null ? () => new T() : () => create()
        };
        // Unlike Add, this writes straight into all three collections without removing an earlier
        // entry for the same type or id.
        _byType[typeof(T)] = info;
        _byId[typeId] = info;
        _ordered.Add(info);
        // The builder holds this same ComponentInfo, so fields declared through it after return
        // still land in the registered entry.
        return new Builder<T>(info);
    }

    /// <summary>Override the generic field serialization with custom callbacks.</summary>
    public void SetCustomSerializer<T>(System.Action<T, System.Text.Json.Utf8JsonWriter> write,
        System.Action<T, System.Text.Json.JsonElement> read) where T : Component
        => _custom[typeof(T)] = (
            (c, w) => write((T)c, w),
            (c, e) => read((T)c, e));

    /// <summary>
    /// Builds a new serializer registry on each call, so registrations made afterwards are not seen
    /// by a registry already returned.
    /// </summary>
    public ComponentSerializerRegistry ToSerializerRegistry()
    {
        var ser = new ComponentSerializerRegistry();
        foreach (var info in _ordered)
        {
            // Each closure below captures this per-iteration copy, so each serializer entry reads
            // its own ComponentInfo.
            var captured = info;
            // A custom serializer replaces field-driven read/write entirely, but the Guid-remap
            // hook below is still built from the declared fields.
            if (_custom.TryGetValue(captured.Type, out var cs))
                ser.Register(captured.Type, captured.TypeId, () => captured.Create(), cs.write, cs.read);
            else
                ser.Register(captured.Type, captured.TypeId, () => captured.Create(),
                    (c, w) => WriteFields(captured, c, w),
                    (c, e) => ReadFields(captured, c, e));

            // Any EntityRef fields (top-level or inside structs/lists) must follow the prefab
            // instantiator's old→new Guid remap, or the clone keeps pointing at its template's children.
            var refFields = new System.Collections.Generic.List<EditableField>();
            // Collection happens once here; the remap closure reuses the list on every call
            // instead of walking the field tree again.
            CollectEntityRefFields(captured.Fields, refFields);
            // The hook is attached only when at least one EntityRef field exists and the entry
            // just registered can be looked up again.
            if (refFields.Count > 0 && ser.TryGetByType(captured.Type, out var entry))
            {
                // map takes an old Guid and returns its replacement, e.g. a field holding A with
                // map(A) = B is rewritten to EntityRef(B).
                entry.RemapRefs = (c, map) =>
                {
                    foreach (var f in refFields)
                    {
                        // List fields are rewritten element by element through their ListAccess,
                        // because a list field's own Set does nothing.
                        if (f.Kind == FieldKind.List)
                        {
                            var la = f.List!;
                            for (int i = 0, n = la.Count(c); i < n; i++)
                            {
                                var er = (EntityRef)la.GetAt(c, i);
                                // Empty Guids mean no reference and are left alone instead of
                                // being passed to map.
                                if (er.Id == System.Guid.Empty) continue;
                                var m = map(er.Id);
                                // Writing back only when the id changed skips work for references
                                // that point outside the remapped set.
                                if (m != er.Id) la.SetAt(c, i, new EntityRef(m));
                            }
                            continue;
                        }
                        // Struct sub-fields also work here, since their Get/Set read the parent
                        // struct from the component, change it and store it back.
                        var r = (EntityRef)f.Get(c);
                        if (r.Id == System.Guid.Empty) continue;
                        var mapped = map(r.Id);
                        if (mapped != r.Id) f.Set(c, new EntityRef(mapped));
                    }
                };
            }
        }
        return ser;
    }

    /// <summary>
    /// Recursively flattens the field tree into the fields whose values hold EntityRefs: direct
    /// EntityRef fields, lists of EntityRef, and matches found inside Struct fields.
    /// </summary>
    private static void CollectEntityRefFields(
        System.Collections.Generic.IReadOnlyList<EditableField> fields,
        System.Collections.Generic.List<EditableField> into)
    {
        foreach (var f in fields)
        {
            // A Struct field itself is never added, only its matching sub-fields, so RemapRefs
            // never has to handle a struct value.
            if (f.Kind == FieldKind.EntityRef) into.Add(f);
            else if (f.Kind == FieldKind.List && f.List is { ElementKind: FieldKind.EntityRef }) into.Add(f);
            else if (f.Kind == FieldKind.Struct && f.Struct is { } s) CollectEntityRefFields(s.Fields, into);
        }
    }

    /// <summary>
    /// Writes each declared field as a property of the object the writer is currently inside; the
    /// caller owns the surrounding start and end of that object.
    /// </summary>
    private static void WriteFields(ComponentInfo info, Component c, System.Text.Json.Utf8JsonWriter w)
    {
        foreach (var f in info.Fields) WriteOneField(f, c, w);
    }

    /// <summary>
    /// Reads the current value through the field's getter and writes it under the field's name; the
    /// cast in each case must match the CLR type the builder bound to that kind.
    /// </summary>
    private static void WriteOneField(EditableField f, Component c, System.Text.Json.Utf8JsonWriter w)
    {
        var v = f.Get(c);
        switch (f.Kind)
        {
            case FieldKind.Float: w.WriteNumber(f.Name, (float)v); break;
            case FieldKind.Int: w.WriteNumber(f.Name, (int)v); break;
            case FieldKind.Bool: w.WriteBoolean(f.Name, (bool)v); break;
            case FieldKind.String:
            case FieldKind.AssetRef: w.WriteString(f.Name, (string)v); break;
            // Textures are stored as asset paths through TextureFieldBridge, and reading converts
            // the path back with ToId.
            case FieldKind.TextureId: w.WriteString(f.Name, TextureFieldBridge.ToPath((Lornera.Engine.Graphics.TextureId)v)); break;
            case FieldKind.EntityRef: w.WriteString(f.Name, ((EntityRef)v).Id.ToString()); break;
            // Enums are written by name; an undefined numeric value gives ToString digits such as
            // "5", which the string branch of the enum read still parses back.
            case FieldKind.Enum: w.WriteString(f.Name, v.ToString()); break;
            case FieldKind.Vec3:
                {
                    var p = (System.Numerics.Vector3)v;
                    w.WriteStartArray(f.Name);
                    w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); w.WriteNumberValue(p.Z);
                    w.WriteEndArray();
                    break;
                }
            case FieldKind.Quaternion:
                {
                    var p = (System.Numerics.Quaternion)v;
                    w.WriteStartArray(f.Name);
                    w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); w.WriteNumberValue(p.Z); w.WriteNumberValue(p.W);
                    w.WriteEndArray();
                    break;
                }
            case FieldKind.Color:
                {
                    var p = (Engine.Core.Color)v;
                    w.WriteStartArray(f.Name);
                    w.WriteNumberValue(p.R); w.WriteNumberValue(p.G); w.WriteNumberValue(p.B); w.WriteNumberValue(p.A);
                    w.WriteEndArray();
                    break;
                }
            // Lists become JSON arrays of bare values written by WriteElementValue, whose kind
            // comes from the list's ElementKind.
            case FieldKind.List:
                {
                    var la = f.List!;
                    int n = la.Count(c);
                    w.WriteStartArray(f.Name);
                    for (int i = 0; i < n; i++) WriteElementValue(w, la.ElementKind, la.GetAt(c, i));
                    w.WriteEndArray();
                    break;
                }
            // Struct sub-fields are written as a nested object, and they take the component itself
            // because their getters extract the struct from it.
            case FieldKind.Struct:
                w.WriteStartObject(f.Name);
                foreach (var sf in f.Struct!.Fields) WriteOneField(sf, c, w);
                w.WriteEndObject();
                break;
        }
    }

    /// <summary>
    /// Same encoding as WriteOneField but with unnamed array values, for list elements.
    /// </summary>
    private static void WriteElementValue(System.Text.Json.Utf8JsonWriter w, FieldKind kind, object v)
    {
        switch (kind)
        {
            case FieldKind.Float: w.WriteNumberValue((float)v); break;
            case FieldKind.Int: w.WriteNumberValue((int)v); break;
            case FieldKind.Bool: w.WriteBooleanValue((bool)v); break;
            case FieldKind.String:
            case FieldKind.AssetRef: w.WriteStringValue((string)v); break;
            case FieldKind.TextureId: w.WriteStringValue(TextureFieldBridge.ToPath((Lornera.Engine.Graphics.TextureId)v)); break;
            case FieldKind.Enum: w.WriteStringValue(v.ToString()); break;
            case FieldKind.EntityRef: w.WriteStringValue(((EntityRef)v).Id.ToString()); break;
            case FieldKind.Vec3:
                {
                    var p = (System.Numerics.Vector3)v;
                    w.WriteStartArray();
                    w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); w.WriteNumberValue(p.Z);
                    w.WriteEndArray();
                    break;
                }
            case FieldKind.Color:
                {
                    var p = (Engine.Core.Color)v;
                    w.WriteStartArray();
                    w.WriteNumberValue(p.R); w.WriteNumberValue(p.G); w.WriteNumberValue(p.B); w.WriteNumberValue(p.A);
                    w.WriteEndArray();
                    break;
                }
            // Element kinds with no case here, such as Quaternion, List or Struct, are written as
            // JSON null.
            default: w.WriteNullValue(); break;
        }
    }

    /// <summary>
    /// Converts one JSON array element back into a boxed value of the list's element kind; enumType
    /// is needed only for Enum elements.
    /// </summary>
    private static object? ReadElementValue(FieldKind kind, System.Text.Json.JsonElement p, System.Type? enumType)
    {
        switch (kind)
        {
            case FieldKind.Float: return p.GetSingle();
            case FieldKind.Int: return p.GetInt32();
            case FieldKind.Bool: return p.GetBoolean();
            case FieldKind.String:
            case FieldKind.AssetRef: return p.GetString() ?? "";
            case FieldKind.TextureId: return TextureFieldBridge.ToId(p.GetString() ?? "");
            // Enum.Parse throws when the name matches no member of enumType.
            case FieldKind.Enum: return System.Enum.Parse(enumType!, p.GetString() ?? "");
            // A missing, null or badly formed Guid string yields EntityRef.None instead of
            // throwing.
            case FieldKind.EntityRef: return System.Guid.TryParse(p.GetString(), out var g) ? new EntityRef(g) : EntityRef.None;
            case FieldKind.Vec3: return new System.Numerics.Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle());
            case FieldKind.Color: return new Engine.Core.Color(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle(), p[3].GetSingle());
            default: return null;
        }
    }

    /// <summary>
    /// Properties absent from the JSON are skipped, so those fields keep the values the factory
    /// gave them; JSON properties with no declared field are ignored.
    /// </summary>
    private static void ReadFields(ComponentInfo info, Component c, System.Text.Json.JsonElement e)
    {
        foreach (var f in info.Fields)
        {
            if (!e.TryGetProperty(f.Name, out var p)) continue;
            ReadOneField(f, c, p);
        }
    }

    /// <summary>
    /// Sets a field from its JSON value; the JsonElement getters throw when the JSON kind differs
    /// from what the field kind expects.
    /// </summary>
    private static void ReadOneField(EditableField f, Component c, System.Text.Json.JsonElement p)
    {
        switch (f.Kind)
        {
            case FieldKind.Float: f.Set(c, p.GetSingle()); break;
            case FieldKind.Int: f.Set(c, p.GetInt32()); break;
            case FieldKind.Bool: f.Set(c, p.GetBoolean()); break;
            case FieldKind.String:
            case FieldKind.AssetRef: f.Set(c, p.GetString() ?? ""); break;
            case FieldKind.TextureId: f.Set(c, TextureFieldBridge.ToId(p.GetString() ?? "")); break;
            // Same rule as list elements: a Guid that does not parse becomes EntityRef.None.
            case FieldKind.EntityRef: f.Set(c, System.Guid.TryParse(p.GetString(), out var g) ? new EntityRef(g) : EntityRef.None); break;
            // Accepts either a number, converted with Enum.ToObject, or a name; a name matching no
            // member, or a field without EnumType, leaves the value unchanged.
            case FieldKind.Enum:
                if (f.EnumType is not null)
                {
                    // A number such as 2 is read as Int64 and converted, even when no member of
                    // the enum has that value.
                    if (p.ValueKind == System.Text.Json.JsonValueKind.Number && p.TryGetInt64(out var iv))
                        f.Set(c, System.Enum.ToObject(f.EnumType, iv));
                    else if (p.ValueKind == System.Text.Json.JsonValueKind.String
                             && System.Enum.TryParse(f.EnumType, p.GetString(), out var parsed) && parsed is not null)
                        f.Set(c, parsed);
                }
                break;
            case FieldKind.Vec3:
                // Arrays shorter than three elements leave the field unchanged, and extra elements
                // are ignored; GetArrayLength throws on a non-array value.
                if (p.GetArrayLength() >= 3)
                    f.Set(c, new System.Numerics.Vector3(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle()));
                break;
            case FieldKind.Quaternion:
                if (p.GetArrayLength() >= 4)
                    f.Set(c, new System.Numerics.Quaternion(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle(), p[3].GetSingle()));
                break;
            case FieldKind.Color:
                if (p.GetArrayLength() >= 4)
                    f.Set(c, new Engine.Core.Color(p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle(), p[3].GetSingle()));
                break;
            // The list is cleared and refilled in place through ListAccess; a non-array value
            // leaves the existing list as it is.
            case FieldKind.List:
                if (p.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    var la = f.List!;
                    while (la.Count(c) > 0) la.RemoveAt(c, la.Count(c) - 1);
                    // Removing from the end keeps indexes valid while the list shrinks to empty.
                    int idx = 0;
                    foreach (var ev in p.EnumerateArray())
                    {
                        // Each element slot is created with Add, so newElement or default runs
                        // first, then SetAt overwrites it; e.g. [2,5] for an Int list goes [0] →
                        // [2] → [2,0] → [2,5].
                        la.Add(c);
                        // A null result from ReadElementValue, for a kind it does not handle, is
                        // stored as is through SetAt.
                        la.SetAt(c, idx, ReadElementValue(la.ElementKind, ev, la.ElementEnumType)!);
                        idx++;
                    }
                }
                break;
            case FieldKind.Struct:
                // Only sub-fields present in the nested object are applied; each applies
                // separately, so every present sub-field does its own read-change-write of the
                // parent struct.
                if (p.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    foreach (var sf in f.Struct!.Fields)
                        if (p.TryGetProperty(sf.Name, out var sp)) ReadOneField(sf, c, sp);
                }
                break;
        }
    }

    /// <summary>Fluent declaration of one component's editable fields.</summary>
    public sealed class Builder<T> where T : Component
    {
        /// <summary>
        /// The ComponentInfo being filled; it is the same instance already stored in the registry's
        /// lookups.
        /// </summary>
        private readonly ComponentInfo _info;

        /// <summary>Decorate the most recently declared field.</summary>
        public Builder<T> Tip(string tooltip) { Last.Tooltip = tooltip; return this; }
        /// <summary>
        /// Like Tip, this and the modifiers below decorate the last declared field and throw
        /// through Last when none exists yet.
        /// </summary>
        public Builder<T> Cat(string category) { Last.Category = category; return this; }
        public Builder<T> Slider() { Last.UseSlider = true; return this; }
        public Builder<T> ReadOnly() { Last.ReadOnly = true; return this; }
        public Builder<T> Hidden() { Last.Hidden = true; return this; }
        /// <summary>
        /// Wraps the typed predicate so stored metadata works on the Component base type; the cast
        /// assumes the instance is a T.
        /// </summary>
        public Builder<T> ShowIf(System.Func<T, bool> predicate)
        { Last.VisibleIf = c => predicate((T)c); return this; }

        /// <summary>
        /// Index-from-end picks the last declared field; calling a modifier before any field throws
        /// InvalidOperationException.
        /// </summary>
        private EditableField Last => _info.Fields.Count > 0
            ? _info.Fields[^1]
            : throw new System.InvalidOperationException("Declare a field before attaching metadata (.Tip/.Cat/.Slider).");

        internal Builder(ComponentInfo info) => _info = info;

        /// <summary>
        /// Common path for scalar kinds: wraps typed accessors as object-based delegates and stores
        /// range and drag-speed metadata.
        /// </summary>
        private Builder<T> Add(string name, FieldKind kind, System.Func<Component, object?> get,
            System.Action<Component, object?> set, float min = 0, float max = 0, float speed = .05f)
        {
            _info.Fields.Add(new EditableField
            {
                Name = name, Kind = kind, Get = get, Set = set, Min = min, Max = max, Speed = speed
            });
            return this;
        }

        public Builder<T> Float(string name, System.Func<T, float> get, System.Action<T, float> set,
            float min = 0, float max = 0, float speed = .05f)
            => Add(name, FieldKind.Float, c => get((T)c), (c, v) => set((T)c, (float)v!), min, max, speed);

        /// <summary>
        /// Int fields get a fixed speed of 1 instead of the 0.05 float default.
        /// </summary>
        public Builder<T> Int(string name, System.Func<T, int> get, System.Action<T, int> set,
            float min = 0, float max = 0)
            => Add(name, FieldKind.Int, c => get((T)c), (c, v) => set((T)c, (int)v!), min, max, 1);

        public Builder<T> Bool(string name, System.Func<T, bool> get, System.Action<T, bool> set)
            => Add(name, FieldKind.Bool, c => get((T)c), (c, v) => set((T)c, (bool)v!));

        public Builder<T> Vec3(string name, System.Func<T, System.Numerics.Vector3> get,
            System.Action<T, System.Numerics.Vector3> set, float speed = .05f)
            => Add(name, FieldKind.Vec3, c => get((T)c), (c, v) => set((T)c, (System.Numerics.Vector3)v!), speed: speed);

        public Builder<T> Color(string name, System.Func<T, Engine.Core.Color> get,
            System.Action<T, Engine.Core.Color> set)
            => Add(name, FieldKind.Color, c => get((T)c), (c, v) => set((T)c, (Engine.Core.Color)v!));

        /// <summary>
        /// The asset flag only changes the kind to AssetRef; both kinds are stored and serialized
        /// as plain strings.
        /// </summary>
        public Builder<T> Str(string name, System.Func<T, string> get, System.Action<T, string> set, bool asset = false)
            => Add(name, asset ? FieldKind.AssetRef : FieldKind.String, c => get((T)c), (c, v) => set((T)c, (string)v!));

        /// <summary>
        /// Goes through AddEnum so the field records the enum type and its member names, which enum
        /// reading needs.
        /// </summary>
        public Builder<T> Enum<E>(string name, System.Func<T, E> get, System.Action<T, E> set) where E : struct, System.Enum
            => AddEnum(name, typeof(E), c => get((T)c), (c, v) => set((T)c, (E)v!));

        /// <summary>Scene-object reference picker.</summary>
        public Builder<T> EntityRef(string name, System.Func<T, EntityRef> get, System.Action<T, EntityRef> set)
            => Add(name, FieldKind.EntityRef, c => get((T)c), (c, v) => set((T)c, (EntityRef)v!));

        /// <summary>2D texture-asset picker; the value is a TextureId, serialized as its asset path.</summary>
        public Builder<T> Texture(string name, System.Func<T, Engine.Graphics.TextureId> get,
            System.Action<T, Engine.Graphics.TextureId> set)
            => Add(name, FieldKind.TextureId, c => get((T)c), (c, v) => set((T)c, (Engine.Graphics.TextureId)v!));

        /// <summary>List field (element type must be supported by the inspector switch).</summary>
        public Builder<T> List<TElem>(string name,
            System.Func<T, System.Collections.Generic.IList<TElem>> getList, FieldKind elementKind,
            System.Func<TElem>? newElement = null)
            => AddList(name, getList, elementKind, newElement, null);

        /// <summary>Enum list.</summary>
        public Builder<T> ListEnum<E>(string name, System.Func<T, System.Collections.Generic.IList<E>> getList,
            System.Func<E>? newElement = null) where E : struct, System.Enum
            => AddList(name, getList, FieldKind.Enum, newElement, typeof(E));

        /// <summary>
        /// Every ListAccess delegate calls getList again on the component, so it always works on
        /// the live collection rather than a snapshot.
        /// </summary>
        private Builder<T> AddList<TElem>(string name,
            System.Func<T, System.Collections.Generic.IList<TElem>> getList, FieldKind elementKind,
            System.Func<TElem>? newElement, System.Type? elementEnumType)
        {
            // Add appends newElement() when given, otherwise default(TElem), which is null for
            // reference types.
            var la = new ListAccess
            {
                ElementKind = elementKind,
                Count = c => getList((T)c).Count,
                GetAt = (c, i) => getList((T)c)[i]!,
                SetAt = (c, i, v) => getList((T)c)[i] = (TElem)v!,
                Add = c => { var l = getList((T)c); l.Add(newElement is null ? default! : newElement()); },
                RemoveAt = (c, i) => getList((T)c).RemoveAt(i),
                Swap = (c, a, b) =>
                {
                    var l = getList((T)c);
                    (l[a], l[b]) = (l[b], l[a]);
                },
                ElementEnumType = elementEnumType,
                ElementEnumNames = elementEnumType is null ? null : System.Enum.GetNames(elementEnumType),
            };
            // The list's Set does nothing because elements change only through ListAccess; Get
            // returns the collection itself.
            _info.Fields.Add(new EditableField
            {
                Name = name, Kind = FieldKind.List, Get = c => getList((T)c), Set = (_, _) => { }, List = la
            });
            return this;
        }

        /// <summary>Struct field: build its sub-fields with the supplied lambda.</summary>
        public Builder<T> Struct<S>(string name, System.Func<T, S> get, System.Action<T, S> set,
            System.Action<StructFieldBuilder<S>> build) where S : struct
        {
            // The sub-field builder runs at once, before the struct field is appended, so the
            // sub-fields exist by the time this field is added.
            var sb = new StructFieldBuilder<S>(get, set);
            build(sb);
            // The struct field keeps whole-struct Get/Set, while serialization and remapping go
            // through its sub-fields in StructAccess.
            _info.Fields.Add(new EditableField
            {
                Name = name, Kind = FieldKind.Struct, Get = c => get((T)c), Set = (c, v) => set((T)c, (S)v!),
                Struct = new StructAccess { Fields = sb.Fields }
            });
            return this;
        }

        /// <summary>Nested builder for struct-valued fields.</summary>
        public sealed class StructFieldBuilder<S> where S : struct
        {
            /// <summary>
            /// Parent accessors, used by every sub-field to reach the struct value held on the
            /// component.
            /// </summary>
            private readonly System.Func<T, S> _get;
            private readonly System.Action<T, S> _set;
            /// <summary>
            /// Sub-fields in declaration order; the builder stores this same list as the struct
            /// field's Fields.
            /// </summary>
            internal readonly List<EditableField> Fields = new();

            internal StructFieldBuilder(System.Func<T, S> get, System.Action<T, S> set)
            {
                _get = get;
                _set = set;
            }

            /// <summary>Apply a tooltip to the most recently declared struct sub-field.</summary>
            public StructFieldBuilder<S> Tip(string tooltip)
            {
                // Unlike the top-level Tip, a call with no declared sub-field does nothing instead
                // of throwing.
                if (Fields.Count > 0) Fields[^1].Tooltip = tooltip;
                return this;
            }

            /// <summary>
            /// Makes sub-field accessors that work on the component: Get reads the struct and then
            /// the member.
            /// </summary>
            private StructFieldBuilder<S> AddSub(string name, FieldKind kind,
                System.Func<S, object?> sget, RefSetter<S, object?> sset,
                float min = 0, float max = 0, float speed = .05f, System.Type? enumType = null)
            {
                Fields.Add(new EditableField
                {
                    Name = name, Kind = kind,
                    Get = c => sget(_get((T)c)),
                    Set = (c, v) =>
                    {
                        // Structs are values, so the setter edits a local copy by ref and must
                        // store it back with _set; without that write-back the change would be
                        // lost.
                        var s = _get((T)c);
                        sset(ref s, v);
                        _set((T)c, s);
                    },
                    Min = min, Max = max, Speed = speed,
                    EnumType = enumType, EnumNames = enumType is null ? null : System.Enum.GetNames(enumType)
                });
                return this;
            }

            /// <summary>
            /// Builds on AddSub like the other sub-field methods, boxing the typed value at the
            /// object boundary and unboxing it in the ref setter.
            /// </summary>
            public StructFieldBuilder<S> Float(string name, System.Func<S, float> g, RefSetter<S, float> s,
                float min = 0, float max = 0, float speed = .05f)
                => AddSub(name, FieldKind.Float, x => g(x), (ref S st, object? v) => s(ref st, (float)v!),
                    min, max, speed);

            public StructFieldBuilder<S> Int(string name, System.Func<S, int> g, RefSetter<S, int> s,
                float min = 0, float max = 0)
                => AddSub(name, FieldKind.Int, x => g(x), (ref S st, object? v) => s(ref st, (int)v!), min, max, 1);

            public StructFieldBuilder<S> Bool(string name, System.Func<S, bool> g, RefSetter<S, bool> s)
                => AddSub(name, FieldKind.Bool, x => g(x), (ref S st, object? v) => s(ref st, (bool)v!));

            public StructFieldBuilder<S> Vec3(string name, System.Func<S, System.Numerics.Vector3> g,
                RefSetter<S, System.Numerics.Vector3> s, float speed = .05f)
                => AddSub(name, FieldKind.Vec3, x => g(x),
                    (ref S st, object? v) => s(ref st, (System.Numerics.Vector3)v!), speed: speed);

            public StructFieldBuilder<S> Color(string name, System.Func<S, Engine.Core.Color> g,
                RefSetter<S, Engine.Core.Color> s)
                => AddSub(name, FieldKind.Color, x => g(x),
                    (ref S st, object? v) => s(ref st, (Engine.Core.Color)v!));

            public StructFieldBuilder<S> Str(string name, System.Func<S, string> g, RefSetter<S, string> s)
                => AddSub(name, FieldKind.String, x => g(x), (ref S st, object? v) => s(ref st, (string)v!));

            public StructFieldBuilder<S> Enum<E>(string name, System.Func<S, E> g, RefSetter<S, E> s)
                where E : struct, System.Enum
                => AddSub(name, FieldKind.Enum, x => g(x), (ref S st, object? v) => s(ref st, (E)v!),
                    enumType: typeof(E));
        }

        /// <summary>
        /// Precomputes the enum's member names alongside its type, for callers that present or
        /// parse enum choices.
        /// </summary>
        private Builder<T> AddEnum(string name, System.Type enumType,
            System.Func<Component, object?> get, System.Action<Component, object?> set)
        {
            _info.Fields.Add(new EditableField
            {
                Name = name, Kind = FieldKind.Enum, Get = get, Set = set,
                EnumType = enumType, EnumNames = System.Enum.GetNames(enumType)
            });
            return this;
        }

    }
}
