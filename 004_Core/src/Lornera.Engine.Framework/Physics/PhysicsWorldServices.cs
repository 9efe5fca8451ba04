/*
 * Gives each Framework world one lazily created 2D scene and one 3D scene, each wrapping a physics
 * world with per-tick stepping, snapshot and verified restore. A scene's owner world is fixed by
 * the internal constructor or by the first Bind, and binding it to another world later throws. The
 * internal StepOnce overload lets bound, active body components create or rebuild their bodies
 * before the single step for that tick. Snapshots carry the world's configuration, state and
 * body-binding hashes, and Restore puts the world back to its prior state if the restored data
 * does not reproduce them.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Lornera.Engine.Core;
using Lornera.Engine.Physics;
using Lornera.Engine.Physics.Physics2D;

namespace Lornera.Engine.Framework;

internal sealed class WorldPhysicsScenes(World owner)
{
    public PhysicsScene2D Scene2D { get; } = new(owner);

    public PhysicsScene3D Scene3D { get; } = new(owner);
}

internal static class WorldPhysicsSceneRegistry
{
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly, so a world's scenes are released along with the
    /// world, and only one scene pair is ever stored per world.
    /// </summary>
    private static readonly ConditionalWeakTable<World, WorldPhysicsScenes> Scenes = new();

    public static WorldPhysicsScenes Get(World world) => Scenes.GetValue(world, static owner => new WorldPhysicsScenes(owner));
}

/// <summary>Authoritative Framework wrapper for one deterministic 2D physics topology.</summary>
public sealed class PhysicsScene2D
{
    private const uint SnapshotMagic = 0x324E5143u;
    private World? _owner;
    /// <summary>
    /// Starts at long.MinValue so the first real tick always steps.
    /// </summary>
    private long _lastTick = long.MinValue;

    public PhysicsWorld2D World { get; } = new();
    /// <summary>
    /// A scene made this way has no owner until Bind, and until then its binding hash folds only
    /// false.
    /// </summary>
    public PhysicsScene2D()
    {
    }

    internal PhysicsScene2D(World owner)
    {
        _owner = owner;
    }

    public static PhysicsScene2D ForWorld(World world)
    {
        ArgumentNullException.ThrowIfNull(world);

        return WorldPhysicsSceneRegistry.Get(world).Scene2D;
    }

    /// <summary>
    /// A repeated call with the same tick is a no-op, while any different tick, even an earlier
    /// one, steps again.
    /// </summary>
    public void StepOnce(long tick, Fixed32 dt)
    {
        if (tick == _lastTick)
        {
            return;
        }

        World.Step(dt);
        _lastTick = tick;
    }

    public byte[] Snapshot()
    {
        var worldSnapshot = World.Snapshot();
        return PhysicsSceneSnapshotCodec.Encode(SnapshotMagic, _lastTick, World.RollbackConfigurationHash(), World.StateHash(), RollbackBindingHash(), worldSnapshot);
    }

    public void Restore(byte[] snapshot)
    {
        var decoded = PhysicsSceneSnapshotCodec.Decode(SnapshotMagic, snapshot);
        // Both compatibility checks run before the world is touched, so a refusal here leaves the
        // state unchanged.
        if (World.RollbackConfigurationHash() != decoded.ConfigurationHash)
        {
            throw new InvalidDataException("Physics-scene snapshot is incompatible with the current 2D topology or configuration.");
        }
        if (RollbackBindingHash() != decoded.BindingHash)
        {
            throw new InvalidDataException("Physics-scene snapshot is incompatible with the current Framework 2D body bindings.");
        }

        // Captured so the world can be put back if the restored data fails verification.
        var previous = World.Snapshot();
        World.Restore(decoded.WorldSnapshot);
        // All three hashes are re-checked after the restore; a payload that passes the digest but
        // yields a different state hash is rolled back and reported.
        if (World.StateHash() != decoded.StateHash || World.RollbackConfigurationHash() != decoded.ConfigurationHash || RollbackBindingHash() != decoded.BindingHash)
        {
            var mismatch = new InvalidDataException("Physics-scene snapshot did not reproduce its captured 2D state evidence.");
            try
            {
                World.Restore(previous);
            }
            catch (Exception restoreFailure)
            {
                // Both failures are reported together, and the world is then in whatever state the
                // failed restore left.
                throw new AggregateException("Physics-scene restore evidence failed and the prior 2D state could not be recovered.", mismatch, restoreFailure);
            }

            throw mismatch;
        }
        // Updated only after verification succeeds, so a rejected snapshot keeps the previous last
        // tick.
        _lastTick = decoded.LastTick;
    }

    private uint RollbackBindingHash()
    {
        var hash = Fnv1a32.Create();
        // The leading constant differs from the one in the 3D scene, so the two binding hashes
        // start apart.
        hash.Fold(0x32424E44);
        if (_owner is null)
        {
            hash.Fold(false);
            return hash.Value;
        }

        hash.Fold(true);
        var count = 0;
        // Only bodies whose Scene is this instance are folded, in Query order, and their count is
        // folded last.
        foreach (var body in _owner.Query<PhysicsBody2D>())
        {
            if (!ReferenceEquals(body.Scene, this))
            {
                continue;
            }

            body.FoldRollbackBinding(ref hash);
            count++;
        }
        hash.Fold(count);
        return hash.Value;
    }

    internal void StepOnce(World owner, long tick, Fixed32 dt)
    {
        // Binding first means a scene owned by another world throws before any body is touched.
        Bind(owner);
        foreach (var body in owner.Query<PhysicsBody2D>())
        {
            if (body.ActiveInHierarchy && body.IsBoundTo(this, owner))
            {
                body.EnsureBodyCreated();
            }
        }

        StepOnce(tick, dt);
    }

    internal void Bind(World owner)
    {
        // The first world to bind becomes the owner, and binding the same world again does
        // nothing.
        if (_owner is null)
        {
            _owner = owner;
        }
        else if (!ReferenceEquals(_owner, owner))
        {
            throw new InvalidOperationException("A PhysicsScene2D cannot be shared by two Framework worlds.");
        }
    }
}

/// <summary>Authoritative Framework wrapper for one deterministic 3D physics topology.</summary>
public sealed class PhysicsScene3D
{
    /// <summary>
    /// Follows the 2D scene's protocol over a 3D world and PhysicsBody3D components; its own magic
    /// makes Decode reject a 2D snapshot here.
    /// </summary>
    private const uint SnapshotMagic = 0x334E5143u;
    private World? _owner;
    private long _lastTick = long.MinValue;

    public Lornera.Engine.Physics.Physics3D.PhysicsWorld3D World { get; } = new();

    public PhysicsScene3D()
    {
    }

    internal PhysicsScene3D(World owner)
    {
        _owner = owner;
    }

    public static PhysicsScene3D ForWorld(World world)
    {
        ArgumentNullException.ThrowIfNull(world);

        return WorldPhysicsSceneRegistry.Get(world).Scene3D;
    }

    /// <summary>
    /// Same per-tick guard as the 2D scene: one step per distinct tick value.
    /// </summary>
    public void StepOnce(long tick, Fixed32 dt)
    {
        if (tick == _lastTick)
        {
            return;
        }

        World.Step(dt);
        _lastTick = tick;
    }

    public byte[] Snapshot()
    {
        var worldSnapshot = World.Snapshot();
        return PhysicsSceneSnapshotCodec.Encode(SnapshotMagic, _lastTick, World.RollbackConfigurationHash(), World.StateHash(), RollbackBindingHash(), worldSnapshot);
    }

    public void Restore(byte[] snapshot)
    {
        var decoded = PhysicsSceneSnapshotCodec.Decode(SnapshotMagic, snapshot);
        if (World.RollbackConfigurationHash() != decoded.ConfigurationHash)
        {
            throw new InvalidDataException("Physics-scene snapshot is incompatible with the current 3D topology or configuration.");
        }
        if (RollbackBindingHash() != decoded.BindingHash)
        {
            throw new InvalidDataException("Physics-scene snapshot is incompatible with the current Framework 3D body bindings.");
        }

        var previous = World.Snapshot();
        World.Restore(decoded.WorldSnapshot);
        // Verifies all three hashes after the restore and rolls back to the captured state on any
        // mismatch.
        if (World.StateHash() != decoded.StateHash || World.RollbackConfigurationHash() != decoded.ConfigurationHash || RollbackBindingHash() != decoded.BindingHash)
        {
            var mismatch = new InvalidDataException("Physics-scene snapshot did not reproduce its captured 3D state evidence.");
            try
            {
                World.Restore(previous);
            }
            catch (Exception restoreFailure)
            {
                throw new AggregateException("Physics-scene restore evidence failed and the prior 3D state could not be recovered.", mismatch, restoreFailure);
            }

            throw mismatch;
        }
        _lastTick = decoded.LastTick;
    }

    private uint RollbackBindingHash()
    {
        var hash = Fnv1a32.Create();
        // The leading constant keeps this hash apart from the 2D binding hash.
        hash.Fold(0x33424E44);
        if (_owner is null)
        {
            hash.Fold(false);
            return hash.Value;
        }

        hash.Fold(true);
        var count = 0;
        foreach (var body in _owner.Query<PhysicsBody3D>())
        {
            if (!ReferenceEquals(body.Scene, this))
            {
                continue;
            }

            body.FoldRollbackBinding(ref hash);
            count++;
        }
        hash.Fold(count);
        return hash.Value;
    }

    internal void StepOnce(World owner, long tick, Fixed32 dt)
    {
        // Binds, lets each active PhysicsBody3D bound to this scene create or rebuild its body,
        // then steps once for the tick.
        Bind(owner);
        foreach (var body in owner.Query<PhysicsBody3D>())
        {
            if (body.ActiveInHierarchy && body.IsBoundTo(this, owner))
            {
                body.EnsureBodyCreated();
            }
        }

        StepOnce(tick, dt);
    }

    internal void Bind(World owner)
    {
        if (_owner is null)
        {
            _owner = owner;
        }
        else if (!ReferenceEquals(_owner, owner))
        {
            throw new InvalidOperationException("A PhysicsScene3D cannot be shared by two Framework worlds.");
        }
    }
}
