/*
 * Checks what plugin loading leaves in a running game. The load log must have no errors, and every
 * config section must be written to the file. Prefabs, items and the capture ball recipe must be
 * registered, an unknown biome in the chest chances must be warned of, and texts must switch with
 * the game language. Tests share game state through InGame, so the one that changes language
 * restores English in a finally block.
 */
using System.IO;
using System.Linq;
using CreaturesCatch.Ball;
using CreaturesCatch.Text;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class LoadTests : InGame
{
    [Fact]
    public void PluginBindsEverySectionAndRegistersItsPrefabsItemsAndRecipe()
    {
        // The log line follows PatchAll, which throws on a patch whose target is missing.
        Assert.Contains("Creatures Catch loaded.", LoadLog);
        // Any error raised while loading would appear in this log.
        Assert.DoesNotContain("Error", LoadLog);
        var text = File.ReadAllText(Config.ConfigFilePath);
        // A section appears in the config file only after it has been bound.
        foreach (var section in new[] { "Catching", "Resting", "Releasing", "Guardians", "Loot", "Crafting", "Workshops" })
        {
            Assert.Contains($"[{section}]", text);
        }
        foreach (var name in new[] { "CC_CaptureBall", "CC_CaptureBall_projectile", "CC_Fragment1", "CC_Fragment4", "CC_DG_ForestCrypt",
            "CC_DG_SunkenCrypt", "CC_DG_Cave", "CC_DG_DvergrTown", "CC_SigrunStairs" })
        {
            Assert.NotNull(ZNetScene.instance.GetPrefab(name));
        }
        // Looked up through ObjectDB, the item registry, besides the scene prefabs above.
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("CC_Fragment2"));
        Assert.Contains(CaptureBallItem.Recipe, ObjectDB.instance.m_recipes);
    }

    [Fact]
    public void UnknownBiomeInTheChestChancesIsWarnedOf()
    {
        // Setting the value makes it parse again, and the warning is logged at that point.
        Set("Loot", "ChestChances", "Meadows:5,Narnia:3");
        Assert.Contains(Logs, line => line.Contains("Loot.ChestChances: unknown biome 'Narnia' is ignored."));
    }

    [Fact]
    public void TextsFollowTheGamesLanguage()
    {
        Assert.Equal("Capture Ball", Localization.instance.Localize("$item_cc_captureball"));
        // GameText.Localize fills the $1 slot of the keyed template with the creature name.
        Assert.Equal("Caught Boar", GameText.Localize("cc_msg_caught", "Boar"));

        Localization.instance.SetLanguage("Polish");
        try
        {
            Assert.Equal("Kula do łapania", Localization.instance.Localize("$item_cc_captureball"));
            Assert.Equal("Złapano: Boar", GameText.Localize("cc_msg_caught", "Boar"));
        }
        finally
        {
            // Restored so later tests see English texts whatever the asserts did.
            Localization.instance.SetLanguage("English");
        }
    }

    /// <summary>
    /// Except leaves exactly the English keys that have no Polish entry, and the test expects none.
    /// </summary>
    [Fact]
    public void EveryEnglishKeyHasAPolishText() =>
        Assert.Empty(Strings.English.Keys.Except(Strings.Polish.Keys));
}
