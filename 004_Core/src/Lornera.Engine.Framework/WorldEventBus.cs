/*
 * Routes typed events to handlers registered per event type, recording with each subscription the
 * script component that was running when it subscribed. Subscribe, Unsubscribe, Publish and Clear
 * each first call World.ThrowIfSaveApplicationCallbackMutation, then check the thread's ambient
 * owner against this world's watchdog and scheduler. Publish copies the type's subscription list
 * and invokes each entry. Owned handlers run under a watchdog lease whose strike count is kept on
 * the subscription, and a quarantined owner loses all its subscriptions and owned callbacks.
 * _subscriptionCount tracks the total across all buckets, and a bucket is dropped once it empties.
 */
using System;
using System.Collections.Generic;

namespace Lornera.Engine.Framework;

public sealed class WorldEventBus
{
    /// <summary>
    /// Shared by all event types, so a handler publishing any event counts toward this nesting
    /// limit.
    /// </summary>
    public const int MaxDispatchDepth = 64;
    /// <summary>
    /// Applies to the total across all event types, not per type.
    /// </summary>
    public const int MaxSubscriptions = 4096;

    private readonly World _world;
    private readonly Dictionary<Type, ISubscriptionBucket> _buckets = new();
    /// <summary>
    /// Reused list of keys for buckets emptied during a removal pass, since the dictionary cannot
    /// change while it is being enumerated.
    /// </summary>
    private readonly List<Type> _emptyTypeScratch = new();
    private int _subscriptionCount;
    private int _dispatchDepth;

    internal WorldEventBus(World world)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
    }

    public void Subscribe<T>(Action<T> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        World.ThrowIfSaveApplicationCallbackMutation();
        var owner = CaptureAmbientOwner();
        ValidateOwnerlessDelegate(handler, owner);
        // The check runs before the add, so with 4096 subscriptions retained the 4097th call
        // throws.
        if (_subscriptionCount >= MaxSubscriptions)
        {
            throw new InvalidOperationException(
                $"A world cannot retain more than {MaxSubscriptions} event subscriptions.");
        }
        var type = typeof(T);
        if (!_buckets.TryGetValue(type, out var bucket))
        {
            bucket = new SubscriptionBucket<T>();
            _buckets.Add(type, bucket);
        }
        ((SubscriptionBucket<T>)bucket).Add(handler, owner);
        _subscriptionCount++;
    }

    public void Unsubscribe<T>(Action<T> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        World.ThrowIfSaveApplicationCallbackMutation();
        var owner = CaptureAmbientOwner();
        ValidateOwnerlessDelegate(handler, owner);
        var type = typeof(T);
        if (!_buckets.TryGetValue(type, out var bucket))
        {
            return;
        }
        var typed = (SubscriptionBucket<T>)bucket;
        // Only the most recent entry matching both handler and ambient owner is removed. A handler
        // subscribed twice needs two calls, and a script cannot remove another owner's or an
        // ownerless entry.
        if (!typed.RemoveLast(handler, owner))
        {
            return;
        }
        _subscriptionCount--;
        // Dropping the empty bucket lets Publish return early for types with no subscribers.
        if (typed.Count == 0)
        {
            _buckets.Remove(type);
        }
    }

    public void Publish<T>(in T evt)
    {
        World.ThrowIfSaveApplicationCallbackMutation();
        // The result is unused; the call runs for its validation, which throws when a script from
        // another world or in an invalid state publishes.
        CaptureAmbientOwner();
        if (!_buckets.TryGetValue(typeof(T), out var bucket))
        {
            return;
        }
        // The depth check follows the bucket lookup, so publishing a type with no subscribers
        // never hits the limit.
        if (_dispatchDepth >= MaxDispatchDepth)
        {
            throw new InvalidOperationException(
                $"Event publication cannot nest deeper than {MaxDispatchDepth} calls.");
        }
        _dispatchDepth++;
        try
        {
            ((SubscriptionBucket<T>)bucket).Publish(this, in evt);
        }
        finally
        {
            // Restores the depth even when a handler throws; the exception propagates, and later
            // entries in that snapshot are not invoked.
            _dispatchDepth--;
        }
    }

    public void Clear()
    {
        World.ThrowIfSaveApplicationCallbackMutation();
        var owner = CaptureAmbientOwner();
        // Inside a script callback, Clear removes only that component's subscriptions; a full
        // clear happens only from ownerless code.
        if (owner != null)
        {
            RemoveOwned(owner);
            return;
        }
        foreach (var bucket in _buckets.Values)
        {
            bucket.Clear();
        }
        _buckets.Clear();
        _subscriptionCount = 0;
    }

    internal void RemoveOwned(Component owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        RemoveMatchingBuckets(owner, runtimeType: null);
    }

    internal void RemoveOwnedType(Type runtimeType)
    {
        ArgumentNullException.ThrowIfNull(runtimeType);
        RemoveMatchingBuckets(owner: null, runtimeType);
    }

    private void RemoveMatchingBuckets(Component? owner, Type? runtimeType)
    {
        _emptyTypeScratch.Clear();
        try
        {
            foreach (var (type, bucket) in _buckets)
            {
                // Callers pass exactly one of owner or runtimeType, so the null-forgiving use is
                // reached only from RemoveOwnedType.
                var removed = owner != null
                    ? bucket.RemoveOwned(owner)
                    : bucket.RemoveOwnedType(runtimeType!);
                _subscriptionCount -= removed;
                if (bucket.Count == 0)
                {
                    _emptyTypeScratch.Add(type);
                }
            }
            for (var i = 0; i < _emptyTypeScratch.Count; i++)
            {
                _buckets.Remove(_emptyTypeScratch[i]);
            }
        }
        finally
        {
            _emptyTypeScratch.Clear();
        }
    }

    /// <summary>
    /// Returns null for ownerless code; otherwise the owner must belong to this world's watchdog
    /// and scheduler and be runnable, or the call throws.
    /// </summary>
    private Component? CaptureAmbientOwner()
    {
        var owner = ScriptExecutionWatchdog.CurrentOwner;
        if (owner == null)
        {
            return null;
        }
        var watchdog = _world.ScriptExecutionWatchdog;
        if (!ReferenceEquals(ScriptExecutionWatchdog.CurrentOwnerWatchdog, watchdog)
            || !ReferenceEquals(ScriptExecutionWatchdog.CurrentExecutionDomain, _world.Scheduler))
        {
            throw new InvalidOperationException(
                "Script-owned event operations cannot cross world watchdog boundaries or execution domains.");
        }
        if (watchdog.IsQuarantined(owner) || !_world.IsRunnableEventOwner(owner))
        {
            throw new InvalidOperationException(
                "Script-owned event operations require a live, attached, enabled, non-transitioning component in this world.");
        }
        return owner;
    }

    private void Invoke<T>(Subscription<T> subscription, in T evt)
    {
        var owner = subscription.Owner;
        // Ownerless handlers run directly, with no watchdog lease or strike tracking.
        if (owner == null)
        {
            subscription.Handler(evt);
            return;
        }

        var watchdog = _world.ScriptExecutionWatchdog;
        if (watchdog.IsQuarantined(owner))
        {
            // An owner quarantined since it subscribed is contained and its handler skipped.
            ContainQuarantined(owner);
            return;
        }
        if (!_world.IsRunnableEventOwner(owner))
        {
            // A non-runnable owner is skipped silently, and its subscription is kept.
            return;
        }

        // Strikes carry across events on the subscription; End runs in finally so strikes and
        // quarantine are recorded even when the handler throws.
        var lease = watchdog.BeginEvent(owner, subscription.Strikes, _world.Scheduler);
        ScriptExecutionResult result = default;
        try
        {
            subscription.Handler(evt);
        }
        finally
        {
            result = watchdog.End(ref lease);
            subscription.Strikes = result.Strikes;
            if (result.Quarantined)
            {
                ContainQuarantined(owner);
            }
        }
    }

    /// <summary>
    /// Each step swallows its own exception so both steps run, and when called from Invoke's
    /// finally no new exception replaces the handler's.
    /// </summary>
    private void ContainQuarantined(Component owner)
    {
        try
        {
            RemoveOwned(owner);
        }
        catch
        {
        }
        try
        {
            _world.CancelOwnedCallbacks(owner);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Owned handlers skip this check. Ownerless entries are removed by neither owner-based nor
    /// type-based removal, so they may not involve collectible assemblies through the event type,
    /// the method, or the target.
    /// </summary>
    private static void ValidateOwnerlessDelegate<T>(Action<T> handler, Component? owner)
    {
        if (owner != null)
        {
            return;
        }
        if (typeof(T).Assembly.IsCollectible || ContainsCollectibleCode(handler))
        {
            throw new InvalidOperationException(
                "Collectible event handlers and event types must be owned by an active component callback.");
        }
    }

    /// <summary>
    /// For a multicast delegate, every invocation-list entry is checked.
    /// </summary>
    private static bool ContainsCollectibleCode(Delegate handler)
    {
        if (handler.HasSingleTarget)
        {
            return IsCollectibleInvocation(handler);
        }
        foreach (var invocation in handler.GetInvocationList())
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
        // Covers both the method's assembly and the target's runtime type; static methods have a
        // null Target and are judged by method alone.
        return invocation.Method.Module.Assembly.IsCollectible
            || invocation.Target?.GetType().Assembly.IsCollectible == true;
    }

    private sealed class Subscription<T>
    {
        public readonly Action<T> Handler;
        public readonly Component? Owner;
        /// <summary>
        /// Passed to BeginEvent and overwritten from End after each owned invocation.
        /// </summary>
        public int Strikes;

        public Subscription(Action<T> handler, Component? owner)
        {
            Handler = handler;
            Owner = owner;
        }
    }

    private sealed class SubscriptionBucket<T> : ISubscriptionBucket
    {
        private readonly List<Subscription<T>> _subscriptions = new();
        /// <summary>
        /// Holds one reusable snapshot list per nesting level, so a re-entrant publish of the same
        /// type never overwrites the list the outer loop is iterating.
        /// </summary>
        private readonly List<List<Subscription<T>>> _snapshots = new(1);
        private int _snapshotDepth;

        public int Count => _subscriptions.Count;

        public void Add(Action<T> handler, Component? owner)
        {
            _subscriptions.Add(new Subscription<T>(handler, owner));
        }

        public bool RemoveLast(Action<T> handler, Component? owner)
        {
            for (var i = _subscriptions.Count - 1; i >= 0; i--)
            {
                var subscription = _subscriptions[i];
                if (ReferenceEquals(subscription.Owner, owner) && subscription.Handler.Equals(handler))
                {
                    _subscriptions.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        public void Publish(WorldEventBus bus, in T evt)
        {
            // For example, the outer publish takes level 0; a handler publishing the same T takes
            // level 1, which creates a second list on first use and reuses it afterward.
            var depth = _snapshotDepth++;
            List<Subscription<T>> snapshot;
            if (depth == _snapshots.Count)
            {
                snapshot = new List<Subscription<T>>(_subscriptions.Count);
                _snapshots.Add(snapshot);
            }
            else
            {
                snapshot = _snapshots[depth];
            }
            snapshot.Clear();
            // Iterating a copy means handlers that subscribe or unsubscribe during dispatch do not
            // disturb this loop. New entries wait for the next publish, and removed ones are still
            // visited this round unless Invoke's owner checks skip them.
            snapshot.AddRange(_subscriptions);
            try
            {
                for (var i = 0; i < snapshot.Count; i++)
                {
                    bus.Invoke(snapshot[i], in evt);
                }
            }
            finally
            {
                // Clearing in finally drops the references to subscriptions and handlers even when
                // dispatch throws.
                snapshot.Clear();
                _snapshotDepth--;
            }
        }

        public int RemoveOwned(Component owner)
        {
            var removed = 0;
            // Iterating backward keeps RemoveAt from shifting unvisited entries past the index.
            for (var i = _subscriptions.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_subscriptions[i].Owner, owner))
                {
                    _subscriptions.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        public int RemoveOwnedType(Type runtimeType)
        {
            var removed = 0;
            for (var i = _subscriptions.Count - 1; i >= 0; i--)
            {
                var owner = _subscriptions[i].Owner;
                // Matches the owner's exact runtime type only, so subclasses and ownerless entries
                // are never removed here.
                if (owner != null && owner.GetType() == runtimeType)
                {
                    _subscriptions.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        public void Clear()
        {
            _subscriptions.Clear();
        }
    }

    private interface ISubscriptionBucket
    {
        int Count { get; }

        int RemoveOwned(Component owner);

        int RemoveOwnedType(Type runtimeType);

        void Clear();
    }
}
