// Stand-in for the game's world: zones, global keys and locations, biomes by distance from the centre,
// seeded dungeon generators with rooms and creature spawners, environments, fire warmth and roofs, and the
// plain HUD parts (localization, messages, text viewer, tutorial, loading screen) that record what they show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// Keeps only the members the tests use: the HUD parts log and record what they would show, the
/// world parts keep simple fixed rules, and a scene's objects find each other through static
/// instance properties that are set in Awake.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>A reference to an asset that is loaded on demand.</summary>
public struct SoftReference<T> where T : UnityEngine.Object
{
    public T m_source;

    public SoftReference(T source) => (m_source, Asset) = (source, null);

    public readonly bool IsValid => m_source != null;
    public T Asset { get; private set; }
    /// <summary>
    /// Load only copies the object already held in m_source, so Asset is never fetched from an
    /// asset bundle as the game does.
    /// </summary>
    public void Load() => Asset = m_source;
    public void Release() => Asset = null;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    public readonly record struct SectorIndex(Vector2s Sector);

    [Serializable]
    public sealed class ZoneLocation
    {
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
    }

    public struct LocationInstance
    {
    }

    public const float ZoneSize = 64f;

    public List<ZoneLocation> m_locations = new();
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    private readonly HashSet<string> m_globalKeys = new();

    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point) =>
        new((short)Mathf.FloorToInt((point.x + ZoneSize / 2) / ZoneSize), (short)Mathf.FloorToInt((point.z + ZoneSize / 2) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    /// <summary>Places a location; the dungeon generators in it generate.</summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode)
    {
        location.m_prefab.Load();
        var go = Instantiate(location.m_prefab.Asset, pos, rot);
        foreach (var generator in go.GetComponentsInChildren<DungeonGenerator>())
        {
            generator.Generate(seed, mode);
        }
        m_locationInstances[GetZone(pos)] = new LocationInstance();
        return go;
    }
}

public static class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }
}

/// <summary>Biomes lie in 1000 m rings around the world's centre; past the Mistlands, north or south.</summary>
public sealed class WorldGenerator
{
    private static readonly Heightmap.Biome[] Rings =
        [Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands];

    public static WorldGenerator instance { get; internal set; }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // Biome depends on distance alone here, so a point 1500 m out always falls in ring 1,
        // BlackForest; the game's generator also bends the borders with noise.
        var ring = (int)(MathF.Sqrt(point.x * point.x + point.z * point.z) / 1000f);
        return ring < Rings.Length ? Rings[ring] : point.z >= 0 ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }
}

public sealed class Room : MonoBehaviour
{
    public bool m_entrance;
    public bool m_endCap;

    public RoomConnection GetEntrance() => GetComponentsInChildren<RoomConnection>().FirstOrDefault(c => c.m_entrance);
}

public sealed class RoomConnection : MonoBehaviour
{
    public bool m_entrance;
}

/// <summary>
/// Lays out a seeded chain of rooms from an entrance, with end caps off to the side. As in the game, rooms go only on
/// free spots inside the zone box (m_zoneSize) around the generator; a chain that finds no free spot ends early.
/// </summary>
public sealed class DungeonGenerator : MonoBehaviour
{
    private const float RoomSpacing = 8f;

    public int m_minRooms = 3;
    public int m_maxRooms = 8;
    public Vector3 m_zoneSize = new(64f, 64f, 64f);
    public List<GameObject> m_rooms = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Generate(int seed, ZoneSystem.SpawnMode mode)
    {
        foreach (var old in GetComponentsInChildren<Room>())
        {
            DestroyImmediate(old.gameObject);
        }
        var random = new System.Random(seed);
        var rooms = m_rooms.Select(r => r.GetComponent<Room>()).ToArray();
        var normal = rooms.Where(r => !r.m_entrance && !r.m_endCap).ToArray();
        var endCaps = rooms.Where(r => r.m_endCap).ToArray();
        var taken = new HashSet<(int, int)>();
        bool Free(Vector3 local) => Math.Abs(local.x) < m_zoneSize.x / 2 - RoomSpacing / 2 && Math.Abs(local.z) < m_zoneSize.z / 2 - RoomSpacing / 2
            && !taken.Contains(((int)MathF.Round(local.x), (int)MathF.Round(local.z)));
        void Put(Room room, Vector3 local)
        {
            taken.Add(((int)MathF.Round(local.x), (int)MathF.Round(local.z)));
            Place(room, local);
        }
        Put(rooms.First(r => r.m_entrance), Vector3.zero);
        var at = Vector3.zero;
        var heading = Vector3.forward;
        var count = random.Next(m_minRooms, m_maxRooms + 1);
        for (var placed = 1; placed < count; placed++)
        {
            var side = new Vector3(heading.z, 0f, -heading.x) * (random.Next(2) == 0 ? 1f : -1f);
            if (placed > 1 && endCaps.Length > 0 && random.NextDouble() < 0.25)
            {
                if (Free(at + side * RoomSpacing))
                {
                    Put(endCaps[random.Next(endCaps.Length)], at + side * RoomSpacing);
                }
                continue;
            }
            if (placed > 1 && random.NextDouble() < 0.3)
            {
                heading = side;
            }
            // The zone's wall or a placed room turns the chain aside.
            var ways = new[] { heading, side, -side }.Where(way => Free(at + way * RoomSpacing)).ToArray();
            if (ways.Length == 0)
            {
                break;
            }
            heading = ways[0];
            at += heading * RoomSpacing;
            Put(normal[random.Next(normal.Length)], at);
        }
    }

    private void Place(Room room, Vector3 local) =>
        Instantiate(room.gameObject, transform.position + transform.rotation * local, transform.rotation, transform);
}

public sealed class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public int m_minLevel = 1;
    public int m_maxLevel = 1;
    public float m_levelupChance = 10f;
    public float m_respawnTimeMinutes = 20f;

    private ZNetView m_spawned;
    private float m_nextSpawn;

    private void Update()
    {
        if (m_spawned == null && Time.time >= m_nextSpawn && m_creaturePrefab != null)
        {
            m_spawned = Spawn();
            m_nextSpawn = Time.time + m_respawnTimeMinutes * 60f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private ZNetView Spawn()
    {
        var go = Instantiate(m_creaturePrefab, transform.position, transform.rotation);
        var level = m_minLevel;
        while (level < m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= m_levelupChance)
        {
            level++;
        }
        if (level > 1 && go.TryGetComponent<Character>(out var character))
        {
            character.SetLevel(level);
        }
        return go.GetComponent<ZNetView>();
    }
}

public static class SpawnSystem
{
    public static bool m_nospawn;
}

[Serializable]
public sealed class EnvSetup
{
    public string m_name;
}

public sealed class EnvMan : MonoBehaviour
{
    public List<EnvSetup> m_environments = new();
    public long m_dayLengthSec = 1800;

    public static EnvMan instance { get; private set; }

    private void Awake() => instance = this;
}

public sealed class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public bool m_force;
}

public sealed class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        Heat = 1,
        Fire = 2,
    }

    private static readonly List<EffectArea> s_allAreas = new();

    public Type m_type;

    private void Awake() => s_allAreas.Add(this);

    private void OnDestroy() => s_allAreas.Remove(this);

    /// <summary>The first area of the type whose box holds the point, widened by the radius.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f) =>
        s_allAreas.FirstOrDefault(a => (a.m_type & type) != 0 && a.TryGetComponent<BoxCollider>(out var box) && box.Contains(point, radius));
}

/// <summary>Cover is the share of rays over the upper half-sphere that a building piece stops.</summary>
public static class Cover
{
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float startOffset = 0.5f)
    {
        var origin = startPos + Vector3.up * startOffset;
        var boxes = Engine.liveObjects.Where(go => go.GetComponent<Piece>() != null)
            .Select(go => go.GetComponent<BoxCollider>()).Where(box => box != null && !box.isTrigger).ToArray();
        bool Blocked(Vector3 direction) => boxes.Any(box => box.Hit(origin, direction, 30f, out _));
        underRoof = Blocked(Vector3.up);
        var blocked = underRoof ? 1 : 0;
        var rays = 1;
        for (var elevation = 10f; elevation < 90f; elevation += 20f)
        {
            for (var azimuth = 0f; azimuth < 360f; azimuth += 45f, rays++)
            {
                blocked += Blocked(Quaternion.Euler(-elevation, azimuth, 0f) * Vector3.forward) ? 1 : 0;
            }
        }
        coverPercentage = (float)blocked / rays;
    }
}

public sealed class EggGrow : MonoBehaviour
{
    public float m_requireCoverPercentige = 0.7f;
}

public sealed class Teleport : MonoBehaviour
{
}

public sealed class RuneStone : MonoBehaviour
{
}

public sealed class StaticPhysics : MonoBehaviour
{
}

public static class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

/// <summary>The game's words in English, then the selected language's over them.</summary>
public sealed class Localization
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["KEY_Use"] = "E",
        ["inventory_pickup"] = "Pick up",
        ["piece_chest"] = "Chest",
        ["piece_magetable"] = "Galdr table",
        ["item_weight"] = "Weight",
        ["msg_newitem"] = "New item:",
        ["msg_newrecipe"] = "New recipe:",
        ["enemy_boar"] = "Boar",
        ["enemy_eikthyr"] = "Eikthyr",
        ["enemy_skeleton"] = "Skeleton",
        ["enemy_troll"] = "Troll",
        ["enemy_greydwarf"] = "Greydwarf",
        ["item_bombooze"] = "Ooze bomb",
        ["item_leatherscraps"] = "Leather scraps",
        ["item_blackcore"] = "Black core",
        ["item_ooze"] = "Ooze",
        ["item_crystal"] = "Crystal",
    };

    private static Localization s_instance;
    private static readonly Regex Word = new(@"\$([A-Za-z_]\w*)");
    private readonly Dictionary<string, string> m_words = new();
    private string m_language = "English";

    public static Localization instance => s_instance ??= Create();

    private static Localization Create()
    {
        var localization = new Localization();
        localization.SetupLanguage("English");
        return localization;
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>The game's language setting.</summary>
    public void SetLanguage(string language) => SetupLanguage(language);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // Only the name is kept; the words are always refilled from the English table, while the
        // game would load the chosen language's translations.
        m_language = language;
        m_words.Clear();
        foreach (var (key, value) in English)
        {
            m_words[key] = value;
        }
        return true;
    }

    public void AddWord(string key, string value) => m_words[key] = value;

    /// <summary>Replaces each $word by its translation; an unknown word shows as [word].</summary>
    public string Localize(string text) =>
        Word.Replace(text, match => m_words.TryGetValue(match.Groups[1].Value, out var word) ? word : "[" + match.Groups[1].Value + "]");
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    /// <summary>Every centre message shown, localized, in order.</summary>
    public readonly List<string> m_centerMessages = new();

    public static MessageHud instance { get; private set; }

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        var shown = Localization.instance.Localize(text);
        if (type == MessageType.Center)
        {
            m_centerMessages.Add(shown);
        }
        Debug.Log($"Message ({type}): {shown}");
    }
}

public sealed class TextViewer : MonoBehaviour
{
    public enum Style
    {
        Rune,
    }

    /// <summary>The topic and text last shown, as given.</summary>
    public string m_topic;
    public string m_text;

    public static TextViewer instance { get; private set; }

    private void Awake() => instance = this;

    /// <summary>
    /// The style and autoHide arguments are ignored, and nothing appears on screen.
    /// </summary>
    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        (m_topic, m_text) = (topic, text);
        Debug.Log($"Text viewer: {Localization.instance.Localize(topic)}");
    }
}

public sealed class Tutorial : MonoBehaviour
{
    [Serializable]
    public sealed class TutorialText
    {
        public string m_name;
        public string m_topic;
        public string m_label;
        public string m_text;
    }

    public List<TutorialText> m_texts = new();

    /// <summary>The names of the texts shown, in order.</summary>
    public readonly List<string> m_shown = new();

    public static Tutorial instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public void ShowText(string name, bool force)
    {
        var text = m_texts.Find(t => t.m_name == name);
        if (text != null)
        {
            m_shown.Add(name);
            Debug.Log($"Hugin: {Localization.instance.Localize(text.m_topic)}");
        }
    }
}

public sealed class Hud : MonoBehaviour
{
    public GameObject m_loadingScreen;
    public TextMeshProUGUI m_loadingTip;
    public GameObject m_teleportingProgress;

    public static Hud instance { get; private set; }

    private void Awake() => instance = this;

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    /// <summary>The loading screen covers a teleport; the progress shows on an animated one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBlackScreen(Player player, float dt)
    {
        // The screens switch on or off at once, and dt is unused; the game fades the loading
        // screen over time.
        var black = player != null && player.IsTeleporting();
        m_loadingScreen.SetActive(black);
        m_teleportingProgress.SetActive(black && player.ShowTeleportAnimation());
    }
}

public sealed class Game : MonoBehaviour
{
    public static float m_localDamgeTakenRate = 1f;

    public Vector3 m_spawnPoint = Vector3.zero;

    /// <summary>Spawns the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), m_spawnPoint, Quaternion.identity);
        Player.m_localPlayer = player.GetComponent<Player>();
    }
}
