// Jobs 19 to 21: the host's test helpers (LgTestBoost, LgTestSpawns), set from the config file.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace Dalvitro.Tests;

public class HelperTests
{
    /// <summary>
    /// Health 250 and stamina 90 come from the config's Debug section. Setting InRoom before the
    /// first step puts the host in a networked room, which the UpdateHealthRPC check below depends
    /// on.
    /// </summary>
    [Fact]
    public void TheHostSetsHealthOncePerLevelAndStaminaEveryFrameAndSendsThemEvery3s()
    {
        Host.Level("[Debug]", "TestPlayerHealth = 250", "TestPlayerStamina = 90");
        PhotonNetwork.InRoom = true;
        var health = Host.Me.playerHealth;
        var controller = PlayerController.instance;
        Engine.Step(0.02f);
        // One 0.02 s step is enough for both current and maximum health to read 250 and for both
        // EnergyStart and EnergyCurrent to read 90.
        Assert.Equal((250, 250, 90f, 90f), (health.health, health.maxHealth, controller.EnergyStart, controller.EnergyCurrent));
        Assert.Contains(PhotonNetwork.Outbox, s => s.Method == "UpdateHealthRPC" && s.ViewID == health.photonView.ViewID);

        // Health drops from 250 to 200 and EnergyStart to 10. After 3.1 s, health is still 200, so
        // it is not set again within the level. EnergyStart is back at 90, so stamina is reapplied
        // every frame.
        health.HurtOther(50, Vector3.zero, false, 0);
        controller.EnergyStart = 10f;
        Engine.Run(3.1f);
        Assert.Equal((200, 90f), (health.health, controller.EnergyStart));
        // The first step plus the 3.1 s run cover about 3.12 s, which fits exactly two sends at a
        // 3 s interval. Each send carries code 157 and the configured 250 and 90, not the hurt
        // value of 200.
        var events = PhotonNetwork.Outbox.Where(s => s.Method == "RaiseEvent").ToList();
        Assert.Equal(2, events.Count);
        Assert.All(events, e => Assert.Equal(new object[] { (byte)157, new[] { 250, 90 } }, e.Args));
    }

    [Fact]
    public void AClientAppliesWhatTheHostSends()
    {
        Host.Level();
        PhotonNetwork.InRoom = true;
        // With player 2 as master client, this side is not the host, so the configured values are
        // never applied locally. Health stays at its default of 100.
        PhotonNetwork.SetMasterClient(new Player(2));
        Engine.Step(0.02f);
        Assert.Equal(100, Host.Me.playerHealth.health);

        // Another code, or content that is not two numbers, is not the host's.
        foreach (var (code, content, applied) in new (byte, int[], bool)[] { (156, new[] { 300, 70 }, false), (157, new[] { 300 }, false), (157, new[] { 300, 70 }, true) })
        {
            // The two rejected events are raised before the accepted one. Health reading 300 and
            // EnergyStart reading 70 can therefore only come from the third event, and each case
            // gets its own step to be received.
            PhotonNetwork.RaiseEvent(code, content, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
            Engine.Step(0.02f);
            Assert.Equal(applied, Host.Me.playerHealth.health == 300 && PlayerController.instance.EnergyStart == 70f);
        }
    }

    /// <summary>
    /// Counts live revolver copies by name, because Unity appends "(Clone)" to the name of every
    /// instantiated copy.
    /// </summary>
    static int Guns() => GameObject.all.Count(g => g.name == GameContent.RevolverName + "(Clone)");

    [Fact]
    public void TwoSecondsInTheRevolversLieInARowAheadOfTheHostOncePerLevel()
    {
        Host.Level("[Debug]", "TestGuns = 3");
        // No revolver exists at 1.9 s and all three exist by 2.1 s, so the spawn happens between
        // the two.
        Engine.Run(1.9f);
        Assert.Equal(0, Guns());
        Engine.Run(0.2f);
        // Sorting by x gives a fixed order for comparison. The expected row is three guns 0.6
        // apart, centred on x 0, at y 1 and z 1.5.
        var row = GameObject.all.Where(g => g.name == GameContent.RevolverName + "(Clone)").Select(g => g.transform.position).OrderBy(p => p.x);
        Assert.Equal(new[] { new Vector3(-0.6f, 1f, 1.5f), new Vector3(0f, 1f, 1.5f), new Vector3(0.6f, 1f, 1.5f) }, row);
        // Three more seconds add no revolvers, so the spawn runs once per level.
        Engine.Run(3f);
        Assert.Equal(3, Guns());
    }

    [Fact]
    public void TestGunsIsCappedAt10AndANonPositiveCountDoesNothing()
    {
        // Twelve guns are requested and ten appear.
        Host.Level("[Debug]", "TestGuns = 12");
        Engine.Run(2.1f);
        Assert.Equal(10, Guns());

        Host.Level("[Debug]", "TestGuns = 0");
        // With a count of 0, the "Test spawns" line never appears in the log over 3 s and no
        // revolver is made.
        Assert.DoesNotContain("Test spawns", Host.Log(() => Engine.Run(3f)));
        Assert.Equal(0, Guns());
    }

    [Fact]
    public void ADeadCreatureComesBackAfterTestRespawnTimeAndAVanishedOneKeepsItsOwn()
    {
        // Host.Level returns the creature's LgAI. TestRespawnTime is 5 s.
        var ai = Host.Level("[Debug]", "TestRespawnTime = 5");
        var parent = ai.enemy.EnemyParent;
        Host.Look(Host.Me, new Vector3(0f, 9f, 0.1f));
        Engine.Step(0.02f);
        ai.enemy.Health.Hurt(1000, Vector3.forward);
        Assert.False(parent.Spawned);
        // The creature is still gone at 4.9 s and back within another 0.7 s, so it respawns
        // between 4.9 s and 5.6 s after its death.
        Assert.False(Host.RunUntil(() => parent.Spawned, 4.9f));
        Assert.True(Host.RunUntil(() => parent.Spawned, 0.7f));

        // A punishing strike for a touch, then he vanishes for VanishTime (20 s).
        Assert.True(Host.RunUntil(() => ai.currentState == LgAI.State.Roam, 5f));
        // The creature is placed 2.5 units behind the origin, facing forward. The touch callback
        // is then fired by hand with the host as the touching avatar.
        Host.Place(ai, new Vector3(0f, 0f, -2.5f), Vector3.forward);
        ai.enemy.Rigidbody.onTouchPlayerAvatar = Host.Me;
        ai.enemy.Rigidbody.onTouchPlayer.Invoke();
        Assert.True(Host.RunUntil(() => !parent.Spawned, 4f));
        Engine.Run(2f);
        // The creature has vanished and roughly 2 s have passed since. A timer of 20 s minus that
        // time falls between 17 and 18, while the 5 s TestRespawnTime would fall far below this
        // range.
        Assert.InRange(parent.DespawnedTimer, 17f, 18f);
    }
}
