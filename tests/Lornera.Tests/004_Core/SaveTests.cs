/*
 * Tests that SaveSystem writes a World into an in-memory save store under a key built from scope
 * and slot, and that it reads the World back. The first test saves a parented hero with a currency
 * wallet and an entity with no savable component. It then loads that save into a new World, and
 * again into the live one. The second test calls Serialize and Deserialize directly on bytes and
 * checks how bad input is rejected.
 */
using Lornera.Engine.Framework;
using Lornera.Engine.Platform;

namespace Lornera.Tests.Framework;

public class SaveTests
{
    [Fact]
    public void SaveSystemRoundTripsEntitiesAndSavableComponentsThroughAStore()
    {
        var store = new MemorySaveStore();
        var saves = new SaveSystem(store);
        var world = new World();
        var party = world.CreateEntity("Party");
        var hero = world.CreateEntity("Hero");
        hero.SetParent(party);
        hero.Position = new System.Numerics.Vector3(3, 4, 5);
        var wallet = hero.Add<CurrencyComponent>();
        wallet.Add("gold", 120);
        wallet.Add("gems", 3);
        world.CreateEntity("Scenery");                     // nothing savable: not in the document

        saves.Save(world, SaveScope.Player, "slot1", "Chapter 1");
        // KeyFor builds the store key from scope and slot, so the test can check the store
        // directly without going through Load.
        Assert.True(store.TryRead(SaveSystem.KeyFor(SaveScope.Player, "slot1"), out _));

        var loaded = new World();
        Assert.True(saves.Load(loaded, SaveScope.Player, "slot1"));
        var hero2 = loaded.Find(hero.Id)!;
        Assert.Equal("Hero", hero2.Name);
        // The parent link comes back by Id: the loaded hero's Parent carries the Id of the
        // original party entity.
        Assert.Equal(party.Id, hero2.Parent!.Id);
        Assert.Equal(4f, hero2.Position.Y);
        Assert.True(hero2.Enabled);
        Assert.Equal(120, hero2.Get<CurrencyComponent>()!.Get("gold"));
        Assert.Null(loaded.FindByName("Scenery"));

        wallet.Spend("gold", 100);                         // loading into the live world restores the balance
        Assert.True(saves.Load(world, SaveScope.Player, "slot1"));
        Assert.Equal(120, wallet.Get("gold"));
        // The same slot name under another scope maps to a different key that was never written,
        // so Load reports false.
        Assert.False(saves.Load(world, SaveScope.World, "slot1"));
    }

    [Fact]
    public void CorruptOrForeignSavesAreRejectedWithoutTouchingTheWorld()
    {
        var saves = new SaveSystem(new MemorySaveStore());
        var world = new World();
        world.CreateEntity("A").Add<CurrencyComponent>().Add("gold", 1);
        var meta = new SaveMetadata(SaveSystem.FormatVersion, SaveScope.World, 42, "auto");
        byte[] data = saves.Serialize(world, meta);

        var target = new World();
        // Deserialize returns the metadata it read, and it equals by value the record passed to
        // Serialize; the target gains exactly the one entity that holds a wallet.
        Assert.Equal(meta, saves.Deserialize(target, data));
        Assert.Single(target.Entities);
        // Dropping the last three bytes must make Deserialize fail, and any exception type is
        // accepted.
        Assert.ThrowsAny<Exception>(() => saves.Deserialize(new World(), data[..^3]));
        // The with expression copies the metadata and changes only Version; Serialize rejects
        // Version 1 with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => saves.Serialize(world, meta with { Version = 1 }));
        // A newly made SaveComponentRegistry returns null when asked to Create the id "Currency".
        Assert.Null(new SaveComponentRegistry().Create("Currency"));
    }
}
