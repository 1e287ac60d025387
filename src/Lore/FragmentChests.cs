using System.Collections;
using System.IO;
using CreaturesCatch.Workshops;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CreaturesCatch.Lore
{
    /// <summary>
    /// Chest loot for journal fragments. The game may mark a chest with a ZDO flag when it
    /// first fills the chest. The first player to open a marked chest gets the next fragment
    /// they do not know yet. The flag is cleared only once a fragment has been added, so a
    /// full inventory leaves the chest marked for a later opening.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    static class FragmentChests
    {
        /// <summary>
        /// Seconds a client that does not own the chest waits for ownership; if ownership never
        /// arrives, nothing is inserted and the chest stays marked.
        /// </summary>
        const float OwnershipWait = 2f;
        /// <summary>
        /// Stable hash, so every peer derives the same ZDO key; ChestLoot sets it under this same
        /// value.
        /// </summary>
        public static readonly int FlagHash = "creaturescatch.fragment".GetStableHashCode();

        /// <summary>
        /// Runs before the game handles the open response; all four conditions are checked again in
        /// TryInsert, since ownership may change in between.
        /// </summary>
        static void Prefix(Container __instance, bool granted, ZNetView ___m_nview,
            Inventory ___m_inventory)
        {
            // Only a granted open by the local player on a valid, marked chest.
            if (!granted || Player.m_localPlayer == null || ___m_nview == null
                || !___m_nview.IsValid() || ___m_inventory == null
                || !___m_nview.GetZDO().GetBool(FlagHash)) return;

            // Insert now if this instance owns the chest, otherwise wait briefly for ownership.
            if (___m_nview.IsOwner()) TryInsert(__instance, ___m_nview, ___m_inventory);
            else __instance.StartCoroutine(InsertWhenOwner(__instance, ___m_nview, ___m_inventory));
        }

        static IEnumerator InsertWhenOwner(Container container, ZNetView view, Inventory inventory)
        {
            // Polls once per frame until the deadline, and stops early if the view is destroyed or
            // becomes invalid.
            float deadline = Time.time + OwnershipWait;
            while (Time.time < deadline && view != null && view.IsValid() && !view.IsOwner())
                yield return null;
            // Inserts only if ownership was actually gained; a timeout or an invalid view does
            // nothing.
            if (view != null && view.IsValid() && view.IsOwner()) TryInsert(container, view, inventory);
        }

        /// <summary>
        /// Adds the lowest fragment the player does not know, limited to the chest biome's
        /// maximum, and clears the chest's flag when it was added.
        /// </summary>
        static void TryInsert(Container container, ZNetView view, Inventory inventory)
        {
            Player player = Player.m_localPlayer;
            ZDO zdo = view.GetZDO();
            // The flag is re-read here because another opener may have cleared it during the
            // ownership wait.
            if (player == null || WorldGenerator.instance == null || !zdo.GetBool(FlagHash)) return;

            string biome = WorkshopLoot.Biome(container.transform.position);
            // Example: a Swamp chest has a maximum of 2. A player who knows fragment 1 gets
            // fragment 2; one who knows 1 and 2 gets nothing, and the chest stays marked.
            int? next = FragmentRules.Next(n => player.IsKnownMaterial(FragmentRules.TokenName(n)), biome);
            GameObject prefab = next.HasValue ? FragmentItems.Prefab(next.Value) : null;
            // AddItem fails on a full inventory, which leaves the flag set.
            if (prefab != null && inventory.AddItem(prefab, 1))
            {
                // Cleared only after a successful add, so a marked chest gives at most one
                // fragment.
                zdo.Set(FlagHash, false);
                Jotunn.Logger.LogInfo($"Chest loot: journal fragment {next} in {biome}");
            }
        }
    }

    /// <summary>
    /// Rules for journal fragments. <see cref="Next(System.Func{int, bool}, string)"/> and
    /// <see cref="UnlocksRecipe"/> take injected ownership lookups.
    /// </summary>
    public static class FragmentRules
    {
        /// <summary>
        /// Fragments are numbered 1 to Count; this bounds every fragment loop and the recipe check.
        /// </summary>
        public const int Count = 4;
        public const float MaxBurn = 5f;
        /// <summary>
        /// Biome keys are case-insensitive. A biome with no entry gives 0, so its chests never
        /// yield a fragment.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, int> MaxByBiome =
            new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["Meadows"] = 1, ["BlackForest"] = 1,
                ["Swamp"] = 2, ["Mountain"] = 2,
                ["Plains"] = 3,
                ["Mistlands"] = 4, ["AshLands"] = 4, ["DeepNorth"] = 4
            };

        /// <summary>Highest fragment a chest in this biome can hold; 0 for untracked biomes.</summary>
        public static int MaxFragment(string biome) =>
            MaxByBiome.TryGetValue(biome, out int max) ? max : 0;

        /// <summary>The next fragment number the player does not own, limited to the
        /// chest's biome maximum; null when none remains. <paramref name="owned"/> is an
        /// injected known-materials lookup (a player's <c>IsKnownMaterial</c> is exactly that).</summary>
        public static int? Next(System.Func<int, bool> owned, string biome)
        {
            // A maximum of 0 skips the loop and gives null. Lower numbers are always offered
            // first.
            for (int n = 1, max = MaxFragment(biome); n <= max; n++)
                if (!owned(n)) return n;
            return null;
        }

        /// <summary>True when all four fragments are known; <paramref name="read"/> is an
        /// injected known-texts lookup so this rule stays testable without a <c>Player</c>.</summary>
        public static bool UnlocksRecipe(System.Func<int, bool> read)
        {
            // Every fragment from 1 to Count must be read, in any order.
            for (int n = 1; n <= Count; n++)
                if (!read(n)) return false;
            return true;
        }

        /// <summary>Fragment 4 alone teaches the recipe's ingredients.</summary>
        public static bool TeachesIngredients(int n) => n == Count;

        /// <summary>Configured percentage chance per world chest, clamped to 0–1; 100 means
        /// every chest is marked. NaN uses 0.</summary>
        public static float ChestChance(float percent) =>
            float.IsNaN(percent) ? 0f : System.Math.Clamp(percent / 100f, 0f, 1f);

        /// <summary>Damage after reading a fragment: MaxBurn, limited to current health - 1,
        /// divided by the damage-taken rate so the effective loss stays within that limit.
        /// A rate that is not positive gives no damage.</summary>
        public static float BurnDamage(float health, float damageTakenRate = 1f) =>
            !(damageTakenRate > 0f) ? 0f : System.Math.Max(0f, System.Math.Min(MaxBurn, health - 1f)) / damageTakenRate;

        /// <summary>
        /// Prefab name used both for registration and for the ZNetScene lookup in Prefab.
        /// </summary>
        public static string ItemName(int n) => "CC_Fragment" + n;
        /// <summary>
        /// This is also the item's shared name, which TryGetNumber matches and IsKnownMaterial
        /// checks.
        /// </summary>
        public static string TokenName(int n) => "$item_cc_fragment" + n;
        public static string DescriptionToken(int n) => "$item_cc_fragment" + n + "_desc";
    }

    /// <summary>
    /// Registers the four fragment items: single consumable clones of leather scraps with
    /// their own name and description tokens, an embedded icon and an embedded texture.
    /// </summary>
    public static class FragmentItems
    {
        /// <summary>
        /// Deferred because the clones need the vanilla LeatherScraps prefab.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += AddItems;
        }

        /// <summary>
        /// Matches on the shared name token. A null item or a non-fragment gives false with n = 0.
        /// </summary>
        public static bool TryGetNumber(ItemDrop.ItemData item, out int n)
        {
            string name = item?.m_shared?.m_name;
            for (n = 1; n <= FragmentRules.Count; n++)
                if (name == FragmentRules.TokenName(n)) return true;
            n = 0;
            return false;
        }

        /// <summary>
        /// Null before ZNetScene exists, in which case TryInsert adds nothing.
        /// </summary>
        public static GameObject Prefab(int n) =>
            ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(FragmentRules.ItemName(n)) : null;

        static void AddItems()
        {
            // Unsubscribes first so the items are registered only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            Texture2D icon = LoadTexture("CreaturesCatch.fragment.png");
            Texture2D texture = LoadTexture("CreaturesCatch.fragment_texture.jpg");
            // Centre pivot. Without the embedded icon, the clone keeps the source icon.
            Sprite sprite = icon != null
                ? Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f))
                : null;

            for (int n = 1; n <= FragmentRules.Count; n++)
            {
                ItemConfig config = new ItemConfig
                {
                    Name = FragmentRules.TokenName(n),
                    Description = FragmentRules.DescriptionToken(n)
                };
                if (sprite != null) config.Icon = sprite;

                CustomItem item = new CustomItem(FragmentRules.ItemName(n), "LeatherScraps", config);
                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                // Consumable makes using the item go through Humanoid.UseItem, where FragmentKneel
                // intercepts it.
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // Stack size 1 keeps each fragment a separate item.
                shared.m_maxStackSize = 1;
                shared.m_weight = 0.1f;
                // With zero food values and no status effect, consuming a fragment has only the
                // effects added in FragmentReading.
                shared.m_food = 0f;
                shared.m_foodStamina = 0f;
                shared.m_foodEitr = 0f;
                shared.m_consumeStatusEffect = null;
                shared.m_teleportable = true;

                // Without the embedded texture, the clone keeps the source look.
                if (texture != null) Retexture(item.ItemPrefab, texture);
                ItemManager.Instance.AddItem(item);
            }
        }

        // Gives each mesh renderer cloned materials carrying the fragment texture, so the
        // source prefab's shared materials stay untouched.
        static void Retexture(GameObject prefab, Texture2D texture)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers are retextured; other renderers keep their
                // materials.
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null)
                    {
                        materials[i] = new Material(materials[i]) { mainTexture = texture };
                    }
                // sharedMaterials returns a copy of the array, so the edited array must be
                // assigned back.
                renderer.sharedMaterials = materials;
            }
        }

        internal static Texture2D LoadTexture(string resource)
        {
            // Looks up a manifest resource name, which includes the root namespace prefix.
            using (Stream stream = typeof(FragmentItems).Assembly.GetManifestResourceStream(resource))
            {
                if (stream == null) { Jotunn.Logger.LogWarning("Missing embedded resource " + resource); return null; }
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    // The 2x2 size is a placeholder, since LoadImage resizes the texture to the
                    // image. A decode failure gives null.
                    Texture2D texture = new Texture2D(2, 2);
                    return ImageConversion.LoadImage(texture, buffer.ToArray()) ? texture : null;
                }
            }
        }
    }

    /// <summary>
    /// Burn effects in the player's hand when a fragment is read: fire sounds, sparks and
    /// short-lived flames from the prefab cache, plus the player's hit effects.
    /// </summary>
    static class FragmentEffects
    {
        const string FlareSound = "sfx_FireAddFuel";
        const string SizzleSound = "sfx_oven_burnt";
        const string FlareSparks = "vfx_bonfire_AddFuel";
        const string HandFlames = "vfx_Burning";
        /// <summary>
        /// Hand flames are destroyed after this many seconds.
        /// </summary>
        const float HandFlamesSeconds = 1.5f;

        public static void Burn(Player player)
        {
            // The right hand when available, else the player's root.
            Transform hand = player.TryGetComponent(out VisEquipment equipment) && equipment.m_rightHand != null
                ? equipment.m_rightHand : player.transform;
            // Any effect missing from the prefab cache is logged and skipped; the others still
            // play.
            Spawn(FlareSound, hand.position, null);
            Spawn(SizzleSound, hand.position, null);
            Spawn(FlareSparks, hand.position, null);
            // Parented with world position kept, so the flames follow the hand.
            GameObject flames = Spawn(HandFlames, hand.position, hand);
            if (flames != null) Object.Destroy(flames, HandFlamesSeconds);
            player.m_hitEffects.Create(player.GetCenterPoint(), Quaternion.identity, player.transform);
        }

        static GameObject Spawn(string name, Vector3 position, Transform parent)
        {
            var prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (prefab == null) { Jotunn.Logger.LogWarning("Missing effect " + name); return null; }
            var instance = Object.Instantiate(prefab, position, Quaternion.identity);
            if (parent != null) instance.transform.SetParent(parent, true);
            return instance;
        }
    }

    /// <summary>
    /// Using a fragment as the local player consumes it and starts the kneel emote
    /// instead of the normal item use.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    static class FragmentKneel
    {
        /// <summary>
        /// Returning false skips the game's UseItem. Returning true leaves other characters and
        /// items unchanged.
        /// </summary>
        static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Applies only to the local player using a fragment.
            if (!(__instance is Player player) || player != Player.m_localPlayer
                || !FragmentItems.TryGetNumber(item, out _))
                return true;

            // A missing inventory falls back to the player's own.
            if (inventory == null) inventory = __instance.GetInventory();

            // The kneel emote starts only when the item is in this inventory and was consumed.
            // Even if not, the normal use is still skipped.
            if (inventory.ContainsItem(item) && __instance.ConsumeItem(inventory, item, true))
                player.StartEmote("kneel", true);
            return false;
        }
    }

    /// <summary>
    /// After the local player consumes a fragment: shows and records its text, teaches the
    /// ingredients or the ball recipe, then burns the player without killing them.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    static class FragmentReading
    {
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // A failed consume, another player, or a non-fragment item does nothing.
            if (!__result || __instance != Player.m_localPlayer || !FragmentItems.TryGetNumber(item, out int n)) return;

            string token = FragmentRules.TokenName(n);
            string textToken = $"$cc_fragment{n}_text";
            if (TextViewer.instance != null)
                TextViewer.instance.ShowText(TextViewer.Style.Rune, token, textToken, false);
            // Recorded under the fragment's token name, which the recipe check below looks up in
            // the known-text keys.
            __instance.AddKnownText(token, textToken);

            // Fragment 4 teaches the ingredients, then the recipe if all four are read,
            // wherever they were found.
            if (FragmentRules.TeachesIngredients(n)) LearnIngredients(__instance);
            // Built after AddKnownText, so the fragment just read counts toward the unlock.
            var read = new System.Collections.Generic.HashSet<string>(
                System.Linq.Enumerable.Select(__instance.GetKnownTexts(), known => known.Key));
            // Skipped when the ball recipe is not set up, or when the reflected AddKnownRecipe is
            // null.
            if (CreaturesCatch.Ball.CaptureBallItem.Recipe != null
                && FragmentRules.UnlocksRecipe(i => read.Contains(FragmentRules.TokenName(i))))
                AddKnownRecipe?.Invoke(__instance, CreaturesCatch.Ball.CaptureBallItem.Recipe);

            __instance.Message(MessageHud.MessageType.Center, "$cc_fragment_burned");
            FragmentEffects.Burn(__instance);
            // Example: with health 3 and rate 1, min(5, 2) = 2, leaving 1 health. With health 30
            // and rate 0.5, 5 / 0.5 = 10 is applied, for an effective loss of 5.
            float damage = FragmentRules.BurnDamage(__instance.GetHealth(), Game.m_localDamgeTakenRate);
            if (damage > 0f)
            {
                var hit = new HitData { m_point = __instance.GetCenterPoint() };
                hit.m_damage.m_fire = damage;
                __instance.ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
            }
        }

        /// <summary>Teaches every ball-recipe ingredient; only fragment 4 runs this.</summary>
        static void LearnIngredients(Player player)
        {
            // With no ObjectDB, no ingredients are learned.
            if (ObjectDB.instance == null) return;
            // Only the item names are used; the amounts are ignored.
            foreach (var (name, _) in CreaturesCatch.Ball.BallRecipe.Requirements)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab != null && prefab.TryGetComponent(out ItemDrop drop))
                    player.AddKnownItem(drop.m_itemData);
            }
        }

        /// <summary>
        /// Bound once, when the type initialises. Null when Player has no AddKnownRecipe(Recipe).
        /// </summary>
        static readonly System.Action<Player, Recipe> AddKnownRecipe = CreateAddKnownRecipe();

        static System.Action<Player, Recipe> CreateAddKnownRecipe()
        {
            // Looked up by name rather than called directly.
            var method = AccessTools.Method(typeof(Player), "AddKnownRecipe", new[] { typeof(Recipe) });
            return method != null ? AccessTools.MethodDelegate<System.Action<Player, Recipe>>(method) : null;
        }
    }

    /// <summary>
    /// Keeps the ball recipe from being discovered through the game's requirement checks;
    /// only the fragments unlock it.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
        new[] { typeof(Recipe), typeof(bool), typeof(int), typeof(int) })]
    static class NoBallRecipeDiscovery
    {
        static void Postfix(Recipe recipe, bool discover, ref bool __result)
        {
            // Only discovery checks are forced false, so the normal craftability checks still
            // pass. The null check keeps a null recipe from matching a ball recipe that is unset.
            if (discover && __result && recipe != null
                && recipe == CreaturesCatch.Ball.CaptureBallItem.Recipe)
                __result = false;
        }
    }
}
