// Stand-in for the game's director of the player list and the view effects: camera shakes, glitch, aim and zoom keep what they were last asked.
using System.Collections.Generic;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public CameraShake CameraShake;
    public CameraShake CameraImpact;

    void Awake()
    {
        instance = this;
    }
}

public class CameraShake : MonoBehaviour
{
    /// <summary>The last shake asked (distances and position only for ShakeDistance, else 0), and how many.</summary>
    public float strength;
    public float time;
    public float distanceMin;
    public float distanceMax;
    public Vector3 position;
    public int shakes;

    public void Shake(float strength, float time)
    {
        ShakeDistance(strength, 0f, 0f, Vector3.zero, time);
    }

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        this.strength = strength;
        this.time = time;
        this.distanceMin = distanceMin;
        this.distanceMax = distanceMax;
        this.position = position;
        shakes++;
    }
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;

    public Camera MainCamera;

    void Awake()
    {
        Instance = this;
    }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;

    /// <summary>How many short and tiny glitches were played.</summary>
    public int shortPlays;
    public int tinyPlays;

    void Awake()
    {
        Instance = this;
    }

    public void PlayShort()
    {
        shortPlays++;
    }

    public void PlayTiny()
    {
        tinyPlays++;
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    /// <summary>The last aim asked, and how many.</summary>
    public Vector3 aimPosition;
    public float aimTime;
    public float aimSpeed;
    public GameObject aimObject;
    public int aimPriority;
    public int aimCount;

    void Awake()
    {
        Instance = this;
    }

    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        aimPosition = position;
        aimTime = time;
        aimSpeed = speed;
        aimObject = obj;
        aimPriority = priority;
        aimCount++;
    }
}

public class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    /// <summary>The last zoom asked, and how many.</summary>
    public float zoom;
    public float zoomTime;
    public float zoomSpeedIn;
    public float zoomSpeedOut;
    public GameObject zoomObject;
    public int zoomPriority;
    public int zoomCount;

    void Awake()
    {
        Instance = this;
    }

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        this.zoom = zoom;
        zoomTime = time;
        zoomSpeedIn = speedIn;
        zoomSpeedOut = speedOut;
        zoomObject = obj;
        zoomPriority = priority;
        zoomCount++;
    }
}
