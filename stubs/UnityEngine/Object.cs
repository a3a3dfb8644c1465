// Stand-in for Unity's Object (null once destroyed, Destroy, Instantiate, DontDestroyOnLoad), ScriptableObject, HideFlags and the field/class attributes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine;

public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }

[AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    public Type m_Type0, m_Type1;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
}

public class Object
{
    string ownName = "";
    internal bool destroyed;

    public string name
    {
        get => this is Component c ? c.go.name : ownName;
        set { if (this is Component c) c.go.name = value; else ownName = value; }
    }

    public HideFlags hideFlags { get; set; }
    public override string ToString() => $"{name} ({GetType().FullName})";

    static bool Dead(Object o) => o is null || o.destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    internal virtual void Kill() => destroyed = true;

    public static void DestroyImmediate(Object obj)
    {
        if (obj) obj.Kill();
    }

    public static void Destroy(Object obj, float t = 0)
    {
        if (obj) Engine.pending.Add((obj, Time.timeAsDouble + t));
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.go;
        // Any object in a hierarchy marks its root as kept here, while Unity applies
        // DontDestroyOnLoad only to root GameObjects and only warns for others.
        if (go is not null) go.transform.root.go.keep = true;
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        var o = Source(original);
        return Clone(original, null, true, o.transform.position, o.transform.rotation);
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var o = Source(original);
        return Clone(original, parent, worldPositionStays, o.transform.position, o.transform.rotation);
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, true, position, rotation);

    static GameObject Source(Object original) => original as GameObject ?? ((Component)original).go;

    static T Clone<T>(T original, Transform parent, bool setWorld, Vector3 position, Quaternion rotation) where T : Object
    {
        var map = new Dictionary<Object, Object>();
        var root = Copy(Source(original), map);
        foreach (var (from, to) in map)
            if (from is Component c) Fill(c, (Component)to, map);
        root.name += "(Clone)";
        root.transform.Link(parent);
        if (setWorld) root.transform.SetPositionAndRotation(position, rotation);
        root.Refresh();
        return (T)map[original];
    }

    static GameObject Copy(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
        go.activeSelf = src.activeSelf;
        map[src] = go;
        map[src.transform] = go.transform;
        foreach (var c in src.components)
            if (c is not Transform)
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
        foreach (var child in src.transform.children) Copy(child.go, map).transform.Link(go.transform);
        return go;
    }

    static readonly Dictionary<Type, List<FieldInfo>> copied = new();

    // A script (declared outside the stand-ins) copies what Unity serialises; a stand-in copies all its own state.
    static List<FieldInfo> CopiedFields(Type type)
    {
        if (copied.TryGetValue(type, out var list)) return list;
        bool script = type.Assembly != typeof(Object).Assembly;
        list = new List<FieldInfo>();
        for (var t = type; t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!script || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute))) list.Add(f);
        return copied[type] = list;
    }

    static void Fill(Component from, Component to, Dictionary<Object, Object> map)
    {
        if (from is Transform ft)
        {
            var tt = (Transform)to;
            (tt.localPosition, tt.localRotation, tt.localScale) = (ft.localPosition, ft.localRotation, ft.localScale);
            return;
        }
        if (from is Behaviour fb) ((Behaviour)to).on = fb.on;
        foreach (var f in CopiedFields(from.GetType())) f.SetValue(to, Map(f.GetValue(from), map));
    }

    static object Map(object v, Dictionary<Object, Object> map)
    {
        switch (v)
        {
            case Object o: return map.TryGetValue(o, out var n) ? n : o;
            // A UnityEvent becomes a new empty instance and loses its persistent listeners,
            // whereas Unity's Instantiate copies them with the other serialised fields.
            case UnityEvent e: return Activator.CreateInstance(e.GetType());
            case Array a:
                var arr = (Array)a.Clone();
                for (int i = 0; i < arr.Length; i++) arr.SetValue(Map(a.GetValue(i), map), i);
                return arr;
            case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                var list = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) list.Add(Map(x, map));
                return list;
            // Other reference values, such as instances of serialisable classes, are shared with
            // the original here, while Unity gives the clone its own deep copy of them.
            default: return v;
        }
    }
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    /// <summary>
    /// No Awake or OnEnable message reaches the new instance here, unlike Unity's
    /// ScriptableObject.CreateInstance, which sends both.
    /// </summary>
    public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
}
