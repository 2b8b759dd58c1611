// Stand-in for UnityEngine.AI: the NavMesh is a list of walkable boxes (stand-in extras NavMesh.AddSurface and
// NavMesh.ClearSurfaces; FrameDriver.ResetScene clears them), SamplePosition finds the closest point on them, and
// NavMeshAgent keeps its settings, is on the NavMesh while a surface contains its position, and moves its transform
// by Move and Warp. No path finding: SetDestination stores the destination and gives the agent a path.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<Bounds> Surfaces = new List<Bounds>();

        // Stand-in extra: a walkable box (give it some height so that agents standing on it are inside).
        public static void AddSurface(Bounds area) => Surfaces.Add(area);
        public static void ClearSurfaces() => Surfaces.Clear();

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            var best = maxDistance;
            foreach (var surface in Surfaces)
            {
                var point = surface.ClosestPoint(sourcePosition);
                var distance = Vector3.Distance(point, sourcePosition);
                if (distance > best) continue;
                best = distance;
                hit = new NavMeshHit { position = point, distance = distance, hit = true };
            }
            return hit.hit;
        }

        internal static bool Contains(Vector3 position) => Surfaces.Exists(surface => surface.Contains(position));
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float baseOffset { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.Contains(transform.position);

        public Vector3 destination
        {
            get => _destination;
            set => SetDestination(value);
        }


        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            _destination = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        // Moves by the offset, kept on the NavMesh.
        public void Move(Vector3 offset)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"Move\" can only be called on an active agent that has been placed on a NavMesh.");
                return;
            }
            var target = transform.position + offset;
            if (!NavMesh.Contains(target) && NavMesh.SamplePosition(target, out var hit, Mathf.Infinity, NavMesh.AllAreas)) target = hit.position;
            transform.position = target;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            hasPath = false;
            return true;
        }
    }
}
