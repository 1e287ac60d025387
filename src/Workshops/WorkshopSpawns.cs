/*
 * Harmony postfix on a creature spawner. When the spawner stands inside a registered workshop
 * level, it raises the spawned creature to at least that depth's level. With the depth's
 * extra-spawn chance, it also places a second copy 1.5 m away in a random direction.
 */
using HarmonyLib;
using UnityEngine;

namespace CreaturesCatch.Workshops;

[HarmonyPatch(typeof(CreatureSpawner), "Spawn")]
internal static class WorkshopSpawns
{
    static void Postfix(CreatureSpawner __instance, ZNetView? __result)
    {
        if (__result == null || SpawnSystem.m_nospawn || !LevelRegistry.TryGet(__instance.transform.position, out var depth, out _) || !__result.TryGetComponent(out Character character))
        {
            return;
        }
        var level = Mathf.Max(character.GetLevel(), WorkshopRules.Level(depth));
        if (level != character.GetLevel())
        {
            character.SetLevel(level);
        }
        // Random.value lies in 0..1, so a chance of 0 (depth 2 or less) never adds a copy.
        if (Random.value >= WorkshopRules.ExtraSpawnChance(depth))
        {
            return;
        }
        var offset = Quaternion.Euler(0, Random.Range(0f, 360), 0) * (Vector3.forward * 1.5f);
        if (Object.Instantiate(__instance.m_creaturePrefab, __result.transform.position + offset, __result.transform.rotation).TryGetComponent(out Character extra) && level > 1)
        {
            extra.SetLevel(level);
        }
    }
}
