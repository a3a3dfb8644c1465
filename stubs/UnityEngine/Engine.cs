// Stand-in for Unity's player loop (Engine: the host steps frames and loads scenes) and for its Time.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float fixedDeltaTime { get; internal set; } = 0.02f;
    public static float time => (float)timeAsDouble;
    public static double timeAsDouble { get; internal set; }
    internal const double Tolerance = 1e-6;
}

public static class Engine
{
    internal static readonly List<(Object obj, double due)> pending = new();
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();
    static readonly string[] loop = { "FixedUpdate", "Update", "LateUpdate" };

    // A message is a parameterless method of that name, of any access, declared on the type or a base.
    internal static void Call(Component target, string message)
    {
        var key = (target.GetType(), message);
        if (!messages.TryGetValue(key, out var m))
        {
            for (var t = key.Item1; m is null && t is not null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[key] = m;
        }
        m?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public static void Step(float dt)
    {
        // FixedUpdate runs exactly once per step here, with fixedDeltaTime set equal to dt,
        // whereas Unity runs FixedUpdate zero or more times per frame on its own fixed interval.
        Time.deltaTime = Time.fixedDeltaTime = dt;
        Time.timeAsDouble += (double)(decimal)dt; // dt as written: 50 steps of 0.02f make 1 s
        var behaviours = new List<MonoBehaviour>();
        foreach (var g in GameObject.all)
            foreach (var c in g.components)
                if (c is MonoBehaviour b && b.live) behaviours.Add(b);
        try
        {
            foreach (var b in behaviours)
                if (b.live && !b.started) { b.started = true; b.Send("Start"); }
            foreach (var message in loop)
            {
                if (message == "LateUpdate")
                    foreach (var a in Animators()) a.Animate();
                foreach (var b in behaviours)
                    if (b.live && b.started) b.Send(message);
            }
        }
        finally
        {
            DestroyPending();
        }
    }

    static List<Animator> Animators()
    {
        var list = new List<Animator>();
        foreach (var g in GameObject.all)
            foreach (var c in g.components)
                if (c is Animator a && a.isActiveAndEnabled) list.Add(a);
        return list;
    }

    public static void Run(float seconds)
    {
        for (int i = 0, n = (int)Math.Ceiling(seconds / 0.02 - 1e-6); i < n; i++) Step(0.02f);
    }

    public static void LoadScene()
    {
        DestroyPending();
        foreach (var g in GameObject.all.ToArray())
            if (g.transform.parent is null && !g.keep) Object.DestroyImmediate(g);
    }

    static void DestroyPending()
    {
        for (int i = 0; i < pending.Count;)
        {
            var (obj, due) = pending[i];
            if (due > Time.timeAsDouble + Time.Tolerance) { i++; continue; }
            pending.RemoveAt(i);
            Object.DestroyImmediate(obj);
        }
    }
}
