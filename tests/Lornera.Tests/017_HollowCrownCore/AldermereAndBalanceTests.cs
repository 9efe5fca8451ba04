/*
 * Checks the seeded greybox layout and the HollowCrown balance rules at their edges. The same seed
 * must rebuild the same state hash, and every prop kind must unlock at the level whose tier cap
 * matches its tier. Each threshold is tested one step either side.
 */
using HollowCrown.Core;
using Lornera.Engine.Core;

namespace Lornera.Tests.HollowCrownCore;

public class AldermereAndBalanceTests
{
    [Fact]
    public void AldermereGreyboxIsReplayableFromItsSeed()
    {
        var layout = AldermereGreybox.Create(2714968102);

        Assert.Equal(layout.StateHash(), AldermereGreybox.Create(2714968102).StateHash());
        Assert.NotEqual(layout.StateHash(), AldermereGreybox.Create(2714968103).StateHash());
        // 24 * 22 + 13 * 13 + 7 = 704 props in all.
        Assert.Equal(24 * 22 + 13 * 13 + 7, layout.PropCount);
        Assert.Equal(AldermereGreybox.SpawnCount, layout.MawSpawnCount);
        int starterMass = 0;
        foreach (var spawn in layout.Props[..AldermereGreybox.StarterPropsPerSpawn])
            starterMass += HollowCrownPropCatalog.Get(spawn.Kind).Mass;
        Assert.Equal(AldermereGreybox.StarterMass, starterMass);
    }

    [Fact]
    public void EachPropKindOpensAtTheFirstLevelWhoseTierCapMatchesItsTier()
    {
        foreach (PropKind kind in Enum.GetValues<PropKind>())
        {
            var definition = HollowCrownPropCatalog.Get(kind);
            int level = 1;
            // Walks up from level 1 to the first level whose mouth radius can swallow this kind's
            // footprint.
            while (!HollowCrownBalance.CanSwallow(definition.FootprintRadius, HollowCrownBalance.GetLevel(level).MouthRadius))
                level++;
            Assert.Equal(definition.Tier, HollowCrownBalance.GetLevel(level).TierCap);
        }
        Assert.Throws<ArgumentOutOfRangeException>(() => HollowCrownPropCatalog.Get((PropKind)200));
    }

    [Fact]
    public void BalanceRulesHoldAtTheirBoundaries()
    {
        var mouth = Fixed32.FromInt(1);
        // With a mouth of raw 65536, the footprint limit is raw 65536 * 92 / 100 = 60293; one raw
        // step above it fails.
        Assert.True(HollowCrownBalance.CanSwallow(Fixed32.FromRaw(65536 * 92 / 100), mouth));
        Assert.False(HollowCrownBalance.CanSwallow(Fixed32.FromRaw(65536 * 92 / 100 + 1), mouth));

        // A mass of 115 beats 100 at exactly 1.15 times, while 114 does not; killing a maw of mass
        // 100 gives 35.
        Assert.True(HollowCrownBalance.HasMawConsumeMassRatio(115, 100));
        Assert.False(HollowCrownBalance.HasMawConsumeMassRatio(114, 100));
        Assert.Equal(35, HollowCrownBalance.MawKillMassGain(100));

        Assert.Equal(1, HollowCrownBalance.GetLevelForMass(HollowCrownBalance.InitialMass).Level);
        Assert.Equal(HollowCrownBalance.MaxLevel, HollowCrownBalance.GetLevelForMass(20000).Level);
        // One unit below a level's minimum mass still reads as the level before, clamped to 1 for
        // the first level.
        foreach (var level in HollowCrownBalance.Levels) // each level starts exactly at its minimum mass
            Assert.Equal((Math.Max(1, level.Level - 1), level.Level), (HollowCrownBalance.GetLevelForMass(level.MinimumMass - 1).Level, HollowCrownBalance.GetLevelForMass(level.MinimumMass).Level));
        Assert.True(HollowCrownBalance.GetMouthRadius(200) > HollowCrownBalance.GetMouthRadius(100));

        int baseSpeed = HollowCrownBalance.GetMoveSpeed(3, false).Raw;
        // The second flag raises speed to 115 percent of base and the third lowers it to 80
        // percent, both worked on raw values in long.
        Assert.Equal(baseSpeed * 115L / 100, HollowCrownBalance.GetMoveSpeed(3, true).Raw);
        Assert.Equal(baseSpeed * 80L / 100, HollowCrownBalance.GetMoveSpeed(3, false, true).Raw);
    }
}
