/*
 * Harmony prefixes that return false, so each one replaces the method it patches outright. Prefix
 * reports whether the spray can is the item its holder is holding. It checks the server-held item
 * first, then the locally held item, and then the item in the current slot. The paint-size getter
 * and setter keep one size per component in a static dictionary, and the RPC prefix never sends
 * the size, so it stays on this client.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes
{
    /// <summary>
    /// Supplies BetterSprayPaint's held-item check for spray cans and keeps the
    /// paint size local to this client.
    /// </summary>
    internal static class BetterSprayPaintReservedPatch
    {
        private static readonly Dictionary<int, float> LocalPaintSizes = new Dictionary<int, float>();
        public static bool Prefix(Component __instance, ref bool __result)
        {
            var spray = __instance?.GetComponent<SprayPaintItem>();
            var holder = spray == null ? null : spray.playerHeldBy;
            if (holder == null) { __result = false; return false; }

            __result = holder.currentlyHeldObjectServer == spray || holder.currentlyHeldObject == spray;
            // The slot fallback runs only while the earlier checks fail and the index lies inside
            // ItemSlots; a slot of -1, or one equal to the array length, leaves the result false.
            if (!__result && holder.ItemSlots != null && holder.currentItemSlot >= 0 && holder.currentItemSlot < holder.ItemSlots.Length)
                __result = holder.ItemSlots[holder.currentItemSlot] == spray;
            return false;
        }

        public static bool PaintSizeGetterPrefix(Component __instance, ref float __result)
        {
            var id = __instance == null ? 0 : __instance.GetInstanceID();
            // An instance ID of 0, or one that has never been set, reads as the default size 1.
            __result = id != 0 && LocalPaintSizes.TryGetValue(id, out var size) ? size : 1f;
            return false;
        }

        public static bool PaintSizeSetterPrefix(Component __instance, float __0)
        {
            // Values are clamped to 0.1–5 before storage: a request of 7 stores 5 and a request of
            // 0 stores 0.1.
            if (__instance != null) LocalPaintSizes[__instance.GetInstanceID()] = Mathf.Clamp(__0, 0.1f, 5f);
            return false;
        }
        public static bool PaintSizeRpcPrefix() { return false; }
    }
}
