/*
 * Checks that the pillow bends under a grab and springs back when released or disabled. The bend
 * has to move the visual sheet, the hitbox hulls and the room volume check together. Hits and
 * heavy damage are checked too: they deform it briefly and, for heavy damage, play a voice and
 * start one investigation. Each test spawns its own pillow through the Pillow helper, which
 * restarts the Host first.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

public class PillowJobTests
{
    private static GameObject Pillow(out PillowFlex flex)
    {
        Host.Start();
        GameObject pillow = Host.Spawn("Briririx Boo Pillow", new Vector3(6, 0, 0));
        flex = pillow.GetComponent<PillowFlex>();
        return pillow;
    }

    /// <summary>
    /// Each MeshCollider under the hitbox root counts as one hull; their transforms are what the
    /// bend moves.
    /// </summary>
    private static Transform[] Hulls(GameObject pillow) =>
        pillow.transform.Find("Briririx Hitboxes").GetComponentsInChildren<MeshCollider>().Select(c => c.transform).ToArray();

    [Fact]
    public void PillowBendsWhenHeldSwaysAndAnswersDamage()
    {
        GameObject pillow = Pillow(out PillowFlex flex);
        EnemyDirector director = Host.Director();
        var room = pillow.GetComponent<RoomVolumeCheck>();
        (Vector3 size, Vector3 center) restRoom = (room.currentSize, room.CheckPosition);
        Transform[] hulls = Hulls(pillow);
        Vector3[] restHulls = hulls.Select(h => h.localPosition).ToArray();
        MeshFilter sheet = pillow.transform.Find("Briririx Visuals").GetComponentInChildren<MeshFilter>();
        Vector3[] rest = sheet.sharedMesh.vertices;

        // The grab point sits high on the pillow's local y, so the hold creates a visible bend.
        PhysGrabber hand = Host.Grab(pillow, pillow.transform.TransformPoint(new Vector3(0, .9f, .2f)));
        int revision = flex.Revision;
        Host.Frames(20);
        Assert.False(flex.Shape.Flat);
        Assert.True(flex.Revision > revision);
        Assert.NotEqual(restHulls, hulls.Select(h => h.localPosition));
        Assert.NotEqual(restRoom, (room.currentSize, room.CheckPosition));
        Assert.NotEqual(rest, sheet.sharedMesh.vertices);
        GameObject prefab = REPOLib.Modules.Valuables.RegisteredValuables.Single(v => v.Prefab.Prefab.name == "Briririx Boo Pillow").Prefab.Prefab;
        // The prefab's mesh still has the rest vertices, so the bend works on a per-instance mesh
        // and leaves the shared asset alone.
        Assert.Equal(rest, prefab.transform.Find("Briririx Visuals").GetComponentInChildren<MeshFilter>(true).sharedMesh.vertices);
        Assert.All(pillow.GetComponent<PhysGrabObject>().colliders, c => Assert.Equal("Briririx soft pillow", c.sharedMaterial.name));

        pillow.GetComponent<PhysGrabObject>().playerGrabbing.Remove(hand);
        // 240 frames after release is long enough for the sway to settle back to exactly flat.
        Host.Frames(240);
        Assert.True(flex.Shape.Flat);
        Assert.Equal(restHulls, hulls.Select(h => h.localPosition));
        Assert.Equal(rest, sheet.sharedMesh.vertices);

        // A hit delivered straight through OnCollisionEnter must deform the sheet for a few frames
        // and then settle back.
        pillow.SendMessage("OnCollisionEnter", new Collision(Vector3.down * 3, Vector3.down * 10, new ContactPoint(pillow.transform.position, Vector3.up)));
        Host.Frames(5);
        Assert.NotEqual(rest, sheet.sharedMesh.vertices);
        Host.Frames(240);
        Assert.Equal(rest, sheet.sharedMesh.vertices);

        Transform visuals = pillow.transform.Find("Briririx Visuals");
        Vector3 restScale = visuals.localScale;
        Vector3 contact = pillow.transform.position + Vector3.up * .3f;
        // Damage of 100 must place the voice at the contact point and report one investigation
        // there with radius 10.
        pillow.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(100, contact, 1, true);
        GameObject voice = GameObject.Find("Briririx yamete kudasai");
        Assert.Equal(contact, voice.transform.position);
        Assert.Same(CoopFactory.PillowTrack, voice.GetComponent<AudioSource>().clip);
        Assert.True(voice.GetComponent<AudioSource>().isPlaying);
        Assert.Equal((contact, 10f), director.Investigations.Single());
        Host.Frames(3);
        Assert.NotEqual(restScale, visuals.localScale);
        Assert.NotEqual(rest, sheet.sharedMesh.vertices);
        // A second break right after the first adds no investigation, because the voice is still
        // in its cooldown.
        Host.Break(pillow, 100);
        Assert.Single(director.Investigations);
    }

    [Fact]
    public void BentHullsFollowTheShapeAndReturnWhenDisabled()
    {
        GameObject pillow = Pillow(out PillowFlex flex);
        var room = pillow.GetComponent<RoomVolumeCheck>();
        (Vector3 size, Vector3 center) restRoom = (room.currentSize, room.CheckPosition);
        Transform[] hulls = Hulls(pillow);
        (Vector3, Quaternion)[] restHulls = hulls.Select(h => (h.localPosition, h.localRotation)).ToArray();
        Host.Grab(pillow, pillow.transform.TransformPoint(new Vector3(0, .9f, .2f)));
        Host.Frames(10);

        Transform hitboxes = pillow.transform.Find("Briririx Hitboxes");
        var roomBox = new Bounds(room.CheckPosition, room.currentSize);
        foreach (Transform hull in hulls)
        {
            Bounds mesh = hull.GetComponent<MeshCollider>().sharedMesh.bounds;
            // The hull's rest centre, in the visuals' frame (the same as the hitboxes' here), lands
            // where the bend maps it, turned by the bend at its height.
            Vector3 restCenter = mesh.center;
            // Unity's Vector3 == compares within a small tolerance, which is why this is
            // Assert.True and not an exact Assert.Equal. The hull's mesh centre, after the hull's
            // own move and turn, must land on the bent rest centre.
            Assert.True(flex.Shape.MapPoint(restCenter) == hull.localPosition + hull.localRotation * mesh.center);
            // Each hull turns by the bend's rotation at its rest height, checked to two decimal
            // places of a degree.
            Assert.Equal(0, Quaternion.Angle(flex.Shape.RotationAt(restCenter.y), hull.localRotation), 2);
            // The hull's far corner is carried from hitbox space into the pillow's space, so it
            // can be compared with the room check's box.
            Vector3 corner = pillow.transform.InverseTransformPoint(hitboxes.TransformPoint(hull.localPosition + hull.localRotation * mesh.max));
            Assert.True(roomBox.Contains(corner), $"{corner} is outside {roomBox}");
        }
        Assert.NotEqual(restRoom.center, room.CheckPosition);

        // Turning the component off must put every hull and the room volume back to rest at once,
        // without waiting further frames.
        flex.enabled = false;
        Assert.Equal(restHulls, hulls.Select(h => (h.localPosition, h.localRotation)));
        Assert.Equal(restRoom, (room.currentSize, room.CheckPosition));
    }
}
