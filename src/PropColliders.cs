/*
 * Builds one collider set per known asset key under a new folder, using named boxes, spheres,
 * capsules and convex hulls lofted from elliptical rings. Each collider child gets a
 * PhysGrabObjectCollider with a sequential id, and Attach returns how many it made.
 * LocalMassCenter separately maps an asset key to a fixed centre-of-mass offset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CalsaRia;

/// <summary>
/// Builds the "Briririx Hitboxes" child that PillowFlex finds by name, filled with primitive and
/// convex-hull colliders.
/// </summary>
internal sealed class PropColliders
{
    private readonly Transform root;
    private readonly int layer;
    /// <summary>
    /// count is the next colliderID to hand out; once building finishes it equals the number of
    /// colliders.
    /// </summary>
    private int count;

    /// <summary>
    /// A Ring is one horizontal elliptical cross-section at height Y, with half-widths XRadius and
    /// ZRadius, shifted along Z by ZCenter.
    /// </summary>
    private readonly struct Ring
    {
        internal readonly float Y, XRadius, ZRadius, ZCenter;

        internal Ring(float y, float xRadius, float zRadius, float zCenter)
        {
            Y = y;
            XRadius = xRadius;
            ZRadius = zRadius;
            ZCenter = zCenter;
        }
    }

    private PropColliders(Transform parent, int layer)
    {
        // The folder is created and parented as soon as the helper exists, so an unknown key in
        // Attach throws after the empty folder is already under the parent.
        GameObject folder = new("Briririx Hitboxes") { layer = layer };
        root = folder.transform;
        root.SetParent(parent, false);
        this.layer = layer;
    }

    // Blender coordinates: +X body right, +Y lid/up, -Z label/front.
    internal static int Attach(string asset, Transform parent, int layer)
    {
        PropColliders helper = new(parent, layer);
        switch (asset)
        {
            case "01-honey-tin": helper.Tin(); break;
            case "03-hive-radio": helper.Radio(); break;
            case "04-honeycomb-lantern": helper.Lantern(); break;
            case "05-boo-globe": helper.Globe(); break;
            case "06-cast-iron-boobee": helper.Statue(); break;
            default: throw new ArgumentOutOfRangeException(nameof(asset));
        }
        return helper.count;
    }

    /// <summary>
    /// Put each rigid item's center of mass inside its broad base.
    /// </summary>
    internal static Vector3 LocalMassCenter(string asset, Vector3 authoredCenter = default)
    {
        switch (asset)
        {
            // The listed offsets put each centre of mass below the local origin, which is 0.045
            // down for the tin.
            case "01-honey-tin": return V(0, -0.045f, 0.006f);
            case "03-hive-radio": return V(0, -0.055f, 0.004f);
            case "04-honeycomb-lantern": return Vector3.down * 0.045f;
            case "05-boo-globe": return V(0, -0.025f, -0.006f);
            case "06-cast-iron-boobee": return Vector3.down * 0.24f;
            // Keep the authored XZ origin, but drop the height to the mesh origin.
            case "12-boo-box": return V(authoredCenter.x, 0, authoredCenter.z);
            default: return authoredCenter;
        }
    }

    private void Tin()
    {
        Hull("Round enamel body", 12, new Ring(-0.141f, .141f, .138f, .006f),
            new Ring(.026f, .140f, .138f, .006f));
        Hull("Lid rim", 12, new Ring(.024f, .143f, .140f, .006f),
            new Ring(.057f, .132f, .132f, .006f));
        Box("Latch", V(0, -.015f, -.138f), V(.036f, .070f, .020f));
        // side takes only -1 and +1, so each part in the loop is mirrored across X.
        for (int side = -1; side <= 1; side += 2)
        {
            Ball("Handle hinge", V(side * .145f, .007f, .007f), .013f);
            Bar("Handle upright", V(side * .146f, .015f, .007f),
                V(side * .128f, .085f, .006f), .009f);
            Bar("Handle shoulder", V(side * .128f, .085f, .006f),
                V(side * .091f, .132f, .006f), .009f);
        }
        // The crossbar joins the two shoulder ends at ±0.091, closing the handle.
        Bar("Handle top", V(-.091f, .132f, .006f), V(.091f, .132f, .006f), .009f);
    }

    private void Radio()
    {
        // Chamfered rings need exactly eight sides to match the octagon corner table in Hull.
        Hull("Beveled cabinet", 8, true,
            new Ring(-.193f, .178f, .079f, .004f), new Ring(-.174f, .196f, .094f, .004f),
            new Ring(.054f, .196f, .094f, .004f), new Ring(.076f, .173f, .081f, .006f));
        for (int side = -1; side <= 1; side += 2)
        {
            Box("Cabinet foot", V(side * .150f, -.210f, -.061f), V(.049f, .035f, .039f));
            Box("Cabinet foot", V(side * .150f, -.210f, .067f), V(.049f, .035f, .039f));
            Bar("Handle leg", V(side * .102f, .065f, .013f),
                V(side * .073f, .112f, .013f), .010f);
        }
        Bar("Handle top", V(-.073f, .112f, .013f), V(.073f, .112f, .013f), .010f);
        Box("Speaker surround", V(-.055f, -.055f, -.093f), V(.176f, .163f, .014f));
        Ball("Tuning knob", V(.116f, -.044f, -.089f), .019f);
        Ball("Tuning knob", V(.116f, -.101f, -.089f), .019f);
        Bar("Antenna", V(.108f, .068f, .039f), V(.194f, .221f, .095f), .006f);
    }

    private void Lantern()
    {
        Hull("Hexagonal base", 6, new Ring(-.172f, .114f, .115f, 0),
            new Ring(-.140f, .104f, .104f, 0));
        Hull("Tapered honeycomb panes", 6, new Ring(-.142f, .101f, .101f, 0),
            new Ring(.042f, .066f, .068f, 0));
        Hull("Hexagonal crown", 6, new Ring(.041f, .081f, .081f, 0),
            new Ring(.061f, .080f, .079f, 0), new Ring(.105f, .031f, .031f, 0));
        Box("Loop mount", V(0, .108f, 0), V(.044f, .018f, .023f));
        // Six capsules run between points 60 degrees apart on a small ellipse in the XY plane,
        // centred at height 0.143, forming a closed loop.
        for (int side = 0; side < 6; side++)
        {
            float a = side * Mathf.PI / 3f, b = (side + 1) * Mathf.PI / 3f;
            Bar("Loop segment", V(.025f * Mathf.Cos(a), .143f + .026f * Mathf.Sin(a), 0),
                V(.025f * Mathf.Cos(b), .143f + .026f * Mathf.Sin(b), 0), .005f);
        }
    }

    private void Globe()
    {
        Hull("Scalloped pedestal", 12, new Ring(-.154f, .116f, .115f, 0), new Ring(-.137f, .115f, .115f, 0),
            new Ring(-.103f, .106f, .108f, 0), new Ring(-.068f, .094f, .095f, 0));
        Ball("Glass globe", V(0, .0295f, 0), .12450f);
        Box("Gold medallion", V(0, -.107f, -.104f), V(.057f, .045f, .015f));
    }

    private void Statue()
    {
        Hull("Beveled cast-iron plinth", 8, true,
            new Ring(-.862f, .644f, .552f, -.015f), new Ring(-.816f, .665f, .577f, -.015f),
            new Ring(-.694f, .661f, .562f, -.015f), new Ring(-.609f, .594f, .515f, -.005f));
        Hull("Flared drapery", 12, new Ring(-.609f, .668f, .557f, .004f),
            new Ring(-.509f, .682f, .548f, .012f), new Ring(-.118f, .423f, .374f, .016f));
        Hull("Torso", 10, new Ring(-.203f, .442f, .372f, .015f), new Ring(.195f, .331f, .326f, .015f),
            new Ring(.461f, .258f, .228f, .017f));
        // Both ends share X = 0, so this capsule runs almost straight up with a 0.205 radius.
        Bar("Rounded hood", V(0, .359f, -.013f), V(0, .501f, -.007f), .205f);
        for (int side = -1; side <= 1; side += 2)
        {
            Ball("Front drapery", V(side * .180f, .129f, -.300f), .182f);
            Bar("Large wing", V(side * .369f, .301f, .255f), V(side * .466f, .498f, .328f), .091f);
            Bar("Small wing", V(side * .355f, .258f, .266f), V(side * .471f, .218f, .310f), .075f);
            Bar("Antenna stalk", V(side * .133f, .592f, -.067f), V(side * .212f, .773f, -.061f), .040f);
            Ball("Antenna tip", V(side * .219f, .788f, -.065f), .070f);
        }
    }

    /// <summary>
    /// Every collider child takes the folder's layer and the grab tag, and gets the next id through
    /// the post-increment, so ids run from 0 upward in build order.
    /// </summary>
    private Transform NewCollider(string name, Vector3 point)
    {
        GameObject child = new(name) { layer = layer, tag = "Phys Grab Object" };
        child.transform.SetParent(root, false);
        child.transform.localPosition = point;
        child.AddComponent<PhysGrabObjectCollider>().colliderID = count++;
        return child.transform;
    }

    private void Box(string name, Vector3 point, Vector3 size)
    {
        NewCollider(name, point).gameObject.AddComponent<BoxCollider>().size = size;
    }

    private void Ball(string name, Vector3 point, float radius)
    {
        NewCollider(name, point).gameObject.AddComponent<SphereCollider>().radius = radius;
    }

    /// <summary>
    /// The capsule's height includes both end caps, so the cap centres land on from and to; from
    /// (0,0,0) to (0,0.1,0) with radius 0.01 gives height 0.12.
    /// </summary>
    private void Bar(string name, Vector3 from, Vector3 to, float radius)
    {
        Transform child = NewCollider(name, (from + to) / 2);
        // A capsule's default axis is local Y, so rotating up onto the segment lines the capsule
        // up with it.
        child.localRotation = Quaternion.FromToRotation(Vector3.up, to - from);
        CapsuleCollider capsule = child.gameObject.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = (to - from).magnitude + 2 * radius;
    }

    private void Hull(string name, int sides, params Ring[] rings)
    {
        Hull(name, sides, false, rings);
    }

    /// <summary>
    /// Vertex ring*sides+side is corner side of ring ring. Each side between consecutive rings
    /// becomes two triangles, and the first and last rings are closed with fans. Twelve sides and
    /// two rings give 24 vertices, 72 side indices and 10 triangles per cap.
    /// </summary>
    private void Hull(string name, int sides, bool chamfered, params Ring[] rings)
    {
        Vector3[] vertices = new Vector3[rings.Length * sides];
        List<int> triangles = new();
        // Four corner insets turn box-shaped rings into octagons.
        Vector2[] chamfer =
        {
            new(1, .72f), new(.78f, 1), new(-.78f, 1), new(-1, .72f), new(-1, -.72f),
            new(-.78f, -1), new(.78f, -1), new(1, -.72f)
        };
        for (int ring = 0; ring < rings.Length; ring++)
        {
            Ring shape = rings[ring];
            for (int side = 0; side < sides; side++)
            {
                float angle = side * 2 * Mathf.PI / sides;
                // chamfer has only eight entries, so a chamfered hull with more than eight sides
                // would index past the table.
                Vector2 normal = chamfered
                    ? chamfer[side]
                    : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                vertices[ring * sides + side] = V(shape.XRadius * normal.x, shape.Y,
                    shape.ZCenter + shape.ZRadius * normal.y);
                if (ring == 0) continue;
                // The modulo wraps the last side back to corner 0, which closes each band.
                int a = (ring - 1) * sides + side, b = (ring - 1) * sides + (side + 1) % sides;
                triangles.Add(a);
                triangles.Add(a + sides);
                triangles.Add(b);
                triangles.Add(b);
                triangles.Add(a + sides);
                triangles.Add(b + sides);
            }
        }
        // Each cap is a fan of sides minus 2 triangles from corner 0 of its ring; the last ring is
        // wound in the opposite order so its faces point the other way.
        for (int side = 1; side < sides - 1; side++)
        {
            triangles.Add(0);
            triangles.Add(side);
            triangles.Add(side + 1);
            int j = (rings.Length - 1) * sides;
            triangles.Add(j);
            triangles.Add(j + side + 1);
            triangles.Add(j + side);
        }
        Mesh mesh = new() { name = "Briririx collision | " + name, vertices = vertices,
            triangles = triangles.ToArray() };
        mesh.RecalculateBounds();
        // The collider sits at the folder origin because the vertices are already in folder-local
        // coordinates.
        MeshCollider collider = NewCollider(name, Vector3.zero).gameObject.AddComponent<MeshCollider>();
        collider.convex = true;
        collider.sharedMesh = mesh;
    }

    private static Vector3 V(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }
}
