/*
 * Rebuilds, at most every 0.05 seconds, a mesh of the liquid left in an upright cylinder in local
 * space, cut by a flat surface perpendicular to world up. CupMath.SurfacePlane finds the surface
 * for the current Remaining fraction. Each side quad and both end discs are then clipped against
 * that surface, and the points where their edges cross it are collected in rim to form the
 * liquid's top face. When Remaining has dropped since the last rebuild, droplets are emitted from
 * the top edge on the side tilted lowest.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalsaRia;

/// <summary>
/// Visual-only remaining-honey solid, clipped by the liquid surface as its carrier tilts.
/// </summary>
public sealed class BooLiquidVolume : MonoBehaviour
{
    public float Radius;
    public float Height;
    public float Remaining = 1f;

    private Mesh mesh;
    private float nextRefresh;
    private Vector3 previousUp = Vector3.zero;
    private float previousRemaining = -1f;
    private readonly List<Vector3> vertices = new(256);
    private readonly List<int> triangles = new(384);
    private readonly List<Vector3> rim = new(64);
    private readonly List<Vector3> polygon = new(32);

    private void Awake()
    {
        mesh = new Mesh { name = "Briririx clipped honey" };
        mesh.MarkDynamic();
        GetComponent<MeshFilter>().sharedMesh = mesh;
    }

    internal float Capacity()
    {
        Vector3 up = LocalUp();
        return CupMath.MaximumRetained(up.x, up.y, up.z, Radius, Height);
    }

    private void LateUpdate()
    {
        if (Time.time < nextRefresh)
            return;
        nextRefresh = Time.time + .05f;

        Vector3 up = LocalUp();
        // Skips the rebuild when neither the fill nor the tilt has changed noticeably;
        // previousRemaining starts at -1 so the first refresh always builds.
        if (Mathf.Abs(Remaining - previousRemaining) < .0001f && (up - previousUp).sqrMagnitude < .00001f)
            return;
        // Only decreases emit drops; a refill just redraws.
        if (previousRemaining > Remaining)
            EmitDrops(up, previousRemaining - Remaining);
        previousUp = up;
        previousRemaining = Remaining;

        vertices.Clear();
        triangles.Clear();
        rim.Clear();

        if (Remaining > .001f)
        {
            // Points p with dot(up, p) at or below this value are treated as liquid.
            float plane = CupMath.SurfacePlane(up.x, up.y, up.z, Radius, Height, Remaining);
            const int segments = 32;
            for (int i = 0; i < segments; i++)
            {
                float a0 = i * Mathf.PI * 2f / segments;
                float a1 = (i + 1) * Mathf.PI * 2f / segments;
                Vector3 p0 = new(Mathf.Cos(a0) * Radius, 0f, Mathf.Sin(a0) * Radius);
                Vector3 p1 = new(Mathf.Cos(a1) * Radius, 0f, Mathf.Sin(a1) * Radius);
                Vector3 h0 = p0 + Vector3.up * Height, h1 = p1 + Vector3.up * Height;
                ClipFace(new[] { p0, h0, h1, p1 }, up, plane);
            }
            var bottom = new Vector3[segments];
            var top = new Vector3[segments];
            for (int i = 0; i < segments; i++)
            {
                float a = i * Mathf.PI * 2f / segments;
                bottom[i] = new Vector3(Mathf.Cos(a) * Radius, 0f, Mathf.Sin(a) * Radius);
                // Top vertices are stored in reverse order so the top disc winds opposite to the
                // bottom one and the two caps face opposite ways.
                top[segments - 1 - i] = bottom[i] + Vector3.up * Height;
            }
            ClipFace(bottom, up, plane);
            ClipFace(top, up, plane);
            // A top face needs at least three crossing points; with fewer, no surface is drawn.
            if (rim.Count >= 3)
            {
                Vector3 center = Vector3.zero;
                foreach (var p in rim) center += p;
                center /= rim.Count;
                // Builds two axes perpendicular to up, switching the helper vector to right when
                // up is nearly vertical so the cross product does not vanish. Sorting by angle
                // around the centre turns rim points, gathered face by face, into an ordered loop
                // that AddFace can fan.
                Vector3 axisX = Vector3.Cross(up, Mathf.Abs(up.y) < .9f ? Vector3.up : Vector3.right).normalized;
                Vector3 axisZ = Vector3.Cross(up, axisX);
                rim.Sort((a, b) => Mathf.Atan2(Vector3.Dot(a - center, axisZ), Vector3.Dot(a - center, axisX))
                    .CompareTo(Mathf.Atan2(Vector3.Dot(b - center, axisZ), Vector3.Dot(b - center, axisX))));
                AddFace(rim);
            }
        }

        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
    }

    /// <summary>
    /// Clips one convex polygon to the half-space dot(up, p) &lt;= plane, keeping inside vertices
    /// and adding each edge's crossing point. Crossings also go into rim unless a point within
    /// 0.0001 is already there, because neighbouring faces share edges and produce the same point.
    /// </summary>
    private void ClipFace(IReadOnlyList<Vector3> source, Vector3 up, float plane)
    {
        polygon.Clear();
        for (int i = 0; i < source.Count; i++)
        {
            Vector3 a = source[i], b = source[(i + 1) % source.Count];
            float da = Vector3.Dot(up, a) - plane, db = Vector3.Dot(up, b) - plane;
            if (da <= 0f) polygon.Add(a);
            if ((da <= 0f) != (db <= 0f))
            {
                // da / (da - db) is where the signed distance reaches zero along a to b; for
                // example, da = -0.02 and db = 0.06 gives 0.25.
                Vector3 p = Vector3.LerpUnclamped(a, b, da / (da - db));
                polygon.Add(p);
                bool known = false;
                foreach (var q in rim)
                    if ((q - p).sqrMagnitude < .00000001f) { known = true; break; }
                if (!known) rim.Add(p);
            }
        }
        AddFace(polygon);
    }

    private Vector3 LocalUp()
    {
        Matrix4x4 worldToLocal = transform.localToWorldMatrix.transpose; // inverse rotation for this TRS.
        return worldToLocal.MultiplyVector(Vector3.up).normalized;
    }

    /// <summary>
    /// Appends the polygon's vertices and fans triangles from its first vertex, which is correct
    /// for convex faces; a face with fewer than three points adds vertices but no triangles.
    /// </summary>
    private void AddFace(IReadOnlyList<Vector3> face)
    {
        int first = vertices.Count;
        for (int i = 0; i < face.Count; i++)
            vertices.Add(face[i]);
        for (int i = 1; i < face.Count - 1; i++)
        {
            triangles.Add(first);
            triangles.Add(first + i);
            triangles.Add(first + i + 1);
        }
    }

    private void EmitDrops(Vector3 up, float loss)
    {
        // A horizontal part below 0.02 means the cup is nearly upright, so there is no low side to
        // pour from.
        float horizontal = Mathf.Sqrt(up.x * up.x + up.z * up.z);
        if (horizontal < .02f || BooHoneyDrop.Active >= 96)
            return;
        Vector3 outward = new(-up.x / horizontal, 0f, -up.z / horizontal);
        var point = transform.TransformPoint(outward * (Radius + .012f) + Vector3.up * Height);
        var material = GetComponent<MeshRenderer>().sharedMaterial;
        // One drop for each 0.025 of Remaining lost, kept between 1 and 4; for example, a loss of
        // 0.06 gives ceil(2.4) = 3.
        int count = Mathf.Clamp(Mathf.CeilToInt(loss * 40f), 1, 4);
        // The 96-drop cap is checked again before every spawn.
        for (int i = 0; i < count && BooHoneyDrop.Active < 96; i++)
            BooHoneyDrop.Create(point, transform.TransformDirection(outward) * .25f + Vector3.down * .12f, material);
    }

    private void OnDestroy()
    {
        if (mesh) Destroy(mesh);
    }
}
