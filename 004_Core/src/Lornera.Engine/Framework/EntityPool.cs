/*
 * Keeps a stack of parked entities built by a factory, moves them into the world on Spawn and
 * takes them back on Despawn, recording each entity's pool state. Entities go from Parked to
 * Spawning to Active to Despawning and back to Parked. When a step throws, the entity goes to
 * Retire, which detaches and disposes it and marks it Retired if it was destroyed, otherwise
 * Faulted. Failures are gathered in a list so later cleanup still runs, then rethrown as the one
 * original exception or as an AggregateException. The world calls OnExternalWorldRemoval when it
 * removes an active pooled entity itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Lornera.Engine.Framework;

/// <summary>A pool of reusable entities built by a factory and parked outside their world.</summary>
public sealed class EntityPool
{
    private readonly World _world;
    private readonly Func<Entity> _factory;
    private readonly Stack<Entity> _free = new();
    /// <summary>
    /// Counts factory outputs claimed by this pool, including ones that were later retired or
    /// faulted during preparation.
    /// </summary>
    private int _created;
    /// <summary>
    /// Incremented only after a spawn fully succeeds, and decremented on every path that takes an
    /// entity out of Active.
    /// </summary>
    private int _active;
    private int _retired;
    private int _faulted;

    /// <exception cref="InvalidOperationException">Invoked from a scheduled serializer or
    /// snapshot-applier callback.</exception>
    public EntityPool(World world, Func<Entity> factory, int prewarm = 0)
    {
        World.ThrowIfSaveApplicationCallbackMutation();
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        // Runs the factory prewarm times during construction, so a negative prewarm makes the
        // constructor throw.
        Prewarm(prewarm);
    }

    public int TotalCreated => _created;
    public int FreeCount => _free.Count;
    public int ActiveCount => _active;
    public int RetiredCount => _retired;
    public int FaultedCount => _faulted;

    internal World OwningWorld => _world;

    /// <remarks>
    /// Prewarming invokes the pool's factory once for each requested entity.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException">The count is negative.</exception>
    /// <exception cref="InvalidOperationException">Invoked from a scheduled serializer or
    /// snapshot-applier callback.</exception>
    public void Prewarm(int count)
    {
        World.ThrowIfSaveApplicationCallbackMutation();
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        // checked turns an overflowing Count + count into an OverflowException instead of a
        // wrapped negative capacity.
        _free.EnsureCapacity(checked(_free.Count + count));
        for (int i = 0; i < count; i++) _free.Push(MakeParked());
    }

    public Entity Spawn()
    {
        World.ThrowIfSaveApplicationCallbackMutation();
        // Reuses the most recently parked entity, since the stack is LIFO, and runs the factory
        // only when the stack is empty.
        Entity e = _free.Count > 0 ? _free.Pop() : MakeParked();
        if (!ReferenceEquals(e.PoolOwner, this) || e.PoolState != EntityPoolState.Parked)
            throw new InvalidOperationException(
                "The pool free list contains an entity in an invalid ownership state.");
        // While the entity is Spawning, a Despawn call made from spawn callbacks sees a non-Active
        // state and throws.
        e.PoolState = EntityPoolState.Spawning;
        try
        {
            _world.ResetPooledScriptStarts(e);
            _world.Add(e);
            e.Enabled = true;
            _world.DispatchPoolSpawn(e);
            e.PoolState = EntityPoolState.Active;
            // Incremented last, so the catch path never has to undo the count.
            _active++;
            return e;
        }
        catch (Exception primaryFailure)
        {
            // A failure during spawn must not leak a half-active slot.
            var failures = new List<Exception>(1) { primaryFailure };
            // Retire accepts the Spawning entity and counts it as Retired or Faulted, so the slot
            // is never reused.
            Retire(e, ref failures);
            // The list already holds primaryFailure, so ThrowFailures always throws here and the
            // bare throw below is never reached.
            ThrowFailures("Pool spawn and retirement failed.", failures);
            throw;
        }
    }

    /// <remarks>
    /// Cleanup callbacks run while the pooled entity is still registered in its world.
    /// A failed cleanup retires the entity without pushing it on the free list.
    /// </remarks>
    public void Despawn(Entity e)
    {
        World.ThrowIfSaveApplicationCallbackMutation();
        // A null entity is a no-op, and so is an entity that is already Parked or Retired, so a
        // second despawn is harmless.
        if (e == null) return;
        if (!ReferenceEquals(e.PoolOwner, this))
            throw new ArgumentException("The entity is not owned by this pool.", nameof(e));

        EntityPoolState state = e.PoolState;
        if (state is EntityPoolState.Parked or EntityPoolState.Retired) return;
        // A Faulted, Spawning or Despawning entity reaches this check and throws.
        if (e.PoolState != EntityPoolState.Active)
            throw new InvalidOperationException(
                "The entity is already inside a pool spawn/despawn transaction.");
        if (!e.InWorld || !ReferenceEquals(e.World, _world))
            throw new InvalidOperationException(
                "An active pooled entity must be an exact member of its pool world.");

        // Marking the entity Despawning blocks a nested Despawn from its own callbacks.
        e.PoolState = EntityPoolState.Despawning;
        List<Exception>? failures = null;
        try { _world.DispatchPoolDespawn(e); }
        catch (Exception callbackFailure) { AddFailure(ref failures, callbackFailure); }

        // Disabling must still proceed even after a callback failure.
        try { e.Enabled = false; }
        catch (Exception disableFailure) { AddFailure(ref failures, disableFailure); }
        try
        {
            // A false return from Park is recorded as a failure, just like an exception.
            if (!_world.Park(e))
                AddFailure(ref failures, new InvalidOperationException(
                    "The active pooled entity could not be parked."));
        }
        catch (Exception parkFailure) { AddFailure(ref failures, parkFailure); }

        // If the entity is still attached after parking, it tries to restore it as active before
        // giving up on it.
        if (e.InWorld || e.World != null)
        {
            bool restored = false;
            try
            {
                if (!e.Enabled) e.Enabled = true;
                // Spawn callbacks are dispatched again only if the despawn callbacks cleared the
                // spawn-active flag.
                if (!e.PoolSpawnActive) _world.DispatchPoolSpawn(e);
                restored = _world.IsExactPooledSubtreeActive(e);
            }
            catch (Exception restoreFailure) { AddFailure(ref failures, restoreFailure); }

            if (restored)
            {
                e.PoolState = EntityPoolState.Active;
                // Returns without throwing when no step failed even though the entity stayed
                // attached.
                ThrowFailures("Pool despawn failed but the active life was restored.", failures);
                return;
            }

            try { _world.RemoveImmediate(e); }
            catch (Exception removalFailure) { AddFailure(ref failures, removalFailure); }
            if (!e.InWorld && e.World == null)
            {
                // Both branches leave Active, so the count falls whether the entity ends Retired
                // or Faulted.
                _active--;
                Retire(e, ref failures);
            }
            else
            {
                _active--;
                e.PoolState = EntityPoolState.Faulted;
                _faulted++;
            }
            ThrowFailures("Pool despawn failed and the active life could not be restored.", failures);
            return;
        }

        _active--;
        if (failures == null)
        {
            e.PoolState = EntityPoolState.Parked;
            // This is the only Despawn path that returns the entity to the free list for reuse.
            _free.Push(e);
        }
        else
        {
            // The entity is detached, but a callback failed, so it is retired rather than reused.
            Retire(e, ref failures);
            ThrowFailures(
                "Pool despawn completed structurally but one or more cleanup callbacks failed.",
                failures);
        }
    }

    /// <remarks>
    /// Factory output that is already in the world is parked; output that cannot be detached
    /// from its world is retired rather than reused.
    /// </remarks>
    /// <exception cref="InvalidOperationException">The factory returned null, or its output could
    /// not be prepared.</exception>
    private Entity MakeParked()
    {
        Entity e = _factory() ?? throw new InvalidOperationException(
            "The entity-pool factory returned null.");
        // Runs before _created++, so if the claim throws, nothing is counted and Retire is not
        // called.
        _world.ClaimPooledSubtree(e, this);
        _created++;
        e.PoolState = EntityPoolState.Spawning;
        try
        {
            e.Enabled = false;
            // Factory output already in the world is parked out of it before it is stored.
            if (e.InWorld) _world.Park(e);
            if (e.World != null)
                throw new InvalidOperationException(
                    "The factory entity could not be detached from its world.");
            // Detaches the node from any parent so the parked entity stands alone.
            e.Node.SetParent(null);
            e.PoolState = EntityPoolState.Parked;
            return e;
        }
        catch (Exception primaryFailure)
        {
            var failures = new List<Exception>(1) { primaryFailure };
            Retire(e, ref failures);
            ThrowFailures("Entity-pool factory output could not be prepared or retired.", failures);
            throw;
        }
    }

    private void Retire(Entity e, ref List<Exception>? failures)
    {
        EntityPoolState state = e.PoolState;
        // Terminal states return at once, so the Retired and Faulted counters are never bumped
        // twice.
        if (state is EntityPoolState.Retired or EntityPoolState.Faulted) return;
        if (e.InWorld && ReferenceEquals(e.World, _world))
        {
            if (e.PoolSpawnActive)
            {
                try { _world.DispatchPoolDespawn(e); }
                catch (Exception cleanupFailure) { AddFailure(ref failures, cleanupFailure); }
            }
            try { e.Enabled = false; }
            catch (Exception disableFailure) { AddFailure(ref failures, disableFailure); }
            try { _world.Park(e); }
            catch (Exception parkFailure) { AddFailure(ref failures, parkFailure); }
        }
        // This is checked again after the Park attempt so that removal still runs if parking left
        // the entity in the world.
        if (e.InWorld && ReferenceEquals(e.World, _world))
        {
            try { _world.RemoveImmediate(e); }
            catch (Exception removalFailure) { AddFailure(ref failures, removalFailure); }
        }

        // Disposal is attempted only once the entity is fully detached.
        if (!e.InWorld && e.World == null && !e.IsDestroyed)
        {
            try { _world.DisposeSuspended(e); }
            catch (Exception disposeFailure) { AddFailure(ref failures, disposeFailure); }
        }

        if (!e.InWorld && e.World == null && e.IsDestroyed)
        {
            e.PoolState = EntityPoolState.Retired;
            _retired++;
        }
        else
        {
            // The entity could not be destroyed; quarantine it as faulted.
            e.PoolState = EntityPoolState.Faulted;
            _faulted++;
        }
    }

    /// <summary>Handles the world's structural removal of an active pooled entity.</summary>
    internal void OnExternalWorldRemoval(
        Entity e,
        bool permanent,
        bool cleanupSucceeded,
        ref List<Exception>? failures)
    {
        // Ignores entities in other states, such as Spawning or Despawning, because those paths
        // keep their own counts.
        if (!ReferenceEquals(e.PoolOwner, this) || e.PoolState != EntityPoolState.Active) return;
        _active--;

        // Only a non-permanent removal with successful cleanup, on a detached and undestroyed
        // entity, returns it to the free list.
        if (!permanent && cleanupSucceeded && !e.IsDestroyed && !e.InWorld && e.World == null)
        {
            e.PoolState = EntityPoolState.Parked;
            _free.Push(e);
        }
        else
        {
            // Despawning marks the entity as busy while it is being disposed, until it is set to
            // Retired or Faulted.
            e.PoolState = EntityPoolState.Despawning;
            if (!e.IsDestroyed && !e.InWorld && e.World == null)
            {
                try { _world.DisposeSuspended(e); }
                catch (Exception disposeFailure) { AddFailure(ref failures, disposeFailure); }
            }
            if (e.IsDestroyed && !e.InWorld && e.World == null)
            {
                e.PoolState = EntityPoolState.Retired;
                _retired++;
            }
            else
            {
                e.PoolState = EntityPoolState.Faulted;
                _faulted++;
            }
        }
    }

    private static void AddFailure(ref List<Exception>? failures, Exception failure)
        => (failures ??= new List<Exception>()).Add(failure);

    /// <summary>
    /// A null or empty list returns silently. A single failure is rethrown with its original stack
    /// trace through ExceptionDispatchInfo.
    /// </summary>
    private static void ThrowFailures(string message, List<Exception>? failures)
    {
        if (failures == null) return;
        if (failures.Count == 1) ExceptionDispatchInfo.Capture(failures[0]).Throw();
        if (failures.Count > 1) throw new AggregateException(message, failures);
    }
}
