// Stand-in for Unity's physics queries: ray and sphere casts against BoxCollider boxes, LayerMask, Rigidbody (nothing is simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 center { get; set; }
    public Vector3 size { get; set; }
    public Vector3 extents => size * 0.5f;
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
}

public struct LayerMask
{
    static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null, "Player", "PhysGrabObject" };
    public int value { get; set; }
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (var n in layerNames)
            if (NameToLayer(n) is int l and >= 0) mask |= 1 << l;
        return mask;
    }
}

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    /// <summary>
    /// A collider that is not a BoxCollider gets a zero-size box at its transform's position here,
    /// unlike Unity, which reports its real world extent. A box's size is scaled by lossyScale but
    /// its rotation is ignored, so casts test an axis-aligned box where Unity tests the oriented
    /// one.
    /// </summary>
    public Bounds bounds => this is BoxCollider b ? new Bounds(b.transform.TransformPoint(b.center), Abs(Vector3.Scale(b.size, b.transform.lossyScale))) : new Bounds(transform.position, Vector3.zero);
    static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
}

public class Rigidbody : Component
{
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
    public bool isKinematic { get; set; }
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// The rotation is set at once here, unlike Unity, where MoveRotation takes effect in the next
    /// physics step.
    /// </summary>
    public void MoveRotation(Quaternion rot) => rotation = rot;
}

public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; internal set; }
    public Transform transform => collider is null ? null : collider.transform;
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);

    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.Count > 0 ? hits[0] : default;
        return hits.Count > 0;
    }

    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, 0, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
        int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
        Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

    static int Fill(List<RaycastHit> hits, RaycastHit[] results)
    {
        int n = Math.Min(hits.Count, results.Length);
        hits.CopyTo(0, results, 0, n);
        return n;
    }

    // Hits sorted by distance; a sphere of radius r is a ray against each box grown by r. As in Unity, a box the cast
    // starts inside is not hit.
    static List<RaycastHit> Cast(Vector3 origin, float r, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>();
        var dir = direction.normalized;
        if (dir.sqrMagnitude == 0) return hits;
        foreach (var g in GameObject.all)
        {
            if ((mask & (1 << g.layer)) == 0 || !g.activeInHierarchy) continue;
            foreach (var c in g.components)
            {
                // Only BoxCollider components can be hit in this stub; Unity also hits other
                // collider shapes.
                if (c is not BoxCollider box || !box.enabled || (box.isTrigger && q == QueryTriggerInteraction.Ignore)) continue;
                var b = box.bounds;
                var half = b.extents + Vector3.one * r;
                if (!Slab(origin - b.center, dir, half, out float t, out var normal) || t > maxDistance) continue;
                var at = origin + dir * t - b.center;
                var e = b.extents;
                var point = b.center + new Vector3(Math.Clamp(at.x, -e.x, e.x), Math.Clamp(at.y, -e.y, e.y), Math.Clamp(at.z, -e.z, e.z));
                hits.Add(new RaycastHit { point = point, normal = normal, distance = t, collider = box });
            }
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        return hits;
    }

    static bool Slab(Vector3 o, Vector3 d, Vector3 half, out float tmin, out Vector3 normal)
    {
        tmin = 0;
        normal = -d;
        float tmax = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            if (MathF.Abs(d[i]) < 1e-9f)
            {
                if (MathF.Abs(o[i]) > half[i]) return false;
                continue;
            }
            float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
            if (MathF.Min(t1, t2) > tmin)
            {
                tmin = MathF.Min(t1, t2);
                normal = Vector3.zero;
                normal[i] = -MathF.Sign(d[i]);
            }
            tmax = MathF.Min(tmax, MathF.Max(t1, t2));
            if (tmin > tmax) return false;
        }
        return tmin > 0;
    }
}
