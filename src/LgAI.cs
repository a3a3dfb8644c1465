/*
 * Runs one enemy's behaviour as a state machine that is stepped on the host and mirrored to every
 * client through Photon RPCs. Each frame every client works out whether its own player is looking
 * at him. A client reports that to the host, and the host records its own player's gaze directly.
 * The host then ages those gaze records, freezes him while the right player watches, and punishes
 * long stares, close approaches and touches with a strike. After that it steps the current state.
 * A strike runs through Coil, Lunge, Face and Retract; the host broadcasts the neck's progress,
 * direction and rate, and each client advances the neck locally. State changes, the frozen flag,
 * strike data and sounds all reach clients through the RPC handlers at the end, and the host's
 * setters send them there.
 */
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace Dalvitro
{
    public class LgAI : MonoBehaviour
    {
        /// <summary>
        /// Every enabled instance, added in OnEnable and removed in OnDisable. CanStrikeNow scans
        /// it so that two of these enemies never coil at the same player at the same moment.
        /// </summary>
        static readonly List<LgAI> All = new List<LgAI>();

        /// <summary>
        /// The behaviour states that Update dispatches on each host frame. Flee has no handler of
        /// its own: Update turns it straight into Roam.
        /// </summary>
        public enum State
        {
            Spawn,
            Idle,
            Roam,
            Investigate,
            Hunt,
            Coil,
            Lunge,
            Face,
            Retract,
            Flee,
            Leave,
            Despawn,
            Lurk,
            Search
        }

        /// <summary>
        /// The paths the neck can take to the victim's face. RouteControls turns each one into
        /// bezier control points, and PickRoute tries them in an order that depends on whether the
        /// victim is under cover.
        /// </summary>
        public enum Route
        {
            RightShoulder,
            LeftShoulder,
            Over,
            Low
        }

        /// <summary>
        /// Starts at Despawn, so Present is false and no local gaze counts until the spawn event
        /// moves him on.
        /// </summary>
        internal State currentState = State.Despawn;
        /// <summary>
        /// target is the player being pursued. victim is the player of the current strike;
        /// StrikeRPC sets it, and a view id of -1 clears it when the strike ends.
        /// </summary>
        internal PlayerAvatar target;
        internal PlayerAvatar victim;
        internal Route route;
        /// <summary>
        /// Every client's copy of the punish flag, taken from StrikeRPC; the host keeps its own
        /// copy in punishStrike.
        /// </summary>
        internal bool provoked;
        internal bool frozen;   // held by a gaze: stands still, never starts a coil
        /// <summary>
        /// The sound index StartCoil draws for the strike, or -1 once EndStrike has run.
        /// </summary>
        internal int shriekIndex = -1;

        /// <summary>
        /// Neck extension from 0, retracted, to 1, at the victim's face. Every client adds neckRate
        /// per second while neckAdvancing is set, clamped to that range, so the animation needs no
        /// per-frame network traffic.
        /// </summary>
        internal float neckProgress;
        bool neckAdvancing;
        float neckRate;

        /// <summary>
        /// Strike timings in seconds, measured by stateClock from the start of each state. BiteAt
        /// lies inside FaceTime, so the bite lands before the retraction begins.
        /// </summary>
        internal const float CoilTime = 0.55f;
        internal const float LungeTime = 0.42f;
        internal const float FaceTime = 0.9f;
        internal const float BiteAt = 0.72f;
        internal const float RetractTime = 0.5f;

        /// <summary>
        /// WatchTimeout is how long the host trusts a client's gaze report. HeartbeatInterval sets
        /// how often a watching client re-sends, so a report is refreshed about three times before
        /// it would lapse.
        /// </summary>
        const float WatchTimeout = 1.5f;
        const float HeartbeatInterval = 0.5f;
        /// <summary>
        /// Blink timing for a stare punishment: the blink starts about BlinkLead seconds after it
        /// is decided and lasts about BlinkWindow seconds.
        /// </summary>
        const float BlinkLead = 0.6f;
        const float BlinkWindow = 0.5f;
        /// <summary>
        /// StrikeHeight and MaxStrikeReach bound a strike vertically and in flat distance.
        /// NoseRange marks a find during Search as close enough to be punished. SightRange caps
        /// Sees, and StareGrace is how long a look may break before a stare total is dropped.
        /// </summary>
        const float StrikeHeight = 2.6f;
        const float MaxStrikeReach = 7f;
        const float NoseRange = 2.5f;
        const float SightRange = 30f;
        const float StareGrace = 0.6f;

        /// <summary>
        /// Death effects, positioned and played on every client in OnDeath.
        /// </summary>
        public ParticleSystem particleBits;
        public ParticleSystem particleDirectionalBits;
        public ParticleSystem particleSmoke;
        public Transform deathEffect;
        public LgVisuals visuals;

        internal float StateClock => stateClock;

        internal Enemy enemy;
        internal PhotonView photonView;
        /// <summary>
        /// Client-side gaze reporting: the last value sent to the host and when it was sent.
        /// </summary>
        bool sentWatching;
        float sentTime = -99f;
        /// <summary>
        /// stateTimer is a per-state countdown. stateClock counts up from the last state change and
        /// is reset by UpdateStateRPC. actionDone marks a one-off step within a state, and
        /// stateImpulse makes a state handler run its setup on its first frame.
        /// </summary>
        float stateTimer;
        float stateClock;
        bool actionDone;
        bool stateImpulse = true;
        bool wasStunned;
        Vector3 agentDestination;
        Vector3 lastKnown;
        /// <summary>
        /// The local gaze suppression window. BlinkRPC sets it on the punished player's own client
        /// only.
        /// </summary>
        float blinkSuppressFrom = -1f;
        float blinkSuppressUntil = -1f;
        /// <summary>
        /// A pending stare punishment: the player it is for, the time it fires, and how long the
        /// blink keeps him frozen.
        /// </summary>
        PlayerAvatar punishFor;
        float punishAt = -1f;
        float blinkHoldUntil = -1f;
        /// <summary>
        /// punishStrike marks the running strike as a punishment, which means lighter damage and a
        /// vanish afterwards. huntPunish carries that flag into the next strike started from a
        /// hunt.
        /// </summary>
        bool punishStrike;
        bool huntPunish;
        /// <summary>
        /// Countdowns that Update decrements on the host. They may go negative, and each one blocks
        /// its action only while it is above zero.
        /// </summary>
        float strikeCooldown;
        float coilBlock;
        float senseTimer;
        /// <summary>
        /// routeRetry paces route picks after a failure. blockedTimer counts time spent in range
        /// with no clear route, and repositionUntil ends the sidestep that follows.
        /// </summary>
        float routeRetry;
        float blockedTimer;
        float repositionUntil;
        /// <summary>
        /// unseenTime counts seconds the hunt target has been out of sight while he was free to
        /// move. lostSightAt is when sight was lost, or -1 while he can see them.
        /// </summary>
        float unseenTime;
        float sightTimer;
        float searchTravel;
        float doorCooldown;
        float touchCooldown;
        /// <summary>
        /// The first whisper check comes 20 seconds after he starts updating.
        /// </summary>
        float whisperTimer = 20f;
        float lostSightAt = -1f;
        bool seesTarget;
        /// <summary>
        /// Health carried across a vanish. VanishRPC sets it on every client, and OnSpawn restores
        /// it.
        /// </summary>
        int vanishedHealth;

        Vector3 repositionGoal;
        float tippedTimer;
        /// <summary>
        /// The three non-low routes, in the order PickRoute rotates through them.
        /// </summary>
        static readonly Route[] Routes = { Route.RightShoulder, Route.LeftShoulder, Route.Over, Route.Low };
        /// <summary>
        /// A hit buffer shared by LineClear and SphereClear across every instance. Each cast
        /// overwrites it, so results are read before the next cast.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[24];
        /// <summary>
        /// watchers maps a player to the time their gaze record expires. blind maps a player to an
        /// (x = from, y = until) time window in which the host ignores their gaze.
        /// </summary>
        readonly Dictionary<PlayerAvatar, float> watchers = new Dictionary<PlayerAvatar, float>();
        readonly Dictionary<PlayerAvatar, Vector2> blind = new Dictionary<PlayerAvatar, Vector2>();
        /// <summary>
        /// Holds watcher keys marked for deletion, so they are removed after the dictionary loop
        /// rather than during it.
        /// </summary>
        readonly List<PlayerAvatar> scratch = new List<PlayerAvatar>();
        /// <summary>
        /// stare holds the seconds each player has looked without a long break. staredAt holds the
        /// last time each player's stare was counted.
        /// </summary>
        readonly Dictionary<PlayerAvatar, float> stare = new Dictionary<PlayerAvatar, float>();
        readonly Dictionary<PlayerAvatar, float> staredAt = new Dictionary<PlayerAvatar, float>();

        /// <summary>
        /// Striking covers the four strike phases. Calm covers the states in which noises and
        /// sightings redirect him, and Moving the states that walk on the navmesh.
        /// </summary>
        internal bool Striking => currentState == State.Coil || currentState == State.Lunge || currentState == State.Face || currentState == State.Retract;
        bool Calm => currentState == State.Idle || currentState == State.Roam || currentState == State.Investigate;
        bool Moving => currentState == State.Roam || currentState == State.Investigate || currentState == State.Hunt ||
                       currentState == State.Flee || currentState == State.Leave || currentState == State.Lurk || currentState == State.Search;
        /// <summary>
        /// False while he is away or still arriving; punishments and stare counting require it.
        /// </summary>
        bool Present => currentState != State.Despawn && currentState != State.Spawn;

        /// <summary>
        /// Whether the local player is looking at him this frame. Every client computes it in
        /// LocalGaze.
        /// </summary>
        internal bool LocalWatching { get; private set; }

        void OnEnable()
        {
            All.Add(this);
        }

        void OnDisable()
        {
            All.Remove(this);
            // A disabled instance stops reporting the local player as watching.
            LocalWatching = false;
        }

        /// <summary>
        /// Wires engine events to the handlers below. The rigidbody is looked up by name under the
        /// parent, and if it is not found, grabs and touches never provoke him.
        /// </summary>
        void Awake()
        {
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            GetComponent<EnemyVision>().onVisionTriggered.AddListener(OnVisionTriggered);
            GetComponent<EnemyStateInvestigate>().onInvestigateTriggered.AddListener(OnInvestigate);
            GetComponent<EnemyStateSpawn>().OnSpawn.AddListener(OnSpawn);
            GetComponent<EnemyStateDespawn>().OnDespawn.AddListener(OnDespawn);
            var eh = GetComponent<EnemyHealth>();
            eh.onHurt.AddListener(OnHurt);
            eh.onDeath.AddListener(OnDeath);
            var rb = transform.parent.Find("Rigidbody")?.GetComponent<EnemyRigidbody>();
            if (rb)
            {
                rb.onGrabbed.AddListener(OnGrabbed);
                rb.onTouchPlayer.AddListener(OnTouched);
            }
        }

        static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
        int EnemyIndex => SemiFunc.EnemyGetIndex(enemy);

        void Update()
        {
            // The neck advance and the local gaze run on every client. Everything after the host
            // check also waits for the level to be generated.
            var dt = Time.deltaTime;
            stateClock += dt;
            if (neckAdvancing)
                neckProgress = Mathf.Clamp01(neckProgress + neckRate * dt);
            LocalGaze();
            if (!IsHost)
                return;
            if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated)
                return;
            // Cooldowns simply keep falling below zero; only their sign is ever tested.
            strikeCooldown -= dt;
            coilBlock -= dt;
            routeRetry -= dt;
            doorCooldown -= dt;
            touchCooldown -= dt;
            // If the engine has despawned the enemy while he was in another state, the strike is
            // torn down first and his own state follows.
            if (enemy.CurrentState == EnemyState.Despawn && currentState != State.Despawn)
            {
                EndStrike();
                UpdateState(State.Despawn);
            }
            // Gaze records are aged before the hold decision so that a lapsed watcher does not
            // keep him frozen.
            UpdateWatchers(dt);
            // He is held while his target watches, or while anyone watches when he has no valid
            // target, and also until blinkHoldUntil after a stare punishment.
            bool hold = HeldByGaze() || Time.time < blinkHoldUntil;
            // SetFrozen sends an RPC, so it is called only when the value actually changes.
            if (hold != frozen)
                SetFrozen(hold);
            // On the first stunned frame a coil falls back to Hunt and an extended neck retracts.
            // While the stun lasts, only Retract and Despawn keep running.
            if (enemy.IsStunned())
            {
                if (!wasStunned)
                {
                    wasStunned = true;
                    if (currentState == State.Coil)
                        UpdateState(State.Hunt);
                    else if (currentState == State.Lunge || currentState == State.Face)
                        UpdateState(State.Retract);
                }
                if (currentState == State.Retract)
                {
                    StateRetract();
                    return;
                }
                if (currentState == State.Despawn)
                    StateDespawn();
                return;
            }
            // Coming out of a stun re-runs the current state's setup.
            if (wasStunned)
            {
                wasStunned = false;
                stateImpulse = true;
            }
            if (Calm)
                CloseSense();
            // The too-close check runs every frame in every state; its own guards decide when it
            // acts.
            TooCloseCheck();
            // Movement is stopped before the state handler runs, and Walk also refuses to move
            // while frozen.
            if (frozen && Moving)
                HoldStill();
            switch (currentState)
            {
                case State.Spawn: StateSpawn(); break;
                case State.Idle: StateIdle(); break;
                case State.Roam: StateRoam(); break;
                case State.Investigate: StateInvestigate(); break;
                case State.Hunt: StateHunt(); break;
                case State.Coil: StateCoil(); break;
                case State.Lunge: StateLunge(); break;
                case State.Face: StateFace(); break;
                case State.Retract: StateRetract(); break;
                case State.Flee: UpdateState(State.Roam); break;
                case State.Lurk: StateLurk(); break;
                case State.Search: StateSearch(); break;
                case State.Leave: StateLeave(); break;
                case State.Despawn: StateDespawn(); break;
            }
            // He turns toward his walking direction only while free to move.
            if (!frozen && Moving)
                FaceVelocity();
            Whisper(dt);
        }

        /// <summary>
        /// Host-side physics. Self-righting runs first. While he is frozen in a walking state, or
        /// striking, the body is pinned; otherwise walking states get stair assistance.
        /// </summary>
        void FixedUpdate()
        {
            if (!IsHost)
                return;
            SelfRight();
            if ((frozen && Moving) || Striking)
            {
                HoldStill();
                return;
            }
            if (Moving)
                StairAssist.FixedTick(enemy, LgFactory.PivotHeight, 0.3f);
        }

        // the local player's gaze: the host records his own directly, a client reports to the host
        // whenever it changes and every half second while it lasts
        void LocalGaze()
        {
            // The host's own record uses a 0.25 s timeout refreshed every frame, so it lapses
            // within a quarter second of looking away, far sooner than a client's 1.5 s.
            var w = ComputeLocalWatching();
            LocalWatching = w;
            var me = PlayerAvatar.instance;
            if (IsHost)
            {
                if (me)
                    ReportWatch(me, w, 0.25f);
                return;
            }
            if (!SemiFunc.IsMultiplayer() || !photonView)
                return;
            // A change is sent at once. While watching, a repeat goes out once more than
            // HeartbeatInterval has passed since the last send; a false is sent only on the
            // change.
            if (w != sentWatching || (w && Time.time - sentTime > HeartbeatInterval))
            {
                sentWatching = w;
                sentTime = Time.time;
                photonView.RPC("GazeReportRPC", RpcTarget.MasterClient, w);
            }
        }

        bool ComputeLocalWatching()
        {
            // No gaze counts while he has no active visuals or is despawned, during the blink
            // suppression window, for a disabled or dead local player, or without an active main
            // camera. Otherwise LgVisuals.SeenBy decides, using the configured gaze distance.
            if (!visuals || !visuals.isActiveAndEnabled || currentState == State.Despawn)
                return false;
            var t = Time.time;
            if (t >= blinkSuppressFrom && t < blinkSuppressUntil)
                return false;
            var p = PlayerAvatar.instance;
            if (!p || p.isDisabled || p.deadSet)
                return false;
            var cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : null;
            if (!cam || !cam.isActiveAndEnabled)
                return false;
            return visuals.SeenBy(cam, LgPlugin.MaxGazeDistance.Value);
        }

        void ReportWatch(PlayerAvatar p, bool w, float timeout)
        {
            // A true report stores an expiry time. A false report removes the record at once
            // instead of waiting for it to lapse.
            if (!p)
                return;
            if (w)
                watchers[p] = Time.time + timeout;
            else
                watchers.Remove(p);
        }

        bool Watching(PlayerAvatar p)
        {
            // A player counts as watching when valid, with an unexpired record, at a time outside
            // their blink window. Example: with a window of (10.55, 11.25), at time 11.0 the
            // player does not count even with a fresh record.
            if (!Valid(p) || !watchers.TryGetValue(p, out var until) || until < Time.time)
                return false;
            if (blind.TryGetValue(p, out var win) && Time.time >= win.x && Time.time < win.y)
                return false; // not watching while they blink
            return true;
        }

        bool HeldByGaze()
        {
            // With a valid target, only that player's gaze holds him; without one, any watcher
            // does.
            if (!Valid(target))
                return AnyWatcher(null);
            return Watching(target);
        }

        bool AnyWatcher(PlayerAvatar except)
        {
            // Skips the excepted player; HeldByGaze passes null, so no one is excluded there.
            foreach (var kv in watchers)
                if (kv.Key != except && Watching(kv.Key))
                    return true;
            return false;
        }

        void UpdateWatchers(float dt)
        {
            // Cleans and reads the gaze records, then runs the stare timers. A record is removed
            // when its player is gone or it expired more than five seconds ago. A newer lapsed
            // record stays and simply reads as not watching.
            scratch.Clear();
            PlayerAvatar glancedBy = null;
            int count = 0;
            foreach (var kv in watchers)
            {
                if (!kv.Key || kv.Value < Time.time - 5f) scratch.Add(kv.Key);
                else if (Watching(kv.Key)) { count++; glancedBy = kv.Key; }
            }
            foreach (var p in scratch)
                watchers.Remove(p);
            // With no valid target, the watching player found last in dictionary order becomes the
            // target.
            if (count > 0 && !Valid(target) && glancedBy)
                SetTarget(glancedBy);

            // staring too long singles the starer out: a blink, then a strike
            if (punishFor)
            {
                // While a punishment is pending, stare counting pauses and nothing below runs
                // until it fires at punishAt.
                if (Time.time >= punishAt)
                    DoStarePunish();
                return;
            }
            // Stares count only while he is present, not striking and not stunned. When counting
            // is off, the else branch below drops every running total.
            bool startOk = Present && !Striking && !enemy.IsStunned();
            float lim = LgPlugin.StareLimit.Value;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!p) continue;
                // Only the target's stare counts, or anyone's when there is no valid target.
                if (startOk && Watching(p) && (p == target || !Valid(target)))
                {
                    // The total grows by dt each frame the player is counted. It is dropped once
                    // they have gone uncounted for more than StareGrace; a shorter break keeps it.
                    // Example: with a limit of 3, looking for 2 s, away for 0.4 s, then 1 s more
                    // triggers the punishment.
                    stare.TryGetValue(p, out float s);
                    stare[p] = s + dt;
                    staredAt[p] = Time.time;
                    // Starting a punishment returns at once, so only one player is singled out per
                    // frame.
                    if (s + dt >= lim) { StartStarePunish(p); return; }
                }
                else if (stare.ContainsKey(p) && (!startOk || !staredAt.TryGetValue(p, out float la) || Time.time - la > StareGrace))
                    stare.Remove(p); // the timer runs out if they look away for a moment
            }
        }

        void StartStarePunish(PlayerAvatar p)
        {
            // Timing from a start at time T: the host ignores this player's gaze from T+0.55 to
            // T+1.25, strikes at T+0.72, and keeps him frozen until T+0.82. At the moment of the
            // strike, this player therefore does not count as watching.
            punishFor = p;
            punishAt = Time.time + BlinkLead + 0.12f;
            blind[p] = new Vector2(Time.time + BlinkLead - 0.05f, Time.time + BlinkLead + BlinkWindow + 0.15f);
            blinkHoldUntil = punishAt + 0.1f;
            // Every stare total is cleared, and every client is told which player blinks.
            stare.Clear();
            Rpc("BlinkRPC", RpcTarget.All, p.photonView.ViewID);
            LgPlugin.Debug($"[Dalvitro] {p.playerName} stared too long");
        }

        void DoStarePunish()
        {
            // The pending punishment is cleared first, so a failed check below drops it rather
            // than retrying later.
            var p = punishFor;
            punishFor = null;
            punishAt = -1f;
            if (!Valid(p) || Striking || enemy.IsStunned() || !Present)
                return;
            // too far away: he first appears in front of them, or not at all
            if (FlatDistance(p) > 2.6f && !AppearBefore(p))
                return;
            // Example: at 2.6 m flat or less he strikes from where he stands. At 3 m he must first
            // appear in front of them, and the strike is skipped if that fails.
            Punish(p);
        }

        // appear in front of the player, with a clear line to their eyes, facing them
        bool AppearBefore(PlayerAvatar p)
        {
            var ppos = p.transform.position;
            var dir = LookFlat(p);
            var eye = p.PlayerVisionTarget.VisionTransform.position;
            // Tries 21 spots, in order: 2.2, then 1.9, then 2.6 m out along the player's flat
            // look, each turned by 0, ±25, ±50 and ±80 degrees. A spot must be on the navmesh
            // within 1 m and within 1.5 m of the player's height, and must see their eyes from 1.6
            // m up.
            foreach (var dist in new[] { 2.2f, 1.9f, 2.6f })
                foreach (var ang in new[] { 0f, 25f, -25f, 50f, -50f, 80f, -80f })
                {
                    if (!NavMesh.SamplePosition(ppos + Quaternion.Euler(0f, ang, 0f) * dir * dist, out var h, 1f, NavMesh.AllAreas)) continue;
                    if (Mathf.Abs(h.position.y - ppos.y) > 1.5f) continue;
                    if (!LineClear(h.position + Vector3.up * 1.6f, eye)) continue;
                    TeleportTo(h.position, ppos);
                    return true;
                }
            // otherwise along the path to them, at the last point at least 2.2m from them
            var from = enemy.Rigidbody.transform.position;
            var path = new NavMeshPath();
            if (NavMesh.SamplePosition(from, out var sf, 2f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(sf.position, ppos, NavMesh.AllAreas, path)
                && path.corners.Length >= 2)
            {
                var dest = sf.position;
                bool found = false;
                // Walks the path backwards from the player. Each segment is sampled every 0.25 m
                // starting at the corner nearer the player, and the first sample at least 2.2 m
                // away from them in flat distance is taken.
                for (int i = path.corners.Length - 1; i > 0 && !found; i--)
                {
                    var a = path.corners[i - 1]; var b = path.corners[i];
                    float len = Vector3.Distance(a, b);
                    for (float d = 0f; d <= len; d += 0.25f)
                    {
                        var pt = Vector3.MoveTowards(b, a, d);
                        var off = pt - ppos; off.y = 0f;
                        if (off.magnitude < 2.2f) continue;
                        dest = pt; found = true;
                        break;
                    }
                }
                // If no sample qualified, dest is still his own sampled position. Either way,
                // success then depends on the player being within MaxStrikeReach of his body.
                TeleportTo(dest, ppos);
                return FlatDistance(p) <= MaxStrikeReach;
            }
            return false;
        }

        void TeleportTo(Vector3 pos, Vector3 faceTowards)
        {
            // Moves him through the engine's teleport and turns him flat toward the given point,
            // unless it is within 0.1 m. Every client gets a random seed for the lurch animation.
            enemy.EnemyTeleported(pos);
            var d = faceTowards - pos; d.y = 0f;
            if (d.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(d.normalized);
            Rpc("MovedRPC", RpcTarget.All, Random.Range(0, 10000));
        }

        void Punish(PlayerAvatar p)
        {
            // A punishment strike always starts, even without a clear route. An exposed player
            // gets Over, and a covered one gets Low.
            if (!PickRoute(p, out var r))
                r = UnderCover(p) ? Route.Low : Route.Over; // no clear route, so take one of the others anyway
            StartCoil(p, r, true);
        }

        // a player who walks too close is punished
        void TooCloseCheck()
        {
            var tc = LgPlugin.TooClose.Value;
            // A TooClose setting of zero or less turns this off. touchCooldown spaces repeat
            // punishments one second apart.
            if (tc <= 0f || Striking || punishFor || !Present || enemy.IsStunned() || touchCooldown > 0f)
                return;
            // never during a hunt or search, unless he is held by a gaze
            if (!frozen && (currentState == State.Hunt || currentState == State.Search))
                return;
            var pos = enemy.Rigidbody.transform.position;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                // Players are checked in list order, and the first one in flat range is punished,
                // not necessarily the nearest.
                if (!Valid(p) || FlatDistance(p) > tc) continue;
                if (Mathf.Abs(p.transform.position.y - (pos.y - LgFactory.PivotHeight)) > 2f) continue; // a floor above or below is not close
                touchCooldown = 1f;
                LgPlugin.Debug($"[Dalvitro] {p.playerName} came too close");
                Punish(p);
                return;
            }
        }

        // he vanishes for a while and comes back later with the health he left with
        void TeleportAway()
        {
            // Clears pursuit and stare data, and sets at least 6 s of strike cooldown.
            var pos = enemy.Rigidbody.transform.position;
            Rpc("SfxAtRPC", RpcTarget.All, (int)Bank.Vanish, LgSounds.Next(Bank.Vanish),
                visuals ? visuals.EyePosition : pos + Vector3.up * 1.4f);
            SetTarget(null);
            huntPunish = false;
            stare.Clear();
            unseenTime = 0f;
            strikeCooldown = Mathf.Max(strikeCooldown, 6f);
            doorCooldown = Mathf.Max(doorCooldown, LgPlugin.HideTime.Value); // no door ambush straight after coming back
            lostSightAt = -1f;
            // VanishRPC goes out before the despawn so that every client holds the health when
            // OnSpawn restores it. Without a health component 0 is sent, which OnSpawn treats as
            // nothing to restore.
            Rpc("VanishRPC", RpcTarget.All, enemy.Health ? enemy.Health.healthCurrent : 0);
            EndStrike();
            enemy.EnemyParent.Despawn();
            // The despawn timer is at least one second, whatever VanishTime is set to.
            enemy.EnemyParent.DespawnedTimerSet(Mathf.Max(1f, LgPlugin.VanishTime.Value), false);
            LgPlugin.Debug($"[Dalvitro] vanished for {LgPlugin.VanishTime.Value:0}s");
        }

        /// <summary>
        /// How long a new arrival stands still, used by StateSpawn.
        /// </summary>
        internal const float SpawnTime = 1.6f;

        void Relocate()
        {
            var pos = enemy.Rigidbody.transform.position;
            // Up to ten tries. Each takes a level point from SemiFunc.LevelPointGetPlayerDistance
            // with bounds 12 and 45, else from LevelPointGet with bounds 10 and 60. The point must
            // snap to the navmesh within 3 m and be out of everyone's view at head height, and he
            // faces a random direction there. If all ten fail, he stays put.
            for (int i = 0; i < 10; i++)
            {
                var lp = SemiFunc.LevelPointGetPlayerDistance(pos, 12f, 45f, false) ?? SemiFunc.LevelPointGet(pos, 10f, 60f);
                if (!lp || !NavMesh.SamplePosition(lp.transform.position, out var h, 3f, NavMesh.AllAreas)) continue;
                if (InSomeonesView(h.position + Vector3.up * 1.5f)) continue; // never to a spot someone can see
                TeleportTo(h.position, h.position + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward);
                LgPlugin.Debug("[Dalvitro] moved to another room to listen");
                return;
            }
        }

        // a noise close to a player: he appears in a doorway of their room
        bool TryDoor(Vector3 noise)
        {
            // Refused when the option is off, during any door or strike cooldown, a pending
            // punishment, a stun or a strike, and in every state except the calm ones, Search, and
            // a Hunt that has lost sight of its target.
            if (!LgPlugin.DoorAmbush.Value || doorCooldown > 0f || strikeCooldown > 0f || punishFor || enemy.IsStunned()
                || Striking || (!Calm && currentState != State.Search && !(currentState == State.Hunt && !seesTarget)))
                return false;
            // the player nearest the noise, within six metres of it
            PlayerAvatar player = null;
            float d = 6f;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!Valid(p)) continue;
                var dd = Vector3.Distance(p.transform.position, noise);
                if (dd < d) { d = dd; player = p; }
            }
            // The chosen player must also be within DoorRange of him in flat distance.
            if (!player || FlatDistance(player) > LgPlugin.DoorRange.Value)
                return false;
            // recently lost from sight: he does not come straight back through the door
            if (player == target && lostSightAt >= 0f && Time.time - lostSightAt < LgPlugin.HideTime.Value)
                return false;
            // a player he can see is simply hunted
            if (Sees(player))
            {
                // This path also counts as handled, so OnInvestigate does not walk to the noise as
                // well.
                SetTarget(player);
                lastKnown = player.transform.position;
                unseenTime = 0f;
                if (currentState != State.Hunt) UpdateState(State.Hunt);
                return true;
            }
            var room = player.RoomVolumeCheck;
            if (!room || room.CurrentRooms == null || room.CurrentRooms.Count == 0)
                return false;
            foreach (var r in room.CurrentRooms)
                if (!r || r.Truck) return false; // he never goes in the truck
            // points of their room that lead out of it; failing that, any point of the room
            var edge = new List<LevelPoint>();
            var anyLp = new List<LevelPoint>();
            foreach (var lp in LevelGenerator.Instance.LevelPathPoints)
            {
                if (!lp || !lp.Room || !room.CurrentRooms.Contains(lp.Room)) continue;
                if (Vector3.Distance(lp.transform.position, player.transform.position) < 3f) continue; // right at his feet is not a doorway
                anyLp.Add(lp);
                // A point counts as a doorway when it is a module connection, or when it links to
                // a point in a room the player is not in.
                bool door = lp.ModuleConnect;
                if (!door && lp.ConnectedPoints != null)
                    foreach (var c in lp.ConnectedPoints)
                        if (c && c.Room && !room.CurrentRooms.Contains(c.Room)) { door = true; break; }
                if (door) edge.Add(lp);
            }
            // Example: a room with three doorway points uses just those three; a room with none
            // falls back to every point of it at least 3 m from the player.
            var pool = edge.Count > 0 ? edge : anyLp;
            if (pool.Count == 0)
                return false;
            // prefer a doorway no player can see, so he does not step out in front of someone
            var hidden = pool.FindAll(lp => !InSomeonesView(lp.transform.position + Vector3.up * 1.5f));
            if (hidden.Count > 0) pool = hidden;
            var pick = pool[Random.Range(0, pool.Count)];
            if (!NavMesh.SamplePosition(pick.transform.position, out var h, 2f, NavMesh.AllAreas))
                return false;
            // He arrives facing the noise and hunts the player, with huntPunish cleared so the
            // strike is an ordinary one. The door cooldown starts from here.
            TeleportTo(h.position, noise);
            Rpc("DoorRPC", RpcTarget.All);
            Rpc("SfxAtRPC", RpcTarget.All, (int)Bank.Door, LgSounds.Next(Bank.Door), h.position + Vector3.up * 1.8f);
            doorCooldown = LgPlugin.DoorCooldown.Value;
            SetTarget(player);
            lastKnown = noise;
            unseenTime = 0f;
            huntPunish = false;
            if (currentState != State.Hunt) UpdateState(State.Hunt);
            LgPlugin.Debug($"[Dalvitro] heard {player.playerName}, in a doorway of their room");
            return true;
        }

        // whether some player looks towards this point and has a clear line to it
        bool InSomeonesView(Vector3 pos)
        {
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!Valid(p)) continue;
                var vt = p.PlayerVisionTarget.VisionTransform;
                var to = pos - vt.position;
                // Points beyond the gaze distance from a player's eyes are skipped. A dot of 0.45
                // keeps points within about 63 degrees of the view direction.
                if (to.magnitude > LgPlugin.MaxGazeDistance.Value) continue;
                if (Vector3.Dot(vt.forward, to.normalized) < 0.45f) continue; // roughly in front, not behind
                if (LineClear(vt.position, pos)) return true;
            }
            return false;
        }

        void StateDespawn()
        {
            // On entry the agent is stopped at the body. After 0.4 s the parent is asked to
            // despawn, once. As soon as the engine's state is no longer Despawn, he returns to
            // Idle.
            if (stateImpulse) { stateImpulse = false; actionDone = false; enemy.NavMeshAgent.ResetPath(); enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position); stateTimer = 0.4f; }
            if (enemy.CurrentState != EnemyState.Despawn) { UpdateState(State.Idle); return; }
            stateTimer -= Time.deltaTime;
            if (!actionDone && stateTimer <= 0f)
            {
                actionDone = true;
                enemy.EnemyParent.Despawn();
            }
        }

        // a new arrival: he stops, then goes about his business
        void StateSpawn()
        {
            // Frozen time counts toward this pause too; only the timer decides when it ends.
            if (stateImpulse) { stateImpulse = false; stateTimer = SpawnTime; }
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
                UpdateState(State.Idle);
        }

        void StateIdle()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
                // Waits 1.2 to 3 s, not counting frozen time, and then roams. A valid target
                // within 30 m once the cooldown is over sends him hunting first.
                stateTimer = Random.Range(1.2f, 3.0f);
            }
            // Nothing happens while the engine's spawn idle pause holds.
            if (SemiFunc.EnemySpawnIdlePause())
                return;
            if (TryHunt())
                return;
            if (!frozen)
                stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
                UpdateState(State.Roam);
            // Checked after the roam switch, so a forced leave in the same frame wins.
            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        void StateRoam()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position);
                // While roaming he does not walk. He stands and listens for a random time between
                // ListenMin and ListenMax, whichever order they are set in, then relocates, and
                // stateImpulse restarts the timer.
                stateTimer = Random.Range(Mathf.Min(LgPlugin.ListenMin.Value, LgPlugin.ListenMax.Value),
                                          Mathf.Max(LgPlugin.ListenMin.Value, LgPlugin.ListenMax.Value));
            }
            if (TryHunt())
                return;
            if (!frozen)
                stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
            {
                Relocate();
                stateImpulse = true;
            }
            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        // walks to a noise or a sighting, gives up after a while
        void StateInvestigate()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                // Example: the 9 s budget drains at 0.25 per second, so a walk that never stalls
                // lasts up to 36 s. While he is stuck for more than 2 s, it drains at 1.25 per
                // second instead.
                stateTimer = 9f;
                enemy.Rigidbody.notMovingTimer = 0f;
            }
            if (TryHunt())
                return;
            // He walks at 1.25 times roam speed.
            Walk(agentDestination, LgPlugin.RoamSpeed.Value * 1.25f, 20f);
            SemiFunc.EnemyCartJump(enemy);
            if (!frozen)
            {
                if (enemy.Rigidbody.notMovingTimer > 2f) stateTimer -= Time.deltaTime;
                stateTimer -= Time.deltaTime * 0.25f;
            }
            // Arriving within 1.5 m, or running out of budget, returns him to Idle, but never in
            // the middle of a jump.
            if (stateTimer <= 0f || Vector3.Distance(enemy.Rigidbody.transform.position, agentDestination) < 1.5f)
            {
                if (!enemy.HasJump || !enemy.Jump.jumping)
                {
                    SemiFunc.EnemyCartJumpReset(enemy);
                    UpdateState(State.Idle);
                }
            }
            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        void StateHunt()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                sightTimer = 0f;
                unseenTime = 0f;
                // The last known position is refreshed on entry only if he can actually see the
                // target.
                if (Valid(target) && Sees(target)) lastKnown = target.transform.position;
                enemy.Rigidbody.notMovingTimer = 0f;
            }
            // A target that became invalid ends the hunt in Roam.
            if (!Valid(target)) { SetTarget(null); huntPunish = false; UpdateState(State.Roam); return; }
            sightTimer -= Time.deltaTime;
            // Line of sight is re-tested every 0.15 s, and seesTarget holds its value between
            // tests.
            if (sightTimer <= 0f) { sightTimer = 0.15f; seesTarget = Sees(target); }
            if (seesTarget) { lastKnown = target.transform.position; unseenTime = 0f; lostSightAt = -1f; }
            else
            {
                // lostSightAt keeps the first moment of loss. unseenTime grows only while he is
                // free to move, so time spent frozen does not push him into Search.
                if (lostSightAt < 0f) lostSightAt = Time.time;
                if (!frozen) unseenTime += Time.deltaTime;
            }
            // lost for long enough: search where they were last seen
            if (unseenTime > LgPlugin.LoseSightTime.Value)
            {
                agentDestination = lastKnown;
                UpdateState(State.Search);
                return;
            }
            var dist = FlatDistance(target);
            // A frozen hunt never starts a coil. A successful check coils at once, carrying
            // huntPunish into the strike.
            if (!frozen && CanStrikeNow(target, out var r))
            {
                blockedTimer = 0f;
                StartCoil(target, r, huntPunish);
                return;
            }
            // in range but no clear route: after a while, step to another side of them
            if (!frozen && dist <= LgPlugin.StrikeRange.Value + 0.5f && strikeCooldown <= 0f && coilBlock <= 0f)
            {
                // Example: after more than 2.5 s within StrikeRange + 0.5 m with cooldowns clear
                // but no route, he picks a navmesh point 1.4 to 2.2 m from the target in a random
                // direction. He then walks there for 2 s at 70% of hunt speed.
                blockedTimer += Time.deltaTime;
                if (blockedTimer > 2.5f && Time.time > repositionUntil)
                {
                    blockedTimer = 0f;
                    var ang = Random.Range(0f, 360f);
                    if (NavMesh.SamplePosition(target.transform.position + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * Random.Range(1.4f, 2.2f), out var h, 1.5f, NavMesh.AllAreas))
                    {
                        repositionGoal = h.position;
                        repositionUntil = Time.time + 2.0f;
                    }
                }
            }
            else blockedTimer = 0f;
            if (Time.time < repositionUntil)
            {
                Walk(repositionGoal, LgPlugin.HuntSpeed.Value * 0.7f, 30.0f);
                return;
            }
            // Out of sight, he heads for the last known spot at search speed.
            if (!seesTarget)
            {
                Walk(lastKnown, LgPlugin.SearchSpeed.Value, 20f);
                SemiFunc.EnemyCartJump(enemy);
                return;
            }
            var dest = target.transform.position;
            // aim a little behind them, where they are not looking
            if (dist > 2.2f && enemy.Rigidbody.notMovingTimer < 1.5f)
            {
                // This applies only beyond 2.2 m and while he has not stalled for 1.5 s. The spot
                // 1.3 m behind their flat look is used if the navmesh has a point within 1.2 m of
                // it.
                var look = LookFlat(target);
                if (NavMesh.SamplePosition(dest - look * 1.3f, out var h, 1.2f, NavMesh.AllAreas))
                    dest = h.position;
            }
            Walk(dest, LgPlugin.HuntSpeed.Value, 30f);
            SemiFunc.EnemyCartJump(enemy);
            if (SemiFunc.EnemyForceLeave(enemy))
                UpdateState(State.Leave);
        }

        void StateCoil()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                // He stops, then keeps turning toward the victim for the whole coil.
                enemy.NavMeshAgent.ResetPath();
                enemy.NavMeshAgent.Stop(0.75f);
            }
            FaceTowards(victim, 10f);
            // The coil aborts if the victim is gone, or if he is frozen on an ordinary strike.
            // Punishment coils ignore the freeze.
            if (!Valid(victim) || (frozen && !punishStrike))
            {
                // coilBlock holds off CanStrikeNow: 1.5 s after a gaze abort, 0.6 s after a
                // blocked route.
                coilBlock = 1.5f;
                EndStrike();
                UpdateState(State.Hunt);
                return;
            }
            // A successful pick writes a fresh route into the field and a failed one leaves it, so a
            // punishing coil strikes along the old route even when no route is clear.
            if (stateClock >= CoilTime)
            {
                // victim may have crouched or shifted into cover since the pick
                bool clear = RouteClear(victim, route);
                if (!clear && PickRoute(victim, out var picked)) { route = picked; clear = true; }
                if (!clear && !punishStrike)
                {
                    coilBlock = 0.6f;
                    EndStrike();
                    UpdateState(State.Hunt);
                    return;
                }
                // StrikeRPC is sent again because the route may have changed since StartCoil.
                Rpc("StrikeRPC", RpcTarget.All, victim.photonView.ViewID, (int)route, shriekIndex, punishStrike);
                UpdateState(State.Lunge);
            }
        }

        void StateLunge()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                // A rate of 1/0.42 per second takes the neck from 0 to 1 in 0.42 s on every
                // client.
                SetNeck(0f, true, 1f / LungeTime);
            }
            // The strike retracts early if the victim becomes invalid or moves more than 7 m away
            // in flat distance.
            if (!Valid(victim) || FlatDistance(victim) > MaxStrikeReach)
            {
                UpdateState(State.Retract);
                return;
            }
            if (neckProgress >= 1f)
                UpdateState(State.Face);
        }

        void StateFace()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                actionDone = false;
                // The neck is held fully out and stops advancing.
                SetNeck(1f, false, 0f);
            }
            if (!actionDone && stateClock >= BiteAt)
            {
                actionDone = true;
                // The bite lands once, at 0.72 s, and only if the victim is still within 7 m. It
                // does PunishDamage on a punishment and BiteDamage otherwise.
                if (Valid(victim) && FlatDistance(victim) <= MaxStrikeReach)
                {
                    Hurt(victim, punishStrike ? LgPlugin.PunishDamage.Value : LgPlugin.BiteDamage.Value);
                    LgPlugin.Debug($"[Dalvitro] bit {victim.playerName}{(punishStrike ? " (light)" : "")}");
                }
            }
            if (stateClock >= FaceTime)
                UpdateState(State.Retract);
        }

        void StateRetract()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                // Retraction starts wherever the neck is. At 1/0.5 per second a full neck takes
                // 0.5 s and a half-extended one 0.25 s.
                SetNeck(neckProgress, true, -1f / RetractTime);
            }
            if (neckProgress <= 0f)
            {
                // The new cooldown is drawn between the configured bounds, whichever order they
                // are in.
                strikeCooldown = Random.Range(Mathf.Min(LgPlugin.StrikeCooldownMin.Value, LgPlugin.StrikeCooldownMax.Value),
                                              Mathf.Max(LgPlugin.StrikeCooldownMin.Value, LgPlugin.StrikeCooldownMax.Value));
                // EndStrike clears punishStrike, and the StrikeRPC it sends clears victim, so both
                // are copied first. Then a stun leads to Idle, a punishment to vanishing, and an
                // ordinary bite to Lurk at the struck player's position.
                var wasPunish = punishStrike;
                var struck = victim;
                EndStrike();
                stare.Clear();
                if (enemy.IsStunned())
                {
                    UpdateState(State.Idle);
                    return;
                }
                if (wasPunish)
                {
                    // after a punishing strike he vanishes
                    TeleportAway();
                    return;
                }
                if (struck) lastKnown = struck.transform.position;
                UpdateState(State.Lurk);
            }
        }

        // between strikes: backs off to a spot that overlooks where they were, and faces them
        void StateLurk()
        {
            // The lurk point is chosen once, on entry.
            if (stateImpulse) { stateImpulse = false; agentDestination = LurkPoint(); enemy.Rigidbody.notMovingTimer = 0f; }
            // He walks while more than 1.2 m off and not stalled for 2 s. Otherwise he faces the
            // target, or the nearest player within 20 m.
            if (Vector3.Distance(enemy.Rigidbody.transform.position, agentDestination) > 1.2f && enemy.Rigidbody.notMovingTimer < 2f)
                Walk(agentDestination, LgPlugin.RoamSpeed.Value, 20f);
            else if (!frozen)
                FaceTowards(Valid(target) ? target : SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(20f, transform.position), 2f);
            // He waits out the strike cooldown, then hunts the target or the nearest player within
            // 30 m, and roams if there is none.
            if (strikeCooldown > 0f)
                return;
            var nt = Valid(target) ? target : SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(30f, transform.position);
            if (Valid(nt))
            {
                SetTarget(nt);
                lastKnown = nt.transform.position;
                unseenTime = 0f;
                huntPunish = false;
                UpdateState(State.Hunt);
            }
            else
                UpdateState(State.Roam);
        }

        Vector3 LurkPoint()
        {
            var pos = enemy.Rigidbody.transform.position;
            var anchor = lastKnown; // starting where they were, not where we are
            // Ten random tries, 4 to 7 m around the last known position. A try must land on the
            // navmesh, within 1.5 m of that height, with a clear line from 1.6 m up to a point 1 m
            // above it. If all fail, he stays where he is.
            for (int i = 0; i < 10; i++)
            {
                var cand = anchor + Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * Random.Range(4f, 7f);
                if (!NavMesh.SamplePosition(cand, out var hit, 1.5f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - anchor.y) > 1.5f) continue;
                if (!LineClear(hit.position + Vector3.up * 1.6f, anchor + Vector3.up)) continue;
                return hit.position;
            }
            return pos;
        }

        void StateSearch()
        {
            // On entry the search budget is set from SearchTime, travel is reset, and the sense
            // check runs on the first frame.
            if (stateImpulse) { stateImpulse = false; stateTimer = LgPlugin.SearchTime.Value; searchTravel = 0f; senseTimer = 0f; huntPunish = false; enemy.Rigidbody.notMovingTimer = 0f; }
            senseTimer -= Time.deltaTime;
            // Every 0.15 s the nearest player he Sees becomes the target. If that player is within
            // NoseRange, huntPunish is set and the next strike from the hunt is a punishment.
            if (senseTimer <= 0f)
            {
                senseTimer = 0.15f;
                PlayerAvatar found = null;
                bool underNose = false;
                float best = 999f;
                foreach (var p in SemiFunc.PlayerGetList())
                {
                    if (!Valid(p) || !Sees(p)) continue;
                    var d = FlatDistance(p);
                    if (d >= best) continue;
                    best = d;
                    found = p;
                    underNose = d <= NoseRange;
                }
                if (found)
                {
                    SetTarget(found);
                    lastKnown = found.transform.position;
                    unseenTime = 0f;
                    huntPunish = underNose;
                    LgPlugin.Debug($"[Dalvitro] found {found.playerName}{(underNose ? " under his nose" : "")}");
                    UpdateState(State.Hunt);
                    return;
                }
            }
            // Example: he keeps walking while more than 1.6 m away in flat distance, for at most
            // 12 s of unfrozen travel. He gives up early if stalled for over 2 s after more than 2
            // s of travel.
            var fromSpot = enemy.Rigidbody.transform.position - agentDestination;
            fromSpot.y = 0f;
            if (fromSpot.magnitude >= 1.6f && searchTravel <= 12f && !(searchTravel > 2f && enemy.Rigidbody.notMovingTimer > 2f))
            {
                Walk(agentDestination, LgPlugin.SearchSpeed.Value, 20f);
                SemiFunc.EnemyCartJump(enemy);
                if (!frozen) searchTravel += Time.deltaTime;
                return;
            }
            // nothing: he stops and turns slowly on the spot, then slips away
            if (frozen) return;
            // He turns 140 degrees a second. The search budget drains only while he turns, and
            // when it runs out he vanishes.
            transform.rotation = Quaternion.AngleAxis(140f * Time.deltaTime, Vector3.up) * transform.rotation;
            stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f)
                TeleportAway();
        }

        // a clear line to the head or the chest; very close by, a short walkable path counts too
        bool Sees(PlayerAvatar p)
        {
            if (!Valid(p))
                return false;
            var pos = enemy.Rigidbody.transform.position;
            float d = FlatDistance(p);
            float levelDiff = Mathf.Abs(p.transform.position.y - (pos.y - LgFactory.PivotHeight)); // body centre, not the floor
            var eye = visuals ? visuals.EyePosition : pos + Vector3.up * 1.4f;
            var cam = p.PlayerVisionTarget.VisionTransform.position;
            var chest = p.transform.position + Vector3.up * 0.3f;
            // Close range means within 2.5 m flat and within 2.5 m of height. There, a line to the
            // eyes or chest counts, and so does a complete navmesh path no longer than 5 m.
            // Example: a player around a doorframe 2 m away with a 4 m path is seen.
            if (d <= 2.5f && levelDiff < 2.5f)
            {
                if (LineClear(eye, cam) || LineClear(eye, chest))
                    return true;
                // around a corner there is often no visual line at all, but a short walk
                var path = new NavMeshPath();
                if (NavMesh.SamplePosition(pos, out var sa, 2f, NavMesh.AllAreas)
                    && NavMesh.SamplePosition(p.transform.position, out var sb, 2f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(sa.position, sb.position, NavMesh.AllAreas, path)
                    && path.status == NavMeshPathStatus.PathComplete)
                {
                    float len = 0f;
                    for (int i = 1; i < path.corners.Length; i++)
                        len += Vector3.Distance(path.corners[i - 1], path.corners[i]);
                    if (len <= 5f) return true;
                }
                return false;
            }
            // Further out he needs 30 m or less in flat distance, at most 6 m of height
            // difference, and a clear line.
            if (d > SightRange || levelDiff > 6f) return false;
            return LineClear(eye, cam) || LineClear(eye, chest);
        }

        void StateLeave()
        {
            if (stateImpulse)
            {
                stateImpulse = false;
                // First a level point with bounds 30 and 60, else the one SemiFunc reports
                // furthest from players. With neither, the parent's spawned timer is zeroed and
                // the old destination stays.
                var lp = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 60f, false) ?? SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                if (lp) agentDestination = lp.transform.position;
                else enemy.EnemyParent.SpawnedTimerSet(0f);
                // The 12 s budget drains only while he is stalled for more than 2 s. Arriving
                // within 1 m, or running out of budget, ends in Idle.
                stateTimer = 12f;
                SemiFunc.EnemyLeaveStart(enemy);
            }
            Walk(agentDestination, LgPlugin.RoamSpeed.Value * 1.3f, 20f);
            SemiFunc.EnemyCartJump(enemy);
            if (!frozen && enemy.Rigidbody.notMovingTimer > 2f) stateTimer -= Time.deltaTime;
            if (stateTimer <= 0f || Vector3.Distance(transform.position, agentDestination) < 1f)
                UpdateState(State.Idle);
        }

        void Walk(Vector3 dest, float speed, float accel = 20f)
        {
            if (frozen)
                return;
            // This sets the agent's destination and speed, and lets the rigidbody follow at up to
            // 3 m/s above that speed.
            enemy.NavMeshAgent.SetDestination(dest);
            enemy.NavMeshAgent.OverrideAgent(speed, accel, 0.2f);
            enemy.Rigidbody.OverrideFollowPosition(0.2f, speed + 3f, -1f);
        }

        void HoldStill()
        {
            // The agent is stopped. Unless the body is kinematic or held, horizontal and upward
            // velocity and all spin are removed, but a fall continues.
            if (enemy.NavMeshAgent) enemy.NavMeshAgent.Stop(0.2f);
            var er = enemy.Rigidbody;
            var rb = er ? er.rb : null;
            if (!rb || rb.isKinematic || er.grabbed)
                return;
            var v = rb.linearVelocity;
            rb.linearVelocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f);
            rb.angularVelocity = Vector3.zero;
        }

        Vector3 PickPoint(float min, float max)
        {
            // Takes a level point between min and max, or at any distance as a fallback, and moves
            // it by up to 3 m at random. It is then snapped to the navmesh within 5 m and kept
            // only if Default-layer ground lies within 5 m below; otherwise his own position is
            // returned.
            var lp = SemiFunc.LevelPointGet(transform.position, min, max) ?? SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            var origin = transform.position;
            if (lp && NavMesh.SamplePosition(lp.transform.position + Random.insideUnitSphere * 3f, out var hit, 5f, NavMesh.AllAreas))
            {
                if (Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default")))
                    return hit.position;
            }
            return origin;
        }

        // a body tipped over for a while is turned upright again and lifted off the floor
        void SelfRight()
        {
            var er = enemy.Rigidbody;
            var rb = er ? er.rb : null;
            if (!rb || rb.isKinematic)
                return;
            // The timer resets whenever he is within 30 degrees of upright, held, stunned or
            // despawned.
            if (Vector3.Angle(rb.transform.up, Vector3.up) < 30f || er.grabbed || enemy.IsStunned() || currentState == State.Despawn)
            {
                tippedTimer = 0f;
                return;
            }
            // a glancing knock or an uneven floor tilts the body for a moment on its own
            tippedTimer += Time.fixedDeltaTime;
            // Correction starts only after 0.6 s of continuous tilt.
            if (tippedTimer < 0.6f) return;
            // The flat heading comes from the root, then from the body, then from world forward
            // when both point almost straight up or down.
            var fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(rb.transform.forward, Vector3.up);
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            var target = Quaternion.LookRotation(fwd.normalized, Vector3.up);
            rb.angularVelocity *= 0.5f;
            // Spin is halved each step while the body turns upright at up to 240 degrees a second.
            rb.MoveRotation(Quaternion.RotateTowards(rb.rotation, target, 240f * Time.fixedDeltaTime));
            if (Physics.Raycast(rb.position + Vector3.up * 0.3f, Vector3.down, out var hit, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                // Example: a body 0.5 m below its resting height above the floor gives a lift of
                // 0.5 and an upward speed of at least 3 m/s. Speed from the lift is capped at 4
                // m/s, and horizontal speed is damped by 20% each step.
                float lift = hit.point.y + LgFactory.PivotHeight - rb.position.y;
                var v = rb.linearVelocity;
                rb.linearVelocity = new Vector3(v.x * 0.8f, lift > 0f ? Mathf.Max(v.y, Mathf.Min(lift * 6f, 4f)) : v.y, v.z * 0.8f);
            }
        }

        // turns to the way he is heading, gently, so he never slides sideways or backwards
        void FaceVelocity()
        {
            var vel = enemy.NavMeshAgent.AgentVelocity;
            vel.y = 0f;
            // Below 0.05 m/s the current facing is kept.
            if (vel.magnitude > 0.05f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(vel.normalized), 8f * Time.deltaTime);
        }

        void FaceTowards(PlayerAvatar p, float speed)
        {
            // The turn is flat and skipped within 0.1 m, where no direction is reliable.
            if (!p) return;
            var d = p.transform.position - enemy.Rigidbody.transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(d.normalized), speed * Time.deltaTime);
        }

        bool TryHunt()
        {
            // A valid target within 30 m flat, once the strike cooldown is over, starts a hunt;
            // UpdateState ignores the switch when he is already hunting.
            if (!Valid(target) || strikeCooldown > 0f)
                return false;
            if (FlatDistance(target) > 30f)
                return false;
            UpdateState(State.Hunt);
            return true;
        }

        bool CanStrikeNow(PlayerAvatar p, out Route r)
        {
            r = Route.RightShoulder;
            // All cooldowns must be clear, and the player must be valid and not watching him. The
            // player must also be within StrikeRange flat and 2.6 m vertically, with no other
            // instance striking them, and a route must be clear.
            if (strikeCooldown > 0f || coilBlock > 0f || routeRetry > 0f || !Valid(p) || Watching(p))
                return false;
            if (FlatDistance(p) > LgPlugin.StrikeRange.Value)
                return false;
            // a floor above or below is out of reach
            if (Mathf.Abs(p.transform.position.y - (enemy.Rigidbody.transform.position.y - LgFactory.PivotHeight)) > StrikeHeight)
                return false;
            foreach (var o in All)
                if (o && o != this && o.Striking && o.victim == p)
                    return false;
            if (PickRoute(p, out r))
                return true;
            // A failed route pick waits 0.3 s before the next attempt.
            routeRetry = 0.3f;
            return false;
        }

        void StartCoil(PlayerAvatar p, Route r, bool punish)
        {
            // Punishments draw a scream and ordinary strikes a shriek. Clients learn of the strike
            // before the switch to Coil.
            punishStrike = punish;
            huntPunish = false;
            SetTarget(p);
            victim = p;
            route = r;
            shriekIndex = LgSounds.Next(punish ? Bank.Scream : Bank.Shriek);
            Rpc("StrikeRPC", RpcTarget.All, p.photonView.ViewID, (int)r, shriekIndex, punish);
            UpdateState(State.Coil);
            LgPlugin.Debug($"[Dalvitro] coiling at {p.playerName} via {r}{(punish ? " (provoked)" : "")}");
        }

        void EndStrike()
        {
            // Clients' victim is cleared only when there was one. The neck is pulled back to 0 at
            // once if it was out or still moving.
            if (victim)
                Rpc("StrikeRPC", RpcTarget.All, -1, 0, -1, false);
            if (neckProgress > 0f || neckAdvancing)
                SetNeck(0f, false, 0f);
            punishStrike = false;
        }

        // crouching, crawling, or something right above the head
        static bool UnderCover(PlayerAvatar p)
        {
            var vt = p.PlayerVisionTarget.VisionTransform;
            // The ceiling test casts 1.1 m up from the eyes against vision-obstructing layers.
            return p.isCrouching || p.isCrawling ||
                Physics.Raycast(vt.position, Vector3.up, 1.1f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
        }

        bool PickRoute(PlayerAvatar p, out Route r)
        {
            r = Route.RightShoulder;
            if (!visuals)
                return false;
            bool hidden = UnderCover(p);
            // Random.Range with ints excludes the upper bound, so start is 0, 1 or 2. Example:
            // with start 1, an exposed player gets LeftShoulder, Over, RightShoulder, then Low.
            // With start 2, a covered player gets Low, Over, RightShoulder, LeftShoulder. The
            // first clear route wins, and without visuals nothing is picked.
            int start = Random.Range(0, 3);
            for (int i = 0; i < 4; i++)
            {
                var cand = hidden ? (i == 0 ? Route.Low : Routes[(start + i - 1) % 3])
                                  : (i < 3 ? Routes[(start + i) % 3] : Route.Low);
                if (!RouteClear(p, cand))
                    continue;
                r = cand;
                return true;
            }
            return false;
        }

        // walks the neck's bezier and requires a thin sphere to pass along it
        bool RouteClear(PlayerAvatar p, Route r)
        {
            if (!Valid(p) || !visuals)
                return false;
            var p0 = visuals.NeckBase;
            var face = FacePoint(p);
            RouteControls(r, p0, face, LookFlat(p), visuals.BodyForward, out var p1, out var p2);
            // Sampling starts at t = 0.12, leaving the first stretch by the neck base unchecked.
            // Nine segments up to t = 1 are then swept with a 0.08 m sphere.
            var prev = LgNeck.Bezier(p0, p1, p2, face, 0.12f);
            for (int i = 2; i <= 10; i++)
            {
                var cur = LgNeck.Bezier(p0, p1, p2, face, i / 10f);
                if (!SphereClear(prev, cur, 0.08f, p))
                    return false;
                prev = cur;
            }
            return true;
        }

        bool SphereClear(Vector3 from, Vector3 to, float radius, PlayerAvatar victimP)
        {
            var d = to - from;
            float len = d.magnitude;
            // A zero-length segment counts as clear. Any hit that is not an ignored blocker blocks
            // the route.
            if (len < 0.0001f)
                return true;
            // Hits holds 24 entries, so at most 24 hits are examined per cast.
            int n = Physics.SphereCastNonAlloc(from, radius, d / len, Hits, len,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var t = Hits[i].transform;
                if (!t || IgnoredBlocker(t))
                    continue;
                return false;
            }
            return true;
        }

        // own colliders and characters are filtered out in code, not by layer
        internal bool IgnoredBlocker(Transform t)
        {
            // Anything under his own parent, any player or tumbling player, and any valuable or
            // item is ignored.
            if (enemy && enemy.EnemyParent && t.IsChildOf(enemy.EnemyParent.transform))
                return true;
            if (t.CompareTag("Player") || t.GetComponentInParent<PlayerAvatar>() || t.GetComponentInParent<PlayerTumble>())
                return true;
            // valuables and items do not block
            if (t.GetComponentInParent<ValuableObject>() || t.GetComponentInParent<ItemAttributes>())
                return true;
            return false;
        }

        // a point just in front of the player's eyes
        internal static Vector3 FacePoint(PlayerAvatar p)
        {
            // For the local player the live camera is used, and for others their vision transform.
            // Either way the point is 0.38 m ahead of the eyes and 0.04 m below them.
            if (p.isLocal && CameraUtils.Instance && CameraUtils.Instance.MainCamera)
            {
                var cam = CameraUtils.Instance.MainCamera.transform;
                return cam.position + cam.forward * 0.38f - cam.up * 0.04f;
            }
            var vt = p.PlayerVisionTarget.VisionTransform;
            return vt.position + vt.forward * 0.38f - vt.up * 0.04f;
        }

        // flat look direction only: looking up or down must not change which attack is picked
        internal static Vector3 LookFlat(PlayerAvatar p)
        {
            var f = p.isLocal && CameraUtils.Instance && CameraUtils.Instance.MainCamera
                ? CameraUtils.Instance.MainCamera.transform.forward
                : p.PlayerVisionTarget.VisionTransform.forward;
            f.y = 0f;
            // If they look almost straight up or down, the body's forward is used instead.
            return f.sqrMagnitude > 0.0001f ? f.normalized : p.transform.forward;
        }

        // control points of the neck's curve for each route
        // over: up, then across above the head
        // low: kept at face height or below
        internal static void RouteControls(Route r, Vector3 p0, Vector3 face, Vector3 victimLook, Vector3 bodyForward,
            out Vector3 p1, out Vector3 p2)
        {
            var d = face - p0;
            // side points to the victim's right, so RightShoulder adds it and LeftShoulder
            // subtracts it. Example: at 3 m the shoulder routes swing out 0.25 + 0.36 = 0.61 m,
            // and Over rises 0.45 + 0.45 = 0.9 m, before each adds its share of d toward the face.
            var side = Vector3.Cross(Vector3.up, victimLook).normalized;
            float len = Mathf.Clamp(d.magnitude, 0.6f, 6f); // the coil grows with the distance
            switch (r)
            {
                case Route.LeftShoulder:
                    p1 = p0 + bodyForward * 0.25f + Vector3.up * 0.3f + d * 0.35f - side * (0.25f + 0.12f * len);
                    p2 = face + victimLook * 0.6f - side * 0.5f + Vector3.up * 0.12f;
                    break;
                case Route.Over:
                    p1 = p0 + Vector3.up * (0.45f + 0.15f * len) + d * 0.3f;
                    p2 = face + victimLook * 0.55f + Vector3.up * 0.55f;
                    break;
                case Route.Low:
                    p1 = p0 + bodyForward * 0.35f + d * 0.25f;
                    // Low caps the first control point at 0.12 m above face height and sets the
                    // second to 0.02 m above it, so the curve stays low.
                    p1.y = Mathf.Min(p1.y, face.y + 0.12f);
                    p2 = face + victimLook * 0.6f;
                    p2.y = face.y + 0.02f;
                    break;
                default: // RightShoulder
                    p1 = p0 + bodyForward * 0.25f + Vector3.up * 0.3f + d * 0.35f + side * (0.25f + 0.12f * len);
                    p2 = face + victimLook * 0.6f + side * 0.5f + Vector3.up * 0.12f;
                    break;
            }
        }

        // noticing players close by: within two metres regardless of cover,
        // further out, up to five, only with a clear line
        void CloseSense()
        {
            // This shares senseTimer with StateSearch and runs every 0.25 s from the calm states.
            senseTimer -= Time.deltaTime;
            if (senseTimer > 0f)
                return;
            senseTimer = 0.25f;
            PlayerAvatar best = null;
            float bd = 5f;
            var pos = enemy.Rigidbody.transform.position;
            var eye = visuals ? visuals.EyePosition : pos + Vector3.up * 1.4f;
            // Beyond 2 m he needs a line from his eyes to theirs, or from a point 0.26 m below his
            // pivot to their eyes or chest. Nearer than that, cover is ignored. Only the closest
            // qualifying player is kept.
            var pelvisOff = pos + Vector3.up * -0.26f;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!Valid(p))
                    continue;
                float d = FlatDistance(p);
                if (d > bd || Mathf.Abs(p.transform.position.y - (pos.y - LgFactory.PivotHeight)) > 3f)
                    continue;
                var camPt = p.PlayerVisionTarget.VisionTransform.position;
                var chest = p.transform.position + Vector3.up * 0.3f;
                if (d > 2f && !LineClear(eye, camPt) && !LineClear(pelvisOff, camPt) && !LineClear(pelvisOff, chest))
                    continue; // further off, and hidden behind a corner
                best = p;
                bd = d;
            }
            if (!best)
                return;
            if (best != target)
                SetTarget(best);
            lastKnown = best.transform.position;
            // With the cooldown over he hunts. Otherwise he investigates their position, re-aiming
            // only once they are more than 2 m from the current destination.
            if (strikeCooldown <= 0f)
            {
                // ready: hunt straight away
                UpdateState(State.Hunt);
                return;
            }
            if (currentState != State.Investigate || Vector3.Distance(agentDestination, best.transform.position) > 2f)
            {
                agentDestination = best.transform.position;
                if (currentState != State.Investigate)
                    UpdateState(State.Investigate);
            }
        }

        // any collider between the two points that is not ignored counts as cover
        internal bool LineClear(Vector3 from, Vector3 to)
        {
            var d = to - from;
            float len = d.magnitude;
            if (len < 0.0001f)
                return true;
            // Trigger colliders are skipped by the query itself; other hits go through
            // IgnoredBlocker.
            int n = Physics.RaycastNonAlloc(from, d / len, Hits, len,
                SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var t = Hits[i].transform;
                if (!t || IgnoredBlocker(t))
                    continue;
                return false;
            }
            return true;
        }

        // an occasional whisper, every 28 to 55 seconds, when a player is near
        void Whisper(float dt)
        {
            if (!LgPlugin.Whispers.Value || frozen || Striking || currentState == State.Despawn || currentState == State.Spawn)
                return;
            whisperTimer -= dt;
            if (whisperTimer > 0f)
                return;
            // The timer restarts even when nobody is within 14 m, so a missed whisper waits a full
            // new interval.
            whisperTimer = Random.Range(28f, 55f);
            if (!SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(14f, transform.position))
                return;
            // Sent to every client, each of which plays it through its own visuals.
            Rpc("SfxRPC", RpcTarget.All, (int)Bank.Whisper, LgSounds.Next(Bank.Whisper));
        }

        public void OnSpawn()
        {
            // Runs on every client. Carried health is restored, capped at the maximum, and then
            // zeroed so it is used once.
            if (vanishedHealth > 0 && enemy.Health)
            {
                enemy.Health.healthCurrent = Mathf.Min(vanishedHealth, enemy.Health.health);
                vanishedHealth = 0;
            }
            if (IsHost)
            {
                stare.Clear();
                punishFor = null;
                huntPunish = false;
                unseenTime = 0f;
                lostSightAt = -1f;
            }
            // Only the host moves him into Spawn, and only when SemiFunc.EnemySpawn returns true.
            if (IsHost && SemiFunc.EnemySpawn(enemy))
                UpdateState(State.Spawn);
            if (visuals)
                visuals.OnSpawned();
        }

        public void OnDespawn()
        {
            // The host drops strike, target, gaze and stare data so nothing carries into the next
            // appearance.
            if (!IsHost)
                return;
            EndStrike();
            SetTarget(null);
            watchers.Clear();
            stare.Clear();
            punishFor = null;
            huntPunish = false;
        }

        // host only: a player spotted while he is calm draws him in
        public void OnVisionTriggered()
        {
            if (!IsHost || enemy.IsStunned())
                return;
            var p = enemy.Vision.onVisionTriggeredPlayer;
            if (!Valid(p))
                return;
            // Ignored while hunting, searching, lurking or striking.
            if (currentState == State.Hunt || currentState == State.Search || currentState == State.Lurk || Striking)
                return;
            // He switches target only to a player nearer than his current one.
            if (!Valid(target) || FlatDistance(p) < FlatDistance(target))
                SetTarget(p);
            lastKnown = p.transform.position;
            // In a calm state, if he cannot hunt yet, he investigates the spot where they were
            // seen.
            if (Calm && !TryHunt())
            {
                agentDestination = p.transform.position;
                if (currentState != State.Investigate)
                    UpdateState(State.Investigate);
            }
        }

        public void OnInvestigate()
        {
            if (!IsHost)
                return;
            var pos = enemy.StateInvestigate.onInvestigateTriggeredPosition;
            // A noise first tries the door ambush, which also works in some non-calm states.
            // Otherwise only the calm states walk to the noise.
            if (TryDoor(pos))
                return;
            if (!Calm)
                return;
            agentDestination = pos;
            UpdateState(State.Investigate);
        }

        public void OnGrabbed()
        {
            if (!IsHost || enemy.IsStunned())
                return;
            // A grab passes always = true, so it provokes him even during a hunt or search.
            Provoked(enemy.Rigidbody.onGrabbedPlayerAvatar, true);
        }

        // a touch provokes him too, but not during a hunt or search
        public void OnTouched()
        {
            if (!IsHost || enemy.IsStunned())
                return;
            Provoked(enemy.Rigidbody.onTouchPlayerAvatar, false);
        }

        void Provoked(PlayerAvatar p, bool always)
        {
            // A provocation needs a valid player within 7 m, no strike or pending punishment, and
            // no touch within the last second.
            if (!Valid(p) || Striking || punishFor || !Present || enemy.IsStunned() || touchCooldown > 0f)
                return;
            if (!always && !frozen && (currentState == State.Hunt || currentState == State.Search))
                return;
            if (FlatDistance(p) > MaxStrikeReach)
                return;
            touchCooldown = 1f;
            LgPlugin.Debug($"[Dalvitro] {p.playerName} touched him");
            Punish(p);
        }

        public void OnHurt()
        {
            // The hurt animation plays on every client; the rest runs on the host only.
            if (visuals)
                visuals.PlayHurt();
            if (!IsHost)
                return;
            // shot mid-coil: cancel it
            if (currentState == State.Coil)
            {
                coilBlock = 1f;
                EndStrike();
                UpdateState(State.Hunt);
                return;
            }
            // wounded while calm: the nearest player becomes the target
            if (Calm)
            {
                var p = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(15f, transform.position);
                if (p)
                    SetTarget(p);
                // Calm hits also cap the remaining strike cooldown at 3 s. A longer cooldown is
                // shortened, and a shorter one is kept.
                strikeCooldown = Mathf.Min(strikeCooldown, 3f);
            }
        }

        public void OnDeath()
        {
            // Camera shake and death particles run on every client. The directional bits point
            // away from the hurt direction.
            GameDirector.instance.CameraShake.ShakeDistance(6f, 3f, 12f, transform.position, 0.5f);
            GameDirector.instance.CameraImpact.ShakeDistance(6f, 3f, 12f, transform.position, 0.12f);
            if (deathEffect && visuals)
            {
                deathEffect.position = visuals.transform.position + Vector3.up * 1.1f;
                deathEffect.rotation = visuals.transform.rotation;
            }
            if (particleSmoke) particleSmoke.Play();
            if (particleBits) particleBits.Play();
            if (particleDirectionalBits)
            {
                particleDirectionalBits.transform.rotation = Quaternion.LookRotation(-enemy.Health.hurtDirection.normalized);
                particleDirectionalBits.Play();
            }
            if (visuals)
                visuals.PlayDeath();
            // The host then ends any strike and despawns him.
            if (IsHost)
            {
                EndStrike();
                enemy.EnemyParent.Despawn();
            }
        }

        /// <summary>
        /// A player counts when the object exists and is neither disabled nor marked dead.
        /// </summary>
        static bool Valid(PlayerAvatar p) => p && !p.isDisabled && !p.deadSet;

        /// <summary>
        /// The horizontal distance from his body to the player, ignoring height.
        /// </summary>
        float FlatDistance(PlayerAvatar p)
        {
            var d = p.transform.position - enemy.Rigidbody.transform.position;
            d.y = 0f;
            return d.magnitude;
        }

        void Hurt(PlayerAvatar p, int damage)
        {
            // Zero or negative damage is skipped. Damage is credited to this enemy's index.
            if (damage > 0 && p && p.playerHealth)
                p.playerHealth.HurtOther(damage, Vector3.zero, false, EnemyIndex);
        }

        void Rpc(string method, RpcTarget to, params object[] args)
        {
            // Multiplayer sends through Photon. Singleplayer calls the named non-public handler by
            // reflection and skips calls meant only for others. Example: SetTarget in singleplayer
            // sets target itself and sends nothing.
            if (SemiFunc.IsMultiplayer())
                photonView.RPC(method, to, args);
            else if (to != RpcTarget.Others)
                GetType().GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    ?.Invoke(this, Append(args));
        }

        static object[] Append(object[] args)
        {
            // Example: the arguments (3, true) become (3, true, default info), matching the
            // handler's trailing PhotonMessageInfo parameter.
            var a = new object[args.Length + 1];
            args.CopyTo(a, 0);
            a[args.Length] = default(PhotonMessageInfo);
            return a;
        }

        void UpdateState(State s)
        {
            // Only the host changes state, and only to a different one. The field itself changes
            // in UpdateStateRPC.
            if (!IsHost || s == currentState)
                return;
            LgPlugin.Debug($"[Dalvitro] {currentState} -> {s}");
            Rpc("UpdateStateRPC", RpcTarget.All, (int)s);
        }

        void SetTarget(PlayerAvatar p)
        {
            // The host sets its own field directly and sends the view id, or -1 for none, to the
            // others.
            if (p == target)
                return;
            target = p;
            Rpc("TargetRPC", RpcTarget.Others, p ? p.photonView.ViewID : -1);
        }

        void SetFrozen(bool f)
        {
            // Sent to all. On freezing, the host also stops the agent at the body's position.
            Rpc("FrozenRPC", RpcTarget.All, f);
            if (f) { enemy.NavMeshAgent.ResetPath(); enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position); HoldStill(); }
        }

        void SetNeck(float progress, bool advancing, float rate)
        {
            Rpc("NeckRPC", RpcTarget.All, progress, advancing, rate);
        }

        static PlayerAvatar FindPlayer(int viewID)
        {
            // A negative id gives null, which is how StrikeRPC and TargetRPC clear their fields.
            if (viewID < 0)
                return null;
            foreach (var p in SemiFunc.PlayerGetList())
                if (p && p.photonView && p.photonView.ViewID == viewID)
                    return p;
            return null;
        }

        static PlayerAvatar FindPlayer(Player owner)
        {
            // Matches the player whose view belongs to the given Photon player; GazeReportRPC uses
            // it to identify the sender.
            if (owner == null)
                return null;
            foreach (var p in SemiFunc.PlayerGetList())
                if (p && p.photonView && p.photonView.Owner == owner)
                    return p;
            return null;
        }

        /// <summary>
        /// Resets the clock, the timer and the setup flag so the new state's setup runs on its next
        /// frame, then tells the visuals.
        /// </summary>
        [PunRPC]
        void UpdateStateRPC(int s, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            currentState = (State)s;
            stateImpulse = true;
            stateClock = 0f;
            stateTimer = 0f;
            if (visuals) visuals.OnStateChanged(currentState);
        }

        /// <summary>
        /// Resolves the target on clients from its view id.
        /// </summary>
        [PunRPC]
        void TargetRPC(int viewID, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            target = FindPlayer(viewID);
        }

        /// <summary>
        /// A repeated value is ignored, so the visuals are told only about real changes.
        /// </summary>
        [PunRPC]
        void FrozenRPC(bool f, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (f == frozen) return;
            frozen = f;
            if (visuals) visuals.OnFrozen(f);
        }

        /// <summary>
        /// Every client takes the victim, route, sound and punish flag from here. The host's own
        /// victim and route were already set by StartCoil.
        /// </summary>
        [PunRPC]
        void StrikeRPC(int victimID, int r, int shriek, bool punish, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            victim = FindPlayer(victimID);
            route = (Route)r;
            shriekIndex = shriek;
            provoked = punish;
        }

        /// <summary>
        /// Each client then advances the neck locally in Update from these values.
        /// </summary>
        [PunRPC]
        void NeckRPC(float progress, bool advancing, float rate, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            neckProgress = progress;
            neckAdvancing = advancing;
            neckRate = rate;
        }

        [PunRPC]
        void BlinkRPC(int viewID, PhotonMessageInfo info = default)
        {
            // Only the punished player's own client suppresses its gaze. This window ends 0.15 s
            // before the host's window for the same player.
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            var p = FindPlayer(viewID);
            if (!p || !p.isLocal) return;
            // Example: received at time T, gaze is suppressed from T+0.55 to T+1.1, and the blink
            // animation gets a 0.6 s lead.
            blinkSuppressFrom = Time.time + BlinkLead - 0.05f;
            blinkSuppressUntil = Time.time + BlinkLead + BlinkWindow;
            if (visuals) visuals.PlayBlink(BlinkLead);
        }

        /// <summary>
        /// Passes the host's random seed to the visuals for the lurch effect.
        /// </summary>
        [PunRPC]
        void MovedRPC(int seed, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (visuals) visuals.OnLurched(seed);
        }

        /// <summary>
        /// Stores the health sent by TeleportAway for OnSpawn to restore.
        /// </summary>
        [PunRPC]
        void VanishRPC(int health, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            vanishedHealth = health;
        }

        /// <summary>
        /// Tells the visuals he has arrived in a doorway.
        /// </summary>
        [PunRPC]
        void DoorRPC(PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (visuals) visuals.OnDoorArrive();
        }

        /// <summary>
        /// Plays a bank sound at a world position on every client.
        /// </summary>
        [PunRPC]
        void SfxAtRPC(int bank, int index, Vector3 pos, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            LgSounds.Play((Bank)bank, pos, index);
        }

        /// <summary>
        /// Plays a bank sound through his visuals; it is skipped on a client without visuals.
        /// </summary>
        [PunRPC]
        void SfxRPC(int bank, int index, PhotonMessageInfo info = default)
        {
            if (!SemiFunc.MasterOnlyRPC(info)) return;
            if (visuals)
                visuals.PlayBank((Bank)bank, index);
        }

        // a client's gaze report; the host keeps it for 1.5 seconds and records his own directly
        [PunRPC]
        void GazeReportRPC(bool watching, PhotonMessageInfo info = default)
        {
            if (!IsHost)
                return;
            // The sender is matched by Photon owner. The host's own player is skipped because
            // LocalGaze records it directly.
            var p = FindPlayer(info.Sender);
            if (!p || p.isLocal)
                return;
            ReportWatch(p, watching, WatchTimeout);
        }
    }
}
