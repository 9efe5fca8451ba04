namespace Lornera.Engine.Framework.Ecs;

/// <summary>
/// Tracks which entities belong to which streamed <b>level</b> so a level can be loaded or
/// unloaded as a unit. The streamer owns no assets and no rendering:
/// <see cref="Unload"/> just hands back the entity ids so the caller can deactivate them.
///
/// <para>An entity lives in at most one level; re-adding it elsewhere moves it. Entities that
/// are destroyed without <see cref="RemoveEntity"/> simply stay registered under their level
/// until that level is unloaded.</para>
/// </summary>
public sealed class LevelStreamer
{
    /// <summary>
    /// Level name to its members; a loaded level may have an empty set.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> _levels = new();
    /// <summary>
    /// Reverse map; kept in step with _levels so an entity sits in one level.
    /// </summary>
    private readonly Dictionary<int, string> _levelOfEntity = new();

    /// <summary>Names of the loaded levels, in no particular order.</summary>
    public IReadOnlyCollection<string> LoadedLevels => _levels.Keys;

    public int LoadedCount => _levels.Count;

    public bool IsLoaded(string level) => _levels.ContainsKey(level);

    /// <summary>Registers an entity as a member of <paramref name="level"/> (loading the level if it isn't).</summary>
    public void AddEntity(string level, int entity)
    {
        // Moving to another level removes it from the old set first; the old level stays loaded
        // even if now empty.
        if (_levelOfEntity.TryGetValue(entity, out var previous) && previous != level
            && _levels.TryGetValue(previous, out var prevSet)) prevSet.Remove(entity);
        // Ensures the set exists before it is indexed.
        Load(level);
        _levels[level].Add(entity);
        _levelOfEntity[entity] = level;
    }

    public void Load(string level)
    {
        // Idempotent: an already loaded level keeps its entities.
        if (!_levels.ContainsKey(level)) _levels[level] = new HashSet<int>();
    }

    /// <summary>The level's current entity ids (empty if the level isn't loaded). Live, read-only view.</summary>
    public IReadOnlyCollection<int> EntitiesIn(string level)
        => _levels.TryGetValue(level, out var set) ? set : Empty;

    /// <summary>
    /// Null means the entity isn't tracked by any loaded level.
    /// </summary>
    public string? LevelOf(int entity) => _levelOfEntity.TryGetValue(entity, out var lvl) ? lvl : null;

    /// <summary>
    /// Unloads a level and returns its entity ids so the caller can deactivate them; a no-op
    /// (empty result) for a level that isn't loaded. The ids are no longer tracked after this.
    /// </summary>
    public int[] Unload(string level)
    {
        // The shared empty array; callers must not write into it.
        if (!_levels.TryGetValue(level, out var set)) return Empty;
        // Snapshot the ids before dropping the set, so the result doesn't change with later edits.
        var result = new int[set.Count];
        set.CopyTo(result);
        // Clears the reverse map too, so LevelOf returns null for these ids afterwards.
        foreach (var e in result) _levelOfEntity.Remove(e);
        _levels.Remove(level);
        return result;
    }

    /// <summary>Stops tracking an entity (it was destroyed or moved out of streaming's care).</summary>
    public void RemoveEntity(int entity)
    {
        if (_levelOfEntity.TryGetValue(entity, out var lvl))
        {
            if (_levels.TryGetValue(lvl, out var set)) set.Remove(entity);
            _levelOfEntity.Remove(entity);
        }
    }

    /// <summary>
    /// Shared zero-length result for unknown levels.
    /// </summary>
    private static readonly int[] Empty = Array.Empty<int>();
}
