/*
 * Furnishes a level's last room with a guardian at its floor centre and a vanilla treasure chest
 * three units behind it. The chest holds a capture ball whose contents come from the theme's
 * reward for the level seed. The guardian is marked with a ZDO flag, which the SetupMaxHealth
 * patch reads to double that creature's maximum health each time it is set up, including after a
 * reload.
 */
using System.Collections.Generic;
using CreaturesCatch.Ball;
using CreaturesCatch.Releasing;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using static CreaturesCatch.Workshops.WorkshopLevels;

namespace CreaturesCatch.Workshops;

/// <summary>The bottom level: the guardian and Sigrun's chest.</summary>
internal static class WorkshopBottom
{
    /// <summary>
    /// Stored as a bool on the guardian's ZDO; any creature carrying it gets doubled health.
    /// </summary>
    internal static readonly int GuardianKey = "cc_workshop_guardian".GetStableHashCode();

    // Vanilla chests by theme.
    private const string FallbackChest = "TreasureChest_blackforest";

    /// <summary>
    /// Keyed by theme GeneratorPrefix; a theme not listed, or whose chest prefab is missing, gets
    /// the fallback chest.
    /// </summary>
    private static readonly Dictionary<string, string> Chests = new()
    {
        ["ForestCrypt"] = "TreasureChest_forestcrypt",
        ["SunkenCrypt"] = "TreasureChest_sunkencrypt",
        ["Cave"] = "TreasureChest_mountaincave",
        ["DvergrTown"] = "TreasureChest_dvergrtown",
    };

    public static void Furnish(Room hall, WorkshopTheme theme, int seed)
    {
        var position = Floor(hall.transform.position);
        SpawnGuardian(theme, position, hall.transform.rotation);
        // Minus forward puts the chest three units behind the hall's centre along its facing, each
        // position dropped to the floor below by raycast.
        SpawnChest(theme, seed, Floor(hall.transform.position - hall.transform.forward * 3f), hall.transform.rotation);
    }

    private static void SpawnGuardian(WorkshopTheme theme, Vector3 position, Quaternion rotation)
    {
        var prefab = WorkshopPrefabs.Prefab(theme.Guardian);
        if (prefab == null)
        {
            Jotunn.Logger.LogError($"Workshops: guardian {theme.Guardian} not found");
            return;
        }

        var instance = Object.Instantiate(prefab, position, rotation);
        if (!instance.TryGetComponent<Character>(out var creature)
            || !instance.TryGetComponent<ZNetView>(out var view))
        {
            return;
        }

        // The flag goes on before SetLevel so any SetupMaxHealth call from here on doubles this
        // creature's health; it then starts at level 3 and full health.
        view.GetZDO().Set(GuardianKey, true);
        creature.SetLevel(3);
        creature.SetHealth(creature.GetMaxHealth());
    }

    private static void SpawnChest(WorkshopTheme theme, int seed, Vector3 position, Quaternion rotation)
    {
        var chest = WorkshopPrefabs.Prefab(Chests.TryGetValue(theme.GeneratorPrefix, out var name) ? name : FallbackChest);
        if (chest == null)
        {
            chest = WorkshopPrefabs.Prefab(FallbackChest);
        }

        var ball = WorkshopPrefabs.Prefab(CaptureBallItem.ItemName);
        if (chest == null || ball == null || !ball.TryGetComponent<ItemDrop>(out var ballDrop))
        {
            Jotunn.Logger.LogError("Workshops: Sigrun's chest or the ball prefab not found");
            return;
        }

        var instance = Object.Instantiate(chest, position, rotation);
        if (!instance.TryGetComponent<Container>(out var container))
        {
            return;
        }

        // A copy of the ball prefab's item data, with its drop prefab set to the ball and the
        // reward contents written into its custom data.
        var item = ballDrop.m_itemData.Clone();
        item.m_dropPrefab = ball;
        BallData.Write(item.m_customData, RewardBall.Contents(WorkshopRules.RewardPrefab(theme, seed)));
        if (!container.GetInventory().AddItem(item))
        {
            // If the container refuses the item, it is dropped 1.5 units above the chest position
            // instead.
            ItemDrop.DropItem(item, 1, position + Vector3.up * 1.5f, rotation);
            Jotunn.Logger.LogWarning("Workshops: Sigrun's chest was full, reward ball dropped beside it");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
    private static class DoubleHealth
    {
        /// <summary>
        /// Records whether the creature was at full health before its maximum is set up, for use in
        /// the postfix.
        /// </summary>
        private static void Prefix(Character __instance, out bool __state) =>
            __state = __instance.GetHealth() >= __instance.GetMaxHealth();

        private static void Postfix(Character __instance, bool __state)
        {
            if (__instance.TryGetComponent<ZNetView>(out var view)
                && view.IsValid()
                && view.GetZDO().GetBool(GuardianKey))
            {
                // Doubles the maximum just set up; GuardianRules then picks the new health from
                // the earlier full-health state and the current values.
                __instance.SetMaxHealth(__instance.GetMaxHealth() * 2f);
                __instance.SetHealth(GuardianRules.HealthAfterScaling(
                    __state, __instance.GetHealth(), __instance.GetMaxHealth()));
            }
        }
    }
}
