// Stand-in for Jotunn, the modding library: its plugin patches the game so that, when the game's prefabs
// load, the vanilla-prefabs event fires and custom prefabs and items land in ZNetScene, items and their
// recipes in ObjectDB, after which the items-registered event fires; cloned prefabs, custom items built
// from an ItemConfig, translations fed to the game's Localization, a logger and the config attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

/// <summary>Settings that the configuration manager reads from an entry's tags.</summary>
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.24.3")]
    public sealed class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake() => new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource("Jotunn");

        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        Minor,
    }

    public enum AdminOnlyStrictness
    {
        Always,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored and nothing is enforced. Jotunn keeps them and checks that
        /// clients and server run matching versions of the mod when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SynchronizationModeAttribute : Attribute
    {
        /// <summary>
        /// The strictness is ignored in this stub. Jotunn keeps it and applies it when it
        /// synchronizes admin-only settings.
        /// </summary>
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness)
        {
        }
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string GaldrTable = "piece_magetable";
    }

    public sealed class RequirementConfig(string item, int amount)
    {
        public string Item { get; set; } = item;
        public int Amount { get; set; } = amount;
    }

    public sealed class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = Array.Empty<RequirementConfig>();
        public Sprite[] Icons { get; set; }

        public Sprite Icon
        {
            get => Icons?.FirstOrDefault();
            set => Icons = value == null ? null : new[] { value };
        }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored in this stub. In Jotunn, passing true makes it replace the mock
        /// references in the prefab with the matching vanilla objects.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) => Prefab = prefab;

        public GameObject Prefab { get; }
    }

    /// <summary>A recipe whose station and requirements are named, and resolved when the items load.</summary>
    public sealed class CustomRecipe(Recipe recipe, string craftingStation, RequirementConfig[] requirements)
    {
        public Recipe Recipe { get; } = recipe;

        internal void Resolve(ObjectDB objectDB)
        {
            var station = Managers.PrefabManager.Instance.GetPrefab(craftingStation ?? "");
            Recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            Recipe.m_resources = requirements.Select(r => new Piece.Requirement
            {
                m_resItem = objectDB.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
            }).ToArray();
        }
    }

    /// <summary>An item cloned from a vanilla one, with the config's texts and icons and its recipe.</summary>
    public sealed class CustomItem
    {
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            shared.m_icons = itemConfig.Icons ?? shared.m_icons;
            if (itemConfig.CraftingStation != null || itemConfig.Requirements.Length > 0)
            {
                var recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + name;
                recipe.m_item = ItemDrop;
                recipe.m_amount = itemConfig.Amount;
                recipe.m_minStationLevel = itemConfig.MinStationLevel;
                Recipe = new CustomRecipe(recipe, itemConfig.CraftingStation, itemConfig.Requirements);
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    /// <summary>Translations by language; English underlies every language, as in the game.</summary>
    public sealed class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (!translations.TryGetValue(language, out var words))
            {
                translations[language] = words = new Dictionary<string, string>();
            }
            foreach (var (key, value) in tokenValue)
            {
                words[key] = value;
            }
            Apply(Localization.instance);
        }

        internal void Apply(Localization localization)
        {
            foreach (var language in new[] { "English", localization.GetSelectedLanguage() }.Distinct())
            {
                foreach (var (key, value) in translations.GetValueOrDefault(language) ?? new Dictionary<string, string>())
                {
                    localization.AddWord(key, value);
                }
            }
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        internal readonly List<CustomPrefab> Prefabs = new();

        public static PrefabManager Instance { get; } = new();

        public static event Action OnVanillaPrefabsAvailable;

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var source = Cache.GetPrefab<GameObject>(baseName);
            return source == null ? null : CreateClonedPrefab(name, source);
        }

        /// <summary>A copy that is a prefab itself: its scripts do not run.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = (GameObject)Engine.Instantiate(prefab, null, false, true);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab prefab)
        {
            // Null prefabs and prefabs whose name is already added are taken as they are. Jotunn
            // logs a warning and refuses such a prefab.
            Prefabs.Add(prefab);
            if (ZNetScene.instance != null)
            {
                Register(ZNetScene.instance, prefab.Prefab);
            }
        }

        public GameObject GetPrefab(string name) =>
            Prefabs.Select(p => p.Prefab).FirstOrDefault(p => p.name == name)
            ?? (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null)
            ?? Cache.GetPrefab<GameObject>(name);

        internal static void Register(ZNetScene scene, GameObject prefab)
        {
            if (!scene.m_prefabs.Contains(prefab))
            {
                scene.m_prefabs.Add(prefab);
            }
            scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }

        /// <summary>Every loaded asset by name.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o.name == name);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        private static class RegisterPrefabs
        {
            private static void Postfix(ZNetScene __instance)
            {
                OnVanillaPrefabsAvailable?.Invoke();
                foreach (var prefab in Instance.Prefabs.Select(p => p.Prefab).Concat(ItemManager.Instance.Items.Select(i => i.ItemPrefab)))
                {
                    Register(__instance, prefab);
                }
            }
        }
    }

    public sealed class ItemManager
    {
        internal readonly List<CustomItem> Items = new();

        public static ItemManager Instance { get; } = new();

        public static event Action OnItemsRegistered;

        public bool AddItem(CustomItem item)
        {
            // Every item is accepted, duplicates included, and the result is always true. Jotunn
            // returns false with a warning for an invalid item or one whose name is already
            // registered.
            Items.Add(item);
            return true;
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        private static class RegisterItems
        {
            private static void Postfix(ObjectDB __instance)
            {
                foreach (var item in Instance.Items.Where(i => !__instance.m_items.Contains(i.ItemPrefab)))
                {
                    __instance.m_items.Add(item.ItemPrefab);
                }
                __instance.UpdateRegisters();
                foreach (var recipe in Instance.Items.Select(i => i.Recipe).Where(r => r != null))
                {
                    recipe.Resolve(__instance);
                    if (!__instance.m_recipes.Contains(recipe.Recipe))
                    {
                        __instance.m_recipes.Add(recipe.Recipe);
                    }
                }
                OnItemsRegistered?.Invoke();
            }
        }
    }

    public sealed class LocalizationManager
    {
        private readonly CustomLocalization localization = new();

        public static LocalizationManager Instance { get; } = new();

        public CustomLocalization GetLocalization() => localization;

        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static class AddTranslations
        {
            private static void Postfix(Localization __instance) => Instance.localization.Apply(__instance);
        }
    }
}
