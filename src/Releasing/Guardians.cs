using UnityEngine;

namespace CreaturesCatch.Releasing;

/// <summary>
/// Caught non-tameable creatures are released as guardians: wild, no enemies of players,
/// kept near where they were freed. The marker lives on the ZDO, so it survives Valheim
/// re-instantiating the creature when its zone sleeps and wakes.
/// </summary>
public static class Guardians
{
    /// <summary>
    /// A stable hash, so every peer and every load reads and writes the same ZDO key.
    /// </summary>
    private static readonly int MarkerHash = StringExtensionMethods.GetStableHashCode("creaturescatch.guardian");

    public static void Mark(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        // Without a valid view nothing is marked and Setup is not run.
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(MarkerHash, true);
            Setup(character);
        }
    }

    /// <summary>Whether the creature's ZDO carries the guardian marker.</summary>
    public static bool HasMarker(Character character)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        return view != null && view.IsValid() && view.GetZDO().GetBool(MarkerHash);
    }

    public static bool IsGuardian(Character character) =>
        character != null && character.TryGetComponent<GuardianTag>(out _);

    /// <summary>
    /// Makes a released creature a guardian: it wanders near its release point and
    /// senses and guards over a wider range.
    /// </summary>
    public static void Setup(Character character)
    {
        // Mark and the Awake patch can both call Setup, so the tag is only added when absent.
        if (!character.TryGetComponent<GuardianTag>(out _))
        {
            character.gameObject.AddComponent<GuardianTag>();
        }

        BaseAI ai = character.GetBaseAI();
        if (ai == null)
        {
            return;
        }

        ai.m_randomMoveRange = GuardianRules.RoamRange(ai.m_randomMoveRange, GuardianConfig.RoamRadius);

        if (ai is MonsterAI monster)
        {
            monster.m_alertRange = GuardianRules.GuardRange(monster.m_alertRange);
            monster.m_viewRange = GuardianRules.SenseRange(monster.m_viewRange);
            monster.m_hearRange = GuardianRules.SenseRange(monster.m_hearRange);
            monster.m_circleTargetInterval = 0f;
        }

        // The owner sets the patrol point once, where the guardian stands.
        ZNetView view = character.GetComponent<ZNetView>();
        // The patrol flag stops a later wake from moving the point away from the first release
        // spot. Only the owner writes it.
        if (view != null && view.IsValid() && view.IsOwner() && !view.GetZDO().GetBool(ZDOVars.s_patrol))
        {
            ai.SetPatrolPoint();
        }
    }

    /// <summary>Guardians within the radius of a point, for the release limit.</summary>
    public static int CountNear(Vector3 point, float radius)
    {
        int count = 0;
        foreach (Character character in Character.GetAllCharacters())
        {
            // Dead guardians do not count. A guardian exactly at the radius does count.
            if (character != null && !character.IsDead() && IsGuardian(character)
                && Vector3.Distance(character.transform.position, point) <= radius)
            {
                count++;
            }
        }
        return count;
    }
}

/// <summary>Findable marker for guardian characters; Setup puts it back after zone wake.</summary>
public sealed class GuardianTag : MonoBehaviour
{
}
