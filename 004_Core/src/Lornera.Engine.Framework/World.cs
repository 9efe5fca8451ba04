using System.Numerics;
using System.Linq;
using System.Text.Json.Nodes;
using Lornera.Engine.Core;
using Lornera.Engine.Core.Diagnostics;
using Lornera.Engine.Graphics;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

public sealed class World
{
    /// <summary>
    /// Save-application state is per thread. A transaction or callback on one thread is invisible
    /// to every other thread.
    /// </summary>
    [ThreadStatic]
    private static World? s_saveApplicationWorld;
    [ThreadStatic]
    private static int s_saveApplicationCallbackDepth;
    [ThreadStatic]
    private static Component? s_saveApplicationCallbackOwner;
    [ThreadStatic]
    private static bool s_allowOwnedSaveSchedulerCancellation;
    [ThreadStatic]
    private static bool s_allowRollbackSaveSchedulerAdmission;
    private readonly List<Entity> _entities = [];
    private readonly IReadOnlyList<Entity> _entityView;
    /// <summary>
    /// Each queued removal keeps the membership generation captured at Destroy time.
    /// </summary>
    private readonly List<(Entity Entity, long Generation)> _pendingRemove = [];
    private readonly Stack<List<Entity>> _subtreeBuffers = [];
    private readonly Stack<List<ScriptComponent>> _scriptOwnerBuffers = [];
    private readonly Stack<LookupBucket> _lookupBuckets = [];
    private readonly Dictionary<Guid, Entity> _byId = [];
    private readonly Dictionary<string, LookupBucket> _byName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LookupBucket> _byTag = new(StringComparer.Ordinal);
    private readonly Dictionary<Type, List<Component>> _byType = [];
    /// <summary>
    /// Keyed by query type. Each value lists the per-type component lists that are assignable to
    /// it.
    /// </summary>
    private readonly Dictionary<Type, List<List<Component>>> _queryCache = [];
    private readonly List<TickRegistration> _tickables = [];
    private bool _tickOrderDirty;
    private bool _ticking;
    private bool _driving;
    private bool _tickCompactNeeded;
    private string _name = "World";
    private readonly UiRuntime _ui;
    // The host installs its watchdog before attaching scripts.
    private ScriptExecutionWatchdog _scriptExecutionWatchdog;
    private long _nextUiCanvasOrder;
    /// <summary>
    /// Holds 0 or 1. It is changed only atomically, so two threads cannot both begin an application
    /// on this world.
    /// </summary>
    private int _saveApplicationDepth;
    private List<WorldTaskHandle>? _saveApplicationScheduledTasks;
    private List<WorldTaskHandle>? _saveRollbackRestorationTasks;
    private bool _rollingBackSaveScheduledTasks;
    private bool _saveApplicationRollbackRestored;

    public World()
        : this(0)
    {
    }

    public World(uint matchSeed)
    {
        // The view wraps the live list and reflects every admission and removal.
        _entityView = _entities.AsReadOnly();
        MatchSeed = matchSeed;
        // Root structure changes are routed through the same save-callback guard as world
        // mutations.
        Root = new GraphNode(ThrowIfSaveApplicationCallbackMutation) { Name = "WorldRoot" };
        _scriptExecutionWatchdog = new ScriptExecutionWatchdog(2d, 10, 64);
        // The scheduler is built on the same watchdog instance that the world uses for quarantine
        // checks.
        Scheduler = new WorldScheduler(_scriptExecutionWatchdog, 0);
        Events = new WorldEventBus(this);
        Scheduler.AttachWorldEventBus(Events);
        _ui = new UiRuntime(this);
    }
    /// <summary>The game-wide scene tree — everything's hung off this.</summary>
    public GraphNode Root { get; }
    /// <summary>
    /// Deterministic per-match seed. Game code that wants reproducible
    /// shuffles, AI rolls, or destruction calls should build its RNG off
    /// this value (typically combined with a clock-derived salt that the
    /// host injects through TickContext or a similar channel). Headless
    /// tests and replay recordings see the same MatchSeed across runs.
    /// </summary>
    public uint MatchSeed { get; }
    public Logger Logs { get; } = new(256);

    public Hud2D Hud { get; } = new();

    public List<string> PendingPreloads { get; } = [];

    public WorldEventBus Events { get; }

    public WorldScheduler Scheduler { get; }

    public string Name
    {
        get => _name;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Renaming the world counts as structural mutation, so it is rejected inside save
            // callbacks.
            ThrowIfSaveApplicationCallbackMutation();
            _name = value;
        }
    }

    /// <summary>
    /// Starts one editor-session apply transaction for this world.
    /// Save application has no constructible or asynchronous authority:
    /// during it, host-level structural mutation is rejected and overlapping
    /// applications cannot exist. Other staging worlds and the graph compatibility
    /// bridge remain normally mutable.
    /// </summary>
    internal void BeginSaveApplication()
    {
        // The thread-static checks come first. Any active transaction or callback on this thread
        // blocks a new application, even one for a different world.
        if (s_saveApplicationWorld is not null ||
            s_saveApplicationCallbackDepth != 0 ||
            s_saveApplicationCallbackOwner is not null ||
            s_allowOwnedSaveSchedulerCancellation ||
            s_allowRollbackSaveSchedulerAdmission)
        {
            throw new InvalidOperationException("Save applications cannot nest or start from a save callback.");
        }
        // The compare-exchange moves 0 to 1, so only one thread can hold this world's transaction.
        // Nothing thread-static has been written yet, so a failure here leaves no state behind.
        if (Interlocked.CompareExchange(ref _saveApplicationDepth, 1, 0) != 0)
        {
            throw new InvalidOperationException("A save application is already active for this world.");
        }
        // The thread-static world is set only after the per-world depth is won. All callback
        // checks key off this value.
        s_saveApplicationWorld = this;
    }

    internal void EndSaveApplication(bool committed)
    {
        if (_saveApplicationDepth != 1 ||
            !ReferenceEquals(s_saveApplicationWorld, this) ||
            s_saveApplicationCallbackDepth != 0 ||
            s_saveApplicationCallbackOwner is not null ||
            s_allowOwnedSaveSchedulerCancellation ||
            s_allowRollbackSaveSchedulerAdmission)
        {
            throw new InvalidOperationException("The save application transaction is not balanced.");
        }
        // Both lists are captured before the try, so the finally block clears exactly the sets
        // this transaction tracked, even when the commit check throws.
        var forwardTasks = _saveApplicationScheduledTasks;
        var rollbackRestorationTasks = _saveRollbackRestorationTasks;
        try
        {
            if (committed)
            {
                if (_rollingBackSaveScheduledTasks)
                    throw new InvalidOperationException("A rolling-back save application cannot commit.");
            }
            else
            {
                // The flag is raised before cancelling. Any scheduler admission attempted from
                // inside the cancellation callbacks then fails in
                // PrepareSaveApplicationSchedulerAdmission, because the plain callback scope
                // grants no rollback admission.
                _rollingBackSaveScheduledTasks = true;
                CancelSaveApplicationScheduledTasks(forwardTasks);
                // Tasks admitted solely by replaying rollback mementos have no
                // durable forward owner. Sweep them once, but retain the exact
                // journal and its rng_state suffix for idempotent Scheduler.Load.
                if (!_saveApplicationRollbackRestored)
                    CancelSaveApplicationScheduledTasks(rollbackRestorationTasks);
            }
        }
        finally
        {
            // Every thread-static flag and the depth are reset unconditionally. A failed commit or
            // cancellation still ends the transaction, and the original exception then propagates.
            _rollingBackSaveScheduledTasks = false;
            _saveApplicationRollbackRestored = false;
            forwardTasks?.Clear();
            rollbackRestorationTasks?.Clear();
            s_saveApplicationWorld = null;
            s_saveApplicationCallbackOwner = null;
            s_allowOwnedSaveSchedulerCancellation = false;
            s_allowRollbackSaveSchedulerAdmission = false;
            if (Interlocked.Exchange(ref _saveApplicationDepth, 0) != 1)
                throw new InvalidOperationException("The save application transaction is not balanced.");
        }
    }

    internal void BeginSaveApplicationRollback()
    {
        // Rollback starts from the top-level transaction only, never from inside a callback.
        if (_saveApplicationDepth != 1 ||
            !ReferenceEquals(s_saveApplicationWorld, this) ||
            s_saveApplicationCallbackDepth != 0)
        {
            throw new InvalidOperationException("Save rollback requires the exact balanced application transaction.");
        }
        if (_rollingBackSaveScheduledTasks)
            throw new InvalidOperationException("The save application is already rolling back.");

        _rollingBackSaveScheduledTasks = true;
        // The flag is cleared here, so EndSaveApplication sweeps restoration tasks unless
        // CompleteSaveApplicationRollback is called afterwards.
        _saveApplicationRollbackRestored = false;
        CancelSaveApplicationScheduledTasks(_saveApplicationScheduledTasks);
    }

    internal void CompleteSaveApplicationRollback()
    {
        if (!_rollingBackSaveScheduledTasks ||
            _saveApplicationDepth != 1 ||
            !ReferenceEquals(s_saveApplicationWorld, this) ||
            s_saveApplicationCallbackDepth != 0)
        {
            throw new InvalidOperationException("Save rollback completion requires the exact balanced transaction.");
        }
        // Marks the replayed restoration tasks as kept. EndSaveApplication then cancels only the
        // forward set.
        _saveApplicationRollbackRestored = true;
    }

    private void CancelSaveApplicationScheduledTasks(List<WorldTaskHandle>? scheduled)
    {
        if (scheduled is null || scheduled.Count == 0) return;

        // This is a nested save callback, not a public cancellation authority.
        // Rollback owns only the exact per-application handle set; canceling by
        // object identity without this marker would still miss a callback-
        // allocated replacement with the same wake key.
        using var scope = EnterSaveApplicationCallback();
        // Each handle is removed from the end before it is cancelled. A throwing cancellation
        // therefore never leaves that handle in the list to be cancelled again. Any remainder is
        // cleared by EndSaveApplication.
        while (scheduled.Count > 0)
        {
            var index = scheduled.Count - 1;
            var task = scheduled[index];
            scheduled.RemoveAt(index);
            // Resets the RNG to zero, so a later commit must restore the
            // captured journal+RNG instead of merely re-seeding its counter.
            Scheduler.CancelSaveApplicationTaskBestEffort(task);
        }
    }

    internal static SaveApplicationCallbackScope EnterSaveApplicationCallback(
        Component? owner = null, bool allowOwnedSchedulerCancellation = false,
        bool allowRollbackSchedulerAdmission = false)
    {
        // Outside a save application, the returned scope is inert: its Dispose restores nothing
        // and touches no depth. Callers can therefore use it unconditionally.
        var entered = s_saveApplicationWorld is not null;
        var previousOwner = s_saveApplicationCallbackOwner;
        var previousAllowCancellation = s_allowOwnedSaveSchedulerCancellation;
        var previousAllowAdmission = s_allowRollbackSaveSchedulerAdmission;
        if (entered)
        {
            s_saveApplicationCallbackDepth++;
            // A null owner keeps the enclosing owner. The two permission flags, by contrast, are
            // always overwritten with the arguments. A nested default scope therefore revokes the
            // outer scope's cancellation and admission rights until it is disposed.
            if (owner is not null)
                s_saveApplicationCallbackOwner = owner;
            s_allowOwnedSaveSchedulerCancellation = allowOwnedSchedulerCancellation;
            s_allowRollbackSaveSchedulerAdmission = allowRollbackSchedulerAdmission;
        }
        return new SaveApplicationCallbackScope(
            entered, previousOwner, previousAllowCancellation, previousAllowAdmission);
    }

    /// <summary>
    /// The script whose Load* callback is on this thread's save-application
    /// stack. It is stack state, not an authoritative persisted reference.
    /// </summary>
    internal static Component? CurrentSaveApplicationCallbackOwner => s_saveApplicationCallbackOwner;

    /// <summary>
    /// A Load* callback may cancel only a wake scheduled by its exact owner.
    /// Data-scoped entity/asset operations also accept the owner's entity.
    /// </summary>
    internal static bool IsCurrentSaveApplicationCallbackOwner(
        WorldScheduler scheduler, ScriptComponent owner)
    {
        // The owner only counts inside a callback frame, and only when the scheduler belongs to
        // the world whose transaction is active on this thread.
        return s_saveApplicationCallbackDepth != 0 &&
            ReferenceEquals(s_saveApplicationWorld?.Scheduler, scheduler) &&
            ReferenceEquals(s_saveApplicationCallbackOwner, owner);
    }

    internal static void ThrowIfSaveApplicationCallbackMutation()
    {
        // Only this thread's callback depth is checked, not which world is being mutated. Inside
        // any save callback, structural changes to every world are rejected.
        if (s_saveApplicationCallbackDepth != 0)
            throw new InvalidOperationException("World, entity, graph, and component structure cannot change from a save-application callback.");
    }

    /// <summary>
    /// Classifies a Load* call to a scheduler. Outside save application returns
    /// false (noncallback runtime work is unchanged). Inside, only this world's
    /// active transaction is admitted; rollback-memento replay has a stricter
    /// scope so ordinary Load paths cannot create fresh lifecycle work.
    /// </summary>
    internal static bool PrepareSaveApplicationSchedulerAdmission(WorldScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        // A false result means the caller must later pass prepared = false, so nothing is tracked.
        if (s_saveApplicationCallbackDepth == 0) return false;
        // Validate returns null only when the depth is zero, and that case has already returned
        // false above.
        var world = ValidateSaveApplicationSchedulerAdmission(scheduler)!;
        if (world._rollingBackSaveScheduledTasks)
        {
            if (!s_allowRollbackSaveSchedulerAdmission)
                throw new InvalidOperationException("Save-rollback cleanup and memento replay cannot schedule replacement timer or coroutine work.");
            // Reserve the object identity destination before any scheduler slot
            // or rng_state mutation. Tracking then cannot fail for a failure to
            // grow the owning list; it only records the identity returned by
            // the public FIFO Time* API (TryAdd/indexer insertion).
            var tracking = world._saveRollbackRestorationTasks ??= [];
            // checked() turns a list already at int.MaxValue into an OverflowException before the
            // scheduler mutates anything.
            tracking.EnsureCapacity(checked(tracking.Count + 1));
            return true;
        }

        // Forward admissions reserve their tracking slot in the same way. The Add in
        // TrackSaveApplicationSchedulerAdmission then only writes into capacity that is already
        // reserved.
        var forwardTracking = world._saveApplicationScheduledTasks ??= [];
        forwardTracking.EnsureCapacity(checked(forwardTracking.Count + 1));
        return true;
    }

    /// <summary>
    /// Side-effect-free preflight for an administrative scheduler entry point.
    /// It uses the same exact transaction/identity classification as prepared
    /// admission, but leaves both rollback memento capacity and live
    /// application-tracking capacity untouched so no replacement can exist
    /// outside forward rollback or rollback-replay identity tracking.
    /// </summary>
    internal static void PreflightSaveApplicationSchedulerAdmission(WorldScheduler scheduler)
    {
        ValidateSaveApplicationSchedulerAdmission(scheduler);
    }

    private static World? ValidateSaveApplicationSchedulerAdmission(WorldScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        if (s_saveApplicationCallbackDepth == 0) return null;
        var world = s_saveApplicationWorld;
        if (world is null) throw new InvalidOperationException("A save callback has no active save application.");
        if (!ReferenceEquals(world.Scheduler, scheduler))
            throw new InvalidOperationException("A save callback cannot schedule work in another world or standalone scheduler.");
        if (world._rollingBackSaveScheduledTasks && !s_allowRollbackSaveSchedulerAdmission)
            throw new InvalidOperationException("Save-rollback cleanup and memento replay cannot schedule replacement timer or coroutine work.");
        return world;
    }

    /// <summary>
    /// Records one newly admitted native task into the transaction that the
    /// exact admission preflight selected. Normal forward Load* work belongs
    /// to the (rolled-back) application; the stricter rollback scope belongs
    /// to that application's rollback callback and identifies its replay set.
    /// </summary>
    internal static void TrackSaveApplicationSchedulerAdmission(
        WorldScheduler scheduler, WorldTaskHandle handle, bool prepared)
    {
        // An unprepared admission happened outside any callback and belongs to no transaction.
        if (!prepared) return;
        var world = s_saveApplicationWorld ??
            throw new InvalidOperationException("A prepared save scheduler admission lost its transaction.");
        if (s_saveApplicationCallbackDepth == 0 || !ReferenceEquals(world.Scheduler, scheduler))
            throw new InvalidOperationException("A prepared save scheduler admission lost its callback boundary.");
        if (world._rollingBackSaveScheduledTasks)
        {
            // No TrackingCapacityFailure compensation exists here: capacity was
            // reserved before the scheduler entry point ran. The scheduler
            // entry is specified not to call user callbacks after success.
            if (!s_allowRollbackSaveSchedulerAdmission)
                throw new InvalidOperationException("A rollback scheduler admission lost its lifecycle boundary.");
            world._saveRollbackRestorationTasks!.Add(handle);
            return;
        }

        // Non-null because the matching prepare call created and reserved this list.
        world._saveApplicationScheduledTasks!.Add(handle);
    }

    /// <summary>
    /// A Load* callback may mutate scheduler policy (filters, run-limits,
    /// emergency resets, pause, timeout) only while canceling that exact
    /// owner during the same save rollback. Cancellation must remain usable
    /// for ownerless Entity/Asset scopes and by the application, so ownership
    /// alone is not sufficient.
    /// </summary>
    internal static void ThrowIfSaveApplicationSchedulerMutation(
        WorldScheduler scheduler, ScriptComponent? taskOwner = null)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        // Outside save callbacks, scheduler mutation is never restricted here.
        if (s_saveApplicationCallbackDepth == 0) return;
        // This is the only exemption: the cancellation permission flag is set, the task owner is
        // the current callback owner, and the scheduler belongs to the active world.
        if (taskOwner is not null && s_allowOwnedSaveSchedulerCancellation &&
            ReferenceEquals(taskOwner, s_saveApplicationCallbackOwner) &&
            ReferenceEquals(s_saveApplicationWorld?.Scheduler, scheduler)) return;
        throw new InvalidOperationException("A save callback cannot cancel, reset, or advance scheduler state; new work is journaled separately.");
    }
    /// <summary>
    /// Replaceable intrinsic-size oracle for UI hosts. UiRuntime passes the
    /// resolved mount frame; provider mutation and List measurement are confined
    /// to the private transient-measurement handoff. The default uses the text
    /// domain's stable public CPU metric and intentionally has no platform font
    /// authority or GPU text cache.
    /// </summary>
    public IUiIntrinsicSizeProvider? UiIntrinsicSizeProvider { get; set; }

    /// <summary>
    /// Read-only accessibility facts from the current retained UI generation.
    /// Each entry carries its component, owning entity, and node identity so a
    /// host can present activation or focus without exposing mutable UI traversal.
    /// </summary>
    public IReadOnlyList<UiAccessibilityNode> UiAccessibility => _ui.AccessibilityNodes;

    /// <summary>
    /// Keyboard activation for the immutable UI accessibility snapshot. The
    /// entity id is a host handle (for example a platform widget tag); unknown,
    /// disabled, hidden, or canvas-translucent regions are no-ops.
    /// </summary>
    public bool TryActivateUiAccessibility(Guid entityId)
    {
        // Activation counts as mutation, so it is refused from inside save callbacks.
        ThrowIfSaveApplicationCallbackMutation();
        return _ui.TryActivateAccessibility(entityId);
    }

    /// <summary>Moves retained UI input focus without collapsing canvas hierarchy.</summary>
    public bool TryFocusUiAccessibility(Guid entityId)
    {
        ThrowIfSaveApplicationCallbackMutation();
        return _ui.TryFocusAccessibility(entityId);
    }
    /// <summary>
    /// Read-only world-admitted root entities. Mutation still goes through
    /// CreateEntity/Add/Destroy so the authoritative index, lookup buckets,
    /// query cache, and transform parent link cannot be bypassed.
    /// </summary>
    public IReadOnlyList<Entity> Entities => _entityView;

    /// <summary>
    /// Host-only policy hook. The installed watchdog remains installed after
    /// future attaches, and those components share its exact execution identity.
    /// </summary>
    internal void InstallScriptExecutionWatchdog(ScriptExecutionWatchdog watchdog)
    {
        // The scheduler is updated first, so a failure there leaves the world's watchdog
        // unchanged.
        ArgumentNullException.ThrowIfNull(watchdog);
        Scheduler.InstallScriptExecutionWatchdog(watchdog);
        _scriptExecutionWatchdog = watchdog;
    }

    /// <summary>Diagnostics only; never a public entry point.</summary>
    internal ScriptExecutionWatchdog ScriptExecutionWatchdog => _scriptExecutionWatchdog;

    internal bool IsDriving => _driving;

    /// <summary>
    /// Owner cleanup for component failure/removal only. Save rollback is
    /// intentionally exempt so payloads created against pre-save component
    /// identities remain available to its journaled Load* callbacks.
    /// </summary>
    internal void CancelOwnedCallbacks(Component owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // During a save application on this thread, the sweep runs as a nested callback that names
        // this owner. Structural mutation from within is rejected. Outside a save application, the
        // scope is inert.
        using var scope = EnterSaveApplicationCallback(owner);
        Events.RemoveOwned(owner);
        if (owner is ScriptComponent script)
            Scheduler.CancelOwnedBestEffort(script);
    }

    internal bool IsEventOwnerAttached(Component owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (owner.Entity is not { } entity) return false;
        return IsMember(entity) &&
            entity.HasAttachedComponent(owner) &&
            !entity.MembershipTransitioning;
    }

    internal bool IsRunnableEventOwner(Component owner)
    {
        if (!IsEventOwnerAttached(owner)) return false;
        var entity = owner.Entity!;
        // The admission generation check rejects a component whose world entry belongs to an
        // earlier membership of the same entity.
        return !entity.HasLifecycleReservation &&
            owner.Enabled && owner.EnableEntered && entity.EnabledInHierarchy &&
            owner.WorldEntered && ReferenceEquals(owner.WorldNotificationWorld, this) &&
            owner.WorldAdmissionGeneration == entity.MembershipGeneration &&
            !_scriptExecutionWatchdog.IsQuarantined(owner);
    }

    /// <summary>
    /// Build a spatial index over current entities. Caller decides query order
    /// and arbitration; the index itself stays presentation/query-only.
    /// </summary>
    public SpatialHashGrid<Entity> BuildSpatialIndex(float cellSize)
    {
        // The grid is rebuilt from every member entity on each call and projected onto the XZ
        // plane, so height is ignored. Each overlap or nearest query therefore costs a full pass
        // over the world.
        var grid = new SpatialHashGrid<Entity>(cellSize);
        for (int i = 0; i < _entities.Count; i++)
        {
            var e = _entities[i];
            var p = e.Node.WorldPosition;
            grid.Insert(e, new Vector2(p.X, p.Z));
        }
        return grid;
    }

    public void OverlapEntities(Vector3 center, float radius, List<Entity> results, float cellSize = 8f)
    {
        var grid = BuildSpatialIndex(cellSize);
        grid.QueryCircle(new Vector2(center.X, center.Z), radius, results);
    }

    public bool NearestEntity(Vector3 center, out Entity entity, out float distance, float cellSize = 8f)
    {
        var grid = BuildSpatialIndex(cellSize);
        // The out entity may be default when the method returns false.
        return grid.Nearest(new Vector2(center.X, center.Z), out entity!, out distance);
    }

    /// <summary>Convenience: build + add and return.</summary>
    public Entity CreateEntity(string name = "Entity")
    {
        var e = new Entity(name);
        Add(e);
        return e;
    }

    /// <summary>
    /// Attach <paramref name="entity"/> and its hierarchy to the world, parenting
    /// under the scene root if not already attached. Registry additions are deferred
    /// until any enclosing Tick finishes. Safe to call multiple times.
    /// </summary>
    public void Add(Entity entity)
    {
        ThrowIfSaveApplicationCallbackMutation();
        var existingParent = entity.Parent;
        // A parent in another world would split the hierarchy across worlds, so the join is
        // refused before anything changes.
        if (existingParent is not null && !ReferenceEquals(existingParent.World, this))
        {
            throw new InvalidOperationException(
                "An entity cannot join a world while its parent is outside that world.");
        }

        var subtree = RentSubtree(entity);
        bool rootParented = false;
        try
        {
            // Validation runs before any parenting, so a rejected hierarchy never touches Root.
            ValidateSubtreeCanJoin(subtree);
            // Only an unparented root is adopted by Root. An entity that already has a parent
            // keeps it.
            if (entity.Node.Parent is null)
            {
                Root.AddChild(entity.Node);
                rootParented = true;
            }

            try { AddSubtreeMembers(subtree); }
            catch (Exception addFailure)
            {
                // When this call did not parent the root, there is nothing to undo structurally.
                if (!rootParented) throw;
                // Only the scene-root adoption done by this call is reverted. If that revert also
                // fails, both exceptions are reported together.
                try { entity.Node.SetParent(null); }
                catch (Exception rollbackFailure)
                {
                    throw new AggregateException(
                        "World admission and scene-root rollback both failed.",
                        addFailure,
                        rollbackFailure);
                }
                // Rethrows the admission failure with its original stack. The throw after it is
                // unreachable and exists for flow analysis.
                System.Runtime.ExceptionServices.ExceptionDispatchInfo
                    .Capture(addFailure).Throw();
                throw;
            }
        }
        finally { ReturnSubtree(subtree); }
    }

    /// <summary>
    /// Admits a hierarchy whose root has already completed its caller-specific
    /// attachment transaction. Unlike Add, this never parents under Root and
    /// validates/reserves the whole subtree before the first membership write;
    /// parent changes deliberately do not imply world membership.
    /// </summary>
    internal void AddSubtree(Entity entity)
    {
        var subtree = RentSubtree(entity);
        try
        {
            ValidateSubtreeCanJoin(subtree);
            AddSubtreeMembers(subtree);
        }
        finally { ReturnSubtree(subtree); }
    }

    /// <summary>
    /// Transactionally validate that a whole hierarchy can later become a
    /// member of this world, without mutating membership. Scene attaches use
    /// this after their destination parent has validated while still committing
    /// only after Add itself succeeds.
    /// </summary>
    internal void ValidateSubtreeCanJoin(Entity entity)
    {
        var subtree = RentSubtree(entity);
        try { ValidateSubtreeCanJoin(subtree); }
        finally { ReturnSubtree(subtree); }
    }

    /// <summary>
    /// Entities that are already members are filtered out in place while their breadth-first order
    /// is kept. Re-adding a live hierarchy therefore only admits its new descendants. The buffer is
    /// rented, so truncating it is harmless.
    /// </summary>
    private void AddSubtreeMembers(List<Entity> subtree)
    {
        int count = 0;
        for (int i = 0; i < subtree.Count; i++)
            if (!IsMember(subtree[i])) subtree[count++] = subtree[i];
        if (count == 0) return;
        if (count != subtree.Count)
            subtree.RemoveRange(count, subtree.Count - count);

        int lifecycleCount = 0;
        int added = 0;
        List<ScriptComponent>? owners = null;
        try
        {
            lifecycleCount = ReserveLifecycleTransactions(subtree);
            for (int i = 0; i < count; i++)
            {
                var e = subtree[i];
                // The index is taken before Add, so WorldIndex matches the slot the entity now
                // occupies.
                var index = _entities.Count;
                _entities.Add(e);
                // Public Parent/SetParent may have succeeded while the entity
                // was not admitted, or the instance may have moved to another UI
                // host earlier. Scene-root adoption replays the current
                // enablement value exactly once; callback exceptions roll back
                // structural membership below and remain propagated.
                try { e.EstablishWorldMembership(this, index); }
                catch { _entities.RemoveAt(_entities.Count - 1); throw; }
                added++;

                // If this throws, the entity is already counted in added. Rollback tolerates a
                // partial index: SwapRemove removes the id only when it maps to this entity, and
                // RemoveFromLookup ignores missing keys.
                _byId.Add(e.Id, e);
                AddToLookup(_byName, e.Name, e);
                var tags = e.Tags;
                for (int t = 0; t < tags.Count; t++) AddToLookup(_byTag, tags[t], e);
            }
            // Enter callbacks run only after every entity in the subtree is indexed, in
            // parent-first order. A callback can therefore find any sibling or descendant by id,
            // name or tag.
            for (int i = 0; i < added; i++) subtree[i].DispatchWorldEnterCallbacks(this);
        }
        catch (Exception failure)
        {
            var failures = new List<Exception> { failure };
            if (added != 0)
            {
                // Script owners are collected before membership is torn down, and only for the
                // first added entities.
                owners = RentScriptOwners(subtree, added);
                for (int i = 0; i < added; i++)
                    if (SwapRemove(subtree[i])) subtree[i].MembershipTransitioning = true;
                // Teardown mirrors RemoveSubtreeNow without detach hooks. It deindexes in reverse,
                // removes event imports, cancels scheduled work, runs exit callbacks, then clears
                // membership, with children before parents throughout.
                for (int i = added - 1; i >= 0; i--)
                {
                    try { subtree[i].DeindexWorldComponents(this); }
                    catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
                }
                CancelEventSubscriptions(subtree, added);
                CancelScheduledWork(owners);
                for (int i = added - 1; i >= 0; i--)
                {
                    try { subtree[i].DispatchWorldExitCallbacks(this); }
                    catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
                }
                for (int i = added - 1; i >= 0; i--)
                {
                    try { subtree[i].ClearWorldMembership(this); }
                    catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
                    // The transitioning flag is cleared even when clearing membership failed, so
                    // the entity can be validated again later.
                    subtree[i].MembershipTransitioning = false;
                }
            }
            // A single failure is rethrown with its original stack, and several are aggregated.
            // The throw after it only satisfies flow analysis.
            ThrowLifecycleFailures("World subtree admission and rollback failed.", failures);
            throw;
        }
        finally
        {
            if (owners is not null) ReturnScriptOwners(owners);
            // lifecycleCount is zero when reservation itself failed. ReserveLifecycleTransactions
            // has already undone its partial work in that case.
            ReleaseLifecycleTransactions(subtree, lifecycleCount);
        }
    }

    /// <summary>
    /// Live members of this world pass validation, which makes Add idempotent. The pool and
    /// quarantine rules apply only to entities that would newly join.
    /// </summary>
    private void ValidateSubtreeCanJoin(List<Entity> subtree)
    {
        for (int i = 0; i < subtree.Count; i++)
        {
            var e = subtree[i];
            if (e.IsDestroyed)
                throw new InvalidOperationException("A permanently destroyed entity cannot rejoin a world.");
            if (e.MembershipTransitioning)
                throw new InvalidOperationException("An entity cannot rejoin a world during membership teardown.");
            if (e.HasComponentReplacementReservation)
                throw new InvalidOperationException("An entity cannot change world membership during a component-replacement transaction.");
            if (e.HasLifecycleReservation)
                throw new InvalidOperationException("An entity cannot change world membership during lifecycle callback dispatch.");
            if (e.World is { } other && !ReferenceEquals(other, this))
                throw new InvalidOperationException("An entity subtree cannot span multiple worlds.");
            if (e.World is not null && !IsMember(e))
                throw new InvalidOperationException("An entity has an inconsistent same-world membership.");
            if (!IsMember(e))
            {
                var pooledRoot = e.PoolRoot;
                if (pooledRoot is not null &&
                    (pooledRoot.PoolState != EntityPoolState.Spawning ||
                     pooledRoot.PoolOwner is not { } spawningPool ||
                     !ReferenceEquals(spawningPool.OwningWorld, this)))
                    throw new InvalidOperationException("A parked or foreign pooled subtree can only join through its owning EntityPool.Spawn transaction.");
            }
            // An id that is already indexed is accepted only when it maps to this same instance.
            if (_byId.TryGetValue(e.Id, out var existing))
            {
                if (!ReferenceEquals(existing, e))
                    throw new InvalidOperationException("An entity id is already registered in this world.");
            }
            // Duplicate ids within the subtree are checked pairwise, which is quadratic in subtree
            // size.
            for (int previous = 0; previous < i; previous++)
            {
                if (subtree[previous].Id == e.Id && !ReferenceEquals(subtree[previous], e))
                    throw new InvalidOperationException("An entity subtree contains duplicate ids.");
            }

            if (!IsMember(e))
            {
                var components = e.Components;
                for (int c = 0; c < components.Count; c++)
                    if (_scriptExecutionWatchdog.IsQuarantined(components[c]))
                        throw new InvalidOperationException("A quarantined component cannot be admitted to a world.");
            }
        }
    }

    // ---- Lookups ----

    public Entity? Find(Guid id)
        => id != Guid.Empty && _byId.TryGetValue(id, out var e) ? e : null;

    public Entity? FindByName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Buckets keep insertion order because RemoveFromLookup shifts rather than swaps. This
        // returns the earliest surviving entity with that name, unless RestoreSaveNameLookupSlot
        // has reordered it.
        return _byName.TryGetValue(name, out var bucket) && bucket.Items.Count > 0
            ? bucket.Items[0] : null;
    }

    public Entity? FindWithTag(string tag)
    {
        ValidateLookupTag(tag);
        return _byTag.TryGetValue(tag, out var bucket) && bucket.Items.Count > 0
            ? bucket.Items[0] : null;
    }

    /// <summary>
    /// The returned view tracks the bucket live. An emptied bucket goes back to the pool and can
    /// later serve another key, so copy it if it is held across mutations.
    /// </summary>
    public IReadOnlyList<Entity> FindAllWithTag(string tag)
    {
        ValidateLookupTag(tag);
        return _byTag.TryGetValue(tag, out var bucket) ? bucket.View : NoEntities;
    }

    /// <summary>
    /// Results are appended to the list and never cleared first.
    /// </summary>
    public void FindAllWithTag(string tag, List<Entity> results)
    {
        ArgumentNullException.ThrowIfNull(results);
        foreach (var entity in FindAllWithTag(tag)) results.Add(entity);
    }

    public int CountWithTag(string tag)
    {
        ValidateLookupTag(tag);
        return _byTag.TryGetValue(tag, out var bucket) ? bucket.Items.Count : 0;
    }

    private static void ValidateLookupTag(string tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        // Tag lookups reject an empty tag, while name lookups accept any non-null string.
        if (tag.Length == 0)
            throw new ArgumentException("An entity tag cannot be empty.", nameof(tag));
    }

    // Entity notifies us on Name/Tag changes so the lookup stays accurate.
    internal void OnEntityRenamed(Entity entity, string previous, string current)
    {
        // Spawn may assign a fresh identity/name while the entity remains parked.
        // That is reserve-pool bookkeeping, not world lookup membership.
        if (!IsMember(entity)) return;
        RemoveFromLookup(_byName, previous, entity);
        AddToLookup(_byName, current, entity);
    }

    /// <summary>
    /// Save-only: snapshot and restore the equal-name enumeration slot. The
    /// normal name index intentionally remains swap-remove; commit canonicalizes
    /// already-live buckets to the last complete save's saved-entity order.
    /// </summary>
    internal int GetSaveNameLookupSlot(Entity entity)
    {
        if (!IsMember(entity))
            throw new InvalidOperationException("A save target must be a live member of this world.");
        if (!_byName.TryGetValue(entity.Name, out var bucket))
            throw new InvalidOperationException("A live save target is missing from the world name index.");
        // IndexOf is linear in the size of the name bucket.
        int slot = bucket.Items.IndexOf(entity);
        if (slot < 0)
            throw new InvalidOperationException("A live save target is missing from its world name bucket.");
        return slot;
    }

    internal void RestoreSaveNameLookupSlot(Entity entity, int slot)
    {
        if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
        if (!IsMember(entity))
            throw new InvalidOperationException("A save target must remain a live member while rollback runs.");
        if (!_byName.TryGetValue(entity.Name, out var bucket))
            throw new InvalidOperationException("A rolled-back save target is missing from the world name index.");
        int currentSlot = bucket.Items.IndexOf(entity);
        if (currentSlot < 0)
            throw new InvalidOperationException("A rolled-back save target is missing from its world name bucket.");
        // Bounds are checked before removal, so the later insert index is always valid. For
        // example, [A, B, C] with C restored to slot 0 becomes [C, A, B].
        if (slot >= bucket.Items.Count)
            throw new InvalidOperationException("The captured name-bucket slot no longer exists.");
        int currentIndex = currentSlot;
        if (currentIndex == slot) return;
        bucket.Items.RemoveAt(currentIndex);
        bucket.Items.Insert(slot, entity);
    }

    internal void OnEntityTagAdded(Entity entity, string tag)
    {
        if (IsMember(entity)) AddToLookup(_byTag, tag, entity);
    }

    internal void OnEntityTagRemoved(Entity entity, string tag)
    {
        if (IsMember(entity)) RemoveFromLookup(_byTag, tag, entity);
    }

    private void AddToLookup(Dictionary<string, LookupBucket> index, string key, Entity entity)
    {
        if (!index.TryGetValue(key, out var bucket))
            index[key] = bucket = _lookupBuckets.Count > 0 ? _lookupBuckets.Pop() : new();
        bucket.Items.Add(entity);
    }

    private void RemoveFromLookup(Dictionary<string, LookupBucket> index, string key, Entity entity)
    {
        if (!index.TryGetValue(key, out var bucket)) return;
        int entityIndex = bucket.Items.IndexOf(entity);
        if (entityIndex >= 0) bucket.Items.RemoveAt(entityIndex);
        // A bucket is recycled as soon as it empties, which also drops the key from the index.
        if (bucket.Items.Count != 0) return;
        index.Remove(key);
        _lookupBuckets.Push(bucket);
    }

    /// <summary>
    /// The new id is checked before the old one is removed, so a conflict leaves the index
    /// unchanged. When both ids are equal, the entry is removed and then re-added.
    /// </summary>
    internal void ReindexEntityId(Entity e, Guid oldId, Guid newId)
    {
        if (!IsMember(e)) return;
        // Non-members are not indexed, so their id changes need no bookkeeping here.
        if (_byId.TryGetValue(newId, out var existing) && !ReferenceEquals(existing, e))
            throw new InvalidOperationException("An entity id is already registered in this world.");
        if (_byId.TryGetValue(oldId, out var old) && ReferenceEquals(old, e))
            _byId.Remove(oldId);
        _byId.Add(newId, e);
    }

    // ---- Lifecycle ----

    /// <summary>
    /// Queue an entity for removal at the end of the current Tick. Safe to
    /// call from inside component callbacks — the deferred queue avoids
    /// mutating the component/entity collections while iterating them.
    /// The subtree's components get OnDetach, get removed from all
    /// cache/index dictionaries, and the entity is parented back to null.
    /// </summary>
    public void Destroy(Entity entity)
    {
        ThrowIfSaveApplicationCallbackMutation();
        ValidatePoolRemovalRoot(entity);
        if (!IsMember(entity)) return;
        var subtree = RentSubtree(entity);
        try
        {
            ValidateSubtreeMembershipMutation(subtree);
            // The membership generation is captured so the flush skips the entity if it has left
            // and rejoined in the meantime.
            _pendingRemove.Add((entity, entity.MembershipGeneration));
        }
        finally { ReturnSubtree(subtree); }
    }

    /// <summary>
    /// Re-entrant removal path — also available for callers that need
    /// synchronous teardown (e.g. scene unload).
    /// </summary>
    public bool RemoveImmediate(Entity entity)
    {
        // Unlike Destroy, teardown runs immediately, and a non-member returns false.
        ThrowIfSaveApplicationCallbackMutation();
        ValidatePoolRemovalRoot(entity);
        if (!IsMember(entity)) return false;
        List<Exception>? failures = null;
        RemoveSubtreeNow(entity, true, ref failures);
        ThrowLifecycleFailures("World subtree teardown failed.", failures);
        return true;
    }

    /// <summary>
    /// Leave the live root/catalog graph and component/event/queue membership
    /// while preserving attached parts and the host's transferable ownership.
    /// The caller must immediately restore the peer/pool, otherwise the subtree
    /// is disposed outside scene/session ownership.
    /// </summary>
    public bool Suspend(Entity entity)
    {
        ThrowIfSaveApplicationCallbackMutation();
        ValidatePoolRemovalRoot(entity);
        if (!IsMember(entity)) return false;
        List<Exception>? failures = null;
        RemoveSubtreeNow(entity, false, ref failures);
        ThrowLifecycleFailures("World subtree suspension failed.", failures);
        return true;
    }

    /// <summary>
    /// Run permanent component/child detach hooks for a subtree already removed
    /// from its old scene/session ownership. No API deliberately resurrects a
    /// peer into a second live root without first attaching it to new ownership.
    /// </summary>
    public void DisposeSuspended(Entity entity)
    {
        ThrowIfSaveApplicationCallbackMutation();
        ValidatePoolRemovalRoot(entity);
        // A pooled entity may be disposed directly only while its pool is in a spawning or
        // failure-handling state.
        if (entity.PoolRoot is not null && entity.PoolState is not (
            EntityPoolState.Spawning or
            EntityPoolState.Failed or EntityPoolState.Cancelling or
            EntityPoolState.Rethrowing))
            throw new InvalidOperationException("A parked pooled entity remains owned by its free list and cannot be disposed directly.");
        var subtree = RentSubtree(entity);
        List<Exception>? failures = null;
        int lifecycleCount = 0;
        try
        {
            // Every entity must be fully standalone before any reservation or hook runs.
            for (int i = 0; i < subtree.Count; i++)
            {
                var suspended = subtree[i];
                ValidateNoLifecycleTransaction(suspended);
                if (suspended.InWorld || suspended.World is not null ||
                    suspended.WorldIndex >= 0 || suspended.MembershipTransitioning)
                    throw new InvalidOperationException("A live entity must be removed before disposing its suspended subtree.");
            }

            lifecycleCount = ReserveLifecycleTransactions(subtree);
            DispatchSubtreeDetach(subtree, subtree.Count, _scriptExecutionWatchdog, ref failures);
            try { entity.DetachFromHierarchyForRemoval(subtree); }
            catch (Exception structuralFailure) { AddLifecycleFailure(ref failures, structuralFailure); }
        }
        finally
        {
            ReleaseLifecycleTransactions(subtree, lifecycleCount);
            ReturnSubtree(subtree);
        }
        ThrowLifecycleFailures("Suspended subtree teardown failed.", failures);
    }

    internal bool Park(Entity entity) => Suspend(entity);
    internal void ClaimPooledSubtree(Entity root, EntityPool pool)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(pool);
        if (root.Parent is not null)
            throw new InvalidOperationException("An entity-pool factory must return a hierarchy root.");
        var subtree = RentSubtree(root);
        try
        {
            // A valid factory may release peers as live entities but returned
            // children created by the factory are still standalone here. Validate
            // the complete boundary before the first owner/root assignment.
            bool wasLive = IsMember(root);
            // The whole subtree is checked before any owner is assigned, so a rejected factory
            // result leaves no pool marks.
            for (int i = 0; i < subtree.Count; i++)
            {
                var entity = subtree[i];
                if (entity.IsDestroyed)
                    throw new InvalidOperationException("An entity-pool factory subtree contains a destroyed entity.");
                if (entity.PoolOwner is not null || entity.PoolRoot is not null)
                    throw new InvalidOperationException("An entity-pool factory subtree is already owned by a pool.");
                // A live root requires every descendant to be a member. A standalone root requires
                // every descendant to be free of any world.
                if (wasLive ? !IsMember(entity) : entity.World is not null || entity.WorldIndex >= 0 || entity.MembershipTransitioning)
                    throw new InvalidOperationException("An entity-pool factory subtree must be wholly standalone or wholly live in the owning world.");
            }
            // Reusing one prototype returns its previous subtree on a later
            // spawn. Fresh coroutines/queues/counters/filters are a local start
            // policy; ScriptAsset retains graph assets and shared bytecode.
            for (int i = 0; i < subtree.Count; i++)
            {
                subtree[i].PoolOwner = pool;
                subtree[i].PoolRoot = root;
            }
        }
        finally { ReturnSubtree(subtree); }
    }

    internal void ResetPooledScriptStarts(Entity root)
    {
        var subtree = RentSubtree(root);
        try
        {
            for (int i = 0; i < subtree.Count; i++)
            {
                var components = subtree[i].Components;
                for (int c = 0; c < components.Count; c++)
                    if (components[c] is ScriptComponent script)
                        script.Started = false;
            }
        }
        finally { ReturnSubtree(subtree); }
    }

    internal bool IsExactPooledSubtreeActive(Entity root)
    {
        var subtree = RentSubtree(root);
        try
        {
            if (!root.Enabled) return false;
            for (int i = 0; i < subtree.Count; i++)
                if (!IsMember(subtree[i]) || !subtree[i].PoolSpawnActive) return false;
            return true;
        }
        finally { ReturnSubtree(subtree); }
    }

    /// <summary>
    /// Reset-publication phase of pool spawn. Public Entity.SetEnabled/
    /// Component.SetEnabled callers are rejected while the state machine is
    /// Spawning, so this internal transaction can redundantly replay exact
    /// state before publication without opening a second mutation path.
    /// </summary>
    internal void DispatchPoolSpawn(Entity root)
    {
        var subtree = RentSubtree(root);
        int lifecycleCount = 0;
        try
        {
            ValidateSubtreeMembershipMutation(subtree);
            for (int i = 0; i < subtree.Count; i++)
            {
                var entity = subtree[i];
                if (entity.PoolSpawnActive)
                    throw new InvalidOperationException("An entity subtree cannot enter the same pool life twice.");
                var components = entity.Components;
                for (int c = 0; c < components.Count; c++)
                    if (_scriptExecutionWatchdog.IsQuarantined(components[c]))
                        throw new InvalidOperationException("A quarantined component cannot enter a new pool life.");
            }
            lifecycleCount = ReserveLifecycleTransactions(subtree);
            try
            {
                for (int i = 0; i < subtree.Count; i++)
                    subtree[i].DispatchPoolSpawnCallbacks(this);
            }
            catch (Exception failure)
            {
                var failures = new List<Exception> { failure };
                // Rollback despawns, in reverse order, only the entities whose spawn callbacks had
                // taken effect.
                for (int i = subtree.Count - 1; i >= 0; i--)
                {
                    if (!subtree[i].PoolSpawnActive) continue;
                    try { subtree[i].DispatchPoolDespawnCallbacks(this); }
                    catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
                }
                ThrowLifecycleFailures("Pool-spawn transaction and rollback failed.", failures);
                throw;
            }
        }
        finally
        {
            ReleaseLifecycleTransactions(subtree, lifecycleCount);
            ReturnSubtree(subtree);
        }
    }

    /// <summary>
    /// Reverse per-life callbacks before detach/park. The entity remains fully
    /// live while the pool callbacks run. Idempotent because EntityPool locks and
    /// removes the root immediately after this notification.
    /// </summary>
    internal void DispatchPoolDespawn(Entity root)
    {
        var subtree = RentSubtree(root);
        int lifecycleCount = 0;
        List<Exception>? failures = null;
        try
        {
            ValidateSubtreeMembershipMutation(subtree);
            lifecycleCount = ReserveLifecycleTransactions(subtree);
            // Children despawn before parents. Failures are collected so every entity still gets
            // its callback.
            for (int i = subtree.Count - 1; i >= 0; i--)
            {
                if (!subtree[i].PoolSpawnActive) continue;
                try { subtree[i].DispatchPoolDespawnCallbacks(this); }
                catch (Exception failure) { AddLifecycleFailure(ref failures, failure); }
            }
        }
        finally
        {
            ReleaseLifecycleTransactions(subtree, lifecycleCount);
            ReturnSubtree(subtree);
        }
        ThrowLifecycleFailures("Pool-despawn transaction failed.", failures);
    }

    private void RemoveSubtreeNow(Entity root, bool permanent, ref List<Exception>? failures)
    {
        var subtree = RentSubtree(root);
        List<ScriptComponent>? owners = null;
        int lifecycleCount = 0;
        int removed = 0;
        bool structurallyDetached = false;
        // The baseline lets the finally block tell the pool whether this removal added any
        // failures of its own.
        int failuresBeforeRemoval = failures?.Count ?? 0;
        // The pool owner is captured before despawn callbacks run, because those callbacks and
        // DisableForPoolRemoval can change the root's pool state.
        var poolOwner = root.PoolState == EntityPoolState.Active
            ? root.PoolOwner : null;
        try
        {
            ValidateSubtreeMembershipMutation(subtree);
            owners = RentScriptOwners(subtree);
            lifecycleCount = ReserveLifecycleTransactions(subtree);
            // Despawn runs in reverse breadth-first order, children before parents, while the
            // subtree is still fully live.
            for (int i = subtree.Count - 1; i >= 0; i--)
            {
                if (!subtree[i].PoolSpawnActive) continue;
                try { subtree[i].DispatchPoolDespawnCallbacks(this); }
                catch (Exception failure) { AddLifecycleFailure(ref failures, failure); }
            }
            if (poolOwner is not null)
            {
                try { root.DisableForPoolRemoval(ref failures); }
                catch (Exception inactiveCleanup) { AddLifecycleFailure(ref failures, inactiveCleanup); }
            }
            for (int i = 0; i < subtree.Count; i++)
            {
                var e = subtree[i];
                // Every entity was validated as a member above, so a miss means a despawn or
                // disable callback changed membership.
                if (!SwapRemove(e))
                    throw new InvalidOperationException("The entity subtree changed during membership retirement.");
                e.MembershipTransitioning = true;
                removed++;
            }
            // Each teardown step collects failures and carries on, so one throwing component
            // cannot leave later entities half-removed.
            for (int i = removed - 1; i >= 0; i--)
            {
                try { subtree[i].DeindexWorldComponents(this); }
                catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
            }
            CancelEventSubscriptions(subtree, removed);
            CancelScheduledWork(owners);
            for (int i = removed - 1; i >= 0; i--)
            {
                try { subtree[i].DispatchWorldExitCallbacks(this); }
                catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
            }
            for (int i = removed - 1; i >= 0; i--)
            {
                try { subtree[i].ClearWorldMembership(this); }
                catch (Exception cleanup) { AddLifecycleFailure(ref failures, cleanup); }
            }
            // Suspension skips the permanent detach hooks but still leaves the hierarchy.
            if (permanent)
                DispatchSubtreeDetach(subtree, removed, _scriptExecutionWatchdog, ref failures);
            try { root.DetachFromHierarchyForRemoval(subtree); }
            catch (Exception structuralFailure) { AddLifecycleFailure(ref failures, structuralFailure); }
            structurallyDetached = true;
        }
        finally
        {
            // Transitioning flags are cleared for every entity that was swap-removed, including
            // when a step above threw.
            for (int i = 0; i < removed; i++) subtree[i].MembershipTransitioning = false;
            ReleaseLifecycleTransactions(subtree, lifecycleCount);
            if (owners is not null) ReturnScriptOwners(owners);
            // The pool is told only when at least one entity actually left and the root is no
            // longer in any world. The clean flag is true only if structural detach was reached
            // and no new failures were added.
            if (poolOwner is not null && removed != 0 && !root.InWorld &&
                root.World is null)
                poolOwner.OnExternalWorldRemoval(
                    root, permanent,
                    structurallyDetached && (failures?.Count ?? 0) == failuresBeforeRemoval, ref failures);
            ReturnSubtree(subtree);
        }
    }

    private static void ValidatePoolRemovalRoot(Entity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        // Only the pool root may change membership. Removing a pooled child on its own is refused.
        if (entity.PoolRoot is { } root && !ReferenceEquals(entity, root))
            throw new InvalidOperationException("Pool-owned membership can only change through the pooled subtree root.");
    }

    private void ValidateSubtreeMembershipMutation(IReadOnlyList<Entity> subtree)
    {
        for (int i = 0; i < subtree.Count; i++)
        {
            var entity = subtree[i];
            ValidateNoLifecycleTransaction(entity);
            if (!IsMember(entity) || entity.MembershipTransitioning)
                throw new InvalidOperationException("Every entity in a retiring subtree must be an exact live member of this world.");
        }
    }

    private static void ValidateNoLifecycleTransaction(Entity entity)
    {
        if (entity.HasComponentReplacementReservation)
            throw new InvalidOperationException("An entity cannot change world membership during a component-replacement transaction.");
        if (entity.HasLifecycleReservation)
            throw new InvalidOperationException("An entity cannot change world membership during lifecycle callback dispatch.");
    }

    private static void DispatchSubtreeDetach(
        List<Entity> subtree, int count, ScriptExecutionWatchdog policy,
        ref List<Exception>? failures)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            try { subtree[i].DispatchDetach(policy); }
            catch (Exception failure) { AddLifecycleFailure(ref failures, failure); }
        }
    }

    private static void AddLifecycleFailure(ref List<Exception>? failures, Exception failure)
        => (failures ??= []).Add(failure);

    /// <summary>
    /// A null or empty failure list returns normally. One failure is rethrown unchanged, and more
    /// than one becomes an AggregateException.
    /// </summary>
    private static void ThrowLifecycleFailures(string message, List<Exception>? failures)
    {
        if (failures is { Count: 1 })
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures is { Count: > 1 })
            throw new AggregateException(message, failures);
    }

    /// <summary>
    /// All-or-nothing: if any reservation throws, those already taken are released in reverse
    /// before rethrowing.
    /// </summary>
    private static int ReserveLifecycleTransactions(IReadOnlyList<Entity> entities)
    {
        int count = 0;
        try
        {
            while (count < entities.Count)
            {
                entities[count].BeginLifecycleReservation();
                count++;
            }
            return count;
        }
        catch
        {
            for (int i = count - 1; i >= 0; i--) entities[i].EndLifecycleReservation();
            throw;
        }
    }

    private static void ReleaseLifecycleTransactions(IReadOnlyList<Entity> entities, int count)
    {
        for (int i = count - 1; i >= 0; i--) entities[i].EndLifecycleReservation();
    }

    /// <summary>
    /// A negative count means the whole subtree. Callers pass a count to cover only the entities
    /// actually admitted.
    /// </summary>
    private List<ScriptComponent> RentScriptOwners(IReadOnlyList<Entity> subtree, int count = -1)
    {
        var owners = _scriptOwnerBuffers.Count > 0 ? _scriptOwnerBuffers.Pop() : [];
        if (count < 0) count = subtree.Count;
        for (int i = 0; i < count; i++)
        {
            var components = subtree[i].Components;
            for (int c = 0; c < components.Count; c++)
                if (components[c] is ScriptComponent script) owners.Add(script);
        }
        return owners;
    }

    private void CancelScheduledWork(IReadOnlyList<ScriptComponent> owners)
    {
        for (int i = 0; i < owners.Count; i++) Scheduler.CancelOwnedBestEffort(owners[i]);
    }

    /// <summary>
    /// Remove event imports only after world-exit callbacks. A script disabled
    /// in OnWorldExit can still receive its final declared native notification.
    /// Retained persisted built-ins use the exact same path and store no
    /// transient notification or cursor state.
    /// </summary>
    private void CancelEventSubscriptions(IReadOnlyList<Entity> subtree, int count)
    {
        for (int i = 0; i < count; i++)
        {
            var components = subtree[i].Components;
            for (int c = 0; c < components.Count; c++)
                Events.RemoveOwned(components[c]);
        }
    }

    private void ReturnScriptOwners(List<ScriptComponent> owners)
    {
        owners.Clear();
        _scriptOwnerBuffers.Push(owners);
    }

    /// <summary>
    /// Breadth-first, with the root at index 0 and parents always before their children. Iterating
    /// in reverse therefore visits children before parents.
    /// </summary>
    private List<Entity> RentSubtree(Entity root)
    {
        var subtree = _subtreeBuffers.Count > 0 ? _subtreeBuffers.Pop() : [];
        subtree.Add(root);
        for (int i = 0; i < subtree.Count; i++)
        {
            var children = subtree[i].Children;
            for (int c = 0; c < children.Count; c++) subtree.Add(children[c]);
        }
        return subtree;
    }

    private void ReturnSubtree(List<Entity> subtree)
    {
        subtree.Clear();
        _subtreeBuffers.Push(subtree);
    }

    /// <summary>
    /// Membership needs three things to agree: the entity's World, its WorldIndex, and the slot
    /// that index names. The uint cast also rejects the -1 sentinel, because -1 becomes a huge
    /// unsigned value that fails the bound check.
    /// </summary>
    private bool IsMember(Entity e)
    {
        int index = e.WorldIndex;
        return ReferenceEquals(e.World, this) &&
            (uint)index < (uint)_entities.Count &&
            ReferenceEquals(_entities[index], e);
    }

    /// <summary>
    /// Swap-remove keeps _entities dense. For example, removing A from [A, B, C] moves C into slot
    /// 0 and leaves [C, B], with C.WorldIndex = 0. The removed entity's index is reset last. When e
    /// is already the last slot, next is e itself, so that final write is what leaves it at -1.
    /// </summary>
    private bool SwapRemove(Entity e)
    {
        int index = e.WorldIndex;
        if ((uint)index >= (uint)_entities.Count || !ReferenceEquals(_entities[index], e)) return false;

        RemoveFromLookup(_byName, e.Name, e);
        var tags = e.Tags; for (int t = 0; t < tags.Count; t++) RemoveFromLookup(_byTag, tags[t], e);

        int last = _entities.Count - 1;
        var next = _entities[last];
        _entities[index] = next;
        next.WorldIndex = index;
        _entities.RemoveAt(last);
        e.WorldIndex = -1;
        if (_byId.TryGetValue(e.Id, out var indexed) && ReferenceEquals(indexed, e)) _byId.Remove(e.Id);
        return true;
    }

    // ---- Internal callbacks from Component / ComponentRegistry ----

    internal void OnComponentAdded(Component c)
    {
        var type = c.GetType();
        bool addedBucket = false;
        if (!_byType.TryGetValue(type, out var list))
        {
            list = new List<Component>();
            _byType[type] = list;
            addedBucket = true;
            // A new concrete type may satisfy queries that were already cached for a base type, so
            // every cached match set is dropped.
            _queryCache.Clear(); // new concrete type might match existing query maps
        }
        list.Add(c);

        // A UI canvas assigns its resolver order at the world boundary. Persistent
        // components are constructed before they may be a child of an Entity, so
        // they cannot allocate from the per-hierarchy counter. Authored serializer
        // placement orders remain authoritative; equal placements use this
        // world-global tail and therefore survive independent Add/remove mutations.
        long previousCanvasOrder = 0;
        long previousNextCanvasOrder = _nextUiCanvasOrder;
        try
        {
            if (c is UiCanvasComponent canvas)
            {
                // The counter wraps to 0 at long.MaxValue, so the next assigned order is 1, never
                // a repeated long.MaxValue.
                if (_nextUiCanvasOrder == long.MaxValue) _nextUiCanvasOrder = 0;
                previousCanvasOrder = canvas.RegistrationOrder;
                canvas.RegistrationOrder = ++_nextUiCanvasOrder;
            }

            if (c is ScriptComponent sc) RegisterTickable(sc);
        }
        catch
        {
            // Restore the registry to its exact pre-registration state if a
            // scheduler consumer rejects the component-added boundary.
            list.RemoveAt(list.Count - 1);
            if (c is UiCanvasComponent failedCanvas)
                failedCanvas.RegistrationOrder = previousCanvasOrder;
            // The counter is restored so a rejected canvas consumes no order value.
            _nextUiCanvasOrder = previousNextCanvasOrder;
            if (addedBucket)
            {
                _byType.Remove(type);
                _queryCache.Clear();
            }
            throw;
        }
    }

    internal void OnComponentRemoved(Component c)
    {
        if (_byType.TryGetValue(c.GetType(), out var list))
        {
            int i = list.IndexOf(c);
            // Swap-remove, so the order of components of one type is not stable across removals.
            // An empty bucket stays registered until PurgeEmptyComponentType.
            if (i >= 0) { var last = list.Count - 1; list[i] = list[last]; list.RemoveAt(last); }
        }
        if (c is ScriptComponent sc) UnregisterTickable(sc);
    }

    public void PurgeEmptyComponentType(Type concreteType)
    {
        ThrowIfSaveApplicationCallbackMutation();
        ArgumentNullException.ThrowIfNull(concreteType);
        // A missing or empty bucket is removed. A non-empty bucket is left alone.
        if (_byType.TryGetValue(concreteType, out var bucket) && bucket.Count != 0) return;
        _byType.Remove(concreteType);
        _queryCache.Clear();
    }

    internal void MarkTickOrderDirty() => _tickOrderDirty = true;

    private void RegisterTickable(ScriptComponent s)
    {
        if (s.TickRegistered)
        {
            if (ReferenceEquals(s.TickRegistrationWorld, this)) return;
            throw new InvalidOperationException(
                "A script component cannot be registered in multiple worlds.");
        }

        // Monotonic positive identity; never reuse the per-world tick ordinal,
        // which can be legitimately overwritten by the next owner.
        ulong previousGeneration = s.TickRegistrationGeneration;
        s.TickRegistrationGeneration++;
        if (s.TickRegistrationGeneration == 0) s.TickRegistrationGeneration = 1;

        s.TickRegistered = true;
        s.TickRegistrationWorld = this;
        try { _tickables.Add(new TickRegistration(s, s.TickRegistrationGeneration)); }
        catch
        {
            s.TickRegistered = false;
            s.TickRegistrationWorld = null;
            s.TickRegistrationGeneration = previousGeneration;
            throw;
        }
        if (s.Order != 0) _tickOrderDirty = true;
    }

    private void UnregisterTickable(ScriptComponent s)
    {
        if (!s.TickRegistered || !ReferenceEquals(s.TickRegistrationWorld, this)) return;
        ulong expectedGeneration = s.TickRegistrationGeneration;
        s.TickRegistered = false;
        s.TickRegistrationWorld = null;

        // While a pass is iterating, the stale entry stays in place. Clearing TickRegistered above
        // already makes IsCurrent false, so every loop skips it until CompactTickables runs in the
        // pass's finally.
        if (_ticking) { _tickCompactNeeded = true; return; }

        for (int i = 0; i < _tickables.Count; i++)
        {
            var registration = _tickables[i];
            if (!ReferenceEquals(registration.Component, s) ||
                registration.Generation != expectedGeneration) continue;
            _tickables.RemoveAt(i);
            return;
        }
    }

    internal int TickRegistrationIndex(Component component)
    {
        if (component is not ScriptComponent script) return -1;
        for (int i = 0; i < _tickables.Count; i++)
            if (ReferenceEquals(_tickables[i].Component, script) &&
                _tickables[i].IsCurrent(this))
                return i;
        return -1;
    }

    internal void RestoreTickRegistrationIndex(Component component, int index)
    {
        // This is specifically the structural-mutation bridge. The destination
        // must remain this exact retained registration; restoring a slot may
        // reorder only the current stable-sorted list, never create ownership.
        if (index < 0 ||
            component is not ScriptComponent script ||
            !script.TickRegistered ||
            !ReferenceEquals(script.TickRegistrationWorld, this)) return;

        int current = -1;
        for (int i = 0; i < _tickables.Count; i++)
            if (ReferenceEquals(_tickables[i].Component, script) &&
                _tickables[i].IsCurrent(this))
            {
                current = i;
                break;
            }
        // Restore only moves an existing current registration and never creates one.
        if (current < 0 || current == index) return;

        var retained = _tickables[current];
        _tickables.RemoveAt(current);
        // The index is clamped after removal. For example, restoring to index 9 in a five-entry
        // list places the entry last, at index 4.
        _tickables.Insert(Math.Min(index, _tickables.Count), retained);
    }

    /// <summary>
    /// Typed query against the type registry. <c>T</c> may be the concrete
    /// component type or any base class; the query walks all registered
    /// concrete types and returns those whose <c>IsAssignableFrom</c> matches.
    /// The match set is cached per query type — cached until a new concrete
    /// type is loaded.
    /// </summary>
    public ComponentQuery<T> Query<T>() where T : Component
        => new(this);

    /// <summary>
    /// Convenience: typed pair query. Use foreach for live iteration or
    /// CollectInto(list) for an allocation-free snapshot.
    /// </summary>
    public ComponentPairQuery<T1, T2> Query<T1, T2>()
        where T1 : Component where T2 : Component
        => new(this);

    internal List<List<Component>> ListsFor(Type qt)
    {
        // Cached match sets hold the live per-type lists, so later additions and removals of
        // components are seen without invalidation. Only adding or purging a concrete type
        // requires clearing.
        if (_queryCache.TryGetValue(qt, out var hit)) return hit;
        var matches = new List<List<Component>>();
        foreach (var kv in _byType)
        {
            if (qt.IsAssignableFrom(kv.Key)) matches.Add(kv.Value);
        }
        _queryCache[qt] = matches;
        return matches;
    }

    // ---- Scheduler-driven entry points ----

    /// <summary>
    /// Run one sim tick. Order: OnStart (first time only) → OnFixedTick.
    /// Dead components (destroyed this Tick) are pruned at the end.
    /// </summary>
    public void FixedTick(in TickContext ctx)
    {
        ThrowIfSaveApplicationCallbackMutation();
        // Scripts always see this world's MatchSeed, whatever the caller placed in the context.
        var stamped = ctx.WithMatchSeed(MatchSeed);
        // BeginWorldDrive rejects any fixed, update or late pass started from inside another pass
        // on this world.
        BeginWorldDrive();
        try { FixedTickCore(in stamped); }
        finally { EndWorldDrive(); }
    }

    private void FixedTickCore(in TickContext ctx)
    {
        // The scheduler advances before scripts run, and removals are flushed only after the
        // counters are recorded.
        Scheduler.Advance();
        EnsureTickOrder();

        _ticking = true;
        try
        {
            // This is the live list, not a copy. Count is re-read on every iteration, so
            // registrations added during the loop run in the same pass. Unregistrations only mark
            // _tickCompactNeeded while _ticking is set, so indices never shift under the loop.
            var snapshot = _tickables;
            for (int i = 0; i < snapshot.Count; i++)
            {
                var registration = snapshot[i];
                var s = registration.Component;
                // Skip components removed during the loop — OnDetach already ran.
                if (!registration.IsCurrent(this) || !s.Entity.InWorld ||
                    s.Entity.HasLifecycleReservation || !s.Enabled || !s.EnableEntered ||
                    !s.Entity.EnabledInHierarchy || _scriptExecutionWatchdog.IsQuarantined(s)) continue;
                if (!s.Started)
                {
                    var startLease = _scriptExecutionWatchdog.Begin(s, ScriptExecutionPhase.Start, Scheduler);
                    ScriptExecutionResult result = default;
                    // Started is set only when OnStart returns. If OnStart throws, the exception
                    // propagates after the lease ends, and the script attempts OnStart again on a
                    // later tick.
                    try { s.OnStart(); s.Started = true; }
                    finally { result = EndScriptExecution(ref startLease); }
                    // A script quarantined during start gets no fixed tick in this pass.
                    if (result.Quarantined) continue;
                }
                var fixedLease = _scriptExecutionWatchdog.Begin(s, ScriptExecutionPhase.FixedTick, Scheduler);
                try { s.OnFixedTick(in ctx); }
                finally { EndScriptExecution(ref fixedLease); }
            }
        }
        finally
        {
            _ticking = false;
            CompactTickables();
        }

        // -------- diagnostics --------
        Counters.Add(EngineCounters.FixedTicks, 1);
        Counters.Set(EngineCounters.SimEntities, _entities.Count);

        FlushRemovals();
    }

    /// <summary>
    /// Drains retained UI input immediately before the platform consumes the
    /// application's complete rotated/letterboxed frame buffer. A multi-pass
    /// frame therefore routes pointer-capture release and focus-triggered script
    /// work from the prior Update before that work can draw into the final frame.
    /// </summary>
    public void PrepareFrameInput(in RenderContext ctx)
    {
        ThrowIfSaveApplicationCallbackMutation();
        _ui.RouteInput(in ctx);
    }

    /// <summary>Per-frame variable-rate entry. Calls OnUpdate on all script components.</summary>
    public void Update(in RenderContext ctx)
    {
        ThrowIfSaveApplicationCallbackMutation();
        UpdateCore(in ctx, routeInput: true);
    }

    /// <summary>
    /// Variable-rate gameplay evaluation for a host that has already drained UI
    /// input through PrepareFrameInput. It intentionally does not run LateUpdate
    /// and therefore retains final-render handoff ownership.
    /// </summary>
    public void UpdateAfterInputRouting(in RenderContext ctx)
    {
        ThrowIfSaveApplicationCallbackMutation();
        UpdateCore(in ctx, routeInput: false);
    }

    private void UpdateCore(in RenderContext ctx, bool routeInput)
    {
        BeginWorldDrive();
        try { UpdatePass(in ctx, routeInput); }
        finally { EndWorldDrive(); }
    }

    private void UpdatePass(in RenderContext ctx, bool routeInput)
    {
        // The HUD is cleared at the start of every update. Destroys requested during Update are
        // not flushed here but at the end of LateUpdate or the next FixedTick.
        Hud.Clear();
        if (routeInput) _ui.RouteInput(in ctx);
        EnsureTickOrder();

        _ticking = true;
        try
        {
            var snapshot = _tickables;
            for (int i = 0; i < snapshot.Count; i++)
            {
                var registration = snapshot[i];
                var s = registration.Component;
                if (!registration.IsCurrent(this) || !s.Entity.InWorld ||
                    s.Entity.HasLifecycleReservation || !s.Enabled || !s.EnableEntered ||
                    !s.Entity.EnabledInHierarchy || _scriptExecutionWatchdog.IsQuarantined(s)) continue;
                var lease = _scriptExecutionWatchdog.Begin(s, ScriptExecutionPhase.Update, Scheduler);
                try { s.OnUpdate(in ctx); }
                finally { EndScriptExecution(ref lease); }
            }
        }
        finally
        {
            _ticking = false;
            CompactTickables();
        }
    }

    /// <summary>
    /// Final world pass on the renderer/UI thread. Use this for camera-driven
    /// agent movement and presentation state that must observe the same frame
    /// camera as the renderer; authoritative gameplay remains in FixedTick.
    /// </summary>
    public void LateUpdate(in RenderContext ctx)
    {
        ThrowIfSaveApplicationCallbackMutation();
        BeginWorldDrive();
        try { LateUpdateCore(in ctx); }
        finally { EndWorldDrive(); }
    }

    private void LateUpdateCore(in RenderContext ctx)
    {
        EnsureTickOrder();
        _ticking = true;
        try
        {
            var snapshot = _tickables;
            for (int i = 0; i < snapshot.Count; i++)
            {
                var registration = snapshot[i];
                var s = registration.Component;
                if (!registration.IsCurrent(this) || !s.Entity.InWorld ||
                    s.Entity.HasLifecycleReservation || !s.Enabled || !s.EnableEntered ||
                    !s.Entity.EnabledInHierarchy || _scriptExecutionWatchdog.IsQuarantined(s)) continue;
                var lease = _scriptExecutionWatchdog.Begin(s, ScriptExecutionPhase.LateUpdate, Scheduler);
                try { s.OnLateUpdate(in ctx); }
                finally { EndScriptExecution(ref lease); }
            }

            // UI draws after every world mutation, including drag/step effects
            // received from HUD buttons, is complete and before the host consumes
            // the final backbuffer/GPU scene. Presentation-only: no simulation
            // transition owns its per-frame input edges.
            _ui.Draw(in ctx, Hud);
        }
        finally
        {
            _ticking = false;
            CompactTickables();
        }
        // Removals are flushed after the UI draw, so the frame is drawn with entities destroyed
        // this frame still present.
        FlushRemovals();
    }

    private void BeginWorldDrive()
    {
        if (_driving)
            throw new InvalidOperationException("A world fixed/update/late pass cannot be reentered from another world callback.");
        _driving = true;
    }

    private void EndWorldDrive() => _driving = false;

    private ScriptExecutionResult EndScriptExecution(ref ScriptExecutionLease lease)
    {
        // A quarantined lease sweeps the owner's event and scheduler work once, at the point the
        // quarantine is reported.
        var result = _scriptExecutionWatchdog.End(ref lease);
        if (result.Quarantined && lease.Component is { } owner)
        {
            // Quarantine is policy on the failed object; retained scene data and
            // restart policy stay with components. Event imports, future custom
            // events, and ordinary queued timer/coroutine work are swept once,
            // using the WorldEventBus/Scheduler owner-index APIs.
            CancelOwnedCallbacks(owner);
        }
        return result;
    }

    private void EnsureTickOrder()
    {
        if (!_tickOrderDirty) return;
        // The flag is cleared before sorting, so a MarkTickOrderDirty during a pass takes effect
        // on the next pass.
        _tickOrderDirty = false;
        // List.Sort is not guaranteed stable. Insertion keeps equal authored
        // orders in their retained stable-id registration order.
        var list = _tickables;
        for (int i = 1; i < list.Count; i++)
        {
            var item = list[i];
            int j = i - 1;
            // Strict greater-than keeps equal orders in their existing relative order. For
            // example, orders [5, 0, 5, -1] become [-1, 0, 5, 5], with the two 5s in their
            // original sequence.
            while (j >= 0 && list[j].Component.Order > item.Component.Order) { list[j + 1] = list[j]; j--; }
            list[j + 1] = item;
        }
    }

    private void CompactTickables()
    {
        if (!_tickCompactNeeded) return;
        _tickCompactNeeded = false;
        int destination = 0;
        for (int i = 0; i < _tickables.Count; i++)
        {
            var registration = _tickables[i];
            if (!registration.IsCurrent(this)) continue;
            // Compaction is stable: surviving registrations keep the order the sort produced.
            if (destination != i) _tickables[destination] = registration;
            destination++;
        }
        if (destination != _tickables.Count)
            _tickables.RemoveRange(destination, _tickables.Count - destination);
    }

    private void FlushRemovals()
    {
        if (_pendingRemove.Count == 0) return;
        List<Exception>? failures = null;
        for (int i = 0; i < _pendingRemove.Count; i++)
        {
            // Count is re-read, so removals queued by teardown callbacks during this flush are
            // processed before the queue is cleared.
            var (e, generation) = _pendingRemove[i];
            // A queued destroy is meaningful only for the exact admitted
            // membership that requested it. A stable-id rejoin and removal in
            // the same callback pass must not remove the replacement membership.
            if (!IsMember(e) || e.MembershipGeneration != generation) continue;
            try { RemoveSubtreeNow(e, true, ref failures); }
            catch (Exception failure) { AddLifecycleFailure(ref failures, failure); }
        }
        _pendingRemove.Clear();
        ThrowLifecycleFailures("Deferred world subtree teardown failed.", failures);
    }

    private static readonly Entity[] NoEntities = [];

    internal readonly struct SaveApplicationCallbackScope : IDisposable
    {
        private readonly bool _entered;
        private readonly Component? _previousOwner;
        private readonly bool _previousAllowCancellation;
        private readonly bool _previousAllowAdmission;

        internal SaveApplicationCallbackScope(
            bool entered, Component? previousOwner,
            bool previousAllowCancellation, bool previousAllowAdmission)
        {
            _entered = entered;
            _previousOwner = previousOwner;
            _previousAllowCancellation = previousAllowCancellation;
            _previousAllowAdmission = previousAllowAdmission;
        }
        public void Dispose()
        {
            if (!_entered) return;
            // Restore order mirrors Enter: owner and flags first, then depth. A scope created
            // outside a transaction never reaches this point.
            if (s_saveApplicationCallbackDepth <= 0)
                throw new InvalidOperationException("The save-application callback scope is not balanced.");
            s_saveApplicationCallbackOwner = _previousOwner;
            // The previous values are restored rather than cleared, so an outer callback's
            // permissions come back when a nested scope ends.
            s_allowOwnedSaveSchedulerCancellation = _previousAllowCancellation;
            s_allowRollbackSaveSchedulerAdmission = _previousAllowAdmission;
            s_saveApplicationCallbackDepth--;
        }
    }

    private sealed class LookupBucket
    {
        public readonly List<Entity> Items = new(1);
        public readonly IReadOnlyList<Entity> View;
        /// <summary>
        /// The view is created once and wraps the same Items list for the bucket's whole life,
        /// including after reuse.
        /// </summary>
        public LookupBucket() { View = Items.AsReadOnly(); }
    }

    private readonly record struct TickRegistration(
        ScriptComponent Component, ulong Generation)
    {
        /// <summary>
        /// Current only while the component is still registered to this world under the generation
        /// captured at registration.
        /// </summary>
        public bool IsCurrent(World world)
            => Component.TickRegistered &&
               ReferenceEquals(Component.TickRegistrationWorld, world) &&
               Component.TickRegistrationGeneration == Generation;
    }
}
