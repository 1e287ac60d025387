/*
 * Plays out capture ball throws through the InGame harness and checks each catch outcome. A sure
 * catch packs the creature's prefab, level, health and fill time into the dropped ball. A healthy
 * or foreign-owned target is refused, a failed roll may shatter the ball, tamed creatures are
 * packed, a ball waiting for its verdict is locked against pickup, and a malformed network reply
 * is ignored. Chances are forced through Set on the Catching section, so each outcome is certain.
 * DroppedContents reads the one grounded ball back through BallData.Read, which yields null for an
 * empty ball.
 */
using System.Linq;
using CreaturesCatch.Ball;
using CreaturesCatch.Catching;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class CatchTests : InGame
{
    /// <summary>
    /// Five units straight ahead of the origin, where each target creature is spawned.
    /// </summary>
    private static readonly Vector3 Ahead = new(0f, 0f, 5f);

    /// <summary>
    /// Spawns the creature ahead and cuts it to a tenth of its maximum health. That is below the
    /// 15% ceiling the refusal message quotes, so the creature is catchable.
    /// </summary>
    private static Character Weakened(string prefab)
    {
        var creature = Spawn<Character>(prefab, Ahead);
        creature.SetHealth(creature.GetMaxHealth() * 0.1f);
        return creature;
    }

    /// <summary>
    /// Single throws when zero or several balls lie on the ground, so each call assumes the
    /// previous throw left exactly one.
    /// </summary>
    private static BallContents DroppedContents() => BallData.Read(Balls().Single().m_itemData.m_customData);

    [Fact]
    public void WeakenedCreatureIsCaughtIntoTheBallThatDrops()
    {
        // With both ends of the chance range at 1, the roll cannot fail.
        Set("Catching", "MinChance", 1f);
        Set("Catching", "MaxChance", 1f);
        var boar = Weakened("Boar");
        boar.SetLevel(2);
        // A level 2 boar has 20 maximum health here, so health 2 is 10% and the packed tuple reads
        // (Boar, 2, 2, 20).
        boar.SetHealth(2f);

        Throw(Give(CaptureBallItem.ItemName), boar);

        Assert.Equal("Caught Boar", Messages.Last());
        Assert.True(boar == null);
        var contents = DroppedContents();
        Assert.Equal(("Boar", 2, 2f, 20f), (contents.PrefabName, contents.Level, contents.Health, contents.MaxHealth));
        // FilledAt holds the network time of the catch, and the test only requires it to be within
        // five seconds of now.
        Assert.InRange(ZNet.instance.GetTimeSeconds() - contents.FilledAt.Value, 0, 5);
        // The ball left the inventory when thrown and the filled one stays on the ground, so
        // nothing is carried.
        Assert.Empty(Player.GetInventory().GetAllItems());
    }

    [Fact]
    public void FlightIsLoggedAndABallThatHitsNothingLandsBesideItsThrower()
    {
        // Thrown with no target, so the flight times out instead of hitting something.
        Throw(Give(CaptureBallItem.ItemName));

        Assert.Contains(Logs, line => line.Contains("Capture ball thrown: empty, item set"));
        Assert.Contains(Logs, line => line.Contains("Capture ball flight ended: hit False"));
        Assert.Contains(Logs, line => line.Contains("Capture ball flight timed out"));
        // A ball that hits nothing comes to rest at (0, 0.5, 1), one unit in front of the thrower
        // standing at the origin.
        Assert.Equal(new Vector3(0f, 0.5f, 1f), Balls().Single().transform.position);

        // Rethrows the same grounded item at a freshly spawned boar to see the hit flag turn True.
        Throw(Balls().Single().m_itemData, Spawn<Character>("Boar", Ahead));
        Assert.Contains(Logs, line => line.Contains("Capture ball flight ended: hit True"));
    }

    [Fact]
    public void RefusalsLeaveTheBallEmpty()
    {
        // At full health the boar is above the 15% threshold.
        var healthy = Spawn<Character>("Boar", Ahead);
        Throw(Give(CaptureBallItem.ItemName), healthy);
        Assert.Equal("Boar is too strong to catch (weaken it below 15% health)", Messages.Last());
        Assert.Null(DroppedContents());
        // Removed so the next throw can only hit the second boar.
        ZNetScene.instance.Destroy(healthy.gameObject);

        var taken = Weakened("Boar");
        // Giving the ZDO to another session's id makes the creature belong to someone else.
        taken.GetComponent<ZNetView>().GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
        Throw(Give(CaptureBallItem.ItemName), taken);
        Assert.Equal("Someone else got there first", Messages.Last());
        // Both refusals leave their ball on the ground, empty.
        Assert.Equal(2, Balls().Count(ball => BallData.Read(ball.m_itemData.m_customData) == null));
    }

    [Fact]
    public void FailedRollFreesTheCreatureAndMayShatterTheBall()
    {
        Set("Catching", "MinChance", 0f);
        Set("Catching", "MaxChance", 0f);
        // Zero catch chance and a break chance of 1 make every throw fail and shatter.
        Set("Catching", "BreakChance", 1f);
        var boar = Weakened("Boar");
        Throw(Give(CaptureBallItem.ItemName), boar);
        Assert.Equal("Boar broke free and the ball shattered", Messages.Last());
        Assert.Empty(Balls());

        // With no break chance the failed ball survives empty, and the boar stays alive.
        Set("Catching", "BreakChance", 0f);
        Throw(Give(CaptureBallItem.ItemName), boar);
        Assert.Equal("Boar broke free", Messages.Last());
        Assert.Null(DroppedContents());
        Assert.True(boar != null);
    }

    [Fact]
    public void TamedCreatureIsPackedAtFullHealthWithItsName()
    {
        // Not weakened: the tamed path packs the creature whatever its health.
        var boar = Spawn<Character>("Boar", Ahead);
        boar.SetTamed(true);
        boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamedName, "Rex");
        boar.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamedNameAuthor, "Sigrun");

        Throw(Give(CaptureBallItem.ItemName), boar);

        Assert.Equal("Packed Rex", Messages.Last());
        // A level 1 boar has 10 maximum health, so packing it at full health stores 10.
        Assert.Equal(("Rex", "Sigrun", 10f), (DroppedContents().Name, DroppedContents().NameAuthor, DroppedContents().Health));
    }

    [Fact]
    public void BallAwaitingItsVerdictCannotBePickedUp()
    {
        var item = Give(CaptureBallItem.ItemName);
        Player.GetInventory().RemoveItem(item);
        // Any value under PendingCatch.Key marks the ball as waiting for its catch verdict.
        item.m_customData[PendingCatch.Key] = "request";
        var ball = ItemDrop.DropItem(item, 0, Ahead, Quaternion.identity);

        Assert.False(Player.Pickup(ball.gameObject));
        // Removing the key alone lifts the lock.
        ball.m_itemData.m_customData.Remove(PendingCatch.Key);
        Assert.True(Player.Pickup(ball.gameObject));
    }

    [Fact]
    public void MalformedCatchReplyIsIgnored()
    {
        // An int followed by a string, a reply shape the result handler must drop without showing
        // a message.
        var package = new ZPackage();
        package.Write(3);
        package.Write("reply.id");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, CatchNetwork.ResultRpc, package);

        Assert.Empty(Messages);
    }
}
