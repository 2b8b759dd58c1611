// Stand-in for UnityEngine (physics): colliders whose bounds are the world box of their shape, Rigidbody, and
// Physics.Raycast against the bounds of the enabled colliders on active GameObjects (layer mask, triggers and,
// as in Unity, no hit on a collider the ray starts inside; the nearest hit wins). No simulation.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // World axis-aligned box around a local box (all eight corners through the transform).
        internal static Bounds WorldBox(Transform transform, Vector3 center, Vector3 size)
        {
            var world = new Bounds(transform.TransformPoint(center), Vector3.zero);
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                world.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
            }
            return world;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => WorldBox(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        public override Bounds bounds
        {
            get
            {
                var scale = transform.lossyScale;
                var worldRadius = radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * worldRadius));
            }
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public override Bounds bounds => WorldBox(transform, center, new Vector3(2f * radius, Mathf.Max(height, 2f * radius), 2f * radius));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }

        public Vector3 position
        {
            get => transform.position;
            // This moves the transform at once. Unity's Rigidbody.position moves the body, and the
            // transform follows only after the next physics step.
            set => transform.position = value;
        }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Transform transform => collider is null ? null : (collider.attachedRigidbody ?? (Component)collider).transform;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            var dir = direction.normalized;
            if (dir == Vector3.zero) return false;
            var nearest = maxDistance;
            var found = false;
            foreach (var obj in Object.Live)
            {
                if (!(obj is Collider collider) || !collider.enabled || collider.gameObject is null || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // UseGlobal is treated as Collide. Unity follows Physics.queriesHitTriggers
                // instead, which defaults to true, so a project that turns it off gets different
                // hits.
                if (collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var box = collider.bounds;
                if (box.Contains(origin) || !Enter(box, origin, dir, out var distance) || distance > nearest) continue;
                nearest = distance;
                hitInfo = new RaycastHit { collider = collider, point = origin + dir * distance, distance = distance };
                found = true;
            }
            return found;
        }

        // Slab test: distance along the ray at which it enters the box.
        private static bool Enter(Bounds box, Vector3 origin, Vector3 dir, out float distance)
        {
            float near = 0f, far = float.PositiveInfinity;
            Vector3 lo = box.min, hi = box.max;
            for (var axis = 0; axis < 3; axis++)
            {
                float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                float d = axis == 0 ? dir.x : axis == 1 ? dir.y : dir.z;
                float min = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
                float max = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (Math.Abs(d) < 1e-9f)
                {
                    if (o < min || o > max)
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (min - o) / d, t2 = (max - o) / d;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near <= far;
        }
    }
}
