/*
 * Decides whether a creature may be caught and with what odds, using plain values only. Resolve
 * asks Check for a refusal first and treats tamed targets as a certain catch. Otherwise it
 * compares the caller's roll against Chance and, on a miss, compares a second roll against the
 * break chance. Both rolls are passed in, so fixed numbers always give the same result.
 */
using System;
using System.Linq;

namespace CreaturesCatch.Catching
{
    public enum CatchRefusal
    {
        None,
        Player,
        Boss,
        Summoned,
        Excluded,
        Dead,
        TooHealthy,
        Gone
    }

    public enum CatchOutcome
    {
        Refused,
        Caught,
        Failed
    }

    public readonly record struct CatchTarget(
        string PrefabName,
        bool IsPlayer,
        bool IsBoss,
        bool IsTamed,
        bool IsSummoned,
        float Health,
        float MaxHealth,
        float BaseMaxHealth,
        int Level);

    public readonly record struct CatchResult(
        CatchOutcome Outcome,
        CatchRefusal Refusal,
        float Chance,
        bool BallBroke);

    /// <summary>The catch decision, with no Unity dependency.</summary>
    public static class CatchRules
    {
        /// <summary>
        /// Refusals are tested in a fixed order and the first match wins, so a tamed boss is
        /// refused as Boss.
        /// </summary>
        public static CatchRefusal Check(CatchTarget target, CatchSettings settings)
        {
            if (target.IsPlayer)
                return CatchRefusal.Player;

            if (target.IsBoss)
                return CatchRefusal.Boss;

            if (target.IsSummoned)
                return CatchRefusal.Summoned;

            string name = target.PrefabName.Trim();

            // Names are trimmed and compared case-insensitively, so " wolf " in the list matches a
            // prefab named "Wolf".
            if (settings.ExcludedPrefabs.Any(excluded =>
                    string.Equals(excluded.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                return CatchRefusal.Excluded;

            // Written as a negation so that NaN health also counts as Dead.
            if (!(target.Health > 0f))
                return CatchRefusal.Dead;

            // Tamed targets skip the health threshold.
            if (target.IsTamed)
                return CatchRefusal.None;

            // A MaxHealth of 0 or NaN refuses as TooHealthy. Health 30 of 100 is 0.3, which passes
            // a threshold of 0.5.
            if (!(target.MaxHealth > 0f && target.Health / target.MaxHealth < settings.HealthThreshold))
                return CatchRefusal.TooHealthy;

            return CatchRefusal.None;
        }

        public static float Chance(CatchTarget target, CatchSettings settings)
        {
            // Swapped bounds are put back in order, and both are clamped to the range 0 to 1.
            float min = Clamp01(Math.Min(settings.MinChance, settings.MaxChance));
            float max = Clamp01(Math.Max(settings.MinChance, settings.MaxChance));

            float halfPoint = Math.Abs(settings.StrengthHalfPoint);

            // A zero or NaN half point becomes 1, which avoids dividing by zero.
            if (halfPoint == 0f || float.IsNaN(halfPoint))
                halfPoint = 1f;

            // Base health equal to the half point halves the chance. With a half point of 100 and
            // base health 300, the multiplier is 1/(1+3) = 0.25.
            float strengthMultiplier = 1f / (1f + Math.Max(0f, target.BaseMaxHealth) / halfPoint);

            // Level 1 has no stars. Level 3 gives two, which multiplies the chance by
            // StarMultiplier squared.
            int starsAbove = Math.Max(0, target.Level - 1);

            float chance =
                settings.BaseChance *
                strengthMultiplier *
                MathF.Pow(settings.StarMultiplier, starsAbove);

            // BaseChance 0.8 × 0.25 × 0.5² = 0.05, which is then held between min and max. A NaN
            // result falls back to min.
            return float.IsNaN(chance) ? min : Math.Clamp(chance, min, max);
        }

        public static CatchResult Resolve(CatchTarget target, CatchSettings settings, float roll, float breakRoll)
        {
            CatchRefusal refusal = Check(target, settings);

            if (refusal != CatchRefusal.None)
                return new CatchResult(CatchOutcome.Refused, refusal, 0f, false);

            // The ball hit something that is already tamed. No roll.
            if (target.IsTamed)
                return new CatchResult(CatchOutcome.Caught, CatchRefusal.None, 1f, false);

            float chance = Chance(target, settings);

            // The comparison is strict, so a roll exactly equal to the chance fails.
            if (roll < chance)
                return new CatchResult(CatchOutcome.Caught, CatchRefusal.None, chance, false);

            // The break roll is used only when the catch fails.
            return new CatchResult(CatchOutcome.Failed, CatchRefusal.None, chance, breakRoll < settings.BreakChance);
        }

        private static float Clamp01(float value)
        {
            return float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f);
        }
    }
}
