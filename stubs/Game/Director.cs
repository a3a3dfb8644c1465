// Stand-in for the game's enemy director and enemy setups: the three tiers, the level's enemy amount and list, and the enemies spawned in the level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemySetup> enemyList = new List<EnemySetup>();
    public List<EnemySetup> enemyListCurrent = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    public int totalAmount;

    /// <summary>Stand-in flag for the host: SemiFunc.EnemySpawnIdlePause answers it.</summary>
    public bool spawnIdlePause;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
    }

    /// <summary>The director's own start has nothing to do here; other plug-ins patch it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
    }

    /// <summary>Three enemies, drawn at random from tiers 3, 2 and 1 in turn (empty tiers skipped).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        totalAmount = 3;
        var tiers = new List<List<EnemySetup>>();
        foreach (var tier in new[] { enemiesDifficulty3, enemiesDifficulty2, enemiesDifficulty1 })
            if (tier.Count > 0) tiers.Add(tier);
        enemyList.Clear();
        for (int i = 0; i < totalAmount && tiers.Count > 0; i++)
        {
            var tier = tiers[i % tiers.Count];
            enemyList.Add(tier[Random.Range(0, tier.Count)]);
        }
        enemyListCurrent = new List<EnemySetup>(enemyList);
    }
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
    public bool levelsCompletedCondition;
    public int levelsCompletedMin;
    public int levelsCompletedMax = 10;
}

public class RarityPreset
{
    public string name;
}

public class PrefabRef
{
    public string ResourcePath;
    public GameObject Prefab;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}
