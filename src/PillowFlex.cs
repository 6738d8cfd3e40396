/*
 * Turns the physics body's motion and its players' grab points into a springy bend that the object
 * carries on each fixed step. FixedUpdate reads grab heights in the body's local frame and
 * estimates velocity and acceleration. While held, it aims the bend at a gravity-and-acceleration
 * load. It then advances the bend state, stores a new Shape, bumps Revision and calls ApplyHulls.
 * Collisions add to the bend velocity. OnDisable clears the state and puts back the hull poses and
 * room-check values that Awake captured, so Awake must run before either.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CalsaRia;

internal sealed partial class PillowFlex : MonoBehaviour
{
    private Rigidbody body;
    private PhysGrabObject grab;
    private Transform visuals, hitboxes;
    private RoomVolumeCheck room;
    private PhysicsMaterial soft;
    private Vector3 visualOrigin;
    private Vector3 roomSize, roomCenter;
    private Vector3 lastPosition;
    private Vector3 lastVelocity, bend, bendVelocity;
    /// <summary>
    /// supportA and supportB are only written while at least one player grips, so after release the
    /// decaying bend still uses the last gripped heights.
    /// </summary>
    private float supportA, supportB, minGripHeight, maxGripHeight;
    /// <summary>
    /// sampled stays false from enable until the first fixed step has stored a position and
    /// velocity.
    /// </summary>
    private bool twoSupports, sampled;
    private readonly List<HullPose> hulls = new();

    internal PillowBendShape Shape { get; private set; }
    internal int Revision { get; private set; }

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        grab = GetComponent<PhysGrabObject>();
        room = GetComponent<RoomVolumeCheck>();
        visuals = transform.Find("Briririx Visuals");
        hitboxes = transform.Find("Briririx Hitboxes");
        visualOrigin = visuals.localPosition;
        roomSize = room.currentSize;
        roomCenter = room.CheckPosition;
        // The grip range is the local Y extent of the first MeshFilter found under the visuals,
        // which is used to clamp grab heights.
        Bounds meshBounds = visuals.GetComponentInChildren<MeshFilter>(true).sharedMesh.bounds;
        minGripHeight = meshBounds.min.y;
        maxGripHeight = meshBounds.max.y;
        // The material is created at runtime, and OnDestroy destroys it with the component.
        soft = new PhysicsMaterial("Briririx soft pillow")
        {
            bounciness = 0.18f,
            dynamicFriction = 0.65f,
            staticFriction = 0.75f,
            bounceCombine = PhysicsMaterialCombine.Maximum,
            frictionCombine = PhysicsMaterialCombine.Average
        };
        foreach (var collider in hitboxes.GetComponentsInChildren<MeshCollider>(true))
            hulls.Add(new HullPose(collider));
    }

    private void FixedUpdate()
    {
        if (grab.colliders.Count > 0)
            grab.OverrideMaterial(soft, 0.25f);

        float grabLow = float.PositiveInfinity, grabHigh = float.NegativeInfinity;
        int gripCount = 0;
        foreach (var player in grab.playerGrabbing)
        {
            if (!player) continue;
            Transform heldPart = player.grabbedObjectTransform;
            // A fallback world point of zero is computed here, but the next check drops any player
            // with neither a held part nor a grab point, so zero never reaches the min and max.
            Vector3 world = heldPart
                ? heldPart.TransformPoint(player.localGrabPosition)
                : player.physGrabPoint ? player.physGrabPoint.position : Vector3.zero;
            if (!heldPart && !player.physGrabPoint) continue;
            // Heights are measured from the visuals' local origin; a grab at local y 0.3 with
            // visualOrigin.y 0.1 gives 0.2.
            float y = transform.InverseTransformPoint(world).y - visualOrigin.y;
            grabLow = Mathf.Min(grabLow, y);
            grabHigh = Mathf.Max(grabHigh, y);
            gripCount++;
        }

        float dt = Time.fixedDeltaTime;
        // A kinematic body's velocity is taken from its position change over one fixed step. The
        // first step after enabling has no previous position, so its velocity is zero.
        if (!sampled) lastPosition = body.position;
        Vector3 velocity = body.isKinematic
            ? (body.position - lastPosition) / dt
            : body.linearVelocity;
        // Acceleration uses the velocity stored one step earlier, so it stays zero until a second
        // sample exists.
        Vector3 acceleration = sampled ? (velocity - lastVelocity) / dt : Vector3.zero;
        sampled = true;
        lastPosition = body.position;
        lastVelocity = velocity;

        Vector3 target = Vector3.zero;
        if (gripCount > 0)
        {
            supportA = Mathf.Clamp(grabLow, minGripHeight, maxGripHeight);
            supportB = Mathf.Clamp(grabHigh, minGripHeight, maxGripHeight);
            // Grips 0.05 and 0.20 apart by 0.15 count as two supports, which exceeds 0.12; a
            // single player gives equal low and high, so that is never two supports.
            twoSupports = supportB - supportA > .12f;
            // At rest and upright this gives (0, -1, 0): gravity minus 35% of the acceleration
            // (capped at 15), turned into local space and divided by 9.81.
            Vector3 gravityLoad = Quaternion.Inverse(body.rotation)
                                  * (Physics.gravity - Vector3.ClampMagnitude(acceleration, 15f) * .35f)
                                  / 9.81f;
            // Mass 2 gives a scale of 1, so the resting target is (0, -0.3, 0), or -0.21 with two
            // supports; mass 0.5 clamps to 0.8 and mass 8 clamps to 1.3.
            float massScale = Mathf.Clamp(Mathf.Sqrt(body.mass / 2f), .8f, 1.3f);
            target = gravityLoad * (.3f * massScale);
            if (twoSupports) target *= .7f;
        }

        Vector3 previous = bend;
        PillowBendShape.Advance(ref bend, ref bendVelocity, target, dt);
        // An unheld bend that has settled exactly at zero publishes nothing, so Revision stays the
        // same while the object rests.
        if (bend == Vector3.zero && previous == Vector3.zero && gripCount == 0) return;
        Shape = new PillowBendShape(bend, supportA, supportB, twoSupports);
        Revision++;
        ApplyHulls();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!body || collision.contactCount == 0) return;
        Vector3 localImpact = Quaternion.Inverse(body.rotation) * collision.relativeVelocity;
        // The kick is 8% of the local impact velocity, capped at 0.5; a 10 m/s hit gives 0.8,
        // which is clamped to 0.5.
        bendVelocity += Vector3.ClampMagnitude(localImpact * .08f, .5f);
    }

    private void OnDisable()
    {
        bend = bendVelocity = Vector3.zero;
        // Revision still increments when the shape clears, so readers comparing revisions see the
        // reset.
        Shape = default;
        Revision++;
        sampled = false;
        foreach (var pose in hulls) pose.Restore();
        if (room)
        {
            room.currentSize = roomSize;
            room.CheckPosition = roomCenter;
        }
    }

    private void OnDestroy()
    {
        if (soft) Destroy(soft);
    }

    /// <summary>
    /// HullPose holds a hull's local pose and mesh bounds from Awake; Center is the bounds centre
    /// moved into the parent's space by that pose, without scale.
    /// </summary>
    private readonly struct HullPose
    {
        internal readonly Transform Transform;
        internal readonly Vector3 Position, Center;
        internal readonly Quaternion Rotation;
        internal readonly Bounds MeshBounds;

        internal HullPose(MeshCollider collider)
        {
            Transform = collider.transform;
            Position = Transform.localPosition;
            Rotation = Transform.localRotation;
            MeshBounds = collider.sharedMesh.bounds;
            Center = Position + Rotation * MeshBounds.center;
        }

        internal void Restore()
        {
            // A hull whose transform has been destroyed is skipped.
            if (!Transform) return;
            Transform.localPosition = Position;
            Transform.localRotation = Rotation;
        }
    }
}
