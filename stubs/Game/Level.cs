// Stand-in for the game's level: the generator that spawns the level's enemies, its level points and room volumes, and the run and stats managers.
using System.Collections.Generic;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    void Awake()
    {
        Instance = this;
    }

    /// <summary>Sets the director's amount and list, then spawns the first totalAmount setups away from the players.</summary>
    public void Generate()
    {
        var director = EnemyDirector.instance;
        director.AmountSetup();
        for (int i = 0; i < director.totalAmount && i < director.enemyList.Count; i++)
            foreach (var spawn in director.enemyList[i].spawnObjects)
            {
                var point = SpawnPoint();
                var prefab = Resources.Load<GameObject>(spawn.ResourcePath);
                var parent = Instantiate(prefab, point ? point.transform.position : Vector3.zero, Quaternion.identity).GetComponent<EnemyParent>();
                director.enemiesSpawned.Add(parent);
                parent.Spawn();
            }
        Generated = true;
    }

    /// <summary>A random level point at least 10 m from every player, else the one furthest from them.</summary>
    internal static LevelPoint SpawnPoint() =>
        SemiFunc.LevelPointGetPlayerDistance(Vector3.zero, 10f, float.PositiveInfinity, false)
        ?? SemiFunc.LevelPointGetFurthestFromPlayer(Vector3.zero, 0f);
}

public class LevelPoint : MonoBehaviour
{
    public RoomVolume Room;
    public bool ModuleConnect;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();
}

/// <summary>A room: the box of the trigger BoxCollider on its object.</summary>
public class RoomVolume : MonoBehaviour
{
    internal static readonly List<RoomVolume> All = new List<RoomVolume>();

    public bool Truck;

    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    internal bool Contains(Vector3 point)
    {
        var box = GetComponent<BoxCollider>();
        var d = point - transform.TransformPoint(box.center);
        return Mathf.Abs(d.x) <= box.size.x / 2f && Mathf.Abs(d.y) <= box.size.y / 2f && Mathf.Abs(d.z) <= box.size.z / 2f;
    }
}

/// <summary>Keeps the rooms whose box holds its position.</summary>
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new List<RoomVolume>();

    void Update()
    {
        CurrentRooms.Clear();
        foreach (var room in RoomVolume.All)
            if (room.Contains(transform.position)) CurrentRooms.Add(room);
    }
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public int levelsCompleted;
    /// <summary>Stand-in flags: what kind of level this is (SemiFunc.RunIsLevel is false in a shop or the lobby).</summary>
    public bool levelIsShop;
    public bool levelIsLobby;

    void Awake()
    {
        instance = this;
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    void Awake()
    {
        instance = this;
    }
}

public class Item : ScriptableObject
{
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
}

public class ValuableObject : MonoBehaviour
{
}
