/*
 * Runs chest and creature loot in a live game. Chests spawned in a biome get a capture ball at the
 * configured chance and are marked for a fragment. Chests inside registered workshop levels get
 * extra rolls and a multiplied ball chance from their theme's biome. Starred creatures and bosses
 * killed by the player may drop a ball, but tamed ones never do. Chances are set to 0, 50 or 100
 * percent so outcomes are certain, except the depth test, which counts 200 chests against a range.
 */
using System.Collections.Generic;
using System.Linq;
using CreaturesCatch.Lore;
using CreaturesCatch.Workshops;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class LootTests : InGame
{
    /// <summary>
    /// Used as a Meadows spot, to match the Meadows:100 chance.
    /// </summary>
    private static readonly Vector3 InMeadows = new(20f, 0f, 20f);

    /// <summary>
    /// Picks out balls by drop prefab name so they can be told apart from the chest's table items.
    /// </summary>
    private static List<ItemDrop.ItemData> BallsIn(Container chest) =>
        chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == Ball.CaptureBallItem.ItemName).ToList();

    /// <summary>
    /// Each call generates a fresh drop list, so repeated calls sample the chance.
    /// </summary>
    private static bool DropsBall(Character creature) =>
        creature.GetComponent<CharacterDrop>().GenerateDropList().Any(d => d.Key.name == Ball.CaptureBallItem.ItemName);

    [Fact]
    public void ChestFirstFilledInABiomeAt100HoldsOneBallBesideItsTableItemsAndTheFragmentMark()
    {
        Set("Loot", "ChestChances", "Meadows:100");
        Set("Loot", "FragmentChestChance", 100f);

        var chest = Spawn<Container>("TreasureChest_meadows", InMeadows);

        // A FragmentChestChance of 100 sets the fragment flag on the chest's ZDO when it spawns.
        Assert.True(chest.GetComponent<ZNetView>().GetZDO().GetBool(FragmentChests.FlagHash));
        Assert.Single(BallsIn(chest));
        var table = chest.GetInventory().GetAllItems().Except(BallsIn(chest)).Select(i => i.m_dropPrefab.name).ToList();
        Assert.NotEmpty(table);
        // Every other item comes from the meadows chest's own table.
        Assert.All(table, name => Assert.Contains(name, new[] { "Coins", "Amber" }));
    }

    [Fact]
    public void ChestInADepth3LevelGetsTwoExtraRollsAndThriceItsThemeBiomesBallChance()
    {
        // The level floats above the Meadows, but its theme's biome counts.
        Set("Loot", "ChestChances", "Meadows:0,BlackForest:20");
        var level = new Vector3(100f, 3850f, 100f);
        // Registers a depth 3 level at this point with the BlackForest theme, so chests spawned
        // here use 20% instead of the Meadows' 0.
        LevelRegistry.Register(level, 3, WorkshopRules.Themes.First(t => t.Biome == "BlackForest"));
        // A table that gives one club per roll, so the rolls can be counted.
        var prefab = ZNetScene.instance.GetPrefab("TreasureChest_forestcrypt").GetComponent<Container>();
        var table = prefab.m_defaultItems;
        var club = ZNetScene.instance.GetPrefab("Club");
        // The prefab is shared, so the finally block swaps its original table back for later
        // tests.
        prefab.m_defaultItems = new DropTable { m_drops = { new() { m_item = club, m_stackMin = 1, m_stackMax = 1, m_weight = 1f } } };
        try
        {
            var chests = Enumerable.Range(0, 200).Select(_ => Spawn<Container>("TreasureChest_forestcrypt", level))
                .ToList();

            // One base roll plus two extra rolls at depth 3 gives three clubs.
            Assert.All(chests, c => Assert.Equal(3, c.GetInventory().CountItems("$item_club")));
            // 3 x 20% = 60% of 200 is 120; 2 x and 4 x would give 80 and 160.
            Assert.InRange(chests.Count(c => BallsIn(c).Count == 1), 100, 140);
        }
        finally
        {
            prefab.m_defaultItems = table;
        }
    }

    [Fact]
    public void StarredCreatureKilledByThePlayerDropsABall()
    {
        // A level 3 boar has two stars, so 2 x 50% makes the drop certain.
        Set("Loot", "StarDropChancePerStar", 50f);
        var boar = Spawn<Character>("Boar", new Vector3(3f, 0f, 3f));
        boar.SetLevel(3);

        var hit = new HitData();
        // Enough blunt damage to kill the boar in one hit, with the player as the attacker.
        hit.m_damage.m_blunt = 1000f;
        hit.SetAttacker(Player);
        boar.Damage(hit);

        Assert.True(boar.IsDead());
        Assert.Single(Balls());
    }

    [Fact]
    public void OnlyStarsAndBossesEarnABallAndTamedCreaturesNever()
    {
        Set("Loot", "StarDropChancePerStar", 50f);
        Set("Loot", "BossDropChance", 100f);
        var plain = Spawn<Character>("Boar", new Vector3(3f, 0f, 3f));
        var tamed = Spawn<Character>("Boar", new Vector3(6f, 0f, 3f));
        tamed.SetLevel(3);
        tamed.GetComponent<MonsterAI>().MakeTame();
        var boss = Spawn<Character>("Eikthyr", new Vector3(9f, 0f, 3f));

        // A level 1 boar has no star, so twenty rolls never yield a ball.
        Assert.DoesNotContain(true, Enumerable.Range(0, 20).Select(_ => DropsBall(plain)));
        // A level 3 boar would be certain to drop when untamed, so only taming withholds the ball
        // here.
        Assert.False(DropsBall(tamed));
        Assert.True(DropsBall(boss));
    }
}
