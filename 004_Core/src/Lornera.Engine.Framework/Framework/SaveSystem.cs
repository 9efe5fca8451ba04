/*
 * Saves and restores entity graphs as one binary document in a platform save store. Writing
 * collects every entity with registered savable components, plus its ancestors, and snapshots
 * their structure before any component codec runs. Reading parses and checks the whole document
 * into immutable records before the world is touched. Apply then reconciles the records into the
 * world inside a BeginSaveApplication/EndSaveApplication bracket. If a step fails, snapshots taken
 * beforehand are used to roll the world back before the error is rethrown. Version 1 documents
 * carry only ids, names and components; version 2 adds parent, enabled flag, sibling index and
 * local transform.
 */
using System.Numerics;
using Lornera.Engine.Net.Serialization;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>Entity-graph save / load through a platform save store.
/// Components are serialized via the <see cref="SaveComponentRegistry"/> (tag → ctor + codec),
/// and the whole world uses the net Writer/Reader binary format.</summary>
public sealed class SaveSystem
{
    // ---------------------------------------------------------------
    // Format constants and resource limits.
    // ---------------------------------------------------------------
    public const int FormatVersion = 2;
    /// <summary>
    /// Parse accepts any version from this value through FormatVersion, but SerializeCore writes
    /// only FormatVersion, so version 1 documents can be loaded and never produced.
    /// </summary>
    public const int OldestReadableFormatVersion = 1;

    /// <summary>Maximum independent entity records in one world-backed save document.</summary>
    public const int MaxEntities = 262_144;

    /// <summary>Maximum independent component records in one world-backed save document.</summary>
    public const int MaxComponents = 1_048_576;

    /// <summary>Maximum components on a single entity. This keeps malformed input from forcing
    /// large per-entity allocations before the reader validates the remaining payload.</summary>
    public const int MaxComponentsPerEntity = 1_024;

    /// <summary>Maximum live ancestor entities observed for one saved entity, including itself.
    /// The parser also rejects cycles, so this is defensive structural validation.</summary>
    public const int MaxHierarchyDepth = 128;

    /// <summary>Maximum complete binary save document.</summary>
    public const int MaxBlobBytes = 64 * 1024 * 1024;

    /// <summary>Maximum serialized bytes for one component payload.</summary>
    public const int MaxComponentPayloadBytes = 1024 * 1024;

    /// <summary>
    /// Destination for Save and source for Load, addressed by the keys that KeyFor builds.
    /// </summary>
    private readonly ISaveStore _store;
    /// <summary>
    /// Maps a component's runtime type to its tag for writing and matching, and a tag to a fresh
    /// instance when loading; types with no tag are never written.
    /// </summary>
    private readonly SaveComponentRegistry _registry;
    /// <summary>
    /// A null store throws at once; a null registry falls back to the default registry.
    /// </summary>
    public SaveSystem(ISaveStore store, SaveComponentRegistry? registry = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _registry = registry ?? SaveComponentRegistry.CreateDefault();
    }

    /// <summary>Canonical store key for a save slot.</summary>
    public static string KeyFor(SaveScope scope, string slot = "default")
    {
        // An enum value cast from a number above SaveScope.Machine throws here instead of
        // producing a key.
        ValidateScope(scope);
        ArgumentNullException.ThrowIfNull(slot);
        // The slot string is appended verbatim, so SaveScope.Machine with the default slot gives
        // "save/machine/default".
        return "save/" + scope.ToString().ToLowerInvariant() + "/" + slot;
    }

    /// <summary>
    /// Serialize runs to completion before the store write, so a failure while building the bytes
    /// leaves the stored slot as it was; utcTicks defaults to 0 and is stored exactly as passed.
    /// </summary>
    public void Save(World world, SaveScope scope, string slot = "default",
                     string name = "", long utcTicks = 0)
        => _store.Write(KeyFor(scope, slot),
                        Serialize(world, new SaveMetadata(FormatVersion, scope, utcTicks, name)));

    /// <summary>
    /// Returns false only when the store has no data for the key; a malformed blob throws from
    /// Parse and a failed application throws after rollback.
    /// </summary>
    public bool Load(World world, SaveScope scope, string slot = "default")
    {
        ArgumentNullException.ThrowIfNull(world);
        if (!_store.TryRead(KeyFor(scope, slot), out var data))
        {
            return false;
        }

        // The key's scope is passed as the expected scope, so a blob whose header names a
        // different scope is rejected before any world change.
        var parsed = Parse(data, scope);
        // Parsing is finished before Apply starts, so every format error surfaces while the world
        // is still untouched.
        Apply(world, parsed);
        return true;
    }

    /// <summary>
    /// Public entry that returns the bytes without touching the store; the world is held in
    /// save-application mode for the whole capture.
    /// </summary>
    public byte[] Serialize(World world, SaveMetadata meta)
    {
        ArgumentNullException.ThrowIfNull(world);
        world.BeginSaveApplication();
        // Stays false if SerializeCore throws, so EndSaveApplication is told whether the bracket
        // finished normally.
        var succeeded = false;
        try
        {
            var bytes = SerializeCore(world, meta);
            succeeded = true;
            return bytes;
        }
        finally
        {
            // Runs on success and on exception alike, so the world never stays in save-application
            // mode.
            world.EndSaveApplication(succeeded);
        }
    }

    private byte[] SerializeCore(World world, SaveMetadata meta)
    {
        // Only the current version can be written, so metadata built with an older version number
        // is refused.
        if (meta.Version != FormatVersion)
        {
            throw new InvalidDataException(
                $"Save format version {meta.Version} is unsupported; expected {FormatVersion}.");
        }
        ValidateScope(meta.Scope);
        // Parse rejects a null name, so a document written with one could never be read back.
        if (meta.Name is null)
        {
            throw new InvalidDataException("Save metadata name cannot be null.");
        }

        // The header is written as int32 version, scope byte, int64 ticks and name string; Parse
        // reads the fields back in exactly this order.
        var writer = new Writer(MaxComponentsPerEntity, MaxBlobBytes);
        writer.WriteInt32(meta.Version);
        writer.WriteByte((byte)meta.Scope);
        writer.WriteInt64(meta.UtcTicks);
        writer.WriteString(meta.Name);

        var savableComponentsByEntity = new Dictionary<Entity, List<(Component Component, string Tag)>>();
        var entitiesToSave = new HashSet<Entity>();
        var serializedComponents = 0;
        // First pass: collect savable components per entity and the set of entities to write,
        // which includes every ancestor of an entity that has savable components.
        foreach (var entity in world.Entities)
        {
            List<(Component Component, string Tag)>? saved = null;
            // Allocated lazily so entities with no registered components cost no set.
            HashSet<string>? tags = null;
            foreach (var component in entity.Components)
            {
                // Components whose type has no registry tag are left out of the document.
                if (!_registry.TryGetTag(component.GetType(), out var tag))
                {
                    continue;
                }
                if (string.IsNullOrEmpty(tag))
                {
                    throw new InvalidDataException(
                        $"Savable component type '{component.GetType().FullName}' has an empty registry tag.");
                }
                tags ??= new HashSet<string>(StringComparer.Ordinal);
                // Duplicate tags are refused because loading matches existing components by tag
                // alone, and FindExisting returns only the first match.
                if (!tags.Add(tag))
                {
                    throw new InvalidDataException(
                        $"Entity {entity.Id:N} contains duplicate savable component tag '{tag}'.");
                }
                saved ??= new List<(Component Component, string Tag)>();
                saved.Add((component, tag));
            }
            // An entity with no savable components is skipped here, but it can still be written
            // later as an ancestor of a savable one.
            if (saved is null)
            {
                continue;
            }
            if (saved.Count > MaxComponentsPerEntity)
            {
                throw new InvalidDataException(
                    $"Entity {entity.Id:N} exceeds the {MaxComponentsPerEntity}-component save limit.");
            }
            // Written as a subtraction so the running total cannot overflow: with 1_048_570
            // already counted and 10 more, 1_048_570 > 1_048_566 throws.
            if (serializedComponents > MaxComponents - saved.Count)
            {
                throw new InvalidDataException(
                    $"Save exceeds the {MaxComponents}-component limit.");
            }
            serializedComponents += saved.Count;
            savableComponentsByEntity.Add(entity, saved);

            // Walks from the entity up through its parents and counts the entity itself, so a
            // chain of 128 entities passes and the 129th throws; ancestors shared by several
            // entities are walked again each time.
            var hierarchyDepth = 0;
            for (var cursor = entity; cursor is not null; cursor = cursor.Parent)
            {
                // Every ancestor must belong to the world being saved, or its id could not be
                // resolved on load.
                if (!ReferenceEquals(cursor.World, world))
                {
                    throw new InvalidDataException(
                        $"Savable entity {entity.Id:N} has an ancestor outside its owning world.");
                }
                if (++hierarchyDepth > MaxHierarchyDepth)
                {
                    throw new InvalidDataException(
                        $"Savable entity {entity.Id:N} exceeds the {MaxHierarchyDepth}-entity hierarchy-depth limit.");
                }
                // Each entity on the chain must have its transform node parent match its gameplay
                // parent (or the world root when it has none), since the document stores a single
                // parent id for both.
                ValidateParallelHierarchy(cursor, world);
                entitiesToSave.Add(cursor);
            }
        }
        // Checked once the union of savable entities and their ancestors is known.
        if (entitiesToSave.Count > MaxEntities)
        {
            throw new InvalidDataException($"Save exceeds the {MaxEntities}-entity limit.");
        }

        // Capture the complete entity document before writing the final count. A callback must
        // not create world objects while one save is being produced.
        var entityOrder = new List<EntitySaveSnapshot>(entitiesToSave.Count);
        // Second pass walks world.Entities again, so record order follows the world's enumeration
        // order and not the ancestor walk; Parse later sorts records by depth before applying
        // structure.
        foreach (var entity in world.Entities)
        {
            if (!entitiesToSave.Contains(entity))
            {
                continue;
            }
            // Entities present only as ancestors have no entry, so savableComponents stays null
            // and a zero count is written for them.
            savableComponentsByEntity.TryGetValue(
                entity,
                out List<(Component Component, string Tag)>? savableComponents);
            var parent = entity.Parent;
            // Every parent reached in the first pass was added to entitiesToSave, so this guards
            // the case where the hierarchy changed between the two passes.
            if (parent is not null && !entitiesToSave.Contains(parent))
            {
                throw new InvalidDataException(
                    $"Save entity {entity.Id:N} references a parent that is not present in the save.");
            }
            // -1 is the smallest accepted value; Parse enforces the same lower bound, so this
            // keeps written documents readable.
            if (entity.SiblingIndex < -1)
            {
                throw new InvalidDataException(
                    $"Save entity {entity.Id:N} has invalid sibling index {entity.SiblingIndex}.");
            }
            // Parse refuses non-finite floats, so a NaN or infinite transform would produce a
            // document that cannot be loaded.
            ValidateFiniteTransform(entity);
            entityOrder.Add(new EntitySaveSnapshot(
                entity,
                entity.Id,
                entity.Name,
                parent?.Id,
                entity.Enabled,
                entity.SiblingIndex,
                entity.Position,
                entity.Rotation,
                entity.Scale,
                savableComponents));
        }
        // A shortfall means some ancestor reached through Parent does not appear in world.Entities
        // and would be missing from the document.
        if (entityOrder.Count != entitiesToSave.Count)
        {
            throw new InvalidDataException(
                "The save hierarchy contains an entity outside the world's live entity list.");
        }

        // The count is written only after every snapshot exists, so it always equals the number of
        // records that follow.
        writer.WritePackedInt32(entityOrder.Count);
        // Reused staging buffer for each component payload.
        var componentPayload = new Writer(256, MaxComponentPayloadBytes);
        foreach (var (entity, id, name, parentId, enabled, siblingIndex,
                      position, rotation, scale, savableComponents) in entityOrder)
        {
            // Ids go out as 32 hex digits in "N" format, the only form Parse accepts; a root's
            // null parent id becomes a null string, which Parse reads back as no parent.
            writer.WriteString(id.ToString("N"));
            writer.WriteString(name);
            writer.WriteString(parentId?.ToString("N"));
            writer.WriteBool(enabled);
            writer.WriteInt32(siblingIndex);
            // Ten floats, in the order ReadFiniteVector3, ReadFiniteQuaternion and
            // ReadFiniteVector3 read them back.
            WriteTransform(writer, position, rotation, scale);

            var savableCount = savableComponents?.Count ?? 0;
            writer.WritePackedInt32(savableCount);
            // A zero count has already been written for ancestor-only entities, so nothing else
            // follows their record.
            if (savableComponents is null)
            {
                continue;
            }
            foreach (var (component, tag) in savableComponents)
            {
                writer.WriteString(tag);
                // Reset clears the shared staging writer so one component's bytes never leak into
                // the next payload.
                componentPayload.Reset();
                // The codec writes into the staging buffer and not the document, so its size can
                // be checked before anything is copied in.
                entity.DispatchSaveSerialize(component, componentPayload);
                if (componentPayload.Length > MaxComponentPayloadBytes)
                {
                    throw new InvalidDataException(
                        $"Savable component tag '{tag}' on entity {id:N} exceeds the " +
                        $"{MaxComponentPayloadBytes}-byte payload limit.");
                }
                // This yields a preflight for the complete document, including the byte
                // array length prefix itself, before the fallible platform write is attempted.
                if (writer.Length > MaxBlobBytes - componentPayload.Length - 5)
                {
                    throw new InvalidDataException(
                        $"Save exceeds the {MaxBlobBytes}-byte document limit.");
                }
                // The same cap is passed to WriteBytes that Parse uses for ReadBytes, so every
                // written payload fits what the reader accepts.
                writer.WriteBytes(componentPayload.ToArray(), MaxComponentPayloadBytes);
            }
        }
        // Covers the entity records written after the last component check, such as trailing
        // ancestor-only records.
        if (writer.Length > MaxBlobBytes)
        {
            throw new InvalidDataException($"Save exceeds the {MaxBlobBytes}-byte document limit.");
        }
        return writer.ToArray();
    }

    /// <summary>Deserialize <paramref name="data"/>, reconcile it into <paramref name="world"/>
    /// (create missing entities with saved guids, reattach components, apply codecs) and return the metadata.</summary>
    public SaveMetadata Deserialize(World world, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(data);
        // No expected scope is passed, so a blob of any valid scope is accepted and its own scope
        // is returned in the metadata.
        var parsed = Parse(data);
        Apply(world, parsed);
        return parsed.Metadata;
    }

    private void Apply(World world, ParsedSave parsed)
    {
        // The same bracket as Serialize; EndSaveApplication receives false when ApplyCore,
        // including its rollback, ends in an exception.
        world.BeginSaveApplication();
        var succeeded = false;
        try
        {
            ApplyCore(world, parsed);
            succeeded = true;
        }
        finally
        {
            world.EndSaveApplication(succeeded);
        }
    }

    private void ApplyCore(World world, ParsedSave parsed)
    {
        // Serialized state of every savable component already on a matched entity, captured before
        // any change; it drives both the identity check during application and component rollback.
        var preApplyComponents = CaptureExistingComponentSnapshots(world, parsed);
        // Keys cannot clash: Parse rejects duplicate entity ids and the capture rejects duplicate
        // tags per entity, so Add never meets an existing key.
        var preApplyByTarget = new Dictionary<(Guid EntityId, string Tag), ExistingComponentSnapshot>(
            preApplyComponents.Count);
        for (var i = 0; i < preApplyComponents.Count; i++)
        {
            var snapshot = preApplyComponents[i];
            preApplyByTarget.Add((snapshot.Entity.Id, snapshot.Tag), snapshot);
        }

        // Maps each document id to the world entity it resolves to, whether found or newly
        // created.
        var targets = new Dictionary<Guid, Entity>(parsed.Entities.Length);
        var addedEntities = new List<Entity>();
        var targetSnapshots = new List<TargetSnapshot>();
        var addedComponents = new List<(Entity Entity, Component Component)>();
        // The rollback orders start empty so that a failure before they are built makes the
        // matching rollback loops do nothing.
        var gameplayOrder = Array.Empty<int>();
        var graphOrder = Array.Empty<int>();
        var gameplaySlotOrder = Array.Empty<int>();
        var graphSlotOrder = Array.Empty<int>();
        var nameSlotOrder = Array.Empty<int>();
        try
        {
            // Resolves every record first; existing entities get a TargetSnapshot before any of
            // their state changes.
            foreach (var entityRecord in parsed.Entities)
            {
                var existing = world.Find(entityRecord.Id);
                Entity entity;
                if (existing is null)
                {
                    entity = CreateWithId(world, entityRecord.Name, entityRecord.Id);
                    // Version 2 entities are created disabled and enabled only at the end; version
                    // 1 entities keep whatever state CreateEntity gives them.
                    if (parsed.Metadata.Version >= 2)
                    {
                        entity.Enabled = false;
                    }
                    addedEntities.Add(entity);
                }
                else
                {
                    entity = existing;
                    // Records name, parents, enabled flag, transform and the three sibling and
                    // lookup slots so that rollback can restore each one.
                    targetSnapshots.Add(new TargetSnapshot(
                        entity,
                        entity.Name,
                        entity.Parent,
                        entity.Enabled,
                        entity.SiblingIndex,
                        entity.Position,
                        entity.Rotation,
                        entity.Scale,
                        entity.GetSaveGameplaySiblingSlot(),
                        entity.Node.Parent,
                        entity.GetSaveGraphSiblingSlot(),
                        world.GetSaveNameLookupSlot(entity)));
                }
                targets.Add(entityRecord.Id, entity);
            }

            // Built from the pre-apply snapshots before any structural change, so rollback replays
            // the original hierarchy and not the partly applied one.
            gameplayOrder = BuildParentRollbackOrder(targetSnapshots, graphHierarchy: false);
            graphOrder = BuildParentRollbackOrder(targetSnapshots, graphHierarchy: true);
            gameplaySlotOrder = BuildSlotRollbackOrder(targetSnapshots, RollbackSlot.Gameplay);
            graphSlotOrder = BuildSlotRollbackOrder(targetSnapshots, RollbackSlot.Graph);
            nameSlotOrder = BuildSlotRollbackOrder(targetSnapshots, RollbackSlot.Name);

            // Only version 2 documents carry structure; version 1 loads go straight to component
            // reconciliation.
            if (parsed.Metadata.Version >= 2)
            {
                // Build the complete gameplay and transform graphs while every reconstructed document is
                // callback-quiet and disabled. Serialized local transforms are assigned before reparenting,
                // so callbacks cannot observe a half-built world transform hierarchy.
                for (var i = 0; i < parsed.StructuralOrder.Length; i++)
                {
                    targets[parsed.Entities[parsed.StructuralOrder[i]].Id].Enabled = false;
                }
                foreach (var record in parsed.Entities)
                {
                    // Names are set for every record, in document order.
                    targets[record.Id].Name = record.Name;
                }
                for (var i = 0; i < parsed.StructuralOrder.Length; i++)
                {
                    var record = parsed.Entities[parsed.StructuralOrder[i]];
                    var entity = targets[record.Id];
                    // Local transforms and sibling indices are set before any reparenting,
                    // matching the order described in the comment above.
                    entity.Node.SetLocal(record.Position, record.Rotation, record.Scale);
                    entity.SiblingIndex = record.SiblingIndex;
                }
                for (var i = 0; i < parsed.StructuralOrder.Length; i++)
                {
                    var record = parsed.Entities[parsed.StructuralOrder[i]];
                    var entity = targets[record.Id];
                    // ValidateHierarchy has already proven that every parent id names a record in
                    // the document, so the lookup cannot miss.
                    var parent = record.ParentId is Guid parentId ? targets[parentId] : null;
                    var graphParentMatches = parent is null
                        ? ReferenceEquals(entity.Node.Parent, world.Root)
                        : ReferenceEquals(entity.Node.Parent, parent.Node);
                    // SetParent is called only when either the gameplay parent or the transform
                    // parent differs; parents come first in StructuralOrder, so a parent is placed
                    // before its children attach.
                    if (!ReferenceEquals(entity.Parent, parent) || !graphParentMatches)
                    {
                        entity.SetParent(parent);
                    }
                }
            }

            // Component phase: each saved tag is applied to the component already carrying that
            // tag, or to a new one built from the registry.
            foreach (var record in parsed.Entities)
            {
                var entity = targets[record.Id];
                foreach (var pair in record.Components)
                {
                    var tag = pair.Tag;
                    Component? c = FindExisting(entity, tag);
                    if (c is null)
                    {
                        // Create through the factory and reattach via explicit save-application authority.
                        var created = _registry.Create(tag);
                        // When the registry cannot build the tag, the saved component is skipped
                        // without error and its payload is never read.
                        if (created is not null)
                        {
                            var codecReader = new Reader(pair.Payload);
                            c = entity.AddFromSave(created, codecReader);
                            // Recorded so that ValidateAppliedTargets can check it stays attached
                            // and rollback can remove it.
                            addedComponents.Add((entity, c));
                        }
                    }
                    else
                    {
                        // Snapshot prevalidation proves every target is the very component captured above.
                        if (!preApplyByTarget.TryGetValue(
                                (record.Id, tag),
                                out var snapshot) ||
                            !ReferenceEquals(snapshot.Component, c))
                        {
                            throw new InvalidOperationException(
                                $"Savable component tag '{tag}' on entity {record.Id:N} " +
                                "changed after save-application preflight.");
                        }
                        var codecReader = new Reader(pair.Payload);
                        entity.DispatchSaveDeserialize(c, codecReader);
                        // The codec must consume the payload exactly; leftover bytes mean the
                        // payload did not match what the codec expects.
                        if (codecReader.Remaining != 0)
                        {
                            throw new InvalidDataException(
                                $"Savable component tag '{tag}' on entity {record.Id:N} " +
                                $"left {codecReader.Remaining} trailing payload byte(s).");
                        }
                    }
                }
            }

            // First check, with every version 2 target still required to be disabled, so a
            // callback that enabled an entity early is caught.
            ValidateAppliedTargets(
                world,
                parsed,
                targets,
                preApplyComponents,
                addedComponents,
                finalEnabledState: false);
            // Version 1 loads reassert names after the codecs and leave enabled states untouched;
            // version 2 loads enable records in structural order, parents first.
            if (parsed.Metadata.Version < FormatVersion)
            {
                foreach (var record in parsed.Entities)
                {
                    targets[record.Id].Name = record.Name;
                }
            }
            else
            {
                for (var i = 0; i < parsed.StructuralOrder.Length; i++)
                {
                    var record = parsed.Entities[parsed.StructuralOrder[i]];
                    targets[record.Id].Enabled = record.Enabled;
                }
            }
            // Final check, now expecting each record's saved enabled flag, and confirming the
            // enable step left structure and attachments as the document describes.
            ValidateAppliedTargets(
                world,
                parsed,
                targets,
                preApplyComponents,
                addedComponents,
                finalEnabledState: true);
        }
        catch (Exception failure)
        {
            // Every rollback step runs through Attempt, so one failing step is recorded and the
            // rest still run.
            world.BeginSaveApplicationRollback();
            List<Exception>? rollbackFailures = null;
            void Attempt(Action action)
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    (rollbackFailures ??= new List<Exception>()).Add(exception);
                }
            }

            // Re-disable all existing targets and newly-added entities, including previously enabled
            // targets whose enabled bit was not updated because a codec or callback failed midway
            // through reconciliation.
            if (parsed.Metadata.Version >= FormatVersion)
            {
                // Reverse structural order disables the deepest entities first, the mirror of the
                // forward enable.
                for (var i = parsed.StructuralOrder.Length - 1; i >= 0; i--)
                {
                    var id = parsed.Entities[parsed.StructuralOrder[i]].Id;
                    if (targets.TryGetValue(id, out var target))
                    {
                        Attempt(() => target.Enabled = false);
                    }
                }
            }
            // Restore names, local transforms and sibling indices of existing targets in reverse order.
            for (var i = targetSnapshots.Count - 1; i >= 0; i--)
            {
                var snapshot = targetSnapshots[i];
                Attempt(() => snapshot.Entity.Name = snapshot.Name);
                Attempt(() => snapshot.Entity.Node.SetLocal(
                    snapshot.Position,
                    snapshot.Rotation,
                    snapshot.Scale));
                Attempt(() => snapshot.Entity.SiblingIndex = snapshot.SiblingIndex);
            }
            // Gameplay parents are restored shallowest first, by depth in the pre-apply hierarchy
            // of the targets, so a parent is back in place before its children reattach.
            for (var i = 0; i < gameplayOrder.Length; i++)
            {
                var snapshot = targetSnapshots[gameplayOrder[i]];
                Attempt(() => snapshot.Entity.RestoreSaveGameplayParent(snapshot.Parent));
            }
            // The transform-node parents are restored separately, in their own depth order,
            // because the two hierarchies are tracked independently.
            for (var i = 0; i < graphOrder.Length; i++)
            {
                var snapshot = targetSnapshots[graphOrder[i]];
                Attempt(() => snapshot.Entity.RestoreSaveGraphParent(snapshot.GraphParent));
            }
            // Sibling and name-lookup slots are restored in ascending slot value, with ties broken
            // by snapshot index, after all parents are back.
            for (var i = 0; i < gameplaySlotOrder.Length; i++)
            {
                var snapshot = targetSnapshots[gameplaySlotOrder[i]];
                Attempt(() => snapshot.Entity.RestoreSaveGameplaySiblingSlot(
                    snapshot.Parent, snapshot.GameplaySiblingSlot));
            }
            for (var i = 0; i < graphSlotOrder.Length; i++)
            {
                var snapshot = targetSnapshots[graphSlotOrder[i]];
                Attempt(() => snapshot.Entity.RestoreSaveGraphSiblingSlot(
                    snapshot.GraphParent, snapshot.GraphSiblingSlot));
            }
            for (var i = 0; i < nameSlotOrder.Length; i++)
            {
                var snapshot = targetSnapshots[nameSlotOrder[i]];
                Attempt(() => world.RestoreSaveNameLookupSlot(
                    snapshot.Entity, snapshot.NameLookupSlot));
            }

            // Remove only callback-added attachments that are still attached, in reverse creation order.
            // Existing component objects are treated as opaque and are not destructively removed.
            var rollbackAdded = new HashSet<Entity>(addedEntities);
            // Components on newly created entities are skipped because those entities are removed
            // whole below; components already detached are skipped too.
            for (var i = addedComponents.Count - 1; i >= 0; i--)
            {
                var (entity, component) = addedComponents[i];
                if (rollbackAdded.Contains(entity) || !entity.HasAttachedComponent(component))
                {
                    continue;
                }
                Attempt(() => entity.Remove(component));
            }
            // Created entities are removed in reverse creation order, and only when the world
            // still maps their id to that same object.
            for (var i = addedEntities.Count - 1; i >= 0; i--)
            {
                var created = addedEntities[i];
                if (ReferenceEquals(world.Find(created.Id), created))
                {
                    Attempt(() => world.RemoveImmediate(created));
                }
            }
            // Original enabled states come back only after structure is restored, so nothing is
            // enabled in a half-restored hierarchy.
            if (parsed.Metadata.Version >= FormatVersion)
            {
                for (var i = 0; i < targetSnapshots.Count; i++)
                {
                    var snapshot = targetSnapshots[i];
                    Attempt(() => snapshot.Entity.Enabled = snapshot.Enabled);
                }
            }
            // Existing components get their pre-apply serialized state back through the rollback
            // codec path, only while they are still attached.
            for (var i = preApplyComponents.Count - 1; i >= 0; i--)
            {
                var snapshot = preApplyComponents[i];
                if (!snapshot.Entity.HasAttachedComponent(snapshot.Component))
                {
                    continue;
                }
                Attempt(() =>
                {
                    var reader = new Reader(snapshot.Payload);
                    snapshot.Entity.DispatchSaveRollbackDeserialize(snapshot.Component, reader);
                    if (reader.Remaining != 0)
                    {
                        throw new InvalidDataException(
                            $"Rollback state for component tag '{snapshot.Tag}' on entity " +
                            $"{snapshot.Entity.Id:N} left {reader.Remaining} trailing byte(s).");
                    }
                });
            }

            // The original failure is put first in the aggregate; in this case
            // CompleteSaveApplicationRollback is not called.
            if (rollbackFailures is not null && rollbackFailures.Count > 0)
            {
                rollbackFailures.Insert(0, failure);
                throw new AggregateException(
                    "Save application and rollback both failed.",
                    rollbackFailures);
            }
            world.CompleteSaveApplicationRollback();
            // A clean rollback rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    /// <summary>
    /// Validates the entire document into ParsedSave records with no world access; every format
    /// error becomes InvalidDataException.
    /// </summary>
    private static ParsedSave Parse(byte[] data, SaveScope? expectedScope = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Checked before a reader is created, so an oversized blob is rejected without being read.
        if (data.Length > MaxBlobBytes)
        {
            throw new InvalidDataException(
                $"Save blob length {data.Length} exceeds the {MaxBlobBytes}-byte document limit.");
        }
        // A truncated blob makes the reader throw EndOfStreamException, which the catch below
        // converts to InvalidDataException.
        try
        {
            var reader = new Reader(data);
            var version = reader.ReadInt32();
            if (version is < OldestReadableFormatVersion or > FormatVersion)
            {
                throw new InvalidDataException(
                    $"Save format version {version} is unsupported; readable versions are " +
                    $"{OldestReadableFormatVersion} through {FormatVersion}.");
            }
            var scopeValue = reader.ReadByte();
            // Only scope values from zero through SaveScope.Machine are accepted.
            if (scopeValue > (byte)SaveScope.Machine)
            {
                throw new InvalidDataException($"Save contains unknown scope value {scopeValue}.");
            }
            var scope = (SaveScope)scopeValue;
            // Only Load passes an expected scope; Deserialize accepts whichever scope the header
            // names.
            if (expectedScope is SaveScope requestedScope && scope != requestedScope)
            {
                throw new InvalidDataException(
                    $"Save scope '{scope}' does not match requested scope '{requestedScope}'.");
            }
            var utcTicks = reader.ReadInt64();
            var saveName = reader.ReadString();
            if (saveName is null)
            {
                throw new InvalidDataException("Save metadata name cannot be null.");
            }
            var metadata = new SaveMetadata(version, scope, utcTicks, saveName);

            // The packed count is range-checked before it is used to size any array.
            var entityCount = ReadBoundedCount(reader, MaxEntities, "entity");
            // The smallest v1 entity is a 32-character id, an empty name and a zero component count;
            // v2 adds a null parent, the enabled byte, the sibling index and ten transform floats.
            // Any larger array is impossible after this gate.
            var minimumEntityBytes = version >= FormatVersion ? 81 : 35;
            // Division avoids overflow: a version 2 document with 50_000 bytes left allows 50_000
            // / 81 = 617 entities, so a claimed count of 1000 throws.
            if (entityCount > reader.Remaining / minimumEntityBytes)
            {
                throw new InvalidDataException("Save entity count exceeds the minimum representation possible in the remaining payload.");
            }

            var entities = new ParsedEntity[entityCount];
            var seen = new HashSet<Guid>();
            var serializedComponents = 0;
            for (var entityIndex = 0; entityIndex < entityCount; entityIndex++)
            {
                var idText = reader.ReadString();
                // The id must be exactly 32 hex digits and not the all-zero guid.
                if (idText is null || !Guid.TryParseExact(idText, "N", out var id) || id == Guid.Empty)
                {
                    throw new InvalidDataException($"Save entity {entityIndex} has an invalid stable id.");
                }
                // Duplicate ids would make two records resolve to the same entity and break the
                // keyed lookups in ApplyCore.
                if (!seen.Add(id))
                {
                    throw new InvalidDataException($"Save contains duplicate entity id {id:N}.");
                }
                var name = reader.ReadString();
                if (name is null)
                {
                    throw new InvalidDataException($"Save entity {id:N} has a null name.");
                }
                // Version 1 defaults; ApplyCore skips the structural phase for version 1, so these
                // values are never written into the world.
                Guid? parentId = null;
                var enabled = true;
                var siblingIndex = -1;
                var position = Vector3.Zero;
                var rotation = Quaternion.Identity;
                var scale = Vector3.One;
                if (version >= FormatVersion)
                {
                    var parentText = reader.ReadString();
                    if (parentText is not null)
                    {
                        if (!Guid.TryParseExact(parentText, "N", out var parsedParent) || parsedParent == Guid.Empty)
                        {
                            throw new InvalidDataException($"Save entity {id:N} has an invalid parent id.");
                        }
                        // A self-parent is caught here, while longer cycles are caught in
                        // ValidateHierarchy.
                        if (parsedParent == id)
                        {
                            throw new InvalidDataException($"Save entity {id:N} cannot parent itself.");
                        }
                        parentId = parsedParent;
                    }
                    var enabledValue = reader.ReadByte();
                    // The enabled byte must be exactly 0 or 1.
                    if (enabledValue > 1)
                    {
                        throw new InvalidDataException($"Save entity {id:N} has an invalid enabled value {enabledValue}.");
                    }
                    enabled = enabledValue != 0;
                    siblingIndex = reader.ReadInt32();
                    if (siblingIndex < -1)
                    {
                        throw new InvalidDataException($"Save entity {id:N} has invalid sibling index {siblingIndex}.");
                    }
                    position = ReadFiniteVector3(reader, id, "position");
                    rotation = ReadFiniteQuaternion(reader, id);
                    scale = ReadFiniteVector3(reader, id, "scale");
                }
                var componentCount = ReadBoundedCount(
                    reader,
                    MaxComponentsPerEntity,
                    "component");
                // Same overflow-safe form as SerializeCore, applied to the running total across
                // all entities.
                if (serializedComponents > MaxComponents - componentCount)
                {
                    throw new InvalidDataException(
                        $"Save exceeds the {MaxComponents}-component limit.");
                }
                serializedComponents += componentCount;
                // Every component requires a packed tag length and byte-array length prefix; this
                // prevents the count above from becoming an unbounded array allocation.
                if (componentCount > reader.Remaining / 3)
                {
                    throw new InvalidDataException(
                        $"Save entity {id:N} component count exceeds the remaining payload.");
                }
                var components = new ParsedComponent[componentCount];
                var componentTags = new HashSet<string>(StringComparer.Ordinal);
                for (var componentIndex = 0; componentIndex < componentCount; componentIndex++)
                {
                    var tag = reader.ReadString();
                    if (string.IsNullOrEmpty(tag))
                    {
                        throw new InvalidDataException(
                            $"Save entity {id:N} has an empty component tag.");
                    }
                    // Tags must be unique per entity because ApplyCore matches existing components
                    // by tag.
                    if (!componentTags.Add(tag))
                    {
                        throw new InvalidDataException(
                            $"Save entity {id:N} contains duplicate component tag '{tag}'.");
                    }
                    // Each payload is capped at MaxComponentPayloadBytes, the same limit
                    // SerializeCore applies when writing.
                    var payload = reader.ReadBytes(MaxComponentPayloadBytes);
                    if (payload is null)
                    {
                        throw new InvalidDataException(
                            $"Save component tag '{tag}' on entity {id:N} has a null payload.");
                    }
                    components[componentIndex] = new ParsedComponent(tag, payload);
                }
                entities[entityIndex] = new ParsedEntity(
                    id,
                    name,
                    parentId,
                    enabled,
                    siblingIndex,
                    position,
                    rotation,
                    scale,
                    components);
            }
            // After the last record the reader must be exactly at the end of the blob.
            if (reader.Remaining != 0)
            {
                throw new InvalidDataException($"Save blob has {reader.Remaining} trailing byte(s).");
            }
            // Version 1 documents get an empty structural order, so every loop over
            // StructuralOrder in ApplyCore does nothing for them.
            var structuralOrder = version >= FormatVersion
                ? ValidateHierarchy(entities)
                : Array.Empty<int>();
            return new ParsedSave(metadata, entities, structuralOrder);
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("Save blob is truncated.", exception);
        }
    }

    /// <summary>
    /// Reads a packed count and rejects negatives and values above the maximum; bounds are
    /// inclusive, so [0, 1024] allows 1024.
    /// </summary>
    private static int ReadBoundedCount(Reader reader, int maximum, string description)
    {
        var count = reader.ReadPackedInt32();
        if (count < 0 || count > maximum)
        {
            throw new InvalidDataException(
                $"Save {description} count {count} is outside the supported range [0, {maximum}].");
        }
        return count;
    }

    private static void ValidateScope(SaveScope scope)
    {
        // Every value up to SaveScope.Machine is accepted, so the check relies on Machine being
        // the highest scope value.
        if ((byte)scope > (byte)SaveScope.Machine)
        {
            throw new InvalidDataException($"Save contains unknown scope value {(byte)scope}.");
        }
    }

    /// <summary>
    /// Everything written for one entity, fixed in the second pass before any serialize callback
    /// runs; the write loop deconstructs it in declaration order.
    /// </summary>
    private readonly record struct EntitySaveSnapshot(
        Entity Entity,
        Guid Id,
        string Name,
        Guid? ParentId,
        bool Enabled,
        int SiblingIndex,
        Vector3 Position,
        Quaternion Rotation,
        Vector3 Scale,
        List<(Component Component, string Tag)>? Components);

    /// <summary>
    /// Pre-apply state of an existing target: both parents and the three slot values let rollback
    /// restore its position in each hierarchy and in the name lookup.
    /// </summary>
    private readonly record struct TargetSnapshot(
        Entity Entity,
        string Name,
        Entity? Parent,
        bool Enabled,
        int SiblingIndex,
        Vector3 Position,
        Quaternion Rotation,
        Vector3 Scale,
        int GameplaySiblingSlot,
        GraphNode? GraphParent,
        int GraphSiblingSlot,
        int NameLookupSlot);

    /// <summary>
    /// Pre-apply serialized state of an existing savable component, restored by
    /// DispatchSaveRollbackDeserialize.
    /// </summary>
    private readonly record struct ExistingComponentSnapshot(
        Entity Entity,
        Component Component,
        string Tag,
        byte[] Payload);

    /// <summary>
    /// Selects which slot BuildSlotRollbackOrder sorts by; any value other than Gameplay or Graph
    /// sorts by NameLookupSlot.
    /// </summary>
    private enum RollbackSlot : byte { Gameplay, Graph, Name }

    /// <summary>
    /// Writes position XYZ, rotation XYZW and scale XYZ, matching the read order in Parse.
    /// </summary>
    private static void WriteTransform(
        Writer writer,
        Vector3 position,
        Quaternion rotation,
        Vector3 scale)
    {
        writer.WriteSingle(position.X);
        writer.WriteSingle(position.Y);
        writer.WriteSingle(position.Z);
        writer.WriteSingle(rotation.X);
        writer.WriteSingle(rotation.Y);
        writer.WriteSingle(rotation.Z);
        writer.WriteSingle(rotation.W);
        writer.WriteSingle(scale.X);
        writer.WriteSingle(scale.Y);
        writer.WriteSingle(scale.Z);
    }

    private static void ValidateFiniteTransform(Entity entity)
    {
        // Uses the same finiteness test as the reader, so anything that passes here also passes on
        // load.
        if (!IsFinite(entity.Position) || !IsFinite(entity.Rotation) || !IsFinite(entity.Scale))
        {
            throw new InvalidDataException(
                $"Save entity {entity.Id:N} has a non-finite local transform.");
        }
    }

    private static void ValidateParallelHierarchy(Entity entity, World world)
    {
        // A root entity's transform node must sit directly under world.Root; a child's node must
        // sit under its parent's node.
        var expectedGraphParent = entity.Parent is null
            ? world.Root
            : entity.Parent.Node;
        if (!ReferenceEquals(entity.Node.Parent, expectedGraphParent))
        {
            throw new InvalidDataException(
                $"Save entity {entity.Id:N} has divergent entity and transform parent hierarchies.");
        }
    }

    private static Vector3 ReadFiniteVector3(Reader reader, Guid id, string field)
    {
        // The three components are read in X, Y, Z order and rejected if any is NaN or infinite.
        var value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        if (!IsFinite(value))
        {
            throw new InvalidDataException($"Save entity {id:N} has a non-finite {field}.");
        }
        return value;
    }

    private static Quaternion ReadFiniteQuaternion(Reader reader, Guid id)
    {
        // Constructor argument order is X, Y, Z, W, matching WriteTransform.
        var value = new Quaternion(
            reader.ReadSingle(),
            reader.ReadSingle(),
            reader.ReadSingle(),
            reader.ReadSingle());
        if (!IsFinite(value))
        {
            throw new InvalidDataException($"Save entity {id:N} has a non-finite rotation.");
        }
        return value;
    }

    private static bool IsFinite(Vector3 value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    private static bool IsFinite(Quaternion value)
        => float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) && float.IsFinite(value.W);

    /// <summary>
    /// Resolves parent ids to indexes, rejects missing parents, cycles and excess depth, and
    /// returns record indexes sorted so parents come before children.
    /// </summary>
    private static int[] ValidateHierarchy(ParsedEntity[] entities)
    {
        var indexes = new Dictionary<Guid, int>(entities.Length);
        for (var i = 0; i < entities.Length; i++)
        {
            // Ids are already unique, since Parse rejected duplicates, so Add cannot throw here.
            indexes.Add(entities[i].Id, i);
        }
        var parents = new int[entities.Length];
        Array.Fill(parents, -1);
        for (var i = 0; i < entities.Length; i++)
        {
            if (entities[i].ParentId is not Guid parentId)
            {
                continue;
            }
            if (!indexes.TryGetValue(parentId, out var parent))
            {
                throw new InvalidDataException(
                    $"Save entity {entities[i].Id:N} references missing parent {parentId:N}.");
            }
            parents[i] = parent;
        }

        // Iterative memoization avoids unbounded recursion for maximally-deep hostile input.
        var depths = new int[entities.Length];
        Array.Fill(depths, -1);
        var inPath = new bool[entities.Length];
        var path = new List<int>(Math.Min(entities.Length, MaxHierarchyDepth));
        for (var start = 0; start < entities.Length; start++)
        {
            // Already-memoized records are skipped, so each record is walked at most once as the
            // start of a path.
            if (depths[start] >= 0)
            {
                continue;
            }
            path.Clear();
            var current = start;
            while (current >= 0 && depths[current] < 0)
            {
                // Revisiting a node still on the current path means the parent chain loops back on
                // itself.
                if (inPath[current])
                {
                    throw new InvalidDataException("Save entity hierarchy contains a cycle.");
                }
                inPath[current] = true;
                path.Add(current);
                // Stops the walk once the path alone passes 128 entities, even before it reaches a
                // memoized ancestor.
                if (path.Count > MaxHierarchyDepth)
                {
                    throw new InvalidDataException(
                        $"Save entity hierarchy exceeds {MaxHierarchyDepth} entities in depth.");
                }
                current = parents[current];
            }
            // The walk stops at a root (-1) or at an already-measured ancestor, whose depth seeds
            // the new path.
            var parentDepth = current >= 0 ? depths[current] : -1;
            for (var i = path.Count - 1; i >= 0; i--)
            {
                var child = path[i];
                inPath[child] = false;
                depths[child] = ++parentDepth;
                // Depth counts from zero, so a depth of 128 means a chain of 129 entities and is
                // refused.
                if (parentDepth >= MaxHierarchyDepth)
                {
                    throw new InvalidDataException(
                        $"Save entity hierarchy exceeds {MaxHierarchyDepth} entities in depth.");
                }
            }
        }

        var order = new int[entities.Length];
        for (var i = 0; i < order.Length; i++)
        {
            order[i] = i;
        }
        // Ties are broken by index, so records at equal depth keep their document order.
        Array.Sort(
            order,
            (left, right) =>
            {
                var depthComparison = depths[left].CompareTo(depths[right]);
                return depthComparison != 0 ? depthComparison : left.CompareTo(right);
            });
        return order;
    }

    /// <summary>Locate an existing component on <paramref name="e"/> whose registry tag equals
    /// <paramref name="savedTag"/>.</summary>
    private Component? FindExisting(Entity e, string savedTag)
    {
        // Returns the first component carrying the tag; duplicates on an entity are rejected by
        // the capture, so there is at most one.
        foreach (var c in e.Components)
        {
            if (_registry.TryGetTag(c.GetType(), out var tag) && tag == savedTag)
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>
    /// Callbacks may have changed targets; throws InvalidOperationException if any entity identity,
    /// structure or component attachment no longer matches the document.
    /// </summary>
    private static void ValidateAppliedTargets(
        World world,
        ParsedSave parsed,
        IReadOnlyDictionary<Guid, Entity> targets,
        IReadOnlyList<ExistingComponentSnapshot> existingComponents,
        IReadOnlyList<(Entity Entity, Component Component)> addedComponents,
        bool finalEnabledState)
    {
        // A component/codec callback can remove, retarget or replace a target. Verify every
        // resolved target and its structural state against the decoded document.
        foreach (var record in parsed.Entities)
        {
            // A target must still resolve in the world by its id to the very same object.
            if (!targets.TryGetValue(record.Id, out var target) ||
                target.Id != record.Id ||
                !ReferenceEquals(target.World, world) ||
                !ReferenceEquals(world.Find(record.Id), target))
            {
                throw new InvalidOperationException(
                    $"Save target {record.Id:N} changed identity or world membership during callback dispatch.");
            }
            if (parsed.Metadata.Version >= FormatVersion)
            {
                Entity? expectedParent = record.ParentId is Guid parentId ? targets[parentId] : null;
                // A record with no parent expects its node to sit under world.Root.
                var expectedGraphParent = expectedParent?.Node ?? world.Root;
                // Before the final enable every target must be disabled; afterward each must match
                // its saved flag.
                var expectedEnabled = finalEnabledState && record.Enabled;
                // Transforms are compared for exact equality, which holds because the values set
                // are the ones read from the document.
                if (!string.Equals(target.Name, record.Name, StringComparison.Ordinal) ||
                    !string.Equals(target.Node.Name, record.Name, StringComparison.Ordinal) ||
                    !ReferenceEquals(target.Parent, expectedParent) ||
                    !ReferenceEquals(target.Node.Parent, expectedGraphParent) ||
                    target.SiblingIndex != record.SiblingIndex ||
                    target.Position != record.Position ||
                    target.Rotation != record.Rotation ||
                    target.Scale != record.Scale ||
                    target.Enabled != expectedEnabled)
                {
                    throw new InvalidOperationException(
                        $"Save target {record.Id:N} changed structural state during callback dispatch.");
                }
            }
        }

        // Every pre-existing savable component must still be attached after callbacks have run.
        for (var i = 0; i < existingComponents.Count; i++)
        {
            var snapshot = existingComponents[i];
            if (!snapshot.Entity.HasAttachedComponent(snapshot.Component))
            {
                throw new InvalidOperationException(
                    $"Existing save component '{snapshot.Tag}' changed attachment during callback dispatch.");
            }
        }
        for (var i = 0; i < addedComponents.Count; i++)
        {
            var (entity, component) = addedComponents[i];
            if (!entity.HasAttachedComponent(component))
            {
                throw new InvalidOperationException(
                    "A reconstructed save component changed attachment during callback dispatch.");
            }
        }
    }

    /// <summary>
    /// Serializes the current state of every savable component on entities that already exist,
    /// under the same per-entity, count and byte limits as saving.
    /// </summary>
    private List<ExistingComponentSnapshot> CaptureExistingComponentSnapshots(
        World world,
        ParsedSave parsed)
    {
        var snapshots = new List<ExistingComponentSnapshot>();
        var payload = new Writer(256, MaxComponentPayloadBytes);
        // The running total is a checked long, and the byte limit applies to the sum of all
        // snapshot payloads.
        long aggregateSnapshotBytes = 0;
        var snapshotComponents = 0;
        foreach (var record in parsed.Entities)
        {
            var entity = world.Find(record.Id);
            // Entities that will be created have nothing to capture, so they are skipped.
            if (entity is null)
            {
                continue;
            }
            var byTag = new Dictionary<string, Component>(StringComparer.Ordinal);
            var savable = new List<(Component Component, string Tag)>();
            foreach (var component in entity.Components)
            {
                if (!_registry.TryGetTag(component.GetType(), out var tag))
                {
                    continue;
                }
                // A target carrying two components with the same tag cannot be matched, so
                // application is refused before anything changes.
                if (!byTag.TryAdd(tag, component))
                {
                    throw new InvalidDataException(
                        $"Target entity {record.Id:N} contains duplicate registered save tag '{tag}'.");
                }
                savable.Add((component, tag));
            }
            if (savable.Count > MaxComponentsPerEntity)
            {
                throw new InvalidDataException(
                    $"Target entity {record.Id:N} exceeds the {MaxComponentsPerEntity}-component rollback limit.");
            }
            if (snapshotComponents > MaxComponents - savable.Count)
            {
                throw new InvalidDataException(
                    $"Existing component rollback snapshots exceed the {MaxComponents}-component limit.");
            }
            snapshotComponents += savable.Count;
            foreach (var (component, tag) in savable)
            {
                payload.Reset();
                // Uses the normal save codec, so the snapshot has the same shape a save document
                // would carry.
                entity.DispatchSaveSerialize(component, payload);
                if (payload.Length > MaxComponentPayloadBytes)
                {
                    throw new InvalidDataException(
                        $"Existing component tag '{tag}' on entity {record.Id:N} exceeds the " +
                        $"{MaxComponentPayloadBytes}-byte rollback snapshot limit.");
                }
                aggregateSnapshotBytes = checked(aggregateSnapshotBytes + payload.Length);
                if (aggregateSnapshotBytes > MaxBlobBytes)
                {
                    throw new InvalidDataException(
                        $"Existing component rollback snapshots exceed the {MaxBlobBytes}-byte aggregate limit.");
                }
                snapshots.Add(new ExistingComponentSnapshot(entity, component, tag, payload.ToArray()));
            }
        }
        return snapshots;
    }

    /// <summary>
    /// Orders target snapshots by depth in their pre-apply hierarchy, counting only parents that
    /// are themselves targets; parents outside the set count as roots, and the result puts shallow
    /// entries first.
    /// </summary>
    private static int[] BuildParentRollbackOrder(
        List<TargetSnapshot> snapshots,
        bool graphHierarchy)
    {
        var count = snapshots.Count;
        if (count == 0)
        {
            return Array.Empty<int>();
        }

        var bySnapshotEntity = new Dictionary<Entity, int>(count);
        // The node-keyed map is built only for the transform hierarchy pass.
        var bySnapshotGraphNode = graphHierarchy ? new Dictionary<GraphNode, int>(count) : null;
        for (var index = 0; index < count; index++)
        {
            // Both collections retain already-normal snapshots, so duplicate keys indicate an
            // internal corruption invariant rather than recoverable untrusted data.
            bySnapshotEntity.Add(snapshots[index].Entity, index);
            bySnapshotGraphNode?.Add(snapshots[index].Entity.Node, index);
        }

        var parentIndex = new int[count];
        Array.Fill(parentIndex, -1);
        for (var index = 0; index < count; index++)
        {
            if (graphHierarchy)
            {
                var parent = snapshots[index].GraphParent;
                if (parent is not null &&
                    bySnapshotGraphNode!.TryGetValue(parent, out var graphParentIndex))
                {
                    parentIndex[index] = graphParentIndex;
                }
            }
            else
            {
                var parent = snapshots[index].Parent;
                if (parent is not null && bySnapshotEntity.TryGetValue(parent, out var parentEntityIndex))
                {
                    parentIndex[index] = parentEntityIndex;
                }
            }
        }

        var depths = new int[count];
        Array.Fill(depths, -1);
        var state = new bool[count]; // true while walking the current ancestor chain
        var path = new List<int>();
        for (var start = 0; start < count; start++)
        {
            if (depths[start] >= 0)
            {
                continue;
            }
            path.Clear();
            var current = start;
            while (current >= 0 && depths[current] < 0)
            {
                // A cycle among existing targets throws, which happens before any mutation because
                // ApplyCore builds these orders first.
                if (state[current])
                {
                    throw new InvalidDataException(graphHierarchy
                        ? "The target world's transform hierarchy contains a cycle."
                        : "The target world's gameplay hierarchy contains a cycle.");
                }
                state[current] = true;
                path.Add(current);
                current = parentIndex[current];
            }
            // The walk ends at a root or a memoized node, and the path is numbered from that depth
            // downward.
            var depthBeforeFirstNode = current >= 0 ? depths[current] : -1;
            for (var reverse = path.Count - 1; reverse >= 0; reverse--)
            {
                var node = path[reverse];
                state[node] = false;
                depths[node] = ++depthBeforeFirstNode;
            }
        }

        var order = new int[count];
        for (var index = 0; index < count; index++)
        {
            order[index] = index;
        }
        // Ties between equal depths keep snapshot order, so the rollback sequence is
        // deterministic.
        Array.Sort(
            order,
            (left, right) =>
            {
                var depthComparison = depths[left].CompareTo(depths[right]);
                return depthComparison != 0 ? depthComparison : left.CompareTo(right);
            });
        return order;
    }

    /// <summary>
    /// Returns snapshot indexes sorted by ascending slot value of the chosen kind, with ties broken
    /// by snapshot index.
    /// </summary>
    private static int[] BuildSlotRollbackOrder(List<TargetSnapshot> snapshots, RollbackSlot slotKind)
    {
        var order = new int[snapshots.Count];
        for (var index = 0; index < order.Length; index++)
        {
            order[index] = index;
        }
        Array.Sort(order, (left, right) =>
        {
            var leftSlot = slotKind switch
            {
                RollbackSlot.Gameplay => snapshots[left].GameplaySiblingSlot,
                RollbackSlot.Graph => snapshots[left].GraphSiblingSlot,
                _ => snapshots[left].NameLookupSlot,
            };
            var rightSlot = slotKind switch
            {
                RollbackSlot.Gameplay => snapshots[right].GameplaySiblingSlot,
                RollbackSlot.Graph => snapshots[right].GraphSiblingSlot,
                _ => snapshots[right].NameLookupSlot,
            };
            var comparison = leftSlot.CompareTo(rightSlot);
            return comparison != 0 ? comparison : left.CompareTo(right);
        });
        return order;
    }

    /// <summary>
    /// The entity is created with the world's own id and then reassigned to the saved id, so
    /// callers must not rely on the first id.
    /// </summary>
    private static Entity CreateWithId(World world, string name, Guid id)
    {
        var entity = world.CreateEntity(name);
        entity.SetId(id);
        return entity;
    }

    /// <summary>
    /// StructuralOrder is empty for version 1 documents and parent-first for version 2.
    /// </summary>
    private sealed record ParsedSave(
        SaveMetadata Metadata,
        ParsedEntity[] Entities,
        int[] StructuralOrder);

    /// <summary>
    /// Version 1 records carry the defaults set in Parse for every field past the name.
    /// </summary>
    private readonly record struct ParsedEntity(
        Guid Id,
        string Name,
        Guid? ParentId,
        bool Enabled,
        int SiblingIndex,
        Vector3 Position,
        Quaternion Rotation,
        Vector3 Scale,
        ParsedComponent[] Components);

    /// <summary>
    /// The payload is the raw codec bytes, decoded only when the component is applied.
    /// </summary>
    private readonly record struct ParsedComponent(string Tag, byte[] Payload);
}
