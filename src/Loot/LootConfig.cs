using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using CreaturesCatch.Lore;
using HarmonyLib;
using UnityEngine;

namespace CreaturesCatch.Loot
{
    /// <summary>Loot settings bound to the config file.</summary>
    public static class LootConfig
    {
        /// <summary>
        /// These fallbacks apply while the entries are unbound.
        /// </summary>
        const float DefaultStarDropChancePerStar = 2f;
        const float DefaultBossDropChance = 90f;
        const float DefaultFragmentChestChance = 10f;

        static ConfigEntry<string> chestChances;
        static ConfigEntry<float> starDropChancePerStar;
        static ConfigEntry<float> bossDropChance;
        static ConfigEntry<float> fragmentChestChance;

        /// <summary>Chest chance by biome name; config warnings list unknown ones.</summary>
        public static IReadOnlyDictionary<string, float> ChestChances =>
            LootRules.ParseChestChances(chestChances?.Value ?? LootRules.DefaultChestChances);

        /// <summary>
        /// The properties give the defaults until Bind has run.
        /// </summary>
        public static float StarDropChancePerStar => starDropChancePerStar?.Value
            ?? DefaultStarDropChancePerStar;
        public static float BossDropChance => bossDropChance?.Value ?? DefaultBossDropChance;

        /// <summary>Percent chance per chest to hold a journal fragment;
        /// 100 makes every chest eligible.</summary>
        public static float FragmentChestChance => fragmentChestChance?.Value ?? DefaultFragmentChestChance;

        public static void Bind(ConfigFile config)
        {
            chestChances = config.Bind(
                "Loot",
                "ChestChances",
                LootRules.DefaultChestChances,
                new ConfigDescription(
                    "Percent chance per world loot chest to hold a capture ball, by biome " +
                    "(Biome:percent, comma-separated). Rolled once, when the game first fills the " +
                    "chest. Biomes: " + string.Join(", ", System.Enum.GetNames(typeof(Heightmap.Biome))) + ".",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Warns at bind time and again on every change. Unknown names still parse but never
            // match a biome.
            WarnUnknownBiomes();
            chestChances.SettingChanged += (_, _) => WarnUnknownBiomes();

            starDropChancePerStar = config.Bind(
                "Loot",
                "StarDropChancePerStar",
                DefaultStarDropChancePerStar,
                new ConfigDescription(
                    "Percent chance per star that a starred enemy drops a capture ball.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            bossDropChance = config.Bind(
                "Loot",
                "BossDropChance",
                DefaultBossDropChance,
                new ConfigDescription(
                    "Percent chance that a boss drops a capture ball.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

            fragmentChestChance = config.Bind(
                "Loot",
                "FragmentChestChance",
                DefaultFragmentChestChance,
                new ConfigDescription(
                    "Percent chance per world loot chest to hold a journal fragment for the first " +
                    "player who opens it. Rolled once, when the game first fills the chest.",
                    new AcceptableValueRange<float>(0f, 100f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        static void WarnUnknownBiomes()
        {
            foreach (string biome in LootRules.UnknownBiomes(ChestChances, System.Enum.GetNames(typeof(Heightmap.Biome))))
                Jotunn.Logger.LogWarning($"Loot.ChestChances: unknown biome '{biome}' is ignored.");
        }
    }

    /// <summary>
    /// World loot chests: after the game fills a chest from its default drop table, mark it
    /// for a journal fragment, add extra table rolls by depth, and roll this biome's
    /// configured chance for one capture ball.
    /// </summary>
    [HarmonyPatch(typeof(Container), "AddDefaultItems")]
    static class ChestLoot
    {
        // Optional cheat check from another mod, looked up by name; null when that mod is absent.
        static readonly System.Func<ZDO, bool> IsCheated = CreateIsCheated();

        /// <summary>
        /// Runs after the game fills a chest from its default table. Chests with an empty table, or
        /// no world generator, get nothing extra.
        /// </summary>
        static void Postfix(Container __instance, DropTable ___m_defaultItems, Inventory ___m_inventory, ZNetView ___m_nview)
        {
            if (___m_defaultItems == null || ___m_defaultItems.m_drops.Count == 0
                || WorldGenerator.instance == null || ___m_inventory == null) return;

            // Journal fragments: mark the chest for the first-to-open grant in FragmentChests.
            if (___m_nview != null && ___m_nview.IsValid()
                && Random.value < CreaturesCatch.Lore.FragmentRules.ChestChance(LootConfig.FragmentChestChance))
                ___m_nview.GetZDO().Set(CreaturesCatch.Lore.FragmentChests.FlagHash, true);

            string biome = Workshops.WorkshopLoot.Biome(__instance.transform.position);
            int depth = Workshops.WorkshopLoot.Depth(__instance.transform.position);

            // Extra table rolls by depth before the ball roll; added items carry the chest's
            // cheat flag.
            bool cheat = ___m_nview != null && ___m_nview.IsValid() && IsCheated != null
                && IsCheated(___m_nview.GetZDO()) && !PlayerProfile.s_bypassCheatChecks;
            // Each extra roll draws a fresh drop list from the same table. Items that do not fit
            // are dropped silently.
            for (int extra = 0; extra < Workshops.WorkshopRules.ExtraLootRolls(depth); extra++)
                foreach (var drop in ___m_defaultItems.GetDropListItems())
                {
                    // Added items copy the chest's cheat flag, unless cheat checks are bypassed.
                    drop.m_cheated = cheat;
                    ___m_inventory.AddItem(drop);
                }

            // The configured biome fraction is adjusted by depth, then rolled once. A biome
            // missing from the config starts at 0.
            if (Random.value >= Workshops.WorkshopRules.BallChestChance(LootRules.ChestChance(LootConfig.ChestChances, biome), depth)) return;

            var prefab = BallPrefab.Get();
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null) return;

            // Works on a clone of the item data, with the drop prefab and cheat flag set on it.
            var item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_cheated = cheat;
            if (___m_inventory.AddItem(item))
                Jotunn.Logger.LogInfo($"Chest loot: capture ball in {biome}");
        }

        // Looked up by name so the other mod stays an optional dependency.
        static System.Func<ZDO, bool> CreateIsCheated()
        {
            // When CheatUtils is absent, this returns null and cheat stays false for every chest.
            var type = AccessTools.TypeByName("CheatUtils");
            var method = type != null ? AccessTools.Method(type, "IsCheated", new[] { typeof(ZDO) }) : null;
            return method != null ? AccessTools.MethodDelegate<System.Func<ZDO, bool>>(method) : null;
        }
    }

    /// <summary>
    /// Star and boss drops: per-kill chance scaling with star level for starred enemies,
    /// and a configured flat chance for bosses. Tamed creatures and players never drop a ball.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    static class StarDrop
    {
        static void Postfix(Character ___m_character, List<KeyValuePair<GameObject, int>> __result)
        {
            if (___m_character == null || __result == null) return;
            // Tamed creatures and players never get a ball added.
            if (___m_character.IsTamed() || ___m_character.IsPlayer()) return;

            // Bosses use the flat chance; every other creature uses stars.
            float chance = ___m_character.IsBoss()
                ? LootRules.BossDropChance(LootConfig.BossDropChance)
                : LootRules.StarDropChance(___m_character.GetLevel(), LootConfig.StarDropChancePerStar);

            var prefab = BallPrefab.Get();
            // A missing ball prefab means no drop, whatever the roll.
            if (prefab != null && Random.value < chance)
                __result.Add(new KeyValuePair<GameObject, int>(prefab, 1));
        }
    }

    /// <summary>Prefab lookup shared by chest and creature drop lists.</summary>
    static class BallPrefab
    {
        public static GameObject Get()
        {
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CreaturesCatch.Ball.CaptureBallItem.ItemName) : null;
        }
    }

    /// <summary>
    /// Drop chances: per-kill chance scaling with star level for starred enemies, a
    /// configured flat chance for bosses, and biome-configured world loot chest chances.
    /// </summary>
    public static class LootRules
    {
        /// <summary>
        /// Format is Biome:percent, comma-separated, parsed by ParseChestChances.
        /// </summary>
        public const string DefaultChestChances =
            "Meadows:3,BlackForest:3,Swamp:5,Mountain:7,Plains:10,Mistlands:10,AshLands:10,DeepNorth:10,Ocean:5";

        /// <summary>
        /// Biome:percent pairs, comma-separated; whitespace trimmed, names case-insensitive,
        /// percents clamped to 0–100 (NaN is dropped). Malformed entries are skipped;
        /// <see cref="UnknownBiomes"/> lists names that match no biome.
        /// </summary>
        public static IReadOnlyDictionary<string, float> ParseChestChances(string text)
        {
            // Names are case-insensitive, and a later duplicate overwrites an earlier one.
            var chances = new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return chances;
            foreach (string entry in text.Split(','))
            {
                string[] pair = entry.Split(':');
                // Entries without exactly one colon are skipped.
                if (pair.Length != 2) continue;
                string biome = pair[0].Trim();
                if (biome.Length == 0) continue;
                // Invariant culture, so "2.5" parses in any locale. Example: "Swamp:150,Plains:x"
                // gives Swamp 100 and skips Plains.
                if (float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent)
                    && !float.IsNaN(percent))
                    chances[biome] = System.Math.Clamp(percent, 0, 100);
            }
            return chances;
        }

        /// <summary>Biome names in <paramref name="chances"/> not in <paramref name="validBiomes"/>
        /// (case-insensitive), for a configuration warning.</summary>
        public static IReadOnlyList<string> UnknownBiomes(
            IReadOnlyDictionary<string, float> chances, IEnumerable<string> validBiomes)
        {
            var valid = new HashSet<string>(validBiomes, System.StringComparer.OrdinalIgnoreCase);
            return chances.Keys.Where(biome => !valid.Contains(biome)).ToList();
        }

        /// <summary>Chest chance for a biome name; biomes absent from the dictionary never add a ball.</summary>
        public static float ChestChance(IReadOnlyDictionary<string, float> chances, string biome) =>
            chances.TryGetValue(biome, out float percent) ? percent / 100f : 0f;

        /// <summary>
        /// Example: 90 gives 0.9. Values over 100 give 1, and negative values give 0.
        /// </summary>
        public static float BossDropChance(float percent)
        {
            return Fraction(percent / 100f);
        }

        public static float StarDropChance(int level, float percentPerStar)
        {
            // Level 1 has no stars, and levels below 1 count as 0. Example: level 3 at 2 percent
            // gives 2 × 2 / 100 = 0.04.
            int stars = System.Math.Max(0, level - 1);
            return Fraction(stars * percentPerStar / 100f);
        }

        // Shared clamp and NaN guard for config-derived chances.
        static float Fraction(float value) =>
            float.IsNaN(value) ? 0f : System.Math.Clamp(value, 0f, 1f);
    }
}
