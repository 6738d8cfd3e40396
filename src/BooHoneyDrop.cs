/*
 * Spawns short-lived cosmetic droplets that fall under gravity and destroy themselves after 0.55
 * seconds. A static counter is raised in Create and lowered on destroy, so callers can cap how
 * many exist at once.
 */
using UnityEngine;

namespace CalsaRia;

/// <summary>
/// Strictly cosmetic droplet. It has no Unity collider.
/// </summary>
public sealed class BooHoneyDrop : MonoBehaviour
{
    private static int active;
    internal static int Active => active;
    private static Mesh geometry;
    private Vector3 velocity;
    private float expires;

    internal static void Create(Vector3 point, Vector3 speed, Material material)
    {
        // Built on first use and then shared by every droplet through sharedMesh.
        if (!geometry)
        {
            geometry = new Mesh { name = "Briririx honey droplet" };
            geometry.vertices = new[] { Vector3.up, Vector3.down, Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
            geometry.triangles = new[] { 0, 4, 2, 0, 3, 4, 0, 5, 3, 0, 2, 5, 1, 2, 4, 1, 4, 3, 1, 3, 5, 1, 5, 2 };
            geometry.RecalculateNormals();
            geometry.RecalculateBounds();
        }

        var go = new GameObject("Briririx cosmetic honey drop")
        {
            transform = { position = point, localScale = Vector3.one * .014f }
        };
        go.AddComponent<MeshFilter>().sharedMesh = geometry;
        go.AddComponent<MeshRenderer>().sharedMaterial = material;
        var drop = go.AddComponent<BooHoneyDrop>();
        drop.velocity = speed;
        drop.expires = Time.time + .55f;
        active += 1;
    }

    private void Update()
    {
        // Euler step: gravity is added to the velocity before the position moves, with no
        // collision.
        velocity += Vector3.down * (9.81f * Time.deltaTime);
        transform.position += velocity * Time.deltaTime;
        if (Time.time >= expires)
            Destroy(gameObject);
    }

    /// <summary>
    /// Clamped so the counter never goes below zero.
    /// </summary>
    private void OnDestroy() => active = Mathf.Max(0, active - 1);
}
