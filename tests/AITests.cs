// Jobs 5 to 9: the creature's AI on the host (spawn and roam, the gaze hold, hunt and strike, the stare punishment,
// provocation), with the gaze reports of a client.
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using State = Dalvitro.LgAI.State;

namespace Dalvitro.Tests;

public class AITests
{
    /// <summary>Runs frames until the condition holds (failing if it never does) and returns the seconds it took.</summary>
    static float Wait(System.Func<bool> condition, float seconds)
    {
        float from = Time.time;
        Assert.True(Host.RunUntil(condition, seconds));
        return Time.time - from;
    }

    static float Flat(LgAI ai, Vector3 at)
    {
        var d = ai.enemy.Rigidbody.transform.position - at;
        d.y = 0f;
        return d.magnitude;
    }


    static void Report(LgAI ai, PlayerAvatar from, bool watching) =>
        typeof(LgAI).GetMethod("GazeReportRPC", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(ai, new object[] { watching, new PhotonMessageInfo(from.photonView.Owner) });

    static bool ScreamHeard(LgAI ai) => GameObject.all.Any(g => g.name == "Sound lg_scream" + (ai.shriekIndex + 1));

    [Fact]
    public void HeSpawnsStandsIdlesThenListensAndMovesWhereNobodySees()
    {
        var ai = Host.Level("[Behaviour]", "ListenMin = 1", "ListenMax = 2", "[Audio]", "Whispers = false", "[Debug]", "DebugLogging = true");
        Assert.Equal(State.Spawn, ai.currentState);
        // Both look away from him before a frame runs, so no glance gives him a target.
        Host.Look(Host.Other, new Vector3(-20f, 1.5f, -10f));
        Host.Look(Host.Me, new Vector3(0f, 1.5f, -10f));
        Host.Place(ai, new Vector3(-8f, 0f, 8f), Vector3.forward);
        // The host now sees the points (14,0,0) and (26,0,0); a wall hides (40,0,0) from him.
        GameContent.Wall(new Vector3(33f, 2f, 0f), new Vector3(1f, 4f, 30f));
        Host.Look(Host.Me, new Vector3(14f, 1.5f, 0f));

        Assert.InRange(Wait(() => ai.currentState != State.Spawn, 2f), 1.5f, 1.62f);
        Assert.Equal(State.Idle, ai.currentState);
        Assert.InRange(Wait(() => ai.currentState == State.Roam, 3.1f), 1.2f, 3.05f);
        Assert.Equal(-8f, ai.transform.position.x);
        Assert.InRange(Wait(() => ai.transform.position.x > 0f, 2.1f), 1f, 2.05f);
        Assert.Equal(new Vector3(40f, 0f, 0f), ai.transform.position);

        // He listens again and again, each time at a point nobody sees.
        bool away = false;
        var log = Host.Log(() =>
        {
            for (int i = 0; i < 300; i++, Engine.Step(0.02f))
                away |= ai.transform.position != new Vector3(40f, 0f, 0f) || ai.currentState != State.Roam;
        });
        Assert.False(away);
        Assert.InRange(log.Split("moved to another room to listen").Length - 1, 3, 6);
    }

    [Fact]
    public void WhileTheHostSeesHimHeIsFrozenAndStillAndMovesOnceHeLooksAway()
    {
        var ai = Host.Level("[Audio]", "Whispers = false");
        Host.Place(ai, new Vector3(0f, 0f, 3.6f), Vector3.back);
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 3.6f));
        Assert.True(Host.RunUntil(() => ai.currentState == State.Hunt, 2f));
        Assert.True(ai.frozen && ai.visuals.SeenBy(CameraUtils.Instance.MainCamera, 60f));
        Assert.Equal(Host.Me, ai.target);
        // Hunting half a metre short of his striking range, yet held: no step, no coil.
        var at = ai.enemy.Rigidbody.transform.position;
        Assert.False(Host.RunUntil(() => ai.Striking || Flat(ai, at) > 0.01f, 2f));

        Host.Look(Host.Me, new Vector3(0f, 1.5f, -10f));
        Engine.Step(0.02f);
        Assert.False(ai.frozen);
        Wait(() => ai.currentState == State.Coil, 0.5f);
        Assert.True(Flat(ai, at) > 0.3f);

        // Walking up behind the host when he turns round, he settles in a puff of dust.
        ai = Host.Level("[Audio]", "Whispers = false");
        Host.Look(Host.Me, new Vector3(0f, 1.5f, -10f));
        Host.Place(ai, new Vector3(0f, 0f, 8f), Vector3.back);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);
        Host.Sight(ai, Host.Me);
        Wait(() => ai.enemy.Rigidbody.rb.linearVelocity.magnitude > 1f, 1f);
        Host.Look(Host.Me, ai.visuals.EyePosition);
        Engine.Step(0.02f);
        Assert.True(ai.frozen && ai.visuals.dust.isPlaying);
    }

    [Fact]
    public void AClientsGazeHoldsHimThroughReportsThatLapseAndAClientSendsItsOwn()
    {
        var ai = Host.Level("[Audio]", "Whispers = false");
        PhotonNetwork.InRoom = true;
        Host.Look(Host.Me, new Vector3(0f, 1.5f, -10f));
        Host.Place(ai, new Vector3(-10f, 0f, 6f), Vector3.back);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);

        // The guest's reports, every half second as a client sends them, hold him and make the guest his target.
        for (int i = 0; i < 4; i++)
        {
            Report(ai, Host.Other, true);
            Engine.Run(0.5f);
            Assert.True(ai.frozen);
        }
        Assert.Equal(Host.Other, ai.target);
        Assert.Contains(PhotonNetwork.Outbox, s => s.Method == "FrozenRPC" && (bool)s.Args[0]);
        // The last report lapses 1.5 s after it came.
        Engine.Run(0.85f);
        Assert.True(ai.frozen);
        Engine.Run(0.2f);
        Assert.False(ai.frozen);
        // With the guest his target, the host's own gaze holds him no more.
        Host.Look(Host.Me, ai.visuals.EyePosition);
        Engine.Step(0.02f);
        Assert.True(ai.LocalWatching);
        Assert.False(ai.frozen);

        // As a client: the gaze goes to the master, repeated while it lasts, and its end once.
        ai = Host.Level("[Audio]", "Whispers = false");
        Host.Place(ai, new Vector3(0f, 0f, 6f), Vector3.back);
        PhotonNetwork.InRoom = true;
        PhotonNetwork.SetMasterClient(new Photon.Realtime.Player(2));
        Host.Look(Host.Me, ai.visuals.EyePosition);
        Engine.Run(1.1f);
        Host.Look(Host.Me, new Vector3(0f, 1.5f, -10f));
        Engine.Run(1f);
        var sent = PhotonNetwork.Outbox.Where(s => s.Method == "GazeReportRPC" && s.ViewID == ai.photonView.ViewID)
            .Select(s => (bool)s.Args[0]).ToArray();
        Assert.Equal(new[] { true, true, true, false }, sent);
    }

    [Fact]
    public void HeHuntsWhomHeNoticesFromBehindCoilsLungesBitesRetractsLurksAndHuntsAgain()
    {
        var ai = Host.Level("[Combat]", "BiteDamage = 30", "StrikeCooldownMin = 3", "StrikeCooldownMax = 3", "[Audio]", "Whispers = false");
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 10f));
        Host.Place(ai, new Vector3(8f, 0f, 0f), Vector3.left);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);
        Host.Sight(ai, Host.Me);
        Assert.Equal((State.Hunt, Host.Me), (ai.currentState, ai.target));

        // He closes in on the point behind the host (who looks along +z), not straight at him.
        Wait(() => ai.currentState == State.Coil, 2f);
        Assert.Equal(Host.Me, ai.victim);
        Assert.InRange(Flat(ai, Vector3.zero), 2.5f, 3.2f);
        Assert.True(ai.enemy.Rigidbody.transform.position.z < -0.5f);
        Assert.NotEqual(LgAI.Route.Low, ai.route);
        Assert.InRange(Wait(() => ai.currentState == State.Lunge, 1f), 0.55f, 0.6f);
        Assert.InRange(Wait(() => ai.currentState == State.Face, 1f), 0.42f, 0.48f);
        Assert.Equal(1f, ai.neckProgress);
        Assert.InRange(Wait(() => Host.Me.playerHealth.health < 100, 1f), 0.72f, 0.76f);
        Assert.Equal(70, Host.Me.playerHealth.health);
        Assert.InRange(Wait(() => ai.currentState == State.Retract, 1f), 0.1f, 0.22f);
        Assert.InRange(Wait(() => ai.currentState == State.Lurk, 1f), 0.48f, 0.54f);
        Assert.Equal(0f, ai.neckProgress);

        // He backs off to a point that overlooks the host, turns to him, and hunts again after the cooldown.
        Assert.InRange(Wait(() => ai.currentState == State.Hunt, 3.1f), 2.95f, 3.05f);
        Assert.InRange(Flat(ai, Vector3.zero), 4f, 8.2f);
        Assert.True(Vector3.Dot(ai.transform.forward, -ai.transform.position.normalized) > 0.5f);
    }

    [Fact]
    public void UnderCoverTheLowRouteComesFirstAndWithNoClearRouteHeStepsToAnotherSide()
    {
        // A slab over the host's head: the strike comes low.
        var ai = Host.Level("[Audio]", "Whispers = false");
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 10f));
        GameContent.Wall(new Vector3(0f, 2.4f, 0f), new Vector3(1f, 0.2f, 1f));
        Host.Place(ai, new Vector3(8f, 0f, 0f), Vector3.left);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);
        Host.Sight(ai, Host.Me);
        Wait(() => ai.currentState == State.Coil, 2f);
        Assert.Equal(LgAI.Route.Low, ai.route);

        // The guest stands with his face to a wall: every route ends in it. 2.5 s in range, then he steps aside.
        ai = Host.Level("[Audio]", "Whispers = false");
        var guest = Host.Other.transform.position;
        Host.Look(Host.Other, new Vector3(-20f, 1.5f, -10f));
        GameContent.Wall(new Vector3(-10.38f, 1.5f, -10f), new Vector3(0.2f, 3f, 3f));
        Host.Place(ai, new Vector3(-10f, 0f, -4f), Vector3.back);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);
        Host.Sight(ai, Host.Other);
        Wait(() => Flat(ai, guest) <= LgPlugin.StrikeRange.Value + 0.5f, 2f);
        float inRange = Time.time;
        Wait(() => Flat(ai, guest) < 0.1f, 1f);
        Wait(() => Flat(ai, guest) > 0.3f, 2.5f);
        Assert.InRange(Time.time - inRange, 2.5f, 2.7f);
        Engine.Run(1f);
        Assert.InRange(Flat(ai, guest), 1.3f, 2.2f);
        Assert.Equal((State.Hunt, 100), (ai.currentState, Host.Other.playerHealth.health));

        // Crouched with his face to that wall, the guest grabs him: the punishing strike lunges low all the same.
        ai = Host.Level("[Audio]", "Whispers = false");
        Host.Look(Host.Other, new Vector3(-20f, 1.5f, -10f));
        Host.Other.isCrouching = true;
        GameContent.Wall(new Vector3(-10.38f, 1.5f, -10f), new Vector3(0.2f, 3f, 3f));
        Host.Place(ai, new Vector3(-10f, 0f, -7f), Vector3.back);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);
        ai.enemy.Rigidbody.grabbed = true;
        ai.enemy.Rigidbody.onGrabbedPlayerAvatar = Host.Other;
        ai.enemy.Rigidbody.onGrabbed.Invoke();
        Wait(() => ai.currentState == State.Lunge, 1f);
        Assert.Equal((LgAI.Route.Low, true), (ai.route, ai.provoked));
    }

    [Fact]
    public void TwoCreaturesNeverStrikeTheSamePlayerAtOnce()
    {
        Host.Scene(true, "[Debug]", "OnlyDalvitroSpawns = true", "OnlyDalvitroCount = 2", "[Combat]", "BiteDamage = 10",
            "[Audio]", "Whispers = false");
        Engine.Step(0.02f);
        LevelGenerator.Instance.Generate();
        var two = EnemyDirector.instance.enemiesSpawned.Select(p => p.Enemy.GetComponent<LgAI>()).ToArray();
        Assert.Equal(2, two.Length);
        // Both behind the host, within sensing and striking range: both hunt him.
        Host.Place(two[0], new Vector3(-2f, 0f, -2.2f), Vector3.forward);
        Host.Place(two[1], new Vector3(2f, 0f, -2.2f), Vector3.forward);
        Wait(() => two.Any(ai => ai.Striking), 3f);
        Assert.All(two, ai => Assert.Equal(Host.Me, ai.target));
        var striker = two.First(ai => ai.Striking);
        var other = two.First(ai => ai != striker);
        bool both = false;
        Assert.True(Host.RunUntil(() => (both |= other.Striking && striker.Striking) || !striker.Striking, 3f));
        Assert.False(both);
        // The other was held back by that alone: he strikes as soon as the first is done.
        Wait(() => other.Striking, 0.1f);
    }

    [Fact]
    public void StaringTooLongBringsABlinkThenHeIsInFrontScreamsBitesVanishesAndReturnsAsHurtAsHeLeft()
    {
        var ai = Host.Level("[Gaze]", "StareLimit = 2", "[Behaviour]", "VanishTime = 1", "[Combat]", "PunishDamage = 20",
            "[Audio]", "Whispers = false");
        Host.Place(ai, new Vector3(0f, 0f, 8f), Vector3.back);
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 8f));
        ai.enemy.Health.Hurt(50, Vector3.forward);
        Wait(() => ai.currentState == State.Idle, 2f);
        int glitches = CameraGlitch.Instance.shortPlays;

        // The blink glitches the host's screen 0.6 s after his stare passed the limit.
        Assert.InRange(Wait(() => CameraGlitch.Instance.shortPlays > glitches, 3f), 2.55f, 2.7f);
        Wait(() => ai.Striking, 0.3f);
        Assert.True(ai.provoked);
        Assert.InRange(Flat(ai, Vector3.zero), 2.1f, 2.3f);
        Assert.True(ai.enemy.Rigidbody.transform.position.z > 2f);
        Wait(() => ai.currentState == State.Face, 1.2f);
        Assert.True(ScreamHeard(ai));
        Wait(() => Host.Me.playerHealth.health < 100, 1f);
        Assert.Equal(80, Host.Me.playerHealth.health);

        var parent = ai.enemy.EnemyParent;
        Wait(() => !parent.Spawned, 1f);
        Assert.InRange(Wait(() => parent.Spawned, 2f), 0.98f, 1.04f);
        Assert.Equal((150, State.Spawn), (ai.enemy.Health.healthCurrent, ai.currentState));
    }

    [Fact]
    public void APlayerWhoComesTooCloseIsBittenAndHeVanishes()
    {
        var ai = Host.Level("[Combat]", "PunishDamage = 20", "[Audio]", "Whispers = false");
        Host.Place(ai, new Vector3(0f, 0f, 6f), Vector3.back);
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 6f));
        Wait(() => ai.currentState == State.Hunt && ai.frozen, 2f);
        Engine.Run(0.5f);
        Assert.False(ai.Striking);

        // The host walks up to him while looking: closer than TooCloseDistance (1.6 m).
        Host.Me.transform.position = new Vector3(0f, 0f, 4.5f);
        Engine.Step(0.02f);
        Assert.Equal((State.Coil, Host.Me, true), (ai.currentState, ai.victim, ai.provoked));
        Wait(() => !ai.enemy.EnemyParent.Spawned, 3f);
        Assert.Equal(80, Host.Me.playerHealth.health);
    }

    [Fact]
    public void DuringAHuntATouchIsIgnoredUnlessHeIsHeldButAGrabIsAlwaysPunished()
    {
        // Hunting the guest, unheld: the host's touch is ignored, his grab is punished.
        var ai = Host.Level("[Audio]", "Whispers = false");
        Host.Look(Host.Me, new Vector3(-10f, 1.5f, 0f));
        Host.Place(ai, new Vector3(0f, 0f, -8f), Vector3.forward);
        Host.RunUntil(() => ai.currentState == State.Idle, 2f);
        Host.Sight(ai, Host.Other);
        // The host walks up behind him, looking away, and bumps into him.
        Host.Me.transform.position = ai.transform.position + Vector3.right;
        Host.Look(Host.Me, Host.Me.transform.position + new Vector3(10f, 1.5f, 0f));
        Engine.Step(0.02f);
        var body = ai.enemy.Rigidbody;
        body.onTouchPlayerAvatar = Host.Me;
        body.onTouchPlayer.Invoke();
        Engine.Step(0.02f);
        Assert.Equal((State.Hunt, null), (ai.currentState, ai.victim));
        body.grabbed = true;
        body.onGrabbedPlayerAvatar = Host.Me;
        body.onGrabbed.Invoke();
        Assert.Equal((State.Coil, Host.Me, true), (ai.currentState, ai.victim, ai.provoked));

        // Hunting the host and held by his gaze: his touch is punished.
        ai = Host.Level("[Audio]", "Whispers = false");
        Host.Place(ai, new Vector3(0f, 0f, 2.5f), Vector3.back);
        Host.Look(Host.Me, new Vector3(0f, 1.5f, 2.5f));
        Wait(() => ai.currentState == State.Hunt && ai.frozen, 2f);
        ai.enemy.Rigidbody.onTouchPlayerAvatar = Host.Me;
        ai.enemy.Rigidbody.onTouchPlayer.Invoke();
        Assert.Equal((State.Coil, Host.Me, true), (ai.currentState, ai.victim, ai.provoked));
    }
}
