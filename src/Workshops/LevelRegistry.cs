using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CreaturesCatch.Workshops;

/// <summary>Which levels exist, by zone. Filled when one is generated or dressed, cleared on world start.</summary>
public static class LevelRegistry
{
    /// <summary>
    /// Keyed by zone, so each zone holds at most one level and registering again overwrites it.
    /// </summary>
    private static readonly Dictionary<Vector2i, (int depth, WorkshopTheme theme)> Levels = new();

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class ClearOnWorldStart
    {
        /// <summary>
        /// ZNetScene wakes on every world load, so levels of a previous world never carry over.
        /// </summary>
        private static void Postfix() => Levels.Clear();
    }

    public static void Register(Vector3 generatorPosition, int depth, WorkshopTheme theme) =>
        Levels[ZoneSystem.GetZone(generatorPosition).ToVector2i()] = (depth, theme);

    public static bool Contains(Vector2i zone) => Levels.ContainsKey(zone);

    public static bool TryGet(Vector3 position, out int depth, out WorkshopTheme theme)
    {
        // Only positions up in the level region belong to a level.
        if (position.y > 3000f
            && Levels.TryGetValue(ZoneSystem.GetZone(position).ToVector2i(), out var level))
        {
            (depth, theme) = (level.depth, level.theme);
            return true;
        }

        depth = 0;
        // theme is null whenever this returns false.
        theme = null!;
        return false;
    }
}
