// Stand-in for REPOLib: enemy content, its registration, and the plug-in that adds registered enemies to the director's tiers at Start.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects = new List<GameObject>();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Modules
{
    using REPOLib.Objects.Sdk;

    public static class Enemies
    {
        internal static readonly List<EnemySetup> Registered = new List<EnemySetup>();

        public static void RegisterEnemy(EnemyContent enemyContent)
        {
            var setup = enemyContent.Setup;
            foreach (var prefab in enemyContent.SpawnObjects)
            {
                string path = "Enemies/" + prefab.name;
                Resources.Add(path, prefab);
                setup.spawnObjects.Add(new PrefabRef { ResourcePath = path, Prefab = prefab });
            }
            Registered.Add(setup);
        }
    }
}

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            new Harmony("REPOLib").Patch(AccessTools.Method(typeof(EnemyDirector), "Start"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(DirectorStart)));
        }

        static void DirectorStart(EnemyDirector __instance)
        {
            foreach (var setup in Modules.Enemies.Registered)
            {
                var parent = setup.spawnObjects.Count > 0 && setup.spawnObjects[0].Prefab ? setup.spawnObjects[0].Prefab.GetComponent<EnemyParent>() : null;
                if (!parent) continue;
                var tier = parent.difficulty == EnemyParent.Difficulty.Difficulty1 ? __instance.enemiesDifficulty1
                    : parent.difficulty == EnemyParent.Difficulty.Difficulty2 ? __instance.enemiesDifficulty2 : __instance.enemiesDifficulty3;
                if (!tier.Contains(setup)) tier.Add(setup);
            }
        }
    }
}
