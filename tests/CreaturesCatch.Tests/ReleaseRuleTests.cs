/*
 * Tests the pure release and guardian rules. These cover how long a filled ball must wait, moving
 * a fill time back, and the order in which a release is refused. They also cover when a guardian
 * counts as an enemy, how its health and ranges scale, and which summoners keep their attack.
 */
using CreaturesCatch.Releasing;
using Xunit;
using static CreaturesCatch.Releasing.GuardianRules;
using static CreaturesCatch.Releasing.ReleaseRules;

namespace CreaturesCatch.Tests;

public sealed class ReleaseRuleTests
{
    [Theory]
    [InlineData(null, 400, 600, 0)]
    [InlineData(100d, 400, 600, 300)]
    [InlineData(100d, 800, 600, 0)]
    [InlineData(double.NaN, 400, 600, 600)]
    public void CooldownWaits(double? filledAt, double now, double cooldown, double remaining)
    {
        // The remaining wait is filledAt plus cooldown minus now, floored at 0: 100 + 600 - 400 is
        // 300, and at 800 nothing is left. No fill time means no wait, and NaN waits the full
        // cooldown.
        Assert.Equal(remaining, CooldownRemaining(filledAt, now, cooldown));
    }

    [Fact]
    public void ReanchorAndDecide()
    {
        // A fill time later than now is pulled back to now, from 5000 to 200; earlier times and
        // null stay as they are.
        Assert.Equal(200d, Reanchor(5000, 200));
        Assert.Equal(100d, Reanchor(100, 200));
        Assert.Null(Reanchor(null, 200));

        // Cooldown is reported first; the guardian limit applies only to guardians.
        Assert.Equal(new ReleaseDecision(ReleaseBlock.Cooldown, 300), Decide(100, 400, 600, true, 9, 3));
        // At 800 the cooldown is over, and 3 guardians against a limit of 3 blocks the release
        // while 2 passes. A limit of 0 blocks every guardian.
        Assert.Equal(new ReleaseDecision(ReleaseBlock.GuardianLimit, 0), Decide(100, 800, 600, true, 3, 3));
        Assert.Equal(ReleaseBlock.None, Decide(100, 800, 600, true, 2, 3).Block);
        // A non-guardian ignores the count of 9.
        Assert.Equal(ReleaseBlock.None, Decide(null, 800, 600, false, 9, 3).Block);
        Assert.Equal(ReleaseBlock.GuardianLimit, Decide(null, 800, 600, true, 0, 0).Block);
    }

    [Fact]
    public void GuardianNeverEnemyOfPlayer()
    {
        // vanilla, a guardian, a player, b guardian, b player
        Assert.False(IsEnemy(true, true, false, false, true));
        // A player on one side and a guardian on the other are not enemies, whichever side each is
        // on.
        Assert.False(IsEnemy(true, false, true, true, false));
        // A guardian against an ordinary creature keeps the enmity the game gives.
        Assert.True(IsEnemy(true, true, false, true, false));
        // When the game sees no enmity, being a guardian does not create any.
        Assert.False(IsEnemy(false, true, false, false, false));
    }

    [Fact]
    public void GuardianScaling()
    {
        // Health scales by the multiplier: 100 x 2 is 200.
        Assert.Equal(200f, MaxHealth(100f, 2f));
        // A zero, NaN or infinite multiplier falls back to 1.
        Assert.Equal(1f, Multiplier(0f));
        Assert.Equal(1f, Multiplier(float.NaN));
        Assert.Equal(1f, Multiplier(float.PositiveInfinity));

        Assert.Equal(200f, HealthAfterScaling(true, 100f, 200f));
        Assert.Equal(50f, HealthAfterScaling(false, 80f, 50f));

        // Health keeps its share of the old maximum. 30 of 60 is half, giving 100 of 200, while 90
        // of 60 would give 300 and is capped at 200. With no old maximum, or a zero one, health
        // stays at 30.
        Assert.Equal(100f, ReleaseHealth(30f, 60f, 200f));
        Assert.Equal(200f, ReleaseHealth(90f, 60f, 200f));
        Assert.Equal(30f, ReleaseHealth(30f, null, 200f));
        Assert.Equal(30f, ReleaseHealth(30f, 0f, 200f));

        // The guard range is at least 20 and the sense range at least 30; larger values are kept.
        Assert.Equal(20f, GuardRange(15f));
        Assert.Equal(25f, GuardRange(25f));
        Assert.Equal(30f, SenseRange(12f));
        Assert.Equal(40f, SenseRange(40f));
        // The roam range is capped at the second argument, and 0 falls back to that cap.
        Assert.Equal(10f, RoamRange(30f, 10f));
        Assert.Equal(5f, RoamRange(5f, 10f));
        Assert.Equal(10f, RoamRange(0f, 10f));
    }

    [Fact]
    public void OnlyTamedSummonersLoseTheirAttack()
    {
        Assert.False(SummonRules.CanUseAttack(true, true, true));
        Assert.True(SummonRules.CanUseAttack(true, false, true));
        Assert.True(SummonRules.CanUseAttack(true, true, false));
        Assert.False(SummonRules.CanUseAttack(false, false, false));
    }
}
