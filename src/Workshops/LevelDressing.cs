/*
 * Runs after every DungeonGenerator wakes and acts only on the mod's cloned level generators. It
 * puts a reloaded level back in the registry from the depth stored in its ZDO. It then adds a box
 * trigger with a forced environment over the dungeon's zone size, and a model-only copy of a
 * vanilla exit door. The door's offset from the generator is found once per theme by scanning the
 * vanilla locations, and kept in a cache that later levels of that theme reuse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn;
using UnityEngine;
using static CreaturesCatch.Workshops.WorkshopLevels;

namespace CreaturesCatch.Workshops;

// Registers a level's dungeon and gives it its own environment zone and the
// exit door of the matching vanilla location, positioned from a vanilla copy
// of that location.
[HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Awake))]
internal static class LevelDressing
{
    /// <summary>
    /// Keyed by theme GeneratorPrefix; a null entry records a search that found nothing, so that
    /// search isn't repeated.
    /// </summary>
    private static readonly Dictionary<string, (GameObject prefab, Vector3 pos, Quaternion rot)?> Doors = new();

    private static void Postfix(DungeonGenerator __instance)
    {
        var theme = WorkshopPrefabs.ThemeOfLevel(__instance.name);
        if (theme is null)
        {
            return;
        }

        if (__instance.TryGetComponent<ZNetView>(out var view) && view.IsValid())
        {
            // GetInt yields 0 when no depth was stored, and only depths above 1 are registered.
            // The registry is emptied on every ZNetScene.Awake, so this step restores a level
            // loaded again.
            var depth = view.GetZDO().GetInt(LevelDepthKey);
            if (depth > 1)
            {
                LevelRegistry.Register(__instance.transform.position, depth, theme);
            }
        }

        AddEnvironment(__instance, theme);
        AddExitDoor(__instance.transform, theme);
    }

    private static void AddEnvironment(DungeonGenerator generator, WorkshopTheme theme)
    {
        var zone = new GameObject("CC_LevelEnvironment");
        zone.transform.SetParent(generator.transform, false);
        var layer = LayerMask.NameToLayer("character_trigger");
        // Falls back to layer 0 if no layer of that name exists.
        zone.layer = layer >= 0 ? layer : 0;
        var trigger = zone.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = generator.m_zoneSize;
        var env = zone.AddComponent<EnvZone>();
        // If EnvMan is up and has no environment of the theme's name, the zone uses "Crypt"
        // instead; without EnvMan the theme's name is used unchecked.
        env.m_environment = EnvMan.instance != null
            && !EnvMan.instance.m_environments.Exists(e => e.m_name == theme.Environment)
                ? "Crypt"
                : theme.Environment;
        env.m_force = true;
    }

    // Copied from the vanilla location; its exit teleporter is the one up in the interior.
    private static void AddExitDoor(Transform generator, WorkshopTheme theme)
    {
        if (!Doors.TryGetValue(theme.GeneratorPrefix, out var door))
        {
            door = FindVanillaDoor(theme);
            Doors[theme.GeneratorPrefix] = door;
        }

        if (door is not { } found)
        {
            return;
        }

        var (prefab, position, rotation) = found;

        // Only the model is kept: the copy loses its ZNetView and Teleport. It is made from the
        // door while that is inactive, so they never wake.
        var wasActive = prefab.activeSelf;
        prefab.SetActive(false);
        // The stored offset is in the copied generator's local space, so it is rotated by this
        // generator's rotation: a door 10 units ahead of the copied generator lands 10 units along
        // this generator's forward.
        var instance = UnityEngine.Object.Instantiate(
            prefab,
            generator.position + generator.rotation * position,
            generator.rotation * rotation,
            generator);
        prefab.SetActive(wasActive);
        foreach (var component in instance.GetComponentsInChildren<Component>(includeInactive: true))
        {
            if (component is Teleport or ZNetView)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        // The copy comes out inactive because its source was; it is shown only after those
        // components are gone.
        instance.SetActive(true);
    }

    private static (GameObject prefab, Vector3 pos, Quaternion rot)? FindVanillaDoor(WorkshopTheme theme)
    {
        if (ZoneSystem.instance == null)
        {
            return null;
        }

        foreach (var location in ZoneSystem.instance.m_locations)
        {
            if (!location.m_prefabName.StartsWith(theme.ExitLocationPrefix, StringComparison.Ordinal)
                || !location.m_prefab.IsValid)
            {
                continue;
            }

            location.m_prefab.Load();
            var copy = location.m_prefab.Asset;
            var copiedGenerator = copy.GetComponentInChildren<DungeonGenerator>(includeInactive: true);
            // Of the location's teleporters, the first above a world height of 1000 is taken as
            // the exit.
            var exit = copy.GetComponentsInChildren<Teleport>(includeInactive: true)
                .FirstOrDefault(t => t.transform.position.y > 1000f);
            if (copiedGenerator == null || exit == null)
            {
                // The asset is released only when the location lacks a generator or exit, then the
                // next matching location is tried.
                location.m_prefab.Release();
                continue;
            }

            // Relative to the generator, in its local space.
            var inverse = Quaternion.Inverse(copiedGenerator.transform.rotation);
            Jotunn.Logger.LogInfo($"Workshops: exit door for {theme.GeneratorPrefix} from {location.m_prefabName}");
            return (
                exit.gameObject,
                inverse * (exit.transform.position - copiedGenerator.transform.position),
                inverse * exit.transform.rotation);
        }

        Jotunn.Logger.LogWarning($"Workshops: no exit door found for {theme.GeneratorPrefix}");
        return null;
    }
}
