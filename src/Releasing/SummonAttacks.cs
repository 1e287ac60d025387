using System.Collections.Generic;
using UnityEngine;

namespace CreaturesCatch.Releasing;

/// <summary>
/// Tamed creatures may not summon creatures with a weapon's attack. Whether one does is
/// read from what the attack spawns: SpawnAbility spawns, or projectiles that spawn
/// something when they hit, fixed or at random. Decided once per item and cached.
/// </summary>
internal static class SummonAttacks
{
    /// <summary>
    /// Keyed by the SharedData reference, which items of one kind share. It is never cleared, so
    /// each kind is analysed once.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> Cache = new();

    public static bool Summons(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        if (!Cache.TryGetValue(shared, out bool summons))
        {
            // Stops at the first source that summons. Hits, terrain hits, primary attack and
            // secondary attack are checked in that order.
            summons = Spawns(shared.m_spawnOnHit, 0)
                || Spawns(shared.m_spawnOnHitTerrain, 0)
                || Spawns(shared.m_attack, 0)
                || Spawns(shared.m_secondaryAttack, 0);
            Cache[shared] = summons;
        }
        return summons;
    }

    private static bool Spawns(Attack attack, int depth) =>
        attack is not null && (Spawns(attack.m_attackProjectile, depth)
            || Spawns(attack.m_spawnOnTrigger, depth)
            || Spawns(attack.m_spawnOnHit, depth));

    private static bool Spawns(GameObject prefab, int depth)
    {
        // Depth stops past the third level, so prefabs that spawn each other cannot recurse
        // without end.
        if (prefab == null || depth > 2)
        {
            return false;
        }
        // A spawned prefab may itself spawn more, a few levels deep.
        foreach (SpawnAbility ability in prefab.GetComponentsInChildren<SpawnAbility>(true))
        {
            // A null spawn list counts as empty.
            foreach (GameObject spawn in ability.m_spawnPrefab ?? System.Array.Empty<GameObject>())
            {
                if (spawn != null)
                {
                    // Spawning anything with a Character component counts as summoning, directly
                    // or further down the chain.
                    if (spawn.GetComponent<Character>() != null || Spawns(spawn, depth + 1))
                    {
                        return true;
                    }
                }
            }
        }
        foreach (var projectile in prefab.GetComponentsInChildren<Projectile>(true))
        {
            if (projectile.m_spawnOnHit != null && projectile.m_spawnOnHit.GetComponent<Character>() != null
                || Spawns(projectile.m_spawnOnHit, depth + 1))
            {
                return true;
            }
            foreach (GameObject nested in projectile.m_randomSpawnOnHit)
            {
                if (nested != null && nested.GetComponent<Character>() != null || Spawns(nested, depth + 1))
                {
                    return true;
                }
            }
        }
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanUseAttack))]
internal static class TamedNoSummoning
{
    /// <summary>
    /// Only turns an allowed attack into a refused one, and only for tamed characters. A false
    /// answer is kept.
    /// </summary>
    private static void Postfix(Character ___m_character, ItemDrop.ItemData item, ref bool __result)
    {
        if (!__result || item is null || ___m_character == null || !___m_character.IsTamed())
        {
            return;
        }
        // isTamed is passed as true because the early return has already ruled out untamed
        // characters.
        __result = SummonRules.CanUseAttack(__result, true, SummonAttacks.Summons(item));
    }
}

/// <summary>Pure summoning rule, testable without Unity.</summary>
public static class SummonRules
{
    public static bool CanUseAttack(bool vanilla, bool isTamed, bool summons) =>
        vanilla && !(isTamed && summons);
}
