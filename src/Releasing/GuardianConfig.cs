using System;
using BepInEx.Configuration;

namespace CreaturesCatch.Releasing;

/// <summary>
/// Caught creatures that stay in the wild after release are guardians. Their health
/// multiplier is applied when their maximum health is set up, their damage multiplier
/// on every hit, and their roam radius when a guardian is set up.
/// </summary>
public static class GuardianConfig
{
    /// <summary>
    /// A multiplier of 1 leaves a guardian's health and damage as the prefab has them.
    /// </summary>
    private const float DefaultMultiplier = 1f;
    private const float DefaultRoamRadius = 10f;

    private static ConfigEntry<float> healthMultiplier;
    private static ConfigEntry<float> damageMultiplier;
    private static ConfigEntry<float> roamRadius;

    /// <summary>
    /// Until Bind has run, the entries are null and these getters return the defaults.
    /// </summary>
    public static float HealthMultiplier => healthMultiplier?.Value ?? DefaultMultiplier;
    public static float DamageMultiplier => damageMultiplier?.Value ?? DefaultMultiplier;
    public static float RoamRadius => roamRadius?.Value ?? DefaultRoamRadius;

    public static void Bind(ConfigFile config)
    {
        // Accepted range 0.1 to 10. At 2, a creature with 100 maximum health becomes a 200 maximum
        // health guardian.
        healthMultiplier = config.Bind("Guardians", "HealthMultiplier", DefaultMultiplier,
            new ConfigDescription(
                "Max health multiplier for guardians (released non-tameable creatures).",
                new AcceptableValueRange<float>(0.1f, 10f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        damageMultiplier = config.Bind("Guardians", "DamageMultiplier", DefaultMultiplier,
            new ConfigDescription(
                "Damage multiplier for guardians.",
                new AcceptableValueRange<float>(0.1f, 10f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        // Accepted range 2 to 50 meters. RoamRange still keeps a smaller prefab wander range.
        roamRadius = config.Bind("Guardians", "RoamRadius", DefaultRoamRadius,
            new ConfigDescription(
                "Meters a guardian wanders around its release point when idle.",
                new AcceptableValueRange<float>(2f, 50f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}

/// <summary>
/// The guardian tag is a component and is lost when the creature is instantiated again. The ZDO
/// marker survives, so every new instance is set up anew here.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class GuardianAwake
{
    private static void Postfix(Character __instance)
    {
        if (Guardians.HasMarker(__instance))
        {
            Guardians.Setup(__instance);
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
internal static class GuardianMaxHealth
{
    /// <summary>
    /// __state carries the "was full" flag from this prefix to the postfix of the same call.
    /// </summary>
    private static void Prefix(Character __instance, out bool __state)
    {
        // A fresh creature spawns at full health, so SetupMaxHealth raises its health
        // with its max. Remember whether it was full, so the scaled maximum stays full.
        __state = __instance.GetHealth() >= __instance.GetMaxHealth();
    }

    private static void Postfix(Character __instance, bool __state)
    {
        // Reads the ZDO marker rather than the tag, so scaling applies whether or not Setup has
        // already added the tag.
        if (Guardians.HasMarker(__instance))
        {
            // The maximum is set before health, so HealthAfterScaling caps against the scaled
            // value. With multiplier 2 and a full 100, both become 200. With 0.5 and 80 of 100,
            // maximum and health both become 50.
            __instance.SetMaxHealth(GuardianRules.MaxHealth(__instance.GetMaxHealth(), GuardianConfig.HealthMultiplier));
            __instance.SetHealth(GuardianRules.HealthAfterScaling(
                __state, __instance.GetHealth(), __instance.GetMaxHealth()));
        }
    }
}

[HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration))]
internal static class GuardianNoRegeneration
{
    /// <summary>
    /// Returning false makes Harmony skip the game's UpdateRegeneration for this character.
    /// </summary>
    private static bool Prefix(Character ___m_character)
    {
        // No free healing for guardians.
        return !Guardians.IsGuardian(___m_character);
    }
}

[HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class GuardianNotEnemyOfPlayers
{
    /// <summary>
    /// The rule can only turn "enemy" into "not enemy", so a false answer, or a missing side, is
    /// returned untouched.
    /// </summary>
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Guardians and players are no enemies, whichever side asks.
        if (!__result || a == null || b == null)
        {
            return;
        }
        __result = GuardianRules.IsEnemy(
            __result, Guardians.IsGuardian(a), a.IsPlayer(), Guardians.IsGuardian(b), b.IsPlayer());
    }
}

[HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class GuardianDamage
{
    private static void Prefix(HitData hit)
    {
        // Runs before the target applies the hit, so the scaled damage is what lands. Only hits
        // whose attacker is a guardian are scaled.
        if (hit is not null && Guardians.IsGuardian(hit.GetAttacker()))
        {
            // Multiplier guards again, although the configured range already stays at or above
            // 0.1.
            hit.ApplyModifier(GuardianRules.Multiplier(GuardianConfig.DamageMultiplier));
        }
    }
}

/// <summary>
/// Pure guardian arithmetic, testable without Unity.
/// </summary>
public static class GuardianRules
{
    /// <summary>Least alert range of a guardian; the prefab's range is kept when larger.</summary>
    public const float MinGuardRange = 20f;
    /// <summary>Least view and hearing range of a guardian; the prefab's range is kept when larger.</summary>
    public const float MinSenseRange = 30f;

    /// <summary>
    /// A guardian and a player are never enemies, in either direction; otherwise the
    /// game's own answer stands.
    /// </summary>
    public static bool IsEnemy(bool vanilla, bool aIsGuardian, bool aIsPlayer, bool bIsGuardian, bool bIsPlayer)
    {
        // && binds tighter than ||. A guardian against another guardian, or against a non-player
        // creature, keeps the game's answer.
        if (aIsGuardian && bIsPlayer || bIsGuardian && aIsPlayer)
        {
            return false;
        }
        return vanilla;
    }

    /// <summary>
    /// A non-positive or non-finite multiplier falls back to 1.
    /// </summary>
    public static float Multiplier(float configured) =>
        configured > 0f && !float.IsInfinity(configured) ? configured : 1f;

    /// <summary>
    /// A guardian that was at full health stays full after scaling; otherwise its health
    /// is capped at the scaled maximum.
    /// </summary>
    public static float HealthAfterScaling(bool wasFull, float health, float scaledMaxHealth) =>
        wasFull ? scaledMaxHealth : Math.Min(health, scaledMaxHealth);

    /// <summary>The caught creature's maximum health scaled by the guardian multiplier.</summary>
    public static float MaxHealth(float freshMaxHealth, float configuredMultiplier) =>
        freshMaxHealth * Multiplier(configuredMultiplier);

    /// <summary>
    /// Example: a prefab alert range of 15 becomes 20, and 25 stays 25.
    /// </summary>
    public static float GuardRange(float prefabAlertRange) =>
        prefabAlertRange > MinGuardRange ? prefabAlertRange : MinGuardRange;

    /// <summary>
    /// Example: a prefab view range of 12 becomes 30, and 40 stays 40.
    /// </summary>
    public static float SenseRange(float prefabRange) =>
        prefabRange > MinSenseRange ? prefabRange : MinSenseRange;

    /// <summary>
    /// The guardian never wanders further than its prefab allows. Prefab 30 with radius 10 gives
    /// 10, prefab 5 gives 5, and prefab 0 gives 10.
    /// </summary>
    public static float RoamRange(float prefabRange, float roamRadius) =>
        prefabRange > 0f ? Math.Min(prefabRange, roamRadius) : roamRadius;

    /// <summary>
    /// Health carried over from the stored creature, scaled onto its fresh maximum:
    /// a creature captured full stays full as a guardian. Without a stored maximum the
    /// stored health is kept, capped at the fresh maximum.
    /// </summary>
    public static float ReleaseHealth(float storedHealth, float? storedMaxHealth, float maxHealth)
    {
        // "is > 0f" is false for null and for zero or less, which avoids dividing by them.
        // Example: stored 30 of 60 with a fresh maximum of 200 gives 100. Stored 90 of 60 gives
        // 300 and is then capped.
        float health = storedMaxHealth is > 0f ? storedHealth / storedMaxHealth.Value * maxHealth : storedHealth;
        return Math.Min(health, maxHealth);
    }
}
