/*
 * Exercises the workshop feature inside a running game host: crypts are spawned through the zone
 * system, their stairs are used as a player would use them, and the engine is stepped or run for
 * set seconds so teleports and loading screens finish. Stairs are found among live objects and
 * told apart by the kind and depth their ZDO stores. Levels are the live generators whose name
 * carries the workshop prefix, and the level registry maps each one's position to a depth. Most
 * tests set the "Workshops" "Chance" setting first, because with 0 no stairs appear.
 */
using System;
using System.Linq;
using CreaturesCatch.Ball;
using CreaturesCatch.Workshops;
using TMPro;
using UnityEngine;
using Xunit;

namespace CreaturesCatch.Tests;

public sealed class WorkshopTests : InGame
{
    /// <summary>
    /// Copies of the stairs' kind values, so tuples from KindAndDepth can be compared directly.
    /// </summary>
    private const int Down = WorkshopStairs.Down;
    private const int Up = WorkshopStairs.Up;
    /// <summary>
    /// Single throws unless exactly one theme uses the ForestCrypt generator prefix.
    /// </summary>
    private static readonly WorkshopTheme Crypt = WorkshopRules.Themes.Single(t => t.GeneratorPrefix == "ForestCrypt");
    /// <summary>
    /// Fixed origin for spawned crypts and the source position passed to WorkshopLevels.Create. Its
    /// x and z also seed the ring in the zone test.
    /// </summary>
    private static readonly Vector3 Root = new(300f, 5000f, -200f);

    [Fact]
    public void GeneratedCryptHoldsSigrunsStairsWhichShowTheLoreThenLeadDownLevelByLevelToTheGuardianAndSigrunsChest()
    {
        // At 100 the generated crypt always gets its entrance stairs.
        Set("Workshops", "Chance", 100f);
        var rooms = SpawnCrypt(ZoneSystem.SpawnMode.Full).GetComponentsInChildren<Room>();
        var above = Stairs().Single();
        Assert.Equal("CC_SigrunStairs", Utils.GetPrefabName(above.gameObject));
        Assert.Equal((Down, 1), KindAndDepth(above));
        // The first stairs stand on the floor of the room farthest from the crypt's entrance room.
        AssertNear(FloorBelow(WorkshopLevels.Farthest(rooms, WorkshopLevels.Entrance(rooms)).transform.position), above.transform.position);
        Assert.Equal("Sigrun's rune: the Great Galdrmaster's workshop", above.GetHoverName());
        Assert.Equal("Way down to level 2\n[<color=yellow><b>E</b></color>] Go", above.GetHoverText());

        // The first use only shows the lore text and records it as known, so no teleport starts
        // and no level exists yet.
        Assert.True(above.Interact(Player, false, false));
        Assert.Equal(("$cc_workshop_topic", "$cc_workshop_text"), (TextViewer.instance.m_topic, TextViewer.instance.m_text));
        Assert.Contains(Player.GetKnownTexts(), t => t.Key == "$cc_workshop_topic" && t.Value == "$cc_workshop_text");
        Assert.False(Player.IsTeleporting());
        Assert.Empty(Levels());

        // The second use starts the teleport. One Step lets the loading screen appear, and 2.1
        // seconds lets the teleport end and hide it.
        Assert.True(above.Interact(Player, false, false));
        Assert.True(Player.IsTeleporting());
        Engine.Step();
        var screen = Hud.instance.m_loadingScreen.transform.Cast<Transform>().Single(t => t.name == "CC_StairsScreen").gameObject;
        Assert.True(screen.activeInHierarchy);
        Assert.Equal("Descending to level 2…", screen.GetComponentInChildren<TMP_Text>().text);
        Engine.Run(2.1f);
        Assert.False(Player.IsTeleporting());
        Assert.False(screen.activeSelf);

        // Walks levels 2 to 5. The player climbs back up, goes down again to the same level, then
        // takes that level's down stairs. Levels().Length equals depth - 1 each time, which shows
        // a revisited level is reused rather than built again.
        for (var depth = 2; ; depth++)
        {
            var level = Level(depth);
            AssertLevel(level, depth);
            Assert.Equal(depth - 1, Levels().Length);
            // Arrival is 0.3 m above the floor under the level's origin.
            AssertNear(FloorBelow(level.transform.position) + Vector3.up * 0.3f, Player.transform.position);
            var up = Stairs(Up, depth);
            Assert.Contains(up.transform.Cast<Transform>(), t => t.name == "CC_EntranceWall");
            Assert.StartsWith($"Way back to level {depth - 1}\n", up.GetHoverText());
            Use(up);
            // Climbing up lands the player 1 to 2 m from the down stairs that led here.
            Assert.InRange(Vector3.Distance(above.transform.position, Player.transform.position), 1f, 2f);
            // The loop stops at depth 5 without descending, because that level has no down stairs.
            if (depth == 5)
            {
                break;
            }
            Use(above);
            above = Stairs(Down, depth);
            Use(above);
        }

        Assert.DoesNotContain(Stairs(), s => KindAndDepth(s) == (Down, 5));
        rooms = Level(5).GetComponentsInChildren<Room>();
        var hall = WorkshopLevels.Farthest(rooms, WorkshopLevels.Entrance(rooms)).transform;
        var guardian = Character.GetAllCharacters().Single(c => c.name == "Greydwarf_Elite(Clone)");
        AssertNear(FloorBelow(hall.position), guardian.transform.position);
        Assert.Equal(3, guardian.GetLevel());
        // A level 3 guardian is expected to have the prefab's base health times 3 times 2, and to
        // start at full health.
        Assert.Equal(ZNetScene.instance.GetPrefab("Greydwarf_Elite").GetComponent<Character>().m_health * 3 * 2, guardian.GetMaxHealth());
        Assert.Equal(guardian.GetMaxHealth(), guardian.GetHealth());
        var chest = Live<Container>().Single(c => c.name == "TreasureChest_forestcrypt(Clone)");
        // The chest sits on the floor 3 m behind the hall origin, against the hall's forward
        // direction.
        AssertNear(FloorBelow(hall.position - hall.forward * 3f), chest.transform.position);
        // The chest's own loot roll may add an empty ball beside Sigrun's.
        var contents = chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == "CC_CaptureBall")
            .Select(i => BallData.Read(i.m_customData)).Single(c => c != null);
        Assert.Contains(contents.PrefabName, new[] { "Troll", "Greydwarf_Shaman" });
        Assert.Equal(3, contents.Level);
    }

    /// <summary>
    /// The cases are: a vanilla generator with chance 0 gives no stairs; a clone of the workshop
    /// generator gives none even at 100; a vanilla generator at 100 gives one, and a second
    /// generation in Client mode adds none.
    /// </summary>
    [Theory]
    [InlineData("DG_ForestCrypt", "DG_ForestCrypt(Clone)", 0f, false, 0)]
    [InlineData("CC_DG_ForestCrypt", "CC_DG_ForestCrypt(Clone)", 100f, false, 0)]
    [InlineData("DG_ForestCrypt", "DG_ForestCrypt(Clone)", 100f, true, 1)] // a client's later load adds none
    public void EntranceStairsNeedTheChanceAndAVanillaGeneratorOfAThemeMakingItsDungeon(string prefab, string name, float chance, bool loadedAgain, int stairs)
    {
        Set("Workshops", "Chance", chance);
        var generator = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), Root, Quaternion.identity);
        generator.name = name;
        // The same seed, 99, is used for both generations, so only the spawn mode differs.
        generator.GetComponent<DungeonGenerator>().Generate(99, ZoneSystem.SpawnMode.Full);
        if (loadedAgain)
        {
            generator.GetComponent<DungeonGenerator>().Generate(99, ZoneSystem.SpawnMode.Client);
        }

        Assert.Equal(stairs, Stairs().Length);
    }

    [Fact]
    public void GhostGeneratedCryptWritesItsStairsForTheSceneToCreate()
    {
        // In Ghost mode the generator writes the stairs as data, and the live object found first
        // is a temporary ghost.
        Set("Workshops", "Chance", 100f);
        SpawnCrypt(ZoneSystem.SpawnMode.Ghost);
        var ghost = Stairs().Single();
        var zdo = Zdo(ghost);

        // One Step lets the scene create the real stairs from the same ZDO.
        Engine.Step();

        var stairs = Stairs().Single();
        // Unity's == returns true for a destroyed object, so this shows the ghost is gone.
        Assert.True(ghost == null);
        Assert.Same(zdo, Zdo(stairs));
        Assert.Equal((Down, 1), KindAndDepth(stairs));
    }

    [Fact]
    public void StairsAnotherPeerOwnsWaitForItsLevelOrFallSilentAndSoDoStairsThatCannotBuildOne()
    {
        // Stairs another peer owns build nothing here: the player waits for the owner's level, else the rune falls silent.
        var start = new Vector3(5f, 30f, 5f);
        // Builds level 3 directly, with start as the arrival point of its up stairs.
        WorkshopLevels.Create(Crypt, Root, 3, start);
        var foreign = Stairs(Down, 3);
        // Giving the ZDO another owner (42) makes the stairs foreign, so this peer must not build
        // their level.
        Zdo(foreign).SetOwner(42);
        foreign.Interact(Player, false, false);
        // With no target written within 5.1 seconds, the player gets the silent message and stays
        // put.
        Engine.Run(5.1f);
        Assert.Equal("The rune is silent.", Messages.Last());
        Assert.False(Player.IsTeleporting());
        Assert.Single(Levels());
        foreign.Interact(Player, false, false);
        // The owner's target appears while the player waits, and the next Step starts the teleport
        // to it.
        Zdo(foreign).Set(WorkshopStairs.TargetKey, start);
        Engine.Step();
        Assert.True(Player.IsTeleporting());
        Engine.Run(2.1f);
        AssertNear(start, Player.transform.position);

        // Stairs that cannot build their level fall silent instead of taking the player anywhere.
        var unknown = Crypt with { GeneratorPrefix = "GoblinCamp" };
        // A theme whose generator prefix matches no vanilla generator cannot make a level.
        WorkshopStairs.Spawn(Vector3.zero, Quaternion.identity, true, 1, Vector3.zero, Root, unknown);
        Messages.Clear();
        Use(Stairs(Down, 1)); // the lore
        Use(Stairs(Down, 1));
        Assert.Equal("The rune is silent.", Messages.Single());
        AssertNear(start, Player.transform.position);
    }

    [Theory]
    [InlineData(0, 1, 1, false)] // the vanilla crypt itself, no level
    [InlineData(2, 1, 2, false)]
    [InlineData(2, 3, 3, false)]
    [InlineData(5, 1, 3, true)]
    public void SpawnersInALevelRaiseTheirCreaturesToItsDepthAndDeepOnesSometimesAddOne(int depth, int rolled, int level, bool extras)
    {
        // Depth 0 uses the vanilla crypt itself, where the rolled level is kept.
        if (depth > 0)
        {
            WorkshopLevels.Create(Crypt, Root, depth, Vector3.one);
        }
        var spawners = (depth > 0 ? Level(depth) : SpawnCrypt(ZoneSystem.SpawnMode.Full)).GetComponentsInChildren<CreatureSpawner>();
        foreach (var spawner in spawners)
        {
            // Setting min and max to the same value makes every spawner roll exactly that level.
            spawner.m_minLevel = spawner.m_maxLevel = rolled;
        }

        // One Step lets the spawners run.
        Engine.Step();

        var spawned = Character.GetAllCharacters().Where(c => c.name == "Skeleton(Clone)").ToArray();
        // The data shows the result: rolled 1 at depth 2 becomes 2, rolled 3 at depth 2 stays 3,
        // and rolled 1 at depth 5 becomes 3.
        Assert.All(spawned, c => Assert.Equal(level, c.GetLevel()));
        // Each spawner makes one creature. With extras there is at least one more, and at most two
        // per spawner.
        Assert.InRange(spawned.Length, spawners.Length + (extras ? 1 : 0), extras ? 2 * spawners.Length : spawners.Length);
    }

    [Fact]
    public void ALevelTakesTheFirstFreeRingZoneAndANewWorldForgetsIt()
    {
        // The ring candidates for depth 2 come from a seed built on Root's x and z. Each candidate
        // is mapped to its zone.
        var ring = WorkshopRules.RingCandidates(WorkshopRules.LevelSeed((int)Root.x, (int)Root.z, 2))
            .Select(point => ZoneSystem.GetZone(new Vector3(point.X, 0f, point.Z))).ToArray();
        // Zone 0 is marked as taken by its global key, and zone 1 is filled by a spawned crypt, so
        // the level must take zone 2.
        ZoneSystem.instance.SetGlobalKey(WorkshopRules.ZoneKey(ring[0].x, ring[0].y));
        SpawnCrypt(ZoneSystem.SpawnMode.Full, ZoneSystem.GetZonePos(ring[1]));

        WorkshopLevels.Create(Crypt, Root, 2, Vector3.one);
        var zone = ZoneSystem.GetZone(Level(2).transform.position);
        Assert.Equal(ring[2], zone);

        // Starting a new world clears the registry's record of that zone.
        GameHost.StartWorld();
        Assert.False(LevelRegistry.Contains(zone.ToVector2i()));
    }

    private static DungeonGenerator SpawnCrypt(ZoneSystem.SpawnMode mode, Vector3? at = null)
    {
        var crypt = ZoneSystem.instance.m_locations.Single(l => l.m_prefabName == "Crypt4");
        // Without a position the crypt spawns at Root, brought down to height 0.
        return ZoneSystem.instance.SpawnLocation(crypt, 1234, at ?? Root with { y = 0f }, Quaternion.identity, mode)
            .GetComponentInChildren<DungeonGenerator>();
    }

    /// <summary>The player uses the stairs and the teleport, if any, runs its course.</summary>
    private static void Use(WorkshopStairs stairs)
    {
        stairs.Interact(Player, false, false);
        Engine.Run(2.1f);
    }

    private static WorkshopStairs[] Stairs() => Live<WorkshopStairs>();

    private static WorkshopStairs Stairs(int kind, int depth) => Stairs().Single(s => KindAndDepth(s) == (kind, depth));

    private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Kind defaults to -1, so stairs with no kind written never match Down or Up.
    /// </summary>
    private static (int, int) KindAndDepth(WorkshopStairs stairs) =>
        (Zdo(stairs).GetInt(WorkshopStairs.KindKey, -1), Zdo(stairs).GetInt(WorkshopStairs.DepthKey));

    private static DungeonGenerator[] Levels() =>
        Live<DungeonGenerator>().Where(g => g.name.StartsWith(WorkshopPrefabs.GeneratorPrefix, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// A generator counts as the level only if the registry maps its position to that depth.
    /// </summary>
    private static DungeonGenerator Level(int depth) =>
        Levels().Single(g => LevelRegistry.TryGet(g.transform.position, out var registered, out _) && registered == depth);

    /// <summary>A clone of the crypt generator in a reserved ring zone at its depth's altitude, dressed as the crypt.</summary>
    private static void AssertLevel(DungeonGenerator level, int depth)
    {
        var position = level.transform.position;
        Assert.Equal("CC_DG_ForestCrypt", Utils.GetPrefabName(level.gameObject));
        // Altitude drops 150 m per level from 4000 at depth 2, so depth 5 sits at 3550.
        Assert.Equal(4000f - 150f * (depth - 2), position.y);
        // The horizontal distance from the world origin must lie within 64 m of 9200.
        Assert.InRange(MathF.Sqrt(position.x * position.x + position.z * position.z), 9200f - 64f, 9200f + 64f);
        var zone = ZoneSystem.GetZone(position);
        Assert.True(ZoneSystem.instance.GetGlobalKey(WorkshopRules.ZoneKey(zone.x, zone.y)));
        Assert.True(LevelRegistry.TryGet(position, out var registered, out var theme));
        Assert.Equal((depth, Crypt), (registered, theme));
        var environment = level.GetComponentInChildren<EnvZone>();
        Assert.Equal(("Crypt", true), (environment.m_environment, environment.m_force));
        // The only mesh renderer left is the door, 8 m back along z and 0.5 m up from the level
        // origin.
        var door = level.GetComponentsInChildren<MeshRenderer>().Single();
        Assert.True(door.gameObject.activeInHierarchy);
        AssertNear(position + new Vector3(0f, 0.5f, -8f), door.transform.position);
        // The copy never woke, so it left no network object behind.
        Assert.DoesNotContain(HarmonyLib.Traverse.Create(ZDOMan.instance).Field<System.Collections.Generic.List<ZDO>>("objects").Value,
            zdo => Vector3.Distance(zdo.GetPosition(), door.transform.position) < 0.01f);
        // No Teleport component survives in the copy, and only the root keeps a ZNetView.
        Assert.Empty(level.GetComponentsInChildren<Teleport>(includeInactive: true));
        Assert.Same(level.GetComponent<ZNetView>(), level.GetComponentsInChildren<ZNetView>(includeInactive: true).Single());
    }

    /// <summary>The stand-in's rooms have their floor 1 m below their origin.</summary>
    private static Vector3 FloorBelow(Vector3 roomOrigin) => roomOrigin + Vector3.down;

    /// <summary>
    /// Positions count as equal within 0.01 m, and the message shows both values when they differ.
    /// </summary>
    private static void AssertNear(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, was {actual}");
}
