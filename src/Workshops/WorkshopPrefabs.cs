/*
 * Once vanilla prefabs are available, clones each theme's vanilla DungeonGenerator under a
 * prefixed name as a persistent level generator. It logs any reward or guardian creature that
 * can't be found. It also builds the stairs prefab from a shrunken runestone model carrying the
 * WorkshopStairs component. Runtime prefab lookups go through ZNetScene.
 */
using System;
using CreaturesCatch.Ball;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CreaturesCatch.Workshops;

/// <summary>The custom DungeonGenerators, one per level theme, and Sigrun's stairs.</summary>
public static class WorkshopPrefabs
{
    public const string StairsName = "CC_SigrunStairs";

    /// <summary>Name prefix of the generator clones.</summary>
    public const string GeneratorPrefix = "CC_DG_";

    /// <summary>
    /// For a theme whose GeneratorPrefix is "Cave" this gives "CC_DG_Cave", cloned from "DG_Cave";
    /// ThemeOfLevel below strips the first three characters, "CC_", back to "DG_Cave" before asking
    /// WorkshopRules for the theme.
    /// </summary>
    public static string GeneratorName(WorkshopTheme theme) => GeneratorPrefix + theme.GeneratorPrefix;

    /// <summary>The theme a generator was registered as, if ours.</summary>
    public static WorkshopTheme? ThemeOfLevel(string generatorName) =>
        generatorName.StartsWith(GeneratorPrefix, StringComparison.Ordinal)
            ? WorkshopRules.ThemeFor(generatorName[3..])
            : null;

    // The stairs reuse a runestone's model.
    private const string StairsSource = "Runestone_BlackForest";

    public static void Register()
    {
        // Cloning needs the vanilla prefabs loaded.
        PrefabManager.OnVanillaPrefabsAvailable += AddPrefabs;
    }

    /// <summary>
    /// Returns null until a ZNetScene exists.
    /// </summary>
    public static GameObject? Prefab(string name) =>
        ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(name);

    private static void AddPrefabs()
    {
        // Unsubscribes so the clones are made only once.
        PrefabManager.OnVanillaPrefabsAvailable -= AddPrefabs;
        foreach (var theme in WorkshopRules.Themes)
        {
            var clone = PrefabManager.Instance.CreateClonedPrefab(GeneratorName(theme), "DG_" + theme.GeneratorPrefix);
            if (clone == null || !clone.TryGetComponent<ZNetView>(out var view))
            {
                Jotunn.Logger.LogError($"Workshops: generator DG_{theme.GeneratorPrefix} not found");
                continue;
            }

            view.m_persistent = true; // levels stay built
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));

            foreach (var reward in theme.Rewards)
            {
                // Only logged; a missing creature doesn't stop the theme's generator from being
                // added.
                WarnIfMissing(reward);
            }

            WarnIfMissing(theme.Guardian);
        }

        AddStairs();
    }

    private static void AddStairs()
    {
        var clone = PrefabManager.Instance.CreateClonedPrefab(StairsName, StairsSource);
        if (clone == null)
        {
            Jotunn.Logger.LogError($"Workshops: {StairsSource} not found");
            return;
        }

        // Of the runestone only the model is kept.
        foreach (var component in clone.GetComponentsInChildren<Component>(includeInactive: true))
        {
            if (component is RuneStone or StaticPhysics or Rigidbody)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        // A ZNetView is added if the runestone had none, so the stairs are always networked and
        // persistent.
        if (!clone.TryGetComponent<ZNetView>(out var view))
        {
            view = clone.AddComponent<ZNetView>();
        }

        view.m_persistent = true;
        // Shrinks the model to 40% of the runestone's scale.
        clone.transform.localScale *= 0.4f;

        clone.AddComponent<WorkshopStairs>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
    }

    private static void WarnIfMissing(string prefab)
    {
        if (PrefabManager.Instance.GetPrefab(prefab) == null)
        {
            Jotunn.Logger.LogError($"Workshops: creature prefab {prefab} not found");
        }
    }
}
