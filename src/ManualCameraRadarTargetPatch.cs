/*
 * Patches the MoveNext of ManualCameraRenderer's nested iterator type, chosen as the one whose
 * name begins with <updateMapTarget> and that has a setRadarTargetIndex field. The transpiler
 * rewrites one isPlayerControlled field load into a call to IsControlledOrNotAPlayer, leaving
 * every other instruction as it is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using GameNetcodeStuff;

namespace EnemyCompatibilityFixes
{
    // The radar target update can read a player's isPlayerControlled after
    // only checking playerClientId. A disconnect or stale radar index can
    // leave a null player in that async update. Replace that one null-unsafe
    // isPlayerControlled read with a null-safe method call.
    [HarmonyPatch]
    internal static class ManualCameraRadarTargetPatch
    {
        private static MethodBase TargetMethod()
        {
            var type = typeof(ManualCameraRenderer)
                .GetNestedTypes(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(candidate =>
                    candidate.Name.StartsWith("<updateMapTarget>", StringComparison.Ordinal) &&
                    AccessTools.Field(candidate, "setRadarTargetIndex") != null);
            return type is null ? null : AccessTools.Method(type, "MoveNext");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var controlledField = AccessTools.Field(
                typeof(PlayerControllerB),
                nameof(PlayerControllerB.isPlayerControlled));
            var safeCheck = AccessTools.Method(
                typeof(ManualCameraRadarTargetPatch),
                nameof(IsControlledOrNotAPlayer));
            var replaced = false;

            foreach (var instruction in instructions)
            {
                // Only the first matching load is replaced; any later reads of isPlayerControlled
                // stay as plain field loads.
                if (!replaced &&
                    instruction.opcode == OpCodes.Ldfld &&
                    Equals(instruction.operand, controlledField))
                {
                    // The swap keeps the stack balanced: the static call takes the same
                    // PlayerControllerB the ldfld would have consumed and leaves a bool in its
                    // place.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = safeCheck;
                    replaced = true;
                }

                yield return instruction;
            }
        }

        private static bool IsControlledOrNotAPlayer(PlayerControllerB player)
        {
            // The first test catches a true null reference, and the second uses Unity's overloaded
            // equality, which also matches a destroyed object. In both cases the result is true,
            // exactly as if the player were controlled.
            return player is null || player == null || player.isPlayerControlled;
        }
    }
}
