using System;
using System.Globalization;
using System.Reflection;
using CreaturesCatch.Catching;
using CreaturesCatch.Releasing;
using CreaturesCatch.Text;
using HarmonyLib;
using UnityEngine;

namespace CreaturesCatch.Ball;

/// <summary>
/// A capture ball that hits something settles: an empty ball asks to take a creature it
/// hits, a full ball releases its creature, and anything else gives the ball back to its
/// thrower as a plain item. Held and idle (spawned in the world, not fired) balls are
/// never touched.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
internal static class CaptureBallHit
{
    /// <summary>
    /// m_owner is read by reflection; if the field is missing, OwnerField is null and a timed-out
    /// ball drops where its flight ended.
    /// </summary>
    private static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Projectile), "m_owner");

    /// <summary>
    /// A prefix runs before SpawnOnHit respawns the ball, so the moved position and changed custom
    /// data are in place when the item drops.
    /// </summary>
    private static void Prefix(Projectile __instance, Collider collider)
    {
        try
        {
            Handle(__instance, collider);
        }
        catch (Exception ex)
        {
            // A failed hit must still let the ball drop - it is the player's item.
            Jotunn.Logger.LogError($"Capture ball hit failed, the ball drops unchanged: {ex}");
        }
    }

    private static void Handle(Projectile projectile, Collider collider)
    {
        // The item the projectile will respawn; changes to its custom data here travel into the
        // dropped ball.
        var item = projectile.m_spawnItem;
        if (!CaptureBallItem.IsBall(item))
        {
            return;
        }

        // Only the projectile's owner acts on the hit, or the ball would be duplicated.
        var zview = projectile.GetComponent<ZNetView>();
        if (zview == null || !zview.IsValid() || !zview.IsOwner())
        {
            Jotunn.Logger.LogWarning("Capture ball hit skipped: not the projectile owner "
                + $"({(zview != null && zview.IsValid() ? zview.GetZDO().GetOwner() : 0)}, "
                + $"me {ZDOMan.GetSessionID()})");
            return;
        }

        // A ball whose flight timed out without hitting anything lands next to its thrower.
        if (collider == null && projectile.m_ttl <= 0f)
        {
            // Falls through afterwards: an empty ball has no collider, so it only lands, but a
            // full ball releases its creature at the new spot beside the thrower.
            ReturnToThrower(projectile);
        }

        var contents = BallData.Read(item.m_customData);
        if (contents == null)
        {
            Catch(projectile, item, collider);
        }
        else
        {
            Release(item, contents, projectile.transform.position);
        }
    }

    private static void ReturnToThrower(Projectile projectile)
    {
        // A thrower that is gone or not a Character leaves the ball where the flight ended.
        var thrower = OwnerField?.GetValue(projectile) as Character;
        if (thrower == null)
        {
            return;
        }

        // One unit ahead of the thrower and half a unit up.
        var spot = thrower.transform.position + thrower.transform.forward + Vector3.up * 0.5f;
        Jotunn.Logger.LogWarning($"Capture ball flight timed out at {projectile.transform.position}; "
            + $"it lands next to the thrower at {spot}.");
        projectile.transform.position = spot;
    }

    private static void Catch(Projectile projectile, ItemDrop.ItemData item, Collider collider)
    {
        if (collider == null)
        {
            return; // out of range, out of time: the ball is the player's, not the world's
        }

        // Anything that is not a Character does no catching; the ball just drops.
        var hitObject = Projectile.FindHitObject(collider);
        var character = hitObject != null ? hitObject.GetComponent<Character>() : null;
        if (character != null)
        {
            // The catch itself is decided by the catch network.
            CatchNetwork.Request(projectile, character, item);
        }
    }

    /// <summary>
    /// Only tamable creatures get their name written back; guardians are spawned unnamed.
    /// </summary>
    private static void WriteName(Character character, BallContents contents)
    {
        var zview = character.GetComponent<ZNetView>();
        if (string.IsNullOrWhiteSpace(contents.Name) || zview == null || !zview.IsValid())
        {
            return;
        }

        // The tamed name and its author, where the game stores them.
        var zdo = zview.GetZDO();
        zdo.Set(ZDOVars.s_tamedName, contents.Name);
        if (!string.IsNullOrWhiteSpace(contents.NameAuthor))
        {
            zdo.Set(ZDOVars.s_tamedNameAuthor, contents.NameAuthor);
        }
    }

    private static string CreatureName(GameObject prefab)
    {
        var character = prefab.GetComponent<Character>();
        return character != null ? GameText.Name(character.m_name) : prefab.name;
    }

    private static void Release(ItemDrop.ItemData item, BallContents contents, Vector3 position)
    {
        // This assumes ZNetScene and ZNet exist, as they do wherever a projectile has hit.
        var prefab = ZNetScene.instance.GetPrefab(contents.PrefabName);
        if (prefab == null)
        {
            // Better the player keeps the trap than the creature is lost to a bad id.
            Jotunn.Logger.LogWarning($"Cannot release {contents.PrefabName}: prefab not found; the ball stays full.");
            return;
        }

        double now = ZNet.instance.GetTimeSeconds();
        // The cooldown is re-anchored to the current clock; a changed anchor is written back.
        var anchored = ReleaseRules.Reanchor(contents.FilledAt, now);
        if (anchored != contents.FilledAt)
        {
            BallData.Write(item.m_customData, contents with { FilledAt = anchored });
        }

        // Creatures that cannot be tamed are released as guardians, and only they count
        // against the guardian limit.
        bool becomesGuardian = prefab.GetComponent<Tameable>() == null;
        var decision = ReleaseRules.Decide(anchored, now, ReleaseConfig.CooldownSeconds,
            becomesGuardian,
            guardiansNearby: becomesGuardian ? Guardians.CountNear(position, ReleaseConfig.GuardianRadius) : 0,
            ReleaseConfig.GuardianLimit);
        if (decision.Block == ReleaseBlock.Cooldown)
        {
            // Rounded up, so 61 seconds left reads as 2 minutes.
            int minutes = (int)Math.Ceiling(decision.RemainingSeconds / 60.0);
            BallMessages.Show(GameText.Localize("cc_msg_refuses",
                CreatureName(prefab), minutes.ToString(CultureInfo.InvariantCulture)));
            // Returning here leaves the contents in place, so the ball drops still full.
            return;
        }

        if (decision.Block == ReleaseBlock.GuardianLimit)
        {
            BallMessages.Show(GameText.Localize("cc_msg_guardian_limit",
                ReleaseConfig.GuardianLimit.ToString(CultureInfo.InvariantCulture)));
            return;
        }

        // Spawned half a unit above the hit point.
        var spawned = UnityEngine.Object.Instantiate(prefab, position + Vector3.up * 0.5f, Quaternion.identity);
        var character = spawned.GetComponent<Character>();
        if (character != null)
        {
            if (becomesGuardian)
            {
                Guardians.Mark(character);
                // Level must be set before health, or a leveled-up maximum is clamped
                // below the creature's stored health.
                character.SetLevel(contents.Level);
                character.SetTamed(true);

                // Stay put: no despawning at day, and not flagged as an event creature.
                if (character.GetBaseAI() is MonsterAI monsterAI)
                {
                    monsterAI.SetDespawnInDay(false);
                    monsterAI.SetEventCreature(false);
                }
            }
            else
            {
                // A tamable creature is tamed the vanilla way.
                character.SetLevel(contents.Level);
                if (character.GetBaseAI() is MonsterAI tamed)
                {
                    // A MonsterAI is tamed through MakeTame; any other AI only gets the tamed
                    // flag.
                    tamed.MakeTame();
                }
                else
                {
                    character.SetTamed(true);
                }
                // The captured creature's own name is written back when it has one.
                WriteName(character, contents);
            }

            // Set after the level and taming, so GetMaxHealth returns the released creature's own
            // maximum.
            character.SetHealth(GuardianRules.ReleaseHealth(
                contents.Health, contents.MaxHealth, character.GetMaxHealth()));
        }

        // Cleared only once the creature has spawned; every earlier return drops the ball still
        // full.
        BallData.Clear(item.m_customData);
        Jotunn.Logger.LogInfo($"Released {contents}");
    }
}
