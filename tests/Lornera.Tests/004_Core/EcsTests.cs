/*
 * Checks the archetype ECS. Entities move between archetypes as components are added and removed,
 * and queries visit only entities holding every requested component. Marked edits are counted from
 * a tick, and destruction keeps the survivors' data intact. Also covers a tag index and a level
 * streamer that track which entities belong to which tag or level.
 */
using Lornera.Engine.Framework.Ecs;

namespace Lornera.Tests.Framework;

public class EcsTests
{
    private struct Position { public float X; }
    private struct Velocity { public float X; }

    [Fact]
    public void ArchetypeWorldMovesEntitiesBetweenArchetypesAndQueriesChanges()
    {
        var world = new ArchetypeWorld();
        int a = world.CreateEntity(), b = world.CreateEntity(), c = world.CreateEntity();
        world.Add(a, new Position { X = 1 });
        world.Add(a, new Velocity { X = 2 });
        world.Add(b, new Position { X = 10 });
        world.Add(c, new Position { X = 20 });
        world.Add(c, new Velocity { X = 1 });

        // Only a and c hold both components, so b stays at 10. a becomes 1+2 = 3 and c becomes
        // 20+1 = 21.
        world.Query((int _, ref Position p, ref Velocity v) => p.X += v.X);
        Assert.Equal(3f, world.Get<Position>(a).X);
        Assert.Equal(10f, world.Get<Position>(b).X);
        Assert.Equal(21f, world.Get<Position>(c).X);

        ulong since = world.NextTick();
        world.Get<Position>(b).X = 11;
        world.MarkChanged<Position>(b);
        // Only b's edit is marked after since was taken, so exactly one changed Position is
        // counted.
        Assert.Equal(1, world.ChangedCount<Position>(since));

        world.Destroy(a);                              // c swaps into a's row
        world.Remove<Velocity>(c);
        Assert.False(world.IsAlive(a));
        Assert.False(world.Has<Velocity>(c));
        // c's Position must survive both a's removal and c's own move to the Position-only
        // archetype.
        Assert.Equal(21f, world.Get<Position>(c).X);
        int seen = 0;
        world.Query((int _, ref Position p) => seen++);
        // b and c remain, and both still hold Position.
        Assert.Equal(2, seen);
    }

    [Fact]
    public void TagIndexAndLevelStreamerTrackEntitySets()
    {
        var tags = new TagIndex();
        tags.AddTag(1, "Enemy");
        tags.AddTag(2, "Enemy");
        tags.AddTag(2, "Boss");
        Assert.Equal(2, tags.CountWithTag(tags.Tag("Enemy")));
        Assert.True(tags.HasTag(2, "Boss"));
        tags.RemoveEntity(2);
        // Removing entity 2 drops it from every tag, so Enemy keeps only 1 and Boss becomes empty.
        Assert.Equal(new[] { 1 }, tags.WithTag("Enemy"));
        Assert.Empty(tags.WithTag("Boss"));

        var levels = new LevelStreamer();
        levels.AddEntity("town", 1);
        levels.AddEntity("town", 2);
        levels.AddEntity("cave", 2);                    // moves
        Assert.Equal("cave", levels.LevelOf(2));
        // Entity 2 moved to cave, so unloading town releases only 1. A second unload of the
        // no-longer-loaded town returns nothing.
        Assert.Equal(new[] { 1 }, levels.Unload("town"));
        Assert.False(levels.IsLoaded("town"));
        Assert.Null(levels.LevelOf(1));
        Assert.Empty(levels.Unload("town"));
    }
}
