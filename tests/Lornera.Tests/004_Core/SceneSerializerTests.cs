/*
 * Tests that SceneSerializer writes scenes to JSON and reads them back. A scene can hold prefab
 * instances, which are stored as a prefab key plus the overrides that differ from the prefab. It
 * covers versioned component records with migration, remapping of entity references when a prefab
 * is instantiated, and PrefabOverrides Diff, Merge and CountOverrides. It also covers
 * PrefabRegistry resolving variants and finding files that depend on a prefab. SpinRegistry
 * supplies the one component serializer that most tests use, and Prefabs writes three prefab files
 * into a temporary asset folder and scans them.
 */
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lornera.Engine.Editor;
using Lornera.Engine.Framework;

namespace Lornera.Tests.Editor;

public class SceneSerializerTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own temporary asset
    /// folder, and Dispose deletes it with all its contents.
    /// </summary>
    readonly string _assets = Directory.CreateTempSubdirectory("lornera-assets-").FullName;
    public void Dispose() => Directory.Delete(_assets, recursive: true);

    /// <summary>
    /// The prefab stores its Spin record at version 2 with SpeedDegrees 10, and it has one child,
    /// Lid, with no components.
    /// </summary>
    const string CratePrefab = """
        { "name": "Crate", "enabled": true, "tags": ["prop"],
          "components": [ { "type": "Spin", "v": 2, "data": { "Axis": [0, 1, 0], "SpeedDegrees": 10 } } ],
          "children": [ { "name": "Lid", "components": [] } ] }
        """;

    /// <summary>
    /// Registers "Spin" with a factory, a writer that emits Axis as a three-number array followed
    /// by SpeedDegrees, a reader, version 2 and a migration step.
    /// </summary>
    static ComponentSerializerRegistry SpinRegistry()
    {
        var registry = new ComponentSerializerRegistry();
        registry.Register("Spin", () => new SpinComponent(),
            (c, w) =>
            {
                w.WriteStartArray("Axis"); w.WriteNumberValue(c.Axis.X); w.WriteNumberValue(c.Axis.Y); w.WriteNumberValue(c.Axis.Z); w.WriteEndArray();
                w.WriteNumber("SpeedDegrees", c.SpeedDegrees);
            },
            (c, e) =>
            {
                // Each property is read only if it is present, so a record without Axis leaves the
                // component's default axis in place.
                if (e.TryGetProperty("Axis", out var a)) c.Axis = new Vector3(a[0].GetSingle(), a[1].GetSingle(), a[2].GetSingle());
                if (e.TryGetProperty("SpeedDegrees", out var s)) c.SpeedDegrees = s.GetSingle();
            },
            version: 2,
            migrate: (c, found, e) => { if (found < 2) c.SpeedDegrees *= 2; });   // v1 stored half-speed
        return registry;
    }

    /// <summary>
    /// Writes three prefabs: the crate base, big-crate, which is NewVariantJson of the crate with
    /// its "{}" text replaced by a name override, and loop, which names itself as its parent; Scan
    /// then indexes them.
    /// </summary>
    PrefabRegistry Prefabs()
    {
        Directory.CreateDirectory(Path.Combine(_assets, "props"));
        File.WriteAllText(Path.Combine(_assets, "props", "crate" + PrefabRegistry.Extension), CratePrefab);
        File.WriteAllText(Path.Combine(_assets, "props", "big-crate" + PrefabRegistry.Extension),
            PrefabRegistry.NewVariantJson("props/crate").Replace("{}", """{ "name": "Big crate" }"""));
        File.WriteAllText(Path.Combine(_assets, "props", "loop" + PrefabRegistry.Extension), PrefabRegistry.NewVariantJson("props/loop"));
        var prefabs = new PrefabRegistry(_assets);
        prefabs.Scan();
        return prefabs;
    }

    [Fact]
    public void SceneWithAPrefabInstanceRoundTripsThroughJson()
    {
        var registry = SpinRegistry();
        var prefabs = Prefabs();
        var world = new World { Name = "Keep" };
        var hall = world.CreateEntity("Hall");
        hall.AddTag("indoor");
        hall.Position = new Vector3(1, 2, 3);
        hall.Add(new SpinComponent { SpeedDegrees = 30 });
        var torch = world.CreateEntity("Torch");
        hall.AddChild(torch);
        // The crate is built under hall from the resolved prefab JSON, and its speed is then set
        // to 45, which differs from the prefab's 10, so it must appear as an override.
        var crate = SceneSerializer.InstantiateEntity(prefabs.ResolveJson("props/crate")!, world, hall, registry);
        crate.Get<SpinComponent>()!.SpeedDegrees = 45;
        var instances = new HashSet<Entity> { crate };
        (string, string)? PrefabOf(Entity e) => instances.Contains(e) ? ("props/crate", prefabs.ResolveJson("props/crate")!) : null;

        // PrefabOf marks which entities are prefab instances and supplies their key and source
        // JSON, so the crate is written as a prefab reference with overrides rather than in full.
        var json = SceneSerializer.Serialize(world, registry, PrefabOf);

        // Torch was moved under Hall, so entities[0] is Hall, and the crate is the only child
        // record that has a "prefab" property.
        var record = JsonNode.Parse(json)!["entities"]![0]!["children"]!.AsArray().Single(n => n!["prefab"] is not null)!;
        Assert.Equal("props/crate", (string?)record["prefab"]);
        Assert.Equal(45, (float)record["overrides"]!["components"]![0]!["data"]!["SpeedDegrees"]!);
        var loaded = new World();
        instances.Clear();
        // The set is cleared so that it holds only the loaded instances, reported through
        // onInstance; PrefabOf then recognises them when the loaded world is serialized again.
        SceneSerializer.Deserialize(json, loaded, registry, prefabs.Resolver, onInstance: (e, key) => instances.Add(e));
        // The round trip must reproduce the exact JSON text, ids and overrides included.
        Assert.Equal(json, SceneSerializer.Serialize(loaded, registry, PrefabOf));
        var loadedCrate = Assert.Single(instances);
        Assert.Equal(crate.Id, loadedCrate.Id);
        // Lid is not in the override record, so it must come back from the prefab resolved through
        // prefabs.Resolver.
        Assert.Equal(["Lid"], loadedCrate.Children.Select(c => c.Name));
        Assert.Equal(new Vector3(1, 2, 3), loaded.Find(hall.Id)!.Position);
        Assert.Equal("Keep", loaded.Name);
    }

    [Fact]
    public void ComponentSerializerRegistryMigratesOldRecordsAndSkipsUnknownTypes()
    {
        var registry = SpinRegistry();
        // A version-1 Spin record with only SpeedDegrees 20, next to a type id that the registry
        // does not know.
        const string scene = """
            { "version": 1, "entities": [ { "name": "Old", "components": [
                { "type": "Spin", "v": 1, "data": { "SpeedDegrees": 20 } },
                { "type": "FromANewerBuild", "data": {} } ] } ] }
            """;
        var world = new World();

        SceneSerializer.Deserialize(scene, world, registry);

        var old = Assert.Single(world.Entities);
        // The migration for version 1 doubles 20 to 40, and the unknown record is skipped, so only
        // the Spin component remains.
        Assert.Equal(40, Assert.Single(old.Components.OfType<SpinComponent>()).SpeedDegrees);
        Assert.Single(old.Components);
        // The lookup by id and the lookup by CLR type return the same entry object.
        Assert.True(registry.TryGetById("Spin", out var entry));
        Assert.True(registry.TryGetByType(typeof(SpinComponent), out var byType));
        Assert.Same(entry, byType);
        // Two entities that share one id are rejected with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SceneSerializer.Deserialize(
            """{ "entities": [ { "name": "A", "id": "7c9e6679-7425-40de-944b-e07fc1f90ae7" }, { "name": "B", "id": "7c9e6679-7425-40de-944b-e07fc1f90ae7" } ] }""",
            new World(), registry));
    }

    /// <summary>
    /// Holds a list of entity references, to check that a prefab's references are remapped.
    /// </summary>
    sealed class LinksComponent : Component { public List<EntityRef> Targets = []; }

    [Fact]
    public void InstantiatingAPrefabRemapsListReferencesToItsRootAndChildren()
    {
        var editor = new EditorComponentRegistry();
        // The editor registry marks Targets as a list of EntityRef, and ToSerializerRegistry turns
        // that into the serializer registry.
        editor.Register<LinksComponent>("Links").List<EntityRef>("Targets", c => c.Targets, FieldKind.EntityRef);
        // Pair and Child have fixed ids in the JSON, and Child's Targets point at both.
        const string pair = """
            { "name": "Pair", "id": "11111111-1111-1111-1111-111111111111", "children": [ { "name": "Child", "id": "22222222-2222-2222-2222-222222222222",
              "components": [ { "type": "Links", "data": { "Targets": ["11111111-1111-1111-1111-111111111111", "22222222-2222-2222-2222-222222222222"] } } ] } ] }
            """;
        var world = new World();

        var root = SceneSerializer.InstantiateEntity(pair, world, world.CreateEntity("Holder"), editor.ToSerializerRegistry());

        var child = Assert.Single(root.Children);
        // The targets equal the Ids of the root and child actually created, in order, so the
        // references in the prefab JSON were mapped onto the instantiated entities.
        Assert.Equal([root.Id, child.Id], child.Get<LinksComponent>()!.Targets.Select(t => t.Id));
    }

    [Fact]
    public void PrefabOverridesKeepAValueSetToNull()
    {
        var nulled = CratePrefab.Replace("\"Crate\"", "null").Replace("10", "null");   // a name and a component value
        using var prefab = JsonDocument.Parse(CratePrefab);
        using var instance = JsonDocument.Parse(nulled);

        // The diff is turned into a string and parsed again, so any null override must survive as
        // JSON text.
        var stored = JsonNode.Parse(PrefabOverrides.Diff(prefab.RootElement, instance.RootElement).ToJsonString());

        // Merging the stored diff onto the prefab must rebuild the instance exactly, with the null
        // name and the null speed kept as values.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(nulled), PrefabOverrides.Merge(prefab.RootElement, stored)));
    }

    [Fact]
    public void PrefabOverridesDiffAndMergeAndTheRegistryResolvesVariants()
    {
        const string instanceJson = """
            { "name": "Crate", "enabled": true, "tags": ["prop"],
              "components": [ { "type": "Spin", "v": 2, "data": { "Axis": [0, 1, 0], "SpeedDegrees": 99 } }, { "type": "Bob", "data": { "Amplitude": 1 } } ],
              "children": [] }
            """;
        using var prefab = JsonDocument.Parse(CratePrefab);
        using var instance = JsonDocument.Parse(instanceJson);

        var diff = PrefabOverrides.Diff(prefab.RootElement, instance.RootElement);

        Assert.Equal(2, PrefabOverrides.CountOverrides(diff));   // changed speed and added Bob; a removal counts no leaf
        var merged = PrefabOverrides.Merge(prefab.RootElement, diff);
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(instanceJson), merged));
        // Two identical inputs produce an empty diff.
        Assert.Empty(PrefabOverrides.Diff(prefab.RootElement, prefab.RootElement));

        var prefabs = Prefabs();
        // The three prefab files written by Prefabs are counted, loop included.
        Assert.Equal(3, prefabs.Count);
        // KeyFor turns a full file path into a key relative to the asset root, with the extension
        // removed.
        Assert.Equal("props/crate", prefabs.KeyFor(Path.Combine(_assets, "props", "crate.cqprefab")));
        Assert.Equal("props/crate", prefabs.VariantParentOf("props/big-crate"));
        // The variant takes its name from its own override and its components from the crate
        // parent.
        var variant = JsonNode.Parse(prefabs.ResolveJson("props/big-crate")!)!;
        Assert.Equal("Big crate", (string?)variant["name"]);
        Assert.Equal("Spin", (string?)variant["components"]![0]!["type"]);
        Assert.Null(prefabs.ResolveJson("props/loop"));   // a variant of itself never resolves
        // A scene file that references the crate, so the crate has two dependents: this scene and
        // the big-crate variant.
        File.WriteAllText(Path.Combine(_assets, "level.cqscene"), """{ "entities": [ { "prefab": "props/crate" } ] }""");
        // Order sorts the dependents so the comparison does not depend on the order in which they
        // are returned.
        Assert.Equal([Path.Combine(_assets, "level.cqscene"), Path.Combine(_assets, "props", "big-crate.cqprefab")],
            prefabs.GetDependents("props/crate").Order());
    }
}
