using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes
{
    /// <summary>
    /// Skips Mirage's Masked animator layer update for possessed Masked enemies and
    /// whenever the layer index is negative; all other updates run unchanged.
    /// </summary>
    internal static class MirageMaskedLayerGuard
    {
        private static FieldInfo _layerIndex;
        internal static void Initialize(Type type)
        {
            _layerIndex = AccessTools.Field(type, "layerIndex");
        }

        /// <summary>
        /// Returning false skips the original update; any reflection error lets it run.
        /// </summary>
        public static bool Prefix(object __instance)
        {
            try
            {
                // A possessed Masked never gets this layer update.
                if (__instance is Component component && MaskedPossessionSystem.IsControlled(component.GetComponentInParent<MaskedPlayerEnemy>()))
                    return false;

                var intVar = _layerIndex?.GetValue(__instance);
                // layerIndex is read through its Value property; if either is missing the value is
                // null and the update runs.
                var valueProperty = intVar == null ? null : AccessTools.Property(intVar.GetType(), "Value");
                var value = valueProperty?.GetValue(intVar, null);
                // Skips only when the value is a negative int.
                return !(value is int raw && raw < 0);
            }
            catch { return true; }
        }
    }
}
