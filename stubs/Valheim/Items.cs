// Stand-in for the game's items: dropped items that save their data to the ZDO, item data with its shared
// definition, attacks and projectiles, inventories, drop tables, containers, recipes, pieces, crafting
// stations and the item database.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ItemDrop : MonoBehaviour
{
    [Serializable]
    public sealed class ItemData
    {
        public enum ItemType
        {
            Material,
            Consumable,
            OneHandedWeapon,
            TwoHandedWeapon,
        }

        [Serializable]
        public sealed class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = Array.Empty<Sprite>();
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public bool m_teleportable = true;
            public HitData.DamageTypes m_damages;
            public float m_attackForce;
            public StatusEffect m_attackStatusEffect;
            public Attack m_attack = new();
            public Attack m_secondaryAttack = new();
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_cheated;
        public SharedData m_shared = new();
        public Dictionary<string, string> m_customData = new();
        [NonSerialized]
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>Custom data on the wire: a count, then that many key and value strings.</summary>
        internal void WriteCustomData(ZPackage package)
        {
            package.Write(m_customData.Count);
            foreach (var (key, value) in m_customData)
            {
                package.Write(key);
                package.Write(value);
            }
        }

        internal void ReadCustomData(ZPackage package)
        {
            m_customData = new Dictionary<string, string>();
            for (var count = package.ReadInt(); count > 0; count--)
            {
                m_customData[package.ReadString()] = package.ReadString();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        /// <summary>
        /// The static overload this calls ignores qualityLevel, crafting, worldLevel and
        /// showDurability and returns only the description and weight, whereas the game's item
        /// tooltip also lists stats such as damage, durability and quality.
        /// </summary>
        public string GetTooltip(int stackOverride = -1) => GetTooltip(this, m_quality, false, 0f, stackOverride, true);

        /// <summary>The item's description and weight, localized.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showDurability) =>
            Localization.instance.Localize(item.m_shared.m_description + "\n\n$item_weight: ")
            + (item.m_shared.m_weight * (stackOverride >= 0 ? stackOverride : item.m_stack)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly List<ItemDrop> s_instances = new();

    public ItemData m_itemData = new();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        m_itemData.m_dropPrefab = ObjectDB.instance?.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetInt(ZDOVars.s_stack) > 0)
            {
                Load();
            }
            else
            {
                Save();
            }
        }
    }

    private void OnDestroy() => s_instances.Remove(this);

    /// <summary>Writes the item's stack, quality, variant and custom data to the ZDO.</summary>
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        var package = new ZPackage();
        m_itemData.WriteCustomData(package);
        zdo.Set(ZDOVars.s_dataCount, package.GetArray());
    }

    private void Load()
    {
        var zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, 1);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant);
        var saved = zdo.GetByteArray(ZDOVars.s_dataCount);
        if (saved != null)
        {
            m_itemData.ReadCustomData(new ZPackage(saved));
        }
    }

    /// <summary>
    /// autoPickupDelay is ignored here, so a freshly dropped item can be picked up at once; the
    /// game's CanPickup uses this flag to refuse auto pickup for a short time after the item is
    /// spawned.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup(bool autoPickupDelay = true) => m_nview == null || m_nview.IsValid();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "")
            + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");

    /// <summary>Drops an item into the world as its own prefab; amount 0 keeps its stack.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }
}

[Serializable]
public sealed class Attack
{
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnTrigger;
    public GameObject m_spawnOnHit;
    public float m_projectileVel = 20f;
    public bool m_consumeItem;
}

/// <summary>
/// Empty here: the game's status effects carry durations, icons and stat changes, and none of these
/// exist or are applied in this stub.
/// </summary>
public class StatusEffect : ScriptableObject
{
}

/// <summary>Spawns its prefabs where it appears, as a summoning attack does.</summary>
public sealed class SpawnAbility : MonoBehaviour
{
    public GameObject[] m_spawnPrefab = Array.Empty<GameObject>();

    private void Start()
    {
        foreach (var prefab in m_spawnPrefab)
        {
            Instantiate(prefab, transform.position, transform.rotation);
        }
    }
}

/// <summary>
/// Flies in a straight line each FixedUpdate and hits the first character collider within a metre of
/// its path; else its ttl runs out. Either way SpawnOnHit drops the item it carries.
/// </summary>
public sealed class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public GameObject m_spawnOnHit;
    public List<GameObject> m_randomSpawnOnHit = new();
    public bool m_bounce = true;
    public bool m_respawnItemOnHit;
    public bool m_spawnOnTtl;
    public bool m_spawnOnTerrain;
    public bool m_spawnOnCharacters;
    public bool m_spawnOnWearNTear;
    public ItemDrop.ItemData m_spawnItem;
    public float m_ttl = 4f;

    private Character m_owner;
    private bool m_didHit;
    private Vector3 m_vel;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>
    /// hitNoise, hitData and ammo are ignored here, so a hit deals only the prefab's m_damage; in
    /// the game the attack's damage and attacker arrive through hitData.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        if (m_respawnItemOnHit)
        {
            m_spawnItem = item;
        }
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_didHit || m_ttl <= 0f)
        {
            return;
        }
        var from = transform.position;
        var to = from + m_vel * Time.fixedDeltaTime;
        foreach (var character in Character.GetAllCharacters().ToArray())
        {
            var collider = character.GetComponentInChildren<Collider>();
            if (character != m_owner && collider != null && DistanceToSegment(character.GetCenterPoint(), from, to) <= 1f)
            {
                transform.position = character.GetCenterPoint();
                OnHit(collider, transform.position, false);
                return;
            }
        }
        transform.position = to;
        if ((m_ttl -= Time.fixedDeltaTime) <= 0f)
        {
            if (m_spawnOnTtl)
            {
                SpawnOnHit(null, null);
            }
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    private static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        var t = ab.sqrMagnitude > 0f ? Math.Clamp(Vector3.Dot(point - a, ab) / ab.sqrMagnitude, 0f, 1f) : 0f;
        return Vector3.Distance(point, a + ab * t);
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water)
    {
        m_didHit = true;
        var hitObject = FindHitObject(collider);
        var character = hitObject != null ? hitObject.GetComponent<Character>() : null;
        if (character != null && m_damage.GetTotalDamage() > 0f)
        {
            var hit = new HitData { m_damage = m_damage, m_point = hitPoint };
            hit.SetAttacker(m_owner);
            character.Damage(hit);
        }
        if (character == null || m_spawnOnCharacters)
        {
            SpawnOnHit(hitObject, collider);
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnOnHit(GameObject go, Collider collider)
    {
        if (m_spawnOnHit != null)
        {
            Instantiate(m_spawnOnHit, transform.position, transform.rotation);
        }
        if (m_randomSpawnOnHit.Count > 0)
        {
            Instantiate(m_randomSpawnOnHit[UnityEngine.Random.Range(0, m_randomSpawnOnHit.Count)], transform.position, transform.rotation);
        }
        if (m_respawnItemOnHit && m_spawnItem != null)
        {
            ItemDrop.DropItem(m_spawnItem, 0, transform.position, Quaternion.identity);
        }
    }

    /// <summary>The networked object a collider belongs to.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        for (var transform = collider.transform; transform != null; transform = transform.parent)
        {
            if (transform.GetComponent<ZNetView>() != null)
            {
                return transform.gameObject;
            }
        }
        return collider.gameObject;
    }
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly int m_width;
    private readonly int m_height;

    public Action m_onChanged;

    /// <summary>
    /// name and bkg are dropped, and this stub keeps no grid positions: AddItem only counts free
    /// slots against width times height, unlike the game's inventory, which places each item at a
    /// cell of its grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) => (m_width, m_height) = (w, h);

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    /// <summary>Stacks onto a like item with room, else takes a free slot; a full inventory refuses.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name
            && i.m_stack + item.m_stack <= i.m_shared.m_maxStackSize && i.m_customData.Count == 0 && item.m_customData.Count == 0);
        if (stack != null)
        {
            stack.m_stack += item.m_stack;
        }
        else if (GetEmptySlots() > 0)
        {
            m_inventory.Add(item);
        }
        else
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        var removed = m_inventory.Remove(item);
        if (removed)
        {
            Changed();
        }
        return removed;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        if (--item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            var taken = Math.Min(amount, item.m_stack);
            amount -= taken;
            if ((item.m_stack -= taken) <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void Changed() => m_onChanged?.Invoke();

    public void Save(ZPackage package)
    {
        package.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            package.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            package.Write(item.m_stack);
            package.Write(item.m_quality);
            package.Write(item.m_cheated);
            item.WriteCustomData(package);
        }
    }

    public void Load(ZPackage package)
    {
        m_inventory.Clear();
        for (var count = package.ReadInt(); count > 0; count--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(package.ReadString());
            var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            (item.m_stack, item.m_quality, item.m_cheated) = (package.ReadInt(), package.ReadInt(), package.ReadBool());
            item.ReadCustomData(package);
            if (prefab != null)
            {
                m_inventory.Add(item);
            }
        }
    }
}

[Serializable]
public sealed class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>Rolls the table: a chance for anything, then that many weighted picks.</summary>
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var items = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance)
        {
            return items;
        }
        for (var n = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1); n > 0; n--)
        {
            var roll = UnityEngine.Random.value * m_drops.Sum(d => d.m_weight);
            var pick = m_drops.First(d => (roll -= d.m_weight) <= 0f || d.Equals(m_drops[^1]));
            var item = pick.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = pick.m_item;
            item.m_stack = UnityEngine.Random.Range(pick.m_stackMin, pick.m_stackMax + 1);
            items.Add(item);
        }
        return items;
    }
}

/// <summary>A chest: filled once from its drop table by its owner, saved to the ZDO, opened by RPC.</summary>
public sealed class Container : MonoBehaviour
{
    public string m_name = "$piece_chest";
    public int m_width = 4;
    public int m_height = 2;
    public DropTable m_defaultItems = new();

    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_loading;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += Save;
        var saved = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (saved != null)
        {
            m_loading = true;
            m_inventory.Load(new ZPackage(saved));
            m_loading = false;
        }
        if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool(ZDOVars.s_addedDefaultItems))
        {
            AddDefaultItems();
            m_nview.GetZDO().Set(ZDOVars.s_addedDefaultItems, true);
        }
        m_nview.Register<long>("RequestOpen", RPC_RequestOpen);
        m_nview.Register<bool>("OpenResponse", RPC_OpenResponse);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (var item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    private void Save()
    {
        if (!m_loading && m_nview.IsOwner())
        {
            var package = new ZPackage();
            m_inventory.Save(package);
            m_nview.GetZDO().Set(ZDOVars.s_items, package.GetArray());
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        m_nview.InvokeRPC("RequestOpen", ZDOMan.GetSessionID());
        return true;
    }

    /// <summary>On the owner: hands the chest to the asking peer and answers it.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "OpenResponse", true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        if (granted)
        {
            Debug.Log($"Opened {m_name}: {m_inventory.GetAllItems().Count} items");
        }
    }
}

public sealed class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public sealed class Piece : MonoBehaviour
{
    [Serializable]
    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> s_allStations = new();

    public string m_name = "";
    public float m_rangeBuild = 10f;

    private void Awake() => s_allStations.Add(this);

    private void OnDestroy() => s_allStations.Remove(this);

    /// <summary>
    /// Always 1 in this stub; the game's station level also counts the extensions built around it,
    /// so a recipe with m_minStationLevel above 1 can never be met here.
    /// </summary>
    public int GetLevel() => 1;

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        s_allStations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) < s.m_rangeBuild);
}

[DefaultExecutionOrder(-150)]
public sealed class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private readonly Dictionary<int, GameObject> m_itemByHash = new();

    public static ObjectDB instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var item) ? item : null;
}
