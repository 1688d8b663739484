/*
 * Stand-in for the game engine's physics, only as far as the plugin's jobs need it: colliders with
 * world bounds (a box collider sized by the driver), a rigidbody that keeps its velocity, takes
 * forces and is moved to a place, the collision handed to OnCollisionStay, a sphere overlap query
 * against the bounds of the scene's colliders, a ray cast against those bounds, and the world's
 * gravity. Nothing moves on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int bits) => new() { value = bits };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A collider that is not a box has a zero-size box at its position in this stub, unlike
        /// Unity, whose bounds enclose the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>
        /// Rotation is ignored here, so a turned box keeps its unrotated extents, while Unity's
        /// bounds enclose the rotated box.
        /// </summary>
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 worldCenterOfMass => transform.position;
        /// <summary>
        /// The body moves at once in this stub, unlike Unity, where a kinematic body is moved at
        /// the next physics step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            // The velocity changes at once, unlike Unity, which applies the force at the next
            // physics step.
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

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            var dir = direction.normalized;
            foreach (var collider in EngineLoop.LiveObjects<Collider>(false))
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // A ray that starts inside a box hits it at distance 0 in this stub, while Unity's
                // raycasts do not report colliders the ray starts inside.
                if (Enter(collider.bounds, origin, dir, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, distance = distance, point = origin + dir * distance });
            }
            return hits.ToArray();
        }

        // Where the ray enters the box (0 when it starts inside), by the slab method.
        static bool Enter(Bounds box, Vector3 origin, Vector3 dir, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { dir.x, dir.y, dir.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-8f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) { distance = 0f; return false; }
                    continue;
                }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                near = MathF.Max(near, MathF.Min(a, b));
                far = MathF.Min(far, MathF.Max(a, b));
            }
            distance = near;
            return near <= far;
        }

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
