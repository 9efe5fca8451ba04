/*
 * Covers editor files written into a temporary folder. Input action maps round-trip through
 * versioned JSON. Tile maps go through a binary file that accepts a missing trailing wall height
 * and rejects truncation. Project files are found from a subfolder and keep favourites, expanded
 * folders and asset collections. A last test checks sibling-index ordering in the hierarchy.
 */
using System.Numerics;
using System.Text.Json;
using Lornera.Engine.Editor;
using Lornera.Engine.Framework;
using Lornera.Engine.Platform;

namespace Lornera.Tests.Editor;

public class EditorFileTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, which Dispose
    /// deletes with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lornera-editor-").FullName;
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void InputActionMapRoundTripsThroughJson()
    {
        // One button bound to Space and a gamepad A, two axes driven by key pairs (MoveX also by
        // the left stick), and a normalized vector built from the two axes.
        var definition = new InputActionMapDefinition(
            [new ButtonActionDefinition("Jump", [InputBinding.FromKey(Key.Space), InputBinding.FromGamepad(GamepadButton.A, 1)])],
            [new AxisActionDefinition("MoveX", [InputBinding.FromKey(Key.D)], [InputBinding.FromKey(Key.A)],
                [new GamepadAxisBindingDefinition(GamepadAxis.LeftX, 0, 1f, 0.2f)]),
             new AxisActionDefinition("MoveY", [InputBinding.FromKey(Key.W)], [InputBinding.FromKey(Key.S)])],
            [new Vector2ActionDefinition("Move", "MoveX", "MoveY", normalize: true)]);

        var text = InputActionMapJson.SerializeText(definition);
        using (var doc = JsonDocument.Parse(text))
            Assert.Equal(InputActionMapDefinition.CurrentSchemaVersion, doc.RootElement.GetProperty("schemaVersion").GetInt32());
        var back = InputActionMapJson.Deserialize(InputActionMapJson.Serialize(definition));

        // Serializing the deserialized copy must reproduce the first text exactly, so nothing is
        // lost or reordered on the way back.
        Assert.Equal(text, InputActionMapJson.SerializeText(back));
        Assert.Equal(2, back.Buttons[0].Bindings.Count);
        Assert.True(back.Vectors[0].Normalize);
        // Relies on the indented output containing "schemaVersion": 1. Rewriting it to 2 must make
        // Deserialize throw.
        var wrongVersion = text.Replace("\"schemaVersion\": 1", "\"schemaVersion\": 2");
        Assert.Throws<InvalidOperationException>(() => InputActionMapJson.Deserialize(System.Text.Encoding.UTF8.GetBytes(wrongVersion)));
    }

    [Fact]
    public void TileMapRoundTripsThroughItsBinaryFile()
    {
        var map = new TileMapComponent { WallHeight = 4.5f };
        map.Resize(3, 2);
        map.Set(2, 1, 7);
        var path = Path.Combine(_dir, "level.cqmap");

        TileMapFile.Save(path, map);
        var (width, height, tiles) = TileMapFile.Load(path);

        Assert.Equal((3, 2), (width, height));
        // Tiles are row-major, so (x 2, y 1) in a 3-wide map is index 1*3+2 = 5.
        Assert.Equal(7, tiles[1 * 3 + 2]);
        Assert.Equal(4.5f, TileMapFile.Load(path).WallHeight);
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..^4]);   // an old file without the wall height
        Assert.Equal(TileMapFile.DefaultWallHeight, TileMapFile.Load(path).WallHeight);
        // Only the first 10 bytes are kept, and that must be rejected as invalid data rather than
        // read as a smaller map.
        File.WriteAllBytes(path, File.ReadAllBytes(path)[..10]);
        Assert.Throws<InvalidDataException>(() => TileMapFile.Load(path));
    }

    [Fact]
    public void ProjectFileSavesLoadsAndIsDiscoveredFromASubfolder()
    {
        var project = LorneraProject.CreateDefault(_dir, "Crown");
        project.MainScene = "Assets/Scenes/Main.cqscene";
        project.Favorites.Add("Assets/Models/king.glb");
        project.Collections.Add(new AssetCollection { Name = "Red textures", Query = "brick", Kind = "texture", Color = 3 });
        project.ExpandedFolders.Add("Assets/Models");
        project.Save();
        File.WriteAllText(Path.Combine(project.ScenesDir, "Main.cqscene"), "{}");

        // Discover starts in the Models subfolder and must find the project file in an ancestor
        // folder.
        var found = LorneraProject.Discover(project.ModelsDir)!;

        Assert.Equal("Crown", found.Name);
        Assert.Equal(Path.Combine(_dir, "Assets/Scenes/Main.cqscene"), found.MainScenePath);
        Assert.Equal(["Assets/Models/king.glb"], found.Favorites);
        // Expanded folders are expected back in lower case.
        Assert.Contains("assets/models", found.ExpandedFolders);
        var collection = Assert.Single(found.Collections);
        Assert.False(collection.IsDynamic);
        // The "brick" query matches "Brick_Wall.png" regardless of case, the texture kind excludes
        // models, and colour 3 excludes colour 0. A collection with Color -1 and no query or kind
        // matches any asset.
        Assert.True(collection.Matches("Brick_Wall.png", AssetKind.Texture, 3));
        Assert.False(collection.Matches("Brick_Wall.png", AssetKind.Model, 3));
        Assert.False(collection.Matches("Brick_Wall.png", AssetKind.Texture, 0));
        Assert.False(collection.Matches("stone.png", AssetKind.Texture, 3));
        Assert.True(new AssetCollection { Color = -1 }.Matches("any", AssetKind.Audio, 0));
        // The system temp folder itself holds no project, so Discover returns null.
        Assert.Null(LorneraProject.Discover(Path.GetTempPath()));
    }

    [Fact]
    public void HierarchyOrderPutsExplicitSiblingIndicesFirst()
    {
        var world = new World();
        var a = world.CreateEntity("a");
        var b = world.CreateEntity("b");
        var c = world.CreateEntity("c");
        var child = world.CreateEntity("child");
        a.AddChild(child);
        c.SiblingIndex = 0;
        a.SiblingIndex = 1;

        // c (index 0) and a (index 1) come first, then b, which has no explicit index. child
        // appears only under a, not at the root.
        Assert.Equal(["c", "a", "b"], HierarchyOrder.Children(world, world.Root).Select(e => e.Name));
        Assert.Equal(["child"], HierarchyOrder.Children(world, a.Node).Select(e => e.Name));
    }
}
