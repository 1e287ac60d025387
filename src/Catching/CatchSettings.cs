/*
 * Holds the catching formula's tunables in one record, with Default supplying the standard values.
 */
using System;
using System.Collections.Generic;

namespace CreaturesCatch.Catching
{
    /// <summary>
    /// The catching formula's tunables.
    /// </summary>
    public sealed record CatchSettings(
        float HealthThreshold,
        float BaseChance,
        float StarMultiplier,
        float MinChance,
        float MaxChance,
        float StrengthHalfPoint,
        float BreakChance,
        IReadOnlyCollection<string> ExcludedPrefabs)
    {
        /// <summary>
        /// Chances are fractions of one, so 0.60 means 60%; ExcludedPrefabs starts empty, so no
        /// prefab is excluded.
        /// </summary>
        public static CatchSettings Default { get; } = new(
            HealthThreshold: 0.15f,
            BaseChance: 0.60f,
            StarMultiplier: 0.60f,
            MinChance: 0.05f,
            MaxChance: 0.90f,
            StrengthHalfPoint: 400f,
            BreakChance: 0.20f,
            ExcludedPrefabs: Array.Empty<string>());
    }
}
