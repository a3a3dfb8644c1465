// Jobs 1 to 4: loading the plug-in, registering the creature, and the spawn settings.
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Dalvitro.Tests;

public class LoadingTests
{
    /// <summary>
    /// Awake is not public, so it is found by name through AccessTools.Method. Its Harmony patch
    /// owners show whether the plug-in patched it.
    /// </summary>
    static readonly MethodBase DirectorAwake = AccessTools.Method(typeof(EnemyDirector), "Awake");

    /// <summary>
    /// Unity's bool conversion on a component is false when the component is missing. A single
    /// object with either helper makes this true.
    /// </summary>
    static bool Helpers() => GameObject.all.Any(g => g.GetComponent<LgTestBoost>() || g.GetComponent<LgTestSpawns>());

    [Fact]
    public void LoadBindsEverySettingLoadsTheBundlePatchesAndCreatesTheHelpers()
    {
        // Health 9999 is written to the config. After loading, both the bound value and the file
        // read 5000, so the out-of-range value is replaced and saved back.
        Host.Reset("[Combat]", "Health = 9999", "[Debug]", "TestGuns = 4");
        var log = Host.Log(Host.LoadPlugins);

        Assert.Contains("[Info   :Dalvitro] Dalvitro 1.0.0 loaded. Mos u kthe.", log);
        Assert.Equal(5000, LgPlugin.Health.Value);
        Assert.Equal(4, LgPlugin.TestGuns.Value);
        // Every static non-public ConfigEntry field must produce one "word = " line in the file.
        // Equal counts mean no setting was left unbound or unwritten.
        var settings = typeof(LgPlugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Count(f => f.FieldType.Name.StartsWith("ConfigEntry"));
        var file = File.ReadAllText(Host.ConfigFile);
        Assert.Equal(settings, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("Health = 5000", file);
        Assert.True(LgPlugin.Bundle);
        Assert.Contains(LgPlugin.Guid, Harmony.GetPatchInfo(DirectorAwake).Owners);
        Assert.True(Helpers());
    }

    [Fact]
    public void WithoutTheBundleTheErrorIsLoggedAndNothingIsPatchedOrCreated()
    {
        Host.Reset();
        // The bundle is a file named "dalvitro" next to the plug-in assembly. The finally block
        // moves it back even if loading throws, so later tests still find it.
        string bundle = Path.Combine(Path.GetDirectoryName(typeof(LgPlugin).Assembly.Location), "dalvitro");
        File.Move(bundle, bundle + ".away");
        string log;
        try { log = Host.Log(Host.LoadPlugins); }
        finally { File.Move(bundle + ".away", bundle); }

        Assert.Contains("[Error  :Dalvitro] Could not load asset bundle at " + bundle, log);
        Assert.DoesNotContain("loaded. Mos u kthe.", log);
        // Harmony.GetPatchInfo returns null for a method with no patches. The empty array lets
        // DoesNotContain run in that case too.
        Assert.DoesNotContain(LgPlugin.Guid, (System.Collections.Generic.IEnumerable<string>)Harmony.GetPatchInfo(DirectorAwake)?.Owners ?? new string[0]);
        Assert.False(Helpers());
    }

    [Fact]
    public void TheDirectorsAwakeRegistersTheCreatureBuiltFromTheHunter()
    {
        var director = Host.Scene(true);
        var root = LgFactory.Template.transform;
        var parent = root.GetComponent<EnemyParent>();
        // The template is checked before any step, so these values are set on the copy when the
        // director wakes.
        Assert.Equal(("Dalvitro", EnemyParent.Difficulty.Difficulty3, 60f, 100f),
            (parent.enemyName, parent.difficulty, parent.SpawnedTimeMin, parent.SpawnedTimeMax));
        var controller = root.Find("Enable/Controller");
        var visuals = root.Find("Enable/[VISUALS]");
        Assert.True(controller.GetComponent<LgAI>());
        // The Hunter's AI, animation and Animator are removed. The creature's own neck, model and
        // kill-look parts take their place.
        Assert.False(controller.GetComponent<EnemyHunter>());
        Assert.False(visuals.GetComponent<EnemyHunterAnim>() || visuals.GetComponent<Animator>());
        Assert.True(visuals.Find("Lg") && visuals.Find("Neck").GetComponent<LgNeck>() && visuals.Find("Kill Look"));
        Assert.True(visuals.Find("Mesh/Hurt Flash Proxy").GetComponent<MeshRenderer>());
        Assert.Equal(10f, visuals.Find("Settle Dust").GetComponent<ParticleSystem>().emission.GetBurst(0).count.constant);
        Assert.False(root.Find("Always Active/Death Effect/Particle Boot Left"));
        // The Valuable Thrower's eyes are copied, then the creature's own set.
        var vision = controller.GetComponent<EnemyVision>();
        // A value of 0.3 differs from the default 0.4 seen when the Valuable Thrower is missing.
        // This shows the creature's own vision settings were applied after the copy.
        Assert.Equal((0.3f, 18f), (vision.VisionDotStanding, vision.VisionDistance));
        // The creature has 200 health, where the Hunter's own value (seen below with Health = -1)
        // is 350.
        Assert.Equal(200, controller.GetComponent<EnemyHealth>().health);
        Assert.Equal(LgPlugin.RoamSpeed.Value, controller.GetComponent<UnityEngine.AI.NavMeshAgent>().speed);
        // The true argument includes inactive children, so the mesh is found even when it is
        // disabled.
        Assert.All(visuals.Find("Lg").GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials,
            m => Assert.Equal(GameContent.EnemyShader(), m.shader));
        Assert.Equal(3, LgSounds.Count(Bank.Tell));
        Assert.Equal("Rarity Rare", LgFactory.Setup.rarityPreset.name);

        // The setup shows up in tier 3 only after one step. Generate then spawns one Dalvitro
        // whose Enemy carries LgAI.
        Engine.Step(0.02f);
        Assert.Contains(LgFactory.Setup, director.enemiesDifficulty3);
        LevelGenerator.Instance.Generate();
        Assert.Contains(director.enemiesSpawned, p => p.enemyName == "Dalvitro" && p.Enemy.GetComponent<LgAI>());
    }

    [Fact]
    public void RegistrationRules()
    {
        // Disabled: nothing is registered.
        var director = Host.Scene(true, "[General]", "Enabled = false");
        Engine.Step(0.02f);
        Assert.Null(LgFactory.Setup);
        // When the creature is disabled, tier 3 keeps exactly the game's two entries.
        Assert.Equal(new[] { "Enemy - Hunter", "Enemy - Slow Walker" }, director.enemiesDifficulty3.Select(s => s.name));

        // Health -1 is the Hunter's own.
        Host.Scene(true, "[Combat]", "Health = -1");
        Assert.Equal(350, LgFactory.Template.GetComponentInChildren<EnemyHealth>(true).health);

        // No Hunter: the error, and nothing registered.
        Host.Reset();
        GameContent.Singletons();
        var setups = GameContent.Setups();
        Host.LoadPlugins();
        // The director is built without setups[0], and the expected error names the Hunter as the
        // missing base enemy.
        var log = Host.Log(() => GameContent.Director(setups[1], setups[2]));
        Assert.Contains("[Error  :Dalvitro] Base enemy 'Enemy - Hunter' not found", log);
        Assert.Null(LgFactory.Setup);

        // No Valuable Thrower: a warning, and the default eyes.
        Host.Reset();
        GameContent.Singletons();
        setups = GameContent.Setups();
        Host.LoadPlugins();
        // Here setups[1] is left out. The setup is still registered, but vision keeps its default
        // 0.4.
        log = Host.Log(() => GameContent.Director(setups[0], setups[2]));
        Assert.Contains("[Warning:Dalvitro] Rugrat not found; Dalvitro's eyes use default settings.", log);
        Assert.Equal(0.4f, LgFactory.Template.GetComponentInChildren<EnemyVision>(true).VisionDotStanding);
        Assert.NotNull(LgFactory.Setup);
    }

    [Fact]
    public void OnlyDalvitroSpawnsFillsEveryTierAndItsCountOnlyLowersTheAmount()
    {
        var director = Host.Scene(true, "[Debug]", "OnlyDalvitroSpawns = true", "OnlyDalvitroCount = 2");
        Engine.Step(0.02f);
        foreach (var tier in new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 })
            Assert.Equal(new[] { LgFactory.Setup }, tier);
        LevelGenerator.Instance.Generate();
        // The amount is the smaller of the game's roll and OnlyDalvitroCount. With a roll of 3, a
        // count of 2 gives 2, while a count of 5 below still gives 3.
        Assert.Equal(2, director.totalAmount);
        Assert.Equal(new[] { "Dalvitro", "Dalvitro" }, director.enemiesSpawned.Select(p => p.enemyName));

        director = Host.Scene(true, "[Debug]", "OnlyDalvitroSpawns = true", "OnlyDalvitroCount = 5");
        Engine.Step(0.02f);
        director.AmountSetup();
        Assert.Equal(3, director.totalAmount);
    }

    /// <summary>A started director whose tiers hold what the case needs; the creature not among them unless asked.</summary>
    static EnemyDirector Director(int levelsCompleted, bool tier3, bool tier1, bool creatureInTier3 = false)
    {
        var director = Host.Scene(true);
        Engine.Step(0.02f);
        RunManager.instance.levelsCompleted = levelsCompleted;
        // The creature is first removed from tier 3, so each case starts without it. Setting
        // creatureInTier3 then makes tier 3 hold only the creature.
        director.enemiesDifficulty3.Remove(LgFactory.Setup);
        if (!tier3) director.enemiesDifficulty3.Clear();
        if (!tier1) director.enemiesDifficulty1.Clear();
        if (creatureInTier3) director.enemiesDifficulty3 = new() { LgFactory.Setup };
        return director;
    }

    [Fact]
    public void TheFirstLevelGetsHimOnceInPlaceOfATierThreeEnemyElseTheFirstElseAdded()
    {
        // On level 0 with both tiers filled, the creature takes the first slot in both enemyList
        // and enemyListCurrent. It appears exactly once, and the Valuable Thrower stays second.
        var d = Director(0, true, true);
        d.AmountSetup();
        Assert.Equal(LgFactory.Setup, d.enemyList[0]);
        Assert.Equal(LgFactory.Setup, d.enemyListCurrent[0]);
        Assert.Equal("Enemy - Valuable Thrower", d.enemyList[1].name);
        Assert.Single(d.enemyList, LgFactory.Setup);

        // With no tier-3 enemies, the creature replaces the first entry. The list keeps three
        // entries and totalAmount stays 3.
        d = Director(0, false, true);
        d.AmountSetup();
        Assert.Equal(new[] { "Enemy - Dalvitro", "Enemy - Valuable Thrower", "Enemy - Valuable Thrower" }, d.enemyList.Select(s => s.name));
        Assert.Equal(3, d.totalAmount);

        // With neither tier filled, the creature is added as the only entry, while totalAmount
        // reads 4.
        d = Director(0, false, false);
        d.AmountSetup();
        Assert.Equal(new[] { LgFactory.Setup }, d.enemyList);
        Assert.Equal(new[] { LgFactory.Setup }, d.enemyListCurrent);
        Assert.Equal(4, d.totalAmount);

        // Already rolled into the level: not added again.
        d = Director(0, false, true, true);
        // The "guaranteed" log line is absent, which shows that path was skipped.
        Assert.DoesNotContain("guaranteed", Host.Log(d.AmountSetup));
        Assert.Equal(3, d.totalAmount);

        // A later level is left as the game rolled it.
        d = Director(1, true, true);
        d.AmountSetup();
        Assert.DoesNotContain(LgFactory.Setup, d.enemyList);
    }
}
