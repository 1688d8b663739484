/*
 * Stand-in for the game engine's physics, only as far as the plugin's jobs need it: colliders with
 * world bounds (a box collider sized by the driver), a rigidbody that keeps its velocity and takes
 * forces, the collision handed to OnCollisionStay, and a sphere overlap query against the bounds
 * of the scene's colliders. Nothing moves on its own.
 */
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            linearVelocity += mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force / mass,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force / mass * Time.fixedDeltaTime,
            };
        }
    }

    public class Collision
    {
        public Collision(Collider collider, Vector3 relativeVelocity) { this.collider = collider; this.relativeVelocity = relativeVelocity; }
        public Collider collider { get; }
        public Vector3 relativeVelocity { get; }
        public GameObject gameObject => collider.gameObject;
    }

    public static class Physics
    {
        // Colliders whose bounds the sphere touches, in the order they were made, up to the
        // buffer's length.
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = EngineLoop.LiveObjects<Collider>(false)
                .Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c => !c.isTrigger || queryTriggerInteraction != QueryTriggerInteraction.Ignore)
                .Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius);
            int count = 0;
            foreach (var c in hits)
            {
                if (count == results.Length) break;
                results[count++] = c;
            }
            return count;
        }
    }
}
