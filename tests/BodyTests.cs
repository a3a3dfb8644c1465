// Jobs 16 to 18 (visuals, sounds, neck) and the stair assist that moves the body.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Dalvitro.Tests;

public class BodyTests
{
    [Fact]
    public void DecksPlayEachClipOnceInShuffledOrderNeverTwiceRunning()
    {
        // The clips are one bare "lg_tell", three numbered tells and a single bite, each 0.1 s
        // long (4410 samples at 44100 Hz).
        Host.Reset();
        Host.LoadPlugins();
        var clips = new[] { "lg_tell", "lg_tell1", "lg_tell2", "lg_tell3", "lg_bite" }
            .ToDictionary(n => n, n => AudioClip.Create(n, 4410, 1, 44100, false));
        LgSounds.Load(clips);

        // The bare name only stands in when there is no numbered clip.
        Assert.Equal(3, LgSounds.Count(Bank.Tell));
        // There are 60 draws from a deck of 3, which is 20 full rounds. The check also covers the
        // boundary between rounds, so a reshuffle may not start with the clip that ended the last
        // round.
        var draws = Enumerable.Range(0, 60).Select(_ => LgSounds.Next(Bank.Tell)).ToList();
        for (int i = 1; i < draws.Count; i++) Assert.NotEqual(draws[i - 1], draws[i]);
        var rounds = Enumerable.Range(0, 20).Select(r => draws.Skip(3 * r).Take(3).ToList()).ToList();
        // Each round, once sorted, must be exactly 0, 1, 2, so every clip plays once per round.
        Assert.All(rounds, r => Assert.Equal(new[] { 0, 1, 2 }, r.OrderBy(x => x)));
        // At least two different round orders show that the deck is reshuffled and not replayed in
        // a fixed order.
        Assert.True(rounds.Select(r => string.Join(",", r)).Distinct().Count() > 1);

        // A lone clip repeats; an empty bank plays nothing.
        Assert.Equal(new[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(_ => LgSounds.Next(Bank.Bite)));
        // No Door clips were loaded, so Next gives -1 and Play returns null.
        Assert.Equal(-1, LgSounds.Next(Bank.Door));
        Assert.Null(LgSounds.Play(Bank.Door, Vector3.zero));
    }

    /// <summary>
    /// Bones are found by path under the neck bone of the model, for example "head" or "head/jaw".
    /// </summary>
    static Transform Bone(LgAI ai, string path) => ai.visuals.transform.Find("Lg/Model/hips/spine/chest/neck/" + path);

    /// <summary>A level whose creature roams unseen: the host looks up, away from every spawn point and place.</summary>
    static LgAI Roaming(params string[] config)
    {
        var ai = Host.Level(config);
        Host.Look(Host.Me, new Vector3(0f, 9f, 0.1f));
        // The 5 s limit only bounds the wait; the result is not checked here.
        Host.RunUntil(() => ai.currentState == LgAI.State.Roam, 5f);
        return ai;
    }


    [Fact]
    public void WatchedHeIsHeldTrackedAndGlowsTwitchesAfter5sAndLetsGoPast3m()
    {
        var ai = Roaming();
        var v = ai.visuals;
        var eye = v.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[1];
        // The creature stands 6 m ahead facing sideways while the host still looks up, so nothing
        // should be watched yet.
        Host.Place(ai, new Vector3(0f, 0f, 6f), Vector3.right);
        Engine.Run(0.5f);
        // An unwatched creature has no target and its eye material (slot 1) gives no emission.
        Assert.Equal((null, 0f), (ai.target, eye.GetColor("_EmissionColor").maxColorComponent));

        // The host looks one unit below the eye, which still counts as watching and freezes him
        // with the host as target.
        Host.Look(Host.Me, v.EyePosition + Vector3.down);
        Engine.Run(1f);
        Assert.Equal((true, Host.Me), (ai.frozen, ai.target));
        Assert.True(eye.GetColor("_EmissionColor").maxColorComponent > 1.5f);
        var head = Bone(ai, "head");
        // Only the horizontal directions are compared, so the head must turn within 15 degrees
        // toward the host's vision point, whatever its pitch.
        var toMe = Vector3.ProjectOnPlane(Host.Me.PlayerVisionTarget.VisionTransform.position - head.position, Vector3.up);
        Assert.True(Vector3.Angle(Vector3.ProjectOnPlane(head.forward, Vector3.up), toMe) < 15f);

        var held = v.transform.position;
        // A 2 m teleport while held leaves the visuals where they were.
        ai.enemy.EnemyTeleported(held + Vector3.right * 2f);
        Engine.Step(0.02f);
        Assert.Equal(held, v.transform.position);
        // A twitch rattles the head with the settle sound at 0.35 of its volume.
        bool Twitch() => GameObject.all.Any(g => g.name.StartsWith("Sound lg_settle") && g.GetComponent<AudioSource>().volume < 0.3f);
        // The two waits split the time: no twitch in the first 3.9 s, then one within the next 5
        // s, which puts the first twitch around 5 s after the freeze.
        Assert.False(Host.RunUntil(Twitch, 3.9f));
        Assert.True(Host.RunUntil(Twitch, 5f));

        // At 3.5 m the pull exceeds the 3 m leash, so the visuals follow the body.
        ai.enemy.EnemyTeleported(held + Vector3.right * 3.5f);
        Engine.Step(0.02f);
        Assert.Equal(held + Vector3.right * 3.5f, v.transform.position);
    }

    [Fact]
    public void TheStrikeBendsHeadAndNeckToTheFaceSnapsTheJawAndOnlyTheVictimsOwnScreenReacts()
    {
        // The same strike is run twice: once with the host as victim and once with the other
        // player, to tell local screen effects from remote ones.
        foreach (var mine in new[] { true, false })
        {
            var ai = Roaming();
            var victim = mine ? Host.Me : Host.Other;
            // The creature is placed 2.5 m behind the victim, facing the victim's back.
            var at = victim.transform.position + Vector3.back * 2.5f;
            Host.Place(ai, at, Vector3.forward);
            Host.Look(Host.Me, Vector3.forward * 9f);
            Assert.Equal(at, ai.visuals.transform.position);
            var v = ai.visuals.neck.GetComponent<MeshFilter>().sharedMesh.vertices;
            // Ring k is the average of that ring's 13 vertices in world space. Ring 0 is the base,
            // ring 33 the tip and ring 17 the middle.
            Vector3 Ring(int k) => ai.visuals.neck.transform.TransformPoint(Enumerable.Range(13 * k, 13).Aggregate(Vector3.zero, (s, i) => s + v[i]) / 13f);
            float light = 1f, offRoute = 0f, open = 0f, shut = 99f, offFace = 0f;
            Host.Sight(ai, victim);
            // At most 150 steps of 0.02 s gives 3 s, and the loop ends early once the creature
            // retracts.
            for (int i = 0; i < 150 && ai.currentState != LgAI.State.Retract; i++)
            {
                Engine.Step(0.02f);
                v = ai.visuals.neck.GetComponent<MeshFilter>().sharedMesh.vertices;
                // The lowest flashlight intensity seen is kept, so a dip at any moment of the
                // strike counts.
                light = Mathf.Min(light, Host.Me.flashlightController.spotlight.intensity);
                if (ai.currentState != LgAI.State.Face) continue;
                // At the face the neck is the route's whole curve, and the eye is on the victim's face point.
                LgAI.RouteControls(ai.route, Ring(0), Ring(33), LgAI.LookFlat(victim), ai.visuals.BodyForward, out var c1, out var c2);
                // The middle ring must lie within 0.05 m of the curve's point at t = 17/33, using
                // the same control points the creature computes.
                offRoute = Mathf.Max(offRoute, Vector3.Distance(Ring(17), LgNeck.Bezier(Ring(0), c1, c2, Ring(33), 17f / 33f)));
                offFace = Mathf.Max(offFace, Vector3.Distance(ai.visuals.EyePosition, LgAI.FacePoint(victim))
                    + Vector3.Distance(Ring(33), Bone(ai, "head").position));
                // The jaw's bend from rest is sampled in two windows of the state clock: opening
                // at 0.5 to 0.62 s, where it must exceed 35 degrees, and shutting at 0.68 to 0.77
                // s, where it must fall below 8.
                float jaw = Quaternion.Angle(Quaternion.identity, Bone(ai, "head/jaw").localRotation), clock = ai.StateClock;
                if (clock > 0.5f && clock < 0.62f) open = Mathf.Max(open, jaw);
                if (clock > 0.68f && clock < 0.77f) shut = Mathf.Min(shut, jaw);
            }
            Assert.True(offRoute < 0.05f && offFace < 0.1f, $"{offRoute} {offFace}");
            Assert.True(open > 35f && shut < 8f, $"jaw {open} {shut}");
            // Camera aim, zoom, slowdown, shake and flashlight dimming must all happen when the
            // host is the victim and none of them when the other player is.
            Assert.Equal(mine, Vector3.Distance(CameraAim.Instance.aimPosition, LgAI.FacePoint(victim)) < 0.1f);
            Assert.Equal((mine, mine, mine, mine, mine), (CameraAim.Instance.aimCount > 0, CameraZoom.Instance.zoomCount > 0,
                PlayerController.instance.overrideSpeedCount > 0, GameDirector.instance.CameraShake.shakes > 0, light < 0.5f));
        }
    }

    [Fact]
    public void PoseSlotsAgreeForOneViewAndDifferBetweenTwo()
    {
        // Only two Dalvitro creatures spawn, which gives two views to compare.
        Host.Scene(true, "[Debug]", "OnlyDalvitroSpawns = true", "OnlyDalvitroCount = 2");
        Host.Look(Host.Me, new Vector3(0f, 9f, 0.1f));
        Engine.Step(0.02f);
        LevelGenerator.Instance.Generate();
        var views = EnemyDirector.instance.enemiesSpawned.Select(p => p.Enemy.GetComponent<LgAI>().visuals).ToArray();
        Host.RunUntil(() => views.All(v => v.ai.currentState == LgAI.State.Roam), 5f);
        var animators = views.Select(v => v.transform.Find("Lg/Model").GetComponent<Animator>()).ToArray();
        double start = Time.timeAsDouble;

        // Each run is a peer that starts showing him at the same network time: 2.2 s, four slots, a pose a frame.
        int[][] Run()
        {
            // Each run rewinds the clock to the same start and re-enables every view, so both runs
            // begin from the same network time.
            Time.timeAsDouble = start;
            foreach (var v in views) { v.enabled = false; v.enabled = true; }
            var poses = new[] { new int[110], new int[110] };
            // 110 frames of 0.02 s cover 2.2 s. Each frame records which of the states P0 to P9
            // each animator shows, and First throws if none matches.
            for (int f = 0; f < 110; f++)
            {
                Engine.Step(0.02f);
                for (int k = 0; k < 2; k++)
                    poses[k][f] = Enumerable.Range(0, 10).First(i => animators[k].GetCurrentAnimatorStateInfo(0).IsName("P" + i));
            }
            return poses;
        }

        var first = Run();
        var second = Run();
        // Two runs from the same time must give identical poses, and the two creatures must differ
        // from each other.
        Assert.Equal(first, second);
        Assert.NotEqual(first[0], first[1]);
        // A single creature must change pose at least once within the 2.2 s.
        Assert.True(first[0].Distinct().Count() > 1);
    }

    [Fact]
    public void TheHurtFlashReachesEveryMaterialAndAStarersBlinkGlitchesTheScreenBeforeTheStrike()
    {
        // StareLimit = 2 sets how long a stare lasts before he blinks.
        var ai = Roaming("[Gaze]", "StareLimit = 2");
        var materials = ai.visuals.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials;
        ai.enemy.Health.Hurt(10, Vector3.forward);
        Engine.Step(0.02f);
        // One step after the hurt every material shows an overlay of 0.9, and 0.3 s later it has
        // faded to exactly 0.
        Assert.All(materials, m => Assert.Equal(0.9f, m.GetFloat("_ColorOverlayAmount"), 0.001f));
        Engine.Run(0.3f);
        Assert.All(materials, m => Assert.Equal(0f, m.GetFloat("_ColorOverlayAmount")));

        // He faces back toward the host 6 m away and the host stares at his eye. The screen glitch
        // must come within 4 s, while the host is his target and before any strike.
        Host.Place(ai, new Vector3(0f, 0f, 6f), Vector3.back);
        Host.Look(Host.Me, ai.visuals.EyePosition);
        Assert.True(Host.RunUntil(() => CameraGlitch.Instance.shortPlays > 0, 4f));
        Assert.Equal(Host.Me, ai.target);
        Assert.False(ai.Striking);
    }

    [Fact]
    public void SoundsPlayAtTheBankVolumeTimesTheSettingFromTheHeadOrTheGivenPoint()
    {
        var ai = Host.Level("[Audio]", "Volume = 0.5");
        AudioSource Last(string clip) => GameObject.all.Last(g => g.name.StartsWith("Sound " + clip)).GetComponent<AudioSource>();
        ai.enemy.Health.Hurt(10, Vector3.forward);
        var hurt = Last("lg_hurt");
        // The hurt sound is the bank's 0.85 times the 0.5 setting, which is 0.425. It is fully 3D
        // and left unparented at the eye position.
        Assert.Equal((0.85f * 0.5f, 1f, null, ai.visuals.EyePosition),
            (hurt.volume, hurt.spatialBlend, hurt.transform.parent, hurt.transform.position));

        // He stands 2.5 m behind the host facing forward, and with sight given he should reach
        // Coil within 3 s.
        Host.Place(ai, new Vector3(0f, 0f, -2.5f), Vector3.forward);
        Host.Sight(ai, Host.Me);
        Assert.True(Host.RunUntil(() => ai.currentState == LgAI.State.Coil, 3f));
        // The tell is a little louder for its own victim.
        var tell = Last("lg_tell");
        // The tell is the bank's 1.15 times 0.5, which is 0.575, and it is attached to killLook.
        Assert.Equal((1.15f * 0.5f, 1f, ai.visuals.killLook), (tell.volume, tell.spatialBlend, tell.transform.parent));
    }

    [Fact]
    public void TheNeckLaysA34By13TubeAlongTheCurveThinningAsItStretches()
    {
        Host.Reset();
        var neck = new GameObject("Neck").AddComponent<LgNeck>();
        var mesh = neck.GetComponent<MeshFilter>().sharedMesh;

        float MidRadius(Vector3 end)
        {
            // The curve is a straight line from the origin to end, with control points at its
            // thirds.
            neck.Build(Vector3.zero, end / 3f, end * 2f / 3f, end, 1f, Vector3.back);
            var v = mesh.vertices;
            // There are 34 rings of 13 vertices, 442 in all. The first vertex of ring 0 and of
            // ring 33 must sit within 0.1 m of the two ends.
            Assert.Equal(34 * 13, v.Length);
            Assert.True((v[0] - Vector3.zero).magnitude < 0.1f && (v[33 * 13] - end).magnitude < 0.1f);
            var center = LgNeck.Bezier(Vector3.zero, end / 3f, end * 2f / 3f, end, 17f / 33f);
            // The radius is the mean distance of ring 17's vertices from the curve point at t =
            // 17/33.
            return Enumerable.Range(17 * 13, 13).Average(i => (v[i] - center).magnitude);
        }

        // There are 33 gaps between rings, 12 quads around each and 6 indices per quad, which
        // gives 2376 indices.
        Assert.Equal(33 * 12 * 6, mesh.triangles.Length);
        // At a 0.2 m length the middle radius lies between 0.046 and 0.07 m. Stretched to 2.4 m it
        // must drop below 80% of that.
        float rest = MidRadius(Vector3.up * 0.2f), stretched = MidRadius(Vector3.up * 2.4f);
        Assert.InRange(rest, 0.046f, 0.07f);
        Assert.True(stretched < rest * 0.8f);
    }

    [Fact]
    public void StairAssistLiftsTheBodyUpALowStepButNotAWallOrAFlatFloor()
    {
        var ai = Host.Level();
        Host.Place(ai, new Vector3(-20f, 0f, 0f), Vector3.forward);
        var rb = ai.enemy.Rigidbody.rb;

        float Lift(Vector3 size)
        {
            // The box stands on the floor (centre at half its height) 0.8 m ahead of the creature,
            // spanning z from 0.5 to 1.1. It is destroyed straight after the tick so each call
            // tests one obstacle.
            var box = GameContent.Wall(new Vector3(-20f, size.y / 2f, 0.8f), size);
            rb.linearVelocity = Vector3.zero;
            ai.enemy.NavMeshAgent.AgentVelocity = Vector3.forward * 3f;
            StairAssist.FixedTick(ai.enemy, 0.76f, 0.3f);
            Object.DestroyImmediate(box.gameObject);
            return rb.linearVelocity.y;
        }

        // A 0.2 m step gives an upward speed between 1.1 and 1.3. A 3 m wall and a 0.01 m sliver
        // on the floor both leave it at 0.
        Assert.InRange(Lift(new Vector3(2f, 0.2f, 0.6f)), 1.1f, 1.3f);
        Assert.Equal(0f, Lift(new Vector3(2f, 3f, 0.6f)));
        Assert.Equal(0f, Lift(new Vector3(2f, 0.01f, 0.01f)));
    }
}
