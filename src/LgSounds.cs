/*
 * Manages the enemy's sound banks and two host-driven testing helpers. LgSounds.Load turns a
 * name-to-clip dictionary into one Deck per Bank, and Count, Next, Length and Play then work on
 * those static decks. Play returns null until Load has filled the bank. LgTestBoost carries the
 * host's test health and stamina to every client over a Photon event and applies them to the local
 * player. LgTestSpawns, on the host only, drops revolvers once per level and shortens the respawn
 * delay of a killed Dalvitro.
 */
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Dalvitro
{
    /// <summary>
    /// The sound banks, in the order LgSounds.Load adds them. Scream is also the provoked strike's
    /// shriek.
    /// </summary>
    internal enum Bank
    {
        /// <summary>
        /// Each member is a key into LgSounds' deck dictionary, and Load adds a deck for every
        /// member, even one that found no clips.
        /// </summary>
        Settle,
        Tell,
        Lunge,
        Shriek,
        Bite,
        Retract,
        Blink,
        Hurt,
        Stun,
        Death,
        Spawn,
        Whisper,
        Door,
        Vanish,
        Scream
    }

    internal static class LgSounds
    {
        /// <summary>
        /// A deck holds a bank's clips and its playback settings. The order list is a shuffle bag
        /// of clip indices still to play, and last is the previous index drawn, -1 before the first
        /// draw.
        /// </summary>
        private class Deck
        {
            internal readonly List<AudioClip> clips = new List<AudioClip>();
            internal readonly List<int> order = new List<int>();
            internal int last = -1;
            internal float volume;
            internal float falloff = 1f;
            internal float pitchRandom = 0.04f;

            // Each clip once in shuffled order - and never the same one twice running.
            internal int Next()
            {
                if (clips.Count == 0) return -1;
                // An empty bag is refilled with every index and then shuffled with a Fisher–Yates
                // pass.
                if (order.Count == 0)
                {
                    for (int i = 0; i < clips.Count; i++) order.Add(i);
                    for (int i = order.Count - 1; i > 0; i--)
                    {
                        // The integer Random.Range excludes its maximum, so j lies in 0..i and
                        // every permutation is possible.
                        int j = Random.Range(0, i + 1);
                        int t = order[i];
                        order[i] = order[j];
                        order[j] = t;
                    }
                    // If the fresh shuffle would start with the clip that just played, the first
                    // and last slots are swapped. With 3 clips, last = 2 and shuffle [2, 0, 1],
                    // the bag becomes [1, 0, 2]. A single-clip deck necessarily repeats.
                    if (order.Count > 1 && order[0] == last)
                    {
                        int t = order[order.Count - 1];
                        order[order.Count - 1] = order[0];
                        order[0] = t;
                    }
                }
                int next = order[0];
                order.RemoveAt(0);
                last = next;
                return next;
            }
        }

        /// <summary>
        /// The dictionary is static and shared by every caller, so each bank's shuffle state is
        /// global, not tied to one enemy instance.
        /// </summary>
        private static readonly Dictionary<Bank, Deck> Decks = new Dictionary<Bank, Deck>();

        internal static void Load(Dictionary<string, AudioClip> all)
        {
            // Clearing first means a second Load replaces the decks instead of keeping clips from
            // an earlier dictionary.
            Decks.Clear();
            Add(all, Bank.Settle,  "lg_settle",  0.55f, 1f,  0.04f);
            Add(all, Bank.Tell,    "lg_tell",    1.0f, 1.3f, 0.02f);
            Add(all, Bank.Lunge,   "lg_lunge",   0.8f, 1.2f, 0.04f);
            Add(all, Bank.Shriek, "lg_shriek", 1.0f, 2f, 0.03f);
            Add(all, Bank.Bite, "lg_bite", 1.0f, 1.3f, 0.04f);
            Add(all, Bank.Retract, "lg_retract", 0.6f, 1f, 0.04f);
            Add(all, Bank.Blink,   "lg_blink",   0.6f, 1f,  0f);
            Add(all, Bank.Hurt,    "lg_hurt",    0.85f, 1.2f, 0.04f);
            Add(all, Bank.Stun,    "lg_stun",    0.75f, 1.2f, 0.04f);
            Add(all, Bank.Death, "lg_death", 1f, 1.6f, 0.01f);
            Add(all, Bank.Spawn, "lg_spawn", 0.6f, 1.2f, 0.01f);
            Add(all, Bank.Whisper, "lg_whisper", 0.55f, 0.75f, 0.02f);
            Add(all, Bank.Door,    "lg_door",    1f, 2.2f, 0.02f);
            Add(all, Bank.Vanish, "lg_vanish", 0.8f, 1.4f, 0.03f);
            Add(all, Bank.Scream, "lg_scream", 1f, 2f, 0.03f);
            // Banks without clips still get a deck. Play returns null for them and Next returns
            // -1.
            foreach (KeyValuePair<Bank, Deck> kv in Decks)
                if (kv.Value.clips.Count == 0)
                    LgPlugin.Log.LogWarning("No sounds found for " + kv.Key);
        }

        // Looks for prefix + 1, prefix + 2, ... (so more files just means incrementing the
        // variant numbers), up to a fixed cap, falling back to the plain un-numbered name.
        private static void Add(Dictionary<string, AudioClip> all, Bank bank, string prefix,
            float volume, float falloff, float pitchRandom = 0.04f)
        {
            Deck deck = new Deck { volume = volume, falloff = falloff, pitchRandom = pitchRandom };
            // The loop tries every number from 1 to 12 without stopping at a gap, so lg_bite1 and
            // lg_bite3 yield two clips. The bare name is taken only when none of the numbered ones
            // exists.
            for (int i = 1; i <= 12; i++)
            {
                AudioClip c;
                // Unity's implicit bool skips entries whose clip is null or destroyed.
                if (all.TryGetValue(prefix + i, out c) && c) deck.clips.Add(c);
            }
            AudioClip bare;
            if (deck.clips.Count == 0 && all.TryGetValue(prefix, out bare) && bare) deck.clips.Add(bare);
            Decks[bank] = deck;
        }

        /// <summary>
        /// For a bank with no deck, Count returns 0, Next returns -1 and Length returns 0f.
        /// </summary>
        internal static int Count(Bank bank)
        {
            Deck d;
            return Decks.TryGetValue(bank, out d) ? d.clips.Count : 0;
        }

        /// <summary>
        /// This draws from the same deck that Play uses. A caller can take an index here, look up
        /// its Length, then pass that index to Play without using up a second clip.
        /// </summary>
        internal static int Next(Bank bank)
        {
            Deck d;
            return Decks.TryGetValue(bank, out d) ? d.Next() : -1;
        }

        internal static float Length(Bank bank, int index)
        {
            Deck d;
            // An out-of-range index, including the -1 from an empty deck, gives 0f rather than
            // throwing.
            return Decks.TryGetValue(bank, out d) && index >= 0 && index < d.clips.Count ? d.clips[index].length : 0f;
        }

        // Pass an index to play a specific clip, and flat to play it as a non-spatial (2D) sound.
        internal static AudioSource Play(Bank bank, Vector3 pos, int index = -1,
            float volume = 1f, bool flat = false, Transform follow = null)
        {
            Deck d;
            if (!Decks.TryGetValue(bank, out d) || d.clips.Count == 0) return null;
            // A missing or out-of-range index draws the next clip from the shuffle bag instead.
            if (index < 0 || index >= d.clips.Count) index = d.Next();
            Sound s = new Sound
            {
                Sounds = new[] { d.clips[index] },
                Type = AudioManager.AudioType.Default,
                Volume = d.volume * volume * LgPlugin.Volume.Value,
                VolumeRandom = 0f,
                PitchRandom = d.pitchRandom,
                SpatialBlend = flat ? 0f : 1f,
                Doppler = 0f
            };
            // With a follow transform the sound is attached to that transform; otherwise it plays
            // at the fixed position.
            return follow ? s.Play(follow, 1f, d.falloff, 1f, 1f) : s.Play(pos, 1f, d.falloff, 1f, 1f);
        }
    }

    // Only with LgPlugin.TestPlayerHealth / TestPlayerStamina on. The host sends
    // the numbers over a Photon event, every client sets them for its own player:
    // health once per level through the game's network RPC, stamina enforced
    // every frame.
    internal class LgTestBoost : MonoBehaviour, IOnEventCallback
    {
        /// <summary>
        /// Clients accept only events carrying this code, and the host raises its event with it, so
        /// both sides must agree on the value.
        /// </summary>
        private const byte EventCode = 157;

        /// <summary>
        /// A value of 0 means off. The host recomputes these from its own config every frame, and
        /// clients take them from the last event received.
        /// </summary>
        private int hp;
        private int stamina;
        /// <summary>
        /// These remember which PlayerHealth, in which level, last received the test health, so
        /// health is set once per avatar and level and not every frame.
        /// </summary>
        private PlayerHealth boosted;
        private LevelGenerator boostedLevel;

        private float sendTimer;

        /// <summary>
        /// The object is hidden, survives scene loads, and registers as a Photon callback target in
        /// OnEnable.
        /// </summary>
        internal static void Init()
        {
            GameObject go = new GameObject("Dalvitro Test Boost");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<LgTestBoost>();
            if (LgPlugin.TestPlayerHealth.Value > 0 || LgPlugin.TestPlayerStamina.Value > 0)
                LgPlugin.Log.LogWarning(string.Format("TEST BOOST is ON (host sets it for every player): health {0}, stamina {1}.",
                    LgPlugin.TestPlayerHealth.Value, LgPlugin.TestPlayerStamina.Value));
        }

        private void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        private void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        public void OnEvent(EventData e)
        {
            // The event is ignored unless it has the right code and carries an int array of at
            // least two values: health, then stamina.
            if (e.Code != EventCode || !(e.CustomData is int[] d) || d.Length < 2) return;
            hp = d[0];
            stamina = d[1];
        }

        private void Update()
        {
            LevelGenerator level = LevelGenerator.Instance;
            // Nothing happens, not even sending, until a generated level exists.
            if (!level || !level.Generated) return;

            // The host's config is the one that counts, and it goes to everyone so
            // nobody has to set it on their own machine. Solo is its own host.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                hp = Mathf.Max(0, LgPlugin.TestPlayerHealth.Value);
                stamina = Mathf.Max(0, LgPlugin.TestPlayerStamina.Value);

                // The send repeats every 3 s while anything is on, so a client that missed an
                // earlier event gets the numbers within 3 s. Because sendTimer starts at 0, the
                // first send happens on the first eligible frame.
                if (SemiFunc.IsMultiplayer() && (hp > 0 || stamina > 0))
                {
                    if ((sendTimer -= Time.deltaTime) <= 0f)
                    {
                        sendTimer = 3f;
                        PhotonNetwork.RaiseEvent(EventCode, new[] { hp, stamina },
                            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                            SendOptions.SendReliable);
                    }
                }
            }

            PlayerAvatar avatar = PlayerAvatar.instance;
            if (!avatar || avatar.deadSet) return;

            PlayerHealth h = avatar.playerHealth;
            // Health is applied once healthSet is true and either the PlayerHealth or the level
            // has changed. After that, damage taken in the level is not overwritten.
            if (hp > 0 && h && h.healthSet && (h != boosted || boostedLevel != LevelGenerator.Instance))
            {
                boosted = h;
                boostedLevel = LevelGenerator.Instance;
                h.maxHealth = hp;
                h.health = hp;
                if (SemiFunc.IsMultiplayer())
                    h.photonView.RPC("UpdateHealthRPC", RpcTarget.Others, h.health, h.maxHealth, true, false);
                LgPlugin.Log.LogInfo(string.Format("Test boost: health set to {0}.", hp));
            }

            PlayerController p = PlayerController.instance;
            // Stamina is checked every frame and re-applied whenever EnergyStart differs from the
            // target, which also refills EnergyCurrent.
            if (stamina > 0 && p && !Mathf.Approximately(p.EnergyStart, stamina))
            {
                p.EnergyStart = stamina;
                p.EnergyCurrent = stamina;
            }
        }
    }

    // On a level, host only:
    //   TestGuns - this many revolvers put on the floor in front of him, once
    //              per level
    //   TestRespawnTime - after Dalvitro is dead he comes back this many
    //                     seconds later, instead of the game's setting
    internal class LgTestSpawns : MonoBehaviour
    {
        /// <summary>
        /// This name is the lookup key in StatsManager's item dictionary.
        /// </summary>
        private const string Gun = "Item Gun Revolver";

        /// <summary>
        /// This holds the level in which the guns were placed, and Guns compares it to place them
        /// only once per level.
        /// </summary>
        private LevelGenerator gunsLevel;

        /// <summary>
        /// A value of -1 means no countdown is running. Guns starts a 2 s countdown from it.
        /// </summary>
        private float gunDelay = -1f;
        private float scanTimer;

        internal static void Init()
        {
            GameObject go = new GameObject("Dalvitro Test Spawns");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<LgTestSpawns>();
            if (LgPlugin.TestGuns.Value > 0 || LgPlugin.TestRespawnTime.Value > 0f)
                LgPlugin.Log.LogWarning(string.Format("TEST SPAWNS are ON: {0} revolvers per level, respawn after death {1}s.",
                    LgPlugin.TestGuns.Value, LgPlugin.TestRespawnTime.Value));
        }

        private void Update()
        {
            LevelGenerator level = LevelGenerator.Instance;
            // Both features run only on the host, or in singleplayer, and only once a generated
            // level exists.
            if (!level || !level.Generated || !SemiFunc.IsMasterClientOrSingleplayer()) return;

            Guns(level);
            QuickRespawn();
        }

        private void Guns(LevelGenerator level)
        {
            if (LgPlugin.TestGuns.Value <= 0 || gunsLevel == level || !SemiFunc.RunIsLevel()) return;

            PlayerAvatar avatar = PlayerAvatar.instance;
            if (!avatar || avatar.isDisabled) return;

            // Some seconds into the level, so the host is standing in it and not
            // still settling in.
            if (gunDelay < 0f) gunDelay = 2f;
            // The countdown and level marker are reset before spawning, so this runs once per
            // level even if some spawns fail.
            if ((gunDelay -= Time.deltaTime) > 0f) return;
            gunDelay = -1f;
            gunsLevel = level;

            // In multiplayer the Photon resource path is used, with this literal as a fallback. In
            // singleplayer only a prefab found in the dictionary can be spawned, so without it no
            // gun appears.
            string path = "Items/Item Gun Revolver";
            GameObject prefab = null;
            if (StatsManager.instance && StatsManager.instance.itemDictionary.TryGetValue(Gun, out Item item) && item
                && item.prefab != null && item.prefab.IsValid())
            {
                path = item.prefab.ResourcePath;
                prefab = item.prefab.Prefab;
            }

            // The facing direction is flattened onto the ground plane. When the player looks
            // almost straight up or down it shrinks to near zero, so world forward is used
            // instead.
            Vector3 forward = Vector3.ProjectOnPlane(avatar.transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, forward);

            // The count is capped at 10 guns per level.
            int count = Mathf.Min(LgPlugin.TestGuns.Value, 10);
            for (int i = 0; i < count; i++)
            {
                // The guns form a row 1.5 m ahead and 1 m up, centred on the player and 0.6 m
                // apart. For count 3 the offsets are −0.6, 0 and 0.6 m.
                Vector3 pos = avatar.transform.position + forward * 1.5f
                    + side * ((i - (count - 1) * 0.5f) * 0.6f) + Vector3.up * 1.0f;

                // A 3 m downward ray that ignores the Player layer and triggers drops each gun to
                // 0.25 m above the floor. If it hits nothing, the gun stays 1 m up.
                if (Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 3f,
                        SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player"),
                        QueryTriggerInteraction.Ignore))
                    pos = hit.point + Vector3.up * 0.25f;

                Quaternion rot = Quaternion.LookRotation(side, Vector3.up);
                // Photon room objects belong to the room rather than to the host's player.
                GameObject gun = SemiFunc.IsMultiplayer()
                    ? PhotonNetwork.InstantiateRoomObject(path, pos, rot)
                    : prefab ? Object.Instantiate(prefab, pos, rot) : null;
                if (!gun)
                    LgPlugin.Log.LogWarning("Test spawns: could not spawn " + Gun);
            }
            // This logs the requested count even when some spawns logged a failure.
            LgPlugin.Log.LogInfo(string.Format("Test spawns: {0} revolvers on the floor.", count));
        }

        private void QuickRespawn()
        {
            float delay = LgPlugin.TestRespawnTime.Value;
            // Enemies are scanned every 0.5 s, and only while a positive delay is set.
            if (delay <= 0f || (scanTimer -= Time.deltaTime) > 0f) return;
            scanTimer = 0.5f;
            if (!EnemyDirector.instance) return;

            foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
            {
                // Only Dalvitro parents that are currently despawned and whose health is 0 or
                // below, meaning killed, are touched.
                if (!parent || parent.Spawned || parent.enemyName != "Dalvitro") continue;
                EnemyHealth health = parent.Enemy ? parent.Enemy.Health : null;
                // The timer is only ever shortened. With a delay of 5 s, a remaining 180 s becomes
                // 5 s, while 3 s stays as it is.
                if (health && health.healthCurrent <= 0 && parent.DespawnedTimer > delay)
                    parent.DespawnedTimerSet(delay, true);
            }
        }
    }
}
