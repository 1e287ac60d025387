// Stand-in for the game's content and start: a small vanilla content set holding every prefab the mod names
// and a few creatures to catch, built once as assets, and the main scene (_GameMain) that a new world loads.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

public static class GameHost
{
    private static readonly List<GameObject> Prefabs = new();
    private static readonly List<GameObject> Items = new();
    private static GameObject s_main;

    /// <summary>Builds the game's content once.</summary>
    public static void Boot()
    {
        // Content is built only once per process; later calls keep the first prefabs, so Prefabs
        // and Items are never rebuilt or cleared.
        if (s_main != null)
        {
            return;
        }
        BuildItems();
        BuildCreatures();
        BuildWorldObjects();
        s_main = Engine.Asset("_GameMain", typeof(ZNet), typeof(ZNetScene), typeof(ObjectDB), typeof(ZoneSystem), typeof(EnvMan),
            typeof(Game), typeof(MessageHud), typeof(TextViewer), typeof(Tutorial), typeof(Hud));
        s_main.GetComponent<ZNetScene>().m_prefabs = Prefabs;
        s_main.GetComponent<ObjectDB>().m_items = Items;
        s_main.GetComponent<ZoneSystem>().m_locations = BuildLocations();
        s_main.GetComponent<EnvMan>().m_environments = new[] { "Clear", "Crypt", "SunkenCrypt", "Caves", "InfectedMine" }
            .Select(name => new EnvSetup { m_name = name }).ToList();
        s_main.GetComponent<Tutorial>().m_texts.Add(new Tutorial.TutorialText { m_name = "temple1", m_topic = "$tutorial_temple1_topic" });
        var hud = s_main.GetComponent<Hud>();
        hud.m_loadingScreen = Child(s_main, "LoadingScreen", new RectTransform());
        hud.m_loadingScreen.SetActive(false);
        hud.m_loadingTip = Child(hud.m_loadingScreen, "Tip", new RectTransform(), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        hud.m_teleportingProgress = Child(s_main, "TeleportingProgress", new Transform());
        _ = Localization.instance;
    }

    /// <summary>Starts a new world: a fresh scene with the game's main objects, then a frame that spawns the player.</summary>
    public static void StartWorld()
    {
        Engine.LoadScene();
        // Boot must run first, since s_main is null until it has built the main object.
        UnityEngine.Object.Instantiate(s_main);
        WorldGenerator.instance = new WorldGenerator();
        Engine.Step();
    }

    private static GameObject Child(GameObject parent, string name, Transform transform, params Type[] components)
    {
        var child = new GameObject(name, transform, true);
        foreach (var type in components)
        {
            child.AddComponent(type);
        }
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>A networked prefab, known to ZNetScene.</summary>
    private static GameObject Net(string name, params Type[] components)
    {
        var prefab = Engine.Asset(name, components.Prepend(typeof(ZNetView)).ToArray());
        prefab.GetComponent<ZNetView>().m_persistent = true;
        Prefabs.Add(prefab);
        return prefab;
    }

    private static GameObject Plain(string name) => Engine.Asset(name);

    private static GameObject Find(string name) => Engine.assets.First(asset => asset.name == name);

    private static Material[] Look(string name) => [new Material(name, "_Color", "_EmissionColor", "_MainTex")];

    private static ItemDrop.ItemData.SharedData Item(string name, string token, ItemType type, int maxStack, params Type[] components)
    {
        var prefab = Net(name, components.Prepend(typeof(MeshRenderer)).Prepend(typeof(ItemDrop)).ToArray());
        prefab.GetComponent<MeshRenderer>().sharedMaterials = Look(name);
        Items.Add(prefab);
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        (shared.m_name, shared.m_description, shared.m_itemType, shared.m_maxStackSize) = ("$item_" + token, "$item_" + token + "_description", type, maxStack);
        shared.m_icons = [new Sprite { name = name }];
        return shared;
    }

    private static GameObject Projectile(string name, Action<Projectile> setup)
    {
        var prefab = Net(name, typeof(Projectile), typeof(MeshRenderer));
        prefab.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
        prefab.GetComponent<MeshRenderer>().sharedMaterials = Look(name);
        setup(prefab.GetComponent<Projectile>());
        return prefab;
    }

    private static void BuildItems()
    {
        foreach (var (name, token) in new[] { ("BlackCore", "blackcore"), ("Ooze", "ooze"), ("Crystal", "crystal"), ("LeatherScraps", "leatherscraps"), ("Amber", "amber") })
        {
            Item(name, token, ItemType.Material, 50).m_weight = 0.5f;
        }
        Item("Coins", "coins", ItemType.Material, 999).m_weight = 0f;
        Item("ChickenEgg", "chicken_egg", ItemType.Material, 20, typeof(EggGrow));
        Item("Club", "club", ItemType.OneHandedWeapon, 1).m_damages.m_blunt = 12f;
        var splash = Plain("vfx_bombooze_explosion");
        var bomb = Item("BombOoze", "bombooze", ItemType.OneHandedWeapon, 20);
        bomb.m_damages.m_poison = 60f;
        bomb.m_attackForce = 20f;
        bomb.m_attack = new Attack { m_consumeItem = true, m_attackProjectile = Projectile("BombOoze_projectile", p =>
        {
            (p.m_damage.m_poison, p.m_aoe, p.m_spawnOnHit, p.m_ttl) = (60f, 4f, splash, 4f);
        }) };
        var skeletonSpawn = Plain("staff_skeleton_spawn");
        skeletonSpawn.AddComponent<SpawnAbility>();
        Item("StaffSkeleton", "staffskeleton", ItemType.TwoHandedWeapon, 1).m_attack = new Attack
        {
            m_attackProjectile = Projectile("staff_skeleton_projectile", p => p.m_spawnOnHit = skeletonSpawn),
        };
        foreach (var effect in new[] { "sfx_FireAddFuel", "sfx_oven_burnt", "vfx_bonfire_AddFuel", "vfx_Burning", "vfx_player_hit", "vfx_hit" })
        {
            Plain(effect);
        }
    }

    private static GameObject Creature(string name, Character.Faction faction, float health, bool humanoid = true, string drop = null)
    {
        var prefab = Net(name, humanoid ? typeof(Humanoid) : typeof(Character), typeof(MonsterAI), typeof(CharacterDrop), typeof(Collider));
        var character = prefab.GetComponent<Character>();
        (character.m_name, character.m_faction, character.m_health) = ("$enemy_" + name.ToLowerInvariant(), faction, health);
        character.m_hitEffects.m_effectPrefabs = [Find("vfx_hit")];
        if (drop != null)
        {
            prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Find(drop), m_amountMax = 2 });
        }
        return prefab;
    }

    private static void BuildCreatures()
    {
        var boar = Creature("Boar", Character.Faction.AnimalsVeg, 10f, humanoid: false, drop: "LeatherScraps");
        boar.AddComponent<Tameable>();
        var eikthyr = Creature("Eikthyr", Character.Faction.Boss, 500f, humanoid: false);
        eikthyr.GetComponent<Character>().m_boss = true;
        Creature("Skeleton", Character.Faction.Undead, 40f).GetComponent<Humanoid>().m_defaultItems = [Find("Club")];
        var summoned = Creature("Skeleton_Friendly", Character.Faction.Undead, 40f);
        summoned.AddComponent<Tameable>().m_unsummonDistance = 50f;
        Find("staff_skeleton_spawn").GetComponent<SpawnAbility>().m_spawnPrefab = [summoned];
        foreach (var (name, faction, health) in new[]
        {
            ("Greydwarf", Character.Faction.ForestMonsters, 40f), ("Greydwarf_Elite", Character.Faction.ForestMonsters, 150f),
            ("Greydwarf_Shaman", Character.Faction.ForestMonsters, 60f), ("Troll", Character.Faction.ForestMonsters, 600f),
            ("Draugr", Character.Faction.Undead, 100f), ("Draugr_Elite", Character.Faction.Undead, 200f), ("Abomination", Character.Faction.Undead, 800f),
            ("Fenring_Cultist", Character.Faction.MountainMonsters, 250f), ("Ulv", Character.Faction.MountainMonsters, 80f),
            ("StoneGolem", Character.Faction.MountainMonsters, 1500f), ("Seeker", Character.Faction.PlainsMonsters, 160f),
            ("SeekerBrute", Character.Faction.PlainsMonsters, 800f), ("Gjall", Character.Faction.PlainsMonsters, 2000f),
        })
        {
            Creature(name, faction, health);
        }
        var player = Net("Player", typeof(Player), typeof(VisEquipment), typeof(Collider));
        var body = player.GetComponent<Player>();
        (body.m_name, body.m_faction, body.m_health) = ("Player", Character.Faction.Players, 100f);
        body.m_hitEffects.m_effectPrefabs = [Find("vfx_player_hit")];
        player.GetComponent<VisEquipment>().m_rightHand = Child(player, "RightHand", new Transform()).transform;
        player.GetComponent<VisEquipment>().m_rightHand.localPosition = new Vector3(0.3f, 1.2f, 0.3f);
    }

    private static void BuildWorldObjects()
    {
        var amber = Find("Amber");
        var coins = Find("Coins");
        foreach (var chest in new[] { "meadows", "blackforest", "forestcrypt", "sunkencrypt", "mountaincave", "dvergrtown" })
        {
            var table = Net("TreasureChest_" + chest, typeof(Container), typeof(MeshRenderer)).GetComponent<Container>().m_defaultItems;
            (table.m_dropMin, table.m_dropMax) = (2, 3);
            table.m_drops.Add(new DropTable.DropData { m_item = coins, m_stackMin = 5, m_stackMax = 15, m_weight = 1f });
            table.m_drops.Add(new DropTable.DropData { m_item = amber, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
        }
        Net("piece_magetable", typeof(Piece), typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$piece_magetable";
        var fire = Net("fire_pit", typeof(Piece), typeof(EffectArea), typeof(BoxCollider));
        fire.GetComponent<EffectArea>().m_type = EffectArea.Type.Heat | EffectArea.Type.Fire;
        (fire.GetComponent<BoxCollider>().size, fire.GetComponent<BoxCollider>().isTrigger) = (new Vector3(5f, 3f, 5f), true);
        Net("wood_roof", typeof(Piece), typeof(BoxCollider)).GetComponent<BoxCollider>().size = new Vector3(12f, 0.2f, 12f);
        var runestone = Engine.Asset("Runestone_BlackForest", typeof(RuneStone), typeof(StaticPhysics), typeof(Rigidbody), typeof(MeshRenderer));
        runestone.GetComponent<MeshRenderer>().sharedMaterials = Look("runestone");
    }

    /// <summary>Each theme's dungeon generator, its rooms, and the location holding it high above, with an exit door.</summary>
    private static List<ZoneSystem.ZoneLocation> BuildLocations()
    {
        var locations = new List<ZoneSystem.ZoneLocation>();
        foreach (var (theme, location, creature) in new[]
        {
            ("ForestCrypt", "Crypt4", "Skeleton"), ("SunkenCrypt", "SunkenCrypt4", "Draugr"),
            ("Cave", "MountainCave02", "Ulv"), ("DvergrTown", "Mistlands_DvergrTown1", "Seeker"),
        })
        {
            var entrance = Engine.Asset(theme + "_entrance", typeof(Room));
            entrance.GetComponent<Room>().m_entrance = true;
            var door = Child(entrance, "door", new Transform(), typeof(RoomConnection));
            door.GetComponent<RoomConnection>().m_entrance = true;
            door.transform.localPosition = new Vector3(0f, 0f, -4f);
            var room = Engine.Asset(theme + "_room", typeof(Room));
            var spawner = Child(room, "spawner", new Transform(), typeof(CreatureSpawner)).GetComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = Prefabs.First(p => p.name == creature);
            spawner.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            var endCap = Engine.Asset(theme + "_endcap", typeof(Room));
            endCap.GetComponent<Room>().m_endCap = true;
            foreach (var part in new[] { entrance, room, endCap })
            {
                // Each room's floor lies 1 m below its origin, as wide as the rooms are spaced.
                var floor = Child(part, "floor", new Transform(), typeof(BoxCollider));
                (floor.transform.localPosition, floor.GetComponent<BoxCollider>().size) = (new Vector3(0f, -1.25f, 0f), new Vector3(8f, 0.5f, 8f));
            }
            var generator = Net("DG_" + theme, typeof(DungeonGenerator));
            generator.GetComponent<DungeonGenerator>().m_rooms = [entrance, room, endCap];

            var place = Engine.Asset(location);
            Child(place, "entrance", new Transform(), typeof(Teleport)).transform.localPosition = new Vector3(0f, 0.5f, 0f);
            var interior = (GameObject)Engine.Instantiate(generator, place.transform, false, true);
            // The interior sits 5000 m above the location, and the exit placed below is half a
            // meter above it and 8 m back, next to the entrance room's door.
            interior.transform.localPosition = new Vector3(0f, 5000f, 0f);
            var exit = Child(place, "exit", new Transform(), typeof(ZNetView), typeof(Teleport), typeof(MeshRenderer));
            exit.transform.localPosition = new Vector3(0f, 5000.5f, -8f);
            locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = location, m_prefab = new SoftReference<GameObject>(place) });
        }
        return locations;
    }
}
