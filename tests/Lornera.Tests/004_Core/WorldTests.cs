/*
 * Checks the entity-component world: creating entities, attaching components and tags, parenting,
 * lookups and queries, and the order of lifecycle callbacks a component receives. Probe writes
 * every callback name into its Log, so a test can compare the exact sequence. Tick builds a 30 Hz
 * tick context for driving FixedTick, which is where deferred destruction is applied.
 */
using System.Numerics;
using Lornera.Engine.Core;
using Lornera.Engine.Framework;

namespace Lornera.Tests.Framework;

public class WorldTests
{
    internal sealed class Probe : Component
    {
        public readonly List<string> Log = new();
        public override void OnAttach() => Log.Add("attach");
        public override void OnEnable() => Log.Add("enable");
        public override void OnWorldEnter(World world) => Log.Add("enter");
        public override void OnDisable() => Log.Add("disable");
        public override void OnWorldExit(World world) => Log.Add("exit");
        public override void OnDetach() => Log.Add("detach");
        public override void OnDestroy() => Log.Add("destroy");
    }

    internal sealed class Health : Component
    {
        public int Value = 100;
    }

    /// <summary>
    /// Passes the same 1/30 s step both as a double and as a Fixed32.
    /// </summary>
    internal static TickContext Tick(long tick = 0) => new(tick, 1.0 / 30, Fixed32.FromFloat(1f / 30));

    [Fact]
    public void EntitiesCarryComponentsTagsParentsAndQueries()
    {
        var world = new World();
        var player = world.CreateEntity("Player");
        var probe = player.Add<Probe>();
        player.Add<Health>();
        player.AddTag("Hero");
        var sword = world.CreateEntity("Sword");
        sword.Add<Probe>();
        sword.SetParent(player);
        sword.Position = new Vector3(1, 0, 0);
        // The sword's world X is expected to be 10 + 1 = 11: its local offset is added to the
        // parent's position, even though the parent moved after the parenting.
        player.Position = new Vector3(10, 0, 0);

        Assert.Equal(new[] { "attach", "enable", "enter" }, probe.Log);
        Assert.Same(player, world.FindWithTag("Hero"));
        Assert.Same(sword, world.FindByName("Sword"));
        Assert.Same(player, world.Find(player.Id));
        Assert.Same(player, sword.Parent);
        Assert.Equal(11f, sword.Node.WorldPosition.X, 4);
        Assert.Equal(2, world.Query<Probe>().Count());
        Assert.Single(world.Query<Probe, Health>());
        // Querying the Component base type returns components of every type, so the Probe filter
        // finds both probes.
        Assert.Equal(2, world.Query<Component>().Count(c => c is Probe));

        // The parent is disabled first because the child's components follow the hierarchy, so the
        // sword's probe logs "disable" and reports itself inactive.
        player.Enabled = false;                          // the child's components follow the hierarchy
        Assert.False(sword.Get<Probe>()!.ActiveInHierarchy);
        Assert.Equal("disable", sword.Get<Probe>()!.Log[^1]);
        player.Enabled = true;

        player.RemoveTag("Hero");
        Assert.Null(world.FindWithTag("Hero"));
        // Removal after the disable/enable round trip appends exit, disable and detach in that
        // order, with exit coming before disable.
        Assert.True(player.Remove(probe));
        Assert.Equal(new[] { "attach", "enable", "enter", "disable", "enable", "exit", "disable", "detach" }, probe.Log);
        Assert.Null(probe.Entity);
        Assert.Single(world.Query<Probe>());
    }

    [Fact]
    public void DestroyIsDeferredToTheEndOfTheTickAndTearsDownTheSubtree()
    {
        var world = new World();
        var root = world.CreateEntity("Root");
        var child = new Entity("Child");
        var probe = child.Add<Probe>();
        root.AddChild(child);
        // The child was created outside the world and joins it through its parent, so the world
        // holds 2 entities.
        Assert.Equal(2, world.Entities.Count);

        world.Destroy(root);
        // Destroy only queues the root, so both entities stay until FixedTick processes the queue.
        Assert.Equal(2, world.Entities.Count);
        world.FixedTick(Tick());
        Assert.Empty(world.Entities);
        Assert.Null(child.World);
        // The child's teardown runs exit, disable, detach and destroy, in that order.
        Assert.Equal(new[] { "exit", "disable", "detach", "destroy" }, probe.Log.TakeLast(4));
        Assert.Throws<InvalidOperationException>(() => world.Add(child));   // destroyed for good
        Assert.Throws<ArgumentException>(() => root.AddTag(""));
    }
}
