/*
 * Drives the enemy's visible model on the local client. Update moves the model onto followTarget
 * unless it is locked, and picks an animator state from the AI state: stun, the strike states, or
 * a timed idle pose named "P0" to "P9". LateUpdate then writes over the bones the animator just
 * posed, in a fixed order: head tracking, lock twitches, chest kick, the strike reach with its
 * neck, the jaw, the flashlight flicker, the hurt flash and the eye glow. Awake must run first,
 * because it finds the bones by name and collects the materials that everything else uses. The
 * internal On* and Play* methods react to events raised elsewhere and set the timers and flags
 * that Update and LateUpdate read.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Dalvitro;

// all on the LOCAL client: the model follows the shared transform, and the head, jaw and
// neck are laid over whatever the animator posed this frame.
public class LgVisuals : MonoBehaviour
{
    /// <summary>
    /// Update copies this transform's position and rotation every frame the model is not locked,
    /// and does nothing at all while this is null.
    /// </summary>
    [HideInInspector] public Transform followTarget;
    [HideInInspector] public Enemy enemy;
    [HideInInspector] public LgAI ai;
    [HideInInspector] public MeshRenderer flashProxy;     // Enemy's hurt-flash reads .material on this
    /// <summary>
    /// LateUpdate moves it to EyePosition every frame, and FromHead attaches head sounds to it when
    /// it is set.
    /// </summary>
    [HideInInspector] public Transform killLook;          // his face while killing - hurtbox, shot aim
    /// <summary>
    /// Moved to EyePosition every LateUpdate.
    /// </summary>
    public Transform visionPoint;
    /// <summary>
    /// Rebuilt every frame by StrikePose, at rest or reaching; Awake gives its MeshRenderer the
    /// skin material.
    /// </summary>
    public LgNeck neck;
    /// <summary>
    /// Played on door arrival, and on a frozen settle while the body is moving.
    /// </summary>
    public ParticleSystem dust;

    /// <summary>
    /// The idle poses are animator states "P0" to "P9".
    /// </summary>
    const int PoseCount = 10;
    /// <summary>
    /// Seconds per pose slot: PoseName picks a new pose whenever the clock crosses a 0.55 s
    /// boundary, so a time of 11.0 falls in slot 20.
    /// </summary>
    const float PoseSlot = 0.55f;

    Animator animator;
    Transform model;

    // his bones, found by name under the model; null where the model lacks them, and every
    // caller checks.
    Transform head, jaw, face, neckBone, chest, spine, hips;
    /// <summary>
    /// Only the bones that were actually found; SeenBy tests these.
    /// </summary>
    Transform[] gazePoints;
    /// <summary>
    /// These come from the root's axes at Awake, so head.rotation * faceDirLocal gives the current
    /// world face direction whatever the animator did.
    /// </summary>
    Vector3 faceDirLocal, upLocal, rightLocal;   // which way the head's bind pose points

    /// <summary>
    /// True when the first collected material has _ColorOverlay; the glow and hurt flash then skip
    /// the keyword toggles and write the overlay properties.
    /// </summary>
    bool gameShader;
    int idOverlay, idOverlayAmount, idEmission;

    /// <summary>
    /// Counts down in Update; while it is positive the idle pose is held and locking is refused.
    /// PlayHurt sets it to 0.42, OnLurched to 0.6, and OnStateChanged clears it.
    /// </summary>
    float oneShotTimer;
    bool locked, wasStunned;
    /// <summary>
    /// Seconds locked without a break; twitches only start after 5.
    /// </summary>
    float lockedFor;
    /// <summary>
    /// Yaw and pitch offset, in degrees, chosen in OnLocked.
    /// </summary>
    Vector2 lockLook;
    /// <summary>
    /// Accumulated yaw, pitch and roll, in degrees, with its magnitude capped at 14.
    /// </summary>
    Vector3 twitch;
    float twitchTimer;
    /// <summary>
    /// Set to 1 by OnFrozen and decayed at 6 per second; the chest tilt is quadratic in it.
    /// </summary>
    float settleKick;
    float jawAngle;
    float glow;
    /// <summary>
    /// Yaw and pitch are deltas from the animated face direction and are reapplied on top of the
    /// animator's pose each frame; trackWeight scales them.
    /// </summary>
    float headYaw, headPitch, headStepTimer, trackWeight;
    bool faceStarted, bitePlayed;
    /// <summary>
    /// Captured on the first Face frame, so a local victim's face point follows only their body's
    /// movement.
    /// </summary>
    Vector3 lockedFace, lockedVictimPos;
    float flickerStrength;
    /// <summary>
    /// The head's local position at load; StrikePose restores it and NeckBase uses it.
    /// </summary>
    Vector3 headBindLocal;

    readonly List<Material> materials = new List<Material>();
    /// <summary>
    /// -1 forces the first MirrorHurtFlash to copy.
    /// </summary>
    float lastFlash = -1f;
    /// <summary>
    /// The animator state last played; an empty string matches no state name, so any chosen state
    /// is played.
    /// </summary>
    string current = "";
    /// <summary>
    /// -1 means no pose chosen yet, which makes PoseName pick one.
    /// </summary>
    int pose = -1;
    long poseSlot = -1L;
    /// <summary>
    /// Starting at -9 keeps the first settle, dust and hurt sound from being throttled.
    /// </summary>
    float lastSettle = -9f;
    float lastDust = -9f;
    float lastHurtSound = -9f;
    readonly List<Material> eyeMats = new List<Material>();
    readonly List<Material> toothMats = new List<Material>();
    /// <summary>
    /// -1 forces the first glow write.
    /// </summary>
    float glowShown = -1f;
    float flareUntil = -1f;
    float flickerUntil = -1f;
    float blinkAt = -1f;

    static readonly Color EyeGlow = new Color(1f, 0.05f, 0.02f);
    static readonly Color ToothGlow = new Color(0.85f, 0.85f, 0.78f);
    /// <summary>
    /// A shared buffer for Clear; at most 16 hits are checked per ray.
    /// </summary>
    static readonly RaycastHit[] Hits = new RaycastHit[16];

    /// <summary>
    /// Falls back to a fixed height above the root when the model has no face bone.
    /// </summary>
    internal Vector3 EyePosition => face ? face.position : transform.position + Vector3.up * LgFactory.EyeHeight;

    internal Vector3 HeadPosition => head ? head.position : EyePosition;

    internal Vector3 BodyForward => transform.forward;

    /// <summary>
    /// A point 35% of the way from the neck bone toward where the head sits at bind pose, or 1.75
    /// above the root without a neck bone.
    /// </summary>
    internal Vector3 NeckBase => neckBone
        ? Vector3.Lerp(neckBone.position, neckBone.TransformPoint(headBindLocal), 0.35f)
        : transform.position + Vector3.up * 1.75f;

    /// <summary>
    /// Expects a child named "Lg"; the model is Lg/Model, or Lg itself when that child is absent.
    /// </summary>
    void Awake()
    {
        Transform root = transform.Find("Lg");
        model = root.Find("Model") ?? root;
        animator = model.GetComponentInChildren<Animator>();
        if (animator)
        {
            // AlwaysAnimate keeps the bones posed offscreen, so SeenBy and the head writes read
            // current positions.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.applyRootMotion = false;
        }

        head = FindDeep(model, "head");
        jaw = FindDeep(model, "jaw");
        face = FindDeep(model, "face");
        neckBone = FindDeep(model, "neck");
        chest = FindDeep(model, "chest");
        spine = FindDeep(model, "spine");
        hips = FindDeep(model, "hips");

        // Only bones that exist become gaze points; SeenBy tries them in this order.
        var points = new List<Transform>();
        foreach (string boneName in new[] { "head", "chest", "hips", "hand.L", "hand.R", "shin.L", "shin.R", "forearm.L", "forearm.R", "face" })
        {
            Transform bone = FindDeep(model, boneName);
            if (bone) points.Add(bone);
        }
        gazePoints = points.ToArray();

        // The bind data is taken before any LateUpdate has moved the head.
        if (head)
        {
            headBindLocal = head.localPosition;
            Quaternion toHead = Quaternion.Inverse(head.rotation);
            faceDirLocal = toHead * root.forward;
            upLocal = toHead * root.up;
            rightLocal = toHead * root.right;
        }

        Material skinMat = null;
        // Renderer.materials gives this renderer its own material instances, so the glow and flash
        // writes affect only this enemy.
        foreach (SkinnedMeshRenderer smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Material[] mats = smr.materials;
            materials.AddRange(mats);
            foreach (Material mat in mats)
            {
                if (!mat) continue;
                // When several materials start with LSkin, the last one found wins.
                if (mat.name.StartsWith("LSkin")) skinMat = mat;
                else if (mat.name.StartsWith("LEye")) eyeMats.Add(mat);
                else if (mat.name.StartsWith("LTooth")) toothMats.Add(mat);
            }
            // Keeps the skinned bounds updated while offscreen, matching the always-animate
            // culling mode.
            smr.updateWhenOffscreen = true;
        }

        MeshRenderer neckRenderer = neck ? neck.GetComponent<MeshRenderer>() : null;
        if (neckRenderer && skinMat) neckRenderer.sharedMaterial = skinMat;

        // Only the first material decides the shader path for all of them.
        gameShader = materials.Count > 0 && materials[0].HasProperty("_ColorOverlay");
        idOverlay = Shader.PropertyToID("_ColorOverlay");
        idOverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
        idEmission = Shader.PropertyToID("_EmissionColor");
    }

    /// <summary>
    /// Clearing current and pose makes the next enable replay a state and choose a fresh pose.
    /// </summary>
    void OnDisable()
    {
        locked = false;
        current = "";
        pose = -1;
        flickerUntil = -1f;
        blinkAt = -1f;
    }

    /// <summary>
    /// Snaps to the shared transform at once, so the model does not start from where it was when
    /// despawned.
    /// </summary>
    internal void OnSpawned()
    {
        if (followTarget) transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
        locked = false;
    }

    /// <summary>
    /// Returns true when any gaze point is within maxDistance, in front of the camera (viewport z
    /// above 0.05), and inside the viewport with a 0.02 margin. It must also be either closer than
    /// 1.2 or have a clear line, so a hand at 0.8 m counts even through geometry.
    /// </summary>
    internal bool SeenBy(Camera cam, float maxDistance)
    {
        if (gazePoints == null || gazePoints.Length == 0) return false;
        Vector3 eye = cam.transform.position;
        for (int i = 0; i < gazePoints.Length; i++)
        {
            Transform point = gazePoints[i];
            if (!point) continue;
            Vector3 pos = point.position;
            float dist = Vector3.Distance(eye, pos);
            if (dist > maxDistance) continue;
            Vector3 vp = cam.WorldToViewportPoint(pos);
            if (vp.z <= 0.05f || vp.x < -0.02f || vp.x > 1.02f || vp.y < -0.02f || vp.y > 1.02f) continue;
            if (dist < 1.2f || Clear(eye, pos)) return true;
        }
        return false;
    }

    /// <summary>
    /// The ray stops 0.05 short of the point. RaycastNonAlloc returns hits in no order, so every
    /// hit is checked, and any hit that ai.IgnoredBlocker does not excuse blocks the view.
    /// </summary>
    bool Clear(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float length = delta.magnitude;
        if (length < 0.001f) return true;
        int count = Physics.RaycastNonAlloc(from, delta / length, Hits, length - 0.05f,
            SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Transform hit = Hits[i].transform;
            if (hit && !ai.IgnoredBlocker(hit)) return false;
        }
        return true;
    }

    /// <summary>
    /// Update runs before LateUpdate, so the state played here is posed by the animator before the
    /// bone overrides go on top.
    /// </summary>
    void Update()
    {
        if (!followTarget || !animator) return;
        float dt = Time.deltaTime;
        oneShotTimer -= dt;

        LgAI.State state = ai.currentState;
        bool stunned = enemy.IsStunned();
        bool striking = ai.Striking;
        bool watched = ai.LocalWatching;
        // Locking is refused while stunned, striking, grabbed, spawning, despawning or in a
        // one-shot hold.
        bool canLock = !stunned && !striking && oneShotTimer <= 0f && state != LgAI.State.Spawn
                       && state != LgAI.State.Despawn && !enemy.Rigidbody.grabbed;
        bool wasLocked = locked;
        PlayerAvatar me = PlayerAvatar.instance;
        // Locks only while the local player is watching and he is frozen or targeting the local
        // player.
        locked = watched && canLock && (ai.frozen || me && ai.target == me);
        // 9 is 3 m squared: once the shared transform drifts more than 3 m away, the lock breaks
        // and the model snaps to it.
        if (locked && (followTarget.position - transform.position).sqrMagnitude > 9f) locked = false;

        if (!locked) transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
        if (locked && !wasLocked) OnLocked();
        // lockLook is cleared on unlock, so a later lock starts from the new angle that OnLocked
        // computes.
        if (!locked && wasLocked) lockLook = Vector2.zero;
        lockedFor = locked ? lockedFor + dt : 0f;

        // The stun sound and animation play only on the frame the stun begins.
        if (stunned && !wasStunned)
        {
            LgSounds.Play(Bank.Stun, EyePosition);
            Play("Stun", 0.15f);
        }
        wasStunned = stunned;

        // The checks run in priority order: stun, then the attack states, then idle poses. Despawn
        // falls through to the pose branches.
        string next = null;
        if (stunned) next = "Stun";
        else if (state == LgAI.State.Coil) next = "Coil";
        else if (state == LgAI.State.Lunge || state == LgAI.State.Face) next = "Strike";
        else if (state == LgAI.State.Retract) next = "Retract";
        else if (state == LgAI.State.Spawn) next = "Spawn";
        else if (oneShotTimer <= 0f && !locked) next = PoseName();
        else if (locked && !current.StartsWith("P")) next = PoseName();

        // An idle pose snaps with no fade when unlocked and blends over 0.2 s when locked; every
        // other state blends over 0.08 s.
        if (next != null && next != current)
            Play(next, next.StartsWith("P") ? (locked ? 0.2f : 0f) : 0.08f);

        // Pauses the animation while the rigidbody is frozen.
        animator.speed = enemy.Rigidbody.frozen ? 0f : 1f;

        PlayerAvatar local = PlayerAvatar.instance;
        // The flashlight flickers lightly for the whole Coil aimed at the local player.
        if (local && ai.victim == local && !local.deadSet && state == LgAI.State.Coil)
            Flicker(0.15f, 0.45f);

        // Fires once, when the time set by PlayBlink has passed.
        if (blinkAt > 0f && Time.time >= blinkAt)
        {
            blinkAt = -1f;
            if (CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
            LgSounds.Play(Bank.Blink, EyePosition, flat: true);
        }
    }

    /// <summary>
    /// Uses PhotonNetwork.Time in multiplayer, so clients with the same network time and ViewID
    /// compute the same slot and hash. If the hash repeats the previous pose, the pick is shifted
    /// by 1 to 9, which can never return the same index modulo 10.
    /// </summary>
    string PoseName()
    {
        double now = SemiFunc.IsMultiplayer() ? PhotonNetwork.Time : Time.timeAsDouble;
        long slot = (long)(now / PoseSlot);
        if (slot != poseSlot || pose < 0)
        {
            poseSlot = slot;
            int viewId = ai.photonView ? ai.photonView.ViewID : 0;
            uint hash = (uint)(slot * 2654435761L) ^ (uint)(viewId * 40503);
            hash ^= hash >> 13;
            hash *= 1540483477u;
            hash ^= hash >> 15;
            int next = (int)(hash % PoseCount);
            if (next == pose) next = (next + 1 + (int)(hash >> 8) % 9) % PoseCount;
            pose = next;
        }
        return "P" + pose;
    }

    /// <summary>
    /// Sets current even when the fade is zero, and Update compares against it to avoid restarting
    /// a state.
    /// </summary>
    void Play(string state, float fade)
    {
        if (fade <= 0f) animator.Play(state, 0, 0f);
        else animator.CrossFadeInFixedTime(state, fade, 0, 0f);
        current = state;
    }

    /// <summary>
    /// The yaw comes from the camera's direction in body space. A camera straight to the right
    /// gives 90, clamped to 70 and scaled to 56. A camera above gives a negative pitch, clamped to
    /// ±35 and scaled by 0.7.
    /// </summary>
    void OnLocked()
    {
        Camera cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : null;
        if (cam && head)
        {
            Vector3 toCam = transform.InverseTransformDirection(cam.transform.position - head.position).normalized;
            float yaw = Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Asin(Mathf.Clamp(toCam.y, -1f, 1f)) * Mathf.Rad2Deg;
            lockLook = new Vector2(Mathf.Clamp(yaw, -70f, 70f) * 0.8f, Mathf.Clamp(pitch, -35f, 35f) * 0.7f);
        }
        twitch = Vector3.zero;
        // The first twitch cannot come before both this timer and the 5-second lock minimum have
        // passed.
        twitchTimer = Random.Range(5f, 9f);
    }

    /// <summary>
    /// Runs after the animator has posed the bones, so these writes override this frame's pose.
    /// Without a head bone nothing here runs.
    /// </summary>
    void LateUpdate()
    {
        if (!head) return;
        float dt = Time.deltaTime;
        LgAI.State state = ai.currentState;
        bool stunned = enemy.IsStunned();
        bool tracking = TrackTarget(state, stunned, dt);

        if (locked && !stunned)
        {
            twitchTimer -= dt;
            if (lockedFor > 5f && twitchTimer <= 0f)
            {
                twitchTimer = Random.Range(3.5f, 8f);
                twitch += new Vector3(Random.Range(-5f, 5f), Random.Range(-3f, 3f), Random.Range(-7f, 7f));
                twitch = Vector3.ClampMagnitude(twitch, 14f);
                LgSounds.Play(Bank.Settle, EyePosition, volume: 0.35f);
            }
            // While tracking, TrackTarget has already aimed the head, so only the twitch is added.
            Vector2 look = tracking ? Vector2.zero : lockLook;
            head.rotation = Quaternion.AngleAxis(look.x + twitch.x, transform.up)
                          * Quaternion.AngleAxis(look.y + twitch.y, transform.right)
                          * Quaternion.AngleAxis(twitch.z, transform.forward)
                          * head.rotation;
        }

        // A kick of 1 tilts the chest 5 degrees, and the tilt fades to zero in 1/6 s.
        settleKick = Mathf.MoveTowards(settleKick, 0f, dt * 6f);
        if (settleKick > 0f && chest)
            chest.rotation = Quaternion.AngleAxis(settleKick * settleKick * 5f, transform.right) * chest.rotation;

        // StrikePose reads the head as tracking left it, and Mouth reads the head after StrikePose
        // has placed it.
        StrikePose(state, dt);
        Mouth(state, dt);

        // Follows the head after the strike, so hurtbox and vision sit on the face that was drawn.
        if (killLook) killLook.position = EyePosition;
        if (visionPoint) visionPoint.position = EyePosition;

        ApplyFlicker();
        MirrorHurtFlash();
        Glow(state, stunned, dt);
    }

    /// <summary>
    /// The weight ramps to 1 in 1/3 s and back to 0 in 2/3 s, and the last yaw and pitch are kept
    /// while it fades. Yaw is the signed flat angle from the face to the aim. Pitch is the aim's
    /// elevation, clamped to ±45, minus the face's current elevation. Returns whether tracking is
    /// active, not whether the weight is above zero.
    /// </summary>
    bool TrackTarget(LgAI.State s, bool stunned, float dt)
    {
        PlayerAvatar target = ai.target;
        bool active = target && !target.isDisabled && !stunned && !ai.Striking
                      && s != LgAI.State.Spawn && s != LgAI.State.Despawn;
        trackWeight = Mathf.MoveTowards(trackWeight, active ? 1f : 0f, dt * (active ? 3f : 1.5f));
        if (trackWeight <= 0f)
        {
            headYaw = headPitch = 0f;
            return false;
        }

        if (active)
        {
            // A local target is aimed at through their camera position; others through their
            // vision transform.
            Vector3 aim = target.isLocal && CameraUtils.Instance && CameraUtils.Instance.MainCamera
                ? CameraUtils.Instance.MainCamera.transform.position
                : target.PlayerVisionTarget.VisionTransform.position;
            Vector3 up = transform.up;
            Vector3 toAim = aim - head.position;
            Vector3 faceDir = head.rotation * faceDirLocal;
            Vector3 faceFlat = Vector3.ProjectOnPlane(faceDir, up);
            Vector3 aimFlat = Vector3.ProjectOnPlane(toAim, up);
            if (faceFlat.sqrMagnitude > 0.0001f && aimFlat.sqrMagnitude > 0.0001f)
            {
                float yaw = Vector3.SignedAngle(faceFlat, aimFlat, up);
                float pitch = Mathf.Clamp(90f - Vector3.Angle(toAim, up), -45f, 45f) - (90f - Vector3.Angle(faceDir, up));
                // Locked, the head moves in jerky steps of up to 22 degrees of yaw and 12 of pitch
                // every 0.08–0.16 s. Unlocked, it turns smoothly at 280 and 160 degrees per
                // second.
                if (locked)
                {
                    headStepTimer -= dt;
                    if (headStepTimer <= 0f)
                    {
                        headStepTimer = Random.Range(0.08f, 0.16f);
                        headYaw = Mathf.MoveTowardsAngle(headYaw, yaw, 22f);
                        headPitch = Mathf.MoveTowards(headPitch, pitch, 12f);
                    }
                }
                else
                {
                    headYaw = Mathf.MoveTowardsAngle(headYaw, yaw, 280f * dt);
                    headPitch = Mathf.MoveTowards(headPitch, pitch, 160f * dt);
                }
            }
        }

        Vector3 flat = Vector3.ProjectOnPlane(head.rotation * faceDirLocal, transform.up);
        // The pitch axis is horizontal and perpendicular to the face, falling back to the body's
        // right when the face points straight up or down.
        Vector3 pitchAxis = flat.sqrMagnitude > 0.0001f ? Vector3.Cross(transform.up, flat.normalized) : transform.right;
        head.rotation = Quaternion.AngleAxis(headYaw * trackWeight, transform.up)
                      * Quaternion.AngleAxis(-headPitch * trackWeight, pitchAxis)
                      * head.rotation;
        return active;
    }

    /// <summary>
    /// Glow fades in over 0.8 s and out over 1.6 s, with noise between 0.82 and 1. After
    /// OnDoorArrive the flare is 2.6 for 1.8 s, then falls to 1 over the last 1.2 s. Writes are
    /// skipped when the shown level moves less than 0.004. Teeth ignore the flare.
    /// </summary>
    void Glow(LgAI.State s, bool stunned, float dt)
    {
        if (eyeMats.Count == 0 && toothMats.Count == 0) return;
        PlayerAvatar target = ai.target;
        bool on = target && !target.isDisabled && !target.deadSet && !stunned
                  && s != LgAI.State.Despawn && s != LgAI.State.Spawn;
        glow = Mathf.MoveTowards(glow, on ? 1f : 0f, dt / (on ? 0.8f : 1.6f));
        float noise = glow > 0f
            ? 0.82f + 0.18f * Mathf.PerlinNoise(Time.time * 1.7f, (ai.photonView ? ai.photonView.ViewID : 0) * 0.37f)
            : 0f;
        float flare = Time.time < flareUntil ? 1f + 1.6f * Mathf.Clamp01((flareUntil - Time.time) / 1.2f) : 1f;
        float level = glow * noise;
        if (Mathf.Abs(level * flare - glowShown) < 0.004f) return;
        glowShown = level * flare;
        foreach (Material mat in eyeMats) SetGlow(mat, EyeGlow * (2.6f * level * flare));
        foreach (Material mat in toothMats) SetGlow(mat, ToothGlow * (0.8f * level));
    }

    void SetGlow(Material mat, Color color)
    {
        if (!mat || !mat.HasProperty(idEmission)) return;
        // The emission keyword is toggled only on non-game shaders, and it stays on while any
        // color channel is above zero.
        if (!gameShader)
        {
            if (color.maxColorComponent > 0f) mat.EnableKeyword("_EMISSION");
            else mat.DisableKeyword("_EMISSION");
        }
        mat.SetColor(idEmission, color);
    }

    /// <summary>
    /// While not striking, the neck is rebuilt at rest and the head is left as it was posed. While
    /// striking, the head follows a cubic Bezier from the neck base to a goal that puts the eye on
    /// the victim's face point, and blend eases it in from the animated pose over the first 12% of
    /// progress.
    /// </summary>
    void StrikePose(LgAI.State s, float dt)
    {
        // Undoes the position the previous frame's strike left on the head, when it is parented to
        // the neck bone.
        if (neckBone && head.parent == neckBone) head.localPosition = headBindLocal;

        Vector3 headPos = head.position;
        Quaternion headRot = head.rotation;
        Vector3 neckBase = NeckBase;
        Vector3 restA = Vector3.Lerp(neckBase, headPos, 1f / 3f);
        Vector3 restB = Vector3.Lerp(neckBase, headPos, 2f / 3f);
        PlayerAvatar victim = ai.victim;
        float progress = ai.neckProgress;

        bool striking = progress > 0.0005f && victim && !enemy.IsStunned()
                        && (s == LgAI.State.Lunge || s == LgAI.State.Face || s == LgAI.State.Retract);
        if (!striking)
        {
            faceStarted = false;
            if (neck) neck.Build(neckBase, restA, restB, headPos, 1f, -transform.forward);
            return;
        }

        bool mine = victim.isLocal;
        Vector3 facePoint = LgAI.FacePoint(victim);
        Vector3 lookFlat = LgAI.LookFlat(victim);
        Vector3 viewUp = Vector3.up;
        // Without a local camera, the head faces a point 0.38 behind the face, opposite the
        // victim's flat look.
        Vector3 viewPos = facePoint - lookFlat * 0.38f;
        if (mine && CameraUtils.Instance && CameraUtils.Instance.MainCamera)
        {
            Transform camT = CameraUtils.Instance.MainCamera.transform;
            viewUp = camT.up;
            viewPos = camT.position;
        }

        if (s == LgAI.State.Face)
        {
            if (!faceStarted)
            {
                faceStarted = true;
                bitePlayed = false;
                lockedFace = facePoint;
                lockedVictimPos = victim.transform.position;
                OnFaceStart(mine);
            }
            if (mine) facePoint = lockedFace + (victim.transform.position - lockedVictimPos);
            // The bite sound and the local shake fire once, when StateClock reaches 0.68.
            if (!bitePlayed && ai.StateClock >= 0.68f)
            {
                bitePlayed = true;
                FromHead(Bank.Bite);
                if (mine)
                {
                    GameDirector.instance.CameraImpact.Shake(6f, 0.2f);
                    if (CameraGlitch.Instance) CameraGlitch.Instance.PlayShort();
                }
            }
        }
        else faceStarted = false;

        Vector3 toView = viewPos - facePoint;
        // When the viewer sits on the face point, the head faces back along the victim's look
        // instead.
        if (toView.sqrMagnitude < 0.0001f) toView = -lookFlat;

        Quaternion bindLook = Quaternion.LookRotation(faceDirLocal, upLocal);
        // faceRot turns the bind face direction toward the viewer. eyeOffset is the eye's offset
        // under that rotation, so headGoal lands the eye on facePoint.
        Quaternion faceRot = Quaternion.LookRotation(toView.normalized, viewUp) * Quaternion.Inverse(bindLook);
        Vector3 eyeOffset = faceRot * (Quaternion.Inverse(head.rotation) * (EyePosition - head.position));
        Vector3 headGoal = facePoint - eyeOffset;

        LgAI.RouteControls(ai.route, neckBase, headGoal, lookFlat, BodyForward, out Vector3 control1, out Vector3 control2);

        // Lunge and Face ease out: progress 0.5 gives about 0.835. Retract uses a smoothstep.
        float along = s == LgAI.State.Retract
            ? Mathf.SmoothStep(0f, 1f, progress)
            : 1f - Mathf.Pow(1f - progress, 2.6f);
        float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.12f, progress));

        // This is the de Casteljau construction: tip is the curve point, and p123 − p012 is its
        // direction of travel.
        Vector3 p01 = Vector3.Lerp(neckBase, control1, along);
        Vector3 p12 = Vector3.Lerp(control1, control2, along);
        Vector3 p23 = Vector3.Lerp(control2, headGoal, along);
        Vector3 p012 = Vector3.Lerp(p01, p12, along);
        Vector3 p123 = Vector3.Lerp(p12, p23, along);
        Vector3 tip = Vector3.Lerp(p012, p123, along);
        Vector3 tangent = (p123 - p012).sqrMagnitude > 1e-06f ? (p123 - p012).normalized : (headGoal - neckBase).normalized;

        Vector3 newPos = Vector3.Lerp(headPos, tip, blend);
        Vector3 bankUp = Vector3.Slerp(Vector3.up, viewUp, along);
        // The head points along the curve until along reaches 0.55, then turns fully to faceRot by
        // 0.95.
        Quaternion newRot = Quaternion.Slerp(Quaternion.LookRotation(tangent, bankUp) * Quaternion.Inverse(bindLook), faceRot,
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.95f, along)));
        newRot = Quaternion.Slerp(headRot, newRot, blend);

        // The shake ramps in over the first 0.15 of StateClock. jitter flips sign every 1/24 s,
        // adding a 2.5-degree roll snap.
        if (s == LgAI.State.Face)
        {
            float shake = Mathf.InverseLerp(0f, 0.15f, ai.StateClock);
            float roll = Mathf.PerlinNoise(Time.time * 31f, 0.2f) - 0.5f;
            float nod = Mathf.PerlinNoise(0.9f, Time.time * 27f) - 0.5f;
            float jitter = Mathf.Round(Time.time * 24f) % 2f == 0f ? 1f : -1f;
            newRot = Quaternion.AngleAxis(roll * 16f * shake + jitter * 2.5f * shake, toView.normalized)
                   * Quaternion.AngleAxis(nod * 10f * shake, newRot * rightLocal)
                   * newRot;
            newPos += newRot * upLocal * (nod * 0.012f * shake);
        }

        head.SetPositionAndRotation(newPos, newRot);

        // The neck's middle points blend from rest thirds toward the curve's intermediate points,
        // so it bends along the path.
        if (neck)
        {
            Vector3 midA = Vector3.Lerp(restA, p01, blend);
            Vector3 midB = Vector3.Lerp(restB, p012, blend);
            neck.Build(neckBase, midA, midB, newPos, 1f, -transform.forward);
        }

        if (mine) VictimCamera(s, facePoint);
    }

    /// <summary>
    /// A provoked strike screams and an unprovoked one shrieks, using the AI's chosen index; the
    /// glitch and shake reach only the victim.
    /// </summary>
    void OnFaceStart(bool mine)
    {
        FromHead(ai.provoked ? Bank.Scream : Bank.Shriek, ai.shriekIndex);
        if (!mine) return;
        if (CameraGlitch.Instance) CameraGlitch.Instance.PlayTiny();
        GameDirector.instance.CameraImpact.Shake(4f, 0.15f);
    }

    /// <summary>
    /// During Lunge only the flashlight flickers. During Face the local camera is aimed at the face
    /// point and zoomed, and movement is slowed to 5%.
    /// </summary>
    void VictimCamera(LgAI.State s, Vector3 facePoint)
    {
        if (s == LgAI.State.Lunge)
        {
            Flicker(0.1f, 0.7f);
            return;
        }
        if (s != LgAI.State.Face) return;

        if (CameraAim.Instance) CameraAim.Instance.AimTargetSet(facePoint, 0.1f, 18f, gameObject, 100);
        if (CameraZoom.Instance) CameraZoom.Instance.OverrideZoomSet(48f, 0.1f, 6f, 2f, gameObject, 40);
        if (PlayerController.instance) PlayerController.instance.OverrideSpeed(0.05f, 0.1f, -1f);
        GameDirector.instance.CameraShake.Shake(2.5f, 0.1f);
        Flicker(0.1f, 0.85f);
    }

    /// <summary>
    /// In Face, the jaw gapes at 46±6 degrees until StateClock 0.64, snaps shut at -4 until 0.78,
    /// then rests at 12. After 0.64 it closes at speed 80 instead of 14. A stun holds it at 14. It
    /// rotates about the head's right axis.
    /// </summary>
    void Mouth(LgAI.State s, float dt)
    {
        if (!jaw) return;
        float target = 0f;
        if (!enemy.IsStunned())
        {
            if (s == LgAI.State.Face)
                target = ai.StateClock < 0.64f ? 46f + 6f * Mathf.Sin(Time.time * 60f)
                       : ai.StateClock < 0.78f ? -4f : 12f;
            else if (s == LgAI.State.Lunge) target = 24f + 20f * ai.neckProgress;
            else if (s == LgAI.State.Coil) target = 6f;
            else if (s == LgAI.State.Retract) target = 10f * ai.neckProgress;
        }
        else target = 14f;

        float speed = s == LgAI.State.Face && ai.StateClock >= 0.64f ? 80f : 14f;
        jawAngle = Mathf.Lerp(jawAngle, target, Mathf.Clamp01(speed * dt));
        if (Mathf.Abs(jawAngle) > 0.1f)
            jaw.rotation = Quaternion.AngleAxis(jawAngle, head.rotation * rightLocal) * jaw.rotation;
    }

    /// <summary>
    /// Once a flicker has expired, the new strength replaces it; while one is running, the stronger
    /// is kept. The end time can only be extended.
    /// </summary>
    void Flicker(float time, float strength)
    {
        flickerStrength = Time.time >= flickerUntil ? strength : Mathf.Max(flickerStrength, strength);
        flickerUntil = Mathf.Max(flickerUntil, Time.time + time);
    }

    /// <summary>
    /// Noise below 0.38 dims to 0.05, below 0.5 to 0.45, and otherwise stays full. Strength 0.85 at
    /// level 0.05 scales the intensity by about 0.19.
    /// </summary>
    void ApplyFlicker()
    {
        if (Time.time >= flickerUntil) return;
        PlayerAvatar me = PlayerAvatar.instance;
        FlashlightController flashlight = me ? me.flashlightController : null;
        if (!flashlight || !flashlight.spotlight || !flashlight.spotlight.enabled) return;
        float n = Mathf.PerlinNoise(Time.time * 38f, 0.37f);
        float level = n < 0.38f ? 0.05f : n < 0.5f ? 0.45f : 1f;
        flashlight.spotlight.intensity *= Mathf.Lerp(1f, level, flickerStrength);
    }

    internal void OnStateChanged(LgAI.State s)
    {
        // Clearing the timer ends any hurt or lurch hold at once, so the new state's animation can
        // play.
        oneShotTimer = 0f;
        switch (s)
        {
            case LgAI.State.Spawn:
                LgSounds.Play(Bank.Spawn, transform.position + Vector3.up);
                break;
            case LgAI.State.Coil:
                FromHead(Bank.Tell, volume: ai.victim && ai.victim.isLocal ? 1.15f : 1f);
                break;
            case LgAI.State.Lunge:
                FromHead(Bank.Lunge);
                break;
            case LgAI.State.Retract:
                // The retract sound is skipped when the neck barely left, at 5% or less.
                if (ai.neckProgress > 0.05f) FromHead(Bank.Retract);
                break;
            case LgAI.State.Despawn:
                locked = false;
                break;
        }
    }

    internal void OnFrozen(bool frozen)
    {
        // The settle sound is throttled to one per 0.6 s, but each frozen event still kicks the
        // chest.
        if (!frozen || ai.Striking || !isActiveAndEnabled) return;
        if (Time.time - lastSettle > 0.6f)
        {
            lastSettle = Time.time;
            LgSounds.Play(Bank.Settle, EyePosition);
        }
        settleKick = 1f;
        // Dust needs a squared velocity above 0.5, about 0.71 m/s, and at least 2 s since the last
        // burst.
        if (dust && Time.time - lastDust > 2f && enemy.Rigidbody && enemy.Rigidbody.rb
            && enemy.Rigidbody.rb.linearVelocity.sqrMagnitude > 0.5f)
        {
            lastDust = Time.time;
            dust.Play(true);
        }
    }

    internal void OnDoorArrive()
    {
        if (followTarget) transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
        flareUntil = Time.time + 3f;
        glow = Mathf.Max(glow, 0.7f);
        if (dust) dust.Play(true);
    }

    /// <summary>
    /// Any negative seed maps through its absolute value: -13 gives pose 3, or 4 if 3 is the
    /// current pose. Setting poseSlot out of range makes PoseName repick. The 0.6 s hold keeps this
    /// pose and blocks locking until it runs out.
    /// </summary>
    internal void OnLurched(int seed)
    {
        locked = false;
        if (followTarget) transform.SetPositionAndRotation(followTarget.position, followTarget.rotation);
        int next = Mathf.Abs(seed) % PoseCount;
        if (next == pose) next = (next + 1) % PoseCount;
        pose = next;
        poseSlot = -long.MaxValue;
        if (animator) Play("P" + pose, 0f);
        oneShotTimer = 0.6f;
    }

    /// <summary>
    /// The flicker covers the lead time, and Update fires the blink when it ends.
    /// </summary>
    internal void PlayBlink(float lead)
    {
        Flicker(lead, 0.55f);
        blinkAt = Time.time + lead;
    }

    /// <summary>
    /// The sound plays whenever 0.35 s have passed, but the hurt animation, its 0.42 s hold and the
    /// unlock are skipped while stunned, striking or spawning.
    /// </summary>
    internal void PlayHurt()
    {
        if (!isActiveAndEnabled) return;
        if (Time.time - lastHurtSound > 0.35f)
        {
            lastHurtSound = Time.time;
            LgSounds.Play(Bank.Hurt, EyePosition);
        }
        if (enemy.IsStunned() || ai.Striking || ai.currentState == LgAI.State.Spawn) return;
        Play("Hurt", 0.05f);
        oneShotTimer = 0.42f;
        locked = false;
    }

    /// <summary>
    /// Sounds are attached to killLook when it is set, otherwise to the face bone.
    /// </summary>
    void FromHead(Bank bank, int index = -1, float volume = 1f)
    {
        LgSounds.Play(bank, EyePosition, index, volume, false, killLook ? killLook : face);
    }

    internal void PlayDeath()
    {
        LgSounds.Play(Bank.Death, EyePosition);
    }

    internal void PlayBank(Bank bank, int index)
    {
        if (!isActiveAndEnabled) return;
        // Whispers come from the eyes; every other bank comes from 1 m above the root.
        LgSounds.Play(bank, bank == Bank.Whisper ? EyePosition : transform.position + Vector3.up, index);
    }

    /// <summary>
    /// Copies the proxy's overlay color and amount to every model material whenever the amount
    /// changes. Non-game shaders get emission instead, at color × amount.
    /// </summary>
    void MirrorHurtFlash()
    {
        if (!flashProxy) return;
        Material source = flashProxy.sharedMaterial;
        if (!source || !source.HasProperty(idOverlayAmount)) return;
        float amount = source.GetFloat(idOverlayAmount);
        if (Mathf.Approximately(amount, lastFlash)) return;
        lastFlash = amount;
        Color color = source.HasProperty(idOverlay) ? source.GetColor(idOverlay) : Color.red;
        foreach (Material mat in materials)
        {
            if (!mat) continue;
            if (gameShader)
            {
                mat.SetColor(idOverlay, color);
                mat.SetFloat(idOverlayAmount, amount);
            }
            else
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor(idEmission, color * amount);
            }
        }
    }

    /// <summary>
    /// Searches depth-first and returns the first match, which may be the starting transform
    /// itself.
    /// </summary>
    static Transform FindDeep(Transform t, string name)
    {
        if (t.name == name) return t;
        foreach (Transform child in t)
        {
            Transform found = FindDeep(child, name);
            if (found) return found;
        }
        return null;
    }
}
