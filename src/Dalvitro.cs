/*
 * Registers a custom enemy mod with BepInEx and patches the game's EnemyDirector. Awake binds
 * every config entry, then loads the asset bundle that sits next to the plugin DLL. Only if that
 * load succeeds does it apply the Harmony patches and create the two test helper objects. The
 * Awake patch hands each EnemyDirector to LgFactory.TryRegister. The Start and AmountSetup patches
 * read LgFactory.Setup and do nothing while it is unset: Start can narrow every tier list to
 * Dalvitro, and AmountSetup guarantees him in the first level and can cap the enemy count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

using Random = UnityEngine.Random;

namespace Dalvitro
{
    /// <summary>
    /// The constants feed the plugin attribute, and Guid also names the Harmony instance that
    /// applies the patches in Awake.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class LgPlugin : BaseUnityPlugin
    {
        public const string Guid = "dalvitro.grave";
        public const string Name = "Dalvitro";
        public const string Version = "1.0.0";

        /// <summary>
        /// Log is set at the start of Awake, and every static helper in the mod logs through it, so
        /// they all rely on the plugin having awoken first.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Bundle is null or destroyed when loading fails, and in that case Awake returns before
        /// anything is patched.
        /// </summary>
        internal static AssetBundle Bundle;

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// Every ConfigEntry field stays null until Awake binds it, so code that reads .Value must
        /// not run before the plugin has awoken.
        /// </summary>
        internal static ConfigEntry<int> Health;
        internal static ConfigEntry<int> BiteDamage;
        internal static ConfigEntry<float> StrikeRange;
        internal static ConfigEntry<float> StrikeCooldownMin;
        internal static ConfigEntry<float> StrikeCooldownMax;
        internal static ConfigEntry<float> RoamSpeed;
        internal static ConfigEntry<float> HuntSpeed;
        internal static ConfigEntry<float> MaxGazeDistance;
        internal static ConfigEntry<int> PunishDamage;
        internal static ConfigEntry<float> StareLimit;
        internal static ConfigEntry<float> TooClose;
        internal static ConfigEntry<float> LoseSightTime;
        internal static ConfigEntry<float> SearchTime;
        internal static ConfigEntry<float> HearingMultiplier;
        internal static ConfigEntry<bool> DoorAmbush;
        internal static ConfigEntry<float> DoorCooldown;
        internal static ConfigEntry<float> HideTime;
        internal static ConfigEntry<float> TestRespawnTime;

        internal static ConfigEntry<float> VanishTime;
        internal static ConfigEntry<float> ListenMin;
        internal static ConfigEntry<float> ListenMax;
        internal static ConfigEntry<float> SearchSpeed;

        internal static ConfigEntry<float> DoorRange;

        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> Whispers;

        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> DebugOnlyDalvitro;
        internal static ConfigEntry<bool> FirstLevelGuarantee;
        internal static ConfigEntry<int> DebugDalvitroCount;
        internal static ConfigEntry<int> TestPlayerHealth;
        internal static ConfigEntry<int> TestPlayerStamina;
        internal static ConfigEntry<int> TestGuns;

        /// <summary>
        /// Config is bound before the bundle is loaded, so the settings file is written and
        /// readable even when the bundle is missing. On that failure Awake returns early, and no
        /// EnemyDirector patch and neither test helper ever exists.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true, "Add Dalvitro to the tier 3 enemy pool.");

            // With AcceptableValueRange, BepInEx clamps values outside the range. A Health of 9000
            // in the file is read back as 5000.
            Health = Config.Bind("Combat", "Health", 200,
                new ConfigDescription("Dalvitro's health. -1 = the same as the game's Huntsman.",
                    new AcceptableValueRange<int>(-1, 5000)));
            BiteDamage = Config.Bind("Combat", "BiteDamage", 100,
                new ConfigDescription("Damage of his bite when he catches you from behind. Afterwards he stays in the room.",
                    new AcceptableValueRange<int>(0, 500)));
            PunishDamage = Config.Bind("Combat", "PunishDamage", 50,
                new ConfigDescription("Damage of his bite when you stare at him too long, touch him, grab him, get too close, or hide " +
                    "right under his nose. Afterwards he vanishes somewhere far away.",
                    new AcceptableValueRange<int>(0, 500)));
            StrikeRange = Config.Bind("Combat", "StrikeRange", 3.2f,
                new ConfigDescription("How close (m) he must get before his neck can strike.",
                    new AcceptableValueRange<float>(1.5f, 5f)));
            StrikeCooldownMin = Config.Bind("Combat", "StrikeCooldownMin", 15f,
                "After a strike he backs off: shortest time (s) before he hunts again.");
            StrikeCooldownMax = Config.Bind("Combat", "StrikeCooldownMax", 25f,
                "Longest time (s) before he hunts again after a strike.");
            RoamSpeed = Config.Bind("Movement", "RoamSpeed", 3.2f, "His speed when nobody looks and he is not hunting anyone.");
            HuntSpeed = Config.Bind("Movement", "HuntSpeed", 5.5f, "His speed when nobody looks and he is closing in on someone.");
            MaxGazeDistance = Config.Bind("Gaze", "MaxGazeDistance", 60f, "Up to how far away (m) a player looking at him freezes him.");

            StareLimit = Config.Bind("Gaze", "StareLimit", 15f,
                new ConfigDescription("Look at him without a break for longer than this (s) and your view glitches: he is in your " +
                    "face and bites.",
                    new AcceptableValueRange<float>(2f, 60f)));
            TooClose = Config.Bind("Combat", "TooCloseDistance", 1.6f,
                new ConfigDescription("Come closer to him than this (m) and he bites.",
                    new AcceptableValueRange<float>(0f, 3f)));
            LoseSightTime = Config.Bind("Senses", "LoseSightTime", 3f,
                "Out of his sight for longer than this (s), he stops following you and goes to where he last saw you.");
            SearchTime = Config.Bind("Senses", "SearchTime", 2f,
                "How long (s) he looks around that spot before he gives up and vanishes.");
            HearingMultiplier = Config.Bind("Senses", "HearingMultiplier", 1.5f,
                new ConfigDescription("How much further than other monsters he hears noise.",
                    new AcceptableValueRange<float>(1f, 6f)));
            DoorAmbush = Config.Bind("Senses", "DoorAmbush", true,
                "When he hears you from another room he appears in one of the doorways of your room, with a short sound.");
            DoorCooldown = Config.Bind("Senses", "DoorCooldown", 20f,
                "Shortest time (s) between two doorway appearances.");
            HideTime = Config.Bind("Senses", "HideTime", 10f,
                "After he loses sight of you (or vanishes), how long (s) you have to hide before his hearing can bring him to your " +
                "doorway.");
            DoorRange = Config.Bind("Senses", "DoorRange", 25f,
                "He only appears in the doorway of someone this close to him (m).");
            VanishTime = Config.Bind("Behaviour", "VanishTime", 20f,
                "When he vanishes he is gone from the level for this long (s) before he comes back.");
            ListenMin = Config.Bind("Behaviour", "ListenMin", 12f,
                "Between hunts he stands in a room listening: shortest time (s) before he moves to another room.");
            ListenMax = Config.Bind("Behaviour", "ListenMax", 20f, "Longest time (s) he listens in one room.");
            SearchSpeed = Config.Bind("Movement", "SearchSpeed", 2.5f,
                "His speed when he has lost sight of you and goes to where he saw you last.");

            Volume = Config.Bind("Audio", "Volume", 1f,
                new ConfigDescription("Volume of all his sounds.", new AcceptableValueRange<float>(0f, 1.5f)));
            Whispers = Config.Bind("Audio", "Whispers", true, "He sometimes whispers in Albanian while nobody is looking.");

            DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log state changes.");
            FirstLevelGuarantee = Config.Bind("Spawning", "GuaranteedInFirstLevel", true,
                "Dalvitro is always one of the monsters in the first level of a run (he replaces one of them).");
            DebugOnlyDalvitro = Config.Bind("Debug", "OnlyDalvitroSpawns", false,
                "TESTING ONLY: replace every enemy in every tier with Dalvitro.");
            // A value of 0 (or less) makes the amount patch leave the game's totalAmount alone.
            DebugDalvitroCount = Config.Bind("Debug", "OnlyDalvitroCount", 0,
                "TESTING ONLY, with OnlyDalvitroSpawns: how many spawn per level. 0 = the game's normal enemy amount.");
            TestPlayerHealth = Config.Bind("Debug", "TestPlayerHealth", 0,
                "TESTING ONLY (set by the host, applies to every player): max health and health at the start of each level. 0 = off.");
            TestPlayerStamina = Config.Bind("Debug", "TestPlayerStamina", 0,
                "TESTING ONLY (set by the host, applies to every player): max stamina. 0 = off.");
            TestGuns = Config.Bind("Debug", "TestGuns", 0,
                "TESTING ONLY (host): this many revolvers are put on the floor in front of the host at the start of each level. 0 = off.");
            TestRespawnTime = Config.Bind("Debug", "TestRespawnTime", 0f,
                "TESTING ONLY (host): after Dalvitro is killed he comes back this many seconds later. 0 = off (the game's normal " +
                "respawn time).");

            // The bundle must sit next to the plugin DLL under the bare name "dalvitro".
            string path = Path.Combine(Path.GetDirectoryName(Info.Location), "dalvitro");
            // LoadFromFile returns null when the file is missing or unreadable, and Unity's
            // implicit bool on the asset bundle catches that.
            Bundle = AssetBundle.LoadFromFile(path);
            if (!Bundle)
            {
                Log.LogError("Could not load asset bundle at " + path + " - Dalvitro will not spawn.");
                return;
            }

            // PatchAll scans this whole assembly for HarmonyPatch classes, so this is the point
            // where all three EnemyDirector patches below take effect.
            new Harmony(Guid).PatchAll(typeof(LgPlugin).Assembly);
            // Both Init calls create hidden objects that persist across scenes, and their Update
            // methods run for the rest of the session.
            LgTestBoost.Init();
            LgTestSpawns.Init();
            Log.LogInfo(Name + " " + Version + " loaded. Mos u kthe.");
        }

        /// <summary>
        /// Callers still build the message string even when DebugLogging is off. Only the write to
        /// the log is skipped.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (DebugLogging.Value) Log.LogInfo(msg);
        }
    }

    /// <summary>
    /// As a prefix, this hands the director to LgFactory.TryRegister before the game's own Awake
    /// body runs.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "Awake")]
    internal static class EnemyDirectorAwakePatch
    {
        [HarmonyPrefix]
        static void Prefix(EnemyDirector __instance)
        {
            LgFactory.TryRegister(__instance);
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "Start")]
    internal static class EnemyDirectorStartPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after other mods' postfixes, so its one-entry lists
        /// are the ones that stay.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(EnemyDirector __instance)
        {
            if (!LgPlugin.DebugOnlyDalvitro.Value || !LgFactory.Setup) return;
            // Each tier gets its own new list holding only LgFactory.Setup. Whatever the game or
            // other mods put in the tier lists is dropped.
            __instance.enemiesDifficulty1 = new List<EnemySetup> { LgFactory.Setup };
            __instance.enemiesDifficulty2 = new List<EnemySetup> { LgFactory.Setup };
            __instance.enemiesDifficulty3 = new List<EnemySetup> { LgFactory.Setup };
            LgPlugin.Log.LogWarning("OnlyDalvitroSpawns is ON: every enemy will be Dalvitro.");
        }
    }

    [HarmonyPatch(typeof(EnemyDirector), "AmountSetup")]
    internal static class EnemyDirectorAmountPatch
    {
        /// <summary>
        /// This runs after the game's AmountSetup, working on the enemyList, enemyListCurrent and
        /// totalAmount that the call left behind.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void Postfix(EnemyDirector __instance)
        {
            // The first-level guarantee runs before the debug check, so it applies whether or not
            // OnlyDalvitroSpawns is on.
            FirstLevel(__instance);
            int count = LgPlugin.DebugDalvitroCount.Value;
            // The cap can only lower the count. With count 2, a normal total of 6 becomes 2, while
            // a total of 1 stays 1.
            if (!LgPlugin.DebugOnlyDalvitro.Value || !LgFactory.Setup || count <= 0 || __instance.totalAmount <= count) return;
            __instance.totalAmount = count;
            LgPlugin.Log.LogWarning(string.Format("OnlyDalvitroCount: spawning {0} Dalvitro this level.", count));
        }

        // Only in the first level of a run (levelsCompleted == 0). He replaces
        // one of the level's monsters, or joins the level if it has none.
        static void FirstLevel(EnemyDirector d)
        {
            EnemySetup lg = LgFactory.Setup;
            // The method bails out when the guarantee is off, the setup is missing, there is no
            // RunManager, or any level has already been completed.
            if (!LgPlugin.FirstLevelGuarantee.Value || !lg || !RunManager.instance || RunManager.instance.levelsCompleted != 0) return;
            List<EnemySetup> list = d.enemyList;
            // If the game already picked him, nothing changes, so he is never added twice.
            if (list.Contains(lg)) return;

            // Give up one from the third tier if there is one, else the first,
            // keeping the size of the enemy groups.
            int swap = list.FindIndex(delegate (EnemySetup e)
            {
                // The predicate finds the first non-null entry that also belongs to the tier 3
                // list.
                return e && d.enemiesDifficulty3.Contains(e);
            });
            // With no tier 3 entry, index 0 is used, and an empty list gives -1.
            if (swap < 0) swap = list.Count > 0 ? 0 : -1;
            if (swap < 0)
            {
                // With an empty list he is appended to both lists and totalAmount rises by one,
                // keeping the count in step with the added entry.
                list.Add(lg);
                d.enemyListCurrent.Add(lg);
                d.totalAmount++;
            }
            else
            {
                // The index in enemyListCurrent is looked up before list[swap] is overwritten,
                // while the old entry can still be found; only its first occurrence is replaced.
                // For example, list [A, B(tier 3), C] and current [B, C] become [A, lg, C] and
                // [lg, C].
                int inCurrent = d.enemyListCurrent.IndexOf(list[swap]);
                list[swap] = lg;
                if (inCurrent >= 0) d.enemyListCurrent[inCurrent] = lg;
            }
            LgPlugin.Log.LogInfo("Dalvitro is guaranteed in the first level.");
        }
    }
}
