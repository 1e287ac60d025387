/*
 * Binds the admin-only resting heal rate to the config file, with values limited to 0 through
 * 10000.
 */
using BepInEx.Configuration;

namespace CreaturesCatch.Ball;

/// <summary>How fast a ball heals in warmth, per in-game hour.</summary>
public static class RestConfig
{
    private const float DefaultHealthPerHour = 60f;

    private static ConfigEntry<float> healthPerHour;

    /// <summary>
    /// Before Bind runs, the default of 60 applies. A rate of 0 makes RestHealing.Heal return the
    /// contents unchanged.
    /// </summary>
    public static float HealthPerHour => healthPerHour?.Value ?? DefaultHealthPerHour;

    public static void Bind(ConfigFile config)
    {
        healthPerHour = config.Bind("Resting", "HealthPerHour", DefaultHealthPerHour,
            new ConfigDescription(
                "Health a creature regains per in-game hour while its ball lies in warmth under a roof.",
                new AcceptableValueRange<float>(0f, 10000f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}
