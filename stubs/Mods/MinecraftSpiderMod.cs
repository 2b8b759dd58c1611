// Stand-in for MinecraftSpiderMod (SkunkWerx.MinecraftSpiderMod): SandSpiderAIPatch, its Harmony patches on the
// spider. It keeps a leg timer per spider in _timeSinceMovingLegs and advances it every Update (a spider without an
// entry throws KeyNotFoundException); the first Update also sets up the spider's legs. Its cleanup on KillEnemy
// destroys the legs, so a spider it never set up throws NullReferenceException. Applied as the mod applies it:
// new Harmony("SkunkWerx.MinecraftSpiderMod") patching this class.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MinecraftSpiderMod.Patches
{
    [HarmonyPatch(typeof(SandSpiderAI))]
    public static class SandSpiderAIPatch
    {
        private static Dictionary<SandSpiderAI, float> _timeSinceMovingLegs = new Dictionary<SandSpiderAI, float>();
        private static readonly Dictionary<SandSpiderAI, Transform> Legs = new Dictionary<SandSpiderAI, Transform>();

        [HarmonyPatch("Update"), HarmonyPostfix]
        private static void UpdatePostfix(SandSpiderAI __instance)
        {
            _timeSinceMovingLegs[__instance] += Time.deltaTime;
            if (!Legs.ContainsKey(__instance)) Legs[__instance] = new GameObject("SpiderLegs").transform;
        }

        [HarmonyPatch("KillEnemy"), HarmonyPostfix]
        private static void KillEnemyPostfix(SandSpiderAI __instance)
        {
            Legs.TryGetValue(__instance, out var legs);
            Object.Destroy(legs.gameObject);
            Legs.Remove(__instance);
            _timeSinceMovingLegs.Remove(__instance);
        }
    }
}
