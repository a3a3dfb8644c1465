// Stand-in for the game's helper functions: the network role, the level, its points and players, and the director's answers to its enemies.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);

    public static bool RunIsLevel()
    {
        var level = LevelGenerator.Instance;
        var run = RunManager.instance;
        return level && level.Generated && run && !run.levelIsShop && !run.levelIsLobby;
    }

    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position)
    {
        PlayerAvatar nearest = null;
        foreach (var p in PlayerGetList())
        {
            if (!p || p.isDisabled) continue;
            float d = Vector3.Distance(p.transform.position, position);
            if (d <= range) { range = d; nearest = p; }
        }
        return nearest;
    }

    /// <summary>A random level point within minDistance..maxDistance of the position.</summary>
    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance) =>
        RandomPoint(lp => Within(Vector3.Distance(lp.transform.position, position), minDistance, maxDistance));

    /// <summary>A random level point whose nearest player is within minDistance..maxDistance.</summary>
    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool b4) =>
        RandomPoint(lp => Within(NearestPlayer(lp.transform.position), minDistance, maxDistance));

    /// <summary>Of the level points at least minDistance from the position, the one furthest from every player.</summary>
    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance)
    {
        LevelPoint best = null;
        float bestDistance = -1f;
        foreach (var lp in LevelGenerator.Instance.LevelPathPoints)
        {
            if (!lp || Vector3.Distance(lp.transform.position, position) < minDistance) continue;
            float d = NearestPlayer(lp.transform.position);
            if (d > bestDistance) { bestDistance = d; best = lp; }
        }
        return best;
    }

    static bool Within(float d, float min, float max) => d >= min && d <= max;

    static float NearestPlayer(Vector3 position)
    {
        float nearest = float.PositiveInfinity;
        foreach (var p in PlayerGetList())
            if (p && !p.isDisabled) nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, position));
        return nearest;
    }

    static LevelPoint RandomPoint(System.Predicate<LevelPoint> fits)
    {
        var pool = LevelGenerator.Instance.LevelPathPoints.FindAll(lp => lp && fits(lp));
        return pool.Count > 0 ? pool[Random.Range(0, pool.Count)] : null;
    }

    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent);

    /// <summary>The director accepts every spawn.</summary>
    public static bool EnemySpawn(Enemy enemy) => true;

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance.spawnIdlePause;

    public static bool EnemyForceLeave(Enemy enemy)
    {
        bool leave = enemy.forceLeave;
        enemy.forceLeave = false;
        return leave;
    }

    public static void EnemyLeaveStart(Enemy enemy)
    {
        enemy.leaving = true;
    }

    /// <summary>No carts here.</summary>
    public static void EnemyCartJump(Enemy enemy)
    {
    }

    public static void EnemyCartJumpReset(Enemy enemy)
    {
    }
}
