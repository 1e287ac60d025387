using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CreaturesCatch.Tests;

/// <summary>
/// The stand-in game with the plugin loaded as the host loads it, once per run; every test gets a new
/// world, the mod's settings at their defaults and a seeded Random.
/// </summary>
public abstract class InGame
{
    static InGame()
    {
        GameHost.Boot();
        Chainloader.Initialize(Path.Combine(Path.GetTempPath(), "CreaturesCatch.Tests", Guid.NewGuid().ToString("N")));
        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(Plugin).Assembly);
        // The first world's start makes the mod's prefabs.
        GameHost.StartWorld();
        LoadLog = File.ReadAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"));
        BepInEx.Logging.Logger.Listeners.Add(new Recorder());
    }

    /// <summary>What the plugin's load and the first world's start wrote to the log file.</summary>
    protected static string LoadLog { get; }

    /// <summary>Every log line of the current test.</summary>
    protected static List<string> Logs { get; } = new();

    private sealed class Recorder : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs) => Logs.Add(eventArgs.ToString());

        public void Dispose()
        {
        }
    }

    protected InGame()
    {
        foreach (var key in Config.Keys.ToArray())
        {
            Config[key].BoxedValue = Config[key].DefaultValue;
        }
        GameHost.StartWorld();
        UnityEngine.Random.InitState(7);
        Logs.Clear();
    }

    protected static ConfigFile Config => Chainloader.PluginInfos[Plugin.PluginId].Instance.Config;

    protected static Player Player => Player.m_localPlayer;

    protected static List<string> Messages => MessageHud.instance.m_centerMessages;

    protected static void Set<T>(string section, string key, T value) =>
        ((ConfigEntry<T>)Config[new ConfigDefinition(section, key)]).Value = value;

    protected static T Spawn<T>(string prefab, Vector3 position) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponent<T>();

    /// <summary>The player throws the item at the target (or straight ahead) and the flight runs out.</summary>
    protected static void Throw(ItemDrop.ItemData item, Character target = null)
    {
        Player.EquipItem(item);
        Player.StartAttack(target, false);
        Engine.Run(5f);
    }

    /// <summary>The components of the type on every live object.</summary>
    protected static T[] Live<T>() where T : Component =>
        ((List<GameObject>)HarmonyLib.AccessTools.Field(typeof(Engine), "liveObjects").GetValue(null))
            .Select(go => go.GetComponent<T>()).Where(c => c != null).ToArray();

    /// <summary>Dropped capture balls in the world.</summary>
    protected static List<ItemDrop> Balls() =>
        Live<ItemDrop>().Where(d => d.name.StartsWith(Ball.CaptureBallItem.ItemName)).ToList();

    /// <summary>Puts a capture ball holding the contents in the player's inventory and returns it.</summary>
    protected static ItemDrop.ItemData GiveBall(Ball.BallContents contents)
    {
        var ball = Give(Ball.CaptureBallItem.ItemName);
        Ball.BallData.Write(ball.m_customData, contents);
        return ball;
    }

    /// <summary>Unloads the object and lets the scene make it again from its ZDO, as a zone reloading does.</summary>
    protected static T Reload<T>(Component component)
    {
        var zdo = component.GetComponent<ZNetView>().GetZDO();
        UnityEngine.Object.DestroyImmediate(component.gameObject);
        Engine.Step();
        return ZNetScene.instance.FindInstance(zdo).GetComponent<T>();
    }

    /// <summary>Puts one of the item in the player's inventory and returns it.</summary>
    protected static ItemDrop.ItemData Give(string prefab)
    {
        Player.GetInventory().AddItem(ZNetScene.instance.GetPrefab(prefab), 1);
        return Player.GetInventory().GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
    }
}
