// Stand-in for the game's own content and scene (stand-in only): the enemy setups and prefabs, the revolver, the singletons, players, rooms, walls and the director.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Rendering;

public static class GameContent
{
    public const string RevolverName = "Item Gun Revolver";

    static Shader enemyShader;

    /// <summary>The game's enemy shader, with the properties its enemy materials have.</summary>
    public static Shader EnemyShader() => enemyShader ??= Shader.Create("Game/Enemy",
        ("_ColorOverlay", ShaderPropertyType.Color), ("_ColorOverlayAmount", ShaderPropertyType.Float),
        ("_AlbedoTexture", ShaderPropertyType.Texture), ("_AlbedoColor", ShaderPropertyType.Color),
        ("_EmissionTexture", ShaderPropertyType.Texture), ("_EmissionColor", ShaderPropertyType.Color),
        ("_MetallicTexture", ShaderPropertyType.Texture), ("_SmoothnessTexture", ShaderPropertyType.Texture),
        ("_NormalTexture", ShaderPropertyType.Texture), ("_Smoothness", ShaderPropertyType.Float),
        ("_Metallic", ShaderPropertyType.Float), ("_NormalStrength", ShaderPropertyType.Float),
        ("_FresnelAmount", ShaderPropertyType.Float));

    /// <summary>The setups "Enemy - Hunter" (tier 3), "Enemy - Valuable Thrower" (tier 1) and "Enemy - Slow Walker"
    /// (tier 3), their prefabs in Resources under "Enemies/&lt;name&gt;", kept under an inactive holder.</summary>
    public static EnemySetup[] Setups()
    {
        var holder = Holder("Enemy Prefabs");

        var thrower = EnemyPrefab(holder, "Enemy - Valuable Thrower", "Valuable Thrower", EnemyParent.Difficulty.Difficulty1, 120, 0.5f, out var throwerController, out _);
        var vision = throwerController.GetComponent<EnemyVision>();
        vision.VisionDistance = 12f;
        vision.VisionDistanceClose = 3f;
        vision.VisionDistanceCloseCrouch = 1.5f;
        vision.VisionDotStanding = 0.3f;
        vision.VisionDotCrouch = 0.5f;
        vision.VisionDotCrawl = 0.7f;
        vision.VisionsToTrigger = 3;
        vision.VisionsToTriggerCrouch = 6;
        vision.VisionsToTriggerCrawl = 10;

        var walker = EnemyPrefab(holder, "Enemy - Slow Walker", "Slow Walker", EnemyParent.Difficulty.Difficulty3, 500, 1f, out _, out _);

        return new[]
        {
            Setup(Hunter(holder), "Rarity Uncommon"),
            Setup(thrower, "Rarity Common"),
            Setup(walker, "Rarity Rare"),
        };
    }

    static EnemySetup Setup(GameObject prefab, string rarity)
    {
        string path = "Enemies/" + prefab.name;
        Resources.Add(path, prefab);
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = prefab.name;
        setup.rarityPreset = new RarityPreset { name = rarity };
        setup.spawnObjects.Add(new PrefabRef { ResourcePath = path, Prefab = prefab });
        return setup;
    }

    /// <summary>EnemyParent; Enable with Controller (the enemy's parts) and Rigidbody (its body, height m up).</summary>
    static GameObject EnemyPrefab(Transform holder, string name, string enemyName, EnemyParent.Difficulty difficulty, int health, float height,
        out GameObject controller, out GameObject body)
    {
        var root = Child(holder, name);
        var enable = Child(root.transform, "Enable");
        var parent = root.AddComponent<EnemyParent>();
        parent.enemyName = enemyName;
        parent.difficulty = difficulty;
        parent.EnableObject = enable;

        controller = Child(enable.transform, "Controller");
        controller.AddComponent<Enemy>();
        controller.AddComponent<EnemyHealth>().health = health;
        controller.AddComponent<EnemyVision>();
        controller.AddComponent<EnemyStateInvestigate>();
        controller.AddComponent<EnemyStateSpawn>();
        controller.AddComponent<EnemyStateDespawn>();
        controller.AddComponent<NavMeshAgent>();
        controller.AddComponent<EnemyNavMeshAgent>();
        controller.AddComponent<PhotonView>();

        body = Child(enable.transform, "Rigidbody", Vector3.up * height);
        body.AddComponent<EnemyRigidbody>();
        body.AddComponent<Rigidbody>();
        body.AddComponent<BoxCollider>().size = new Vector3(0.8f, height * 2f, 0.8f);
        return root;
    }

    static GameObject Hunter(Transform holder)
    {
        var root = EnemyPrefab(holder, "Enemy - Hunter", "Hunter", EnemyParent.Difficulty.Difficulty3, 350, 0.76f, out var controller, out var body);
        controller.AddComponent<EnemyHunter>();
        Child(body.transform, "Visuals Follow", Vector3.down * 0.76f);
        Child(body.transform, "Investigate Ray");
        Child(body.transform, "Audio Source Humming").AddComponent<AudioSource>();

        var visuals = Child(root.GetComponent<EnemyParent>().EnableObject.transform, "[VISUALS]");
        visuals.AddComponent<EnemyHunterAnim>();
        visuals.AddComponent<Animator>();
        visuals.AddComponent<ParentConstraint>();
        var mesh = Child(visuals.transform, "Mesh");
        mesh.AddComponent<MeshFilter>();
        var material = new Material(EnemyShader()) { name = "Enemy Hunter" };
        material.SetColor("_ColorOverlay", new Color(1f, 0.1f, 0.1f, 1f));
        material.SetFloat("_ColorOverlayAmount", 0f);
        material.SetColor("_AlbedoColor", new Color(0.55f, 0.5f, 0.45f, 1f));
        material.SetColor("_EmissionColor", Color.black);
        material.SetFloat("_Smoothness", 0.3f);
        material.SetFloat("_NormalStrength", 1f);
        material.SetFloat("_FresnelAmount", 0.2f);
        mesh.AddComponent<MeshRenderer>().sharedMaterial = material;
        // meshParent is a private serialized field, set here as the editor would.
        typeof(EnemyHealth).GetField("meshParent", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(controller.GetComponent<EnemyHealth>(), mesh.transform);

        var always = Child(root.transform, "Always Active");
        always.AddComponent<EnemyHunterAlwaysActive>();
        Child(always.transform, "Shoot Effect");
        Child(always.transform, "Hit Effect");
        Child(always.transform, "Teleport Effect");
        var death = Child(always.transform, "Death Effect");
        death.AddComponent<PositionConstraint>();
        Particles(death.transform, "Particle Smoke", 40f);
        Particles(death.transform, "Particle Bits Far", 20f);
        Particles(death.transform, "Particle Bits Short", 12f);
        Particles(death.transform, "Particle Boot Right", 6f);
        Particles(death.transform, "Particle Boot Left", 6f);
        return root;
    }

    static void Particles(Transform parent, string name, float burst)
    {
        var emission = Child(parent, name).AddComponent<ParticleSystem>().emission;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, burst) });
    }

    /// <summary>The revolver item, its prefab in Resources under "Items/Item Gun Revolver".</summary>
    public static Item Revolver()
    {
        var prefab = Child(Holder("Item Prefabs"), RevolverName);
        prefab.AddComponent<ItemAttributes>();
        prefab.AddComponent<PhotonView>();
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.15f, 0.3f);
        string path = "Items/" + RevolverName;
        Resources.Add(path, prefab);
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = RevolverName;
        item.prefab = new PrefabRef { ResourcePath = path, Prefab = prefab };
        return item;
    }

    /// <summary>The scene's singletons: RunManager, StatsManager (with the revolver), GameDirector (with its two camera
    /// shakes), the main camera and CameraUtils, CameraGlitch, CameraAim, CameraZoom, PlayerController, LevelGenerator.</summary>
    public static void Singletons()
    {
        new GameObject("Run Manager").AddComponent<RunManager>();
        new GameObject("Stats Manager").AddComponent<StatsManager>().itemDictionary[RevolverName] = Revolver();

        var director = new GameObject("Game Director").AddComponent<GameDirector>();
        director.CameraShake = director.gameObject.AddComponent<CameraShake>();
        director.CameraImpact = director.gameObject.AddComponent<CameraShake>();

        var rig = new GameObject("Camera Rig");
        rig.AddComponent<CameraUtils>().MainCamera = new GameObject("Main Camera").AddComponent<Camera>();
        rig.AddComponent<CameraGlitch>();
        rig.AddComponent<CameraAim>();
        rig.AddComponent<CameraZoom>();

        new GameObject("Player Controller").AddComponent<PlayerController>();
        new GameObject("Level Generator").AddComponent<LevelGenerator>();
    }

    static int actors = 1;

    /// <summary>A player at the position (feet), health 100 of 100, eyes 1.5 m up (PlayerVisionTarget.VisionTransform,
    /// with the flashlight under them), on the Player layer; the local one has the main camera at its eyes.</summary>
    public static PlayerAvatar Player(string name, Vector3 position, bool isLocal)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.layer = LayerMask.NameToLayer("Player");
        var box = go.AddComponent<BoxCollider>();
        box.center = Vector3.up * 0.9f;
        box.size = new Vector3(0.6f, 1.8f, 0.6f);
        var view = go.AddComponent<PhotonView>();
        // Another player is another peer, with an actor number of its own.
        if (!isLocal) view.Owner = new Photon.Realtime.Player(++actors);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.isLocal = isLocal;
        var health = go.AddComponent<PlayerHealth>();
        health.health = health.maxHealth = 100;
        health.healthSet = true;
        go.AddComponent<RoomVolumeCheck>();

        var eyes = Child(go.transform, "Eyes", Vector3.up * 1.5f).transform;
        go.AddComponent<PlayerVisionTarget>().VisionTransform = eyes;
        var flashlight = Child(eyes, "Flashlight");
        flashlight.AddComponent<FlashlightController>().spotlight = flashlight.AddComponent<Light>();
        if (isLocal)
        {
            var camera = CameraUtils.Instance.MainCamera.transform;
            camera.SetParent(eyes, false);
            camera.localPosition = Vector3.zero;
            camera.localRotation = Quaternion.identity;
        }
        go.SetActive(true);
        return avatar;
    }

    /// <summary>A room whose box stands on the floor point (size wide, high and deep), with a level point at each of
    /// the points (world positions), added to the level's path points. Its points: room.GetComponentsInChildren&lt;LevelPoint&gt;().</summary>
    public static RoomVolume Room(string name, Vector3 floor, Vector3 size, bool truck, params Vector3[] points)
    {
        var go = new GameObject(name);
        go.transform.position = floor;
        var box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = Vector3.up * (size.y / 2f);
        box.size = size;
        var room = go.AddComponent<RoomVolume>();
        room.Truck = truck;
        foreach (var position in points)
        {
            var point = Child(go.transform, "Level Point", position - floor).AddComponent<LevelPoint>();
            point.Room = room;
            LevelGenerator.Instance.LevelPathPoints.Add(point);
        }
        return room;
    }

    /// <summary>A doorway: the two points (of two rooms) lead to each other.</summary>
    public static void Door(LevelPoint a, LevelPoint b)
    {
        a.ConnectedPoints.Add(b);
        b.ConnectedPoints.Add(a);
    }

    /// <summary>A box that blocks sight (Default layer).</summary>
    public static BoxCollider Wall(Vector3 center, Vector3 size)
    {
        var go = new GameObject("Wall");
        go.transform.position = center;
        go.layer = LayerMask.NameToLayer("Default");
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    /// <summary>The enemy director of a loaded scene: built inactive, given its tiers (each setup by its prefab's
    /// difficulty), then activated, so its Awake (and any patch on it) sees them.</summary>
    public static EnemyDirector Director(params EnemySetup[] setups)
    {
        var go = new GameObject("Enemy Director");
        go.SetActive(false);
        var director = go.AddComponent<EnemyDirector>();
        foreach (var setup in setups)
        {
            var difficulty = setup.spawnObjects[0].Prefab.GetComponent<EnemyParent>().difficulty;
            (difficulty == EnemyParent.Difficulty.Difficulty1 ? director.enemiesDifficulty1
                : difficulty == EnemyParent.Difficulty.Difficulty2 ? director.enemiesDifficulty2
                : director.enemiesDifficulty3).Add(setup);
        }
        go.SetActive(true);
        return director;
    }

    static Transform Holder(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        return go.transform;
    }

    static GameObject Child(Transform parent, string name, Vector3 localPosition = default)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
}
