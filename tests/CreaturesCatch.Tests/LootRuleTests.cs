/*
 * Tests the pure loot and fragment rules without a running game. It covers lenient parsing of the
 * biome chest chance list and lookups against it, boss and star drop chances, and which fragment a
 * biome offers next. It also covers when fragments teach the recipe and the ingredients, and how
 * much damage a burning page deals. Percent inputs are clamped to 0 to 100 and turned into
 * fractions, and NaN becomes 0.
 */
using System;
using CreaturesCatch.Lore;
using CreaturesCatch.Loot;
using Xunit;
using static CreaturesCatch.Lore.FragmentRules;
using static CreaturesCatch.Loot.LootRules;

namespace CreaturesCatch.Tests;

public sealed class LootRuleTests
{
    [Fact]
    public void ChestChancesParseLeniently()
    {
        // Runs under Polish culture, where the decimal separator is a comma, so parsing 2.5 shows
        // the format does not follow the current culture.
        TextRuleTests.InCulture("pl-PL", () =>
        {
            // Only three entries survive. The later swamp:40 replaces Swamp:150 whatever the
            // letter case, and Meadows:-3 is clamped to 0. Entries with a non-number, an extra
            // colon, an empty name, no value or NaN are dropped.
            var chances = ParseChestChances(
                " Swamp : 150 ,Plains:x,Meadows:-3,A:1:2,:5,Ocean,Mistlands:NaN,AshLands:2.5,swamp:40");
            Assert.Equal(3, chances.Count);
            Assert.Equal(40f, chances["SWAMP"]);
            Assert.Equal(0f, chances["Meadows"]);
            Assert.Equal(2.5f, chances["AshLands"]);
        });
        // 150 is clamped to 100.
        Assert.Equal(100f, ParseChestChances("Swamp:150")["Swamp"]);
        Assert.Empty(ParseChestChances(" "));

        var parsed = ParseChestChances("Meadows:10,Atlantis:5,swamp:1");
        // Names match without regard to case, so swamp is known and only Atlantis is reported.
        Assert.Equal(new[] { "Atlantis" }, UnknownBiomes(parsed, new[] { "Meadows", "Swamp" }));
        // 10 percent becomes the fraction 0.1, and a biome missing from the list counts as 0.
        Assert.Equal(0.1f, ChestChance(parsed, "meadows"));
        Assert.Equal(0f, ChestChance(parsed, "Plains"));
        // The default list names only real biome enum values.
        Assert.Empty(UnknownBiomes(ParseChestChances(DefaultChestChances),
            Enum.GetNames(typeof(Heightmap.Biome))));
    }

    [Fact]
    public void DropChances()
    {
        // 90 percent gives 0.9, anything over 100 is capped at 1, and NaN gives 0.
        Assert.Equal(0.9f, BossDropChance(90f));
        Assert.Equal(1f, BossDropChance(150f));
        Assert.Equal(0f, BossDropChance(float.NaN));
        // A level 3 creature has two stars, so 2 x 2% is 0.04. Level 1 has no star and gets
        // nothing.
        Assert.Equal(0.04f, StarDropChance(3, 2f));
        Assert.Equal(0f, StarDropChance(1, 2f));
        // Level 0 counts no stars, so a negative percent cannot turn it positive.
        Assert.Equal(0f, StarDropChance(0, -2f));
    }

    [Fact]
    public void FragmentsLowestFirstUpToBiomeMax()
    {
        // Ashlands allows fragments up to 4; Ocean allows none.
        Assert.Equal(4, MaxFragment("Ashlands"));
        Assert.Equal(0, MaxFragment("Ocean"));
        // With fragment 1 known, the lowest unknown fragment within the swamp's cap of 2 is 2.
        // With 1 and 2 known there is none. Mistlands with only 2 known gives 1, because the
        // lowest comes first.
        Assert.Equal(2, Next(n => n == 1, "swamp"));
        Assert.Null(Next(n => n <= 2, "Swamp"));
        Assert.Equal(1, Next(n => n == 2, "Mistlands"));
        Assert.Null(Next(_ => false, "Ocean"));

        // The recipe needs all four fragments, so lacking 3 withholds it. Only fragment 4 teaches
        // the ingredients.
        Assert.True(UnlocksRecipe(n => n is >= 1 and <= 4));
        Assert.False(UnlocksRecipe(n => n != 3));
        Assert.True(TeachesIngredients(4));
        Assert.False(TeachesIngredients(3));
    }

    [Fact]
    public void FragmentChanceAndBurn()
    {
        // Same clamp as the other chances: 10 percent is 0.1, 150 caps at 1, and NaN is 0.
        Assert.Equal(0.1f, ChestChance(10f));
        Assert.Equal(1f, ChestChance(150f));
        Assert.Equal(0f, ChestChance(float.NaN));

        // At 100 health the burn takes 5. At 3 it takes 2 and at 0.5 nothing, so the burn stops
        // short of taking health below 1.
        Assert.Equal(5f, BurnDamage(100f));
        Assert.Equal(2f, BurnDamage(3f));
        Assert.Equal(0f, BurnDamage(0.5f));
        // A zero or NaN second argument means no damage.
        Assert.Equal(10f, BurnDamage(100f, 0.5f));
        Assert.Equal(0f, BurnDamage(100f, 0f));
        Assert.Equal(0f, BurnDamage(100f, float.NaN));
    }
}
