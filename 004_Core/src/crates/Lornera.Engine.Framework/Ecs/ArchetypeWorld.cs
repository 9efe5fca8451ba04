using System.Collections.Generic;

namespace Lornera.Engine.Framework.Ecs;

/// <summary>
/// A struct-of-arrays ECS: entities live in <b>archetypes</b> — the unique sets of component
/// types they have. A query walks only the archetypes that contain the queried components, and
/// inside each archetype every component lives in its own packed <see cref="Column{T}"/> array,
/// so iteration runs over dense, typed memory with no per-entity boxing or null table checks.
///
/// <para>Relative to the sparse-set <see cref="World"/>: adding a component <i>moves</i> the
/// entity to another archetype (copying its values) — so queries are fast but structural
/// changes are pricier. <see cref="Destroy"/> uses swap-removal inside an archetype, which
/// moves that archetype's last row into the freed slot and updates that entity's location.</para>
/// </summary>
public sealed class ArchetypeWorld
{
    /// <summary>
    /// Keyed by signature, so each component set has exactly one archetype.
    /// </summary>
    private readonly Dictionary<ulong, Archetype> _archetypes = new();
    /// <summary>
    /// Also the alive set: an entity is alive exactly while it has an entry here.
    /// </summary>
    private readonly Dictionary<int, (Archetype arch, int row)> _location = new();
    /// <summary>
    /// One prototype per component id; GetOrCreate clones every new archetype's columns from these.
    /// </summary>
    private readonly Dictionary<int, IColumn> _columnPrototypes = new();
    /// <summary>
    /// Signature 0 with no columns; every CreateEntity row starts here.
    /// </summary>
    private readonly Archetype _empty;
    /// <summary>
    /// Starts at 1 and only grows, so 0 is never handed out and ids aren't reused.
    /// </summary>
    private int _nextEntity = 1;

    // Change-detection clock. Every add or marked write stamps the touched column slot with the
    // current tick; a reader acks with NextTick and asks "what changed since I last looked".
    // sinceTick is exclusive — ticks start at 1, so 0 means "everything, even the first frame".
    private ulong _tick = 1;

    // Query plan cache: component mask -> the matching archetypes. Entity-only churn (the
    // common create/destroy per-frame case) leaves the plan intact; only creating a *new*
    // archetype can invalidate it.
    private readonly Dictionary<ulong, List<Archetype>> _queryCache = new();

    public ArchetypeWorld()
    {
        _empty = new Archetype(signature: 0);
        _archetypes[0] = _empty;
    }

    public int EntityCount => _location.Count;
    public int ArchetypeCount => _archetypes.Count;

    /// <summary>Distinct component signatures with a cached query plan (rebuilt lazily).</summary>
    public int CachedQueryPlanCount => _queryCache.Count;

    /// <summary>
    /// Superset test: mask 0b011 matches signature 0b111 but not 0b101. Cached lists include empty
    /// archetypes.
    /// </summary>
    private List<Archetype> Matching(ulong mask)
    {
        if (!_queryCache.TryGetValue(mask, out var hit))
        {
            hit = new List<Archetype>();
            foreach (var a in _archetypes.Values)
                if ((a.Signature & mask) == mask) hit.Add(a);
            _queryCache[mask] = hit;
        }
        return hit;
    }

    /// <summary>The current change-detection tick (stamped on writes since the last <see cref="NextTick"/>).</summary>
    public ulong Tick => _tick;

    /// <summary>
    /// Advances the clock and returns the tick it closes — the ack handle for <see cref="QueryChanged"/>.
    /// A typical loop: <c>ulong last = world.NextTick();</c> then later
    /// <c>world.QueryChanged&lt;Transform&gt;(last, …)</c> for everything mutated since.
    /// </summary>
    public ulong NextTick() => _tick++;

    /// <summary>Creates an entity with no components (it still gets a real location row).</summary>
    public int CreateEntity()
    {
        var e = _nextEntity++;
        int row = _empty.Entities.Count;
        _empty.Entities.Add(e);
        _location[e] = (_empty, row);
        return e;
    }

    public bool IsAlive(int entity) => _location.ContainsKey(entity);

    public bool Has<T>(int entity) where T : struct
        => _location.TryGetValue(entity, out var loc) && (loc.arch.Signature & Bit<T>()) != 0;

    /// <summary>Adds a component — or overwrites it in place if the entity already has one.</summary>
    public void Add<T>(int entity, T value) where T : struct
    {
        int id = ComponentTypeId<T>.Id;
        // Registered before MoveEntity, since GetOrCreate needs a prototype for every bit of the
        // new signature.
        _columnPrototypes.TryAdd(id, new Column<T>());   // prototype that new archetypes clone their columns from

        // An unknown or destroyed entity throws KeyNotFoundException here.
        var loc = _location[entity];
        var arch = loc.arch;
        int row = loc.row;
        ulong newSig = arch.Signature | Bit<T>();
        // Equal signatures mean T is already present: overwrite in place, no move.
        if (newSig != arch.Signature)
        {
            MoveEntity(entity, newSig);
            // Re-read the location, since MoveEntity changed the archetype and row.
            var l = _location[entity];
            arch = l.arch;
            row = l.row;
        }
        var col = (Column<T>)arch.Columns[id];
        col.Ref(row) = value;
        // Stamped with the current tick, so QueryChanged with any earlier ack sees this write.
        col.Stamp(row, _tick);
    }

    /// <summary>
    /// Re-stamps the component as changed without moving it — for callers that mutate a ref
    /// handed out by <see cref="Get{T}"/> or a query. <c>Add&lt;T&gt;</c> on an existing
    /// component already stamps; this is the write path that <i>didn't</i> go through it.
    /// </summary>
    public void MarkChanged<T>(int entity) where T : struct
    {
        var (arch, row) = _location[entity];
        ((Column<T>)arch.Columns[ComponentTypeId<T>.Id]).Stamp(row, _tick);
    }

    /// <summary>Removes a component (no-op if absent). Moves the entity to a smaller archetype.</summary>
    public void Remove<T>(int entity) where T : struct
    {
        var arch = _location[entity].arch;
        ulong newSig = arch.Signature & ~Bit<T>();
        // MoveEntity copies only columns the destination has, so T's value is discarded.
        if (newSig != arch.Signature) MoveEntity(entity, newSig);   // (absent columns are simply not copied)
    }

    /// <summary>Ref access to the entity's component. Invalid after a structural change.</summary>
    public ref T Get<T>(int entity) where T : struct
    {
        var (arch, row) = _location[entity];
        return ref ((Column<T>)arch.Columns[ComponentTypeId<T>.Id]).Ref(row);
    }

    /// <summary>Iterates every entity with <typeparamref name="T"/>, handing the callback its ref.</summary>
    public void Query<T>(QueryAction<T> action) where T : struct
    {
        var list = Matching(Bit<T>());
        for (int i = 0; i < list.Count; i++)
        {
            var arch = list[i];
            // Cached plans include empty archetypes, which have no rows to visit.
            if (arch.Count == 0) continue;
            var col = (Column<T>)arch.Columns[ComponentTypeId<T>.Id];
            // Structural changes inside action swap rows mid-loop, so entities can be skipped or
            // visited twice.
            for (int r = 0; r < arch.Count; r++) action(arch.Entities[r], ref col.Ref(r));
        }
    }

    /// <summary>
    /// Change-detection query: visits only entities whose <typeparamref name="T"/> was added or
    /// written since <paramref name="sinceTick"/> (exclusive) — typically got from an earlier
    /// <see cref="NextTick"/>. Capture the current tick <i>before</i> processing so the handles
    /// returned always cover the next batch of writes.
    /// </summary>
    public void QueryChanged<T>(ulong sinceTick, QueryAction<T> action) where T : struct
    {
        var list = Matching(Bit<T>());
        for (int i = 0; i < list.Count; i++)
        {
            var arch = list[i];
            if (arch.Count == 0) continue;
            var col = (Column<T>)arch.Columns[ComponentTypeId<T>.Id];
            // Strictly greater: with sinceTick 5, rows stamped 6 or later are visited and rows
            // stamped 5 are not.
            for (int r = 0; r < arch.Count; r++)
                if (col.TickAt(r) > sinceTick) action(arch.Entities[r], ref col.Ref(r));
        }
    }

    /// <summary>How many entities have a <typeparamref name="T"/> that changed since the tick.</summary>
    public int ChangedCount<T>(ulong sinceTick) where T : struct
    {
        int n = 0;
        // Counts through QueryChanged so the same strict comparison applies.
        QueryChanged<T>(sinceTick, (int _, ref T _) => n++);
        return n;
    }

    /// <summary>Two-component iteration over archetypes that have both <typeparamref name="T1"/> and <typeparamref name="T2"/>.</summary>
    public void Query<T1, T2>(QueryAction<T1, T2> action) where T1 : struct where T2 : struct
    {
        var list = Matching(Bit<T1>() | Bit<T2>());
        for (int i = 0; i < list.Count; i++)
        {
            var arch = list[i];
            if (arch.Count == 0) continue;
            var c1 = (Column<T1>)arch.Columns[ComponentTypeId<T1>.Id];
            var c2 = (Column<T2>)arch.Columns[ComponentTypeId<T2>.Id];
            for (int r = 0; r < arch.Count; r++) action(arch.Entities[r], ref c1.Ref(r), ref c2.Ref(r));
        }
    }

    public void Destroy(int entity)
    {
        // Unknown or already destroyed ids are a no-op.
        if (!_location.TryGetValue(entity, out var loc)) return;
        RemoveRow(loc.arch, loc.row, entity);
        _location.Remove(entity);
    }

    private static ulong Bit<T>() where T : struct => 1UL << ComponentTypeId<T>.Id;

    /// <summary>Copies all of an entity's components into its target archetype and removes it from the source.</summary>
    private void MoveEntity(int entity, ulong newSig)
    {
        var (old, oldRow) = _location[entity];
        // Creating a new archetype here clears the query cache.
        var dest = GetOrCreate(newSig);
        // The entity will be appended below, so its row is the current count.
        int newRow = dest.Entities.Count;

        // Columns present in the source are copied; a newly added component gets a default row
        // that Add then overwrites.
        foreach (var (id, column) in dest.Columns)
        {
            if (old.Columns.TryGetValue(id, out var src)) src.CopyRowTo(oldRow, column);
            else column.AppendDefault();
        }
        // Appended after the columns so Entities and every column stay the same length.
        dest.Entities.Add(entity);

        // Removed only after copying, since the swap overwrites oldRow with the last row's data.
        RemoveRow(old, oldRow, entity);
        // Set after RemoveRow, which only rewrites the location of a different, moved entity.
        _location[entity] = (dest, newRow);
    }

    private Archetype GetOrCreate(ulong signature)
    {
        if (_archetypes.TryGetValue(signature, out var existing)) return existing;
        var a = new Archetype(signature);
        // Every set bit has a prototype: Add registers before moving, and Remove only clears bits.
        for (int id = 0; id < 64; id++)
            if ((signature & (1UL << id)) != 0) a.Columns[id] = _columnPrototypes[id].NewEmpty();
        _archetypes[signature] = a;
        // A new archetype may match any cached mask, so the whole cache is dropped.
        _queryCache.Clear();   // the match-set just grew; the next query re-plans
        return a;
    }

    /// <summary>Swap-remove row from an archetype; fixes the moved entity's stored location.</summary>
    private void RemoveRow(Archetype a, int row, int removedEntity)
    {
        // Precondition: the archetype has at least one row. Entities [7,9,4] minus row 0 become
        // [4,9], and entity 4 moves to row 0.
        int lastRow = a.Entities.Count - 1;
        int lastEntity = a.Entities[lastRow];
        foreach (var col in a.Columns.Values) col.SwapRemove(row);
        a.Entities[row] = lastEntity;
        a.Entities.RemoveAt(lastRow);
        // When the removed row was last, lastEntity is the removed one and keeps no location.
        if (lastEntity != removedEntity) _location[lastEntity] = (a, row);
    }
}
