/*
 * Appends a description of a full capture ball's creature to its item tooltip. The Harmony postfix
 * gathers the stored contents, the release cooldown left and the creature's display name.
 * BallTooltipText then composes the lines from these through a passed-in localizer. Empty balls
 * and other items keep their tooltip unchanged.
 */
using System;
using System.Globalization;
using CreaturesCatch.Releasing;
using CreaturesCatch.Text;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace CreaturesCatch.Ball;

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
    typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
internal static class BallTooltip
{
    private static void Postfix(ItemDrop.ItemData item, ref string __result)
    {
        if (!CaptureBallItem.IsBall(item))
        {
            return;
        }

        var contents = BallData.Read(item.m_customData);
        if (contents == null)
        {
            return;
        }

        // Without a network instance, remaining stays 0 and the ready line is left out.
        double remaining = ZNet.instance != null
            ? ReleaseRules.CooldownRemaining(contents.FilledAt, ZNet.instance.GetTimeSeconds(),
                ReleaseConfig.CooldownSeconds)
            : 0;
        __result += "\n\n" + BallTooltipText.Describe(contents, DisplayName(contents.PrefabName),
            remaining, GameText.Localize);
    }

    private static string DisplayName(string prefabName)
    {
        // Falls back to the stored prefab name when the scene, the prefab or its Character is
        // missing.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        var character = prefab != null ? prefab.GetComponent<Character>() : null;
        // Show the localized display name, never the raw token the component stores.
        return character != null ? Localization.instance.Localize(character.m_name) : prefabName;
    }
}

public static class BallTooltipText
{
    /// <summary>Item details: what's inside, its real star count, health, and release timing.</summary>
    public static string Describe(BallContents contents, string displayName, double remainingSeconds,
        Localizer text)
    {
        // A named creature shows its own name beside its kind's display name.
        var body = string.IsNullOrWhiteSpace(contents.Name)
            ? text("cc_tooltip_contains", displayName)
            : text("cc_tooltip_contains_named", contents.Name, displayName);
        // Level 1 has no stars: the game's own convention.
        body += "\n" + text("cc_tooltip_stars", Number(Math.Max(0, contents.Level - 1)));

        if (contents.MaxHealth is { } maxHealth)
        {
            // Health is shown as a whole percent, with halves rounded away from zero, so 1 of 8 is
            // 12.5 and shows 13.
            body += "\n" + text("cc_tooltip_health",
                Number(Math.Round(100.0 * contents.Health / maxHealth, MidpointRounding.AwayFromZero)));
        }

        if (remainingSeconds > 0)
        {
            // Minutes are rounded up, so 61 seconds left reads as 2 and any part of a minute still
            // reads as 1.
            body += "\n" + text("cc_tooltip_ready", Number(Math.Ceiling(remainingSeconds / 60.0)));
        }

        return body;
    }

    /// <summary>
    /// Invariant culture keeps the numbers free of locale-specific formatting.
    /// </summary>
    private static string Number(double value) => value.ToString(CultureInfo.InvariantCulture);
}
