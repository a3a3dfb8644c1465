// Stand-in for Unity's Transform: local pose, world pose through the parent chain, and the hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new();
    Transform p;

    internal Transform() { }

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 position
    {
        get => p is null ? localPosition : p.TransformPoint(localPosition);
        set => localPosition = p is null ? value : p.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => p is null ? localRotation : p.rotation * localRotation;
        set => localRotation = p is null ? value : Quaternion.Inverse(p.rotation) * value;
    }

    /// <summary>
    /// The scales of the chain are multiplied axis by axis with rotations ignored, so under a
    /// rotated, unevenly scaled parent this can differ from Unity, which derives lossyScale from
    /// the world matrix.
    /// </summary>
    public Vector3 lossyScale => p is null ? localScale : Vector3.Scale(p.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 up => rotation * Vector3.up;
    public Vector3 right => rotation * Vector3.right;

    public Transform parent { get => p; set => SetParent(value); }

    public Transform root
    {
        get { var t = this; while (t.p is not null) t = t.p; return t; }
    }

    public int childCount => children.Count;
    public Transform GetChild(int index) => children[index];
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
            if ((t = t.children.Find(c => c.name == part)) is null) return null;
        return t;
    }

    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.p)
            if (t == parent) return true;
        return false;
    }

    public void SetParent(Transform parent) => SetParent(parent, true);

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        var (pos, rot, scale) = (position, rotation, lossyScale);
        Link(parent);
        if (worldPositionStays)
        {
            SetPositionAndRotation(pos, rot);
            var ps = parent is null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        go.Refresh();
    }

    internal void Link(Transform parent)
    {
        p?.children.Remove(this);
        p = parent;
        parent?.children.Add(this);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    public Vector3 TransformPoint(Vector3 position)
    {
        var q = localRotation * Vector3.Scale(localScale, position) + localPosition;
        return p is null ? q : p.TransformPoint(q);
    }

    public Vector3 InverseTransformPoint(Vector3 position)
    {
        var q = Quaternion.Inverse(localRotation) * ((p is null ? position : p.InverseTransformPoint(position)) - localPosition);
        return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
    }

    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
}
