using UnityEngine;

namespace CreaturesCatch.Workshops;

/// <summary>Where a victim came from, for ball stats and rebuilt loot.</summary>
internal static class WorkshopLoot
{
    /// <summary>
    /// Inside a level, the theme's biome is used, not the world's biome under the raised position.
    /// </summary>
    public static string Biome(Vector3 position) =>
        LevelRegistry.TryGet(position, out _, out var theme)
            ? theme.Biome
            : WorldGenerator.instance.GetBiome(position).ToString();

    /// <summary>
    /// Positions outside any level count as depth 1.
    /// </summary>
    public static int Depth(Vector3 position) =>
        LevelRegistry.TryGet(position, out var depth, out _) ? depth : 1;
}
