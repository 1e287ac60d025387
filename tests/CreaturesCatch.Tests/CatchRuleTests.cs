/*
 * Tests the catch rules without a scene. They cover the following: which refusal applies and in
 * what order; the catch chance with its tolerance of bad settings and bounds; how a throw resolves
 * into caught, failed or broken; when a pending catch expires and what a reply leads to; and how a
 * reply survives or fails its dictionary round trip.
 */
using System.Collections.Generic;
using CreaturesCatch.Ball;
using CreaturesCatch.Catching;
using Xunit;
using static CreaturesCatch.Catching.CatchOutcome;
using static CreaturesCatch.Catching.CatchRefusal;
using static CreaturesCatch.Catching.CatchRules;

namespace CreaturesCatch.Tests;

public sealed class CatchRuleTests
{
    /// <summary>
    /// A level 1 Boar at 10 of 100 health whose base maximum is 100, and which is neither player,
    /// boss, summoned nor tamed.
    /// </summary>
    static readonly CatchTarget Weak = new("Boar", false, false, false, false, 10f, 100f, 100f, 1);
    static readonly BallContents Boar = new("Boar", 2, 12.5f, 40f, 1234.5, "Rex", "Ann");

    /// <summary>
    /// Positional settings: a 0.3 health threshold, base chance, factor per star, bounds, half
    /// point, 0.2 break chance and excluded prefabs.
    /// </summary>
    static CatchSettings Settings(float baseChance = 0.8f, float stars = 1.5f, float min = 0f, float max = 1f,
        float halfPoint = 100f, params string[] excluded) =>
        new(0.3f, baseChance, stars, min, max, halfPoint, 0.2f, excluded);

    [Fact]
    public void CheckFirstMatchingRefusal()
    {
        // The exclusion matches " boar" despite the spaces and different case.
        var s = Settings(excluded: " BOAR ");
        var all = Weak with { PrefabName = " boar", IsPlayer = true, IsBoss = true, IsSummoned = true, Health = 0f };
        // With every refusal true at once, they come out in order: player, boss, summoned,
        // excluded.
        Assert.Equal(CatchRefusal.Player, Check(all, s));
        all = all with { IsPlayer = false };
        Assert.Equal(Boss, Check(all, s));
        all = all with { IsBoss = false };
        Assert.Equal(Summoned, Check(all, s));
        Assert.Equal(Excluded, Check(all with { IsSummoned = false }, s));

        s = Settings();
        // Dead wins over tamed, and NaN health counts as dead.
        Assert.Equal(Dead, Check(Weak with { Health = 0f, IsTamed = true }, s));
        Assert.Equal(Dead, Check(Weak with { Health = float.NaN }, s));
        // A tamed target skips the health threshold.
        Assert.Equal(None, Check(Weak with { Health = 100f, IsTamed = true }, s));
        // The ratio must be strictly below the 0.3 threshold.
        Assert.Equal(None, Check(Weak with { Health = 29f }, s));
        Assert.Equal(TooHealthy, Check(Weak with { Health = 30f }, s));
        // A maximum of zero or NaN can give no ratio, so the target counts as too healthy.
        Assert.Equal(TooHealthy, Check(Weak with { MaxHealth = 0f }, s));
        Assert.Equal(TooHealthy, Check(Weak with { MaxHealth = float.NaN }, s));
    }

    [Fact]
    public void ChanceWithinTolerantBounds()
    {
        // Weak comes to 0.4 here; level 2 multiplies by the 1.5 per star to give 0.6.
        Assert.Equal(0.6f, Chance(Weak with { Level = 2 }, Settings()), 5);
        // Level 0 gives the same 0.4 as level 1.
        Assert.Equal(0.4f, Chance(Weak with { Level = 0 }, Settings(stars: 0.5f)), 5);
        // A negative base maximum gives the full base chance of 0.8.
        Assert.Equal(0.8f, Chance(Weak with { BaseMaxHealth = -50f }, Settings()), 5);
        // An unusable half point (negative, zero or NaN) halves the chance, as equal size does.
        Assert.Equal(0.4f, Chance(Weak, Settings(halfPoint: -100f)), 5);
        Assert.Equal(0.4f, Chance(Weak with { BaseMaxHealth = 1f }, Settings(halfPoint: 0f)), 5);
        Assert.Equal(0.4f, Chance(Weak with { BaseMaxHealth = 1f }, Settings(halfPoint: float.NaN)), 5);
        // Swapped bounds, also outside [0, 1].
        Assert.Equal(1f, Chance(Weak with { Level = 5 }, Settings(min: 2f, max: -1f)));
        // Bounds given the wrong way round are swapped and kept within 0 to 1, so a chance above 2
        // ends at 1 or 0.9.
        Assert.Equal(0.9f, Chance(Weak with { Level = 5 }, Settings(min: 0.9f, max: 0.05f)));
        Assert.Equal(0.05f, Chance(Weak, Settings(baseChance: 0.01f, min: 0.9f, max: 0.05f)));
        // A chance that is too small or NaN comes out at the lower bound.
        Assert.Equal(0.05f, Chance(Weak, Settings(baseChance: float.NaN, min: 0.05f, max: 0.9f)));
    }

    [Fact]
    public void ResolveBreaksOnlyOnAMiss()
    {
        var s = Settings();
        float chance = Chance(Weak, s);
        // A refusal has chance 0 and never breaks the ball.
        Assert.Equal(new CatchResult(Refused, TooHealthy, 0f, false), Resolve(Weak with { Health = 90f }, s, 0f, 0f));
        Assert.Equal(new CatchResult(Caught, None, 1f, false),
            Resolve(Weak with { Health = 90f, IsTamed = true }, s, 0.99f, 0f));
        Assert.Equal(new CatchResult(Caught, None, chance, false), Resolve(Weak, s, chance - 0.01f, 0f));
        // A roll equal to the chance misses, and a break roll below 0.2 shatters the ball.
        Assert.Equal(new CatchResult(Failed, None, chance, true), Resolve(Weak, s, chance, 0.19f));
        Assert.False(Resolve(Weak, s, chance, 0.2f).BallBroke);
    }

    [Fact]
    public void PendingCatchExpiry()
    {
        // A missing or NaN send time, a clock gone back, or 120 s passed (100 to 220) all count as
        // expired.
        Assert.True(PendingCatch.IsExpired(null, 100, 120));
        Assert.False(PendingCatch.IsExpired(100, 219.9, 120));
        Assert.True(PendingCatch.IsExpired(100, 220, 120));
        Assert.True(PendingCatch.IsExpired(100, 99, 120));
        Assert.True(PendingCatch.IsExpired(double.NaN, 100, 120));

        // The second argument picks applying the reply to the thrown ball or acting without one.
        Assert.Equal(ReplyAction.ApplyToBall, PendingCatch.ActionFor(Refused, true));
        Assert.Equal(ReplyAction.SpawnFilledBall, PendingCatch.ActionFor(Caught, false));
        Assert.Equal(ReplyAction.Ignore, PendingCatch.ActionFor(Failed, false));
    }

    static CatchReply RoundTrip(CatchReply reply) => CatchReply.FromData(new Dictionary<string, string>(reply.ToData()));

    [Fact]
    public void ReplyRoundTrips()
    {
        var caught = new CatchReply("r1", Caught, None, false, "Boar", Boar, true);
        Assert.Equal(caught, RoundTrip(caught));
        var failed = caught with { Outcome = Failed, BallBroke = true, Repacked = false };
        // A failed reply carries no contents after the round trip.
        Assert.Equal(failed with { Contents = null }, RoundTrip(failed));

        var bare = new Dictionary<string, string>
        {
            ["reply.id"] = "r1", ["reply.outcome"] = "Refused", ["reply.refusal"] = "Boss", ["reply.repacked"] = "true",
        };
        // Missing keys read as an empty prefab name and no contents, and repacked is read as false
        // on a refusal.
        Assert.Equal(new CatchReply("r1", Refused, Boss, false, "", null), CatchReply.FromData(bare));
    }

    [Theory]
    [InlineData("reply.id", "")]
    [InlineData("reply.outcome", "Bogus")]
    [InlineData("reply.outcome", "7")]
    [InlineData("reply.refusal", "42")]
    [InlineData("creaturescatch.prefab", " ")]
    public void ReplyIsRejected(string key, string value)
    {
        // Each bad value alone makes the whole reply unreadable, and so does a blank prefab in its
        // contents.
        var data = new Dictionary<string, string>(new CatchReply("r1", Caught, None, false, "Boar", Boar).ToData());
        data[key] = value;
        Assert.Null(CatchReply.FromData(data));
    }
}
