using System;
using BepInEx.Configuration;

namespace CreaturesCatch.Ball;

/// <summary>
/// Whether the ball's recipe can be crafted. Changing it flips the game's own flag on the
/// live recipe.
/// </summary>
public static class CraftingConfig
{
    private static ConfigEntry<bool> recipeEnabled;

    /// <summary>Fires after any crafting change, so the ball can refresh its recipe.</summary>
    public static event Action Changed;

    /// <summary>
    /// Before Bind, or without it, the recipe counts as enabled.
    /// </summary>
    public static bool RecipeEnabled => recipeEnabled?.Value ?? true;

    public static void Bind(ConfigFile config)
    {
        // Admin-only: Jotunn syncs the value from the server and lets only admins change it.
        recipeEnabled = config.Bind("Crafting", "RecipeEnabled", true,
            new ConfigDescription(
                "Players can craft capture balls at the Galdr table after reading all four fragments of Sigrun's journal.",
                null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        // Every change, however late, is pushed onto the live recipe through Changed.
        recipeEnabled.SettingChanged += (_, _) => Changed?.Invoke();
    }
}
