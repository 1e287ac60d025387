/*
 * Throws filled balls in a live game and checks the release. A cooldown keeps the creature inside
 * the ball. A tameable creature comes out tame with its level, scaled health and name; any other
 * creature comes out as a guardian with scaled health, set ranges and patrol. A full set of nearby
 * guardians keeps the ball full. Guardians side with players, do not heal, deal multiplied damage
 * and keep their mark after a reload, while tamed creatures lose summoning attacks. Full backdates
 * FilledAt by filledAgo, an hour by default, so the cooldown has passed.
 */
using System.Linq;
using CreaturesCatch.Ball;
using CreaturesCatch.Releasing;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class ReleaseTests : InGame
{
    /// <summary>A ball holding the creature, filled the given seconds ago, in the player's hands.</summary>
    private static ItemDrop.ItemData Full(BallContents contents, double filledAgo = 3600) =>
        GiveBall(contents with { FilledAt = ZNet.instance.GetTimeSeconds() - filledAgo });

    /// <summary>
    /// Finds the released creature by name prefix, because spawned instances carry a suffix such as
    /// (Clone).
    /// </summary>
    private static T Released<T>(string prefab) =>
        Character.GetAllCharacters().Single(c => c.name.StartsWith(prefab)).GetComponent<T>();

    [Fact]
    public void TameableCreatureLeavesAfterTheCooldownTameAndNamed()
    {
        // Filled one second ago, so the cooldown has not passed and the ball stays full on the
        // ground.
        Throw(Full(new BallContents("Boar", 2, 5f, 10f, Name: "Rex", NameAuthor: "Sigrun"), filledAgo: 1));
        Assert.Equal("Boar refuses to leave the ball (ready in 10 min)", Messages.Last());
        Assert.NotNull(BallData.Read(Balls().Single().m_itemData.m_customData));

        // Moving network time 600 seconds ahead clears the cooldown the message reported.
        ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 600);
        var ball = Balls().Single();
        Assert.True(Player.Pickup(ball.gameObject));
        Throw(Player.GetInventory().GetAllItems().Single());

        var boar = Released<Character>("Boar");
        var zdo = boar.GetComponent<ZNetView>().GetZDO();
        // Released one unit ahead of the thrower, at a height of 1.
        Assert.Equal(new Vector3(0f, 1f, 1f), boar.transform.position);
        Assert.True(boar.IsTamed());
        // The stored 5 of 10 is half health, so the level 2 boar with a maximum of 20 comes out at
        // 10.
        Assert.Equal((2, 20f, 10f), (boar.GetLevel(), boar.GetMaxHealth(), boar.GetHealth()));
        Assert.Equal(("Rex", "Sigrun"), (zdo.GetString(ZDOVars.s_tamedName), zdo.GetString(ZDOVars.s_tamedNameAuthor)));
        // The ball left on the ground is empty after the release.
        Assert.Null(BallData.Read(Balls().Single().m_itemData.m_customData));
        Assert.False(Guardians.IsGuardian(boar));
    }

    [Fact]
    public void OtherCreatureBecomesAGuardian()
    {
        Set("Guardians", "HealthMultiplier", 2f);
        // The troll is not released as a tamed creature, so it becomes a guardian.
        Throw(Full(new BallContents("Troll", 1, 300f, 600f)));

        var troll = Released<MonsterAI>("Troll");
        var character = troll.GetComponent<Character>();
        Assert.True(Guardians.IsGuardian(character) && Guardians.HasMarker(character) && character.IsTamed());
        Assert.False(troll.DespawnInDay() || troll.IsEventCreature());
        // A roam range of 10, an alert range of 20, and view and hear ranges of 30 match the cap
        // and minimums in the guardian range rules.
        Assert.Equal((10f, 20f, 30f, 30f, 0f), (troll.m_randomMoveRange, troll.m_alertRange, troll.m_viewRange, troll.m_hearRange, troll.m_circleTargetInterval));
        // 600 x 2 gives a maximum of 1200, and the stored 300 of 600 is half, so health is 600.
        Assert.Equal((1200f, 600f), (character.GetMaxHealth(), character.GetHealth()));
        Assert.True(troll.GetComponent<ZNetView>().GetZDO().GetBool(ZDOVars.s_patrol));
    }

    [Fact]
    public void GuardianLimitKeepsTheBallFull()
    {
        // Three marked guardians nearby fill the limit of 3.
        for (var i = 0; i < 3; i++)
        {
            Guardians.Mark(Spawn<Character>("Troll", new Vector3(i * 5f, 0f, 20f)));
        }

        Throw(Full(new BallContents("Greydwarf", 1, 40f, 40f)));

        Assert.Equal("Too many guardians nearby (max 3)", Messages.Last());
        Assert.NotNull(BallData.Read(Balls().Single().m_itemData.m_customData));
        // A boar is not a guardian, so the limit does not stop it.
        Throw(Full(new BallContents("Boar", 1, 10f, 10f)));
        Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("Boar"));
    }

    [Fact]
    public void GuardiansSideWithPlayersHealNotAndHitByTheMultiplier()
    {
        Set("Guardians", "DamageMultiplier", 2f);
        var guardian = Spawn<Character>("Troll", new Vector3(0f, 0f, 20f));
        Guardians.Mark(guardian);
        var wild = Spawn<Character>("Ulv", new Vector3(5f, 0f, 20f));

        Assert.False(BaseAI.IsEnemy(guardian, Player) || BaseAI.IsEnemy(Player, guardian));
        Assert.True(BaseAI.IsEnemy(guardian, wild) && BaseAI.IsEnemy(wild, Player));

        guardian.SetHealth(100f);
        wild.SetHealth(10f);
        // After 11 seconds the wild creature has regenerated and the guardian has not.
        Engine.Run(11f);
        Assert.Equal(100f, guardian.GetHealth());
        Assert.True(wild.GetHealth() > 10f);

        var hit = new HitData();
        hit.m_damage.m_slash = 10f;
        hit.SetAttacker(guardian);
        wild.Damage(hit);
        // A DamageMultiplier of 2 doubles the guardian's 10 slash damage to 20.
        Assert.Equal(20f, hit.GetTotalDamage());

        // The mark survives reloading the creature from its ZDO.
        Assert.True(Guardians.IsGuardian(Reload<Character>(guardian)));
    }

    [Fact]
    public void TamedCreaturesCannotUseSummoningAttacks()
    {
        var skeleton = Spawn<Humanoid>("Skeleton", new Vector3(0f, 0f, 20f));
        var ai = skeleton.GetComponent<MonsterAI>();
        var club = skeleton.GetCurrentWeapon();
        skeleton.GetInventory().RemoveItem(club);
        skeleton.GetInventory().AddItem(ZNetScene.instance.GetPrefab("StaffSkeleton"), 1);
        var staff = skeleton.GetInventory().GetAllItems().Single();

        // While untamed, the skeleton picks its staff.
        Assert.Same(staff, ai.SelectBestAttack(skeleton, 0.1f));
        skeleton.SetTamed(true);
        // Once tamed it gets no attack from the selection, yet a plain club still counts as
        // usable.
        Assert.Null(ai.SelectBestAttack(skeleton, 0.1f));
        Assert.True(ai.CanUseAttack(club));
    }
}
