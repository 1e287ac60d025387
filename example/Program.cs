// The host's part, as the game does it: boot the game, let BepInEx load Jotunn and then this mod from their
// assemblies, start a world with a local player and run it for a second. The log goes to the console and
// to BepInEx/LogOutput.log; the mod's settings to BepInEx/config/lorrilor.mods.CreaturesCatch.cfg.
using BepInEx.Bootstrap;
using UnityEngine;

GameHost.Boot();
Chainloader.Initialize("BepInEx");
Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(CreaturesCatch.Plugin).Assembly);
GameHost.StartWorld();
Engine.Run(1f);
Debug.Log($"World started: {Player.m_localPlayer.name} at {Player.m_localPlayer.transform.position}, "
    + $"{ZNetScene.instance.m_prefabs.Count} prefabs, {ObjectDB.instance.m_recipes.Count} recipes.");
