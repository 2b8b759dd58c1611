/*
 * Adds a category and HP line for the instance's "enemy" field to the returned text, but only
 * while the local player is dead. Hazard-only is checked first, then IMMUNE when canDie is false
 * or enemyType is missing, then BlobAI; any other enemy counts as player-killable. Any exception
 * leaves the result unchanged.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class PoltergeistEnemyHealthPatch
{
    public static void Postfix(object __instance, ref string __result)
    {
        try
        {
            var localPlayer = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayer == null || !localPlayer.isPlayerDead) return;

            var enemy = AccessTools.Field(__instance?.GetType(), "enemy")
                ?.GetValue(__instance) as EnemyAI;
            if (enemy == null) return;

            var canDie = enemy.enemyType != null && enemy.enemyType.canDie;
            var category = DiceEnemyHazardBalance.IsHazardOnly(enemy)
                ? "HAZARD-ONLY"
                : !canDie
                    ? "IMMUNE"
                    : enemy is BlobAI
                        ? "SPECIAL KILL ONLY"
                        : "PLAYER-KILLABLE";

            // Trailing whitespace is trimmed before the newline, and HP is clamped, so an enemyHP
            // of -2 shows "HP: 0".
            __result = (__result ?? string.Empty).TrimEnd() +
                       $"\n[{category}] HP: {Mathf.Max(0, enemy.enemyHP)}";
        }
        catch
        {
        }
    }
}
