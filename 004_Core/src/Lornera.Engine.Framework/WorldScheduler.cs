/*
 * Runs timers and coroutines against a tick counter that only moves when Advance is called, so the
 * order of execution depends on due tick and schedule order, not wall time. Work lives in a
 * reusable list of Slot structs: Rent fills a free slot and returns a handle carrying the slot
 * index and a generation, and Recycle clears the slot, disposes any coroutine and returns the
 * index to the free stack. Advance snapshots the due slots into _due, sorts them and passes each
 * to Execute, which revalidates the slot, runs the timer or coroutine step and then reschedules or
 * recycles it. When a watchdog is installed, work is tied to the ScriptComponent that scheduled
 * it, and each run is wrapped in a watchdog lease. Work of quarantined owners is cancelled, and
 * work of inactive owners is skipped. Cancellation marks a slot inactive at once, but a slot whose
 * callback is still running is recycled only after that callback returns.
 */
namespace Lornera.Engine.Framework;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
/// Deterministic world-tick timers and coroutine continuations.
/// </summary>
public sealed class WorldScheduler
{
    /// <summary>
    /// Indexed by slot number, and handles refer to positions here; entries are only ever added,
    /// never removed, so a slot index stays valid for the scheduler's lifetime.
    /// </summary>
    private readonly List<Slot> _slots;
    /// <summary>
    /// Indices of reusable slots; Rent takes from the top and Recycle pushes indices back.
    /// </summary>
    private readonly Stack<int> _free;
    /// <summary>
    /// Scratch buffer reused by every Advance, so collecting due work does not allocate once its
    /// capacity has grown.
    /// </summary>
    private readonly List<DueWork> _due;
    private ScriptExecutionWatchdog? _watchdog;
    private WorldEventBus? _events;
    /// <summary>
    /// Starts at zero and is incremented at the start of each Advance, so the first Advance runs
    /// work due at tick 1.
    /// </summary>
    private long _tick;
    /// <summary>
    /// Last issued schedule order; Rent pre-increments it, so rented slots carry a sequence of at
    /// least 1 and zero marks a cleared slot for Recycle.
    /// </summary>
    private ulong _nextSequence;
    /// <summary>
    /// Counts active slots; it is decremented alongside each change of a slot from active to
    /// inactive.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// True only while Advance is collecting and running work; it rejects a nested Advance and a
    /// Reset from inside callbacks.
    /// </summary>
    private bool _advancing;
    /// <summary>
    /// Nonzero while CancelAll is looping; it blocks admission of new work for that pass.
    /// </summary>
    private int _cancelAllDepth;
    /// <summary>
    /// Number of slots whose callback was running when CancelAll reached them; admission stays
    /// blocked until Recycle releases each one after its callback returns.
    /// </summary>
    private int _cancelAllExecutionBarriers;
    /// <summary>
    /// Owner whose work CancelOwned is cancelling right now; it makes a nested cancel of the same
    /// owner return early and rejects new work from that owner in the meantime.
    /// </summary>
    private ScriptComponent? _cancelingOwner;
    /// <summary>
    /// Same guard as _cancelingOwner, keyed by exact runtime type for CancelOwnedType.
    /// </summary>
    private Type? _cancelingOwnerType;

    public WorldScheduler(int initialCapacity = 0)
    {
        if (initialCapacity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(initialCapacity));
        }

        _slots = new List<Slot>(initialCapacity);
        _free = new Stack<int>(initialCapacity);
        _due = new List<DueWork>(initialCapacity);
        // Fills the slot list with blank slots and queues their indices, so early Rent calls reuse
        // them instead of growing the list.
        Preallocate(initialCapacity);
    }

    internal WorldScheduler(ScriptExecutionWatchdog watchdog, int initialCapacity = 0)
        : this(initialCapacity)
    {
        InstallScriptExecutionWatchdog(watchdog);
    }

    internal void InstallScriptExecutionWatchdog(ScriptExecutionWatchdog watchdog)
    {
        // Registration happens before the field is set, so if RegisterScheduler throws, the
        // scheduler keeps its previous watchdog.
        ArgumentNullException.ThrowIfNull(watchdog);
        watchdog.RegisterScheduler(this);
        _watchdog = watchdog;
    }

    internal void AttachWorldEventBus(WorldEventBus events)
    {
        ArgumentNullException.ThrowIfNull(events);
        // Attaching the same bus again is accepted; only a different bus is rejected.
        if (_events is not null && !ReferenceEquals(_events, events))
        {
            throw new InvalidOperationException("A world scheduler can belong to only one controlled event bus.");
        }

        _events = events;
    }

    internal void CancelOwnedTypeByQuarantine(ScriptExecutionWatchdog watchdog, Type runtimeType)
    {
        ArgumentNullException.ThrowIfNull(watchdog);
        ArgumentNullException.ThrowIfNull(runtimeType);
        // A quarantine reported by any watchdog other than the installed one is ignored, leaving
        // this scheduler's work and event subscriptions untouched.
        if (!ReferenceEquals(_watchdog, watchdog))
        {
            return;
        }

        CancelOwnedType(runtimeType);
        // Subscriptions of the same runtime type are also dropped from the attached event bus,
        // when there is one.
        _events?.RemoveOwnedType(runtimeType);
    }

    internal void CancelOwnedBestEffort(ScriptComponent owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // CancelOwned already swallows faults from coroutine disposal, so this call cancels all of
        // the owner's active slots, unless that owner is already being cancelled.
        CancelOwned(owner);
    }

    public long CurrentTick => _tick;
    public int PendingCount => _pendingCount;
    /// <summary>
    /// Counts every slot, including free ones, not the number of pending tasks.
    /// </summary>
    public int Capacity => _slots.Count;

    /// <summary>Pre-allocates slot, free-list, and due-work space while the scheduler is empty.</summary>
    public void Preallocate(int capacity)
    {
        if (capacity < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }

        // Runs the same save-application check as the other mutating calls before any slot is
        // added.
        World.ThrowIfSaveApplicationSchedulerMutation(this);

        int previous = _slots.Count;
        // Capacity only grows; a request at or below the current slot count does nothing.
        if (capacity <= previous)
        {
            return;
        }

        _slots.EnsureCapacity(capacity);
        // Only the new indices will be pushed, so the free stack needs room for its current
        // entries plus the added slots.
        _free.EnsureCapacity(_free.Count + (capacity - previous));
        _due.EnsureCapacity(capacity);

        for (int i = previous; i < capacity; i++)
        {
            _slots.Add(default);
        }

        // Indices are pushed highest first so the lowest new index ends on top; growing from 0 to
        // 3 pushes 2, 1, 0, and the next Rent takes slot 0.
        for (int i = capacity - 1; i >= previous; i--)
        {
            _free.Push(i);
        }
    }

    public WorldTaskHandle After(int delayTicks, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        // Delays below one tick are rejected, so a timer scheduled during Advance can never run in
        // the tick that scheduled it.
        ValidateTicks(delayTicks, nameof(delayTicks));
        // Period 0 marks a one-shot timer; at tick 10, a delay of 3 gives due tick 13.
        return Rent(WorkKind.Timer, DueAfter(delayTicks), 0, callback, null, out _);
    }

    public WorldTaskHandle Schedule(int delayTicks, Action callback) =>
        After(delayTicks, callback);

    public WorldTaskHandle Every(int intervalTicks, Action callback) =>
        Every(intervalTicks, intervalTicks, callback);

    public WorldTaskHandle Every(int initialDelayTicks, int intervalTicks, Action callback)
    {
        ArgumentNullException.ThrowIfNull(callback);
        ValidateTicks(initialDelayTicks, nameof(initialDelayTicks));
        ValidateTicks(intervalTicks, nameof(intervalTicks));
        // A positive period makes ExecuteTimer reschedule the slot after each run instead of
        // recycling it.
        return Rent(WorkKind.Timer, DueAfter(initialDelayTicks), intervalTicks, callback, null, out _);
    }

    public WorldTaskHandle ScheduleRepeating(int intervalTicks, Action callback) =>
        Every(intervalTicks, callback);

    public WorldTaskHandle StartCoroutine(IEnumerator<WaitForTicks> coroutine)
    {
        ArgumentNullException.ThrowIfNull(coroutine);
        IEnumerator<WaitForTicks>? ownedCoroutine = coroutine;
        // Becomes true only once Rent has validated the owner; a failure before that leaves the
        // enumerator with the caller, undisposed.
        bool ownershipAccepted = false;
        try
        {
            return StartCoroutineCore(ownedCoroutine, out ownershipAccepted);
        }
        catch
        {
            // A failure after acceptance, such as an exhausted sequence counter, disposes the
            // enumerator because no slot will own it; a disposal fault is dropped so that the
            // original exception is rethrown.
            if (ownershipAccepted)
            {
                try { ownedCoroutine.Dispose(); }
                catch { }
            }

            throw;
        }
    }

    public WorldTaskHandle StartCoroutine(IEnumerable<WaitForTicks> coroutine)
    {
        ArgumentNullException.ThrowIfNull(coroutine);
        // Admission and owner checks run before GetEnumerator, so a rejected start never creates
        // an enumerator; Rent repeats the owner validation afterwards.
        World.PreflightSaveApplicationSchedulerAdmission(this);
        ThrowIfCancelAllAdmissionBlocked();
        if (_watchdog is not null)
        {
            ScriptComponent? owner = CaptureAmbientOwner();
            ValidateOwnerAndWork(WorkKind.Coroutine, owner, null);
        }

        IEnumerator<WaitForTicks> enumerator = coroutine.GetEnumerator() ??
            throw new InvalidOperationException("The coroutine returned a null enumerator.");
        try
        {
            return StartCoroutineCore(enumerator, out _);
        }
        catch
        {
            // The enumerator was created here, so it is disposed on any failure, whether or not
            // Rent had accepted it.
            try { enumerator.Dispose(); }
            catch { }

            throw;
        }
    }

    public bool IsPending(WorldTaskHandle handle)
    {
        // A handle from another scheduler fails TryUnpack; the unsigned cast also rejects a
        // negative index in the same comparison.
        if (!handle.TryUnpack(this, out int index, out uint generation) || (uint)index >= (uint)_slots.Count)
        {
            return false;
        }

        Slot slot = _slots[index];
        // A recycled or reused slot is inactive or has a different generation, so a stale handle
        // reports false.
        return slot.Active && slot.Generation == generation;
    }

    /// <summary>
    /// Cancels a pending task, including an active periodic timer or suspended coroutine.
    /// </summary>
    public bool Cancel(WorldTaskHandle handle)
    {
        // A stale handle returns false before the save-application check below.
        if (!TryGetActiveTaskOwner(handle, out ScriptComponent? taskOwner))
        {
            return false;
        }

        World.ThrowIfSaveApplicationSchedulerMutation(this, taskOwner);
        return CancelCore(handle);
    }

    // Read-only handle validation. A stale handle returns before any
    // save-application mutation checks run.
    private bool TryGetActiveTaskOwner(WorldTaskHandle handle, out ScriptComponent? taskOwner)
    {
        taskOwner = null;
        if (!handle.TryUnpack(this, out int index, out uint generation) || (uint)index >= (uint)_slots.Count)
        {
            return false;
        }

        Slot slot = _slots[index];
        if (!slot.Active || slot.Generation != generation)
        {
            return false;
        }

        taskOwner = slot.Owner;
        return true;
    }

    // Cancellation must reclaim a periodic/coroutine instance even when its own callback
    // cancels the handle. Disposal for an executing coroutine remains deferred until the
    // delegate has returned, because recursively running enumerator cleanup is unsafe.
    private bool CancelCore(WorldTaskHandle handle)
    {
        if (!handle.TryUnpack(this, out int index, out uint generation) ||
            (uint)index >= (uint)_slots.Count)
        {
            return false;
        }

        Slot slot = _slots[index];
        if (!slot.Active || slot.Generation != generation)
        {
            return false;
        }

        slot.Active = false;
        _pendingCount--;
        // Keep the slot coherent if a disposal exception aborts the
        // cancellation operation after this logical cancellation has been committed.
        _slots[index] = slot;
        // A slot whose callback is still running is left for ExecuteTimer or ExecuteCoroutine,
        // which find it inactive once the callback returns and recycle it then.
        if (!slot.Executing)
        {
            Recycle(index);
        }

        return true;
    }

    internal void CancelSaveApplicationTaskBestEffort(WorldTaskHandle handle)
    {
        // Disposal faults are swallowed; the cancellation itself is committed before Recycle
        // disposes anything.
        try { CancelCore(handle); }
        catch { }
    }

    public void CancelAll()
    {
        World.ThrowIfSaveApplicationSchedulerMutation(this);
        Exception? disposeFault = null;
        // Raised before the loop so that no callback reached through coroutine disposal can
        // schedule new work partway through the pass.
        _cancelAllDepth++;
        try
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                if (!slot.Active)
                {
                    continue;
                }

                slot.Active = false;
                _pendingCount--;
                if (slot.Executing && !slot.CancelAllBarrier)
                {
                    // An already-executing callback may still be running.
                    // Keep cancel-all admission fenced until that exact callback exits.
                    slot.CancelAllBarrier = true;
                    _cancelAllExecutionBarriers++;
                }

                _slots[i] = slot;
                if (!slot.Executing)
                {
                    try
                    {
                        Recycle(i);
                    }
                    catch (Exception ex)
                    {
                        // Preserve cancellation for all currently active slots before
                        // reporting an enumerator cleanup fault.
                        disposeFault ??= ex;
                    }
                }
            }
        }
        finally
        {
            _cancelAllDepth--;
        }

        // Only the first disposal fault is rethrown, after every active slot has been cancelled
        // and the depth counter restored.
        if (disposeFault is not null)
        {
            throw disposeFault;
        }
    }

    public void Reset()
    {
        World.ThrowIfSaveApplicationSchedulerMutation(this);
        if (_advancing)
        {
            throw new InvalidOperationException("A scheduler cannot reset from inside one of its callbacks.");
        }

        // The tick and sequence counters are reset even if CancelAll rethrows a disposal fault;
        // slot generations are kept, so handles issued before the reset stay stale.
        try { CancelAll(); }
        finally
        {
            _tick = 0;
            _nextSequence = 0;
        }
    }

    /// <summary>
    /// Advances one tick and executes resumes in deterministic (due tick, schedule order).
    /// </summary>
    public void Advance()
    {
        World.ThrowIfSaveApplicationSchedulerMutation(this);
        if (_advancing)
        {
            throw new InvalidOperationException("WorldScheduler.Advance cannot be called recursively.");
        }
        if (_tick == long.MaxValue)
        {
            throw new InvalidOperationException("The scheduler tick counter is exhausted.");
        }

        _advancing = true;
        // The tick is raised before collection, so work due at the new tick runs now, along with
        // any overdue work, such as work skipped earlier because its owner was inactive.
        _tick++;
        _due.Clear();
        // Snapshot of the last issued sequence; only work scheduled before this Advance began is
        // collected.
        ulong maxSequence = _nextSequence;
        int count = _slots.Count;
        try
        {
            for (int i = 0; i < count; i++)
            {
                Slot slot = _slots[i];
                // Slots are read in index order here; the ordering by due tick and sequence comes
                // from SortDueWork.
                if (slot.Active && !slot.Executing && slot.DueTick <= _tick && slot.Sequence <= maxSequence)
                {
                    _due.Add(new DueWork(i, slot.Generation, slot.DueTick, slot.Sequence));
                }
            }
            // At tick 5, entries (due 5, seq 7), (due 4, seq 9) and (due 5, seq 3) end up in the
            // order seq 9, seq 3, seq 7.
            SortDueWork();

            // The list is fixed before any callback runs, so work rented by a callback waits for a
            // later Advance. An exception escaping Execute skips the remaining entries, which stay
            // due and are collected again on the next tick.
            for (int i = 0; i < _due.Count; i++)
            {
                Execute(_due[i]);
            }
        }
        finally
        {
            _due.Clear();
            // Reset in the finally block, so Advance and Reset work again even after a callback
            // throws.
            _advancing = false;
        }
    }

    private WorldTaskHandle Rent(
        WorkKind kind,
        long dueTick,
        int period,
        Action? callback,
        IEnumerator<WaitForTicks>? coroutine,
        out bool ownershipAccepted)
    {
        ownershipAccepted = false;
        // The returned flag is handed to TrackSaveApplicationSchedulerAdmission once the handle
        // exists.
        bool bypassCancelAllBarrier = World.PrepareSaveApplicationSchedulerAdmission(this);
        // With no watchdog installed the owner is null and the work is unowned.
        ScriptComponent? owner = CaptureAmbientOwner();
        ValidateOwnerAndWork(kind, owner, callback);
        // From here on, a failure means the scheduler has taken responsibility for the coroutine,
        // and StartCoroutine disposes it.
        ownershipAccepted = true;

        int index;
        Slot slot;
        // Free slots are preferred; the list grows only when the free stack is empty.
        if (_free.Count > 0)
        {
            index = _free.Pop();
            slot = _slots[index];
        }
        else
        {
            index = _slots.Count;
            slot = default;
            _slots.Add(slot);
        }

        // The generation continues from the slot's last value, which Recycle keeps, so an old
        // handle to this index can no longer match. Zero is skipped after wraparound, so a blank
        // slot's generation is never issued.
        uint generation = slot.Generation + 1;
        if (generation == 0)
        {
            generation = 1;
        }
        // Pushing the index back keeps a popped slot reusable; a slot appended just above stays in
        // the list as a blank entry that is already on the free stack.
        if (_nextSequence == ulong.MaxValue)
        {
            _free.Push(index);
            throw new InvalidOperationException("The scheduler sequence counter is exhausted.");
        }

        slot.Callback = callback;
        slot.Coroutine = coroutine;
        slot.Owner = owner;
        slot.DueTick = dueTick;
        slot.Period = period;
        slot.Strikes = 0;
        slot.Sequence = ++_nextSequence;
        slot.Generation = generation;
        slot.Kind = kind;
        slot.Active = true;
        slot.Executing = false;
        slot.CancelAllBarrier = false;
        // Slot is a struct, so the filled copy must be written back for any of these assignments
        // to take effect.
        _slots[index] = slot;
        _pendingCount++;
        WorldTaskHandle handle = new(this, index, generation);
        World.TrackSaveApplicationSchedulerAdmission(this, handle, bypassCancelAllBarrier);
        return handle;
    }

    private WorldTaskHandle StartCoroutineCore(
        IEnumerator<WaitForTicks> coroutine,
        out bool ownershipAccepted)
    {
        ownershipAccepted = false;
        // A new coroutine first runs on the next Advance; its body starts only then and runs up to
        // the first yield.
        long due = DueAfter(1);
        return Rent(WorkKind.Coroutine, due, 0, null, coroutine, out ownershipAccepted);
    }

    private ScriptComponent? CaptureAmbientOwner()
    {
        ScriptExecutionWatchdog? watchdog = _watchdog;
        if (watchdog is null)
        {
            return null;
        }

        // The owner comes from the script that is running now. When none is running, the owner of
        // a save-application callback is used instead, and that case skips the domain check below.
        Component? current = ScriptExecutionWatchdog.CurrentOwner;
        bool saveApplicationCallback = false;
        if (current is null)
        {
            current = World.CurrentSaveApplicationCallbackOwner;
            saveApplicationCallback = current is not null;
        }

        if (current is not null && !saveApplicationCallback &&
            (!ReferenceEquals(ScriptExecutionWatchdog.CurrentOwnerWatchdog, watchdog) ||
             !ReferenceEquals(ScriptExecutionWatchdog.CurrentExecutionDomain, this)))
        {
            // The running script must belong to this scheduler's watchdog and
            // execution domain; work cannot be captured across world boundaries.
            throw new InvalidOperationException(
                "Script-owned timers and coroutines cannot cross world watchdog boundaries or scheduler execution domains.");
        }
        if (current is not null and not ScriptComponent)
        {
            throw new InvalidOperationException(
                "Timers and coroutines can only be scheduled by an active ScriptComponent; ordinary Component callbacks cannot own scheduler work.");
        }

        return (ScriptComponent?)current;
    }

    private void Execute(DueWork due)
    {
        Slot slot = _slots[due.Slot];
        // Earlier callbacks in the same Advance may have cancelled, rescheduled, or recycled and
        // reused this slot, so the generation, sequence and due tick in the snapshot must still
        // match.
        if (!slot.Active || slot.Executing || slot.Generation != due.Generation ||
            slot.Sequence != due.Sequence || slot.DueTick > _tick)
        {
            return;
        }

        ScriptComponent? owner = slot.Owner;
        // A quarantined owner loses all of its work here, this slot included, without the callback
        // running.
        if (owner is not null && _watchdog is { } entryWatchdog && entryWatchdog.IsQuarantined(owner))
        {
            CancelOwned(owner);
            return;
        }

        // Work whose owner is no longer active in this world is skipped.
        ScriptComponent? previousOwner = slot.Owner;
        // The slot stays active and due, so Advance collects it again on each later tick until the
        // owner is active again or the work is cancelled.
        if (previousOwner is not null && !IsActiveOwner(previousOwner))
        {
            return;
        }

        // Executing makes cancellation defer recycling and keeps Advance from collecting the slot;
        // it must be written back before the callback can see the slot.
        slot.Executing = true;
        _slots[due.Slot] = slot;
        try
        {
            if (slot.Kind == WorkKind.Timer)
            {
                ExecuteTimer(due, slot.Callback!);
            }
            else
            {
                ExecuteCoroutine(due, slot.Coroutine!);
            }
        }
        catch
        {
            // Faults must not leave a permanent Executing slot that
            // blocks CancelAll/Reset. Re-validate the exact handle
            // first so a newer or reentrantly recycled slot cannot be clobbered.
            try { AbortExecuting(due); }
            catch { }
            // The slot of a throwing timer or coroutine has been cancelled and recycled, so a
            // periodic timer does not repeat after an exception.
            throw;
        }
    }

    private void ExecuteTimer(DueWork due, Action callback)
    {
        Slot slot = _slots[due.Slot];
        ScriptComponent? owner = slot.Owner;
        if (owner is not null && _watchdog is { } watchdog)
        {
            // The lease wraps only the callback; the watchdog receives the slot's stored strike
            // count and this scheduler.
            ScriptExecutionLease lease = watchdog.BeginScheduled(owner, ScriptExecutionPhase.Timer, slot.Strikes, this);
            ScriptExecutionResult result = default;
            try { callback(); }
            finally
            {
                // End runs even when the callback throws, so strikes are recorded, and a
                // quarantine can cancel the owner's work before the exception propagates.
                result = watchdog.End(ref lease);
                ApplyObservation(due, owner, in result);
            }
        }
        else
        {
            callback();
        }

        // The slot is read again because the callback, or a quarantine applied by
        // ApplyObservation, may have cancelled it.
        Slot current = _slots[due.Slot];
        // A different generation means the index now holds other work, which is left alone.
        if (current.Generation != due.Generation)
        {
            return;
        }
        // Cancelled during the callback: the cancel left the slot unrecycled because it was
        // executing, so it is recycled now.
        if (!current.Active)
        {
            current.Executing = false;
            _slots[due.Slot] = current;
            Recycle(due.Slot);
            return;
        }
        if (current.Period > 0)
        {
            // The period counts from the tick the timer ran on; at tick 10 with period 3, the next
            // run is at tick 13.
            current.DueTick = DueAfter(current.Period);
            current.Executing = false;
            _slots[due.Slot] = current;
        }
        else
        {
            // A one-shot timer finishes here and its slot returns to the free stack.
            current.Active = false;
            current.Executing = false;
            _pendingCount--;
            _slots[due.Slot] = current;
            Recycle(due.Slot);
        }
    }

    private void ExecuteCoroutine(DueWork due, IEnumerator<WaitForTicks> coroutine)
    {
        bool moved;
        int wait = 0;
        Slot slot = _slots[due.Slot];
        ScriptComponent? owner = slot.Owner;
        if (owner is not null && _watchdog is { } watchdog)
        {
            ScriptExecutionLease lease = watchdog.BeginScheduled(owner, ScriptExecutionPhase.Coroutine, slot.Strikes, this);
            ScriptExecutionResult result = default;
            try
            {
                // MoveNext runs the coroutine body up to its next yield or to its end.
                moved = coroutine.MoveNext();
                if (moved)
                {
                    wait = ReadCoroutineWait(coroutine);
                }
            }
            finally
            {
                result = watchdog.End(ref lease);
                ApplyObservation(due, owner, in result);
            }
        }
        else
        {
            moved = coroutine.MoveNext();
            if (moved)
            {
                wait = ReadCoroutineWait(coroutine);
            }
        }

        Slot current = _slots[due.Slot];
        if (current.Generation != due.Generation)
        {
            return;
        }
        // Cancelled while stepping; recycling disposes the enumerator now that MoveNext has
        // returned.
        if (!current.Active)
        {
            current.Executing = false;
            _slots[due.Slot] = current;
            Recycle(due.Slot);
        }
        else if (!moved)
        {
            current.Active = false;
            current.Executing = false;
            _pendingCount--;
            _slots[due.Slot] = current;
            Recycle(due.Slot);
        }
        else
        {
            // The yielded tick count is added to the current tick; yielding a wait of 5 at tick 20
            // resumes the coroutine at tick 25.
            current.DueTick = DueAfter(wait);
            current.Executing = false;
            _slots[due.Slot] = current;
        }
    }

    private void AbortExecuting(DueWork due)
    {
        Slot slot = _slots[due.Slot];
        if (slot.Generation != due.Generation)
        {
            return;
        }
        // The pending count drops only if the slot is still active, because a cancel during the
        // callback has already decremented it.
        if (slot.Active)
        {
            slot.Active = false;
            _pendingCount--;
        }
        slot.Executing = false;
        _slots[due.Slot] = slot;
        Recycle(due.Slot);
    }

    private void Recycle(int index)
    {
        Slot slot = _slots[index];

        // A slot already cleared by an earlier Recycle is ignored, so recycling twice never pushes
        // the same index onto the free stack twice; a rented slot always has a nonzero sequence.
        if (!slot.Active && !slot.Executing && slot.Callback is null && slot.Coroutine is null &&
            slot.Sequence == 0)
        {
            return;
        }

        IEnumerator<WaitForTicks>? coroutine = slot.Coroutine;
        ScriptComponent? owner = slot.Owner;
        int strikes = slot.Strikes;
        bool releaseCancelAllBarrier = slot.CancelAllBarrier;
        ScriptExecutionWatchdog? watchdog = _watchdog;
        // The slot is cleared and its index pushed before disposal, so the slot stays free even
        // when coroutine disposal throws.
        slot.Callback = null;
        slot.Coroutine = null;
        slot.Owner = null;
        slot.DueTick = 0;
        slot.Period = 0;
        slot.Strikes = 0;
        slot.Sequence = 0;
        slot.Active = false;
        slot.Executing = false;
        slot.CancelAllBarrier = false;
        _slots[index] = slot;
        _free.Push(index);
        try
        {
            if (coroutine is not null)
            {
                // Disposal runs the coroutine's finally blocks, which may try to schedule work or
                // may cancel other slots.
                DisposeCoroutine(coroutine, owner, strikes, watchdog);
            }
        }
        finally
        {
            if (releaseCancelAllBarrier)
            {
                // This decrement must survive an enumerator disposal fault.
                _cancelAllExecutionBarriers--;
            }
        }
    }

    private static int ReadCoroutineWait(IEnumerator<WaitForTicks> coroutine)
    {
        int wait = coroutine.Current.Ticks;
        // A wait of zero or less throws; Execute then aborts the slot, which also disposes the
        // coroutine.
        if (wait < 1)
        {
            throw new InvalidOperationException("A coroutine yielded an invalid zero-tick wait.");
        }

        return wait;
    }

    private void DisposeCoroutine(
        IEnumerator<WaitForTicks> coroutine,
        ScriptComponent? owner,
        int strikes,
        ScriptExecutionWatchdog? watchdog)
    {
        // Unowned coroutines are disposed without a lease.
        if (owner is null || watchdog is null)
        {
            coroutine.Dispose();
            return;
        }

        // The coroutine's finally blocks run during disposal.
        ScriptExecutionLease lease = watchdog.BeginScheduled(owner, ScriptExecutionPhase.Coroutine, strikes, this);
        ScriptExecutionResult result = default;
        try { coroutine.Dispose(); }
        finally
        {
            result = watchdog.End(ref lease);
            // A quarantine raised during disposal cancels the rest of the owner's work;
            // CancelOwned returns early if that owner is already being cancelled.
            if (result.Quarantined)
            {
                CancelOwned(owner);
            }
        }
    }

    private void ApplyObservation(DueWork due, ScriptComponent owner, in ScriptExecutionResult result)
    {
        Slot current = _slots[due.Slot];
        // Strikes are stored only while the slot still holds the same work; the next
        // BeginScheduled for this slot passes them back to the watchdog.
        if (current.Generation == due.Generation && current.Sequence == due.Sequence)
        {
            current.Strikes = result.Strikes;
            _slots[due.Slot] = current;
        }

        // Cancelling the owner's work marks this executing slot inactive, and the caller recycles
        // it after the callback has returned.
        if (result.Quarantined)
        {
            CancelOwned(owner);
        }
    }

    private void CancelOwned(ScriptComponent owner)
    {
        // Stops re-entry when disposing one of the owner's coroutines leads back here for the same
        // owner, as a quarantine in DisposeCoroutine does.
        if (ReferenceEquals(_cancelingOwner, owner))
        {
            return;
        }

        // The previous value is restored afterwards, so a nested cancel of a different owner does
        // not clear the outer guard.
        ScriptComponent? previous = _cancelingOwner;
        _cancelingOwner = owner;
        try
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                if (!slot.Active || !ReferenceEquals(slot.Owner, owner))
                {
                    continue;
                }

                slot.Active = false;
                _pendingCount--;
                _slots[i] = slot;
                // Executing slots are only marked inactive; their own callback path recycles them
                // after returning.
                if (!slot.Executing)
                {
                    try
                    {
                        Recycle(i);
                    }
                    catch
                    {
                        // Cleanup faults are ignored so the remaining owned work is still canceled.
                    }
                }
            }
        }
        finally
        {
            _cancelingOwner = previous;
        }
    }

    private void CancelOwnedType(Type runtimeType)
    {
        if (ReferenceEquals(_cancelingOwnerType, runtimeType))
        {
            return;
        }

        Type? previous = _cancelingOwnerType;
        _cancelingOwnerType = runtimeType;
        try
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                Slot slot = _slots[i];
                ScriptComponent? owner = slot.Owner;
                // The match is on exact runtime type, so components of a derived type are not
                // cancelled.
                if (!slot.Active || owner is null || owner.GetType() != runtimeType)
                {
                    continue;
                }

                slot.Active = false;
                _pendingCount--;
                _slots[i] = slot;
                if (!slot.Executing)
                {
                    try
                    {
                        Recycle(i);
                    }
                    catch
                    {
                        // Cleanup faults are ignored so the remaining owned work is still canceled.
                    }
                }
            }
        }
        finally
        {
            _cancelingOwnerType = previous;
        }
    }

    private void ValidateOwnerAndWork(WorkKind kind, ScriptComponent? owner, Action? callback)
    {
        // The cancel-all fence applies even to schedulers without a watchdog.
        ThrowIfCancelAllAdmissionBlocked();
        ScriptExecutionWatchdog? watchdog = _watchdog;
        if (watchdog is null)
        {
            return;
        }

        if (owner is not null)
        {
            if (ReferenceEquals(_cancelingOwner, owner))
            {
                throw new InvalidOperationException("A script cannot schedule timers or coroutines while its owned work is being canceled.");
            }
            Type? cancelingType = _cancelingOwnerType;
            if (cancelingType is not null && owner.GetType() == cancelingType)
            {
                throw new InvalidOperationException("A script cannot schedule timers or coroutines while work owned by its exact runtime type is being canceled.");
            }
            if (watchdog.IsQuarantined(owner))
            {
                throw new InvalidOperationException("A quarantined script cannot schedule timers or coroutines.");
            }
            // The owner of the current save-application callback is accepted even when it is not
            // active in the world.
            if (!IsActiveOwner(owner) && !World.IsCurrentSaveApplicationCallbackOwner(this, owner))
            {
                throw new InvalidOperationException("Timers and coroutines require an active ScriptComponent attached to this scheduler's world.");
            }
            return;
        }

        // With a watchdog installed, a coroutine must have an owner, while an unowned timer is
        // still allowed if none of its code is collectible.
        if (kind == WorkKind.Coroutine)
        {
            throw new InvalidOperationException("World coroutines require an active ScriptComponent owner; standalone schedulers remain unmonitored.");
        }
        if (ContainsCollectibleCode(callback!))
        {
            // Plain C# delegates do not identify their declaring component.
            // A callback from a collectible assembly has no observable owner and
            // must not outlive the unloading of that assembly.
            throw new InvalidOperationException("Collectible timer and coroutine work must be scheduled from an active ScriptComponent callback.");
        }
    }

    // Admission stays frozen for the whole cancel-all pass and until every callback
    // that was executing during it has exited. Explicit cancellation and due-work
    // execution remain available.
    private void ThrowIfCancelAllAdmissionBlocked()
    {
        if (_cancelAllDepth != 0 || _cancelAllExecutionBarriers != 0)
        {
            throw new InvalidOperationException(
                "Timers and coroutines cannot be scheduled while CancelAll or Reset cancellation is in progress.");
        }
    }

    private static bool ContainsCollectibleCode(Action callback)
    {
        // A single-target delegate skips GetInvocationList, which allocates an array.
        if (callback.HasSingleTarget)
        {
            return IsCollectibleInvocation(callback);
        }

        Delegate[] invocations = callback.GetInvocationList();
        foreach (Delegate invocation in invocations)
        {
            if (IsCollectibleInvocation(invocation))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsCollectibleInvocation(Delegate invocation)
    {
        // Both the method's assembly and the target's type assembly are checked, so a method
        // declared in a non-collectible base type but bound to an instance of a collectible type
        // is still caught.
        if (invocation.Method.Module.Assembly.IsCollectible)
        {
            return true;
        }

        return invocation.Target?.GetType().Assembly.IsCollectible == true;
    }

    private bool IsActiveOwner(ScriptComponent owner)
    {
        // An owner counts as active only if its entity is in a world whose scheduler is this
        // instance and the component is still attached to that entity.
        Entity? entity = owner.Entity;
        return entity is { InWorld: true } &&
               ReferenceEquals(entity.World?.Scheduler, this) &&
               entity.HasAttachedComponent(owner);
    }

    private long DueAfter(int ticks)
    {
        // Written as a subtraction to avoid overflow: with _tick at long.MaxValue minus 2, a delay
        // of 3 throws instead of wrapping negative.
        if (_tick > long.MaxValue - ticks)
        {
            throw new InvalidOperationException("The scheduled due tick exceeds the scheduler range.");
        }

        return _tick + ticks;
    }

    private static void ValidateTicks(int ticks, string paramName)
    {
        // Guards the public entry points only; coroutine waits are checked separately in
        // ReadCoroutineWait.
        if (ticks < 1)
        {
            throw new ArgumentOutOfRangeException(paramName, "A timer interval must be at least one tick.");
        }
    }

    private void SortDueWork()
    {
        // An in-place insertion sort keeps Advance free of allocations and comparer delegates;
        // ties on due tick are broken by sequence.
        for (int i = 1; i < _due.Count; i++)
        {
            DueWork candidate = _due[i];
            int j = i - 1;
            while (j >= 0 && ComesAfter(_due[j], candidate))
            {
                _due[j + 1] = _due[j];
                j--;
            }
            _due[j + 1] = candidate;
        }
    }

    /// <summary>
    /// The earlier due tick goes first; on equal ticks, the lower sequence, meaning the earlier
    /// scheduled work, goes first.
    /// </summary>
    private static bool ComesAfter(DueWork left, DueWork right) =>
        left.DueTick > right.DueTick ||
        left.DueTick == right.DueTick && left.Sequence > right.Sequence;

    /// <summary>
    /// Snapshot of a slot at collection time; Execute compares it with the live slot to detect
    /// changes made by earlier callbacks.
    /// </summary>
    private readonly struct DueWork
    {
        public DueWork(int slot, uint generation, long dueTick, ulong sequence)
        {
            Slot = slot; Generation = generation; DueTick = dueTick; Sequence = sequence;
        }
        public int Slot { get; }
        public uint Generation { get; }
        public long DueTick { get; }
        public ulong Sequence { get; }
    }

    /// <summary>
    /// Mutable struct stored by value in the list: every change is made on a local copy and written
    /// back through the indexer, which is why methods read the slot again after calling out.
    /// </summary>
    private struct Slot
    {
        public Action? Callback;
        public IEnumerator<WaitForTicks>? Coroutine;
        public ScriptComponent? Owner;
        public long DueTick;
        /// <summary>
        /// Zero for one-shot timers and coroutines.
        /// </summary>
        public int Period;
        /// <summary>
        /// Last strike count returned by the watchdog for this work.
        /// </summary>
        public int Strikes;
        /// <summary>
        /// Zero only in a blank or recycled slot.
        /// </summary>
        public ulong Sequence;
        /// <summary>
        /// Survives Recycle, so the next Rent produces a different value.
        /// </summary>
        public uint Generation;
        public WorkKind Kind;
        public bool Active;
        public bool Executing;
        /// <summary>
        /// Set while this slot holds one of the counts in _cancelAllExecutionBarriers; Recycle
        /// releases it.
        /// </summary>
        public bool CancelAllBarrier;
    }

    private enum WorkKind : byte
    {
        Timer,
        Coroutine
    }
}
