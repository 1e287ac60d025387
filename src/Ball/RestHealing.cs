using System;

namespace CreaturesCatch.Ball;

/// <summary>
/// Resting turns seconds spent in warmth into health, at a rate given per in-game hour,
/// so it works at any tick cadence.
/// </summary>
public static class RestHealing
{
    /// <summary>
    /// The ball's contents with its resting time applied: health earned per in-game
    /// hour - independent of the watcher's tick cadence and of day length - capped by
    /// the creature's maximum. Null maximum means unknown (never captured from a
    /// character); unresting balls return the same instance, so identity means no change.
    /// </summary>
    public static BallContents Heal(BallContents contents, double elapsedSeconds,
        float healthPerHour, float dayLengthSeconds)
    {
        // Each guard returns the same instance, which callers read as "nothing changed".
        if (elapsedSeconds <= 0
            || healthPerHour <= 0
            || dayLengthSeconds <= 0
            || contents.MaxHealth is not { } maxHealth
            || contents.Health >= maxHealth)
        {
            return contents;
        }

        // An in-game hour is a day's length over 24: with a 1800 s day an hour is 75 s, so 150 s
        // at 60 per hour gives 120 health.
        double gained = healthPerHour * elapsedSeconds / (dayLengthSeconds / 24.0);
        // Capped at the maximum: 90 of 100 plus 120 gained becomes 100.
        float health = (float)Math.Min(maxHealth, contents.Health + gained);
        return contents with { Health = health };
    }
}

/// <summary>
/// The resting time between two ticks. Only the owner of a ball that holds a creature and rests
/// banks the time since the last tick; the first tick, or a clock that went back, banks none. The
/// last tick always moves to now, so time out of warmth or on another peer is never banked.
/// </summary>
public static class RestClock
{
    public readonly record struct Tick(double? LastTick, double Elapsed);

    public static Tick Advance(double? lastTick, double now, bool owner, bool hasContents, bool resting) =>
        new(now, owner && hasContents && resting && lastTick is { } last && now > last ? now - last : 0);
}
