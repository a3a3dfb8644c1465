// The host's part for the tests, as the start (example/Program.cs) does it: a level from GameContent, REPOLib and the
// plug-in on a GameObject, the director awake and started, the level generated. Each scene starts from a clean slate.
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvitro.Tests;

internal static class Host
{
    internal static readonly string ConfigDir = Path.Combine(System.AppContext.BaseDirectory, "config");
    internal static string ConfigFile => Path.Combine(ConfigDir, LgPlugin.Guid + ".cfg");

    internal static PlayerAvatar Me, Other;

    /// <summary>Clears every object, patch and static state of the last scene, and writes the settings file with the
    /// given lines, as a user would edit it.</summary>
    internal static void Reset(params string[] config)
    {
        foreach (var g in GameObject.all.Where(g => !g.transform.parent).ToArray())
            Object.DestroyImmediate(g);
        Engine.pending.Clear();
        new Harmony(LgPlugin.Guid).UnpatchAll(LgPlugin.Guid);
        new Harmony("REPOLib").UnpatchAll("REPOLib");
        AccessTools.Field(typeof(LgFactory), "attempted").SetValue(null, false);
        LgFactory.Template = null;
        LgFactory.Setup = null;
        REPOLib.Modules.Enemies.Registered.Clear();
        PhotonNetwork.InRoom = false;
        PhotonNetwork.SetMasterClient(PhotonNetwork.LocalPlayer);
        PhotonNetwork.Outbox.Clear();
        Random.InitState(7);
        Paths.ConfigPath = ConfigDir;
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllLines(ConfigFile, config);
    }

    /// <summary>BepInEx's part: REPOLib, then the plug-in, on one kept object.</summary>
    internal static void LoadPlugins()
    {
        var bepinex = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(bepinex);
        bepinex.AddComponent<REPOLib.Plugin>();
        bepinex.AddComponent<LgPlugin>();
    }

    /// <summary>Two rooms joined by a doorway, the local host at the origin looking along +z and another player,
    /// the plug-ins loaded, the director awake with the game's tiers. Only Dalvitro spawns unless others is true.</summary>
    internal static EnemyDirector Scene(bool others = false, params string[] config)
    {
        Reset(config.Concat(others ? new string[0] : new[] { "[Debug]", "OnlyDalvitroSpawns = true", "OnlyDalvitroCount = 1" }).ToArray());
        GameContent.Singletons();
        var setups = GameContent.Setups();
        var a = GameContent.Room("A", Vector3.zero, new Vector3(30f, 4f, 30f), false,
            new Vector3(-8f, 0f, -8f), new Vector3(8f, 0f, 8f), new Vector3(14f, 0f, 0f));
        var b = GameContent.Room("B", new Vector3(40f, 0f, 0f), new Vector3(30f, 4f, 30f), false,
            new Vector3(26f, 0f, 0f), new Vector3(40f, 0f, 0f), new Vector3(48f, 0f, 10f));
        GameContent.Door(a.GetComponentsInChildren<LevelPoint>()[2], b.GetComponentsInChildren<LevelPoint>()[0]);
        Me = GameContent.Player("Host", Vector3.zero, true);
        Other = GameContent.Player("Guest", new Vector3(-10f, 0f, -10f), false);
        LoadPlugins();
        return GameContent.Director(setups);
    }

    /// <summary>The scene, a frame so the director starts, then the level; returns the spawned creature.</summary>
    internal static LgAI Level(params string[] config)
    {
        Scene(false, config);
        Engine.Step(0.02f);
        LevelGenerator.Instance.Generate();
        return Creature();
    }

    internal static LgAI Creature() =>
        EnemyDirector.instance.enemiesSpawned.Select(p => p.Enemy.GetComponent<LgAI>()).FirstOrDefault(ai => ai);

    /// <summary>Runs frames until the condition holds, at most the given seconds; true if it held.</summary>
    internal static bool RunUntil(System.Func<bool> condition, float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            if (condition()) return true;
            Engine.Step(0.02f);
        }
        return condition();
    }

    /// <summary>Turns a player's eyes (and the local player's camera with them) towards a point.</summary>
    internal static void Look(PlayerAvatar p, Vector3 at)
    {
        var eyes = p.PlayerVisionTarget.VisionTransform;
        eyes.rotation = Quaternion.LookRotation(at - eyes.position);
    }

    /// <summary>What the action writes to the console: the plug-in's log lines.</summary>
    internal static string Log(System.Action action)
    {
        var was = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);
        try { action(); }
        finally { System.Console.SetOut(was); }
        return log.ToString();
    }

    /// <summary>The game's sighting event, raised as the game raises it.</summary>
    internal static void Sight(LgAI ai, PlayerAvatar p)
    {
        ai.enemy.Vision.onVisionTriggeredPlayer = p;
        ai.enemy.Vision.onVisionTriggered.Invoke();
    }

    /// <summary>Puts the creature at a point of the floor, facing the given way.</summary>
    internal static void Place(LgAI ai, Vector3 at, Vector3 facing)
    {
        ai.enemy.EnemyTeleported(at);
        ai.transform.rotation = Quaternion.LookRotation(facing);
        Engine.Step(0.02f);
    }
}
