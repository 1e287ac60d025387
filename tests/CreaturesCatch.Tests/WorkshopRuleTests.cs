/*
 * Tests the pure workshop rules. These cover which dungeon prefab belongs to a theme and the
 * seeded chance that a location becomes a workshop. They also cover how depth scales levels,
 * spawns, loot rolls, altitude and ball chance, plus the ring of candidate points, zone keys,
 * rewards and the stairs decision table.
 */
using System;
using System.Linq;
using CreaturesCatch.Workshops;
using Xunit;
using static CreaturesCatch.Workshops.WorkshopRules;

namespace CreaturesCatch.Tests;

public sealed class WorkshopRuleTests
{
    [Fact]
    public void ThemeMatchesPrefabOrClone()
    {
        // A theme matches the exact prefab name or that name with (Clone) appended; a bare Cave
        // matches none.
        Assert.Equal("Mountain", ThemeFor("DG_Cave")?.Biome);
        Assert.Equal("Swamp", ThemeFor("DG_SunkenCrypt(Clone)")?.Biome);
        Assert.Null(ThemeFor("Cave"));
    }

    [Fact]
    public void WorkshopChance()
    {
        // Across 20,001 seeds, including int.MinValue, a chance of 0 or NaN never picks a workshop
        // and 100 always does.
        var seeds = Enumerable.Range(-10000, 20000).Append(int.MinValue).ToArray();
        Assert.DoesNotContain(seeds, seed => IsWorkshop(seed, 0f) || IsWorkshop(seed, float.NaN));
        Assert.All(seeds, seed => Assert.True(IsWorkshop(seed, 100f)));
        var few = seeds.Where(seed => IsWorkshop(seed, 2.5f)).ToArray();
        // 2.5% of 20,001 is about 500.
        Assert.InRange(few.Length, 300, 700);
        // Every seed picked at 2.5% is also picked at 10%, so raising the chance only adds
        // workshops.
        Assert.All(few, seed => Assert.True(IsWorkshop(seed, 10f)));
    }

    [Fact]
    public void DepthScaling()
    {
        // Depths 0, 2 and 5 give levels 1, 2 and 3.
        Assert.Equal(new[] { 1, 2, 3 }, new[] { 0, 2, 5 }.Select(Level));
        Assert.Equal(new[] { 0f, 0.25f, 0.75f, 1f }, new[] { 1, 3, 5, 9 }.Select(ExtraSpawnChance));
        Assert.Equal(new[] { 0, 4 }, new[] { 0, 5 }.Select(ExtraLootRolls));
        // Depths 1 and 2 share an altitude of 4000, while depth 5 sits at 3550; MaxDepth has no
        // stairs down.
        Assert.Equal(new[] { 4000f, 4000f, 3550f }, new[] { 1, 2, 5 }.Select(Altitude));
        Assert.True(HasStairsDown(4));
        Assert.False(HasStairsDown(MaxDepth));
        // Three times 0.1 is 0.3, three times 0.5 caps at 1, and NaN gives 0.
        Assert.Equal(0.3f, BallChestChance(0.1f, 3), 5);
        Assert.Equal(1f, BallChestChance(0.5f, 3));
        Assert.Equal(0f, BallChestChance(float.NaN, 3));
    }

    [Fact]
    public void RingIsEvenlySpaced()
    {
        var degrees = RingCandidates(42).Select(p =>
        {
            // Each candidate lies RingRadius from the centre.
            Assert.Equal(RingRadius, Math.Sqrt(p.X * p.X + p.Z * p.Z), 1);
            return (Math.Atan2(p.Z, p.X) * 180 / Math.PI + 360) % 360;
        }).ToArray();
        // 64 points, 360/64 = 5.625 degrees apart; the first angle is a whole number of tenths of
        // a degree.
        Assert.Equal(64, degrees.Length);
        Assert.All(degrees.Skip(1).Zip(degrees), d => Assert.Equal(5.625, (d.First - d.Second + 360) % 360, 3));
        Assert.Equal(Math.Round(degrees[0] * 10), degrees[0] * 10, 2);
    }

    [Fact]
    public void ZoneKeyAndReward()
    {
        // Under sv-SE the key still prints a plain minus sign and digits, so it does not follow
        // the current culture.
        TextRuleTests.InCulture("sv-SE", () => Assert.Equal("cc_workshop_zone_-3_12", ZoneKey(-3, 12)));
        var theme = Themes[0];
        var rewards = new[] { int.MinValue, -1, 0, 1, 2, 3, 4, 5 }.Select(seed => RewardPrefab(theme, seed));
        // Across these seeds, the rewards cover exactly the theme's reward list.
        Assert.Equal(theme.Rewards.OrderBy(r => r), rewards.Distinct().OrderBy(r => r));
    }

    [Theory]
    [InlineData(false, true, false, true, StairsAction.Teleport)]
    [InlineData(false, false, true, false, StairsAction.Refuse)]
    [InlineData(true, false, true, false, StairsAction.Create)]
    [InlineData(true, false, false, false, StairsAction.Wait)]
    public void StairsDecide(bool isDown, bool hasTarget, bool isOwner, bool creating, StairsAction expected)
    {
        // Going up with a target teleports, and going up without one is refused. Going down as
        // owner while no creation is under way creates the level, and going down without ownership
        // waits.
        Assert.Equal(expected, StairsRequests.Decide(isDown, hasTarget, isOwner, creating));
    }

    [Fact]
    public void LoreOnFirstUnreadDescent()
    {
        // Lore is shown only on a descent to depth 1 that has not been read before.
        Assert.True(StairsRequests.ShowsLore(true, 1, false));
        Assert.False(StairsRequests.ShowsLore(false, 1, false));
        Assert.False(StairsRequests.ShowsLore(true, 2, false));
        Assert.False(StairsRequests.ShowsLore(true, 1, true));
    }
}
