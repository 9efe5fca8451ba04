/*
 * Holds one game object's ordered component list, its gameplay children and the matching
 * scene-graph node, optional tags, and flags for world membership, pool spawn, destruction and
 * reservations. Component lifecycle phases are entered in the order attach, enable, world-enter,
 * pool-spawn and cleaned up in reverse. Each phase runs through an Invoke helper that sets an
 * Entered flag and, when a watchdog policy resolves, runs the callback under a lease. Every
 * mutation first checks a set of prohibitions, then holds a lifecycle reservation during callback
 * dispatch so nested structural changes throw. Failures met during cleanup or rollback are
 * collected and rethrown together, and ComponentReplacement runs a prepare, apply, then
 * commit-or-rollback transaction for swapping one component slot.
 */
using System.IO;
using System.Numerics;

namespace Lornera.Engine.Framework;

/// <summary>An enabled-state-aware retained game object with hierarchy and components.</summary>
public sealed class Entity
{
    /// <summary>
    /// Shared empty result for Tags before any tag is added, so entities without tags allocate no
    /// list.
    /// </summary>
    private static readonly string[] NoTags = Array.Empty<string>();
    /// <summary>
    /// Ordered storage for attached components; Remove swaps the last entry into the freed slot, so
    /// order is not preserved across removals.
    /// </summary>
    private readonly List<Component> _components = new();
    /// <summary>
    /// Read-only wrapper over _components, built once in the constructor; callers see live changes
    /// but cannot mutate through it.
    /// </summary>
    private readonly IReadOnlyList<Component> _componentView;
    private readonly List<Entity> _children = new();
    private readonly IReadOnlyList<Entity> _childrenView;
    /// <summary>
    /// Allocated on the first AddTag together with _tagView, and null until then.
    /// </summary>
    private List<string>? _tags;
    private IReadOnlyList<string>? _tagView;
    private string _name;
    /// <summary>
    /// Holds only the value assigned through SiblingIndex; the setter does not move the entity
    /// within its parent's _children.
    /// </summary>
    private int _siblingIndex = -1;
    private bool _enabled = true;
    /// <summary>
    /// Cached effective activity: true only when _enabled is true and the parent's cached value is
    /// true (or there is no parent); kept current by SetEnabledInHierarchy and
    /// DetachFromHierarchyForRemoval.
    /// </summary>
    private bool _enabledInHierarchy = true;
    /// <summary>
    /// Set once by DispatchDetach; afterwards component and hierarchy mutations throw.
    /// </summary>
    private bool _destroyed;
    /// <summary>
    /// Count of open ComponentReplacement transactions: each constructor increments it and
    /// ReleaseReservation decrements it once; while non-zero the component list and hierarchy
    /// cannot change.
    /// </summary>
    private int _componentReplacementReservations;
    /// <summary>
    /// Only 0 or 1: BeginLifecycleReservation refuses nesting, so dispatchers that may run inside
    /// another transaction check HasLifecycleReservation and only open their own when none is held.
    /// </summary>
    private int _lifecycleReservationDepth;
    /// <summary>
    /// True between DispatchPoolSpawnCallbacks and a pool despawn or teardown; while set, AddCore
    /// and Apply also run OnSpawn on newly attached IPoolable components.
    /// </summary>
    private bool _poolSpawnActive;

    /// <summary>
    /// Starts as a fresh random Guid; SetId replaces it and reindexes the world.
    /// </summary>
    public Guid Id { get; private set; } = Guid.NewGuid();
    /// <summary>
    /// -1 while the entity has no established membership; InWorld requires a non-negative value.
    /// </summary>
    internal int WorldIndex = -1;
    internal EntityPool? PoolOwner;
    internal Entity? PoolRoot;
    internal EntityPoolState PoolState;
    /// <summary>
    /// While true, InWorld reports false and component, hierarchy and replacement changes throw.
    /// </summary>
    internal bool MembershipTransitioning;

    public Entity(string name = "Entity")
    {
        // A null name throws before any state is created.
        ArgumentNullException.ThrowIfNull(name);
        _componentView = _components.AsReadOnly();
        _childrenView = _children.AsReadOnly();
        _name = name;
        // The node receives this class's save-application mutation guard as its constructor
        // argument and starts with the same name.
        Node = new Scene.GraphNode(ThrowIfSaveApplicationCallbackMutation) { Name = name };
    }

    public string Name
    {
        get => _name;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Ordinal comparison returns early before the guard, so assigning the current name is
            // allowed at any time and sends no rename notice; "Box" to "box" counts as a change.
            if (string.Equals(_name, value, StringComparison.Ordinal)) return;
            ThrowIfSaveApplicationCallbackMutation();
            var previous = _name;
            _name = value;
            Node.Name = value;
            // The world is told only after both the entity and its node carry the new name, and
            // receives the old name for reindexing.
            World?.OnEntityRenamed(this, previous, value);
        }
    }

    /// <summary>
    /// Returns NoTags until the first AddTag, then the live read-only view of _tags.
    /// </summary>
    public IReadOnlyList<string> Tags => _tagView ?? NoTags;

    /// <summary>
    /// Validates the tag, checks the mutation guard, allocates storage on first use, and returns
    /// false without notifying the world when an ordinally equal tag is already present.
    /// </summary>
    public bool AddTag(string tag)
    {
        ValidateTag(tag);
        ThrowIfSaveApplicationCallbackMutation();

        List<string> tags;
        if (_tags is null)
        {
            tags = _tags = new List<string>(1);
            _tagView = tags.AsReadOnly();
        }
        else
        {
            tags = _tags;
        }

        // Linear ordinal scan keeps tags unique, which lets RemoveTag stop at the first match.
        for (var index = 0; index < tags.Count; index++)
        {
            if (string.Equals(tags[index], tag, StringComparison.Ordinal)) return false;
        }

        tags.Add(tag);
        // The world is notified only after the tag is stored.
        World?.OnEntityTagAdded(this, tag);
        return true;
    }

    /// <summary>
    /// Returns false when no tag list exists or no ordinal match is found; the guard runs even in
    /// those cases.
    /// </summary>
    public bool RemoveTag(string tag)
    {
        ValidateTag(tag);
        ThrowIfSaveApplicationCallbackMutation();
        var tags = _tags;
        // No list yet means nothing was ever tagged.
        if (tags is null) return false;
        for (var index = 0; index < tags.Count; index++)
        {
            if (!string.Equals(tags[index], tag, StringComparison.Ordinal)) continue;
            tags.RemoveAt(index);
            World?.OnEntityTagRemoved(this, tag);
            return true;
        }

        return false;
    }

    public bool HasTag(string tag)
    {
        // Validation still runs, so a null tag throws ArgumentNullException and an empty tag
        // throws ArgumentException instead of returning false; unlike the mutators, no mutation
        // guard is checked.
        ValidateTag(tag);
        var tags = _tags;
        if (tags is null) return false;
        for (var index = 0; index < tags.Count; index++)
        {
            if (string.Equals(tags[index], tag, StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>
    /// An empty or never-allocated list returns before the mutation guard; otherwise the world is
    /// told of each removal in list order, and the list is cleared only after every notification
    /// returns.
    /// </summary>
    public void ClearTags()
    {
        var tags = _tags;
        if (tags is null || tags.Count == 0) return;
        ThrowIfSaveApplicationCallbackMutation();
        var world = World;
        if (world is not null)
        {
            for (var index = 0; index < tags.Count; index++) world.OnEntityTagRemoved(this, tags[index]);
        }

        tags.Clear();
    }

    /// <summary>
    /// Rejects null and zero-length tags; whitespace-only tags are accepted.
    /// </summary>
    private static void ValidateTag(string tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        if (tag.Length == 0) throw new ArgumentException("An entity tag cannot be empty.", nameof(tag));
    }
    /// <summary>
    /// Transform counterpart of this entity; Position, Rotation and Scale read and write its local
    /// values.
    /// </summary>
    public Scene.GraphNode Node { get; }

    /// <summary>Whether this entity authors its own active state. Hierarchy activity is exposed by <see cref="EnabledInHierarchy"/>.</summary>
    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Assigning the current value is a no-op and skips the subtree prohibition checks.
            if (_enabled == value) return;
            // Every entity in the subtree must allow lifecycle mutation, because the effective
            // state of all descendants may change.
            ThrowIfLifecycleMutationProhibitedForSubtree();
            var previous = _enabled;
            var previousInHierarchy = _enabledInHierarchy;
            _enabled = value;
            // The effective value reads the parent's cached _enabledInHierarchy; the exception
            // filter restores state only when enabling, so a failure while disabling propagates
            // with _enabled left false.
            try { SetEnabledInHierarchy(value && (Parent is null || Parent._enabledInHierarchy)); }
            catch (Exception exception) when (value)
            {
                _enabled = previous;
                var failures = new List<Exception> { exception };
                try
                {
                    // SetEnabledInHierarchy may already have reverted the subtree itself, so the
                    // rollback runs only if the effective state is still changed.
                    if (_enabledInHierarchy != previousInHierarchy)
                        SetEnabledInHierarchy(previousInHierarchy);
                }
                catch (Exception rollbackException)
                {
                    AddLifecycleFailure(ref failures, rollbackException);
                }

                // With a single failure this rethrows it with its original stack; with a rollback
                // failure added it throws an AggregateException.
                ThrowLifecycleFailures("Entity enabling and rollback failed.", failures);
                throw;
            }
        }
    }
    public bool EnabledInHierarchy => _enabledInHierarchy;

    /// <summary>
    /// Validates the whole subtree before reserving it, so a prohibition throws while no
    /// reservation is held; the reservations are released in finally before any collected failures
    /// are thrown.
    /// </summary>
    private void SetEnabledInHierarchy(bool value)
    {
        if (_enabledInHierarchy == value) return;
        ValidateLifecycleSubtreeCanBeReserved();
        ReserveLifecycleSubtree();
        List<Exception>? failures = null;
        var previous = _enabledInHierarchy;
        try
        {
            // Example: parent effectively disabled, child with _enabled true, grandchild with
            // _enabled false; enabling the parent sets the child to true and passes true && false
            // to the grandchild, which stays false.
            SetEnabledInHierarchyCore(value, ref failures);
            // Only a failed enable is undone by running the core again with the previous value; a
            // failed disable leaves the subtree disabled and reports its failures.
            if (value && failures is not null && _enabledInHierarchy != previous)
                SetEnabledInHierarchyCore(previous, ref failures);
        }
        finally
        {
            ReleaseLifecycleSubtree();
        }

        ThrowLifecycleFailures("Entity hierarchy enabled-state transition failed.", failures);
    }

    /// <summary>
    /// Sets the flag before any callback so callbacks see the new state, then visits this entity's
    /// components before its children, sharing one failure list across the recursion.
    /// </summary>
    private void SetEnabledInHierarchyCore(bool value, ref List<Exception>? failures)
    {
        if (_enabledInHierarchy == value) return;
        _enabledInHierarchy = value;
        for (var i = 0; i < _components.Count; i++)
        {
            var c = _components[i];
            if (value)
            {
                // Only components that are themselves enabled and not already in their enable
                // phase get OnEnable.
                if (c.Enabled && !c.EnableEntered)
                {
                    // No explicit policy is passed, so resolution falls back to this entity's
                    // world or the ambient watchdog owner.
                    var policy = ResolveLifecyclePolicy(c, null, out var executionDomain);
                    try
                    {
                        var result = InvokeEnableInitialization(c, policy, executionDomain);
                        CancelIfQuarantined(c, result, executionDomain);
                    }
                    catch (Exception exception)
                    {
                        AddLifecycleFailure(ref failures, exception);
                        // A failed OnEnable is followed by OnDisable; InvokeDisableCleanup clears
                        // EnableEntered in its finally even if that throws.
                        try { InvokeDisableCleanup(c, policy); }
                        catch (Exception rollbackException)
                        {
                            AddLifecycleFailure(ref failures, rollbackException);
                        }
                    }
                }
            }
            else if (c.EnableEntered)
            {
                var policy = ResolveLifecyclePolicy(c, null, out _);
                try { InvokeDisableCleanup(c, policy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }

        // Each child's effective state is the new value combined with its own _enabled flag.
        foreach (var child in _children) child.SetEnabledInHierarchyCore(value && child._enabled, ref failures);
    }

    /// <summary>
    /// Can be non-null while InWorld is false, for example during membership teardown or before
    /// WorldIndex is set.
    /// </summary>
    public World? World { get; internal set; }

    public void SetId(Guid id)
    {
        // Guid.Empty is rejected; assigning the current id returns before the mutation guard.
        if (id == Guid.Empty) throw new ArgumentException("An entity id cannot be empty.", nameof(id));
        if (id == Id) return;
        ThrowIfSaveApplicationCallbackMutation();
        // The world reindexes before Id changes, so a throw from the world leaves the old id in
        // place.
        World?.ReindexEntityId(this, Id, id);
        Id = id;
    }

    public Entity? Parent { get; private set; }
    public IReadOnlyList<Entity> Children => _childrenView;
    public int SiblingIndex
    {
        get => _siblingIndex;
        set
        {
            // Equal values return before the mutation guard.
            if (_siblingIndex == value) return;
            ThrowIfSaveApplicationCallbackMutation();
            _siblingIndex = value;
        }
    }
    /// <summary>Exact identity of the current or most recent actual world-membership life.</summary>
    internal long MembershipGeneration { get; private set; }

    /// <summary>Exact identity of the current gameplay- and transform-hierarchy shape life.</summary>
    internal long HierarchyGeneration { get; private set; }

    /// <summary>True only while gameplay membership and callback dispatch are live.</summary>
    internal bool InWorld => !MembershipTransitioning && World is not null && WorldIndex >= 0;
    /// <summary>
    /// Set by DispatchDetach and never cleared in this class.
    /// </summary>
    internal bool IsDestroyed => _destroyed;
    internal bool HasComponentReplacementReservation => _componentReplacementReservations != 0;
    internal bool HasLifecycleReservation => _lifecycleReservationDepth != 0;
    internal bool PoolSpawnActive => _poolSpawnActive;

    internal void BeginLifecycleReservation()
    {
        // Reservations do not nest; callers needing nesting test HasLifecycleReservation first.
        if (_lifecycleReservationDepth != 0) throw new InvalidOperationException("The entity already has an active lifecycle transaction.");
        _lifecycleReservationDepth = 1;
    }

    internal void EndLifecycleReservation()
    {
        // Balance check: ending without a matching Begin throws.
        if (_lifecycleReservationDepth != 1) throw new InvalidOperationException("The entity lifecycle transaction is not balanced.");
        _lifecycleReservationDepth = 0;
    }

    public IReadOnlyList<Component> Components => _componentView;
    internal bool HasAttachedComponent(Component component)
    {
        // Compares by reference, so distinct components that override Equals are not confused with
        // each other.
        for (var index = 0; index < _components.Count; index++) if (ReferenceEquals(_components[index], component)) return true;
        return false;
    }

    /// <summary>Spatial properties delegate to the hierarchy-aware graph node.</summary>
    public Vector3 Position { get => Node.LocalPosition; set => Node.LocalPosition = value; }
    /// <summary>
    /// Like Position, these read and write the node's local values rather than world-space values.
    /// </summary>
    public Quaternion Rotation { get => Node.LocalRotation; set => Node.LocalRotation = value; }
    public Vector3 Scale { get => Node.LocalScale; set => Node.LocalScale = value; }

    public T Add<T>() where T : Component, new()
    {
        // Checked before the generic prohibition check, which also rejects destroyed entities but
        // with a different message.
        if (_destroyed) throw new InvalidOperationException("A destroyed entity cannot receive components.");

        ThrowIfComponentMutationProhibited();
        // A fresh instance has no previous owner, so a failed attachment leaves it unowned.
        var component = new T();
        return AddCore(component, previousOwner: null);
    }

    /// <summary>Attaches an owned script component instance without resetting pre-attachment state.</summary>
    public T Add<T>(T component) where T : Component
    {
        // The component may already point at this entity without being in the list; that is
        // accepted and restored as its owner on rollback.
        ArgumentNullException.ThrowIfNull(component);
        if (_destroyed) throw new InvalidOperationException("A destroyed entity cannot receive components.");
        ThrowIfComponentMutationProhibited();
        var owner = component.Entity;
        if (owner is not null && !ReferenceEquals(owner, this))
        {
            throw new InvalidOperationException("The component is already owned by another entity.");
        }

        // Rejects a second attachment of the same instance by reference.
        if (HasAttachedComponent(component)) throw new InvalidOperationException("The component is already attached to this entity.");
        return AddCore(component, previousOwner: component.Entity);
    }

    /// <summary>Attaches one reconstructed component while allowing deserialization before its initial owner link.</summary>
    internal Component AddFromSave(Component component, Lornera.Engine.Net.Serialization.Reader loadPayload)
    {
        // Same ownership and attachment checks as Add; AddCore additionally demands live world
        // membership when a payload is given.
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(loadPayload);
        if (_destroyed) throw new InvalidOperationException("A destroyed entity cannot receive components.");
        ThrowIfComponentMutationProhibited();
        var owner = component.Entity;
        if (owner is not null && !ReferenceEquals(owner, this))
        {
            throw new InvalidOperationException("The component is already owned by another entity.");
        }

        if (HasAttachedComponent(component)) throw new InvalidOperationException("The component is already attached to this entity.");
        return AddCore(component, component.Entity, loadPayload);
    }

    /// <summary>
    /// Runs the phases in order: owner link, optional save deserialization, slot insertion, attach,
    /// enable, world indexing and world-enter, pool spawn. Any throw undoes them in reverse using
    /// the flags and Entered markers, restores the captured state and previous owner, and rethrows
    /// the collected failures.
    /// </summary>
    private T AddCore<T>(T component, Entity? previousOwner, Lornera.Engine.Net.Serialization.Reader? loadPayload = null) where T : Component
    {
        // A world with no index or in teardown counts as no world, so world indexing and
        // world-enter are skipped.
        var world = InWorld ? World : null;
        var enabled = ResolveLifecyclePolicy(component, null, out var executionDomain);
        // The quarantine check applies only when a policy resolves; with no policy the component
        // attaches unwatched.
        if (enabled is not null && enabled.IsQuarantined(component)) throw new InvalidOperationException("A quarantined component cannot be attached to an entity.");
        // Snapshot restored on failure so the component leaves with the state it had before this
        // call.
        var previousState = component.CaptureReplacementState();
        // Held for the whole attachment so callbacks cannot change this entity's components or
        // hierarchy.
        BeginLifecycleReservation();
        var slotAttached = false;
        var structuralIndexAttached = false;
        try
        {
            // The owner link is set first so deserialization and attach callbacks can reach this
            // entity through component.Entity.
            component.Entity = this;
            if (loadPayload is not null)
            {
                // Save reconstruction needs the world, its watchdog and its scheduler; an ambient
                // or missing policy is not enough.
                if (world is null || enabled is null || executionDomain is null)
                    throw new InvalidOperationException("A reconstructed save component requires an exact live world membership.");
                var loadResult = InvokeSaveDeserialize(component, loadPayload, enabled, executionDomain);
                // The payload must be consumed exactly; for example 3 unread bytes throw
                // InvalidDataException reporting 3 trailing bytes.
                if (loadPayload.Remaining != 0)
                    throw new InvalidDataException(
                        $"A reconstructed save component left {loadPayload.Remaining} trailing payload byte(s).");
                // A component quarantined while loading is refused before it joins the list.
                if (loadResult.Quarantined)
                    throw new InvalidOperationException("A component quarantined during save deserialization cannot enter a new attachment life.");
            }

            // The slot is added before OnAttach so callbacks already see the component in
            // Components; slotAttached tells rollback to remove it.
            _components.Add(component);
            slotAttached = true;
            var result = InvokeAttachInitialization(component, enabled, executionDomain);
            CancelIfQuarantined(component, result, executionDomain);
            // A quarantined attach does not throw here: the component stays attached and indexed,
            // but the enable, world-enter and pool-spawn phases are skipped.
            var quarantined = result.Quarantined;
            // Enable runs only when both the component and the entity's effective hierarchy state
            // are enabled.
            if (!quarantined && component.Enabled && EnabledInHierarchy)
            {
                result = InvokeEnableInitialization(component, enabled, executionDomain);
                CancelIfQuarantined(component, result, executionDomain);
                quarantined = result.Quarantined;
            }

            if (world is not null)
            {
                world.OnComponentAdded(component);
                // Marked only after OnComponentAdded returns, so a throw inside it is not followed
                // by OnComponentRemoved.
                structuralIndexAttached = true;
                if (!quarantined)
                {
                    result = InvokeWorldEnterInitialization(component, world, enabled, executionDomain);
                    CancelIfQuarantined(component, result, executionDomain);
                    quarantined = result.Quarantined;
                }
            }

            // Pool spawn applies only inside an active pool life and uses the world's own watchdog
            // and scheduler.
            if (!quarantined && _poolSpawnActive && component is IPoolable poolable && world is not null)
            {
                result = InvokePoolSpawnInitialization(component, poolable, world.ScriptExecutionWatchdog,
                    world.Scheduler);
                CancelIfQuarantined(component, result, world.Scheduler);
            }

            return component;
        }
        catch (Exception exception)
        {
            // The original exception goes first; cleanup failures are appended after it.
            List<Exception>? failures = [exception];
            if (structuralIndexAttached)
            {
                try { world!.OnComponentRemoved(component); }
                catch (Exception structureException)
                {
                    AddLifecycleFailure(ref failures, structureException);
                }
            }

            if (slotAttached)
            {
                var index = _components.IndexOf(component);
                // Removed by search; the slot was appended above, so it is normally the last
                // entry.
                if (index >= 0) _components.RemoveAt(index);
            }

            // Owned callbacks are cancelled through the world when there is one, otherwise
            // best-effort through the execution domain for scripts.
            if (world is not null) world.CancelOwnedCallbacks(component);
            else if (component is ScriptComponent script) executionDomain?.CancelOwnedBestEffort(script);
            // Cleanup mirrors entry in reverse, and each step runs only if its Entered flag shows
            // the phase actually started.
            if (component.PoolSpawnEntered)
            {
                if (component is IPoolable poolable && world is not null)
                {
                    try { InvokePoolDespawnCleanup(component, poolable, world.ScriptExecutionWatchdog); }
                    catch (Exception cleanupException)
                    {
                        AddLifecycleFailure(ref failures, cleanupException);
                    }
                }
                else
                {
                    // A non-IPoolable component has no OnDespawn to call, so only the flag is
                    // cleared.
                    component.PoolSpawnEntered = false;
                }
            }

            if (component.WorldEntered)
            {
                var notificationWorld = component.WorldNotificationWorld;
                // World-exit uses the world recorded at world-enter and that world's watchdog,
                // falling back to the current world and resolved policy.
                var policy = notificationWorld?.ScriptExecutionWatchdog ?? enabled;
                try { InvokeWorldExitCleanup(component, notificationWorld ?? world, policy); }
                catch (Exception cleanupException)
                {
                    AddLifecycleFailure(ref failures, cleanupException);
                }
            }

            if (component.EnableEntered)
            {
                try { InvokeDisableCleanup(component, enabled); }
                catch (Exception cleanupException)
                {
                    AddLifecycleFailure(ref failures, cleanupException);
                }
            }

            if (component.AttachEntered)
            {
                try { InvokeDetachCleanup(component, enabled); }
                catch (Exception cleanupException)
                {
                    AddLifecycleFailure(ref failures, cleanupException);
                }
            }

            // Restored after every cleanup callback so those callbacks cannot leave changes
            // behind, then the previous owner (null or this entity) is relinked.
            component.RestoreReplacementState(previousState);
            component.Entity = previousOwner;
            if (world is not null)
            {
                // Runs after the component has left the list, giving the world a chance to drop
                // per-type data for this component's type.
                try { world.PurgeEmptyComponentType(component.GetType()); }
                catch (Exception cleanupException)
                {
                    AddLifecycleFailure(ref failures, cleanupException);
                }
            }

            // One failure is rethrown with its original stack; several become an
            // AggregateException, so the bare throw below is reached only when nothing else was
            // collected.
            ThrowLifecycleFailures("Component attachment and rollback failed.", failures);
            throw;
        }
        finally
        {
            // Released on both paths, so a failed attachment does not leave the entity locked.
            EndLifecycleReservation();
        }
    }

    /// <summary>Returns the first attached component assignable to <typeparamref name="T"/>.</summary>
    public T? Get<T>() where T : Component
    {
        // Returns the first match in list order, including subclasses; because Remove swaps
        // entries, which match is first can change after removals.
        for (var i = 0; i < _components.Count; i++)
            if (_components[i] is T component) return component;
        return null;
    }

    public bool TryGet<T>(out T? component) where T : Component
    {
        // True exactly when Get found a component.
        component = Get<T>();
        return component is not null;
    }

    public T GetOrAdd<T>() where T : Component, new()
    {
        // Adds only when no assignable component exists, so an attached subclass of T satisfies
        // the lookup; the add path applies all of Add's prohibition checks.
        var component = Get<T>();
        component ??= Add<T>();
        return component;
    }

    public bool Remove(Component component)
    {
        // The prohibition check runs before the lookup, so removing an unattached component during
        // a blocked period throws rather than returning false.
        ArgumentNullException.ThrowIfNull(component);
        ThrowIfComponentMutationProhibited();
        var index = _components.IndexOf(component);
        // A component not in the list returns false with no callbacks.
        if (index < 0) return false;
        // Captured before any change; a world not in InWorld state gets no deindexing or
        // cancellation.
        var world = InWorld ? World : null;
        var policy = ResolveLifecyclePolicy(component, null, out _);
        BeginLifecycleReservation();
        List<Exception>? failures = null;
        try
        {
            // Swap-with-last removal: removing A from [A, B, C] leaves [C, B] in constant time.
            var lastIndex = _components.Count - 1;
            _components[index] = _components[lastIndex];
            _components.RemoveAt(lastIndex);
            if (world is not null)
            {
                // Deindexing failures are collected so the lifecycle cleanup below still runs.
                try { world.OnComponentRemoved(component); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }

                world.CancelOwnedCallbacks(component);
            }

            // Cleanup runs in reverse of entry: pool despawn, world exit, disable, detach, each
            // only if its phase was entered.
            if (component.PoolSpawnEntered)
            {
                if (component is IPoolable poolable && world is not null)
                {
                    try { InvokePoolDespawnCleanup(component, poolable, world.ScriptExecutionWatchdog); }
                    catch (Exception exception)
                    {
                        AddLifecycleFailure(ref failures, exception);
                    }
                }
                else
                {
                    component.PoolSpawnEntered = false;
                }
            }

            if (component.WorldEntered)
            {
                var notificationWorld = component.WorldNotificationWorld;
                // Prefers the world recorded at world-enter and its watchdog, so exit reaches the
                // world the component actually entered.
                var notificationPolicy = notificationWorld?.ScriptExecutionWatchdog ?? policy;
                try { InvokeWorldExitCleanup(component, notificationWorld ?? world, notificationPolicy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }

            if (component.EnableEntered)
            {
                try { InvokeDisableCleanup(component, policy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }

            if (component.AttachEntered)
            {
                try { InvokeDetachCleanup(component, policy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }

        }
        finally
        {
            // The owner link is cleared even when cleanup threw; the component is already out of
            // the list.
            component.Entity = null;
            EndLifecycleReservation();
        }

        // Failures surface after the reservation is released; true is returned only when none were
        // collected.
        ThrowLifecycleFailures("Component removal failed.", failures);
        return true;
    }

    /// <summary>
    /// Checked in this order, so the save-application guard wins over the replacement, teardown,
    /// destruction and dispatch checks when several apply.
    /// </summary>
    private void ThrowIfComponentMutationProhibited()
    {
        ThrowIfSaveApplicationCallbackMutation();
        if (_componentReplacementReservations != 0)
            throw new InvalidOperationException("The entity's component list cannot change during a prepared component-replacement transaction.");
        if (MembershipTransitioning)
            throw new InvalidOperationException("The entity's component list cannot change during world-membership teardown.");
        if (_destroyed)
            throw new InvalidOperationException("The entity's component list cannot change during or after destruction teardown.");
        if (_lifecycleReservationDepth != 0)
            throw new InvalidOperationException("The entity's component list cannot change during lifecycle callback dispatch.");
    }

    /// <summary>Prepares an exclusive, hot-swap-boundary-only replacement for an attached component.</summary>
    public ComponentReplacement PrepareComponentReplacement(Component current, Component replacement) =>
        new(this, current, replacement);

    /// <summary>Collects components assignable to <typeparamref name="T"/> from this entity and all descendants.</summary>
    public void GetComponentsInChildren<T>(List<T> results, bool includeSelf = true) where T : Component
    {
        // Appends to the caller's list without clearing it.
        if (includeSelf)
        {
            for (var i = 0; i < _components.Count; i++)
                if (_components[i] is T component) results.Add(component);
        }

        // Descendants always include themselves, giving depth-first preorder: root R with children
        // A and B, where A has child C, yields R, A, C, B.
        for (var index = 0; index < _children.Count; index++) _children[index].GetComponentsInChildren(results);
    }

    /// <summary>
    /// Transaction states run Prepared to Applied to Committed, or to Disposed on rollback or a
    /// failed Apply; while unresolved it holds one replacement reservation on the owner.
    /// </summary>
    public sealed class ComponentReplacement : IDisposable
    {
        private enum ReplacementStatus : byte { Prepared, Applied, Committed, Disposed }

        private readonly Entity _owner;
        private readonly Component _current;
        private readonly Component _replacement;
        /// <summary>
        /// Slot of the current component at preparation; Apply refuses to run if that slot no
        /// longer holds it.
        /// </summary>
        private readonly int _index;
        /// <summary>
        /// Snapshot of the current component, copied into the replacement at preparation and used
        /// to restore the current component on rollback.
        /// </summary>
        private readonly ComponentReplacementState _currentState;
        /// <summary>
        /// The replacement's own state before preparation, restored when the candidate is released.
        /// </summary>
        private readonly ComponentReplacementState _replacementState;
        /// <summary>
        /// Captured after the check that the replacement has no owner, so releasing the candidate
        /// returns it to unowned.
        /// </summary>
        private readonly Entity? _replacementOwner;
        /// <summary>
        /// Tick registration slot of the current component in its world, or -1 outside a world;
        /// passed to RestoreTickRegistrationIndex for the replacement on Apply and for the current
        /// component on rollback.
        /// </summary>
        private readonly int _tickRegistrationIndex;
        /// <summary>
        /// The preparation world, apply world and current owner world are each visited once by
        /// CancelOwnedWork and PurgeEmptyComponentType.
        /// </summary>
        private readonly World? _worldAtPreparation;
        private World? _worldAtApply;
        /// <summary>
        /// Membership generation seen at Apply; Rollback refuses to run if the entity has since
        /// changed membership.
        /// </summary>
        private long _membershipGenerationAtApply;
        /// <summary>
        /// Tells rollback whether the replacement was indexed and the current component deindexed.
        /// </summary>
        private bool _appliedInWorld;
        /// <summary>
        /// Makes ReleaseReservation idempotent so the owner's counter is decremented only once.
        /// </summary>
        private bool _reservationReleased;
        private ReplacementStatus _status = ReplacementStatus.Prepared;

        internal ComponentReplacement(Entity owner, Component current, Component replacement)
        {
            // Preparation is refused during save-application callbacks, teardown, lifecycle
            // dispatch and world update passes, all before any state is touched.
            World.ThrowIfSaveApplicationCallbackMutation();
            ArgumentNullException.ThrowIfNull(current);
            ArgumentNullException.ThrowIfNull(replacement);
            if (owner._destroyed)
                throw new InvalidOperationException("A destroyed entity cannot replace components.");
            if (owner.MembershipTransitioning)
                throw new InvalidOperationException("Components cannot be replaced during world-membership teardown.");
            if (owner.HasLifecycleReservation)
                throw new InvalidOperationException("Components cannot be replaced during lifecycle callback dispatch.");
            if (owner.InWorld && owner.World!.IsDriving)
                throw new InvalidOperationException("Components cannot be replaced during a world fixed/update/late pass.");
            if (ReferenceEquals(current, replacement))
                throw new ArgumentException("A component cannot replace itself.", nameof(replacement));

            // Located by IndexOf at preparation; Apply later re-verifies the slot by reference.
            var index = owner._components.IndexOf(current);
            if (index < 0) throw new InvalidOperationException("The current component is not attached to this entity.");
            if (replacement.Entity is not null)
                throw new InvalidOperationException("The replacement component is already owned by an entity.");

            _owner = owner;
            _current = current;
            _replacement = replacement;
            _index = index;
            _currentState = current.CaptureReplacementState();
            _replacementState = replacement.CaptureReplacementState();
            _replacementOwner = replacement.Entity;
            // Only an entity currently in a world has a tick registration slot to carry over.
            _tickRegistrationIndex = owner.InWorld ? owner.World!.TickRegistrationIndex(current) : -1;
            _worldAtPreparation = owner.InWorld ? owner.World : null;

            // The candidate is owned by the entity and carries the current component's state from
            // preparation onward, including its lifecycle flags, which Apply clears.
            replacement.Entity = owner;
            replacement.RestoreReplacementState(_currentState);

            // Incremented last, so any earlier throw leaves no reservation behind; until released
            // it blocks component-list and hierarchy changes.
            owner._componentReplacementReservations++;
        }

        /// <summary>The currently attached old component instance.</summary>
        public Component Current => _current;

        /// <summary>The prepared replacement instance.</summary>
        public Component Replacement => _replacement;

        /// <summary>Attaches the replacement and starts its lifecycle. Call only at a safe hot-swap shell boundary.</summary>
        public void Apply()
        {
            // Apply is single-use, and the captured slot must still hold the current component.
            World.ThrowIfSaveApplicationCallbackMutation();
            if (_status != ReplacementStatus.Prepared)
                throw new InvalidOperationException("A component replacement can be applied exactly once.");
            if (_index >= _owner._components.Count || !ReferenceEquals(_owner._components[_index], _current))
                throw new InvalidOperationException("The entity's component list changed after replacement preparation.");

            // An entity outside a world, or in teardown, is handled as having no world.
            var world = _owner.InWorld ? _owner.World : null;
            if (world?.IsDriving == true)
                throw new InvalidOperationException("A component replacement cannot be applied during a world fixed/update/late pass.");

            _worldAtApply = world;
            var membershipGeneration = _owner.MembershipGeneration;
            _membershipGenerationAtApply = membershipGeneration;
            // Records world and generation, then checks them again after each callback phase
            // below.
            EnsureMembershipStable(world, membershipGeneration);

            var oldDeindexed = false;
            var slotSwapped = false;
            var newIndexed = false;
            _owner.BeginLifecycleReservation();
            try
            {
                // Outside a world there is no policy or scheduler, so callbacks run unwatched.
                var policy = world?.ScriptExecutionWatchdog;
                var executionDomain = world?.Scheduler;
                if (policy is not null && policy.IsQuarantined(_replacement))
                    throw new InvalidOperationException("A quarantined replacement component cannot be applied.");

                var preparedState = _replacement.CaptureReplacementState();
                // Clears the lifecycle flags copied from the current component so the replacement
                // starts every phase fresh rather than appearing already attached or entered.
                preparedState = preparedState with
                {
                    AttachEntered = false,
                    EnableEntered = false,
                    WorldEntered = false,
                    WorldAdmissionGeneration = 0,
                    WorldNotificationWorld = null,
                    PoolSpawnEntered = false
                };
                _replacement.RestoreReplacementState(preparedState);
                if (world is not null)
                {
                    // The current component is deindexed before the slot swap; oldDeindexed tells
                    // rollback to reindex it.
                    world.OnComponentRemoved(_current);
                    oldDeindexed = true;
                }

                _owner._components[_index] = _replacement;
                slotSwapped = true;
                // Tears down the current component's entered phases in reverse order; any failure
                // throws and sends the whole transaction into rollback.
                CleanupEnteredComponent(_current, policy);

                EnsureMembershipStable(world, membershipGeneration);
                var result = InvokeAttachInitialization(_replacement, policy, executionDomain);
                // Unlike AddCore, a quarantined initialization here aborts the transaction instead
                // of skipping later phases.
                EnsureInitializationAccepted(result, "attach");
                // Rechecked after each callback so a membership change made during a callback
                // aborts into rollback.
                EnsureMembershipStable(world, membershipGeneration);
                if (_replacement.Enabled && _owner.EnabledInHierarchy)
                {
                    result = InvokeEnableInitialization(_replacement, policy, executionDomain);
                    EnsureInitializationAccepted(result, "enable");
                    EnsureMembershipStable(world, membershipGeneration);
                }

                if (world is not null)
                {
                    // Set before OnComponentAdded, so rollback tries OnComponentRemoved even if
                    // indexing threw partway.
                    newIndexed = true;
                    world.OnComponentAdded(_replacement);
                    // The replacement takes over the current component's tick registration slot.
                    world.RestoreTickRegistrationIndex(_replacement, _tickRegistrationIndex);
                    result = InvokeWorldEnterInitialization(_replacement, world, policy, executionDomain);
                    EnsureInitializationAccepted(result, "world-enter");
                    EnsureMembershipStable(world, membershipGeneration);
                    if (_owner._poolSpawnActive && _replacement is IPoolable poolable)
                    {
                        result = InvokePoolSpawnInitialization(_replacement, poolable, world.ScriptExecutionWatchdog,
                            world.Scheduler);
                        EnsureInitializationAccepted(result, "pool-spawn");
                        EnsureMembershipStable(world, membershipGeneration);
                    }
                }

                // The current component keeps its owner link until Commit, so Rollback can restore
                // it.
                _appliedInWorld = world is not null;
                _status = ReplacementStatus.Applied;
            }
            catch (Exception exception)
            {
                // The flags tell rollback how far Apply got; the status becomes Disposed whether
                // or not rollback succeeds.
                var rollbackFailure = RestoreAfterApply(world, oldDeindexed, slotSwapped, newIndexed);
                _status = ReplacementStatus.Disposed;
                // If rollback also failed, both exceptions are wrapped together; otherwise the
                // original is rethrown.
                if (rollbackFailure is not null) throw new AggregateException("Component replacement and rollback both failed.", exception, rollbackFailure);
                throw;
            }
            finally
            {
                _owner.EndLifecycleReservation();
            }
        }

        /// <summary>Commits an applied replacement after replay, fence, and durability succeed, then consumes the preparation.</summary>
        public void Commit()
        {
            // Commit only follows a successful Apply and cannot run during a world update pass.
            World.ThrowIfSaveApplicationCallbackMutation();
            if (_status != ReplacementStatus.Applied)
                throw new InvalidOperationException("Only an applied component replacement can be committed.");
            if (_owner.World?.IsDriving == true)
                throw new InvalidOperationException("A component replacement cannot be committed during a world fixed/update/late pass.");
            _owner.BeginLifecycleReservation();
            try
            {
                // Set first, so a throw in the steps below still leaves the transaction Committed
                // and Dispose will not roll it back.
                _status = ReplacementStatus.Committed;
                // Cancels work owned by the old component in every recorded world before unlinking
                // it.
                CancelOwnedWork(_current);
                _current.Entity = null;
                // Frees the owner for further component and hierarchy changes.
                ReleaseReservation();
                PurgeEmptyComponentType(_current.GetType());
            }
            finally
            {
                _owner.EndLifecycleReservation();
            }
        }

        /// <summary>Restores the prior component or releases a prepared-only candidate. Always safe to call as cleanup.</summary>
        public void Rollback()
        {
            // A prepared-only candidate is released and its reservation dropped without touching
            // the current component.
            World.ThrowIfSaveApplicationCallbackMutation();
            if (_status == ReplacementStatus.Prepared)
            {
                if (_owner.World?.IsDriving == true)
                    throw new InvalidOperationException("A component replacement cannot be rolled back during a world fixed/update/late pass.");
                _owner.BeginLifecycleReservation();
                try { ReleasePreparedReplacement(); }
                finally
                {
                    // Disposed even if the release threw, so a later Dispose does nothing.
                    _status = ReplacementStatus.Disposed;
                    _owner.EndLifecycleReservation();
                }

                return;
            }

            // Committed or already disposed transactions return without change.
            if (_status != ReplacementStatus.Applied) return;
            var world = _owner.InWorld ? _owner.World : null;
            if (world?.IsDriving == true)
                throw new InvalidOperationException("A component replacement cannot be rolled back during a world fixed/update/late pass.");
            // Throws before any restore if membership moved since Apply; the status stays Applied,
            // so Rollback can be attempted again.
            EnsureMembershipStable(_worldAtApply, _membershipGenerationAtApply);
            _owner.BeginLifecycleReservation();
            try
            {
                // Indexing flags come from _appliedInWorld: in-world applies deindexed the old
                // component and indexed the new one, out-of-world applies did neither.
                var rollbackFailure = RestoreAfterApply(world, _appliedInWorld, true, _appliedInWorld);
                _status = ReplacementStatus.Disposed;
                if (rollbackFailure is not null) throw new InvalidOperationException("Component replacement rollback failed.", rollbackFailure);
            }
            finally
            {
                _owner.EndLifecycleReservation();
            }
        }

        /// <summary>Rolls back an unresolved replacement and never publishes a failed replacement.</summary>
        public void Dispose()
        {
            // A using block therefore rolls back any transaction that was not committed.
            World.ThrowIfSaveApplicationCallbackMutation();
            if (_status is ReplacementStatus.Prepared or ReplacementStatus.Applied) Rollback();
        }

        /// <summary>
        /// Undoes Apply in reverse: deindex and unslot the replacement and end its phases, then
        /// restore the current component's data, re-enter each phase it had at preparation but has
        /// lost, reindex it, and release the candidate. Failures are collected; the result is null,
        /// the single failure, or an AggregateException.
        /// </summary>
        private Exception? RestoreAfterApply(World? world, bool oldDeindexed, bool slotSwapped, bool newIndexed)
        {
            List<Exception>? failures = null;
            if (newIndexed && world is not null)
                SafeRun(() => world.OnComponentRemoved(_replacement));

            if (slotSwapped)
            {
                // The current component returns to its original slot before the replacement's
                // phases are torn down.
                _owner._components[_index] = _current;
                CancelOwnedWork(_replacement);
                CleanupEnteredComponent(_replacement, world?.ScriptExecutionWatchdog, ref failures);
            }

            // Puts the snapshot data back while keeping the current lifecycle flags; when the
            // component was never deindexed, its live tick registration is kept too.
            RestoreCurrentDataPreservingLifecycle(preserveTickRegistration: !oldDeindexed && world is not null);
            // Re-runs OnAttach only when the component had attached at preparation but its cleanup
            // since cleared the flag.
            if (_currentState.AttachEntered && !_current.AttachEntered)
                SafeRun(() =>
                {
                    var result = InvokeAttachInitialization(_current, world?.ScriptExecutionWatchdog, world?.Scheduler);
                    EnsureInitializationAccepted(result, "rollback attach");
                });
            // Repeated after each re-entry callback so the next callback sees snapshot data: if
            // OnAttach rewrote a field, it is reset before OnEnable runs while AttachEntered stays
            // true.
            RestoreCurrentDataPreservingLifecycle(preserveTickRegistration: !oldDeindexed && world is not null);
            if (_currentState.EnableEntered && !_current.EnableEntered)
                SafeRun(() =>
                {
                    var result = InvokeEnableInitialization(_current, world?.ScriptExecutionWatchdog, world?.Scheduler);
                    EnsureInitializationAccepted(result, "rollback enable");
                });
            RestoreCurrentDataPreservingLifecycle(preserveTickRegistration: !oldDeindexed && world is not null);

            // Resident if never deindexed, or once reindexing below succeeds; world and pool
            // phases are restored only for a resident component.
            var oldWorldResident = !oldDeindexed;
            if (oldDeindexed && world is not null)
            {
                try
                {
                    world.OnComponentAdded(_current);
                    // Restores the tick slot captured at preparation.
                    world.RestoreTickRegistrationIndex(_current, _tickRegistrationIndex);
                    oldWorldResident = true;
                }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }

            if (oldWorldResident && _currentState.WorldEntered && !_current.WorldEntered)
            {
                // A component that had entered a world cannot re-enter it without one, so that
                // case is recorded as a failure.
                if (world is null)
                    AddLifecycleFailure(ref failures, new InvalidOperationException("A live old world phase cannot be restored without its exact world."));
                else
                    SafeRun(() =>
                    {
                        var result = InvokeWorldEnterInitialization(_current, world, world.ScriptExecutionWatchdog,
                            world.Scheduler);
                        EnsureInitializationAccepted(result, "rollback world-enter");
                    });
            }

            if (oldWorldResident && _currentState.PoolSpawnEntered && !_current.PoolSpawnEntered)
            {
                // Pool spawn can be restored only for an IPoolable component in a world; otherwise
                // a failure is recorded.
                if (world is not null && _current is IPoolable poolable)
                    SafeRun(() =>
                    {
                        var result = InvokePoolSpawnInitialization(_current, poolable, world.ScriptExecutionWatchdog,
                            world.Scheduler);
                        EnsureInitializationAccepted(result, "rollback pool-spawn");
                    });
                else
                    AddLifecycleFailure(ref failures, new InvalidOperationException("A live old pool phase cannot be restored without its exact pool contract."));
            }
            // Final full restore of the snapshot; within a world the live tick registration fields
            // are kept.
            RestoreCurrentState(preserveTickRegistration: world is not null);

            SafeRun(() => PurgeEmptyComponentType(_replacement.GetType()));
            // Releases the candidate and the reservation; ReleaseReservation runs even if the
            // other release steps throw.
            try { ReleasePreparedReplacement(); }
            catch (Exception exception)
            {
                AddLifecycleFailure(ref failures, exception);
            }

            return failures is null ? null : failures.Count == 1 ? failures[0] : new AggregateException(failures);
            // Local helper that appends any exception to the shared failure list so each restore
            // step still runs.
            void SafeRun(Action action)
            {
                try { action(); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }

        /// <summary>
        /// Turns a quarantined callback result into an exception, which Apply treats as a failed
        /// phase.
        /// </summary>
        private static void EnsureInitializationAccepted(in ScriptExecutionResult result, string phase)
        {
            if (result.Quarantined)
                throw new InvalidOperationException(
                    "A quarantined component cannot complete component-replacement " + phase + " initialization.");
        }

        /// <summary>
        /// Throwing form used by Apply, where any cleanup failure must abort the transaction.
        /// </summary>
        private static void CleanupEnteredComponent(Component component, ScriptExecutionWatchdog? policy)
        {
            List<Exception>? failures = null;
            CleanupEnteredComponent(component, policy, ref failures);
            ThrowLifecycleFailures("Component-replacement cleanup failed.", failures);
        }

        /// <summary>
        /// Ends entered phases in reverse order; each Invoke helper clears its flag in finally, so
        /// flags are cleared even when a callback throws.
        /// </summary>
        private static void CleanupEnteredComponent(Component component, ScriptExecutionWatchdog? policy,
            ref List<Exception>? failures)
        {
            if (component.PoolSpawnEntered)
            {
                if (component is IPoolable poolable)
                {
                    try { InvokePoolDespawnCleanup(component, poolable, policy); }
                    catch (Exception exception)
                    {
                        AddLifecycleFailure(ref failures, exception);
                    }
                }
                else
                {
                    // Without IPoolable there is no despawn callback, so only the flag is cleared.
                    component.PoolSpawnEntered = false;
                }
            }

            if (component.WorldEntered)
            {
                var world = component.WorldNotificationWorld;
                // The world recorded at world-enter supplies both the exit target and its
                // watchdog, falling back to the passed policy.
                var cleanupPolicy = world?.ScriptExecutionWatchdog ?? policy;
                try { InvokeWorldExitCleanup(component, world, cleanupPolicy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }

            if (component.EnableEntered)
            {
                try { InvokeDisableCleanup(component, policy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }

            if (component.AttachEntered)
            {
                try { InvokeDetachCleanup(component, policy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }

        /// <summary>
        /// Captures the live state, restores the snapshot, then writes back the eight lifecycle and
        /// generation fields from the capture, and for scripts optionally the three tick
        /// registration fields.
        /// </summary>
        private void RestoreCurrentDataPreservingLifecycle(bool preserveTickRegistration)
        {
            var current = _current.CaptureReplacementState();
            var tickRegistered = false;
            World? tickWorld = null;
            ulong tickGeneration = 0;
            if (preserveTickRegistration && _current is ScriptComponent script)
            {
                tickRegistered = script.TickRegistered;
                tickWorld = script.TickRegistrationWorld;
                tickGeneration = script.TickRegistrationGeneration;
            }

            _current.RestoreReplacementState(_currentState);
            _current.AttachEntered = current.AttachEntered;
            _current.EnableEntered = current.EnableEntered;
            _current.WorldEntered = current.WorldEntered;
            _current.AttachmentGeneration = current.AttachmentGeneration;
            _current.WorldAdmissionGeneration = current.WorldAdmissionGeneration;
            _current.WorldNotificationWorld = current.WorldNotificationWorld;
            _current.PoolSpawnEntered = current.PoolSpawnEntered;
            _current.PoolSpawnGeneration = current.PoolSpawnGeneration;
            if (preserveTickRegistration && _current is ScriptComponent restoredScript)
            {
                restoredScript.TickRegistered = tickRegistered;
                restoredScript.TickRegistrationWorld = tickWorld;
                restoredScript.TickRegistrationGeneration = tickGeneration;
            }
        }

        /// <summary>
        /// Full snapshot restore; when asked, a script's current tick registration fields are saved
        /// first and written back afterwards.
        /// </summary>
        private void RestoreCurrentState(bool preserveTickRegistration)
        {
            if (!preserveTickRegistration || _current is not ScriptComponent script)
            {
                _current.RestoreReplacementState(_currentState);
                return;
            }

            var tickRegistered = script.TickRegistered;
            var tickWorld = script.TickRegistrationWorld;
            var tickGeneration = script.TickRegistrationGeneration;
            _current.RestoreReplacementState(_currentState);
            script.TickRegistered = tickRegistered;
            script.TickRegistrationWorld = tickWorld;
            script.TickRegistrationGeneration = tickGeneration;
        }

        /// <summary>
        /// Example: captured generation 4 in world W; if the entity left W and rejoined it,
        /// EstablishWorldMembership made the generation 5, so this throws even though World is W
        /// again.
        /// </summary>
        private void EnsureMembershipStable(World? expectedWorld, long expectedGeneration)
        {
            // With no expected world, the entity must not be indexed or in teardown; with one, it
            // must still be InWorld.
            if (_owner.MembershipGeneration != expectedGeneration || !ReferenceEquals(_owner.World, expectedWorld) ||
                (expectedWorld is null
                    ? _owner.WorldIndex >= 0 || _owner.MembershipTransitioning
                    : !_owner.InWorld))
                throw new InvalidOperationException("An entity cannot change world membership during a component-replacement transaction.");
        }

        private void ReleasePreparedReplacement()
        {
            try
            {
                // Cancels the candidate's owned work, then returns its own pre-preparation state
                // and owner.
                CancelOwnedWork(_replacement);
                _replacement.RestoreReplacementState(_replacementState);
                _replacement.Entity = _replacementOwner;
                PurgeEmptyComponentType(_replacement.GetType());
            }
            finally
            {
                // The reservation is dropped in finally so a failed release still unlocks the
                // owner.
                ReleaseReservation();
            }
        }

        private void ReleaseReservation()
        {
            if (_reservationReleased) return;
            _reservationReleased = true;
            // Decremented at most once per transaction because of the flag above.
            _owner._componentReplacementReservations--;
        }

        /// <summary>
        /// Cancels the component's callbacks in each distinct world among preparation, apply and
        /// the owner's current world, visiting none twice.
        /// </summary>
        private void CancelOwnedWork(Component component)
        {
            _worldAtPreparation?.CancelOwnedCallbacks(component);
            var applyWorld = _worldAtApply;
            if (applyWorld is not null && !ReferenceEquals(applyWorld, _worldAtPreparation))
                applyWorld.CancelOwnedCallbacks(component);
            var ownerWorld = _owner.World;
            if (ownerWorld is not null && !ReferenceEquals(ownerWorld, _worldAtPreparation) &&
                !ReferenceEquals(ownerWorld, applyWorld))
                ownerWorld.CancelOwnedCallbacks(component);
        }

        /// <summary>
        /// Same distinct-world walk as CancelOwnedWork, applied to purging the component type.
        /// </summary>
        private void PurgeEmptyComponentType(Type componentType)
        {
            _worldAtPreparation?.PurgeEmptyComponentType(componentType);
            var applyWorld = _worldAtApply;
            if (applyWorld is not null && !ReferenceEquals(applyWorld, _worldAtPreparation))
                applyWorld.PurgeEmptyComponentType(componentType);
            var ownerWorld = _owner.World;
            if (ownerWorld is not null && !ReferenceEquals(ownerWorld, _worldAtPreparation) &&
                !ReferenceEquals(ownerWorld, applyWorld))
                ownerWorld.PurgeEmptyComponentType(componentType);
        }
    }

    /// <summary>
    /// Unlinks this entity from its gameplay parent and graph parent, advances generations through
    /// its subtree, then recomputes cached activity directly without running lifecycle callbacks.
    /// </summary>
    internal void DetachFromHierarchyForRemoval(IReadOnlyList<Entity> subtree)
    {
        Parent?._children.Remove(this);
        Parent = null;
        Node.SetParent(null);
        AdvanceHierarchyGeneration();
        for (var index = 0; index < subtree.Count; index++)
        {
            var entity = subtree[index];
            // Each value reads the parent's current flag, so an entity listed after its parent
            // sees the parent's recomputed value; this entity now has no parent, so its flag
            // equals _enabled.
            entity._enabledInHierarchy = entity._enabled && (entity.Parent is null || entity.Parent._enabledInHierarchy);
        }
    }

    /// <summary>
    /// Reference search; -1 when there is no parent or the child is absent.
    /// </summary>
    private static int GraphChildIndex(Scene.GraphNode? parent, Scene.GraphNode child)
    {
        if (parent is null) return -1;
        var children = parent.Children;
        for (var index = 0; index < children.Count; index++)
            if (ReferenceEquals(children[index], child)) return index;
        return -1;
    }

    /// <summary>
    /// A negative index appends; a larger index is clamped, so index 5 with 3 children inserts at
    /// 3.
    /// </summary>
    private static void RestoreGraphParent(Scene.GraphNode child, Scene.GraphNode? parent, int index)
    {
        if (parent is null) child.SetParent(null);
        else if (index < 0) parent.AddChild(child);
        else parent.InsertChild(Math.Min(index, parent.Children.Count), child);
    }

    /// <summary>
    /// Position in the gameplay parent's child list, or -1 for a root.
    /// </summary>
    internal int GetSaveGameplaySiblingSlot() => Parent?._children.IndexOf(this) ?? -1;

    /// <summary>
    /// Position among the graph parent's children, or -1 when unparented.
    /// </summary>
    internal int GetSaveGraphSiblingSlot() => GraphChildIndex(Node.Parent, Node);

    internal void RestoreSaveGameplayParent(Entity? parent)
    {
        // Goes through SetParent, so all its prohibition checks and enabled-state callbacks apply.
        if (!ReferenceEquals(Parent, parent)) SetParent(parent);
    }

    internal void RestoreSaveGraphParent(Scene.GraphNode? parent)
    {
        // Changes only the graph parent, not the gameplay parent.
        if (ReferenceEquals(Node.Parent, parent)) return;
        Node.SetParent(parent);
        AdvanceHierarchyGeneration();
    }

    /// <summary>
    /// Expects the gameplay parent to be restored first; a root must carry slot -1 and a parented
    /// entity a slot inside the parent's current child count.
    /// </summary>
    internal void RestoreSaveGameplaySiblingSlot(Entity? parent, int slot)
    {
        if (parent is null)
        {
            if (slot != -1)
                throw new InvalidOperationException("A root save target cannot have a gameplay sibling slot.");
            return;
        }

        if (slot < 0)
            throw new InvalidOperationException("A parented save target must have a gameplay sibling slot.");
        if (!ReferenceEquals(Parent, parent))
            throw new InvalidOperationException("The restored gameplay parent does not match its captured parent.");
        var currentSlot = parent._children.IndexOf(this);
        if (currentSlot < 0)
            throw new InvalidOperationException("The restored gameplay parent does not contain its child.");
        if (slot >= parent._children.Count)
            throw new InvalidOperationException("The captured gameplay sibling slot no longer exists.");
        // The range checks above already keep slot inside the list.
        var clampedSlot = slot;
        if (currentSlot == clampedSlot) return;
        // Example: children [A, B, C] with this as C at 2 and slot 0: removal gives [A, B],
        // insertion gives [C, A, B].
        parent._children.RemoveAt(currentSlot);
        parent._children.Insert(clampedSlot, this);
        AdvanceHierarchyGeneration();
    }

    /// <summary>
    /// Graph counterpart of RestoreSaveGameplaySiblingSlot: validates the slot, then detaches and
    /// reinserts the node at that position.
    /// </summary>
    internal void RestoreSaveGraphSiblingSlot(Scene.GraphNode? parent, int slot)
    {
        if (parent is null)
        {
            if (slot != -1)
                throw new InvalidOperationException("An unparented save node cannot have a sibling slot.");
            return;
        }

        if (slot < 0)
            throw new InvalidOperationException("A parented save node must have a sibling slot.");
        if (!ReferenceEquals(Node.Parent, parent))
            throw new InvalidOperationException("The restored transform parent does not match its captured parent.");
        var currentSlot = GraphChildIndex(parent, Node);
        if (currentSlot < 0)
            throw new InvalidOperationException("The restored transform parent does not contain its child.");
        if (slot >= parent.Children.Count)
            throw new InvalidOperationException("The captured transform sibling slot no longer exists.");
        var clampedSlot = slot;
        if (currentSlot == clampedSlot) return;
        Node.SetParent(null);
        parent.InsertChild(clampedSlot, Node);
        AdvanceHierarchyGeneration();
    }

    /// <summary>
    /// Checks destruction, self-parenting and cycles, the prohibitions on this entity, the child's
    /// subtree and its old parent, and world compatibility, then records the previous placement so
    /// a failed adoption can be put back.
    /// </summary>
    public void AddChild(Entity child)
    {
        ArgumentNullException.ThrowIfNull(child);
        if (_destroyed || child._destroyed)
            throw new InvalidOperationException("Destroyed entities cannot participate in a hierarchy.");
        if (ReferenceEquals(child, this)) throw new InvalidOperationException("An entity cannot parent itself.");
        // Walks ancestors from this entity upward: with A over B over C, C.AddChild(A) reaches A
        // and throws.
        for (Entity? probe = this; probe is not null; probe = probe.Parent)
            if (ReferenceEquals(probe, child))
                throw new InvalidOperationException("An entity cannot be parented under one of its descendants.");
        ThrowIfHierarchyMutationProhibited();
        child.ThrowIfHierarchyMutationProhibitedForSubtree();

        var oldParent = child.Parent;
        oldParent?.ThrowIfHierarchyMutationProhibited();

        var currentWorld = World;
        // A standalone parent cannot adopt a child that belongs to a world; a parent in a world
        // lets that world validate the incoming subtree.
        if (currentWorld is null)
        {
            if (child.World is not null)
                throw new InvalidOperationException("A standalone parent cannot adopt an entity that is live in a world.");
        }
        else
        {
            currentWorld.ValidateSubtreeCanJoin(child);
        }

        var previousGraphParent = child.Node.Parent;
        var previousGraphIndex = GraphChildIndex(previousGraphParent, child.Node);
        var previousGameplayIndex = oldParent is null ? -1 : oldParent._children.IndexOf(child);
        var preservedInHierarchy = child._enabledInHierarchy;
        // False when the child is already under this entity in both trees; a failure then rethrows
        // without rollback.
        var relationshipChanged = !ReferenceEquals(child.Parent, this) ||
                                  !ReferenceEquals(child.Node.Parent, Node);
        try
        {
            Node.AddChild(child.Node);
            // The gameplay lists change only when the parent differs, so adopting an existing
            // child keeps its slot in _children.
            if (!ReferenceEquals(child.Parent, this))
            {
                child.Parent?._children.Remove(child);
                child.Parent = this;
                _children.Add(child);
            }
            child.AdvanceHierarchyGeneration();
            // The child's effective state becomes this entity's effective state combined with its
            // own flag, running enable or disable callbacks across its subtree.
            child.SetEnabledInHierarchy(_enabledInHierarchy && child._enabled);
            // The world, if any, is given the subtree after hierarchy and enabled state are
            // settled.
            World?.AddSubtree(child);
        }
        catch (Exception exception)
        {
            if (!relationshipChanged) throw;

            List<Exception>? recoveryFailures = [exception];
            try
            {
                _children.Remove(child);
                child.Parent = oldParent;
                if (oldParent is not null)
                {
                    // Reinserts at the old position, clamped to the current count, or appends when
                    // there was no previous position.
                    var insertionIndex = previousGameplayIndex < 0
                        ? oldParent._children.Count
                        : Math.Min(previousGameplayIndex, oldParent._children.Count);
                    oldParent._children.Insert(insertionIndex, child);
                }

                // Graph placement, generation and enabled state are restored after the gameplay
                // lists.
                RestoreGraphParent(child.Node, previousGraphParent, previousGraphIndex);
                child.AdvanceHierarchyGeneration();
                if (child._enabledInHierarchy != preservedInHierarchy)
                    child.SetEnabledInHierarchy(preservedInHierarchy);
            }
            catch (Exception recoveryException)
            {
                AddLifecycleFailure(ref recoveryFailures, recoveryException);
            }

            ThrowLifecycleFailures("Hierarchy adoption and rollback failed.", recoveryFailures);
            throw;
        }
    }

    public void SetParent(Entity? parent)
    {
        // A non-null parent takes the AddChild path with all its checks; only detaching to root is
        // handled here.
        if (ReferenceEquals(parent, this)) throw new InvalidOperationException("An entity cannot parent itself.");
        if (parent is not null)
        {
            parent.AddChild(this);
            return;
        }

        ThrowIfHierarchyMutationProhibitedForSubtree();
        var oldParent = Parent;
        oldParent?.ThrowIfHierarchyMutationProhibited();
        var previousGraphParent = Node.Parent;
        var previousGraphIndex = GraphChildIndex(previousGraphParent, Node);
        var previousGameplayIndex = oldParent is null ? -1 : oldParent._children.IndexOf(this);
        var preservedInHierarchy = _enabledInHierarchy;
        try
        {
            oldParent?._children.Remove(this);
            Parent = null;
            // Inside a world the node moves under the world's root node; outside it, the node is
            // left unparented.
            if (World is not null) World.Root.AddChild(Node);
            else Node.SetParent(null);
            AdvanceHierarchyGeneration();
            // With no parent the effective state equals the entity's own flag.
            SetEnabledInHierarchy(_enabled);
        }
        catch (Exception exception)
        {
            List<Exception>? recoveryFailures = [exception];
            try
            {
                Parent = oldParent;
                if (oldParent is not null)
                {
                    // Removes before reinserting so the entity is not listed twice if the earlier
                    // removal never ran.
                    oldParent._children.Remove(this);
                    var insertionIndex = previousGameplayIndex < 0
                        ? oldParent._children.Count
                        : Math.Min(previousGameplayIndex, oldParent._children.Count);
                    oldParent._children.Insert(insertionIndex, this);
                }

                RestoreGraphParent(Node, previousGraphParent, previousGraphIndex);
                AdvanceHierarchyGeneration();
                if (_enabledInHierarchy != preservedInHierarchy)
                    SetEnabledInHierarchy(preservedInHierarchy);
            }
            catch (Exception recoveryException)
            {
                AddLifecycleFailure(ref recoveryFailures, recoveryException);
            }

            ThrowLifecycleFailures("Hierarchy reparenting and rollback failed.", recoveryFailures);
            throw;
        }
    }

    /// <summary>
    /// Every entity in the subtree gets a new generation, so anything holding an older value can
    /// tell the shape changed.
    /// </summary>
    private void AdvanceHierarchyGeneration()
    {
        HierarchyGeneration++;
        for (var index = 0; index < _children.Count; index++) _children[index].AdvanceHierarchyGeneration();
    }

    private void ThrowIfHierarchyMutationProhibited()
    {
        // A pooled subtree keeps a fixed shape unless its pool root is Rolling or Compromised.
        if (PoolRoot is { PoolState: not (EntityPoolState.Rolling or EntityPoolState.Compromised) })
        {
            throw new InvalidOperationException(
                "An entity-pool subtree has an immutable hierarchy shape.");
        }

        ThrowIfLifecycleMutationProhibited();
    }

    /// <summary>
    /// Blocks lifecycle or hierarchy changes during save-application callbacks, reservations,
    /// pending replacements, teardown and after destruction.
    /// </summary>
    private void ThrowIfLifecycleMutationProhibited()
    {
        ThrowIfSaveApplicationCallbackMutation();
        if (_lifecycleReservationDepth != 0)
            throw new InvalidOperationException("The entity hierarchy cannot change during lifecycle callback dispatch.");
        if (_componentReplacementReservations != 0)
            throw new InvalidOperationException("The entity hierarchy cannot change during a prepared component-replacement transaction.");
        if (MembershipTransitioning)
            throw new InvalidOperationException("The entity hierarchy cannot change during world-membership teardown.");
        if (_destroyed)
            throw new InvalidOperationException("A destroyed entity cannot change hierarchy state.");
    }

    /// <summary>
    /// Skips the guards and reservations and appends failures to the caller's list, for use inside
    /// pool removal.
    /// </summary>
    internal void DisableForPoolRemoval(ref List<Exception>? failures)
    {
        _enabled = false;
        SetEnabledInHierarchyCore(false, ref failures);
    }

    /// <summary>
    /// Applies the hierarchy check to this entity and every descendant.
    /// </summary>
    private void ThrowIfHierarchyMutationProhibitedForSubtree()
    {
        ThrowIfHierarchyMutationProhibited();
        for (var index = 0; index < _children.Count; index++) _children[index].ThrowIfHierarchyMutationProhibitedForSubtree();
    }

    private void ThrowIfLifecycleMutationProhibitedForSubtree()
    {
        ThrowIfLifecycleMutationProhibited();
        for (var index = 0; index < _children.Count; index++) _children[index].ThrowIfLifecycleMutationProhibitedForSubtree();
    }

    private void ValidateLifecycleSubtreeCanBeReserved()
    {
        // Also rejects any entity already holding a reservation, so ReserveLifecycleSubtree cannot
        // then throw partway.
        ThrowIfLifecycleMutationProhibitedForSubtree();
    }

    private static void ThrowIfSaveApplicationCallbackMutation() => World.ThrowIfSaveApplicationCallbackMutation();


    /// <summary>
    /// Reserves parents before children; ReleaseLifecycleSubtree releases in the opposite order.
    /// </summary>
    private void ReserveLifecycleSubtree()
    {
        BeginLifecycleReservation();
        for (var index = 0; index < _children.Count; index++) _children[index].ReserveLifecycleSubtree();
    }

    private void ReleaseLifecycleSubtree()
    {
        for (var index = _children.Count - 1; index >= 0; index--) _children[index].ReleaseLifecycleSubtree();
        EndLifecycleReservation();
    }

    internal void DispatchComponentEnabledChanged(Component component, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(component);
        // The component must both point at this entity and be in its list.
        if (!ReferenceEquals(component.Entity, this) || !HasAttachedComponent(component))
            throw new InvalidOperationException("Only an attached component can change its lifecycle enabled state.");
        // With the entity effectively disabled, nothing runs; SetEnabledInHierarchyCore enables
        // the component later when the hierarchy becomes active.
        if (!EnabledInHierarchy) return;

        // Joins a reservation already held by an outer transaction, otherwise opens and later
        // closes its own.
        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        List<Exception>? failures = null;
        try
        {
            var policy = ResolveLifecyclePolicy(component, null, out var executionDomain);
            if (enabled)
            {
                // Skips when the component already entered its enable phase, or when a policy
                // exists and has quarantined it.
                if (component.EnableEntered || policy is not null && policy.IsQuarantined(component)) return;
                try
                {
                    var result = InvokeEnableInitialization(component, policy, executionDomain);
                    CancelIfQuarantined(component, result, executionDomain);
                }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                    // A failed OnEnable is followed by OnDisable so EnableEntered is cleared.
                    try { InvokeDisableCleanup(component, policy); }
                    catch (Exception rollbackException)
                    {
                        AddLifecycleFailure(ref failures, rollbackException);
                    }
                }
            }
            else if (component.EnableEntered)
            {
                try { InvokeDisableCleanup(component, policy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }

        ThrowLifecycleFailures("Component enabled-state lifecycle transition failed.", failures);
    }

    /// <summary>Resolves the watchdog from explicit/current-owner context, or from this entity's exact world.</summary>
    private ScriptExecutionWatchdog? ResolveLifecyclePolicy(Component component, ScriptExecutionWatchdog? explicitPolicy,
        out WorldScheduler? executionDomain)
    {
        // Precedence: an explicit policy (with no execution domain), then this entity's world when
        // InWorld, then the ambient watchdog owner when both the owner and its watchdog are set;
        // null means callbacks run unwatched.
        if (explicitPolicy is not null)
        {
            executionDomain = null;
            return explicitPolicy;
        }

        if (InWorld)
        {
            var world = World;
            if (world is not null)
            {
                executionDomain = world.Scheduler;
                return world.ScriptExecutionWatchdog;
            }
        }

        var owner = ScriptExecutionWatchdog.CurrentOwner;
        var currentPolicy = ScriptExecutionWatchdog.CurrentOwnerWatchdog;
        if (owner is not null && currentPolicy is not null)
        {
            executionDomain = ScriptExecutionWatchdog.CurrentExecutionDomain;
            return currentPolicy;
        }

        executionDomain = null;
        return null;
    }


    /// <summary>
    /// Opens a save-application callback scope, takes a watchdog lease when there is a policy,
    /// bumps the attachment generation and marks the component attached before OnAttach runs.
    /// </summary>
    private static ScriptExecutionResult InvokeAttachInitialization(Component component,
        ScriptExecutionWatchdog? policy, WorldScheduler? executionDomain)
    {
        using var _ = World.EnterSaveApplicationCallback(component, false, false);
        var lease = default(ScriptExecutionLease);
        // If the policy refuses the lease, OnAttach does not run and AttachEntered is not set; a
        // constructed result is returned instead.
        if (policy is not null && !policy.TryBeginInitialization(component, ScriptExecutionPhase.Attach,
                executionDomain, out lease))
            return new ScriptExecutionResult(true, false, false, 0, 0);

        component.AttachmentGeneration++;
        // If the increment wraps to zero it is moved to one, so the value left by an attach is not
        // zero.
        if (component.AttachmentGeneration == 0) component.AttachmentGeneration = 1;
        // Set before OnAttach, so a throwing OnAttach still leaves the flag for cleanup to run
        // OnDetach.
        component.AttachEntered = true;
        var result = default(ScriptExecutionResult);
        if (policy is null) { component.OnAttach(); return result; }
        try { component.OnAttach(); }
        finally
        {
            // The lease ends and quarantine cancellation runs even when OnAttach throws.
            result = policy.End(ref lease);
            CancelIfQuarantined(component, policy, executionDomain);
        }

        return result;
    }

    private static ScriptExecutionResult InvokeEnableInitialization(Component component,
        ScriptExecutionWatchdog? policy, WorldScheduler? executionDomain)
    {
        // Same lease pattern as attach, marking EnableEntered before OnEnable runs.
        using var _ = World.EnterSaveApplicationCallback(component, false, true);
        var lease = default(ScriptExecutionLease);
        if (policy is not null && !policy.TryBeginInitialization(component, ScriptExecutionPhase.Enable,
                executionDomain, out lease))
            return new ScriptExecutionResult(true, false, false, 0, 0);

        component.EnableEntered = true;
        var result = default(ScriptExecutionResult);
        if (policy is null) { component.OnEnable(); return result; }
        try { component.OnEnable(); }
        finally
        {
            result = policy.End(ref lease);
            CancelIfQuarantined(component, policy, executionDomain);
        }

        return result;
    }

    private static ScriptExecutionResult InvokeWorldEnterInitialization(Component component, World world,
        ScriptExecutionWatchdog? policy, WorldScheduler? executionDomain)
    {
        using var _ = World.EnterSaveApplicationCallback(component, false, false);
        var lease = default(ScriptExecutionLease);
        if (policy is not null && !policy.TryBeginInitialization(component, ScriptExecutionPhase.WorldEnter,
                executionDomain, out lease))
            return new ScriptExecutionResult(true, false, false, 0, 0);

        component.WorldEntered = true;
        // Records the world and membership generation of this entry; DispatchWorldExitCallbacks
        // and DispatchWorldEnterCallbacks match on both.
        component.WorldNotificationWorld = world;
        component.WorldAdmissionGeneration = component.Entity!.MembershipGeneration;
        var result = default(ScriptExecutionResult);
        if (policy is null) { component.OnWorldEnter(world); return result; }
        try { component.OnWorldEnter(world); }
        finally
        {
            result = policy.End(ref lease);
            CancelIfQuarantined(component, policy, executionDomain);
        }

        return result;
    }

    private static ScriptExecutionResult InvokePoolSpawnInitialization(Component component, IPoolable poolable,
        ScriptExecutionWatchdog policy, WorldScheduler executionDomain)
    {
        using var _ = World.EnterSaveApplicationCallback(component, false, false);
        // Pool spawn needs a real policy and uses TryBeginOperation rather than the initialization
        // lease.
        if (!policy.TryBeginOperation(component, ScriptExecutionPhase.PoolSpawn, executionDomain, out var lease))
            return new ScriptExecutionResult(true, false, false, 0, 0);

        component.PoolSpawnGeneration++;
        // Zero is skipped on wraparound, as with AttachmentGeneration.
        if (component.PoolSpawnGeneration == 0) component.PoolSpawnGeneration = 1;
        component.PoolSpawnEntered = true;
        ScriptExecutionResult result = default;
        try { poolable.OnSpawn(); }
        finally
        {
            result = policy.End(ref lease);
            CancelIfQuarantined(component, policy, executionDomain);
        }

        return result;
    }

    /// <summary>
    /// Runs OnDespawn under a cleanup lease when there is a policy; the flag is cleared in finally
    /// even if OnDespawn throws.
    /// </summary>
    private static void InvokePoolDespawnCleanup(Component component, IPoolable poolable,
        ScriptExecutionWatchdog? policy)
    {
        using var _ = World.EnterSaveApplicationCallback(component, allowOwnedSchedulerCancellation: true);
        try
        {
            if (policy is null) { poolable.OnDespawn(); return; }
            var lease = policy.BeginCleanup(component, ScriptExecutionPhase.PoolDespawn);
            try { poolable.OnDespawn(); }
            finally { policy.End(ref lease); }
        }
        finally
        {
            component.PoolSpawnEntered = false;
            CancelIfQuarantined(component, policy, null);
        }
    }

    /// <summary>
    /// Cleanup counterpart of enable; EnableEntered is cleared in finally regardless of how
    /// OnDisable ends.
    /// </summary>
    private static void InvokeDisableCleanup(Component component, ScriptExecutionWatchdog? policy)
    {
        using var _ = World.EnterSaveApplicationCallback(component, allowOwnedSchedulerCancellation: true);
        try
        {
            if (policy is null) { component.OnDisable(); return; }
            var lease = policy.BeginCleanup(component, ScriptExecutionPhase.Disable);
            try { component.OnDisable(); }
            finally { policy.End(ref lease); }
        }
        finally
        {
            component.EnableEntered = false;
            CancelIfQuarantined(component, policy, null);
        }
    }

    private static void InvokeWorldExitCleanup(Component component, World? world, ScriptExecutionWatchdog? policy)
    {
        using var _ = World.EnterSaveApplicationCallback(component, allowOwnedSchedulerCancellation: true);
        try
        {
            // A missing world throws, but the finally block still clears the world flags.
            if (world is null) throw new InvalidOperationException("An entered world lifecycle has no exact cleanup world.");
            if (policy is null) { component.OnWorldExit(world); return; }
            var lease = policy.BeginCleanup(component, ScriptExecutionPhase.WorldExit);
            try { component.OnWorldExit(world); }
            finally { policy.End(ref lease); }
        }
        finally
        {
            component.WorldEntered = false;
            component.WorldNotificationWorld = null;
            // Admission generation is reset to 0 with the world link.
            component.WorldAdmissionGeneration = 0;
            CancelIfQuarantined(component, policy, null);
        }
    }

    private static void InvokeDetachCleanup(Component component, ScriptExecutionWatchdog? policy)
    {
        using var _ = World.EnterSaveApplicationCallback(component, allowOwnedSchedulerCancellation: true);
        try
        {
            if (policy is null) { component.OnDetach(); return; }
            var lease = policy.BeginCleanup(component, ScriptExecutionPhase.Detach);
            try { component.OnDetach(); }
            finally { policy.End(ref lease); }
        }
        finally
        {
            // AttachEntered is cleared even if OnDetach throws.
            component.AttachEntered = false;
            CancelIfQuarantined(component, policy, null);
        }
    }

    /// <summary>
    /// Has no Entered flag, so callers decide whether it runs; quarantine cancellation happens only
    /// on the policy path.
    /// </summary>
    private static void InvokeDestroyCleanup(Component component, ScriptExecutionWatchdog? policy)
    {
        using var _ = World.EnterSaveApplicationCallback(component, allowOwnedSchedulerCancellation: true);
        if (policy is null) { component.OnDestroy(); return; }
        var lease = policy.BeginCleanup(component, ScriptExecutionPhase.Destroy);
        try { component.OnDestroy(); }
        finally
        {
            policy.End(ref lease);
            CancelIfQuarantined(component, policy, null);
        }
    }

    /// <summary>
    /// Acts on a callback's result: cancels through the world while the owner is InWorld, otherwise
    /// best-effort through the execution domain for scripts.
    /// </summary>
    private static void CancelIfQuarantined(Component component, in ScriptExecutionResult result,
        WorldScheduler? executionDomain)
    {
        if (!result.Quarantined) return;
        if (component.Entity is { InWorld: true, World: { } world }) world.CancelOwnedCallbacks(component);
        else if (component is ScriptComponent script) executionDomain?.CancelOwnedBestEffort(script);
    }

    /// <summary>Cancels owned callbacks whenever the component's attachment is quarantined.</summary>
    private static void CancelIfQuarantined(Component component, ScriptExecutionWatchdog? policy,
        WorldScheduler? executionDomain)
    {
        // Asks the policy directly, so it also acts when no result is available.
        if (policy is null || !policy.IsQuarantined(component)) return;
        if (component.Entity is { InWorld: true, World: { } world })
            world.CancelOwnedCallbacks(component);
        else if (component is ScriptComponent script)
            executionDomain?.CancelOwnedBestEffort(script);
    }


    /// <summary>
    /// Allocates the list on the first failure, keeping the no-failure path free of allocation.
    /// </summary>
    private static void AddLifecycleFailure(ref List<Exception>? failures, Exception failure)
    {
        (failures ??= []).Add(failure);
    }

    /// <summary>
    /// Null or empty lists are a no-op; one failure is rethrown with its original stack; several
    /// are wrapped with the given message.
    /// </summary>
    private static void ThrowLifecycleFailures(string message, List<Exception>? failures)
    {
        if (failures is { Count: 1 })
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures is { Count: > 1 })
            throw new AggregateException(message, failures);
    }

    internal void OnAddedToWorld(World world, int index)
    {
        ArgumentNullException.ThrowIfNull(world);
        // A public or applicator-level discrete mutation enters as its own complete transaction. Nested addition
        // inside an active membership transaction shares that exact transaction and its single closing dispatch.
        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        var membershipEstablished = false;
        try
        {
            // Indexes components without callbacks; membershipEstablished tells the outer filter
            // whether World must be cleared on failure.
            EstablishWorldMembership(world, index);
            membershipEstablished = true;
            try { DispatchWorldEnterCallbacks(world); }
            catch (Exception exception)
            {
                List<Exception>? failures = [exception];
                // Undo mirrors teardown: deindex, cancel owned callbacks, world-exit callbacks,
                // then clear membership, each failure collected.
                try { DeindexWorldComponents(world); }
                catch (Exception deindexException)
                {
                    AddLifecycleFailure(ref failures, deindexException);
                }

                for (var componentIndex = 0; componentIndex < _components.Count; componentIndex++) world.CancelOwnedCallbacks(_components[componentIndex]);
                try { DispatchWorldExitCallbacks(world); }
                catch (Exception exitException)
                {
                    AddLifecycleFailure(ref failures, exitException);
                }

                try { ClearWorldMembership(world); }
                catch (Exception clearException)
                {
                    AddLifecycleFailure(ref failures, clearException);
                }

                ThrowLifecycleFailures("World admission and rollback failed.", failures);
                throw;
            }
        }
        catch when (membershipEstablished && ReferenceEquals(World, world))
        {
            // Clears World and WorldIndex if a failure left them pointing at this world after
            // membership was established.
            World = null;
            WorldIndex = -1;
            throw;
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }
    }

    internal void OnRemovedFromWorld()
    {
        // Captured once so every teardown step targets the same world.
        var removalWorld = World;
        if (removalWorld is null)
        {
            // With no world only the index is reset, with no callbacks.
            WorldIndex = -1;
            return;
        }

        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        List<Exception>? failures = null;
        try
        {
            try { DeindexWorldComponents(removalWorld); }
            catch (Exception exception)
            {
                AddLifecycleFailure(ref failures, exception);
            }

            // Owned callbacks are cancelled before world-exit callbacks run.
            for (var index = 0; index < _components.Count; index++) removalWorld.CancelOwnedCallbacks(_components[index]);
            try { DispatchWorldExitCallbacks(removalWorld); }
            catch (Exception exception)
            {
                AddLifecycleFailure(ref failures, exception);
            }
        }
        finally
        {
            // Membership is cleared even when earlier steps threw; failures are raised after the
            // reservation is released.
            try { ClearWorldMembership(removalWorld); }
            catch (Exception exception)
            {
                AddLifecycleFailure(ref failures, exception);
            }

            if (createdReservation) EndLifecycleReservation();
        }

        ThrowLifecycleFailures("World membership teardown failed.", failures);
    }

    /// <summary>Establishes actual world ownership and routes component structure without lifecycle callbacks.</summary>
    internal void EstablishWorldMembership(World world, int index)
    {
        // Rejects an entity that already has a world or an index, and a negative index.
        ArgumentNullException.ThrowIfNull(world);
        if (World is not null || WorldIndex >= 0)
            throw new InvalidOperationException("The entity already has an established world membership.");
        if (index < 0) throw new ArgumentOutOfRangeException(nameof(index));
        // Incremented before any indexing and not reverted on failure, so each attempt gets a
        // distinct generation.
        MembershipGeneration++;
        World = world;
        WorldIndex = index;
        var added = 0;
        try
        {
            // Example: with three components, if the second OnComponentAdded throws, added is 1
            // and only the first is removed below.
            for (; added < _components.Count; added++) world.OnComponentAdded(_components[added]);
        }
        catch (Exception exception)
        {
            List<Exception>? failures = [exception];
            // Removes the indexed components in reverse order, then resets World and WorldIndex
            // before throwing.
            for (var removeIndex = added - 1; removeIndex >= 0; removeIndex--)
            {
                try { world.OnComponentRemoved(_components[removeIndex]); }
                catch (Exception removeException)
                {
                    AddLifecycleFailure(ref failures, removeException);
                }
            }

            World = null;
            WorldIndex = -1;
            ThrowLifecycleFailures("World membership structure could not be established.", failures);
        }
    }

    /// <summary>Dispatches connected lifecycle callbacks only for ordinary component field-initializer state.</summary>
    internal void DispatchWorldEnterCallbacks(World world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Requires World to be this world and an index, but not InWorld, so it can run while
        // membership is still transitioning.
        if (!ReferenceEquals(World, world) || WorldIndex < 0)
            throw new InvalidOperationException("World-entry callbacks require the entity's exact live world membership.");

        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        try
        {
            for (var componentIndex = 0; componentIndex < _components.Count; componentIndex++)
            {
                var component = _components[componentIndex];
                // Skips components already entered into this world during the current membership
                // generation, so repeated dispatch does not enter them twice.
                if (component.WorldEntered && ReferenceEquals(component.WorldNotificationWorld, world) &&
                    component.WorldAdmissionGeneration == MembershipGeneration) continue;
                var policy = world.ScriptExecutionWatchdog;
                if (policy.IsQuarantined(component)) continue;
                // A component that should be active is enabled before it enters the world.
                if (component.Enabled && EnabledInHierarchy && !component.EnableEntered)
                {
                    try
                    {
                        var enableResult = InvokeEnableInitialization(component, policy, world.Scheduler);
                        CancelIfQuarantined(component, enableResult, world.Scheduler);
                        // A component quarantined by OnEnable skips world-enter and the loop moves
                        // on.
                        if (enableResult.Quarantined) continue;
                    }
                    catch (Exception exception)
                    {
                        List<Exception>? failures = [exception];
                        try { InvokeDisableCleanup(component, policy); }
                        catch (Exception cleanupException)
                        {
                            AddLifecycleFailure(ref failures, cleanupException);
                        }

                        // An enable failure runs OnDisable and stops the dispatch by throwing;
                        // later components are not entered.
                        ThrowLifecycleFailures("World-admission enabling failed.", failures);
                        throw;
                    }
                }

                // A quarantined world-enter result cancels owned callbacks without stopping the
                // loop.
                var result = InvokeWorldEnterInitialization(component, world, policy, world.Scheduler);
                CancelIfQuarantined(component, result, world.Scheduler);
            }
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }
    }

    internal void DispatchPoolSpawnCallbacks(World world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (!ReferenceEquals(World, world) || !InWorld)
            throw new InvalidOperationException("Pool-spawn callbacks require the entity's exact live world membership.");
        // The pool life flag may not be entered twice.
        if (_poolSpawnActive)
            throw new InvalidOperationException("An entity cannot enter the same pool life twice.");

        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        // Set before the callbacks and not cleared if one throws.
        _poolSpawnActive = true;
        try
        {
            var policy = world.ScriptExecutionWatchdog;
            for (var index = 0; index < _components.Count; index++)
            {
                var component = _components[index];
                // Components already in a pool life are not spawned again.
                if (component is IPoolable poolable && !component.PoolSpawnEntered)
                {
                    var result = InvokePoolSpawnInitialization(component, poolable, policy, world.Scheduler);
                    CancelIfQuarantined(component, result, world.Scheduler);
                }
            }
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }
    }

    internal void DispatchPoolDespawnCallbacks(World world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Requires only World equality, not InWorld, so it can run during membership teardown.
        if (!ReferenceEquals(World, world))
            throw new InvalidOperationException("Pool-despawn callbacks require the entity's exact notification world.");

        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        // Cleared first so components attached afterwards do not get OnSpawn.
        _poolSpawnActive = false;
        List<Exception>? failures = null;
        try
        {
            // Visits components in reverse list order, continuing past failures and raising them
            // together afterwards.
            for (var index = _components.Count - 1; index >= 0; index--)
            {
                var component = _components[index];
                if (!component.PoolSpawnEntered) continue;
                if (component is not IPoolable poolable)
                {
                    component.PoolSpawnEntered = false;
                    continue;
                }

                try { InvokePoolDespawnCleanup(component, poolable, world.ScriptExecutionWatchdog); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }

        ThrowLifecycleFailures("Pool-despawn lifecycle dispatch failed.", failures);
    }


    internal void DispatchSaveSerialize(Component component, Lornera.Engine.Net.Serialization.Writer writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // ValidateSaveCallback rejects any held reservation, so the Begin call below opens a fresh
        // one.
        var world = ValidateSaveCallback(component);
        BeginLifecycleReservation();
        try
        {
            using var _ = World.EnterSaveApplicationCallback(component, false, false);
            var policy = world.ScriptExecutionWatchdog;
            var lease = default(ScriptExecutionLease);
            // A refused lease means the component cannot serialize, which throws instead of
            // writing partial data.
            if (!policy.TryBeginOperation(component, ScriptExecutionPhase.SaveSerialize, world.Scheduler, out lease))
                throw new InvalidOperationException("A quarantined component cannot serialize save state.");
            try { component.OnSerializeSave(writer); }
            finally
            {
                var result = policy.End(ref lease);
                CancelIfQuarantined(component, result, world.Scheduler);
            }
        }
        finally
        {
            EndLifecycleReservation();
        }
    }

    internal void DispatchSaveDeserialize(Component component, Lornera.Engine.Net.Serialization.Reader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var world = ValidateSaveCallback(component);
        BeginLifecycleReservation();
        // Deserializes under the world's watchdog; refusal by the watchdog throws.
        try { InvokeSaveDeserialize(component, reader, world.ScriptExecutionWatchdog, world.Scheduler); }
        finally { EndLifecycleReservation(); }
    }

    internal void DispatchSaveRollbackDeserialize(Component component, Lornera.Engine.Net.Serialization.Reader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var world = ValidateSaveCallback(component);
        BeginLifecycleReservation();
        try
        {
            // The rollback variant takes a save-rollback lease instead of asking for permission,
            // so the refusal path is not used.
            InvokeSaveDeserialize(component, reader, world.ScriptExecutionWatchdog, world.Scheduler,
                allowQuarantinedRollback: true);
        }
        finally { EndLifecycleReservation(); }
    }

    private static ScriptExecutionResult InvokeSaveDeserialize(Component component,
        Lornera.Engine.Net.Serialization.Reader reader, ScriptExecutionWatchdog policy,
        WorldScheduler? executionDomain, bool allowQuarantinedRollback = false)
    {
        using var _ = World.EnterSaveApplicationCallback(component, false, false);
        // Rollback deserialization uses BeginSaveRollback; the normal path throws when
        // TryBeginOperation declines.
        var lease = allowQuarantinedRollback
            ? policy.BeginSaveRollback(component, executionDomain)
            : policy.TryBeginOperation(component, ScriptExecutionPhase.SaveDeserialize, executionDomain,
                out var acquired)
                ? acquired
                : throw new InvalidOperationException("A quarantined component cannot deserialize save state.");
        var result = default(ScriptExecutionResult);
        try { component.OnDeserializeLoad(reader); }
        finally
        {
            // The lease ends and quarantine cancellation runs even when OnDeserializeLoad throws.
            result = policy.End(ref lease);
            CancelIfQuarantined(component, result, executionDomain);
        }

        return result;
    }

    private World ValidateSaveCallback(Component component)
    {
        ArgumentNullException.ThrowIfNull(component);
        // Checks run in order: no nesting, real attachment, exact live membership, no replacement
        // or teardown in progress.
        if (HasLifecycleReservation)
            throw new InvalidOperationException("Save callbacks cannot nest inside another lifecycle transaction.");
        if (!ReferenceEquals(component.Entity, this) || !HasAttachedComponent(component))
            throw new InvalidOperationException("Only an attached component can participate in save callbacks.");
        if (!InWorld || World is not { } world)
            throw new InvalidOperationException("Save callbacks require an exact live world membership.");
        if (HasComponentReplacementReservation || MembershipTransitioning)
            throw new InvalidOperationException("Save callbacks cannot run during structural component/world transactions.");
        return world;
    }

    internal void DeindexWorldComponents(World world)
    {
        ArgumentNullException.ThrowIfNull(world);
        if (!ReferenceEquals(World, world))
            throw new InvalidOperationException("Components can only be deindexed from their exact owning world.");
        List<Exception>? failures = null;
        // Continues past failures so every component is deindexed before they are reported.
        for (var index = 0; index < _components.Count; index++)
        {
            try { world.OnComponentRemoved(_components[index]); }
            catch (Exception exception)
            {
                AddLifecycleFailure(ref failures, exception);
            }
        }

        ThrowLifecycleFailures("World component deindexing failed.", failures);
    }

    internal void DispatchWorldExitCallbacks(World world)
    {
        ArgumentNullException.ThrowIfNull(world);
        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        List<Exception>? failures = null;
        try
        {
            for (var componentIndex = 0; componentIndex < _components.Count; componentIndex++)
            {
                var component = _components[componentIndex];
                // Only components whose recorded world and admission generation match this
                // entity's current membership receive OnWorldExit.
                if (!component.WorldEntered || !ReferenceEquals(component.WorldNotificationWorld, world) ||
                    component.WorldAdmissionGeneration != MembershipGeneration) continue;
                try { InvokeWorldExitCleanup(component, world, world.ScriptExecutionWatchdog); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }

        ThrowLifecycleFailures("World-exit lifecycle dispatch failed.", failures);
    }

    internal void ClearWorldMembership(World world)
    {
        ArgumentNullException.ThrowIfNull(world);
        // Allowed when membership is already cleared; MembershipGeneration is left unchanged.
        if (World is not null && !ReferenceEquals(World, world))
            throw new InvalidOperationException("A stale world cannot clear another world's entity membership.");
        World = null;
        WorldIndex = -1;
    }

    internal void DispatchDetach(ScriptExecutionWatchdog? policy = null)
    {
        // Set before any callback, so a nested or repeated call returns at once.
        if (_destroyed) return;
        _destroyed = true;
        var createdReservation = !HasLifecycleReservation;
        if (createdReservation) BeginLifecycleReservation();
        List<Exception>? failures = null;
        try
        {
            // Ends the pool life so no further OnSpawn happens on this entity.
            _poolSpawnActive = false;
            for (var index = 0; index < _components.Count; index++)
            {
                var component = _components[index];
                // An explicit policy wins over world or ambient resolution for every component.
                var componentPolicy = ResolveLifecyclePolicy(component, policy, out _);
                // Teardown runs pool despawn, disable and detach per component; world-exit is not
                // dispatched here.
                if (component.PoolSpawnEntered)
                {
                    if (component is IPoolable poolable)
                    {
                        try { InvokePoolDespawnCleanup(component, poolable, componentPolicy); }
                        catch (Exception exception)
                        {
                            AddLifecycleFailure(ref failures, exception);
                        }
                    }
                    else
                    {
                        component.PoolSpawnEntered = false;
                    }
                }

                if (component.EnableEntered)
                {
                    try { InvokeDisableCleanup(component, componentPolicy); }
                    catch (Exception exception)
                    {
                        AddLifecycleFailure(ref failures, exception);
                    }
                }

                if (component.AttachEntered)
                {
                    try { InvokeDetachCleanup(component, componentPolicy); }
                    catch (Exception exception)
                    {
                        AddLifecycleFailure(ref failures, exception);
                    }
                }
            }

            // OnDestroy runs for every component in a second pass, after all components have
            // finished detaching.
            for (var index = 0; index < _components.Count; index++)
            {
                var component = _components[index];
                var componentPolicy = ResolveLifecyclePolicy(component, policy, out _);
                try { InvokeDestroyCleanup(component, componentPolicy); }
                catch (Exception exception)
                {
                    AddLifecycleFailure(ref failures, exception);
                }
            }
        }
        finally
        {
            if (createdReservation) EndLifecycleReservation();
        }

        // Failures from every component are raised together after the reservation is released.
        ThrowLifecycleFailures("Entity teardown failed.", failures);
    }
}
