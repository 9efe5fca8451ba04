/*
 * Times script callbacks between a Begin call and its matching End call, and quarantines
 * components or whole runtime types whose callbacks repeatedly overrun a millisecond budget. A
 * Begin overload saves the thread's current owner, watchdog and execution domain, installs new
 * ones when the component is monitored, reads a start timestamp and returns a lease. End restores
 * the saved values from that lease and passes the measured time to Record. Record keeps strike
 * counters per component and per exact type, sets quarantine flags, appends an incident to a fixed
 * ring buffer and, when a type becomes quarantined, asks each registered live scheduler to cancel
 * that type's work. Readers poll the ring by sequence number, and because each End restores what
 * its own Begin saved, nested pairs unwind correctly only when the innermost is ended first.
 */
using System.Runtime.CompilerServices;

namespace Lornera.Engine.Framework;

/// <summary>
/// Observes script callback duration and quarantines repeated offenders.
/// The watchdog is polled only after an entry point returns; it never interrupts
/// script execution.
/// </summary>
public sealed class ScriptExecutionWatchdog
{
    public const string Mode = "after_return";
    public const bool CanPreempt = false;
    public const int DefaultIncidentCapacity = 64;
    public const int MaxIncidentCapacity = 256;
    /// <summary>
    /// Also the ceiling at which per-component strike counters stop incrementing in Record, so they
    /// cannot grow without bound.
    /// </summary>
    public const int MaxStrikesToQuarantine = 1000;
    /// <summary>
    /// Also the ceiling at which a type's strike counter stops incrementing.
    /// </summary>
    public const int MaxTypeStrikesToQuarantine = 8000;
    /// <summary>
    /// BoundedText cuts entity and type names longer than this many characters.
    /// </summary>
    public const int MaxIncidentTextLength = 512;
    public const double MaxBudgetMilliseconds = 60_000.0;
    /// <summary>
    /// 86,400,000 ms is 24 hours; Record clamps longer or non-finite elapsed times to this value
    /// and flags the incident as clamped.
    /// </summary>
    public const double MaxReportedElapsedMilliseconds = 86_400_000.0;

    /// <summary>
    /// Thread-static, so each thread sees only the callback it is running; Begin sets these three
    /// together and End restores them together from the lease.
    /// </summary>
    [ThreadStatic] private static Component? s_currentOwner;
    [ThreadStatic] private static ScriptExecutionWatchdog? s_currentOwnerWatchdog;
    [ThreadStatic] private static WorldScheduler? s_currentExecutionDomain;

    /// <summary>
    /// ConditionalWeakTable keys do not keep components alive, so a component's strikes and
    /// quarantine flag disappear once it is collected. Entries are created only on an over-budget
    /// run; other paths only look them up.
    /// </summary>
    private readonly ConditionalWeakTable<Component, ComponentState> _states = new();
    /// <summary>
    /// Keyed by exact runtime type, so a derived type accumulates strikes separately from its base
    /// type.
    /// </summary>
    private readonly ConditionalWeakTable<Type, TypeState> _typeStates = new();
    /// <summary>
    /// Weak references let schedulers be collected without unregistering; CompactSchedulerRegistry
    /// prunes dead and duplicate entries.
    /// </summary>
    private readonly List<WeakReference<WorldScheduler>> _schedulers = new(1);
    private const int MaxRegisteredSchedulers = 4096;
    /// <summary>
    /// Ring buffer: _writeIndex is the next slot to write, and _retainedCount grows to the capacity
    /// and then stays there.
    /// </summary>
    private readonly ScriptExecutionIncident[] _incidents;
    private readonly Func<long> _timestamp;
    private readonly Func<Component, bool> _shouldMonitor;
    private readonly long _timestampFrequency;
    /// <summary>
    /// Nesting depth of CancelQuarantinedType; while nonzero, RegisterScheduler throws and
    /// compaction is deferred.
    /// </summary>
    private int _schedulerSweepDepth;
    private int _writeIndex;
    private int _retainedCount;
    /// <summary>
    /// Last sequence handed out; sequences start at 1, so 0 means none has been assigned.
    /// </summary>
    private ulong _nextSequence;
    private ulong _totalIncidentCount;
    private ulong _droppedIncidentCount;
    private ulong _quarantineCount;
    private ulong _typeQuarantineCount;

    /// <summary>
    /// Uses Stopwatch ticks and monitors only components whose type comes from a collectible
    /// assembly; other components get leases that are not timed. The type threshold defaults to
    /// eight times the instance threshold.
    /// </summary>
    public ScriptExecutionWatchdog(
        double budgetMilliseconds = 2.0,
        int strikesToQuarantine = 10,
        int incidentCapacity = DefaultIncidentCapacity)
        : this(budgetMilliseconds, strikesToQuarantine, incidentCapacity, DefaultTypeThreshold(strikesToQuarantine),
            static () => System.Diagnostics.Stopwatch.GetTimestamp(),
            System.Diagnostics.Stopwatch.Frequency,
            static component => component.GetType().Assembly.IsCollectible)
    {
    }

    /// <summary>
    /// Same defaults for the clock and filter, with an explicit type threshold.
    /// </summary>
    public ScriptExecutionWatchdog(double budgetMilliseconds, int strikesToQuarantine, int incidentCapacity,
        int typeStrikesToQuarantine)
        : this(budgetMilliseconds, strikesToQuarantine, incidentCapacity, typeStrikesToQuarantine,
            static () => System.Diagnostics.Stopwatch.GetTimestamp(),
            System.Diagnostics.Stopwatch.Frequency,
            static component => component.GetType().Assembly.IsCollectible)
    {
    }

    /// <summary>
    /// Lets the caller supply the clock, its ticks per second and the monitoring filter, with the
    /// default type threshold.
    /// </summary>
    internal ScriptExecutionWatchdog(double budgetMilliseconds, int strikesToQuarantine, int incidentCapacity,
        Func<long> timestamp, long timestampFrequency, Func<Component, bool> shouldMonitor)
        : this(budgetMilliseconds, strikesToQuarantine, incidentCapacity,
            DefaultTypeThreshold(strikesToQuarantine), timestamp, timestampFrequency, shouldMonitor)
    {
    }

    internal ScriptExecutionWatchdog(double budgetMilliseconds, int strikesToQuarantine, int incidentCapacity,
        int typeStrikesToQuarantine, Func<long> timestamp, long timestampFrequency, Func<Component, bool> shouldMonitor)
    {
        // NaN and infinities fail IsFinite, so the budget must be a real number in (0, 60000].
        if (!double.IsFinite(budgetMilliseconds) || budgetMilliseconds <= 0.0 ||
            budgetMilliseconds > MaxBudgetMilliseconds)
        {
            throw new ArgumentOutOfRangeException(nameof(budgetMilliseconds),
                $"The script budget must be finite and in (0, {MaxBudgetMilliseconds}] milliseconds.");
        }

        if (strikesToQuarantine is < 1 or > MaxStrikesToQuarantine)
        {
            throw new ArgumentOutOfRangeException(nameof(strikesToQuarantine),
                $"The strike threshold must be in [1, {MaxStrikesToQuarantine}].");
        }

        if (incidentCapacity is < 1 or > MaxIncidentCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(incidentCapacity),
                $"The incident capacity must be in [1, {MaxIncidentCapacity}].");
        }

        if (typeStrikesToQuarantine is < 1 or > MaxTypeStrikesToQuarantine)
        {
            throw new ArgumentOutOfRangeException(nameof(typeStrikesToQuarantine),
                $"The type strike threshold must be in [1, {MaxTypeStrikesToQuarantine}].");
        }

        ArgumentNullException.ThrowIfNull(timestamp);
        ArgumentNullException.ThrowIfNull(shouldMonitor);
        // The frequency is the divisor in Record's tick-to-millisecond conversion, so it must be
        // positive.
        if (timestampFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        }

        BudgetMilliseconds = budgetMilliseconds;
        StrikesToQuarantine = strikesToQuarantine;
        TypeStrikesToQuarantine = typeStrikesToQuarantine;
        _incidents = new ScriptExecutionIncident[incidentCapacity];
        _timestamp = timestamp;
        _timestampFrequency = timestampFrequency;
        _shouldMonitor = shouldMonitor;
    }

    public double BudgetMilliseconds { get; }
    public int StrikesToQuarantine { get; }
    public int TypeStrikesToQuarantine { get; }
    public int IncidentCapacity => _incidents.Length;
    public int RetainedIncidentCount => _retainedCount;

    /// <summary>
    /// Counts every recorded incident, whether retained, evicted or never retained.
    /// Total and dropped counters remain monotonic and saturate
    /// at <see cref="ulong.MaxValue"/>.
    /// </summary>
    public ulong TotalIncidentCount => _totalIncidentCount;
    /// <summary>
    /// Counts incidents overwritten in the ring plus those recorded after sequence numbers ran out.
    /// </summary>
    public ulong DroppedIncidentCount => _droppedIncidentCount;
    /// <summary>
    /// Counts instance quarantine events, saturating at ulong.MaxValue.
    /// </summary>
    public ulong QuarantineCount => _quarantineCount;
    public ulong TypeQuarantineCount => _typeQuarantineCount;
    /// <summary>Latest retained sequence. It is zero before any incident exists.</summary>
    public ulong LatestSequence => _nextSequence;

    /// <summary>
    /// Copies unseen retained incidents in chronological order. When the returned
    /// value equals <paramref name="destination"/>.Length, more retained incidents
    /// may remain for a subsequent poll.
    /// </summary>
    public int CopyIncidentsAfter(ulong afterSequence, Span<ScriptExecutionIncident> destination, out bool historyLost)
    {
        historyLost = false;
        if (_retainedCount == 0)
        {
            return 0;
        }

        // When the ring is full, the oldest entry sits at _writeIndex, the slot to be overwritten
        // next; otherwise the ring has never wrapped and the oldest is at slot 0. Example:
        // capacity 4 after 6 appends gives _writeIndex 2, and slot 2 holds sequence 3.
        int tail = _retainedCount == _incidents.Length ? _writeIndex : 0;
        ScriptExecutionIncident oldest = _incidents[tail];
        // A gap means something unseen was overwritten: afterSequence 5 with oldest 7 loses
        // sequence 6, while oldest 6 loses nothing. A first poll with afterSequence 0 relies on
        // the drop counter instead.
        historyLost = afterSequence != 0 && afterSequence < oldest.Sequence &&
                      oldest.Sequence - afterSequence > 1;
        if (afterSequence == 0 && _droppedIncidentCount != 0)
        {
            historyLost = true;
        }

        // historyLost is set before this check, so a zero-length destination can be used just to
        // probe for loss.
        if (destination.IsEmpty)
        {
            return 0;
        }

        int copied = 0;
        // Walks from oldest to newest and skips sequences already seen; when the destination
        // fills, the caller polls again with the last copied sequence.
        for (int offset = 0; offset < _retainedCount && copied < destination.Length; offset++)
        {
            ScriptExecutionIncident incident = _incidents[(tail + offset) % _incidents.Length];
            if (incident.Sequence > afterSequence)
            {
                destination[copied++] = incident;
            }
        }

        return copied;
    }

    public bool TryGetLatestIncident(out ScriptExecutionIncident incident)
    {
        if (_retainedCount == 0)
        {
            incident = default;
            return false;
        }

        // The newest entry is the slot just before _writeIndex, wrapping: capacity 64 with
        // _writeIndex 0 gives slot 63.
        int index = _writeIndex == 0 ? _incidents.Length - 1 : _writeIndex - 1;
        incident = _incidents[index];
        return true;
    }

    internal static Component? CurrentOwner => s_currentOwner;
    internal static ScriptExecutionWatchdog? CurrentOwnerWatchdog => s_currentOwnerWatchdog;
    internal static WorldScheduler? CurrentExecutionDomain => s_currentExecutionDomain;

    internal bool IsQuarantined(Component component)
    {
        ArgumentNullException.ThrowIfNull(component);
        // Either the instance flag or the exact-type flag quarantines; the lookups never create
        // state.
        return _states.TryGetValue(component, out ComponentState? state) && state.Quarantined ||
               _typeStates.TryGetValue(component.GetType(), out TypeState? typeState) && typeState.Quarantined;
    }

    /// <summary>
    /// Begins with no execution domain or slot scope and does not check quarantine.
    /// </summary>
    internal ScriptExecutionLease Begin(Component component, ScriptExecutionPhase phase) =>
        Begin(component, phase, executionDomain: null, strikes: 0, slotScope: ScriptExecutionSlotScope.None);

    /// <summary>
    /// Returns false with a default lease for a quarantined component so the callback can be
    /// skipped. A default lease has a null OwnerWatchdog, so End ignores it.
    /// </summary>
    internal bool TryBeginInitialization(Component component, ScriptExecutionPhase phase,
        WorldScheduler executionDomain, out ScriptExecutionLease lease)
    {
        ArgumentNullException.ThrowIfNull(component);
        if (phase is not (ScriptExecutionPhase.Attach or ScriptExecutionPhase.Enable or
            ScriptExecutionPhase.WorldEnter))
        {
            throw new ArgumentOutOfRangeException(nameof(phase), phase,
                "Only attach, enable, and world-entry callbacks are initialization phases.");
        }

        if (IsQuarantined(component))
        {
            lease = default;
            return false;
        }

        lease = Begin(component, phase, executionDomain, strikes: 0,
            slotScope: ScriptExecutionSlotScope.None);
        return true;
    }

    /// <summary>
    /// Same pattern as TryBeginInitialization, for pool-spawn and save callbacks.
    /// </summary>
    internal bool TryBeginOperation(Component component, ScriptExecutionPhase phase,
        WorldScheduler executionDomain, out ScriptExecutionLease lease)
    {
        ArgumentNullException.ThrowIfNull(component);
        if (phase is not (ScriptExecutionPhase.PoolSpawn or ScriptExecutionPhase.SaveSerialize or
            ScriptExecutionPhase.SaveDeserialize))
        {
            throw new ArgumentOutOfRangeException(nameof(phase), phase,
                "Only pool-spawn and save callbacks are observed operations.");
        }

        if (IsQuarantined(component))
        {
            lease = default;
            return false;
        }

        lease = Begin(component, phase, executionDomain, strikes: 0,
            slotScope: ScriptExecutionSlotScope.None);
        return true;
    }

    /// <summary>
    /// Begins an observed save-rollback callback within the given execution domain.
    /// </summary>
    internal ScriptExecutionLease BeginSaveRollback(Component component, WorldScheduler executionDomain)
    {
        ArgumentNullException.ThrowIfNull(component);
        ArgumentNullException.ThrowIfNull(executionDomain);
        return Begin(component, ScriptExecutionPhase.SaveRollback, executionDomain,
            strikes: 0, slotScope: ScriptExecutionSlotScope.None);
    }

    /// <summary>
    /// Unlike the TryBegin methods, this does not check quarantine, so cleanup callbacks are begun
    /// and timed for quarantined components too; the domain may be null.
    /// </summary>
    internal ScriptExecutionLease BeginCleanup(Component component, ScriptExecutionPhase phase,
        WorldScheduler? executionDomain = null)
    {
        ArgumentNullException.ThrowIfNull(component);
        if (phase is not (ScriptExecutionPhase.Disable or ScriptExecutionPhase.WorldExit or
            ScriptExecutionPhase.Detach or ScriptExecutionPhase.Destroy or
            ScriptExecutionPhase.PoolDespawn))
        {
            throw new ArgumentOutOfRangeException(nameof(phase), phase,
                "Only disable, world-exit, detach, destroy, and pool-despawn callbacks are cleanup phases.");
        }

        return Begin(component, phase, executionDomain, strikes: 0,
            slotScope: ScriptExecutionSlotScope.None);
    }

    /// <summary>
    /// The parameter is nullable, but a null domain throws here.
    /// </summary>
    internal ScriptExecutionLease Begin(Component component, ScriptExecutionPhase phase,
        WorldScheduler? executionDomain) =>
        Begin(component, phase, executionDomain ?? throw new ArgumentNullException(nameof(executionDomain)),
            strikes: 0, slotScope: ScriptExecutionSlotScope.None);

    /// <summary>
    /// The caller supplies the strike count of its own slot; Scheduler scope makes Record use the
    /// component-wide scheduler counter and skip the per-phase reset.
    /// </summary>
    internal ScriptExecutionLease BeginScheduled(ScriptComponent component, ScriptExecutionPhase phase,
        int strikes, WorldScheduler executionDomain) =>
        Begin(component, phase, executionDomain ?? throw new ArgumentNullException(nameof(executionDomain)), strikes,
            ScriptExecutionSlotScope.Scheduler);

    /// <summary>
    /// Event scope works like Scheduler scope but uses the component-wide event counter.
    /// </summary>
    internal ScriptExecutionLease BeginEvent(Component component, int strikes,
        WorldScheduler executionDomain) =>
        Begin(component, ScriptExecutionPhase.Event,
            executionDomain ?? throw new ArgumentNullException(nameof(executionDomain)), strikes,
            ScriptExecutionSlotScope.Event);

    private ScriptExecutionLease Begin(Component component, ScriptExecutionPhase phase,
        WorldScheduler? executionDomain, int strikes, ScriptExecutionSlotScope slotScope)
    {
        ArgumentNullException.ThrowIfNull(component);
        // Saved before any change so End can restore the enclosing callback's context when calls
        // are nested.
        Component? previousOwner = s_currentOwner;
        ScriptExecutionWatchdog? previousOwnerWatchdog = s_currentOwnerWatchdog;
        WorldScheduler? previousExecutionDomain = s_currentExecutionDomain;
        bool shouldMonitor;
        // A throwing filter counts as "do not monitor" rather than failing the callback.
        try
        {
            shouldMonitor = _shouldMonitor(component);
        }
        catch
        {
            shouldMonitor = false;
        }

        // When not monitored, the context is cleared rather than left in place, so work inside
        // this callback is not attributed to an enclosing monitored owner.
        s_currentOwner = shouldMonitor ? component : null;
        s_currentOwnerWatchdog = shouldMonitor ? this : null;
        s_currentExecutionDomain = shouldMonitor ? executionDomain : null;
        bool monitoringStarted = shouldMonitor;
        long started = 0;
        if (monitoringStarted)
        {
            // If the clock throws, the context stays installed but the lease is marked
            // unmonitored, so End reports a failed observation instead of a time.
            try
            {
                started = _timestamp();
            }
            catch
            {
                monitoringStarted = false;
            }
        }
        return new ScriptExecutionLease(this, component, phase, previousOwner, previousOwnerWatchdog,
            previousExecutionDomain, started, monitoringStarted, strikes, slotScope);
    }

    internal ScriptExecutionResult End(ref ScriptExecutionLease lease)
    {
        // The lease is passed by ref so the Completed flag reaches the caller's copy. A second
        // End, or a lease from another watchdog including a default lease, returns a default
        // result and restores nothing.
        if (lease.Completed || !ReferenceEquals(lease.OwnerWatchdog, this))
        {
            return default;
        }

        lease.Completed = true;
        // An exception from the clock or from Record becomes a failed observation, and the finally
        // block restores the saved context on every path.
        try
        {
            if (!lease.Monitored)
            {
                return FailedObservation(lease);
            }

            long ended;
            try
            {
                ended = _timestamp();
            }
            catch
            {
                return FailedObservation(lease);
            }

            return Record(lease.Component, lease.Phase, lease.Started, ended, lease.Strikes,
                lease.SlotScope);
        }
        catch
        {
            return FailedObservation(lease);
        }
        finally
        {
            s_currentOwner = lease.PreviousOwner;
            s_currentOwnerWatchdog = lease.PreviousOwnerWatchdog;
            s_currentExecutionDomain = lease.PreviousExecutionDomain;
        }
    }

    private ScriptExecutionResult FailedObservation(in ScriptExecutionLease lease)
    {
        bool quarantined;
        try
        {
            // With no usable time, the result reports no overrun and zero elapsed, but still
            // carries the current quarantine status; if that check throws, it reports not
            // quarantined.
            quarantined = IsQuarantined(lease.Component);
        }
        catch
        {
            quarantined = false;
        }

        return new ScriptExecutionResult(quarantined, newlyQuarantined: false,
            exceededBudget: false, lease.Strikes, elapsedMilliseconds: 0.0);
    }

    private ScriptExecutionResult Record(Component component, ScriptExecutionPhase phase, long started,
        long ended, int slotStrikes, ScriptExecutionSlotScope slotScope)
    {
        // Ticks become milliseconds: 25,000 ticks at 10,000,000 per second gives 2.5 ms. A clock
        // that went backwards counts as 0.
        double elapsed = (unchecked((ulong)(ended >= started ? ended - started : 0L)) * 1000.0) / _timestampFrequency;
        bool elapsedClamped = !double.IsFinite(elapsed) || elapsed > MaxReportedElapsedMilliseconds;
        if (elapsedClamped)
        {
            elapsed = MaxReportedElapsedMilliseconds;
        }

        Type runtimeType = component.GetType();
        // A run within budget adds no strikes.
        if (elapsed <= BudgetMilliseconds)
        {
            bool typeQuarantined =
                _typeStates.TryGetValue(runtimeType, out TypeState? typeState) && typeState.Quarantined;
            if (_states.TryGetValue(component, out ComponentState? state))
            {
                if (state.Quarantined || typeQuarantined)
                {
                    return new ScriptExecutionResult(quarantined: true, newlyQuarantined: false,
                        exceededBudget: false, slotStrikes, elapsed);
                }

                // Only per-phase counters are reset by an in-budget run, so they count consecutive
                // overruns. Scheduler and event counters are left to the caller, and type strikes
                // are never reset.
                if (slotScope == ScriptExecutionSlotScope.None)
                {
                    state.SetStrikes(phase, 0);
                }
            }
            else if (typeQuarantined)
            {
                return new ScriptExecutionResult(quarantined: true, newlyQuarantined: false,
                    exceededBudget: false, slotStrikes, elapsed);
            }

            // No component state and no type quarantine gives a clean result with zero strikes.
            return new ScriptExecutionResult(false, false, false, 0, elapsed);
        }

        ComponentState state2 = _states.GetOrCreateValue(component);
        TypeState typeState2 = _typeStates.GetOrCreateValue(runtimeType);
        // An already quarantined component or type adds no strike, records no incident and starts
        // no sweep; the result repeats the prior strike count.
        if (state2.Quarantined || typeState2.Quarantined)
        {
            int quarantinedStrikes = slotScope == ScriptExecutionSlotScope.None ?
                state2.GetStrikes(phase) : slotStrikes;
            return new ScriptExecutionResult(quarantined: true, newlyQuarantined: false,
                exceededBudget: true, quarantinedStrikes, elapsed);
        }

        // Takes the per-phase counter, or the caller's slot strikes, plus one, capped at 1000.
        // Example: with threshold 10, Update strikes of 9 become 10.
        int current = slotScope == ScriptExecutionSlotScope.None ?
            state2.GetStrikes(phase) : slotStrikes;
        if (current < MaxStrikesToQuarantine)
        {
            current++;
        }

        int instanceStrikes;
        // For slot scopes, quarantine is decided by the component-wide scheduler or event counter,
        // not by the caller's slot count, while the result carries current (slotStrikes + 1) for
        // the caller to keep.
        switch (slotScope)
        {
            case ScriptExecutionSlotScope.Scheduler:
                ref int schedulerStrikes = ref state2.SchedulerStrikes;
                if (schedulerStrikes < MaxStrikesToQuarantine)
                {
                    schedulerStrikes++;
                }

                instanceStrikes = schedulerStrikes;
                break;
            case ScriptExecutionSlotScope.Event:
                ref int eventStrikes = ref state2.EventStrikes;
                if (eventStrikes < MaxStrikesToQuarantine)
                {
                    eventStrikes++;
                }

                instanceStrikes = eventStrikes;
                break;
            default:
                // Phases with no field in ComponentState, such as SaveRollback, read 0 and ignore
                // the write, so each of their overruns counts as exactly one strike.
                state2.SetStrikes(phase, current);
                instanceStrikes = current;
                break;
        }

        // Each unquarantined overrun by any instance of the type adds one; with the defaults, 80
        // overruns quarantine the type.
        if (typeState2.Strikes < MaxTypeStrikesToQuarantine)
        {
            typeState2.Strikes++;
        }

        // Reaching the threshold here is always a new quarantine, because quarantined components
        // returned above.
        bool newlyQuarantined = instanceStrikes >= StrikesToQuarantine;
        if (newlyQuarantined)
        {
            state2.Quarantined = true;
            if (_quarantineCount != ulong.MaxValue)
            {
                _quarantineCount++;
            }
        }

        // Likewise new for the type, so only one incident carries TypeAutoQuarantined for a given
        // type.
        bool newlyTypeQuarantined = typeState2.Strikes >= TypeStrikesToQuarantine;
        if (newlyTypeQuarantined)
        {
            typeState2.Quarantined = true;
            if (_typeQuarantineCount != ulong.MaxValue)
            {
                _typeQuarantineCount++;
            }
        }

        // The result reports current, while the incident below records instanceStrikes; for slot
        // scopes the two can differ.
        var result = new ScriptExecutionResult(state2.Quarantined || typeState2.Quarantined,
            newlyQuarantined || newlyTypeQuarantined, true, current, elapsed);
        try
        {
            // Once sequence numbers are exhausted, further incidents are counted as dropped
            // instead of stored.
            if (_nextSequence == ulong.MaxValue)
            {
                CountUnretainedIncident();
                return result;
            }

            Entity? entity = component.Entity;
            bool nameTruncated = false;
            bool typeNameTruncated = false;
            // The shared flags are only ever set to true, so one flag reports truncation of either
            // name.
            string entityName = BoundedText(entity?.Name, ref nameTruncated);
            string typeName = BoundedText(runtimeType.FullName ?? runtimeType.Name, ref typeNameTruncated);
            // Pre-increment, so the first incident gets sequence 1 and LatestSequence matches the
            // newest stored incident.
            ulong sequence = ++_nextSequence;
            var incident = new ScriptExecutionIncident(sequence, entity?.Id ?? Guid.Empty,
                entityName, typeName, phase, elapsed, BudgetMilliseconds, instanceStrikes,
                StrikesToQuarantine, newlyQuarantined, nameTruncated || typeNameTruncated, elapsedClamped)
            {
                TypeStrikes = typeState2.Strikes,
                TypeStrikesToQuarantine = TypeStrikesToQuarantine,
                TypeAutoQuarantined = newlyTypeQuarantined
            };
            AppendIncident(incident);
            return result;
        }
        finally
        {
            // In the finally block, the scheduler sweep runs even after the early return on
            // sequence exhaustion or when building the incident throws.
            if (newlyTypeQuarantined)
            {
                CancelQuarantinedType(runtimeType);
            }
        }
    }

    private static int DefaultTypeThreshold(int strikesToQuarantine)
    {
        // Validates again because the constructors call this in their initializers, before the
        // main constructor's own checks run.
        if (strikesToQuarantine is < 1 or > MaxStrikesToQuarantine)
        {
            throw new ArgumentOutOfRangeException(nameof(strikesToQuarantine),
                $"The strike threshold must be in [1, {MaxStrikesToQuarantine}].");
        }

        // 10 gives 80 and 1000 gives 8000, the cap; the valid range keeps the checked product
        // within int.
        return Math.Min(MaxTypeStrikesToQuarantine, checked(strikesToQuarantine * 8));
    }

    internal void RegisterScheduler(WorldScheduler scheduler)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        // A sweep loops over a fixed count of the list, and an entry added mid-sweep would change
        // the list under it.
        if (_schedulerSweepDepth != 0)
        {
            throw new InvalidOperationException(
                "A scheduler cannot join a script execution watchdog during an exact-type quarantine sweep.");
        }
        // Compacts first so dead entries neither count toward the limit nor hide a live duplicate.
        CompactSchedulerRegistry();
        for (int i = 0; i < _schedulers.Count; i++)
        {
            if (_schedulers[i].TryGetTarget(out WorldScheduler? existing) && ReferenceEquals(existing, scheduler))
                return;
        }
        if (_schedulers.Count >= MaxRegisteredSchedulers)
        {
            throw new InvalidOperationException(
                $"One script execution watchdog cannot monitor more than {MaxRegisteredSchedulers} live schedulers.");
        }
        _schedulers.Add(new WeakReference<WorldScheduler>(scheduler));
    }

    private void CancelQuarantinedType(Type runtimeType)
    {
        // A scheduler's cancellation can run callbacks whose End quarantines another type and
        // starts a nested sweep, so depth is counted rather than flagged.
        _schedulerSweepDepth++;
        try
        {
            // The count is read once, so the loop covers only the entries present when the sweep
            // began.
            int count = _schedulers.Count;
            for (int i = 0; i < count; i++)
            {
                if (_schedulers[i].TryGetTarget(out WorldScheduler? scheduler))
                {
                    // A failing scheduler must never abort the sibling sweep or
                    // turn a completed script result into a caller exception.
                    try
                    {
                        scheduler.CancelOwnedTypeByQuarantine(this, runtimeType);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            _schedulerSweepDepth--;
            // Compaction waits for the outermost sweep because it rewrites entries in place and
            // would shift the indices an outer loop is still using.
            if (_schedulerSweepDepth == 0)
            {
                // Dead weak targets may appear during the sweep. Registration is
                // prohibited while a sweep is in progress.
                try { CompactSchedulerRegistry(); } catch { }
            }
        }
    }

    private void CompactSchedulerRegistry()
    {
        // A stable in-place compaction keeping the first live reference to each scheduler: [A,
        // dead, A, B] becomes [A, B].
        int kept = 0;
        for (int i = 0; i < _schedulers.Count; i++)
        {
            WeakReference<WorldScheduler> reference = _schedulers[i];
            if (!reference.TryGetTarget(out WorldScheduler? scheduler))
            {
                continue;
            }

            // Parallel schedulers share one watchdog. Dead schedulers are
            // always removed, while a live duplicate is also removed so an
            // exact-type sweep cannot double-cancel the same domain.
            bool duplicate = false;
            for (int seen = 0; seen < kept; seen++)
            {
                if (_schedulers[seen].TryGetTarget(out WorldScheduler? existing) &&
                    ReferenceEquals(existing, scheduler))
                {
                    duplicate = true;
                    break;
                }
            }
            if (!duplicate)
            {
                _schedulers[kept++] = reference;
            }
        }
        if (kept < _schedulers.Count)
        {
            _schedulers.RemoveRange(kept, _schedulers.Count - kept);
        }
    }

    // Once sequence numbers are exhausted, incidents are still counted but
    // no longer retained.
    private void CountUnretainedIncident()
    {
        // Both counters saturate at ulong.MaxValue instead of wrapping.
        if (_droppedIncidentCount != ulong.MaxValue)
        {
            _droppedIncidentCount++;
        }

        if (_totalIncidentCount != ulong.MaxValue)
        {
            _totalIncidentCount++;
        }
    }

    private void AppendIncident(in ScriptExecutionIncident incident)
    {
        // When the ring is full, the slot at _writeIndex holds the oldest incident; overwriting it
        // counts as a drop, and the retained count stays at capacity.
        if (_retainedCount == _incidents.Length)
        {
            // The overwritten element is necessarily the logical ring tail.
            if (_droppedIncidentCount != ulong.MaxValue)
            {
                _droppedIncidentCount++;
            }
        }
        else
        {
            _retainedCount++;
        }

        // Example: capacity 4 with _writeIndex 3 writes slot 3 and wraps the index to 0.
        _incidents[_writeIndex] = incident;
        _writeIndex++;
        if (_writeIndex == _incidents.Length)
        {
            _writeIndex = 0;
        }

        if (_totalIncidentCount != ulong.MaxValue)
        {
            _totalIncidentCount++;
        }
    }

    private static string BoundedText(string? value, ref bool truncated)
    {
        // Null and empty both become an empty string, leaving the flag untouched.
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        if (value.Length <= MaxIncidentTextLength)
        {
            return value;
        }

        truncated = true;
        // Keeps the first 512 characters and records that the text was shortened.
        return value[..MaxIncidentTextLength];
    }

    /// <summary>
    /// One strike counter per callback phase, plus component-wide scheduler and event counters; the
    /// quarantine flag covers the whole component, not a single phase.
    /// </summary>
    private sealed class ComponentState
    {
        public int StartStrikes;
        public int FixedStrikes;
        public int UpdateStrikes;
        public int LateStrikes;
        public int TimerStrikes;
        public int CoroutineStrikes;
        public int AttachStrikes;
        public int EnableStrikes;
        public int DisableStrikes;
        public int WorldEnterStrikes;
        public int WorldExitStrikes;
        public int DetachStrikes;
        public int DestroyStrikes;
        public int PoolSpawnStrikes;
        public int PoolDespawnStrikes;
        public int SaveSerializeStrikes;
        public int SaveDeserializeStrikes;
        public int SchedulerStrikes;
        public int EventStrikes;
        public bool Quarantined;

        /// <summary>
        /// Phases not listed, including Event and SaveRollback, read as 0.
        /// </summary>
        public int GetStrikes(ScriptExecutionPhase phase) => phase switch
        {
            ScriptExecutionPhase.Start => StartStrikes,
            ScriptExecutionPhase.FixedTick => FixedStrikes,
            ScriptExecutionPhase.Update => UpdateStrikes,
            ScriptExecutionPhase.LateUpdate => LateStrikes,
            ScriptExecutionPhase.Timer => TimerStrikes,
            ScriptExecutionPhase.Coroutine => CoroutineStrikes,
            ScriptExecutionPhase.Attach => AttachStrikes,
            ScriptExecutionPhase.Enable => EnableStrikes,
            ScriptExecutionPhase.Disable => DisableStrikes,
            ScriptExecutionPhase.WorldEnter => WorldEnterStrikes,
            ScriptExecutionPhase.WorldExit => WorldExitStrikes,
            ScriptExecutionPhase.Detach => DetachStrikes,
            ScriptExecutionPhase.Destroy => DestroyStrikes,
            ScriptExecutionPhase.PoolSpawn => PoolSpawnStrikes,
            ScriptExecutionPhase.PoolDespawn => PoolDespawnStrikes,
            ScriptExecutionPhase.SaveSerialize => SaveSerializeStrikes,
            ScriptExecutionPhase.SaveDeserialize => SaveDeserializeStrikes,
            _ => 0
        };

        public void SetStrikes(ScriptExecutionPhase phase, int value)
        {
            // Writes for phases not listed are ignored, matching GetStrikes returning 0 for them.
            switch (phase)
            {
                case ScriptExecutionPhase.Start:
                    StartStrikes = value;
                    break;
                case ScriptExecutionPhase.FixedTick:
                    FixedStrikes = value;
                    break;
                case ScriptExecutionPhase.Update:
                    UpdateStrikes = value;
                    break;
                case ScriptExecutionPhase.LateUpdate:
                    LateStrikes = value;
                    break;
                case ScriptExecutionPhase.Timer:
                    TimerStrikes = value;
                    break;
                case ScriptExecutionPhase.Coroutine:
                    CoroutineStrikes = value;
                    break;
                case ScriptExecutionPhase.Attach:
                    AttachStrikes = value;
                    break;
                case ScriptExecutionPhase.Enable:
                    EnableStrikes = value;
                    break;
                case ScriptExecutionPhase.Disable:
                    DisableStrikes = value;
                    break;
                case ScriptExecutionPhase.WorldEnter:
                    WorldEnterStrikes = value;
                    break;
                case ScriptExecutionPhase.WorldExit:
                    WorldExitStrikes = value;
                    break;
                case ScriptExecutionPhase.Detach:
                    DetachStrikes = value;
                    break;
                case ScriptExecutionPhase.Destroy:
                    DestroyStrikes = value;
                    break;
                case ScriptExecutionPhase.PoolSpawn:
                    PoolSpawnStrikes = value;
                    break;
                case ScriptExecutionPhase.PoolDespawn:
                    PoolDespawnStrikes = value;
                    break;
                case ScriptExecutionPhase.SaveSerialize:
                    SaveSerializeStrikes = value;
                    break;
                case ScriptExecutionPhase.SaveDeserialize:
                    SaveDeserializeStrikes = value;
                    break;
            }
        }
    }

    /// <summary>
    /// Shared by all instances of one exact runtime type; Strikes is never decremented, so the
    /// type's overruns accumulate for the watchdog's lifetime.
    /// </summary>
    private sealed class TypeState
    {
        public int Strikes;
        public bool Quarantined;
    }
}

/// <summary>
/// A struct handed from Begin to End by ref; it carries the thread context to restore and the start
/// timestamp. A default value has a null OwnerWatchdog, which End treats as foreign.
/// </summary>
internal struct ScriptExecutionLease
{
    internal ScriptExecutionWatchdog OwnerWatchdog;
    internal Component Component;
    internal ScriptExecutionPhase Phase;
    internal Component? PreviousOwner;
    internal ScriptExecutionWatchdog? PreviousOwnerWatchdog;
    internal WorldScheduler? PreviousExecutionDomain;
    internal long Started;
    /// <summary>
    /// False when the filter declined the component or the clock failed at Begin; End then reports
    /// a failed observation.
    /// </summary>
    internal bool Monitored;
    /// <summary>
    /// The caller's slot strike count, echoed by FailedObservation and used by Record for slot
    /// scopes.
    /// </summary>
    internal int Strikes;
    internal ScriptExecutionSlotScope SlotScope;
    /// <summary>
    /// Set by End so the same lease cannot be recorded or restored twice.
    /// </summary>
    internal bool Completed;

    public ScriptExecutionLease(ScriptExecutionWatchdog ownerWatchdog, Component component,
        ScriptExecutionPhase phase, Component? previousOwner, ScriptExecutionWatchdog? previousOwnerWatchdog,
        WorldScheduler? previousExecutionDomain, long started, bool monitored, int strikes,
        ScriptExecutionSlotScope slotScope)
    {
        OwnerWatchdog = ownerWatchdog;
        Component = component;
        Phase = phase;
        PreviousOwner = previousOwner;
        PreviousOwnerWatchdog = previousOwnerWatchdog;
        PreviousExecutionDomain = previousExecutionDomain;
        Started = started;
        Monitored = monitored;
        Strikes = strikes;
        SlotScope = slotScope;
        Completed = false;
    }
}
