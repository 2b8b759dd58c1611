using System;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;

namespace EnemyCompatibilityFixes
{
    // ModelReplacement's ragdoll updater can read .transform on a spine bone
    // that comes back null (bone not found by name), throwing every frame.
    // Visual-only; skip frames where a spine is missing.
    internal static class ModelReplacementUpdaterGuard
    {
        private static MethodInfo _getAvatarSpine;
        private static MethodInfo _getPlayerSpine;
        private static ManualLogSource _logger;
        private static int _logged;

        internal static void Initialize(Type updaterType, ManualLogSource logger)
        {
            _getAvatarSpine = AccessTools.Method(updaterType, "GetAvatarTransformFromBoneName");
            _getPlayerSpine = AccessTools.Method(updaterType, "GetPlayerTransformFromBoneName");
            _logger = logger;
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original method for this call. Both spines are
        /// looked up on every call.
        /// </summary>
        public static bool Prefix(object __instance)
        {
            try
            {
                // If a lookup method wasn't found, the original runs unguarded.
                if (__instance == null || _getAvatarSpine == null || _getPlayerSpine == null) return true;
                var avatar = _getAvatarSpine.Invoke(__instance, new object[] { "spine" }) as UnityEngine.Object;
                // Typed as UnityEngine.Object so the != null checks below also treat destroyed
                // objects as missing.
                var player = _getPlayerSpine.Invoke(__instance, new object[] { "spine" }) as UnityEngine.Object;
                // Normal frame: run the updater as before.
                if (avatar != null && player != null) return true;

                // Warns once per process.
                if (Interlocked.Exchange(ref _logged, 1) == 0)
                {
                    _logger?.LogWarning("Skipped an invalid ModelReplacement ragdoll updater with a missing spine; per-frame errors were prevented.");
                }
                // A spine is missing: skip this frame.
                return false;
            }
            catch
            {
                // If the check itself fails, the original runs rather than being skipped.
                return true;
            }
        }
    }
}
