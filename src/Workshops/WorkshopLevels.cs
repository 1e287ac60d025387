using System;
using System.Collections.Generic;
using System.Linq;
using CreaturesCatch.Ball;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace CreaturesCatch.Workshops;

/// <summary>Building the levels, and which one an entrance leads to.</summary>
public static class WorkshopLevels
{
    /// <summary>
    /// Depth and theme are stored on the generator's ZDO so LevelDressing can re-register loaded
    /// levels.
    /// </summary>
    internal static readonly int LevelDepthKey = "cc_level_depth".GetStableHashCode();
    internal static readonly int LevelThemeKey = "cc_level_theme".GetStableHashCode();

    /// <summary>
    /// Builds one level, registers it, and returns a point above its entrance.
    /// </summary>
    public static Vector3 Create(WorkshopTheme theme, Vector3 root, int depth, Vector3 returnPoint)
    {
        var generator = WorkshopPrefabs.Prefab(WorkshopPrefabs.GeneratorName(theme));
        // The root coordinates are truncated toward zero. Root (1234.7, 0, -56.2) at depth 2 gives
        // LevelSeed(1234, -56, 2).
        var seed = WorkshopRules.LevelSeed((int)root.x, (int)root.z, depth);
        // On failure Vector3.zero is returned in place of an arrival point.
        if (generator == null || FindPosition(seed, depth) is not { } position)
        {
            Jotunn.Logger.LogError($"Workshops: no place for level {depth} of {theme.GeneratorPrefix}");
            return Vector3.zero;
        }

        var instance = UnityEngine.Object.Instantiate(generator, position, Quaternion.identity);
        // The ZDO values are set before Generate. The generator's Awake patch reads them when the
        // level is loaded again.
        var zdo = instance.GetComponent<ZNetView>().GetZDO();
        zdo.Set(LevelDepthKey, depth);
        zdo.Set(LevelThemeKey, theme.GeneratorPrefix);
        // Registered at once, so placing the next level skips this zone.
        LevelRegistry.Register(position, depth, theme);

        var dungeon = instance.GetComponent<DungeonGenerator>();
        // A level without stairs down is the bottom one and gets 9–12 rooms.
        if (!WorkshopRules.HasStairsDown(depth))
        {
            dungeon.m_minRooms = 9;
            dungeon.m_maxRooms = 12;
        }

        dungeon.Generate(seed, ZoneSystem.SpawnMode.Full);

        Physics.SyncTransforms(); // so the raycasts below see the new rooms
        var rooms = instance.GetComponentsInChildren<Room>();
        if (rooms.Length == 0)
        {
            Jotunn.Logger.LogError($"Workshops: level {depth} at {position} has no rooms");
            return Vector3.zero;
        }

        // The up stairs go by the entrance. The down stairs or the guardian and chest go in the
        // farthest room.
        var entrance = Entrance(rooms);
        var far = Farthest(rooms, entrance);

        var arrival = Floor(entrance.transform.position) + Vector3.up * 0.3f;
        var through = entrance.GetEntrance().transform.position;
        // The horizontal direction from the entrance's door point to the room's centre. Under 0.1
        // m (squared 0.01) the room's own rotation is used instead.
        var outward = entrance.transform.position - through;
        outward.y = 0f;
        var heading = outward.sqrMagnitude > 0.01f
            ? Quaternion.LookRotation(outward.normalized)
            : entrance.transform.rotation;
        var stairsFacing = heading * Vector3.forward;
        // The up stairs stand 1 m past the door along the heading and lead back to returnPoint.
        WorkshopStairs.Spawn(Floor(through + stairsFacing), heading, false, depth, returnPoint, root, theme);

        if (WorkshopRules.HasStairsDown(depth))
        {
            // Down stairs get no return point, only the root.
            WorkshopStairs.Spawn(Floor(far.transform.position), far.transform.rotation,
                down: true, depth, Vector3.zero, root, theme);
        }
        else
        {
            WorkshopBottom.Furnish(far, theme, seed);
        }

        Jotunn.Logger.LogInfo($"Workshops: level {depth} of {theme.GeneratorPrefix} at {position}, {rooms.Length} rooms");
        return arrival;
    }

    /// <summary>
    /// A newly generated vanilla dungeon of one of the themes is, at the configured chance, one of
    /// Sigrun's workshops: her stairs down to level 2 stand in its farthest room.
    /// </summary>
    [HarmonyPatch(typeof(DungeonGenerator), nameof(DungeonGenerator.Generate), typeof(int), typeof(ZoneSystem.SpawnMode))]
    private static class WorkshopEntrance
    {
        private static void Postfix(DungeonGenerator __instance, int seed, ZoneSystem.SpawnMode mode)
        {
            var theme = WorkshopRules.ThemeFor(__instance.name);
            var rooms = __instance.GetComponentsInChildren<Room>();
            // A client's later load generates the dungeon again; its stairs were placed the first time.
            if (mode == ZoneSystem.SpawnMode.Client || theme is null || rooms.Length == 0
                || !WorkshopRules.IsWorkshop(seed, WorkshopConfig.Chance))
            {
                return;
            }

            var far = Farthest(rooms, Entrance(rooms));
            WorkshopStairs.Spawn(Floor(far.transform.position), far.transform.rotation, down: true, 1, Vector3.zero,
                __instance.transform.position, theme, ghost: mode == ZoneSystem.SpawnMode.Ghost);
        }
    }

    internal static Room Entrance(Room[] rooms) =>
        rooms.FirstOrDefault(r => r.m_entrance) ?? rooms[0];

    /// <summary>The most distant room that doesn't close a path off.</summary>
    internal static Room Farthest(IEnumerable<Room> rooms, Room start) =>
        rooms.Where(r => !r.m_endCap && r != start)
            .OrderByDescending(r => (r.transform.position - start.transform.position).sqrMagnitude)
            .DefaultIfEmpty(start)
            .First();

    /// <summary>The floor below a point, if one is within reach; otherwise the point itself.</summary>
    internal static Vector3 Floor(Vector3 point)
    {
        // The ray starts 0.5 m above the point and reaches 8 m down, so floors up to 7.5 m below
        // are found.
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
        return Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out var hit, 8f, mask)
            ? hit.point
            : point;
    }

    /// <summary>
    /// The first free zone among the ring candidates, reserved with a global key,
    /// at the level's altitude.
    /// </summary>
    private static Vector3? FindPosition(int seed, int depth)
    {
        // The global key is set before building, so the zone stays reserved in the world.
        foreach (var (x, z) in WorkshopRules.RingCandidates(seed))
        {
            var point = new Vector3(x, 0f, z);
            var zone = ZoneSystem.GetZone(point);
            var key = WorkshopRules.ZoneKey(zone.x, zone.y);
            if (ZoneSystem.instance.GetGlobalKey(key)
                || ZoneSystem.instance.m_locationInstances.ContainsKey(zone)
                || LevelRegistry.Contains(zone.ToVector2i())
                || HasLevelObjects(zone))
            {
                continue;
            }

            ZoneSystem.instance.SetGlobalKey(key);
            var zonePos = ZoneSystem.GetZonePos(zone);
            return new Vector3(zonePos.x, WorkshopRules.Altitude(depth), zonePos.z);
        }

        // Null when every candidate zone is taken.
        return null;
    }

    // A zone whose stored objects already reach up into the level region is
    // taken too, even without its global key.
    private static readonly List<ZDO> SectorObjects = [];
    private static readonly HashSet<ZoneSystem.SectorIndex> Visited = [];
    /// <summary>
    /// Bound by reflection. If the method is missing, the stored-object check is skipped and
    /// reports false.
    /// </summary>
    private static readonly Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>? FindObjects =
        AccessTools.Method(typeof(ZDOMan), "FindObjects") is { } find
            ? AccessTools.MethodDelegate<Action<ZDOMan, Vector2s, List<ZDO>, HashSet<ZoneSystem.SectorIndex>>>(find)
            : null;

    private static bool HasLevelObjects(Vector2s zone)
    {
        if (FindObjects is null)
        {
            return false;
        }

        // Shared buffers, cleared before every search.
        SectorObjects.Clear();
        Visited.Clear();
        FindObjects(ZDOMan.instance, zone, SectorObjects, Visited);
        return SectorObjects.Any(zdo => zdo.GetPosition().y > 3000f);
    }
}
