/*
 * Prefix that lets the SCP-966 AI's original method run except when the enemy is outside state 0
 * and its Scp966TargetPlayer getter returns null. In that case it clears the path, switches to
 * state 0 and skips the original for that call. If Initialize could not resolve the getter, every
 * call lets the original run.
 */
using System;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace EnemyCompatibilityFixes
{
    // The SCP-966 AI's Scp966TargetPlayer can be momentarily null right as a
    // target vanishes mid-attack, so DoAIInterval throws repeatedly.
    // Vanilla AI switches to state 0 when the target is lost.
    internal static class Scp966TargetGuard
    {
        private static MethodInfo _getTarget;
        private static ManualLogSource _logger;
        private static int _logged;

        internal static void Initialize(Type type, ManualLogSource logger)
        {
            _getTarget = AccessTools.PropertyGetter(type, "Scp966TargetPlayer");
            _logger = logger;
        }

        public static bool Prefix(object __instance)
        {
            try
            {
                var enemy = __instance as EnemyAI;
                if (enemy == null || enemy.currentBehaviourStateIndex == 0 || _getTarget == null)
                {
                    return true;
                }

                // The cast together with Unity's != null treats a destroyed player the same as a
                // missing one.
                if (_getTarget.Invoke(__instance, null) as GameNetcodeStuff.PlayerControllerB != null)
                {
                    return true;
                }

                // ResetPath is called only on an enabled agent that is on the NavMesh, where
                // NavMeshAgent path calls are valid.
                if (enemy.agent != null && enemy.agent.enabled && enemy.agent.isOnNavMesh)
                {
                    enemy.agent.ResetPath();
                }
                enemy.SwitchToBehaviourState(0);
                // Interlocked.Exchange lets the warning print only once, even if several calls
                // race.
                if (Interlocked.Exchange(ref _logged, 1) == 0)
                {
                    _logger?.LogWarning(
                        "Recovered SCP-966 after its current target disappeared; repeated DoAIInterval errors were prevented.");
                }
                return false;
            }
            catch
            {
                // Any error during the check falls back to running the original method.
                return true;
            }
        }
    }
}
