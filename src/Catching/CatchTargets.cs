/*
 * Copies a game Character into a CatchTarget: its prefab name, flags, current and maximum health,
 * base health field and level.
 */
using UnityEngine;

namespace CreaturesCatch.Catching
{
    /// <summary>
    /// Reads a game character into the plain value the catch rules work with.
    /// </summary>
    internal static class CatchTargets
    {
        public static CatchTarget From(Character target)
        {
            // BaseMaxHealth comes from the m_health field and feeds Chance, while Check uses the
            // ratio of GetHealth to GetMaxHealth.
            return new CatchTarget(
                PrefabName: Utils.GetPrefabName(target.gameObject),
                IsPlayer: target.IsPlayer(),
                IsBoss: target.IsBoss(),
                IsTamed: target.IsTamed(),
                IsSummoned: IsSummoned(target),
                Health: target.GetHealth(),
                MaxHealth: target.GetMaxHealth(),
                BaseMaxHealth: target.m_health,
                Level: target.GetLevel());
        }

        private static bool IsSummoned(Character target)
        {
            // Without a Tameable a creature never counts as summoned; with one, a positive
            // unsummon distance marks it.
            Tameable tameable = target.GetComponent<Tameable>();

            return tameable != null && tameable.m_unsummonDistance > 0f;
        }
    }
}
