// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour, with the life cycle (Awake, OnEnable, OnDisable, OnDestroy).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class GameObject : Object
{
    internal static readonly List<GameObject> all = new();
    internal readonly List<Component> components = new();
    internal bool keep;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        all.Add(this);
    }

    public Transform transform { get; }
    public GameObject gameObject => this;
    public int layer { get; set; }
    /// <summary>
    /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in the
    /// project's tag settings.
    /// </summary>
    public string tag { get; set; } = "Untagged";
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.go.activeInHierarchy);
    public bool CompareTag(string tag) => this.tag == tag;

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        Refresh();
    }

    internal void Attach(Component c)
    {
        c.go = this;
        components.Add(c);
    }

    // Brings every component below this object in line with its activity: Awake, OnEnable, OnDisable as due.
    internal void Refresh()
    {
        foreach (var c in components.ToArray()) c.Refresh();
        foreach (var t in transform.children.ToArray()) t.go.Refresh();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type componentType)
    {
        foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var need in new[] { r.m_Type0, r.m_Type1 })
                if (need is not null && GetComponent(need) is null) AddComponent(need);
        var c = (Component)Activator.CreateInstance(componentType, true);
        Attach(c);
        c.Refresh();
        return c;
    }

    public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

    public T GetComponent<T>()
    {
        foreach (var c in components) if (c is T t) return t;
        return default;
    }

    public T[] GetComponents<T>() => components.OfType<T>().ToArray();

    // This object first, then its children depth first; inactive objects (and what is under them) only when asked.
    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.children.ToArray())
            foreach (var g in child.go.Tree(includeInactive)) yield return g;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        foreach (var g in Tree(includeInactive))
            if (g.GetComponent<T>() is T t) return t;
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = transform; t is not null; t = t.parent)
            if ((includeInactive || t.go.activeInHierarchy) && t.go.GetComponent<T>() is T c) return c;
        return default;
    }

    internal override void Kill()
    {
        var tree = Tree(true).ToList();
        var comps = tree.SelectMany(g => g.components).ToList();
        foreach (var c in comps) c.dying = true;
        try
        {
            foreach (var c in comps)
                if (c is Behaviour b && b.live) { b.live = false; c.Send("OnDisable"); }
            foreach (var c in comps)
                if (c.awoken) c.Send("OnDestroy");
        }
        finally
        {
            foreach (var c in comps) c.destroyed = true;
            foreach (var g in tree) { g.destroyed = true; all.Remove(g); }
            transform.Link(null);
        }
    }
}

public class Component : Object
{
    internal GameObject go;
    internal bool awoken, dying;

    public GameObject gameObject => go;
    public Transform transform => go.transform;
    public string tag { get => go.tag; set => go.tag = value; }
    public bool CompareTag(string tag) => go.tag == tag;
    public T GetComponent<T>() => go.GetComponent<T>();
    public T[] GetComponents<T>() => go.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);

    internal void Send(string message)
    {
        if (this is MonoBehaviour) Engine.Call(this, message);
    }

    internal virtual void Refresh()
    {
        if (awoken || dying || !go.activeInHierarchy) return;
        awoken = true;
        Send("Awake");
        OnAwake();
    }

    internal virtual void OnAwake() { }

    internal override void Kill()
    {
        // Destroying a Transform silently does nothing here, while Unity also refuses it but logs
        // an error.
        if (this is Transform) return;
        dying = true;
        try
        {
            if (this is Behaviour b && b.live) { b.live = false; Send("OnDisable"); }
            if (awoken) Send("OnDestroy");
        }
        finally
        {
            destroyed = true;
            go.components.Remove(this);
        }
    }
}

public class Behaviour : Component
{
    internal bool on = true, live, started;

    public bool enabled
    {
        get => on;
        set { on = value; Refresh(); }
    }

    public bool isActiveAndEnabled => live;

    internal override void Refresh()
    {
        base.Refresh();
        bool want = on && awoken && !dying && go.activeInHierarchy;
        if (want == live) return;
        live = want;
        Send(want ? "OnEnable" : "OnDisable");
    }
}

public class MonoBehaviour : Behaviour { }
