/*
 * Animates a two-sided sway on a mesh carried by a physics object. The statue path uses a 2D
 * offset, one value per side; the pillow path uses two 3D displacements. FixedUpdate samples
 * velocity at two points fixed to the body and turns velocity changes, the holder's pull point and
 * queued impacts into kicks that drive a spring for each side. LateUpdate blends the last two
 * physics states and redraws a private mesh copy only when the pose or the flex revision changes.
 * Collision and durability hits reach the simulation only through QueueImpact.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalsaRia;

internal sealed class BriririxSway : MonoBehaviour
{
    /// <summary>
    /// Chooses the pillow path everywhere. Awake reads it once to pick the shape and fetch
    /// PillowFlex, so UsePillowProfile must run before Awake for those to match.
    /// </summary>
    [SerializeField] bool pillow;
    private SheetSwayShape shape;
    private Vector3 restVisualOrigin;
    private PillowFlex flex;
    private Rigidbody body;
    private PhysGrabObject grab;
    private Transform visuals;
    private SheetMesh sheet;
    /// <summary>
    /// Samples from the previous physics step. Kinematic velocity is taken from the change in the
    /// points, and the change in velocity feeds the motion kicks.
    /// </summary>
    private Vector3 lastLeftPoint, lastRightPoint, lastLeftVelocity, lastRightVelocity;
    private Vector3 lastPullPoint, lastPullVelocity;
    private PhysGrabber lastHolder;
    private bool hasSample, wasKinematic;
    /// <summary>
    /// Per-side strength from QueueImpact. It stays queued until the next FixedUpdate uses it and
    /// clears it.
    /// </summary>
    private Vector2 impactKick = Vector2.zero;
    private Vector2 offset = Vector2.zero;
    private Vector2 previousOffset = Vector2.zero;
    private Vector2 speed = Vector2.zero;
    /// <summary>
    /// The last offset handed to the mesh, so LateUpdate can skip redraws that would not change
    /// anything.
    /// </summary>
    private Vector2 drawnOffset = Vector2.zero;
    /// <summary>
    /// -1 matches no revision, so the first LateUpdate with a flex present always draws the bend.
    /// </summary>
    private int drawnFlexRevision = -1;
    private Vector3 pillowLeft = Vector3.zero;
    private Vector3 pillowRight = Vector3.zero;
    private Vector3 pillowLeftSpeed = Vector3.zero;
    private Vector3 pillowRightSpeed = Vector3.zero;
    private Vector3 previousPillowLeft = Vector3.zero;
    private Vector3 previousPillowRight = Vector3.zero;
    private Vector3 drawnPillowLeft = Vector3.zero;
    private Vector3 drawnPillowRight = Vector3.zero;
    /// <summary>
    /// Body rotation at which the pillow vectors were last expressed, so they can be carried into
    /// the new body frame after the body turns.
    /// </summary>
    private Quaternion pillowRotation = Quaternion.identity;
    private bool pillowRotationSampled;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        grab = GetComponent<PhysGrabObject>();
        visuals = transform.Find("Briririx Visuals");
        shape = pillow ? SheetSwayShape.Pillow : SheetSwayShape.Statue;
        // The pillow path measures its sample points from this captured origin, while the statue
        // path reads the current localPosition on every step.
        restVisualOrigin = visuals.localPosition;
        // Only the pillow gets a flex. For the statue, flex stays null, so gripChanged is always
        // false and the default bend is used.
        if (pillow) flex = GetComponent<PillowFlex>();
    }

    internal void UsePillowProfile() => pillow = true;

    private void OnDisable()
    {
        hasSample = wasKinematic = false;
        lastHolder = null;
        impactKick = offset = previousOffset = speed = drawnOffset = Vector2.zero;
        pillowLeft = pillowRight = pillowLeftSpeed = pillowRightSpeed = Vector3.zero;
        previousPillowLeft = previousPillowRight = drawnPillowLeft = drawnPillowRight = Vector3.zero;
        pillowRotationSampled = false;
        // The rest draw below drops the flex bend, so the next LateUpdate draws it again.
        drawnFlexRevision = -1;
        sheet?.Draw(Vector2.zero);
    }

    /// <summary>
    /// Destroys the mesh copy made by SheetMesh. The shared asset is left alone.
    /// </summary>
    private void OnDestroy() => sheet?.Release();

    private void FixedUpdate()
    {
        var step = Time.fixedDeltaTime;
        var rotation = body.rotation;
        // Turns world-space vectors into body space for the kick calculations.
        var local = Quaternion.Inverse(rotation);
        var origin = pillow ? restVisualOrigin : visuals.localPosition;
        var leftPoint = body.position + rotation * (origin + shape.LeftCenter);
        var rightPoint = body.position + rotation * (origin + shape.RightCenter);
        var kinematic = body.isKinematic;
        // A kinematic body's velocity is the point's displacement divided by the step. For
        // example, a 0.02 move over a 0.02 s step gives 1 per second.
        var leftVelocity = kinematic
            ? (leftPoint - lastLeftPoint) / step
            : body.GetPointVelocity(leftPoint);
        var rightVelocity = kinematic
            ? (rightPoint - lastRightPoint) / step
            : body.GetPointVelocity(rightPoint);

        if (pillow) AdvancePillow(local, rotation, leftVelocity, rightVelocity, kinematic, step);
        else
        {
            // Called even when an impact wins, so that tracking of the holder and the pull point
            // stays current.
            var grabKick = GrabKick(local, step);
            if (impactKick != Vector2.zero)
            {
                // Each side's speed is pushed down to at most minus the kick, and a faster
                // existing negative speed is kept. For example, speed (0.5, -2) with kick (1, 1)
                // becomes (-1, -2).
                speed = Vector2.Min(speed, -impactKick);
                impactKick = Vector2.zero;
            }
            else
            {
                // Velocities are compared only between two steps of the same kind, so a
                // finite-difference velocity is never set against a physics velocity.
                if (hasSample && wasKinematic == kinematic)
                {
                    var motionKick = new Vector2(
                        MotionKick(local * (leftVelocity - lastLeftVelocity), -0.6f, step),
                        MotionKick(local * (rightVelocity - lastRightVelocity), 0.6f, step));
                    // The stronger kick wins and the two are not summed.
                    if (motionKick.sqrMagnitude > grabKick.sqrMagnitude) grabKick = motionKick;
                }
                speed += grabKick;
            }
            // Saved before advancing so LateUpdate can blend from the old state to the new one.
            previousOffset = offset;
            SheetSwayShape.Advance(ref offset.x, ref speed.x, step);
            SheetSwayShape.Advance(ref offset.y, ref speed.y, step);
        }

        // After a switch into kinematic, this step and the next skip velocity comparisons. For
        // example, over the sequence physics, kinematic, kinematic, kinematic, only the fourth
        // step compares.
        hasSample = !kinematic || wasKinematic;
        wasKinematic = kinematic;
        lastLeftPoint = leftPoint;
        lastRightPoint = rightPoint;
        lastLeftVelocity = leftVelocity;
        lastRightVelocity = rightVelocity;
    }
    private void AdvancePillow(
        Quaternion local,
        Quaternion rotation,
        Vector3 leftVelocity,
        Vector3 rightVelocity,
        bool kinematic,
        float step
    )
    {
        // local times the old rotation maps vectors from the previous body frame into the current
        // one, so the displacements stay put in the world while the body turns.
        if (pillowRotationSampled)
        {
            var changeToCurrent = local * pillowRotation;
            pillowLeft = changeToCurrent * pillowLeft;
            pillowRight = changeToCurrent * pillowRight;
            pillowLeftSpeed = changeToCurrent * pillowLeftSpeed;
            pillowRightSpeed = changeToCurrent * pillowRightSpeed;
        }
        pillowRotation = rotation;
        pillowRotationSampled = true;
        // Limit runs before the previous values are stored, so LateUpdate blends from the limited
        // state.
        pillowLeft = PillowBreastMotion.Limit(pillowLeft, false);
        pillowRight = PillowBreastMotion.Limit(pillowRight, true);
        previousPillowLeft = pillowLeft;
        previousPillowRight = pillowRight;
        var impulseLeft = hasSample && wasKinematic == kinematic ? local * (leftVelocity - lastLeftVelocity) : Vector3.zero;
        var impulseRight = hasSample && wasKinematic == kinematic ? local * (rightVelocity - lastRightVelocity) : Vector3.zero;
        // A velocity change larger than 18 is dropped, the same cutoff MotionKick uses.
        if (impulseLeft.magnitude > 18f) impulseLeft = Vector3.zero;
        if (impulseRight.magnitude > 18f) impulseRight = Vector3.zero;
        var handChange = PillowHandChange(local, step);
        // One hand vector can replace either side's impulse wherever it is stronger.
        if (handChange.sqrMagnitude > impulseLeft.sqrMagnitude) impulseLeft = handChange;
        if (handChange.sqrMagnitude > impulseRight.sqrMagnitude) impulseRight = handChange;
        // An impact adds speed along the body-space gravity direction, capped at 1.3 per side. For
        // example, a kick of 1.5 gives min(1.3, 1.05) = 1.05. It also clears both impulses, so
        // only the impact acts this step.
        if (impactKick != Vector2.zero)
        {
            var up = local * Physics.gravity.normalized;
            pillowLeftSpeed += up * Mathf.Min(1.3f, impactKick.x * 0.7f);
            pillowRightSpeed += up * Mathf.Min(1.3f, impactKick.y * 0.7f);
            impactKick = Vector2.zero;
            impulseLeft = impulseRight = Vector3.zero;
        }
        var gravity = local * Physics.gravity;
        // True while someone is grabbing, because PillowHandChange clears lastHolder when no
        // grabber is found.
        var cradled = (bool)lastHolder;
        PillowBreastMotion.Advance(ref pillowLeft, ref pillowLeftSpeed, impulseLeft, gravity, cradled, false, step);
        PillowBreastMotion.Advance(ref pillowRight, ref pillowRightSpeed, impulseRight, gravity, cradled, true, step);
    }

    private Vector3 PillowHandChange(Quaternion local, float step)
    {
        PhysGrabber holder = null;
        // Only the first live grabber counts.
        foreach (var candidate in grab.playerGrabbing)
            if (candidate) { holder = candidate; break; }
        if (!holder) { lastHolder = null; return Vector3.zero; }
        // Uses the puller transform if there is one, otherwise the stored puller position.
        var point = holder.physGrabPointPuller
            ? holder.physGrabPointPuller.position
            : holder.physGrabPointPullerPosition;
        var change = point - lastPullPoint;
        var velocity = change / step;
        var acceleration = velocity - lastPullVelocity;
        // Continuity needs the same holder and a jump smaller than 0.85. Otherwise the velocity
        // baseline resets to zero, so the first step after a new grab or a jump gives no kick.
        var continuous = holder == lastHolder && change.sqrMagnitude < 0.85f * 0.85f;
        lastHolder = holder;
        lastPullPoint = point;
        lastPullVelocity = continuous ? velocity : Vector3.zero;
        // The acceleration here is the change in velocity per step. Below 0.025 it is ignored;
        // otherwise it is capped at 2.5 and moved into body space.
        if (!continuous || acceleration.sqrMagnitude < 0.025f * 0.025f) return Vector3.zero;
        return local * Vector3.ClampMagnitude(acceleration, 2.5f);
    }

    /// <summary>
    /// Only the part of the change above teleport times step counts. With a statue and a 0.02 step
    /// the limit is 0.22, so a change of 0.44 gives (1 - 0.5) × 0.45 = 0.225 times VerticalKick.
    /// Changes above 18 give nothing.
    /// </summary>
    private float MotionKick(Vector3 change, float side, float step)
    {
        var teleport = pillow ? 3.5f : 11f;
        var linear = change.magnitude;
        var limit = teleport * step;
        if (linear <= limit || linear > 18f) return 0f;
        return VerticalKick(change, side) * (1f - limit / linear) * 0.45f;
    }

    /// <summary>
    /// Shares the pull-point state with PillowHandChange; each object runs only one of the two.
    /// </summary>
    private Vector2 GrabKick(Quaternion local, float step)
    {
        PhysGrabber holder = null;
        foreach (var candidate in grab.playerGrabbing)
            if (candidate) { holder = candidate; break; }
        if (!holder) { lastHolder = null; return Vector2.zero; }
        var point = holder.physGrabPointPullerPosition;
        var change = point - lastPullPoint;
        var velocity = change / step;
        var acceleration = velocity - lastPullVelocity;
        var continuous = holder == lastHolder && change.sqrMagnitude < 0.85f * 0.85f;
        lastHolder = holder;
        lastPullPoint = point;
        lastPullVelocity = continuous ? velocity : Vector3.zero;

        var movement = pillow ? 0.65f : 2.6f;
        var tug = pillow ? 0.35f : 1.35f;
        // A statue needs a pull speed of at least 2.6 and a velocity change of at least 1.35 in
        // one step. The pillow thresholds are 0.65 and 0.35.
        if (!continuous || velocity.sqrMagnitude < movement * movement ||
            acceleration.sqrMagnitude < tug * tug) return Vector2.zero;
        var localChange = local * Vector3.ClampMagnitude(acceleration, 5f) * 0.55f;
        return new Vector2(VerticalKick(localChange, -0.7f), VerticalKick(localChange, 0.7f));
    }

    /// <summary>
    /// Opposite signs of side make sideways motion lift one half and drop the other. For example,
    /// change (1, 0, 0) gives -0.6 with side -0.6 and +0.6 with side 0.6.
    /// </summary>
    private static float VerticalKick(Vector3 change, float side) =>
        -change.y + 0.6f * change.z + side * change.x;

    private void OnCollisionEnter(Collision collision)
    {
        // Uses the smaller of the relative speed and impulse divided by mass. For example, a force
        // of 2 gives (2 - 0.4) × 0.68 = 1.088, and the strength is capped at 1.9.
        var force = Mathf.Min(collision.relativeVelocity.magnitude, collision.impulse.magnitude / body.mass);
        if (force <= 0.4f || collision.contactCount == 0) return;
        QueueImpact(collision.GetContact(0).point, Mathf.Min(1.9f, (force - 0.4f) * 0.68f));
    }

    internal void OnDurabilityLost(Vector3 contact, float fraction)
        => QueueImpact(contact, Mathf.Lerp(1.35f, 1.85f, fraction * 5f));

    private void QueueImpact(Vector3 contact, float strength)
    {
        // The durability hit and collision callback can both see one blow.
        // Keep the stronger one so that one blow kicks only once.
        var x = visuals.InverseTransformPoint(contact).x;
        // A hit off to one side weights the kick toward that side. For example, x = 0.275 gives
        // bias 0.125, so the kick is strength × (0.875, 1.125). At 0.55 or beyond, the bias stops
        // at ±0.25.
        var bias = 0.25f * Mathf.Clamp(x / 0.55f, -1f, 1f);
        impactKick = Vector2.Max(impactKick, strength * new Vector2(1f - bias, 1f + bias));
    }

    private void LateUpdate()
    {
        // The fraction of the fixed step that has passed since the last physics step, used to
        // blend the previous state with the current one.
        var t = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        if (pillow)
        {
            var left = Vector3.Lerp(previousPillowLeft, pillowLeft, t) * PillowBreastMotion.VisualMultiplier;
            var right = Vector3.Lerp(previousPillowRight, pillowRight, t) * PillowBreastMotion.VisualMultiplier;
            var flexChanged = flex && flex.Revision != drawnFlexRevision;
            // Exact equality skips the redraw when neither the pose nor the flex has changed.
            if (left.Equals(drawnPillowLeft) && right.Equals(drawnPillowRight) && !flexChanged) return;
            // The mesh copy is made lazily on the first draw. Single requires exactly one
            // MeshFilter under visuals.
            sheet ??= new SheetMesh(
                visuals.GetComponentsInChildren<MeshFilter>().Single(), shape, whole: true);
            sheet.DrawPillow(left, right, flex ? flex.Shape : default);
            drawnPillowLeft = left;
            drawnPillowRight = right;
            if (flex) drawnFlexRevision = flex.Revision;
            return;
        }

        var interpolated = Vector2.Lerp(previousOffset, offset, t) * SheetSwayShape.VisualMultiplier;
        var gripChanged = flex && flex.Revision != drawnFlexRevision;
        if (interpolated.Equals(drawnOffset) && !gripChanged) return;
        // Changes under about 3e-5 are skipped, unless the pose has returned exactly to zero, so
        // the sheet still settles fully at rest.
        if (!gripChanged && !interpolated.Equals(Vector2.zero) &&
            (interpolated - drawnOffset).sqrMagnitude < 1e-09f) return;
        sheet ??= new SheetMesh(
            visuals.GetComponentsInChildren<MeshFilter>().Single(), shape, pillow);
        sheet.Draw(interpolated, flex ? flex.Shape : default);
        drawnOffset = interpolated;
        if (flex) drawnFlexRevision = flex.Revision;
    }

    /// <summary>
    /// Keeps the rest vertices, normals and tangents, and rebuilds every draw from them so that
    /// deformations never build up.
    /// </summary>
    private sealed class SheetMesh
    {
        private readonly Mesh mesh;
        private readonly Vector3[] points, normals, restPoints, restNormals;
        private readonly Vector4[] tangents, restTangents;
        private readonly struct WeightedVertex
        {
            internal readonly int Index;
            internal readonly Vector4 Left, Right;

            internal WeightedVertex(int index, Vector4 left, Vector4 right)
            {
                Index = index;
                Left = left;
                Right = right;
            }
        }

        private readonly List<WeightedVertex> region = new();
        /// <summary>
        /// In whole mode there are weights for every vertex, which DrawPillow needs. Otherwise only
        /// vertices with a positive w on either side are kept in region.
        /// </summary>
        private readonly bool wholeSheet;
        private readonly Vector4[] leftWeights, rightWeights;

        internal SheetMesh(MeshFilter filter, SheetSwayShape shape, bool whole)
        {
            wholeSheet = whole;
            // Instantiating the mesh and assigning it to the filter means only this object's copy
            // is changed.
            mesh = Object.Instantiate(filter.sharedMesh);
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            restPoints = mesh.vertices;
            restNormals = mesh.normals;
            restTangents = mesh.tangents;
            points = (Vector3[])restPoints.Clone();
            normals = (Vector3[])restNormals.Clone();
            tangents = (Vector4[])restTangents.Clone();
            if (wholeSheet)
            {
                leftWeights = new Vector4[restPoints.Length];
                rightWeights = new Vector4[restPoints.Length];
            }
            for (var i = 0; i < restPoints.Length; i++)
            {
                var left = shape.WeightAt(restPoints[i] - shape.LeftCenter);
                var right = shape.WeightAt(restPoints[i] - shape.RightCenter);
                if (wholeSheet)
                {
                    leftWeights[i] = left;
                    rightWeights[i] = right;
                }
                else if (left.w > 0f || right.w > 0f) region.Add(new WeightedVertex(i, left, right));
            }
        }

        internal void Draw(
            Vector2 pose,
            PillowBendShape bend = default
        )
        {
            // pose.x scales the left weights and pose.y scales the right ones.
            if (wholeSheet)
            {
                for (var i = 0; i < restPoints.Length; i++)
                    Apply(i, pose.x * leftWeights[i] + pose.y * rightWeights[i], bend);
            }
            else foreach (var vertex in region)
                Apply(vertex.Index, pose.x * vertex.Left + pose.y * vertex.Right);
            mesh.vertices = points;
            mesh.normals = normals;
            mesh.tangents = tangents;
            // Bounds are recalculated only in whole mode.
            if (wholeSheet) mesh.RecalculateBounds();
        }

        internal void DrawPillow(Vector3 left, Vector3 right, PillowBendShape bend)
        {
            for (var i = 0; i < restPoints.Length; i++)
            {
                PillowBreastMotion.Deform(
                    restPoints[i],
                    restNormals[i],
                    restTangents[i],
                    left,
                    right,
                    leftWeights[i],
                    rightWeights[i],
                    out var point,
                    out var normal,
                    out var tangent
                );
                // The pillow deformation is applied first, then the bend is layered on top of its
                // result.
                bend.Deform(point, normal, tangent, out points[i], out normals[i], out tangents[i]);
            }
            mesh.vertices = points;
            mesh.normals = normals;
            mesh.tangents = tangents;
            mesh.RecalculateBounds();
        }

        private void Apply(int i, Vector4 field, PillowBendShape bend = default)
        {
            SheetSwayShape.Deform(
                restPoints[i],
                restNormals[i],
                restTangents[i],
                field,
                out var point,
                out var normal,
                out var tangent
            );
            // Deforms the rest vertex by the blended field, then applies the bend.
            bend.Deform(point, normal, tangent, out points[i], out normals[i], out tangents[i]);
        }

        internal void Release() => Object.Destroy(mesh);
    }
}
