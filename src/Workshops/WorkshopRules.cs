/*
 * Holds the fixed rules for workshop dungeon levels: the themes, whether a dungeon seed becomes a
 * workshop, and per-depth values for creature level, extra spawns, loot, altitude and stairs.
 * Seeded choices all go through Mix, so the same seed always gives the same answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CreaturesCatch.Workshops;

public sealed record WorkshopTheme(string GeneratorPrefix, string Biome, string Guardian, IReadOnlyList<string> Rewards, string ExitLocationPrefix, string Environment);

public static class WorkshopRules
{
    public const int MaxDepth = 5;
    public const float LevelAltitude = 4000;
    public const float RingRadius = 9200;
    public const int BottomRooms = 10;
    private const int RingPoints = 64;
    public static IReadOnlyList<WorkshopTheme> Themes { get; } =
    [
        new("ForestCrypt", "BlackForest", "Greydwarf_Elite", ["Troll", "Greydwarf_Shaman"], "Crypt", "Crypt"),
        new("SunkenCrypt", "Swamp", "Abomination", ["Abomination", "Draugr_Elite"], "SunkenCrypt", "SunkenCrypt"),
        new("Cave", "Mountain", "Fenring_Cultist", ["StoneGolem", "Ulv"], "MountainCave", "Caves"),
        new("DvergrTown", "Mistlands", "SeekerBrute", ["SeekerBrute", "Gjall"], "Mistlands_DvergrTown", "InfectedMine")
    ];
    public static IReadOnlyCollection<string> TooTallIndoors { get; } = new HashSet<string> { "Troll", "Bjorn", "Unbjorn" };

    /// <summary>
    /// Matches the generator's name against "DG_" plus each theme prefix, also with Unity's
    /// "(Clone)" suffix, and returns null when nothing matches.
    /// </summary>
    public static WorkshopTheme? ThemeFor(string generatorName)
    {
        foreach (var theme in Themes)
        {
            var prefab = "DG_" + theme.GeneratorPrefix;
            if (generatorName == prefab || generatorName == prefab + "(Clone)")
            {
                return theme;
            }
        }
        return null;
    }

    /// <summary>
    /// The chance is a percent with two decimals of resolution. For example, 12.5 gives a threshold
    /// of 1250, so 1250 of the 10000 possible Mix remainders pass. NaN or zero never passes, and
    /// 100 or more always does.
    /// </summary>
    public static bool IsWorkshop(int dungeonSeed, float chancePercent)
    {
        if (float.IsNaN(chancePercent) || chancePercent <= 0)
        {
            return false;
        }
        return chancePercent >= 100 || Mix(dungeonSeed) % 10000 < chancePercent * 100;
    }

    /// <summary>
    /// Depth 1 gives level 1, and depth 3 or deeper is capped at 3.
    /// </summary>
    public static int Level(int depth) => Math.Clamp(depth, 1, 3);
    /// <summary>
    /// Depth 2 or less gives 0, depth 3 gives 0.25, and depth 6 and beyond gives 1.
    /// </summary>
    public static float ExtraSpawnChance(int depth) => Math.Clamp(0.25f * (depth - 2), 0, 1);
    public static float BallChestChance(float biomeChance, int depth) => float.IsNaN(biomeChance) ? 0 : Math.Clamp(biomeChance * depth, 0, 1);
    public static int ExtraLootRolls(int depth) => Math.Max(0, depth - 1);
    /// <summary>
    /// Depths 1 and 2 both sit at 4000, and each deeper level is 150 lower, so depth 5 is at 3550.
    /// </summary>
    public static float Altitude(int depth) => LevelAltitude - (Math.Max(2, depth) - 2) * 150;
    public static bool HasStairsDown(int depth) => depth < MaxDepth;
    public static int LevelSeed(int rootX, int rootZ, int depth) => rootX * 73856093 ^ rootZ * 19349663 ^ depth * 83492791;

    public static IEnumerable<(float X, float Z)> RingCandidates(int seed)
    {
        // The start angle is in degrees, from 0 to 359.9 in tenths. The 64 points then step 5.625
        // degrees around a circle of radius RingRadius.
        var start = Mix(seed) % 3600 / 10.0;
        for (var i = 0; i < RingPoints; i++)
        {
            var a = (start + i * 360.0 / RingPoints) * Math.PI / 180.0;
            yield return ((float)(Math.Cos(a) * RingRadius), (float)(Math.Sin(a) * RingRadius));
        }
    }

    public static string ZoneKey(int x, int y) => "cc_workshop_zone_" + x.ToString(CultureInfo.InvariantCulture) + "_" + y.ToString(CultureInfo.InvariantCulture);
    public static string RewardPrefab(WorkshopTheme theme, int seed) => theme.Rewards[(int)(Mix(seed) % theme.Rewards.Count)];

    private static uint Mix(int value)
    {
        unchecked
        {
            var m = ((uint)value ^ (uint)value >> 16) * 0x85ebca6bU;
            m = (m ^ m >> 13) * 0xc2b2ae35U;
            return m ^ m >> 16;
        }
    }
}
