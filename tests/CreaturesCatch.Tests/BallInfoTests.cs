/*
 * Tests capture balls in a running scene. Balls go into the player's inventory and are then
 * dropped, either in the open at Open or under Shelter at Hut. Time then runs, and the tooltips,
 * hover text, icon, stored health, pending catch data and glow light are checked. RestAnHour moves
 * the network clock so that one rest tick covers an in-game hour.
 */
using System.Linq;
using CreaturesCatch.Ball;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class BallInfoTests : InGame
{
    private const string PendingKey = "creaturescatch.pending";
    private static readonly Vector3 Open = new(40f, 0f, 0f);
    private static readonly Vector3 Hut = new(0f, 0f, 40f);

    /// <summary>
    /// With EnvMan's 1800 s day this is 75 s.
    /// </summary>
    private static double Hour => EnvMan.instance.m_dayLengthSec / 24.0;

    /// <summary>A ball in the player's inventory holding a boar of the given health out of 10.</summary>
    private static ItemDrop.ItemData FullBall(float health, double? filledAt = null) =>
        GiveBall(new BallContents("Boar", 3, health, 10f, filledAt));

    private static ItemDrop Drop(ItemDrop.ItemData item, Vector3 at) =>
        ItemDrop.DropItem(item, 0, at, Quaternion.identity);

    /// <summary>A fire pit with a roof over it.</summary>
    private static void Shelter(Vector3 at)
    {
        Spawn<Piece>("fire_pit", at);
        Spawn<Piece>("wood_roof", at + Vector3.up * 2.5f);
    }

    private static float Health(ItemDrop ball) => BallData.Read(ball.m_itemData.m_customData).Health;

    /// <summary>The first rest tick starts the ball's clock; the next comes an in-game hour later.</summary>
    private static void RestAnHour()
    {
        Engine.Run(6f);
        // The jump is five seconds short of an hour because the next run adds those five, so the
        // following tick comes about an hour after the first one.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + Hour - 5.0);
        Engine.Run(5f);
    }

    [Fact]
    public void FullBallTellsWhatItHoldsInItsTooltipAndHover()
    {
        var empty = Give(CaptureBallItem.ItemName);
        var full = FullBall(3f, filledAt: ZNet.instance.GetTimeSeconds());

        // Level 3 shows as 2 stars, and 3 of 10 health shows as 30%. The ball's lines follow the
        // empty ball's tooltip after a blank line.
        Assert.Equal(empty.GetTooltip() + "\n\nContains: Boar\nStars: 2\nHealth: 30%\nReady in: 10 min", full.GetTooltip());
        Assert.EndsWith("\nNeeds warmth and a roof", Drop(full, Open).GetHoverText());
    }

    [Fact]
    public void IconAndHoverFollowWhatTheBallHoldsAndWhereItLies()
    {
        var empty = Give(CaptureBallItem.ItemName);
        var healed = FullBall(10f);
        Shelter(Hut);

        Assert.Same(empty.m_shared.m_icons[0], empty.GetIcon());
        Assert.Same(CaptureBallItem.FullIcon, healed.GetIcon());
        // A ball at full health lying in the open hovers just like an empty one.
        Assert.Equal(Drop(empty, Open).GetHoverText(), Drop(healed, Open).GetHoverText());
        Assert.EndsWith("\nResting", Drop(FullBall(3f), Hut).GetHoverText());
    }

    [Fact]
    public void BallRestingByAFireUnderARoofHealsPerInGameHourUpToMaxAndKeepsIt()
    {
        Set("Resting", "HealthPerHour", 4f);
        Shelter(Hut);
        var ball = Drop(FullBall(3f), Hut);

        RestAnHour();
        // 4 per hour takes health from 3 to 7. The two-decimal tolerance allows for the tick not
        // falling exactly on the hour.
        Assert.Equal(7.0, Health(ball), 2);

        RestAnHour();
        // 7 plus 4 would be 11, which is capped at the maximum of 10, and the value survives a
        // reload.
        Assert.Equal(10f, Health(Reload<ItemDrop>(ball)));
    }

    [Fact]
    public void BallHealsOnlyInShelterOnItsOwnerAndDropsAStaleCatchClaim()
    {
        Shelter(Hut);
        var outside = Drop(FullBall(3f), Open);
        var elsewhere = Drop(FullBall(3f), Hut);
        // Another session's id as owner means this session does not own the ball, so its rest
        // clock must bank nothing.
        elsewhere.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
        // A catch whose answer never came: no request of this session knows the id any more.
        var claimed = Give(CaptureBallItem.ItemName);
        claimed.m_customData[PendingKey] = "lost";
        var lying = Drop(claimed, Open + Vector3.right);

        RestAnHour();

        Assert.Equal(3f, Health(Reload<ItemDrop>(outside)));
        Assert.Equal(3f, Health(Reload<ItemDrop>(elsewhere)));
        // The stale claim is removed even from a ball lying in the open.
        Assert.DoesNotContain(PendingKey, Reload<ItemDrop>(lying).m_itemData.m_customData.Keys);
    }

    [Fact]
    public void EmptyBallGlowsSteadyAndAFullOnePulsesFasterAndBrighterWhileResting()
    {
        Shelter(Hut);
        var empty = Drop(Give(CaptureBallItem.ItemName), Open);
        var balls = new[] { empty, Drop(FullBall(3f), Open + Vector3.right), Drop(FullBall(3f), Hut) };
        var lights = balls.Select(b => b.GetComponentsInChildren<Light>().Single(l => l.name == "cc_glow")).ToArray();

        var full = new float[100];
        var resting = new float[100];
        for (var frame = 0; frame < 100; frame++)
        {
            Engine.Step();
            Assert.Equal(BallGlowRules.EmptyIntensity, lights[0].intensity);
            // Every frame must match the rule exactly, both for a full ball in the open and for
            // one resting.
            Assert.Equal(BallGlowRules.Intensity(Time.time, true, false), lights[1].intensity);
            Assert.Equal(BallGlowRules.Intensity(Time.time, true, true), lights[2].intensity);
            (full[frame], resting[frame]) = (lights[1].intensity, lights[2].intensity);
        }
        // Over 100 frames, the full ball never dims to the empty level and swings by more than
        // 0.5, and resting peaks higher.
        Assert.True(full.Min() > BallGlowRules.EmptyIntensity && full.Max() - full.Min() > 0.5f);
        Assert.True(resting.Max() > full.Max());
    }
}
