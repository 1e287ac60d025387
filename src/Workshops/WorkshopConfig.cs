using BepInEx.Configuration;

namespace CreaturesCatch.Workshops;

/// <summary>Server-owned: the chance with which a new dungeon's entrance is one of Sigrun's workshops.</summary>
public static class WorkshopConfig
{
    /// <summary>
    /// Percent: 15 means 15 in 100 new dungeons.
    /// </summary>
    private const float DefaultChance = 15f;

    private static ConfigEntry<float>? chance;

    /// <summary>Percent, for every newly generated dungeon.</summary>
    public static float Chance => chance?.Value ?? DefaultChance;

    public static void Bind(ConfigFile config)
    {
        // Limited to 0–100. As an admin-only entry it is synchronized from the server.
        chance = config.Bind(
            "Workshops",
            nameof(Chance),
            DefaultChance,
            new ConfigDescription(
                "Percent chance that a newly generated dungeon is one of Sigrun's workshops, with levels below it.",
                new AcceptableValueRange<float>(0f, 100f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
