// Stand-in for the Unity engine's physics (UnityEngine) without a simulation: bodies and colliders
// hold their settings, OverlapBox tests world bounds, and the host builds Collision values to send
// OnCollisionEnter with GameObject.SendMessage.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public sealed class Rigidbody : Component
    {
        public float mass = 1;
        public Vector3 centerOfMass;
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
        public CollisionDetectionMode collisionDetectionMode;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - transform.TransformPoint(centerOfMass));
    }

    public sealed class PhysicsMaterial : Object
    {
        public float bounciness, dynamicFriction = .6f, staticFriction = .6f;
        public PhysicsMaterialCombine bounceCombine, frictionCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public float contactOffset = .01f;
        public PhysicsMaterial sharedMaterial;
        internal abstract Bounds LocalBounds { get; }

        /// <summary>The world-space box around the collider's shape.</summary>
        public Bounds bounds => Physics.Around(LocalBounds, transform.TransformPoint);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds LocalBounds => new(center, size);
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f;
        internal override Bounds LocalBounds => new(center, Vector3.one * (2 * radius));
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = .5f, height = 2;
        public int direction = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * (2 * radius);
                size[direction] = Mathf.Max(height, 2 * radius);
                return new Bounds(center, size);
            }
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        internal override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : default;
    }

    public static class Physics
    {
        /// <summary>The axis-aligned box around a box's eight corners once they are mapped.</summary>
        internal static Bounds Around(Bounds local, System.Func<Vector3, Vector3> map)
        {
            Bounds result = new(map(local.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                result.Encapsulate(map(new Vector3(
                    (i & 1) != 0 ? local.max.x : local.min.x,
                    (i & 2) != 0 ? local.max.y : local.min.y,
                    (i & 4) != 0 ? local.max.z : local.min.z)));
            return result;
        }

        public static Vector3 gravity = new(0, -9.81f, 0);

        /// <summary>Every enabled collider in the active scene whose world bounds meet the box's.</summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = Around(new Bounds(Vector3.zero, halfExtents * 2), p => center + orientation * p);
            return Scene.Objects.Where(o => !o.destroyed && o.activeInHierarchy && (layerMask & (1 << o.layer)) != 0)
                .SelectMany(o => o.components.OfType<Collider>())
                .Where(c => c.enabled && !(c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) && c.bounds.Intersects(box))
                .ToArray();
        }
    }

    public struct ContactPoint
    {
        public Vector3 point, normal;
        public ContactPoint(Vector3 point, Vector3 normal) { this.point = point; this.normal = normal; }
    }

    /// <summary>A contact that the host builds and sends as OnCollisionEnter's argument.</summary>
    public sealed class Collision
    {
        private readonly List<ContactPoint> contacts;
        public Vector3 relativeVelocity { get; }
        public Vector3 impulse { get; }
        public int contactCount => contacts.Count;
        public Collision(Vector3 relativeVelocity, Vector3 impulse, params ContactPoint[] contacts)
        {
            this.relativeVelocity = relativeVelocity;
            this.impulse = impulse;
            this.contacts = contacts.ToList();
        }
        public ContactPoint GetContact(int index) => contacts[index];
    }
}
