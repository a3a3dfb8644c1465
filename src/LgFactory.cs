/*
 * Builds a new enemy prefab from a clone of another enemy and registers it with REPOLib, once per
 * session. TryRegister looks up named setups across the director's three difficulty lists. It
 * loads the base prefab and resolves the health value, loads the bundle's sound clips and calls
 * BuildTemplate. BuildTemplate strips the clone's own behaviour and visuals under a hidden,
 * inactive holder, and wires in LgAI, LgVisuals, a procedural neck and a hurt-flash proxy.
 * ConvertMaterials moves the bundled model onto the base enemy's shader. The finished template is
 * wrapped in a new EnemySetup and EnemyContent before registration.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.Rendering;

namespace Dalvitro;

/// <summary>
/// Builds the Dalvitro prefab once from a clone of the base enemy and registers it with REPOLib.
/// Template and Setup are filled only by TryRegister.
/// </summary>
internal static class LgFactory
{
    /// <summary>
    /// Setup names are matched exactly against EnemySetup.name. The base supplies the prefab and
    /// the default health, the donor supplies vision values, and the rarity setup supplies
    /// rarityPreset.
    /// </summary>
    private const string BaseSetupName = "Enemy - Hunter";
    private const string DonorSetupName = "Enemy - Valuable Thrower";
    private const string RaritySetupName = "Enemy - Slow Walker";
    internal const string PrefabName = "Enemy - Dalvitro";
    internal const float PivotHeight = 0.76f;
    /// <summary>
    /// Local height under the visuals object for both the vision point and the kill-look target.
    /// </summary>
    internal const float EyeHeight = 2.15f;
    /// <summary>
    /// Used only when the configured health is not positive and the base prefab yields no positive
    /// health.
    /// </summary>
    private const int FallbackHealth = 300;

    /// <summary>
    /// Set before any work starts, so a build that fails or throws is not retried on later calls.
    /// </summary>
    private static bool attempted;
    /// <summary>
    /// Keyed by clip name, so a later clip with a duplicate name replaces the earlier one.
    /// </summary>
    internal static readonly Dictionary<string, AudioClip> Clips = new();
    /// <summary>
    /// Assigned before the setup objects are created, so a throw after BuildTemplate leaves
    /// Template set while Setup stays null.
    /// </summary>
    internal static GameObject? Template;
    internal static EnemySetup? Setup;

    internal static void TryRegister(EnemyDirector director)
    {
        // When the feature is disabled or the bundle is missing, `attempted` stays false, so a
        // later call under different conditions can still build.
        if (attempted || LgPlugin.Bundle == null || !LgPlugin.Enabled.Value) return;
        attempted = true;
        try
        {
            // Searching all three tiers finds the named setups whichever tier the game lists them
            // under. The `s &&` check skips null or destroyed entries.
            var setups = director.enemiesDifficulty1
                .Concat(director.enemiesDifficulty2)
                .Concat(director.enemiesDifficulty3)
                .ToList();
            var baseSetup = setups.FirstOrDefault(s => s && s.name == BaseSetupName);
            if (baseSetup == null || baseSetup.spawnObjects == null || baseSetup.spawnObjects.Count == 0)
            {
                LgPlugin.Log.LogError($"Base enemy '{BaseSetupName}' not found; a game update may have changed it.");
                return;
            }
            // Only the first spawn object of the base setup is cloned.
            var basePrefab = Resources.Load<GameObject>(baseSetup.spawnObjects[0].ResourcePath);
            if (basePrefab == null)
            {
                LgPlugin.Log.LogError($"Could not load base prefab {baseSetup.spawnObjects[0].ResourcePath}");
                return;
            }
            // If no setup has the rarity name, the base setup's rarity preset is reused.
            var raritySetup = setups.FirstOrDefault(s => s && s.name == RaritySetupName) ?? baseSetup;

            // A configured value above zero wins, for example 450 gives 450 HP. Zero or a negative
            // value falls back to the base prefab's health.
            int health = LgPlugin.Health.Value > 0 ? LgPlugin.Health.Value : BaseHealth(basePrefab);

            // Dalvitro's eyes copy the Rugrat's.
            EnemyVision? visionTemplate = null;
            var donorSetup = setups.FirstOrDefault(x => x && x.name == DonorSetupName);
            // The donor is optional. With no donor prefab, visionTemplate stays null and the
            // vision component keeps its own values apart from the overrides in BuildTemplate.
            var donorPrefab = donorSetup != null && donorSetup.spawnObjects != null && donorSetup.spawnObjects.Count > 0
                ? Resources.Load<GameObject>(donorSetup.spawnObjects[0].ResourcePath)
                : null;
            if (donorPrefab) visionTemplate = donorPrefab.GetComponentInChildren<EnemyVision>(true);
            else LgPlugin.Log.LogWarning("Rugrat not found; Dalvitro's eyes use default settings.");

            // Both LoadAssets and BuildTemplate read LgPlugin.Bundle, which the guard at entry has
            // checked to be non-null.
            LoadAssets();
            Template = BuildTemplate(basePrefab, health, visionTemplate);

            var setupInstance = ScriptableObject.CreateInstance<EnemySetup>();
            setupInstance.name = PrefabName;
            setupInstance.rarityPreset = raritySetup.rarityPreset;
            setupInstance.levelsCompletedCondition = false;
            setupInstance.levelsCompletedMin = 0;
            setupInstance.levelsCompletedMax = 10;
            // The setup carries no spawn objects of its own, and its level-completion condition is
            // switched off.
            setupInstance.spawnObjects = new List<PrefabRef>();

            var content = ScriptableObject.CreateInstance<EnemyContent>();
            content.name = PrefabName;
            // The private fields are written by name through reflection. If a field cannot be
            // found, the resulting exception ends in the catch below and nothing is registered.
            AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, setupInstance);
            AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { Template });
            Enemies.RegisterEnemy(content);
            // Assigned only after RegisterEnemy returns, so Setup being non-null means
            // registration went through.
            Setup = setupInstance;
            LgPlugin.Log.LogInfo($"Dalvitro registered as a tier 3 enemy ({health} HP).");
        }
        catch (Exception e)
        {
            // The full exception is logged, and `attempted` stays true, so no second build is
            // tried.
            LgPlugin.Log.LogError("Failed to build Dalvitro: " + e);
        }
    }

    private static int BaseHealth(GameObject basePrefab)
    {
        // Takes the first EnemyHealth anywhere under the prefab, inactive children included.
        var health = basePrefab ? basePrefab.GetComponentInChildren<EnemyHealth>(true) : null;
        if (health && health.health > 0) return health.health;
        LgPlugin.Log.LogWarning($"Huntsman health not found; using {FallbackHealth} HP.");
        return FallbackHealth;
    }

    private static void LoadAssets()
    {
        // Cleared first so clips from an earlier load cannot linger next to the new set.
        Clips.Clear();
        foreach (var clip in LgPlugin.Bundle!.LoadAllAssets<AudioClip>())
            Clips[clip.name] = clip;
        LgSounds.Load(Clips);
        LgPlugin.Log.LogInfo($"Loaded {Clips.Count} sound clips.");
    }

    /// <summary>
    /// Copies only public instance fields whose type is primitive, an enum or LayerMask.
    /// References, strings, events and structs such as Vector3 are skipped, so no object from the
    /// donor is shared. Fields are read from typeof(T), the static type passed in.
    /// </summary>
    private static void CopyPublicFields<T>(T from, T to) where T : Component
    {
        foreach (var f in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            var t = f.FieldType;
            if (t.IsPrimitive || t.IsEnum || t == typeof(LayerMask))
                f.SetValue(to, f.GetValue(from));
        }
    }

    private static GameObject BuildTemplate(GameObject basePrefab, int health, EnemyVision? visionTemplate)
    {
        // The clone is instantiated under an inactive holder, so its components do not wake while
        // the template is being edited. HideAndDontSave plus DontDestroyOnLoad keep the holder
        // hidden and alive across scene loads.
        var holder = new GameObject("Dalvitro Prefab Holder");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);
        var root = UnityEngine.Object.Instantiate(basePrefab, holder.transform);
        root.name = PrefabName;

        // Root, controller, rigidbody and visuals are used without null checks. A missing one
        // throws and is caught in TryRegister. Only alwaysActive is checked.
        var parent = root.GetComponent<EnemyParent>();
        parent.enemyName = "Dalvitro";
        parent.enemyNameLocalized = null;
        parent.difficulty = EnemyParent.Difficulty.Difficulty3;
        parent.SpawnedTimeMin = 60f;
        parent.SpawnedTimeMax = 100f;

        var enemyTransform = parent.EnableObject.transform;
        var controller = enemyTransform.Find("Controller");
        var rigidbody = enemyTransform.Find("Rigidbody");
        var visuals = enemyTransform.Find("[VISUALS]");
        var alwaysActive = root.transform.Find("Always Active");

        // Read before the visuals' children are destroyed below. A material with _ColorOverlay is
        // preferred, then any non-null material, and the result is null if there is none.
        var surface = visuals.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial)
            .FirstOrDefault(m => m && m.HasProperty("_ColorOverlay"))
            ?? visuals.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial).FirstOrDefault(m => m);

        // Added early because the death-effect block below writes its references into ai.
        var ai = controller.gameObject.AddComponent<LgAI>();

        // DestroyImmediate removes these at once, so the later lookups and the child count work on
        // the stripped hierarchy. The child loop runs backwards because each removal shrinks
        // childCount.
        UnityEngine.Object.DestroyImmediate(controller.GetComponent<EnemyHunter>());
        UnityEngine.Object.DestroyImmediate(visuals.GetComponent<EnemyHunterAnim>());
        UnityEngine.Object.DestroyImmediate(visuals.GetComponent<Animator>());
        UnityEngine.Object.DestroyImmediate(visuals.GetComponent<ParentConstraint>());
        for (int i = visuals.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(visuals.GetChild(i).gameObject);

        var ray = rigidbody.Find("Investigate Ray");
        if (ray) UnityEngine.Object.DestroyImmediate(ray.gameObject);
        var hum = rigidbody.Find("Audio Source Humming");
        if (hum) UnityEngine.Object.DestroyImmediate(hum.gameObject);

        if (alwaysActive)
        {
            UnityEngine.Object.DestroyImmediate(alwaysActive.GetComponent<EnemyHunterAlwaysActive>());
            // Slash paths reach the two grandchildren under Death Effect, while Death Effect
            // itself is kept.
            foreach (var effect in new[] { "Shoot Effect", "Hit Effect", "Teleport Effect", "Death Effect/Particle Boot Right", "Death Effect/Particle Boot Left" })
            {
                var e = alwaysActive.Find(effect);
                if (e) UnityEngine.Object.DestroyImmediate(e.gameObject);
            }
            var deathEffect = alwaysActive.Find("Death Effect");
            if (deathEffect)
            {
                // The constraint is removed and the effect's particle systems are handed to ai. A
                // missing child leaves the matching field null.
                UnityEngine.Object.DestroyImmediate(deathEffect.GetComponent<PositionConstraint>());
                ai.deathEffect = deathEffect;
                ai.particleSmoke = deathEffect.Find("Particle Smoke")?.GetComponent<ParticleSystem>();
                ai.particleBits = deathEffect.Find("Particle Bits Far")?.GetComponent<ParticleSystem>();
                ai.particleDirectionalBits = deathEffect.Find("Particle Bits Short")?.GetComponent<ParticleSystem>();
            }
        }

        var vision = controller.GetComponent<EnemyVision>();
        if (!vision) vision = controller.gameObject.AddComponent<EnemyVision>();
        // The donor values are copied first, then the assignments below override distances, dots
        // and trigger counts, so those settings ignore the donor.
        if (visionTemplate) CopyPublicFields(visionTemplate, vision);
        // Guarantees a non-null event even on a freshly added component.
        if (vision.onVisionTriggered == null) vision.onVisionTriggered = new UnityEngine.Events.UnityEvent();
        var visionPoint = new GameObject("Vision Transform").transform;
        visionPoint.SetParent(visuals, false);
        visionPoint.localPosition = new Vector3(0, EyeHeight, 0.15f);
        vision.VisionTransform = visionPoint;
        vision.VisionDistance = 18f;
        vision.VisionDistanceClose = 4f;
        vision.VisionDistanceCloseCrouch = 3.5f;
        vision.VisionDotCrouch = 0.45f;
        vision.VisionDotCrawl = 0.65f;
        vision.VisionsToTriggerCrouch = 5;
        vision.VisionsToTriggerCrawl = 9;

        var investigate = controller.GetComponent<EnemyStateInvestigate>();
        // The hearing multiplier from the config applies only if the clone still has this
        // component.
        if (investigate) investigate.rangeMultiplier = LgPlugin.HearingMultiplier.Value;

        var enemy = controller.GetComponent<Enemy>();
        enemy.Type = EnemyType.VeryHeavy;
        controller.GetComponent<EnemyHealth>().health = health;

        var agent = controller.GetComponent<NavMeshAgent>();
        // Speed comes from the config. The other agent values are fixed.
        agent.speed = LgPlugin.RoamSpeed.Value;
        agent.acceleration = 30f;
        agent.angularSpeed = 720f;
        agent.radius = 0.45f;

        var model = UnityEngine.Object.Instantiate(LgPlugin.Bundle!.LoadAsset<GameObject>("LgVisual"), visuals);
        model.name = "Lg";
        model.transform.localPosition = Vector3.zero;
        model.transform.localRotation = Quaternion.identity;

        var killLook = new GameObject("Kill Look").transform;
        killLook.SetParent(visuals, false);
        killLook.localPosition = new Vector3(0, EyeHeight, 0.1f);
        // Sits at eye height, 0.1 forward, slightly behind the vision point's 0.15.
        enemy.KillLookAtTransform = killLook;

        // Hurt flash tints the renderers under `meshParent`. Give the game a dedicated
        // child holding only a proxy with the base enemy's material.
        var meshParent = new GameObject("Mesh").transform;
        meshParent.SetParent(visuals, false);
        // Fills the private meshParent field by reflection, so the hurt flash works on this new
        // child instead of the removed visuals.
        AccessTools.Field(typeof(EnemyHealth), "meshParent").SetValue(controller.GetComponent<EnemyHealth>(), meshParent);
        var proxyGo = new GameObject("Hurt Flash Proxy");
        proxyGo.transform.SetParent(meshParent, false);
        // The filter gets no mesh, so the proxy renderer draws no geometry. It only carries the
        // surface material for LgVisuals to use.
        proxyGo.AddComponent<MeshFilter>();
        var flashProxy = proxyGo.AddComponent<MeshRenderer>();
        flashProxy.sharedMaterial = surface;
        flashProxy.shadowCastingMode = ShadowCastingMode.Off;

        // The neck is procedural: LgNeck rebuilds its tube mesh along the spine it is given.
        var neckGo = new GameObject("Neck");
        neckGo.transform.SetParent(visuals, false);
        neckGo.AddComponent<MeshFilter>();
        var neckRenderer = neckGo.AddComponent<MeshRenderer>();
        // MeshFilter and MeshRenderer are added before LgNeck, so RequireComponent finds them
        // already present. Because the holder is inactive, LgNeck.Awake builds its mesh only in
        // the spawned, active copies.
        var neck = neckGo.AddComponent<LgNeck>();

        ParticleSystem? dustBurst = null;
        if (ai.particleSmoke)
        {
            // Clones the death smoke as a smaller one-shot dust effect. Only the first burst of
            // each child system is cut to a quarter, with a minimum of three: a burst of 40
            // becomes 10, and a burst of 8 becomes 3.
            var copy = UnityEngine.Object.Instantiate(ai.particleSmoke.gameObject, visuals);
            copy.name = "Settle Dust";
            copy.transform.localPosition = new Vector3(0, 0.05f, 0);
            copy.transform.localRotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one * 0.55f;
            dustBurst = copy.GetComponent<ParticleSystem>();
            var main = dustBurst.main;
            main.playOnAwake = false;
            main.loop = false;
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                var em = ps.emission;
                if (em.burstCount > 0) { var burst = em.GetBurst(0); burst.count = new ParticleSystem.MinMaxCurve(Mathf.Max(3, burst.count.constant * 0.25f)); em.SetBurst(0, burst); }
            }
        }

        var visualsAi = visuals.gameObject.AddComponent<LgVisuals>();
        // Falls back to the rigidbody itself when no "Visuals Follow" child exists.
        visualsAi.followTarget = rigidbody.Find("Visuals Follow") ?? rigidbody;
        visualsAi.enemy = enemy;
        visualsAi.ai = ai;
        visualsAi.flashProxy = flashProxy;
        visualsAi.killLook = killLook;
        visualsAi.visionPoint = visionPoint;
        visualsAi.neck = neck;
        visualsAi.dust = dustBurst;
        ai.visuals = visualsAi;

        // Runs after the model is instantiated, because it edits the model's renderers. The neck
        // shares the converted skin, or the original LSkin material when conversion is skipped,
        // and gets null if the model has none.
        var material = ConvertMaterials(model, surface);
        neckRenderer.sharedMaterial = material;
        neckRenderer.shadowCastingMode = ShadowCastingMode.On;
        return root;
    }

    /// <summary>The loaded Lg uses Standard materials. Swap every material for a clone of the base
    /// enemy's material and carry each Lg texture and gloss value across. Returns the skin material,
    /// converted when the base material is compatible.</summary>
    private static Material? ConvertMaterials(GameObject model, Material? baseMaterial)
    {
        // The first pass records the last original material named LSkin*, which is returned
        // whenever conversion is skipped.
        Material? skin = null;
        var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach (var r in renderers)
            foreach (var m in r.sharedMaterials)
                if (m && m.name.StartsWith("LSkin")) skin = m;

        if (!baseMaterial)
        {
            LgPlugin.Log.LogWarning("No base material found; keeping Standard shader.");
            return skin;
        }
        var shader = baseMaterial.shader;
        var textureNames = baseMaterial.GetTexturePropertyNames();
        // _AlbedoTexture is preferred over _MainTex. The base shader also needs _ColorOverlay, or
        // the model keeps its own materials.
        string? mainTex = textureNames.Contains("_AlbedoTexture") ? "_AlbedoTexture" : textureNames.Contains("_MainTex") ? "_MainTex" : null;
        if (!baseMaterial.HasProperty("_ColorOverlay") || mainTex == null)
        {
            LgPlugin.Log.LogWarning($"Base enemy shader '{shader.name}' is not compatible; keeping Standard shader.");
            return skin;
        }

        var blackTex = SolidTexture(Color.black, true);
        var whiteTex = SolidTexture(Color.white, true);
        // Maps each source material to one converted clone, so renderers that share a source also
        // share the result, and the logged count is of unique sources.
        var bySource = new Dictionary<Material, Material>();
        foreach (var r in renderers)
        {
            var slots = r.sharedMaterials;
            for (int i = 0; i < slots.Length; i++)
            {
                var source = slots[i];
                if (!source) continue;
                if (!bySource.TryGetValue(source, out var mat))
                {
                    mat = new Material(baseMaterial) { name = source.name };
                    // Eye and tooth materials get a white emission map, all others black.
                    bool isEye = source.name.StartsWith("LEye") || source.name.StartsWith("LTooth");
                    float glossiness = source.HasProperty("_Glossiness") ? source.GetFloat("_Glossiness") : 0.2f;
                    float metallic = source.HasProperty("_Metallic") ? source.GetFloat("_Metallic") : 0f;
                    // Glossiness is mapped to smoothness by square root, so 0.25 becomes 0.5.
                    float smoothness = Mathf.Sqrt(glossiness);
                    var albedo = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
                    foreach (var prop in textureNames)
                    {
                        // Properties are sorted by substring in this order. A name matching none
                        // of the cases is skipped by the continue and keeps its scale and offset.
                        // With no albedo texture, a solid sRGB texture of the source colour is
                        // used instead.
                        if (prop == mainTex)
                            mat.SetTexture(prop, albedo ? albedo : SolidTexture(source.color, false));
                        else if (prop.Contains("Emission"))
                            mat.SetTexture(prop, isEye ? whiteTex : blackTex);
                        else if (prop.Contains("Metallic"))
                            mat.SetTexture(prop, SolidTexture(new Color(metallic, metallic, metallic, glossiness), true));
                        else if (prop.Contains("Smoothness"))
                            mat.SetTexture(prop, SolidTexture(new Color(smoothness, smoothness, smoothness, smoothness), true));
                        else if (prop.Contains("Normal"))
                            mat.SetTexture(prop, Texture2D.normalTexture);
                        else continue;
                        // Resets tiling to 1 and offset to 0, so the base material's tiling is not
                        // applied to the model's textures.
                        mat.SetTextureScale(prop, Vector2.one);
                        mat.SetTextureOffset(prop, Vector2.zero);
                    }
                    // Neutralise the base material's tint colours; the hurt overlay colour is left alone.
                    for (int p = 0; p < shader.GetPropertyCount(); p++)
                    {
                        // Only colour properties are touched. Emission colours go black, and
                        // albedo or _Color go white, so the textures show untinted.
                        if (shader.GetPropertyType(p) != ShaderPropertyType.Color) continue;
                        string name = shader.GetPropertyName(p);
                        if (name == "_ColorOverlay") continue;
                        if (name.Contains("Emission")) mat.SetColor(name, Color.black);
                        else if (name.Contains("Albedo") || name == "_Color") mat.SetColor(name, Color.white);
                    }
                    // These scalars are set only where the base shader defines them.
                    if (mat.HasProperty("_ColorOverlayAmount")) mat.SetFloat("_ColorOverlayAmount", 0f);
                    if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
                    if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
                    if (mat.HasProperty("_NormalStrength")) mat.SetFloat("_NormalStrength", 0f);
                    if (mat.HasProperty("_FresnelAmount")) mat.SetFloat("_FresnelAmount", 0f);
                    bySource[source] = mat;
                    if (source.name.StartsWith("LSkin")) skin = mat;
                }
                // sharedMaterials returns a copy of the array, so the edited slots take effect
                // only when assigned back below.
                slots[i] = mat;
            }
            r.sharedMaterials = slots;
        }
        LgPlugin.Log.LogInfo($"Converted {bySource.Count} materials to the game's enemy shader.");
        return skin;
    }

    private static Texture2D SolidTexture(Color c, bool linear)
    {
        // A 4x4 RGBA32 texture without mipmaps, named from the colour's RGB hex, so white gives
        // "Lg_FFFFFF". Every call makes a new texture.
        var t = new Texture2D(4, 4, TextureFormat.RGBA32, false, linear) { name = "Lg_" + ColorUtility.ToHtmlStringRGB(c) };
        t.wrapMode = TextureWrapMode.Repeat;
        t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
        // Uploads to the GPU and marks the texture no longer readable, which releases its CPU-side
        // copy.
        t.Apply(false, true);
        return t;
    }
}
