/*
 * CatchClaim.Check merges three target conditions into one refusal: the claim gets None only when
 * the target is valid, not already caught and alive, and Gone otherwise. CatchConfig binds the
 * catching settings under one section, and Current turns them into a CatchSettings snapshot. Until
 * Bind has run, every entry is null, so Current returns CatchSettings.Default values and an empty
 * exclusion list.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using System.Linq;

namespace CreaturesCatch.Catching
{
    /// <summary>Decides whether a catch claim on a target may proceed.</summary>
    public static class CatchClaim
    {
        /// <summary>Refuses when the target is invalid, already taken, or dead; allows otherwise.</summary>
        public static CatchRefusal Check(bool targetValid, bool alreadyCaught, bool isDead) =>
            targetValid && !alreadyCaught && !isDead ? CatchRefusal.None : CatchRefusal.Gone;
    }

    /// <summary>Catching settings bound to the config file.</summary>
    public static class CatchConfig
    {
        const string Section = "Catching";

        /// <summary>
        /// These stay null until Bind assigns them, which is why Current reads each one through a
        /// null-conditional fallback.
        /// </summary>
        static ConfigEntry<float> healthThreshold;
        static ConfigEntry<float> baseChance;
        static ConfigEntry<float> starMultiplier;
        static ConfigEntry<float> minChance;
        static ConfigEntry<float> maxChance;
        static ConfigEntry<float> strengthHalfPoint;
        static ConfigEntry<float> breakChance;
        static ConfigEntry<string> excludedPrefabs;

        /// <summary>Snapshot of the bound settings with defaults for any unbound value.</summary>
        public static CatchSettings Current
        {
            // Each read builds a fresh snapshot and parses the exclusion list again, so a changed
            // config value shows up on the next read.
            get
            {
                CatchSettings defaults = CatchSettings.Default;
                // The exclusion text is split on commas, and empty or whitespace-only names are
                // dropped. For example, " Troll, ,Wolf" gives the names Troll and Wolf.
                return new CatchSettings(
                    healthThreshold?.Value ?? defaults.HealthThreshold,
                    baseChance?.Value ?? defaults.BaseChance,
                    starMultiplier?.Value ?? defaults.StarMultiplier,
                    minChance?.Value ?? defaults.MinChance,
                    maxChance?.Value ?? defaults.MaxChance,
                    strengthHalfPoint?.Value ?? defaults.StrengthHalfPoint,
                    breakChance?.Value ?? defaults.BreakChance,
                    (excludedPrefabs?.Value ?? string.Empty)
                        .Split(',', System.StringSplitOptions.RemoveEmptyEntries)
                        .Select(name => name.Trim())
                        .Where(name => name.Length > 0)
                        .ToArray());
            }
        }

        public static void Bind(ConfigFile config)
        {
            // Bound defaults come from the same CatchSettings.Default that Current falls back to,
            // so bound and unbound values start out equal.
            CatchSettings defaults = CatchSettings.Default;

            // AcceptableValueRange keeps each entry inside its range. The health threshold's floor
            // of 0.01 means the threshold can never be zero.
            healthThreshold = config.Bind(Section, "HealthThreshold", defaults.HealthThreshold,
                Describe("Creatures can be caught only below this fraction of their max health.", new AcceptableValueRange<float>(0.01f, 1f)));
            baseChance = config.Bind(Section, "BaseChance", defaults.BaseChance,
                Describe("Catch chance before strength and stars are applied.", new AcceptableValueRange<float>(0f, 1f)));
            starMultiplier = config.Bind(Section, "StarMultiplier", defaults.StarMultiplier,
                Describe("Each star multiplies the chance by this value.", new AcceptableValueRange<float>(0f, 1f)));
            minChance = config.Bind(Section, "MinChance", defaults.MinChance,
                Describe("Lowest possible catch chance.", new AcceptableValueRange<float>(0f, 1f)));
            maxChance = config.Bind(Section, "MaxChance", defaults.MaxChance,
                Describe("Highest possible catch chance.", new AcceptableValueRange<float>(0f, 1f)));
            strengthHalfPoint = config.Bind(Section, "StrengthHalfPoint", defaults.StrengthHalfPoint,
                Describe("Base max health at which strength halves the chance (troll 600 HP gives 0.4 at 400).", new AcceptableValueRange<float>(1f, 100000f)));
            breakChance = config.Bind(Section, "BreakChance", defaults.BreakChance,
                Describe("Chance that the ball shatters when a catch roll fails.", new AcceptableValueRange<float>(0f, 1f)));
            // This entry has no range, so any text is accepted, and its default is empty rather
            // than a CatchSettings default.
            excludedPrefabs = config.Bind(Section, "ExcludedPrefabs", string.Empty,
                Describe("Comma-separated creature prefab names that cannot be caught, for example: Troll, Wolf.", null));
        }

        /// <summary>
        /// Every entry is bound through this helper, so all of them carry the IsAdminOnly
        /// attribute.
        /// </summary>
        static ConfigDescription Describe(string text, AcceptableValueBase range) =>
            new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
