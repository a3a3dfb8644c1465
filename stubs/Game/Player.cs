// Stand-in for the game's player parts: the avatar, its health, vision target and flashlight, and the local player's controller.
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public bool deadSet;
    public bool isDisabled;
    public bool isLocal;
    public bool isCrouching;
    public bool isCrawling;
    public string playerName;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public FlashlightController flashlightController;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        PlayerVisionTarget = GetComponentInChildren<PlayerVisionTarget>();
        RoomVolumeCheck = GetComponentInChildren<RoomVolumeCheck>();
        flashlightController = GetComponentInChildren<FlashlightController>();
        GameDirector.instance.PlayerList.Add(this);
        if (isLocal) instance = this;
    }

    void OnDestroy()
    {
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
    }
}

public class PlayerHealth : MonoBehaviour
{
    public bool healthSet;
    public int health = 100;
    public int maxHealth = 100;
    public PhotonView photonView;

    void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    /// <summary>An enemy's hit: health never goes below 0, and at 0 the player is dead.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool b3, int enemyIndex)
    {
        health = Mathf.Max(0, health - damage);
        if (health == 0) GetComponent<PlayerAvatar>().deadSet = true;
    }

    [PunRPC]
    void UpdateHealthRPC(int health, int maxHealth, bool b3, bool b4)
    {
        this.health = health;
        this.maxHealth = maxHealth;
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;

    /// <summary>What OverrideSpeed was last asked, and how often.</summary>
    public float overrideSpeedMulti = 1f;
    public float overrideSpeedTime;
    public int overrideSpeedCount;

    void Awake()
    {
        instance = this;
    }

    public void OverrideSpeed(float speedMulti, float time, float f3)
    {
        overrideSpeedMulti = speedMulti;
        overrideSpeedTime = time;
        overrideSpeedCount++;
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerTumble : MonoBehaviour
{
}

/// <summary>Puts its spotlight back to its own intensity (the one it started with) every frame.</summary>
public class FlashlightController : MonoBehaviour
{
    public Light spotlight;

    float intensity;

    void Start()
    {
        intensity = spotlight.intensity;
    }

    void Update()
    {
        spotlight.intensity = intensity;
    }
}
