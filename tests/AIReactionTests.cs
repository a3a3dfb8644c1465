// Jobs 10 to 15 of the creature's AI: losing sight and searching, noise and the doorway ambush, hurt, stun and death,
// leaving, whispers, and the RPCs of a multiplayer game.
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Xunit;
using State = Dalvitro.LgAI.State;

namespace Dalvitro.Tests;

public class AIReactionTests
{
    /// <summary>A level whose creature, put at the point while the host looks up (no glance at where he spawned), has
    /// stood up and gone Idle; then the host looks along +z again.</summary>
    static LgAI Calm(Vector3 at, params string[] config)
    {
        var ai = Host.Level(config);
        Host.Look(Host.Me, Up);
        Host.Place(ai, at, Vector3.back);
        Assert.True(Host.RunUntil(() => ai.currentState == State.Idle, 3f));
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 9f));
        Assert.Null(ai.target);
        return ai;
    }


    static void Noise(LgAI ai, Vector3 at)
    {
        ai.enemy.StateInvestigate.onInvestigateTriggeredPosition = at;
        ai.enemy.StateInvestigate.onInvestigateTriggered.Invoke();
    }

    static readonly Vector3 ByHost = new Vector3(1f, 0f, 2f), Up = new Vector3(0f, 99f, 1f);

    /// <summary>A grab always draws a punishing strike, after which he vanishes.</summary>
    static void GrabbedAndGone(LgAI ai)
    {
        ai.enemy.EnemyTeleported(Host.Other.transform.position + Vector3.forward * 3f);
        ai.enemy.Rigidbody.onGrabbedPlayerAvatar = Host.Other;
        ai.enemy.Rigidbody.onGrabbed.Invoke();
        Assert.True(Host.RunUntil(() => !ai.enemy.EnemyParent.Spawned, 4f));
    }

    static float Flat(LgAI ai, Vector3 at) => Vector3.Distance(new Vector3(ai.transform.position.x, 0f, ai.transform.position.z), at);

    [Theory, InlineData(0f), InlineData(2f), InlineData(5f)]
    public void OutOfSightHeSearchesWhereHeLastSawThemAndPunishesAPlayerFoundThereElseTurnsAndVanishes(float found)
    {
        var ai = Calm(new Vector3(-10f, 0f, -4f), "[Senses]", "LoseSightTime = 1", "SearchTime = 1");
        GameContent.Wall(new Vector3(-5f, 2f, -5f), new Vector3(0.5f, 4f, 20f)); // hides the host
        var seen = Host.Other.transform.position;
        Host.Sight(ai, Host.Other);
        Host.Other.transform.position = new Vector3(45f, 0f, -10f); // gone, out of his sight
        Assert.Equal(State.Hunt, ai.currentState);

        Assert.True(Host.RunUntil(() => ai.currentState == State.Search, 1.3f));
        Assert.True(Host.RunUntil(() => Flat(ai, seen) < 1.6f, 4f));
        float arrived = Time.time;
        var facing = ai.transform.forward;
        if (found > 0f)
        {
            // Found within 2.5 m, the hunt's strike punishes (PunishDamage, not BiteDamage) and he vanishes after it.
            Host.Other.transform.position = ai.transform.position + facing * found;
            Assert.True(Host.RunUntil(() => ai.currentState == State.Coil, 3f));
            Assert.Equal(found < 2.5f, ai.provoked);
            if (found < 2.5f)
            {
                Assert.True(Host.RunUntil(() => !ai.enemy.EnemyParent.Spawned, 3f));
                Assert.Equal(100 - LgPlugin.PunishDamage.Value, Host.Other.playerHealth.health);
            }
            return;
        }
        Assert.True(Host.RunUntil(() => !ai.enemy.EnemyParent.Spawned, 2f));
        Assert.InRange(Time.time - arrived, 1f, 1.2f);
        Assert.True(Flat(ai, seen) < 1.6f);
        Assert.NotEqual(facing, ai.transform.forward);
    }

    static bool Playing(string clip) => GameObject.all.Any(g => g.name.StartsWith("Sound " + clip) && g.GetComponent<AudioSource>().isPlaying);

    /// <summary>He listens in room B's doorway, 24 m from the host; a wall at x = 20 hides the host unless told.</summary>
    static LgAI Listening(bool wall, params string[] config)
    {
        var ai = Calm(new Vector3(24f, 0f, 0f), config);
        if (wall) GameContent.Wall(new Vector3(20f, 2f, 0f), new Vector3(0.5f, 4f, 40f));
        Engine.Step(0.02f);
        return ai;
    }

    static bool AtDoor(LgAI ai) => Flat(ai, new Vector3(14f, 0f, 0f)) < 0.1f;

    [Fact]
    public void ANoiseByAPlayerHeCannotSeeBringsHimToAnUnseenDoorwayOfTheirRoom()
    {
        // A second doorway of room A, (8, 0, 8), lies in the host's view: he never steps out there.
        var ai = Listening(true);
        var points = LevelGenerator.Instance.LevelPathPoints;
        GameContent.Door(points[1], points[5]);
        Noise(ai, ByHost);
        Assert.True(AtDoor(ai));
        Assert.Equal((State.Hunt, Host.Me), (ai.currentState, ai.target));
        Assert.True(Playing("lg_door"));

        // One he can see is simply hunted, from where he stands.
        ai = Listening(false);
        Noise(ai, ByHost);
        Assert.Equal((State.Hunt, Host.Me), (ai.currentState, ai.target));
        Assert.Equal(24f, ai.transform.position.x, 1);

        // Without the ambush, he walks to the noise.
        ai = Listening(true, "[Senses]", "DoorAmbush = false");
        Noise(ai, ByHost);
        Assert.Equal(State.Investigate, ai.currentState);
        Engine.Run(1f);
        Assert.InRange(Flat(ai, ByHost), 18f, 22.5f);
    }

    [Theory, InlineData("DoorCooldown = 2", "HideTime = 0"), InlineData("DoorCooldown = 0", "HideTime = 2")]
    public void TheDoorwayWaitsDoorCooldownBetweenTwoAndHideTimeAfterHeLostSight(string cooldown, string hide)
    {
        var ai = Listening(true, "[Senses]", cooldown, hide, "LoseSightTime = 9", "[Movement]", "SearchSpeed = 0.1");
        Noise(ai, ByHost);
        Assert.True(AtDoor(ai));
        Host.Place(ai, new Vector3(24f, 0f, 0f), Vector3.back);
        Engine.Run(0.3f); // hunting the host, he has lost sight of him
        Noise(ai, ByHost);
        Assert.False(AtDoor(ai));
        Engine.Run(2f);
        Noise(ai, ByHost);
        Assert.True(AtDoor(ai));
    }

    [Fact]
    public void NoDoorwayForHideTimeAfterHeVanishedNorBeyondItsRangesNorIntoTheTruck()
    {
        var ai = Listening(true, "[Senses]", "HideTime = 8", "[Behaviour]", "VanishTime = 1",
            "[Combat]", "StrikeCooldownMin = 1", "StrikeCooldownMax = 1");
        Host.Look(Host.Me, Up);
        GrabbedAndGone(ai);
        Assert.True(Host.RunUntil(() => ai.enemy.EnemyParent.Spawned, 1.1f));
        // Back for 7 s, his strike cooldown (6 s) is over but not HideTime: he walks to the noise instead.
        Engine.Run(7f);
        Host.Place(ai, new Vector3(24f, 0f, 0f), Vector3.back);
        Noise(ai, ByHost);
        Assert.False(AtDoor(ai));
        Assert.Equal(State.Investigate, ai.currentState);
        Engine.Run(1.2f);
        Host.Place(ai, new Vector3(24f, 0f, 0f), Vector3.back);
        Noise(ai, ByHost);
        Assert.True(AtDoor(ai));

        // Never for a player beyond DoorRange, nor for a noise 7 m from every player, nor into a truck room.
        foreach (var (range, noise, truck) in new[] { ("DoorRange = 20", ByHost, false), ("DoorRange = 25", Vector3.forward * 7f, false),
            ("DoorRange = 25", ByHost, true) })
        {
            ai = Listening(true, "[Senses]", range);
            if (truck) GameContent.Room("Truck", Vector3.zero, new Vector3(4f, 3f, 4f), true);
            Engine.Step(0.02f);
            Noise(ai, noise);
            Assert.False(AtDoor(ai));
            Assert.Equal(State.Investigate, ai.currentState);
        }
    }

    [Fact]
    public void HurtWhileCalmHeTurnsOnTheNearestWithinThreeSecondsAndDeathDespawnsHim()
    {
        // Back from vanishing, he is calm with a strike cooldown of 15 s or more.
        var ai = Calm(new Vector3(-10f, 0f, -2f), "[Behaviour]", "VanishTime = 1");
        Host.Look(Host.Me, Up);
        GrabbedAndGone(ai);
        Assert.True(Host.RunUntil(() => ai.currentState == State.Idle, 3f));
        Host.Place(ai, new Vector3(-10f, 0f, -2f), Vector3.back);
        ai.enemy.Health.Hurt(10, Vector3.forward);
        Assert.Equal(Host.Other, ai.target);
        Assert.False(Host.RunUntil(() => ai.currentState == State.Hunt, 2.9f));
        Assert.True(Host.RunUntil(() => ai.currentState == State.Hunt, 0.2f));

        // Death: the shake, the smoke and bits, the death sound, and he is despawned.
        int shakes = GameDirector.instance.CameraShake.shakes;
        ai.particleSmoke.Stop();
        ai.enemy.Health.Hurt(1000, Vector3.forward);
        Assert.Equal(shakes + 1, GameDirector.instance.CameraShake.shakes);
        Assert.True(ai.particleSmoke.isPlaying);
        Assert.True(Playing("lg_death"));
        Assert.False(ai.enemy.EnemyParent.Spawned);
    }

    [Fact]
    public void AHurtMidCoilCancelsItAndBlocksCoilsForASecondAStunDropsACoilAndRetractsALunge()
    {
        var ai = Calm(new Vector3(-10f, 0f, -4f));
        Host.Sight(ai, Host.Other);
        Assert.True(Host.RunUntil(() => ai.currentState == State.Coil, 2f));
        ai.enemy.Health.Hurt(10, Vector3.forward);
        Assert.Equal((State.Hunt, null), (ai.currentState, ai.victim));
        Assert.False(Host.RunUntil(() => ai.currentState == State.Coil, 0.96f));
        Assert.True(Host.RunUntil(() => ai.currentState == State.Coil, 0.3f));

        ai.enemy.CurrentState = EnemyState.Stunned;
        Engine.Step(0.02f);
        Assert.Equal(State.Hunt, ai.currentState);
        ai.enemy.CurrentState = EnemyState.None;
        Assert.True(Host.RunUntil(() => ai.currentState == State.Lunge, 2f));
        Engine.Run(0.2f);
        ai.enemy.CurrentState = EnemyState.Stunned;
        Engine.Step(0.02f);
        Assert.Equal(State.Retract, ai.currentState);
        Assert.True(ai.neckProgress > 0.3f);
        Assert.True(Host.RunUntil(() => ai.currentState == State.Idle, 1f));
        Assert.Equal(0f, ai.neckProgress);
        Assert.Equal(100, Host.Other.playerHealth.health);
    }

    [Fact]
    public void ForcedToLeaveHeWalksToAFarLevelPointThenGoesIdle()
    {
        var ai = Calm(new Vector3(0f, 0f, -8f));
        ai.enemy.forceLeave = true;
        Engine.Run(0.04f);
        Assert.Equal(State.Leave, ai.currentState);
        Assert.True(ai.enemy.leaving);
        Assert.True(Host.RunUntil(() => ai.currentState != State.Leave, 15f));
        Assert.Equal(State.Idle, ai.currentState);
        // At room B's (40, 0, 0) or (48, 0, 10), the points 30 to 60 m from every player.
        Assert.Contains(LevelGenerator.Instance.LevelPathPoints.Skip(4), p => Flat(ai, p.transform.position) < 1f);
    }

    /// <summary>A whisper's sound object other than the given one.</summary>
    static AudioSource Whisper(AudioSource not = null) => GameObject.all
        .Where(g => g.name.StartsWith("Sound lg_whisper")).Select(g => g.GetComponent<AudioSource>()).FirstOrDefault(a => a != not);

    [Fact]
    public void HeWhispersFirstAfterTwentySecondsThenEvery28To55WhileAPlayerIsWithin14m()
    {
        var ai = Calm(new Vector3(0f, 0f, -8f), "[Behaviour]", "ListenMin = 200", "ListenMax = 200");
        ai.enemy.EnemyParent.SpawnedTimerSet(999f); // else the game sends him off after 60 to 100 s
        float at = Time.time;
        Assert.True(Host.RunUntil(() => Whisper(), 21f));
        Assert.InRange(Time.time - at, 19.9f, 20.1f);
        var last = Whisper();
        at = Time.time;
        Assert.True(Host.RunUntil(() => Whisper(last), 56f));
        Assert.InRange(Time.time - at, 28f, 55.1f);

        // Nobody within 14 m: no whisper.
        last = Whisper();
        Host.Place(ai, new Vector3(40f, 0f, 0f), Vector3.back);
        Assert.False(Host.RunUntil(() => Whisper(last), 56f));
    }

    [Fact]
    public void InMultiplayerEveryChangeGoesToTheOtherPeersAsRPCs()
    {
        // The host stares at him past StareLimit: held, blinked, he appears before him, strikes and vanishes.
        var ai = Calm(new Vector3(0f, 0f, 8f), "[Gaze]", "StareLimit = 2");
        PhotonNetwork.InRoom = true;
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 8f));
        Assert.True(Host.RunUntil(() => !ai.enemy.EnemyParent.Spawned, 8f));
        var sent = PhotonNetwork.Outbox.Where(m => m.ViewID == ai.photonView.ViewID).Select(m => m.Method).ToHashSet();
        Assert.Superset(new[] { "FrozenRPC", "TargetRPC", "BlinkRPC", "MovedRPC", "StrikeRPC", "UpdateStateRPC", "NeckRPC",
            "SfxAtRPC", "VanishRPC" }.ToHashSet(), sent);
        Assert.Contains(PhotonNetwork.Outbox, m => m.Method == "UpdateStateRPC" && (int)m.Args[0] == (int)State.Lunge);
    }

    [Fact]
    public void ARPCFromAPeerThatIsNotTheMasterChangesNothing()
    {
        var ai = Calm(new Vector3(0f, 0f, -8f));
        PhotonNetwork.InRoom = true;
        int other = Host.Other.photonView.ViewID;
        void From(Photon.Realtime.Player sender)
        {
            foreach (var (rpc, args) in new (string, object[])[] { ("UpdateStateRPC", new object[] { (int)State.Hunt }),
                ("TargetRPC", new object[] { other }), ("FrozenRPC", new object[] { true }),
                ("StrikeRPC", new object[] { other, 0, 0, true }), ("NeckRPC", new object[] { 1f, false, 0f }) })
                typeof(LgAI).GetMethod(rpc, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(ai, args.Append(new PhotonMessageInfo(sender)).ToArray());
        }
        object Seen() => (ai.currentState, ai.target, ai.frozen, ai.victim, ai.provoked, ai.neckProgress);

        From(new Photon.Realtime.Player(2));
        Assert.Equal((State.Idle, (PlayerAvatar)null, false, (PlayerAvatar)null, false, 0f), Seen());
        From(PhotonNetwork.LocalPlayer);
        Assert.Equal((State.Hunt, Host.Other, true, Host.Other, true, 1f), Seen());
    }
}
