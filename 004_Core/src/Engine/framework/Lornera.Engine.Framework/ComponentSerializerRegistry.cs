using Lornera.Engine.Framework;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lornera.Engine.Editor;

/// <summary>User components, registered by id so scenes round-trip without reflection-by-name.</summary>
public sealed class ComponentSerializerRegistry
{
    public sealed class Entry
    {
        public required string TypeId;   // the component's id — persisted
        public required Func<Component> Create;
        public required Action<Component, Utf8JsonWriter> Write;  // write properties (no wrapping object)
        public required Action<Component, JsonElement> Read;
        public int Version;              // schema version (defaults to 0)
        public Action<Component, int, JsonElement>? Migrate;  // (component, version found, json)
        // Optional: how to rewrite GUID-typed member values after an entity-id remap, so a component
        // referencing an entity that was also remapped on paste/instantiate keeps pointing at the
        // duplicate, not the original. Components without embedded
        // refs leave it null (nothing to re-point).
        public Action<Component, Func<Guid, Guid>>? RemapRefs;
    }

    /// <summary>
    /// Both maps share one Entry per registration, so it can be found by type when saving and by id
    /// when loading.
    /// </summary>
    private readonly Dictionary<Type, Entry> _byType = new();
    private readonly Dictionary<string, Entry> _byId = new();

    public void Register<T>(string typeId, Func<T> create,
        Action<T, Utf8JsonWriter> write, Action<T, JsonElement> read,
        int version = 0, Action<T, int, JsonElement>? migrate = null) where T : Component
    {
        // The wrappers cast to T, so calling Write or Read with another component type throws
        // InvalidCastException.
        var e = new Entry
        {
            TypeId = typeId,
            Create = () => create(),
            Write = (c, w) => write((T)c, w),
            Read = (c, doc) => read((T)c, doc),
            Version = version,
            Migrate = migrate is null ? null : (c, v, doc) => migrate((T)c, v, doc)
        };
        // Registering again overwrites silently. Reusing T under a new id leaves the old id still
        // mapped to the old entry.
        _byType[typeof(T)] = e;
        _byId[typeId] = e;
    }

    /// <summary>Non-generic registration, for components loaded at runtime (e.g. from a script DLL,
    /// where the type T isn't known until load). Lets a disk-built script component save/load like a
    /// compiled one instead of silently vanishing on persist.</summary>
    public void Register(Type type, string typeId, Func<Component> create,
        Action<Component, Utf8JsonWriter> write, Action<Component, JsonElement> read,
        int version = 0, Action<Component, int, JsonElement>? migrate = null)
    {
        // Neither overload sets RemapRefs; it stays null unless assigned on the entry afterwards.
        var e = new Entry { TypeId = typeId, Create = create, Write = write, Read = read,
                            Version = version, Migrate = migrate };
        _byType[type] = e;
        _byId[typeId] = e;
    }

    public bool TryGetByType(Type t, out Entry? entry) => _byType.TryGetValue(t, out entry);
    public bool TryGetById(string id, out Entry? entry) => _byId.TryGetValue(id, out entry);
    /// <summary>
    /// This counts ids, which can exceed the number of types after re-registration under new ids.
    /// </summary>
    public int Count => _byId.Count;
}
