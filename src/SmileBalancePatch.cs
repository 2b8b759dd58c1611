/*
 * Rebalances an enemy type that is only known at run time, using reflection. SetType caches the
 * type and its speed field, distance fields and visibility method. Without that call StartPostfix
 * does nothing. After the enemy starts, the postfix scales its chase speed by the configured
 * percentage, sets its vanish distances and refreshes its visibility; errors are logged as
 * warnings.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes
{
    internal static class SmileBalancePatch
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _speedPercent;
        private static ConfigEntry<float> _visibleDistance;
        private static ManualLogSource _logger;
        private static Type _smileType;
        private static System.Reflection.FieldInfo _speedField;
        private static System.Reflection.FieldInfo _minDistanceField;
        private static System.Reflection.FieldInfo _maxDistanceField;
        private static System.Reflection.MethodInfo _setVisibility;
        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<float> speedPercent, ConfigEntry<float> visibleDistance, ManualLogSource logger)
        {
            _enabled = enabled; _speedPercent = speedPercent; _visibleDistance = visibleDistance; _logger = logger;
        }
        internal static void SetType(Type type)
        {
            _smileType = type;
            _speedField = AccessTools.Field(type, "currentChaseSpeed");
            _minDistanceField = AccessTools.Field(type, "MinVanishDistance");
            _maxDistanceField = AccessTools.Field(type, "MaxVanishDistance");
            _setVisibility = AccessTools.Method(type, "SetCurrentVisibility");
        }

        public static void StartPostfix(object __instance)
        {
            // The instance check keeps the postfix from touching other types that share the
            // patched start method.
            if (_enabled?.Value != true || __instance == null || _smileType == null || !_smileType.IsInstanceOfType(__instance)) return;
            try
            {
                // If the speed field is missing or is not a float, 5.5 is used as the base speed.
                var current = _speedField?.GetValue(__instance) is float value ? value : 5.5f;
                // The factor is clamped to 0–1, so the speed is only ever lowered: 50 percent
                // turns 5.5 into 2.75, and 150 percent leaves it unchanged.
                _speedField?.SetValue(__instance, current * Mathf.Clamp01(_speedPercent.Value / 100f));
                var minimum = Mathf.Max(4f, _visibleDistance.Value);
                _minDistanceField?.SetValue(__instance, minimum);
                // The minimum distance is at least 4 and the maximum is at least 10 and 1.7 times
                // the minimum. A setting of 8 gives 8 and 13.6; a setting of 2 gives 4 and 10.
                _maxDistanceField?.SetValue(__instance, Mathf.Max(10f, minimum * 1.7f));
                // The visibility method is called with no arguments so the new distances are
                // applied straight away.
                _setVisibility?.Invoke(__instance, null);
            }
            catch (Exception ex)
            {
                _logger?.LogWarning("Could not rebalance Smile: " + ex.GetBaseException().Message);
            }
        }
    }
}
