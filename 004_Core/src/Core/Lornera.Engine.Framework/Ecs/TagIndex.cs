using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Framework.Ecs;

/// <summary>
/// Many-to-many index between entity ids and interned tag ids.
///
/// <para><b>What this is for.</b> A gameplay system can say "give me every entity
/// tagged <c>Enemy</c>" by walking <see cref="WithTag(StringId)"/>.</para>
///
/// <para><b>Interning</b> can be shared with other indexes keyed on names — pass the
/// same <see cref="StringInternTable"/> to keep numeric IDs consistent across systems.</para>
///
/// <para><b>Lifecycle.</b> The runtime is responsible for calling
/// <see cref="RemoveEntity"/> when an entity is destroyed so empty buckets are
/// pruned and memory stays bounded.</para>
/// </summary>
public sealed class TagIndex
{
    /// <summary>
    /// Entity to its tags; kept in step with _entitiesWithTag in both directions.
    /// </summary>
    private readonly Dictionary<int, HashSet<StringId>> _tagsOfEntity = new();
    private readonly Dictionary<StringId, HashSet<int>> _entitiesWithTag = new();
    private readonly StringInternTable _interner;

    /// <summary>
    /// With a private table, StringIds from another index's table won't compare equal to these.
    /// </summary>
    public TagIndex(StringInternTable? interner = null)
    {
        _interner = interner ?? new StringInternTable();
    }

    /// <summary>
    /// Interns a tag name in the shared table — nice to thread through
    /// scripts that want a typed handle to compare against later.
    /// </summary>
    public StringId Tag(string name) => _interner.Intern(name);

    /// <summary>Attach a tag to an entity. Idempotent — re-adding a tag is a no-op.</summary>
    public void AddTag(int entity, string tag) => AddTag(entity, _interner.Intern(tag));

    public void AddTag(int entity, StringId tag)
    {
        // Invalid ids are ignored, so neither map gains an entry for them.
        if (!tag.IsValid) return;
        if (!_tagsOfEntity.TryGetValue(entity, out var tags))
        {
            _tagsOfEntity[entity] = tags = new HashSet<StringId>();
        }
        // False means the entity already had the tag, so its bucket already holds it.
        if (!tags.Add(tag)) return;

        if (!_entitiesWithTag.TryGetValue(tag, out var bucket))
        {
            _entitiesWithTag[tag] = bucket = new HashSet<int>();
        }
        bucket.Add(entity);
    }

    /// <summary>
    /// Detach a tag. Returns true if the entity had it. When a tag's bucket
    /// goes empty it is removed, so <see cref="WithTag"/> stays cheap to call.
    /// </summary>
    public bool RemoveTag(int entity, StringId tag)
    {
        // An entity without the tag returns false and leaves the reverse map untouched.
        if (!_tagsOfEntity.TryGetValue(entity, out var tags) || !tags.Remove(tag)) return false;
        // Empty per-entity sets are dropped so TagsOf and RemoveEntity see no stale entry.
        if (tags.Count == 0) _tagsOfEntity.Remove(entity);

        if (_entitiesWithTag.TryGetValue(tag, out var bucket))
        {
            bucket.Remove(entity);
            if (bucket.Count == 0) _entitiesWithTag.Remove(tag);
        }
        return true;
    }

    /// <summary>
    /// Unknown entities and unknown tags both give false.
    /// </summary>
    public bool HasTag(int entity, StringId tag) =>
        _tagsOfEntity.TryGetValue(entity, out var tags) && tags.Contains(tag);

    /// <summary>Convenience overload: looks the tag up by name. Returns false if unknown.</summary>
    public bool HasTag(int entity, string tag) =>
        _interner.TryGetId(tag, out var id) && HasTag(entity, id);

    /// <summary>
    /// Returns the entities currently tagged with <paramref name="tag"/> as a
    /// live view of the index bucket. Don't mutate it directly — go through
    /// <see cref="AddTag"/> / <see cref="RemoveTag"/>.
    /// </summary>
    public IReadOnlyCollection<int> WithTag(StringId tag) =>
        _entitiesWithTag.TryGetValue(tag, out var bucket) ? bucket : Empty;

    /// <summary>
    /// TryGetId rather than Intern, so a lookup never adds names to the table.
    /// </summary>
    public IReadOnlyCollection<int> WithTag(string tag) =>
        _interner.TryGetId(tag, out var id) ? WithTag(id) : Empty;

    /// <summary>All tags currently attached to an entity. Live view — copy if you iterate while mutating.</summary>
    public IReadOnlyCollection<StringId> TagsOf(int entity) =>
        _tagsOfEntity.TryGetValue(entity, out var tags) ? tags : Array.Empty<StringId>();

    /// <summary>
    /// Zero for unknown or never-used tags.
    /// </summary>
    public int CountWithTag(StringId tag) =>
        _entitiesWithTag.TryGetValue(tag, out var bucket) ? bucket.Count : 0;

    /// <summary>
    /// Drop all index entries for a destroyed entity. Call this from the runtime's
    /// destroy path so the index doesn't leak retired object ids.
    /// </summary>
    public void RemoveEntity(int entity)
    {
        // Untagged or unknown entities are a no-op.
        if (!_tagsOfEntity.TryGetValue(entity, out var tags)) return;
        // Only the other map is mutated inside the loop, so enumerating tags stays valid.
        foreach (var tag in tags)
        {
            if (_entitiesWithTag.TryGetValue(tag, out var bucket))
            {
                bucket.Remove(entity);
                if (bucket.Count == 0) _entitiesWithTag.Remove(tag);
            }
        }
        // Removed after the loop, since tags is being enumerated until then.
        _tagsOfEntity.Remove(entity);
    }

    /// <summary>
    /// Shared zero-length result for tags with no bucket.
    /// </summary>
    private static readonly int[] Empty = Array.Empty<int>();
}
