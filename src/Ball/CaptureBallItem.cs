using CreaturesCatch.Catching;
using CreaturesCatch.Lore;
using CreaturesCatch.Releasing;
using CreaturesCatch.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CreaturesCatch.Ball;

/// <summary>
/// Registers the ball item and its projectile, swaps in the full-ball icon, and keeps the recipe in
/// step with the crafting config.
/// </summary>
public static class CaptureBallItem
{
    public const string ItemName = "CC_CaptureBall";
    public const string ProjectileName = "CC_CaptureBall_projectile";

    internal static readonly Color Tint = new Color(0.55f, 0.25f, 0.85f);

    public static Sprite FullIcon { get; private set; }

    /// <summary>The ball's recipe, kept so its availability can follow the crafting config.</summary>
    public static Recipe Recipe { get; private set; }

    public static void Register()
    {
        // Assets and config are available at plugin Awake; prefab cloning needs vanilla prefabs.
        PrefabManager.OnVanillaPrefabsAvailable += AddItem;
        // These can fire before AddItem has run; until then Recipe is null and ApplyRecipeEnabled
        // does nothing.
        ItemManager.OnItemsRegistered += ApplyRecipeEnabled;
        CraftingConfig.Changed += ApplyRecipeEnabled;
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
    private static class FullBallIcon
    {
        /// <summary>
        /// Only a ball with contents changes icon; if the full icon failed to load, full balls keep
        /// the empty one.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref Sprite __result)
        {
            if (FullIcon != null && IsBall(__instance)
                && BallData.Read(__instance.m_customData) != null)
            {
                __result = FullIcon;
            }
        }
    }

    public static bool IsBall(ItemDrop.ItemData item) =>
        item?.m_dropPrefab != null && item.m_dropPrefab.name == ItemName;

    private static void AddItem()
    {
        // Unsubscribing first means the item and projectile are created once, even if the event
        // fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= AddItem;

        var icon = LoadSprite("CreaturesCatch.ball_empty.png");
        FullIcon = LoadSprite("CreaturesCatch.ball_full.png");

        // Cloned from the ooze bomb, so the ball is thrown and flies like one.
        var item = new CustomItem(ItemName, "BombOoze", new ItemConfig
        {
            Icons = icon != null ? new[] { icon } : null,
            Name = "$item_cc_captureball",
            Description = "$item_cc_captureball_desc",
            CraftingStation = CraftingStations.GaldrTable,
            MinStationLevel = BallRecipe.MinStationLevel,
            Amount = 1,
            Requirements = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                BallRecipe.Requirements,
                r => new RequirementConfig(r.item, r.amount))),
        });
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Each ball carries its creature in its own custom data, so balls never stack.
        shared.m_maxStackSize = 1;
        // Damage, force and status effect are cleared so the thrown ball hurts nothing it hits.
        shared.m_damages = default;
        shared.m_attackForce = 0f;
        shared.m_attackStatusEffect = null;

        // The projectile is cloned rather than edited, so the vanilla ooze bomb keeps its own.
        var projectile = PrefabManager.Instance.CreateClonedPrefab(
            ProjectileName, shared.m_attack.m_attackProjectile);
        var flight = projectile.GetComponent<Projectile>();
        flight.m_damage = default;
        flight.m_aoe = 0f;
        flight.m_spawnOnHit = null;
        flight.m_randomSpawnOnHit?.Clear();
        flight.m_bounce = false;
        // The hit is decided by the capture ball's hit patch, so the projectile does no
        // vanilla spawning and hands the ball back: it is the player's item.
        flight.m_respawnItemOnHit = true;
        // The ball is respawned however a flight ends: timeout, terrain, a character or a
        // building.
        flight.m_spawnOnTtl = true;
        flight.m_spawnOnTerrain = true;
        flight.m_spawnOnCharacters = true;
        flight.m_spawnOnWearNTear = true;
        shared.m_attack.m_attackProjectile = projectile;

        var flightView = projectile.GetComponent<ZNetView>();
        if (flightView != null)
        {
            Jotunn.Logger.LogInfo($"Capture ball projectile: persistent {flightView.m_persistent}, "
                + $"type {flightView.m_type}, distant {flightView.m_distant}");
            // A thrown ball is short-lived, so it is kept out of the world save.
            flightView.m_persistent = false;
        }
        projectile.AddComponent<BallFlightLog>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, false));

        // The item and its projectile are separate clones, so each needs its own tinted materials.
        TintRenderers(item.ItemPrefab);
        TintRenderers(projectile);

        item.ItemPrefab.AddComponent<BallRest>();
        item.ItemPrefab.AddComponent<BallGlow>();
        ItemManager.Instance.AddItem(item);

        // Null when no recipe was built for the item; ApplyRecipeEnabled then skips it.
        Recipe = item.Recipe?.Recipe;
        ApplyRecipeEnabled();
    }

    private static void ApplyRecipeEnabled()
    {
        if (Recipe != null)
        {
            Recipe.m_enabled = CraftingConfig.RecipeEnabled;
        }
    }

    private static Sprite LoadSprite(string resource)
    {
        var texture = FragmentItems.LoadTexture(resource);
        // A missing resource gives a null sprite, and the item config then passes no icons at all.
        return texture != null
            ? Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                new Vector2(0.5f, 0.5f))
            : null;
    }

    /// <summary>
    /// Gives every renderer its own copies of its materials in the ball's violet, so the
    /// cloned prefabs never tint the originals they were copied from.
    /// </summary>
    private static void TintRenderers(GameObject prefab)
    {
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                {
                    materials[i] = new Material(materials[i]) { color = Tint };
                }
            }
            renderer.sharedMaterials = materials;
        }
    }
}
