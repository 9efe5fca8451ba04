/*
 * Checks EntityPool. Prewarmed entities wait outside the world until Spawn attaches one and calls
 * OnSpawn. Despawn detaches it and calls OnDespawn so the same entity can come back. A spawn whose
 * OnSpawn throws retires the entity instead of returning it to the free list.
 */
using Lornera.Engine.Framework;

namespace Lornera.Tests.Framework;

public class PoolTests
{
    private sealed class Bullet : Component, IPoolable
    {
        public int Spawns, Despawns;
        public bool FailSpawn;
        public void OnSpawn()
        {
            Spawns++;
            if (FailSpawn) throw new InvalidOperationException("jammed");
        }
        public void OnDespawn() => Despawns++;
    }

    [Fact]
    public void PoolSpawnsReusesAndDespawnsEntities()
    {
        var world = new World();
        var pool = new EntityPool(world, () => { var e = new Entity("Bullet"); e.Add<Bullet>(); return e; }, prewarm: 2);
        // Prewarming builds two entities through the factory but adds neither to the world.
        Assert.Equal(2, pool.FreeCount);
        Assert.Empty(world.Entities);

        var a = pool.Spawn();
        Assert.Same(world, a.World);
        Assert.True(a.Enabled);
        Assert.Equal(1, a.Get<Bullet>()!.Spawns);
        Assert.Equal(1, pool.ActiveCount);

        pool.Despawn(a);
        Assert.Null(a.World);
        Assert.Equal(1, a.Get<Bullet>()!.Despawns);
        // After the first spawn one was free and one active. Returning a makes two free, and reuse
        // creates nothing new, so TotalCreated stays 2.
        Assert.Equal(2, pool.FreeCount);
        Assert.Same(a, pool.Spawn());                // the parked entity comes back
        Assert.Equal(2, a.Get<Bullet>()!.Spawns);
        Assert.Equal(2, pool.TotalCreated);
        Assert.Throws<InvalidOperationException>(() => a.AddChild(new Entity()));   // pooled shapes are fixed
    }

    [Fact]
    public void FailedSpawnRetiresTheEntityInsteadOfReusingIt()
    {
        var world = new World();
        var pool = new EntityPool(world, () => { var e = new Entity(); e.Add<Bullet>().FailSpawn = true; return e; });

        // The exception from OnSpawn leaves Spawn. The entity is then counted as retired rather
        // than active or free, and the world stays empty.
        Assert.Throws<InvalidOperationException>(() => pool.Spawn());
        Assert.Equal(1, pool.RetiredCount);
        Assert.Equal(0, pool.ActiveCount);
        Assert.Equal(0, pool.FreeCount);
        Assert.Empty(world.Entities);
    }
}
