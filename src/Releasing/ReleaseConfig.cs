using System;
using BepInEx.Configuration;

namespace CreaturesCatch.Releasing;

/// <summary>
/// What happens when a creature leaves a ball: it waits out a cooldown after the ball
/// was filled, and a creature that stays as a guardian needs room nearby.
/// </summary>
public static class ReleaseConfig
{
    private const float DefaultCooldownMinutes = 10f;
    private const int DefaultGuardianLimit = 3;
    private const float DefaultGuardianRadius = 30f;

    private static ConfigEntry<float> cooldownMinutes;
    private static ConfigEntry<int> guardianLimit;
    private static ConfigEntry<float> guardianRadius;

    /// <summary>
    /// Minutes become seconds: the default 10 gives 600. A value of 0 means no wait in
    /// CooldownRemaining.
    /// </summary>
    public static double CooldownSeconds => (cooldownMinutes?.Value ?? DefaultCooldownMinutes) * 60.0;
    /// <summary>
    /// At 0, Decide's "nearby &gt;= limit" is always true, so no creature can be released as a
    /// guardian.
    /// </summary>
    public static int GuardianLimit => guardianLimit?.Value ?? DefaultGuardianLimit;
    public static float GuardianRadius => guardianRadius?.Value ?? DefaultGuardianRadius;

    public static void Bind(ConfigFile config)
    {
        cooldownMinutes = config.Bind("Releasing", "CooldownMinutes", DefaultCooldownMinutes,
            new ConfigDescription(
                "World-time minutes after a ball is filled before the creature agrees to leave it.",
                new AcceptableValueRange<float>(0f, 1440f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        guardianLimit = config.Bind("Releasing", "GuardianLimit", DefaultGuardianLimit,
            new ConfigDescription(
                "Most guardians (released non-tameable creatures) allowed within GuardianRadius of a release.",
                new AcceptableValueRange<int>(0, 100),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

        // Accepted range 1 to 200 meters. It is used as the CountNear radius against
        // GuardianLimit.
        guardianRadius = config.Bind("Releasing", "GuardianRadius", DefaultGuardianRadius,
            new ConfigDescription(
                "Radius in meters for GuardianLimit.",
                new AcceptableValueRange<float>(1f, 200f),
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}

public enum ReleaseBlock
{
    None,
    Cooldown,
    GuardianLimit,
}

/// <summary>
/// RemainingSeconds is above zero only with Cooldown, and 0 otherwise.
/// </summary>
public readonly record struct ReleaseDecision(ReleaseBlock Block, double RemainingSeconds);

public static class ReleaseRules
{
    /// <summary>
    /// Seconds until a filled ball agrees to let its creature go. A missing fill time or
    /// a zero or negative cooldown means no wait; a fill time ahead of the clock waits
    /// the whole cooldown.
    /// </summary>
    public static double CooldownRemaining(double? filledAt, double now, double cooldownSeconds)
    {
        if (filledAt is null || cooldownSeconds <= 0.0)
        {
            return 0.0;
        }

        double elapsed = now - filledAt.Value;
        // "!(elapsed >= 0)" also catches NaN, which then waits the whole cooldown. Example: filled
        // at 100, now 400, cooldown 600 gives 300 left.
        return !(elapsed >= 0.0) ? cooldownSeconds : Math.Max(0.0, cooldownSeconds - elapsed);
    }

    /// <summary>
    /// A fill time ahead of the clock is impossible in play: it is left over from a
    /// world time that reset. Restart the cooldown rather than waiting the old world
    /// clock out. A missing time stays.
    /// </summary>
    public static double? Reanchor(double? filledAt, double now)
    {
        // Example: filled at 5000 with the clock at 200 becomes 200, so the full cooldown starts
        // again from now.
        return filledAt.HasValue && filledAt.Value > now ? now : filledAt;
    }

    /// <summary>
    /// Whether a creature agrees to leave its ball: the ball refuses to let the creature
    /// go until the cooldown has passed, and a creature that would stay as a guardian
    /// must have room first.
    /// </summary>
    public static ReleaseDecision Decide(double? filledAt, double now, double cooldownSeconds,
        bool becomesGuardian, int guardiansNearby, int guardianLimit)
    {
        double remaining = CooldownRemaining(filledAt, now, cooldownSeconds);
        // Cooldown is checked first, so a ball still cooling reports Cooldown even when the
        // guardian limit is also reached.
        if (remaining > 0.0)
        {
            return new ReleaseDecision(ReleaseBlock.Cooldown, remaining);
        }
        // Creatures that will not stay as guardians skip the limit entirely.
        if (becomesGuardian && guardiansNearby >= guardianLimit)
        {
            return new ReleaseDecision(ReleaseBlock.GuardianLimit, 0.0);
        }
        return new ReleaseDecision(ReleaseBlock.None, 0.0);
    }
}
