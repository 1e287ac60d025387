// Stand-in for the game's characters: level, health and max health kept in the ZDO, damage, death and
// drops, humanoids that throw, pick up, use and consume items, the local player with what they know, and
// the AI that regenerates, picks enemies and chooses attacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        MountainMonsters,
        PlainsMonsters,
        Boss,
    }

    private static readonly List<Character> s_characters = new();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public EffectList m_hitEffects = new();

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;

    public static List<Character> GetAllCharacters() => s_characters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
        if (m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth) <= 0f)
        {
            SetupMaxHealth();
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public virtual bool IsPlayer() => false;

    public bool IsBoss() => m_boss;

    public BaseAI GetBaseAI() => m_baseAI;

    public int GetLevel() => m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);

    public void SetLevel(int level)
    {
        m_nview.GetZDO().Set(ZDOVars.s_level, level);
        SetupMaxHealth();
    }

    /// <summary>Max health grows with the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupMaxHealth() => SetMaxHealth(m_health * GetLevel());

    public float GetMaxHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health * GetLevel());

    public void SetMaxHealth(float health)
    {
        m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    /// <summary>A creature whose health was never set is at full health.</summary>
    public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());

    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Math.Min(health, GetMaxHealth()));

    /// <summary>
    /// showText is ignored and no heal text is shown, unlike the game.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);

    public bool IsDead() => GetHealth() <= 0f;

    public bool IsTamed() => m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);

    /// <summary>
    /// A fixed point one meter above the origin stands for the center, where the game takes it from
    /// the character's collider.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // Only health changes here: no resistances, blocking or stagger are applied, and the
        // modifier is always Normal, unlike the game's Character.Damage.
        if (m_nview.IsOwner() && !IsDead())
        {
            ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
        }
    }

    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        // showDamageText and mod are ignored, so no damage text ever appears.
        var damage = hit.GetTotalDamage();
        if (this == Player.m_localPlayer)
        {
            damage *= Game.m_localDamgeTakenRate;
        }
        SetHealth(GetHealth() - damage);
        if (triggerEffects)
        {
            m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        }
        if (IsDead())
        {
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public virtual bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport) => false;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    protected Inventory m_inventory = new("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;

    public override void Awake()
    {
        base.Awake();
        foreach (var prefab in m_defaultItems)
        {
            if (m_inventory.AddItem(prefab, 1))
            {
                EquipItem(m_inventory.GetAllItems().Last());
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Any item of any type goes into the right hand and the call always reports success, whereas
    /// the game picks the slot by item type and can refuse.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>Consumables are consumed, anything else is equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        inventory ??= m_inventory;
        if (!inventory.ContainsItem(item))
        {
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
        }
        else
        {
            EquipItem(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) =>
        inventory.RemoveOneItem(item);

    /// <summary>Uses the equipped weapon: a throwing attack sends one of the item off in its projectile.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon();
        var attack = weapon?.m_shared.m_attack;
        if (attack?.m_attackProjectile == null)
        {
            return false;
        }
        var thrown = weapon.Clone();
        thrown.m_stack = 1;
        if (attack.m_consumeItem)
        {
            m_inventory.RemoveOneItem(weapon);
            if (!m_inventory.ContainsItem(weapon))
            {
                m_rightItem = null;
            }
        }
        var forward = target != null ? (target.GetCenterPoint() - GetCenterPoint()).normalized : transform.forward;
        var projectile = Instantiate(attack.m_attackProjectile, GetCenterPoint() + forward * 0.5f, Quaternion.LookRotation(forward));
        var hit = new HitData { m_damage = weapon.m_shared.m_damages };
        hit.SetAttacker(this);
        projectile.GetComponent<Projectile>().Setup(this, forward * attack.m_projectileVel, -1f, hit, thrown, null);
        return true;
    }

    /// <summary>Picks a dropped item up into the inventory.</summary>
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // autoequip is ignored, so a picked-up item is never equipped.
        var drop = go.GetComponent<ItemDrop>();
        if (drop == null || !drop.CanPickup(autoPickupDelay))
        {
            return false;
        }
        var item = drop.m_itemData.Clone();
        if (!m_inventory.AddItem(item))
        {
            return false;
        }
        ZNetScene.instance.Destroy(go);
        return true;
    }
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;

    private readonly HashSet<string> m_knownMaterial = new();
    private readonly HashSet<string> m_knownRecipes = new();
    private readonly Dictionary<string, string> m_knownTexts = new();
    private readonly HashSet<string> m_shownTutorials = new();
    private bool m_teleporting;
    private bool m_distantTeleport;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    public override bool IsPlayer() => true;

    /// <summary>
    /// The player's death does nothing in this stub: no tombstone, no respawn, and the object is
    /// not destroyed.
    /// </summary>
    protected override void OnDeath()
    {
    }

    private void OnInventoryChanged()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray())
        {
            AddKnownItem(item);
        }
        UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (m_knownMaterial.Add(item.m_shared.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newitem " + item.m_shared.m_name);
        }
    }

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);

    public void AddKnownText(string label, string text) => m_knownTexts[label] = text;

    public List<KeyValuePair<string, string>> GetKnownTexts() => m_knownTexts.ToList();

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
        {
            Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe " + recipe.m_item.m_itemData.m_shared.m_name);
        }
    }

    /// <summary>The game's discovery: a recipe whose materials are all known becomes known.</summary>
    private void UpdateKnownRecipesList()
    {
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && recipe.m_item != null && !IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name)
                && HaveRequirements(recipe, true, 0))
            {
                AddKnownRecipe(recipe);
            }
        }
    }

    /// <summary>
    /// With discover, whether every material is known; otherwise whether the inventory holds the
    /// resources and a station of enough level is in range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover)
        {
            return recipe.m_resources.All(r => r.m_resItem != null && IsKnownMaterial(r.m_resItem.m_itemData.m_shared.m_name));
        }
        var station = recipe.m_craftingStation == null ? null
            : CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position);
        return (recipe.m_craftingStation == null || station != null && station.GetLevel() >= recipe.m_minStationLevel)
            && recipe.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount * amount);
    }

    /// <summary>Crafts a known, enabled recipe at a station: the resources go, the item comes.</summary>
    public bool Craft(Recipe recipe)
    {
        if (!recipe.m_enabled || !IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) || !HaveRequirements(recipe, false, 1))
        {
            return false;
        }
        foreach (var resource in recipe.m_resources)
        {
            m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount);
        }
        return m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false) =>
        base.ConsumeItem(inventory, item, checkWorldLevel);

    public void ShowTutorial(string name, bool force = false)
    {
        if ((force || m_shownTutorials.Add(name)) && Tutorial.instance != null)
        {
            Tutorial.instance.ShowText(name, force);
        }
    }

    /// <summary>
    /// oneshot is ignored; only the emote name is written to the ZDO.
    /// </summary>
    public void StartEmote(string emote, bool oneshot = true) => m_nview.GetZDO().Set(ZDOVars.s_emote, emote);

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    /// <summary>
    /// The move happens after a fixed two seconds in Update, without waiting for the target area to
    /// load as the game does.
    /// </summary>
    public override bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting)
        {
            return false;
        }
        (m_teleporting, m_distantTeleport, m_teleportTimer, m_teleportTargetPos, m_teleportTargetRot) = (true, distantTeleport, 0f, pos, rot);
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    public bool ShowTeleportAnimation() => m_teleporting && m_distantTeleport;

    /// <summary>A teleport moves the player after two seconds of black screen.</summary>
    private void Update()
    {
        if (m_teleporting && (m_teleportTimer += Time.deltaTime) >= 2f)
        {
            transform.position = m_teleportTargetPos;
            transform.rotation = m_teleportTargetRot;
            m_teleporting = false;
        }
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 20f;
    public float m_viewRange = 12f;
    public float m_hearRange = 8f;

    protected Character m_character;
    protected ZNetView m_nview;
    private float m_regenTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview.IsOwner())
        {
            UpdateRegeneration(Time.deltaTime);
        }
    }

    /// <summary>A hurt creature heals a tenth of its max health every ten seconds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegeneration(float dt)
    {
        if ((m_regenTimer += dt) < 10f)
        {
            return;
        }
        m_regenTimer = 0f;
        if (m_character.GetHealth() < m_character.GetMaxHealth())
        {
            m_character.Heal(m_character.GetMaxHealth() * 0.1f);
        }
    }

    /// <summary>Tamed creatures side with players; otherwise different factions are enemies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        static Character.Faction Side(Character c) => c.IsPlayer() || c.IsTamed() ? Character.Faction.Players : c.m_faction;
        return a != b && Side(a) != Side(b);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanUseAttack(ItemDrop.ItemData item) => item?.m_shared.m_attack != null && !m_character.IsDead();

    public void SetPatrolPoint()
    {
        m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
        m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, transform.position);
    }
}

public sealed class MonsterAI : BaseAI
{
    public float m_alertRange = 15f;
    public float m_circleTargetInterval = 2f;

    public void SetDespawnInDay(bool despawn) => m_nview.GetZDO().Set(ZDOVars.s_despawnInDay, despawn);

    public bool DespawnInDay() => m_nview.GetZDO().GetBool(ZDOVars.s_despawnInDay);

    public void SetEventCreature(bool eventCreature) => m_nview.GetZDO().Set(ZDOVars.s_eventCreature, eventCreature);

    public bool IsEventCreature() => m_nview.GetZDO().GetBool(ZDOVars.s_eventCreature);

    public void MakeTame() => m_character.SetTamed(true);

    /// <summary>Equips the first weapon this creature may attack with.</summary>
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        // The first item with an attack wins; dt is ignored and no range, timing or target is
        // weighed, unlike the game's MonsterAI.
        foreach (var item in humanoid.GetInventory().GetAllItems())
        {
            if (CanUseAttack(item))
            {
                humanoid.EquipItem(item);
                return item;
            }
        }
        return null;
    }
}

public sealed class Tameable : MonoBehaviour
{
    public float m_unsummonDistance;

    /// <summary>No creature here wears a saddle, so none drops.</summary>
    public bool DropSaddle(Vector3 userPoint) => false;
}

public sealed class HitData
{
    /// <summary>
    /// Only Normal exists here, where the game has several modifiers such as resistant and weak.
    /// </summary>
    public enum DamageModifier
    {
        Normal,
    }

    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// Only four damage types exist here; the game's pierce, chop, pickaxe, frost, lightning
        /// and spirit are missing, so every total sums just these four.
        /// </summary>
        public float m_blunt, m_slash, m_fire, m_poison;

        public float GetTotalDamage() => m_blunt + m_slash + m_fire + m_poison;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_fire *= multiplier; m_poison *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    private Character m_attacker;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    public void SetAttacker(Character attacker) => m_attacker = attacker;

    public Character GetAttacker() => m_attacker;
}

public sealed class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public sealed class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new();
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() =>
        m_drops.Where(d => d.m_prefab != null && UnityEngine.Random.value <= d.m_chance)
            .Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1)))
            .ToList();

    public void OnDeath()
    {
        foreach (var (prefab, amount) in GenerateDropList())
        {
            for (var i = 0; i < amount; i++)
            {
                Instantiate(prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }
    }
}

[Serializable]
public sealed class EffectList
{
    public GameObject[] m_effectPrefabs = Array.Empty<GameObject>();

    /// <summary>
    /// baseParent, scale and variant are ignored: effects are neither parented nor scaled, and
    /// every listed prefab is spawned.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1) =>
        m_effectPrefabs.Where(p => p != null).Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot)).ToArray();
}

public sealed class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}
