// Stand-in for the game's enemy parts: the parent (spawn, despawn and their timers), the enemy, its navigation, body, health, vision and state events.
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyType { Normal, VeryHeavy }

public enum EnemyState { None, Spawn, Stunned, Despawn }

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    const float DespawnedTimeMin = 60f;
    const float DespawnedTimeMax = 120f;

    public string enemyName;
    public string enemyNameLocalized;
    public Difficulty difficulty;
    public float SpawnedTimeMin = 120f;
    public float SpawnedTimeMax = 240f;
    public GameObject EnableObject;
    public bool Spawned;
    public Enemy Enemy;
    public float SpawnedTimer;
    public float DespawnedTimer;

    void Awake()
    {
        Enemy = GetComponentInChildren<Enemy>(true);
    }

    /// <summary>A spawned enemy whose time is up is sent to despawn (its AI despawns it); a despawned one whose
    /// time is up spawns again at a level point away from the players.</summary>
    void Update()
    {
        if (Spawned)
        {
            SpawnedTimer -= Time.deltaTime;
            if (SpawnedTimer <= 0f && Enemy.CurrentState != EnemyState.Despawn) Enemy.CurrentState = EnemyState.Despawn;
        }
        else if (DespawnedTimer > 0f && (DespawnedTimer -= Time.deltaTime) <= 0f)
        {
            var point = LevelGenerator.SpawnPoint();
            if (point) Enemy.EnemyTeleported(point.transform.position);
            Spawn();
        }
    }

    public void Spawn()
    {
        EnableObject.SetActive(true);
        Spawned = true;
        SpawnedTimer = Random.Range(SpawnedTimeMin, SpawnedTimeMax);
        DespawnedTimer = 0f;
        Enemy.CurrentState = EnemyState.Spawn;
        Enemy.leaving = false;
        Enemy.Health.healthCurrent = Enemy.Health.health;
        Enemy.GetComponent<EnemyStateSpawn>().OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Enemy.GetComponent<EnemyStateDespawn>().OnDespawn.Invoke();
        EnableObject.SetActive(false);
        Spawned = false;
        Enemy.CurrentState = EnemyState.Despawn;
        DespawnedTimer = Random.Range(DespawnedTimeMin, DespawnedTimeMax);
    }

    public void DespawnedTimerSet(float time, bool b)
    {
        DespawnedTimer = time;
    }

    public void SpawnedTimerSet(float time)
    {
        SpawnedTimer = time;
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyType Type;
    public Transform KillLookAtTransform;
    public EnemyState CurrentState;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyVision Vision;
    public EnemyStateInvestigate StateInvestigate;
    public bool HasJump;
    public EnemyJump Jump;

    /// <summary>Stand-in flag for the host: SemiFunc.EnemyForceLeave answers it once and clears it.</summary>
    public bool forceLeave;
    /// <summary>Set by SemiFunc.EnemyLeaveStart, cleared at spawn.</summary>
    public bool leaving;

    void Awake()
    {
        Rigidbody = Part<EnemyRigidbody>();
        NavMeshAgent = Part<EnemyNavMeshAgent>();
        EnemyParent = GetComponentInParent<EnemyParent>();
        Health = Part<EnemyHealth>();
        Vision = Part<EnemyVision>();
        StateInvestigate = Part<EnemyStateInvestigate>();
        Jump = Part<EnemyJump>();
        HasJump = Jump;
    }

    /// <summary>On this object, else on the parent or under it (the siblings).</summary>
    T Part<T>() where T : Component
    {
        var part = GetComponent<T>();
        return part || !transform.parent ? part : transform.parent.GetComponentInChildren<T>(true);
    }

    public bool IsStunned() => CurrentState == EnemyState.Stunned;

    /// <summary>The controller goes to the navmesh under the position, the body to its height above it.</summary>
    public void EnemyTeleported(Vector3 position)
    {
        NavMeshAgent.Warp(position);
        Rigidbody.transform.position = transform.position + Vector3.up * Rigidbody.height;
        Rigidbody.transform.rotation = transform.rotation;
    }
}

/// <summary>The enemy's navigation, beside Unity's NavMeshAgent (whose speed it uses) on the controller.</summary>
public class EnemyNavMeshAgent : MonoBehaviour
{
    const float Reach = 2f;

    public Vector3 AgentVelocity;

    NavMeshAgent agent;
    Vector3 destination;
    bool hasPath;
    float stopTimer;
    float overrideTimer;
    float overrideSpeed;

    void Awake()
    {
        agent = GetComponent<NavMeshAgent>();
    }

    /// <summary>Moves the controller along the path to the destination at its speed, unless stopped.</summary>
    void Update()
    {
        float dt = Time.deltaTime;
        stopTimer -= dt;
        overrideTimer -= dt;
        var from = transform.position;
        var path = new NavMeshPath();
        if (hasPath && stopTimer <= 0f
            && NavMesh.SamplePosition(from, out var start, Reach, NavMesh.AllAreas)
            && NavMesh.SamplePosition(destination, out var end, Reach, NavMesh.AllAreas)
            && NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path))
        {
            float left = (overrideTimer > 0f ? overrideSpeed : agent.speed) * dt;
            var p = start.position;
            for (int i = 1; i < path.corners.Length && left > 0f; i++)
            {
                var next = Vector3.MoveTowards(p, path.corners[i], left);
                left -= Vector3.Distance(p, next);
                p = next;
            }
            transform.position = p;
        }
        AgentVelocity = dt > 0f ? (transform.position - from) / dt : Vector3.zero;
    }

    public void SetDestination(Vector3 position)
    {
        destination = position;
        hasPath = true;
    }

    public void ResetPath()
    {
        hasPath = false;
    }

    public void Stop(float time)
    {
        stopTimer = time;
    }

    public void OverrideAgent(float speed, float acceleration, float time)
    {
        overrideSpeed = speed;
        overrideTimer = time;
    }

    /// <summary>To the navmesh point under the position, as a real agent snaps to its mesh; the path is dropped.</summary>
    public void Warp(Vector3 position)
    {
        if (NavMesh.SamplePosition(position, out var hit, Reach, NavMesh.AllAreas)) transform.position = hit.position;
        hasPath = false;
    }
}

/// <summary>The enemy's physical body: it follows the controller, keeping its height above it from the prefab.</summary>
public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public bool grabbed;
    public bool frozen;
    public float notMovingTimer;
    public UnityEvent onGrabbed = new UnityEvent();
    public UnityEvent onTouchPlayer = new UnityEvent();
    public PlayerAvatar onGrabbedPlayerAvatar;
    public PlayerAvatar onTouchPlayerAvatar;

    /// <summary>What OverrideFollowPosition was last asked.</summary>
    public float followOverrideTime;
    public float followOverrideSpeed;

    Enemy enemy;
    internal float height;

    void Awake()
    {
        rb = GetComponent<Rigidbody>();
        enemy = transform.parent.GetComponentInChildren<Enemy>(true);
        height = transform.position.y - enemy.transform.position.y;
    }

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        var target = enemy.transform.position + Vector3.up * height;
        var velocity = dt > 0f ? (target - transform.position) / dt : Vector3.zero;
        transform.position = target;
        transform.rotation = enemy.transform.rotation;
        rb.linearVelocity = velocity;
        notMovingTimer = velocity.magnitude < 0.1f ? notMovingTimer + dt : 0f;
    }

    public void OverrideFollowPosition(float time, float speed, float f3)
    {
        followOverrideTime = time;
        followOverrideSpeed = speed;
    }
}

public class EnemyHealth : MonoBehaviour
{
    const float FlashTime = 0.2f;

    public int health = 100;
    public int healthCurrent;
    public Vector3 hurtDirection;
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();

    [SerializeField] Transform meshParent;
    float flash;

    void Awake()
    {
        healthCurrent = health;
    }

    /// <summary>A player's hit: flashes the renderers under meshParent, invokes onHurt, and onDeath at 0.</summary>
    public void Hurt(int damage, Vector3 direction)
    {
        if (healthCurrent <= 0) return;
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        hurtDirection = direction;
        flash = 1f;
        Flash();
        onHurt.Invoke();
        if (healthCurrent <= 0) onDeath.Invoke();
    }

    void Update()
    {
        if (flash <= 0f) return;
        flash = Mathf.Max(0f, flash - Time.deltaTime / FlashTime);
        Flash();
    }

    void Flash()
    {
        if (!meshParent) return;
        foreach (var r in meshParent.GetComponentsInChildren<Renderer>(true))
            foreach (var m in r.materials)
                if (m.HasProperty("_ColorOverlayAmount")) m.SetFloat("_ColorOverlayAmount", flash);
    }
}

public class EnemyVision : MonoBehaviour
{
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;
    public Transform VisionTransform;
    public float VisionDistance = 15f;
    public float VisionDistanceClose = 3.5f;
    public float VisionDistanceCloseCrouch = 2f;
    public float VisionDotStanding = 0.4f;
    public float VisionDotCrouch = 0.6f;
    public float VisionDotCrawl = 0.8f;
    public int VisionsToTrigger = 2;
    public int VisionsToTriggerCrouch = 4;
    public int VisionsToTriggerCrawl = 8;
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateDespawn : MonoBehaviour
{
    public UnityEvent OnDespawn = new UnityEvent();
}

public class EnemyJump : MonoBehaviour
{
    public bool jumping;
}

public class EnemyHunter : MonoBehaviour
{
}

public class EnemyHunterAnim : MonoBehaviour
{
}

public class EnemyHunterAlwaysActive : MonoBehaviour
{
}
