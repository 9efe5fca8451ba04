using System.Text.Json;

namespace Lornera.Engine.Editor;

/// <summary>
/// Lornera's project file (`project.cqproject`): records where the project's asset folder is,
/// plus the author's curated organization of that folder - pinned favorites, smart collections
/// (saved searches), and which folders are expanded in the asset tree.
/// </summary>
/// <remarks>
/// The file is *discovered* by walking up from a directory; loading from a directory without a
/// project file just yields a project with default settings rooted there.
/// </remarks>
public sealed class LorneraProject
{
    public const string FileName = "project.cqproject";

    public string RootDir { get; }
    public string Name { get; set; } = "Untitled";
    public string AssetsFolder { get; set; } = "Assets";

    /// <summary>
    /// The project's startup scene, as a path relative to the project root (or an absolute one);
    /// empty if the project has no main scene designated yet.
    /// </summary>
    public string MainScene { get; set; } = "";

    /// <summary>Pinned-favorite asset paths.</summary>
    public List<string> Favorites { get; } = [];

    /// <summary>Smart collections (saved searches) the author defined.</summary>
    public List<AssetCollection> Collections { get; } = [];

    /// <summary>
    /// Folder paths that are currently expanded in the Project browser's tree - an absence-of-entry
    /// means collapsed (the default). Compared case-insensitively.
    /// </summary>
    public HashSet<string> ExpandedFolders { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    LorneraProject(string rootDir) => RootDir = rootDir;

    public string AssetsDir => Path.Combine(RootDir, AssetsFolder);
    public string ScriptsDir => Path.Combine(AssetsDir, "Scripts");
    public string ScenesDir => Path.Combine(AssetsDir, "Scenes");
    public string ModelsDir => Path.Combine(AssetsDir, "Models");
    public string ProjectFile => Path.Combine(RootDir, FileName);

    /// <summary>
    /// The startup scene's absolute path on this machine (joining a project-relative `MainScene`
    /// against this project's root, or honouring an absolute one as-is), or null if no main scene is
    /// designated or the file doesn't exist.
    /// </summary>
    public string? MainScenePath
    {
        get
        {
            if (MainScene.Length == 0)
                return null;
            // A relative MainScene is resolved against RootDir, not the process's current
            // directory.
            var path = Path.IsPathRooted(MainScene) ? MainScene : Path.Combine(RootDir, MainScene);
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// Ensures the Scripts/Scenes/Models folders exist.
    /// </summary>
    public void EnsureFolders()
    {
        Directory.CreateDirectory(ScriptsDir);
        Directory.CreateDirectory(ScenesDir);
        Directory.CreateDirectory(ModelsDir);
    }

    /// <summary>
    /// The index of the game aspect the Scene Editor viewport is constrained to.
    /// </summary>
    public int GameAspect { get; set; }

    /// <summary>Loads from a project *file* path, or from a *directory* containing one (joining on `FileName`).</summary>
    /// <remarks>
    /// Restores the name, the assets folder, the main scene, GameAspect, plus the author's
    /// Project-browser organization - pinned Favorites, smart Collections and ExpandedFolders.
    /// </remarks>
    public static LorneraProject Load(string fileOrDir)
    {
        // A missing or non-string property reads as an empty string, never null.
        string Str(JsonElement r, string prop) =>
            r.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        var file = Directory.Exists(fileOrDir) ? Path.Combine(fileOrDir, FileName) : fileOrDir;
        // The root is the file's directory even when the file doesn't exist. GetFullPath pins a
        // relative argument to the current directory now. The current-directory fallback covers
        // GetDirectoryName returning null, as it does for a filesystem root.
        var project = new LorneraProject(Path.GetDirectoryName(Path.GetFullPath(file)) ?? Directory.GetCurrentDirectory());
        // A missing file yields defaults without error. A file that isn't valid JSON makes
        // JsonDocument.Parse throw.
        if (File.Exists(file))
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            if (root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                project.Name = n.GetString() ?? project.Name;
            if (root.TryGetProperty("assetsFolder", out var af) && af.ValueKind == JsonValueKind.String)
                project.AssetsFolder = af.GetString() ?? project.AssetsFolder;
            if (root.TryGetProperty("mainScene", out var ms) && ms.ValueKind == JsonValueKind.String)
                project.MainScene = ms.GetString() ?? "";
            // A gameAspect that isn't an integer in Int32 range is ignored, leaving 0.
            if (root.TryGetProperty("gameAspect", out var ga) && ga.ValueKind == JsonValueKind.Number && ga.TryGetInt32(out var gaspect))
                project.GameAspect = gaspect;
            if (root.TryGetProperty("favorites", out var fav) && fav.ValueKind == JsonValueKind.Array)
                foreach (var p in fav.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.String && p.GetString() is { } fs) project.Favorites.Add(fs);
            if (root.TryGetProperty("collections", out var cs) && cs.ValueKind == JsonValueKind.Array)
                foreach (var cEl in cs.EnumerateArray())
                {
                    if (cEl.ValueKind != JsonValueKind.Object) continue;
                    var c = new AssetCollection
                    {
                        Name = Str(cEl, "name"),
                        Query = Str(cEl, "query"),
                        Kind = Str(cEl, "kind"),
                        Color = cEl.TryGetProperty("color", out var col) && col.ValueKind == JsonValueKind.Number && col.TryGetInt32(out var rgb) ? rgb : 0,
                        Dynamic = Str(cEl, "dynamic"),
                    };
                    // Collections without a name are dropped, so they don't survive a load/save
                    // round trip.
                    if (c.Name.Length > 0) project.Collections.Add(c);
                }
            if (root.TryGetProperty("expandedFolders", out var ef) && ef.ValueKind == JsonValueKind.Array)
                foreach (var p in ef.EnumerateArray())
                    if (p.ValueKind == JsonValueKind.String && p.GetString() is { } fe) project.ExpandedFolders.Add(fe);
        }
        return project;
    }

    /// <summary>
    /// Saves all the author's state above back to ProjectFile, replacing the whole file (rewriting it
    /// from scratch each time - simple, and the file is small).
    /// </summary>
    public void Save()
    {
        // Creating RootDir first keeps WriteAllBytes from failing when the root folder doesn't
        // exist yet.
        Directory.CreateDirectory(RootDir);

        // The writer buffers output, so its using block must close, which flushes it, before
        // ms.ToArray(). The file is only touched once the whole document is built.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("name", Name);
            w.WriteString("assetsFolder", AssetsFolder);
            w.WriteString("mainScene", MainScene);
            w.WriteNumber("gameAspect", GameAspect);
            w.WriteStartArray("favorites");
            foreach (var fav in Favorites) w.WriteStringValue(fav);
            w.WriteEndArray();
            w.WriteStartArray("collections");
            foreach (var c in Collections)
            {
                w.WriteStartObject();
                w.WriteString("name", c.Name);
                w.WriteString("query", c.Query);
                w.WriteString("kind", c.Kind);
                w.WriteNumber("color", c.Color);
                w.WriteString("dynamic", c.Dynamic);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("expandedFolders");
            foreach (var e in ExpandedFolders) w.WriteStringValue(e);
            w.WriteEndArray();
            w.WriteEndObject();
        }
        File.WriteAllBytes(ProjectFile, ms.ToArray());
    }

    /// <summary>Walks up from `startDir` looking for a project file (like sln/cargo discovery).</summary>
    public static LorneraProject? Discover(string startDir)
    {
        // The nearest project file wins. The walk stops after the filesystem root, whose Parent is
        // null.
        for (var d = new DirectoryInfo(startDir); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, FileName)))
                return Load(Path.Combine(d.FullName, FileName));
        return null;
    }

    /// <summary>Creates a fresh project at `rootDir` (writes `project.cqproject` + the standard asset subfolders).</summary>
    public static LorneraProject CreateDefault(string rootDir, string name = "Untitled")
    {
        // RootDir is made absolute here so later Path.Combine results don't depend on the current
        // directory.
        var p = new LorneraProject(Path.GetFullPath(rootDir)) { Name = name };
        p.EnsureFolders();
        p.Save();
        return p;
    }
}
