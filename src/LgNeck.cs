/*
 * Renders a ribbed, tapered tube along a cubic Bézier curve. Awake allocates a mesh of fixed
 * topology, 34 rings of 13 vertices with all triangles fixed, so Build has to run after Awake and
 * only ever moves vertices. Each Build samples the curve, measures the drawn length and derives
 * thinning and rib spacing from the stretch. It carries a reference frame from ring to ring and
 * writes local-space positions, normals and UVs. Bezier and BezierTangent are static helpers for
 * the curve itself.
 */
using System;
using UnityEngine;

namespace Dalvitro;

[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class LgNeck : MonoBehaviour
{
    /// <summary>
    /// 34 rings of 13 vertices give 442 vertices, and 33 ring gaps times 12 sides times 6 give 2376
    /// triangle indices.
    /// </summary>
    private const int Rings = 34;
    private const int Sides = 12;
    /// <summary>
    /// The drawn length divided by this gives the stretch factor used for thinning and rib spacing.
    /// </summary>
    private const float RestLength = 0.2f;
    private const float Radius = 0.046f;

    /// <summary>
    /// Base arc length between rib bumps, widened as the neck stretches.
    /// </summary>
    private const float VertebraSpacing = 0.055f;

    private Mesh? mesh;
    private Vector3[] verts = null!;
    private Vector3[] normals = null!;
    private Vector2[] uvs = null!;
    /// <summary>
    /// Reused by every Build call so the rebuild allocates nothing.
    /// </summary>
    private readonly Vector3[] centers = new Vector3[Rings];
    private readonly float[] along = new float[Rings];
    internal MeshRenderer Renderer { get; private set; } = null!;

    private void Awake()
    {
        Renderer = GetComponent<MeshRenderer>();
        mesh = new Mesh { name = "DalvitroNeck" };
        mesh.MarkDynamic();
        // Sides + 1 adds a seam vertex at a full turn, duplicating position s = 0 but with u = 1,
        // so the texture wraps without a jump.
        verts = new Vector3[Rings * (Sides + 1)];
        normals = new Vector3[verts.Length];
        uvs = new Vector2[verts.Length];
        var tris = new int[(Rings - 1) * Sides * 6];
        int t = 0;
        for (int r = 0; r < Rings - 1; r++)
        {
            for (int s = 0; s < Sides; s++)
            {
                // a and b sit on ring r and c and d on ring r + 1, so each side face gets two
                // triangles.
                int a = r * (Sides + 1) + s, b = a + 1, c = a + Sides + 1, d = c + 1;
                tris[t++] = a; tris[t++] = b; tris[t++] = c;
                tris[t++] = b; tris[t++] = d; tris[t++] = c;
            }
        }
        // The zeroed vertices are assigned before the triangles, because Unity rejects indices
        // beyond the current vertex count.
        mesh.vertices = verts;
        mesh.triangles = tris;
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    private void OnDestroy()
    {
        if (mesh) Destroy(mesh);
    }

    /// <summary>Rebuild the tube along a cubic Bézier spine. All four points are world space;
    /// <paramref name="upTo"/> draws only that fraction of the curve,
    /// and <paramref name="dorsal"/> orients the rings around the spine.</summary>
    internal void Build(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float upTo, Vector3 dorsal)
    {
        if (!mesh) return;
        // The lower bound keeps a little of the curve drawn even when 0 or a negative value is
        // passed.
        upTo = Mathf.Clamp(upTo, 0.02f, 1f);
        // Measure the length of the part that is actually drawn.
        float drawn = 0f;
        var prev = p0;
        for (int i = 0; i < Rings; i++)
        {
            // Samples are evenly spaced in t, not in distance. `along` holds the cumulative chord
            // length, which drives the ribs, flare and UVs.
            centers[i] = Bezier(p0, p1, p2, p3, upTo * i / (Rings - 1));
            if (i > 0) drawn += Vector3.Distance(prev, centers[i]);
            along[i] = drawn;
            prev = centers[i];
        }
        // With a drawn length of 0.6, stretch is 3. That gives thin = 1 − 0.38 × 2/11 ≈ 0.931 and
        // period = 0.055 × (1 + 0.9 × 2/14) ≈ 0.062.
        float stretch = Mathf.Clamp(drawn / RestLength, 1f, 25f);
        float thin = Mathf.Lerp(1f, 0.62f, Mathf.InverseLerp(1f, 12f, stretch));
        float period = VertebraSpacing * Mathf.Lerp(1f, 1.9f, Mathf.InverseLerp(1f, 15f, stretch));
        var tangent0 = (centers[1] - centers[0]).normalized;
        // When dorsal runs along the first tangent, world up and then world forward serve as
        // fallbacks.
        var frame = Vector3.ProjectOnPlane(dorsal, tangent0);
        if (frame.sqrMagnitude < 0.0001f) frame = Vector3.ProjectOnPlane(Vector3.up, tangent0);
        if (frame.sqrMagnitude < 0.0001f) frame = Vector3.ProjectOnPlane(Vector3.forward, tangent0);
        frame.Normalize();
        var world = transform;
        for (int i = 0; i < Rings; i++)
        {
            // The last ring reuses tangent0, which by then holds the previous ring's tangent.
            var tangent = i < Rings - 1 ? (centers[i + 1] - centers[i]).normalized : tangent0;
            if (tangent.sqrMagnitude < 1e-6f) tangent = tangent0;
            // Parallel-transport the frame along the spine so the rings cannot twist.
            frame = Vector3.ProjectOnPlane(frame, tangent);
            if (frame.sqrMagnitude < 1e-6f) frame = Vector3.ProjectOnPlane(Vector3.up, tangent);
            frame.Normalize();
            tangent0 = tangent;
            var right = Vector3.Cross(tangent, frame);
            float dist = along[i];
            float edge = Mathf.Min(dist, drawn - dist);
            // Flare is 1.35 at either end and decays with distance from the nearer end, to about
            // 1.13 at 0.05 away.
            float flare = 1f + 0.35f * Mathf.Exp(-edge / 0.05f);
            // Clipped to the positive half of the sine and raised to the sixth power, so it peaks
            // at 1 once per period and is zero half the time.
            float ribs = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * dist / period)), 6f);
            float ringRadius = Radius * thin * flare;
            for (int s = 0; s <= Sides; s++)
            {
                float a = 2f * Mathf.PI * s / Sides;
                float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                var n = frame * ca + right * sa;
                // A ridge on the frame side, raised further on each vertebra.
                float ridge = Mathf.Pow(Mathf.Max(0f, ca), 8f) * (0.25f + 0.55f * ribs);
                // Two cords running either side of the opposite side.
                float fromBack = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, 180f)) * Mathf.Deg2Rad;
                float groove = 0.1f * Mathf.Exp(-Mathf.Pow((fromBack - 0.55f) / 0.2f, 2f));
                float rad = ringRadius * (1f + ridge + groove + 0.06f * ribs);
                int idx = i * (Sides + 1) + s;
                // The mesh is in the neck's local space, so the world-space ring points and
                // normals are converted through its transform.
                verts[idx] = world.InverseTransformPoint(centers[i] + n * rad);
                normals[idx] = world.InverseTransformDirection(n);
                // v advances 3 per world unit of arc length.
                uvs[idx] = new Vector2(s / (float)Sides, dist * 3f);
            }
        }
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        // Bounds are recomputed so culling follows the moved vertices.
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Cubic Bernstein form: t = 0 gives a, t = 1 gives d, and t = 0.5 gives (a + 3b + 3c + d) / 8.
    /// </summary>
    internal static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        float i = 1f - t;
        return i * i * i * a + 3f * i * i * t * b + 3f * i * t * t * c + t * t * t * d;
    }

    internal static Vector3 BezierTangent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
    {
        float i = 1f - t;
        // The derivative of the curve, normalized. It becomes a zero vector where the derivative
        // vanishes, such as at an end whose control point coincides with it.
        return (3f * i * i * (b - a) + 6f * i * t * (c - b) + 3f * t * t * (d - c)).normalized;
    }
}
