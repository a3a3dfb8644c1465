// The start: the host's part, the game and BepInEx, and no more. It builds a small level, loads REPOLib and then
// the plug-in on a GameObject as BepInEx would, lets the director awake and start, generates the level and runs it.
using System;
using System.Globalization;
using BepInEx;
using Dalvitro;
using UnityEngine;

static class Program
{
    static void Main(string[] args)
    {
        float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 30f;

        GameContent.Singletons();
        var setups = GameContent.Setups();
        var hall = GameContent.Room("Hall", Vector3.zero, new Vector3(12f, 3f, 12f), false,
            new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, -4f), new Vector3(0f, 0f, 4f), new Vector3(5.5f, 0f, 0f));
        var office = GameContent.Room("Office", new Vector3(14f, 0f, 0f), new Vector3(12f, 3f, 12f), false,
            new Vector3(8.5f, 0f, 0f), new Vector3(14f, 0f, 4f), new Vector3(18f, 0f, -4f), new Vector3(18f, 0f, 4f));
        GameContent.Door(hall.GetComponentsInChildren<LevelPoint>()[3], office.GetComponentsInChildren<LevelPoint>()[0]);
        // The wall between the rooms, with the doorway at z = 0.
        GameContent.Wall(new Vector3(7f, 1.5f, -3.5f), new Vector3(0.2f, 3f, 5f));
        GameContent.Wall(new Vector3(7f, 1.5f, 3.5f), new Vector3(0.2f, 3f, 5f));
        GameContent.Player("Host", new Vector3(-3f, 0f, -3f), true);
        GameContent.Player("Guest", new Vector3(3f, 0f, 3f), false);

        // BepInEx's part: the plug-ins live on one kept object, REPOLib first as Dalvitro's hard dependency.
        var bepinex = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(bepinex);
        bepinex.AddComponent<REPOLib.Plugin>();
        bepinex.AddComponent<LgPlugin>();
        Console.WriteLine("Settings: " + System.IO.Path.Combine(Paths.ConfigPath, LgPlugin.Guid + ".cfg"));

        GameContent.Director(setups);
        Engine.Step(0.02f);
        LevelGenerator.Instance.Generate();
        Engine.Run(seconds);

        foreach (var parent in EnemyDirector.instance.enemiesSpawned)
        {
            var ai = parent.Enemy ? parent.Enemy.GetComponent<LgAI>() : null;
            Console.WriteLine("Spawned: " + parent.enemyName + (ai ? ", state " + ai.currentState : ""));
        }
    }
}
