/*
 * Mod entry point: on load it binds each feature's settings to the BepInEx config file, adds
 * English and Polish text to Jotunn's localization, registers the capture ball, lore fragment
 * items and workshop prefabs, then applies every Harmony patch found in the assembly.
 */
using System.Collections.Generic;
using BepInEx;
using CreaturesCatch.Ball;
using CreaturesCatch.Catching;
using CreaturesCatch.Loot;
using CreaturesCatch.Releasing;
using CreaturesCatch.Workshops;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using static CreaturesCatch.Text.Strings;

namespace CreaturesCatch;

[BepInPlugin(PluginId, "Creatures Catch", PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[SynchronizationMode(AdminOnlyStrictness.Always)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginId = "lorrilor.mods.CreaturesCatch";
    public const string PluginVersion = "1.2.4";

    private void Awake()
    {
        // Settings are bound first, before any registration or patch that could read them.
        CatchConfig.Bind(Config);
        RestConfig.Bind(Config);
        ReleaseConfig.Bind(Config);
        GuardianConfig.Bind(Config);
        LootConfig.Bind(Config);
        CraftingConfig.Bind(Config);
        WorkshopConfig.Bind(Config);
        AddTranslations();
        CaptureBallItem.Register();
        Lore.FragmentItems.Register();
        WorkshopPrefabs.Register();
        new Harmony(PluginId).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("Creatures Catch loaded.");
    }

    private static void AddTranslations()
    {
        var loc = LocalizationManager.Instance.GetLocalization();
        var language = "English";
        // AddTranslation takes the language by ref, hence the local variable; each table is passed
        // as a new dictionary copy.
        loc.AddTranslation(ref language, new Dictionary<string, string>(English));
        language = "Polish";
        loc.AddTranslation(ref language, new Dictionary<string, string>(Polish));
    }
}
