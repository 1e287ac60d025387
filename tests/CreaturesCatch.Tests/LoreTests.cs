/*
 * Follows the lore path to the capture ball. The ball item and its projectile deal no damage and
 * do not stack, and fragment pages appear in chests marked for them. Reading a page burns the
 * reader, and reading all four teaches the recipe so the ball can be crafted at a galdr table. A
 * chest gets the next unknown fragment its biome allows; if it cannot take one, it keeps its mark
 * for a later opening. Open sets the flag before the player interacts, and the helpers read pages
 * back through FragmentItems.TryGetNumber.
 */
using System.Collections.Generic;
using System.Linq;
using CreaturesCatch.Ball;
using CreaturesCatch.Lore;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class LoreTests : InGame
{
    static readonly Vector3 Meadows = new Vector3(5f, 0f, 5f);
    /// <summary>
    /// Used as a Swamp location, where fragments stop at 2.
    /// </summary>
    static readonly Vector3 Swamp = new Vector3(2500f, 0f, 0f);

    [Fact]
    public void BallIsAHarmlessThrowThatDoesNotStackAndItsRecipeFollowsTheCraftingSwitch()
    {
        var recipe = CaptureBallItem.Recipe;
        var shared = ZNetScene.instance.GetPrefab(CaptureBallItem.ItemName).GetComponent<ItemDrop>().m_itemData.m_shared;
        var projectile = ZNetScene.instance.GetPrefab(CaptureBallItem.ProjectileName);

        Assert.Equal(1, shared.m_maxStackSize);
        Assert.Equal(0f, shared.m_damages.GetTotalDamage());
        Assert.Same(projectile, shared.m_attack.m_attackProjectile);
        Assert.Equal(0f, projectile.GetComponent<Projectile>().m_damage.GetTotalDamage());

        // The recipe's enabled flag follows the config switch at once.
        Set("Crafting", "RecipeEnabled", false);
        Assert.False(recipe.m_enabled);
        Set("Crafting", "RecipeEnabled", true);
        Assert.True(recipe.m_enabled);
    }

    [Fact]
    public void FragmentsFromChestsTeachTheRecipeAndTheBallIsCrafted()
    {
        // In the Meadows with nothing known, the marked chest yields fragment 1 and the mark is
        // used up.
        var chest = OpenChest(Meadows, true);
        Assert.Equal(new[] { 1 }, Fragments(chest));
        Assert.False(Marked(chest));

        var page = chest.GetInventory().GetAllItems().Single(i => FragmentItems.TryGetNumber(i, out _));
        chest.GetInventory().RemoveItem(page);
        Player.GetInventory().AddItem(page);
        // Using the page consumes it, makes the player kneel, opens its text, records it among the
        // known texts and burns the player.
        Player.UseItem(null, page, true);

        Assert.False(Player.GetInventory().ContainsItem(page));
        Assert.Equal("kneel", Player.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_emote));
        Assert.Equal("$cc_fragment1_text", TextViewer.instance.m_text);
        Assert.Contains(new KeyValuePair<string, string>("$item_cc_fragment1", "$cc_fragment1_text"),
            Player.GetKnownTexts());
        Assert.Equal("The page flares up and burns your fingers", Messages.Last());
        // A burn of 5% of 100 health leaves 95.
        Assert.Equal(95f, Player.GetHealth());

        // Fragments 1, 2 and 3 are not enough; fragment 4 completes the set and teaches the three
        // ingredients and the recipe.
        Read(3);
        Read(2);
        Assert.False(Player.IsKnownMaterial("$item_blackcore"));
        Assert.False(Player.IsRecipeKnown("$item_cc_captureball"));
        Read(4);
        Assert.All(new[] { "$item_blackcore", "$item_ooze", "$item_crystal" }, name => Assert.True(Player.IsKnownMaterial(name)));
        Assert.True(Player.IsRecipeKnown("$item_cc_captureball"));

        // A galdr table within reach lets the recipe be crafted.
        Spawn<CraftingStation>("piece_magetable", new Vector3(2f, 0f, 0f));
        GiveIngredients();
        Assert.True(Player.Craft(CaptureBallItem.Recipe));
        Assert.Equal(1, Player.GetInventory().CountItems("$item_cc_captureball"));
    }

    [Fact]
    public void ChestGivesTheNextUnknownFragmentItsBiomeAllowsAndStaysMarkedWhenItCannot()
    {
        // With fragment 1 known, swamp chests can only offer fragment 2.
        Player.AddKnownItem(Fragment(1));

        // A chest without the mark gets no fragment.
        var unmarked = OpenChest(Swamp, false);
        Assert.Empty(Fragments(unmarked));

        var full = Spawn<Container>("TreasureChest_meadows", Swamp);
        // Fills every slot so there is no room for the fragment.
        while (full.GetInventory().GetEmptySlots() > 0)
        {
            full.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Club"), 1);
        }
        Open(full, true);
        Assert.Empty(Fragments(full));
        // A chest that could not take its fragment stays marked.
        Assert.True(Marked(full));

        full.GetInventory().RemoveItem(full.GetInventory().GetAllItems().Last());
        // Null leaves the flag as it was, so the kept mark now delivers fragment 2 into the freed
        // slot.
        Open(full, null);
        Assert.Equal(new[] { 2 }, Fragments(full));
        Assert.False(Marked(full));

        Player.AddKnownItem(Fragment(2));
        // With 1 and 2 known the swamp has nothing left to give, so the chest stays marked.
        var known = OpenChest(Swamp, true);
        Assert.Empty(Fragments(known));
        Assert.True(Marked(known));
    }

    [Fact]
    public void CarryingTheIngredientsBesideTheGaldrTableDoesNotDiscoverTheRecipe()
    {
        Spawn<CraftingStation>("piece_magetable", new Vector3(2f, 0f, 0f));
        GiveIngredients();

        // Holding the ingredients makes them known materials, yet the recipe stays unknown without
        // the fragments.
        Assert.True(Player.IsKnownMaterial("$item_blackcore"));
        Assert.False(Player.IsRecipeKnown(CaptureBallItem.Recipe.m_item.m_itemData.m_shared.m_name));
    }

    [Fact]
    public void HuginTellsOfCaptureBallsWhenABallIsPickedUp()
    {
        Assert.True(Player.Pickup(Drop("Amber").gameObject));
        // An ordinary item does not trigger the tip.
        Assert.DoesNotContain("cc_hugin_ball", Tutorial.instance.m_shown);

        Assert.True(Player.Pickup(Drop(CaptureBallItem.ItemName).gameObject));

        // Picking up the ball shows the tip and registers its text.
        Assert.Contains("cc_hugin_ball", Tutorial.instance.m_shown);
        Assert.Contains(Tutorial.instance.m_texts, t => t.m_name == "cc_hugin_ball" && t.m_text == "$cc_hugin_text");
    }

    static ItemDrop.ItemData Fragment(int n) =>
        ZNetScene.instance.GetPrefab(FragmentRules.ItemName(n)).GetComponent<ItemDrop>().m_itemData;

    static void Read(int n) => Player.UseItem(null, Give(FragmentRules.ItemName(n)), true);

    static void GiveIngredients()
    {
        foreach (var (item, amount) in BallRecipe.Requirements)
        {
            Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(item), amount);
        }
    }

    static ItemDrop Drop(string prefab)
    {
        // Works on a clone so the prefab's own item data is left as it was, and points the clone
        // back at its prefab.
        var data = ZNetScene.instance.GetPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = ZNetScene.instance.GetPrefab(prefab);
        return ItemDrop.DropItem(data, 1, Player.transform.position + Vector3.forward, Quaternion.identity);
    }

    static Container OpenChest(Vector3 position, bool marked)
    {
        var chest = Spawn<Container>("TreasureChest_meadows", position);
        Open(chest, marked);
        return chest;
    }

    /// <summary>The player opens the chest, after marking or unmarking it for a fragment (null leaves it).</summary>
    static void Open(Container chest, bool? marked)
    {
        if (marked.HasValue)
        {
            chest.GetComponent<ZNetView>().GetZDO().Set(FragmentChests.FlagHash, marked.Value);
        }
        chest.Interact(Player, false, false);
    }

    static bool Marked(Container chest) => chest.GetComponent<ZNetView>().GetZDO().GetBool(FragmentChests.FlagHash);

    /// <summary>
    /// Items that are not fragments map to 0 and are filtered out, leaving fragment numbers in
    /// inventory order.
    /// </summary>
    static int[] Fragments(Container chest) =>
        chest.GetInventory().GetAllItems().Select(i => FragmentItems.TryGetNumber(i, out var n) ? n : 0).Where(n => n > 0).ToArray();
}
