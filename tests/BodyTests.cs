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
        Host.Reset();
        Host.LoadPlugins();
        var clips = new[] { "lg_tell", "lg_tell1", "lg_tell2", "lg_tell3", "lg_bite" }
            .ToDictionary(n => n, n => AudioClip.Create(n, 4410, 1, 44100, false));
        LgSounds.Load(clips);

        // The bare name only stands in when there is no numbered clip.
        Assert.Equal(3, LgSounds.Count(Bank.Tell));
        var draws = Enumerable.Range(0, 60).Select(_ => LgSounds.Next(Bank.Tell)).ToList();
        for (int i = 1; i < draws.Count; i++) Assert.NotEqual(draws[i - 1], draws[i]);
        var rounds = Enumerable.Range(0, 20).Select(r => draws.Skip(3 * r).Take(3).ToList()).ToList();
        Assert.All(rounds, r => Assert.Equal(new[] { 0, 1, 2 }, r.OrderBy(x => x)));
        Assert.True(rounds.Select(r => string.Join(",", r)).Distinct().Count() > 1);

        // A lone clip repeats; an empty bank plays nothing.
        Assert.Equal(new[] { 0, 0, 0 }, Enumerable.Range(0, 3).Select(_ => LgSounds.Next(Bank.Bite)));
        Assert.Equal(-1, LgSounds.Next(Bank.Door));
        Assert.Null(LgSounds.Play(Bank.Door, Vector3.zero));
    }

    [Fact]
    public void TheNeckLaysA34By13TubeAlongTheCurveThinningAsItStretches()
    {
        Host.Reset();
        var neck = new GameObject("Neck").AddComponent<LgNeck>();
        var mesh = neck.GetComponent<MeshFilter>().sharedMesh;

        float MidRadius(Vector3 end)
        {
            neck.Build(Vector3.zero, end / 3f, end * 2f / 3f, end, 1f, Vector3.back);
            var v = mesh.vertices;
            Assert.Equal(34 * 13, v.Length);
            Assert.True((v[0] - Vector3.zero).magnitude < 0.1f && (v[33 * 13] - end).magnitude < 0.1f);
            var center = LgNeck.Bezier(Vector3.zero, end / 3f, end * 2f / 3f, end, 17f / 33f);
            return Enumerable.Range(17 * 13, 13).Average(i => (v[i] - center).magnitude);
        }

        Assert.Equal(33 * 12 * 6, mesh.triangles.Length);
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
            var box = GameContent.Wall(new Vector3(-20f, size.y / 2f, 0.8f), size);
            rb.linearVelocity = Vector3.zero;
            ai.enemy.NavMeshAgent.AgentVelocity = Vector3.forward * 3f;
            StairAssist.FixedTick(ai.enemy, 0.76f, 0.3f);
            Object.DestroyImmediate(box.gameObject);
            return rb.linearVelocity.y;
        }

        Assert.InRange(Lift(new Vector3(2f, 0.2f, 0.6f)), 1.1f, 1.3f);
        Assert.Equal(0f, Lift(new Vector3(2f, 3f, 0.6f)));
        Assert.Equal(0f, Lift(new Vector3(2f, 0.01f, 0.01f)));
    }
}
