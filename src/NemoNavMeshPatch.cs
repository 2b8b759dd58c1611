using UnityEngine.AI;

namespace EnemyCompatibilityFixes
{
    /// <summary>
    /// Moves the enemy onto the nearest NavMesh position and re-enables and warps
    /// its agent there, so the pathfinding that follows finds it on the NavMesh.
    /// </summary>
    internal static class NemoNavMeshPatch
    {
        public static void Prefix(EnemyAI __instance)
        {
            // Searches within 30 units across all areas (-1); with no hit, nothing is changed.
            if (__instance == null || !NavMesh.SamplePosition(__instance.transform.position, out var hit, 30f, -1)) return;
            __instance.transform.position = hit.position;
            if (__instance.agent == null) __instance.agent = __instance.GetComponent<NavMeshAgent>();
            if (__instance.agent == null) return;
            // The agent is switched off and on again before Warp, so it ends up enabled at the
            // sampled point.
            if (__instance.agent.enabled) __instance.agent.enabled = false;
            __instance.agent.enabled = true;
            __instance.agent.Warp(hit.position);
        }
    }
}
