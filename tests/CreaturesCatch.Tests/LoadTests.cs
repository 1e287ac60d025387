using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CreaturesCatch.Ball;
using CreaturesCatch.Text;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class LoadTests : InGame
{
    [Fact]
    public void PluginBindsEverySectionAndRegistersItsPrefabsItemsAndRecipe()
    {
        // The log line follows PatchAll, which throws on a patch whose target is missing.
        var log = File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"));
        Assert.Contains("Creatures Catch loaded.", log);
        Assert.DoesNotContain("Error", log);
        var text = File.ReadAllText(Config.ConfigFilePath);
        foreach (var section in new[] { "Catching", "Resting", "Releasing", "Guardians", "Loot", "Crafting", "Workshops" })
        {
            Assert.Contains($"[{section}]", text);
        }
        Assert.Contains("# Acceptable value range: From 0.01 to 1", text);
        foreach (var name in new[] { "CC_CaptureBall", "CC_CaptureBall_projectile", "CC_Fragment1", "CC_Fragment4", "CC_DG_ForestCrypt",
            "CC_DG_SunkenCrypt", "CC_DG_Cave", "CC_DG_DvergrTown", "CC_SigrunStairs" })
        {
            Assert.NotNull(ZNetScene.instance.GetPrefab(name));
        }
        Assert.NotNull(ObjectDB.instance.GetItemPrefab("CC_Fragment2"));
        Assert.Contains(CaptureBallItem.Recipe, ObjectDB.instance.m_recipes);
    }

    [Fact]
    public void EditedFileValueIsReadOnReloadAndClampedToItsRange()
    {
        File.WriteAllText(Config.ConfigFilePath, File.ReadAllText(Config.ConfigFilePath)
            .Replace("HealthThreshold = 0.15", "HealthThreshold = 7").Replace("BreakChance = 0.2", "BreakChance = 0.5"));
        Config.Reload();

        Assert.Equal(1f, Catching.CatchConfig.Current.HealthThreshold);
        Assert.Equal(0.5f, Catching.CatchConfig.Current.BreakChance);

        Set("Loot", "ChestChances", "Meadows:5,Narnia:3");
        Assert.Contains(Logs, line => line.Contains("Loot.ChestChances: unknown biome 'Narnia' is ignored."));
    }

    [Fact]
    public void TextsFollowTheGamesLanguage()
    {
        Assert.Equal("Capture Ball", Localization.instance.Localize("$item_cc_captureball"));
        Assert.Equal("Caught Boar", GameText.Localize("cc_msg_caught", "Boar"));

        Localization.instance.SetLanguage("Polish");
        try
        {
            Assert.Equal("Kula do łapania", Localization.instance.Localize("$item_cc_captureball"));
            Assert.Equal("Złapano: Boar", GameText.Localize("cc_msg_caught", "Boar"));
            Assert.Equal("E", Localization.instance.Localize("$KEY_Use"));
        }
        finally
        {
            Localization.instance.SetLanguage("English");
        }
    }

    [Fact]
    public void EveryEnglishKeyHasAPolishText() =>
        Assert.Empty(Strings.English.Keys.Except(Strings.Polish.Keys));
}
