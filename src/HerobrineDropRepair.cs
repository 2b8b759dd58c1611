/*
 * Keeps items dropped from a player's slots pickable for a short while after the patched method
 * runs. Prefix snapshots the non-null items in the slots of the targeted player. Postfix queues
 * each of those items with a three-second deadline in real time. Each call to Update then restores
 * the pickup state of every queued item that is not currently held. The shared Pending list is the
 * only state linking the three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class HerobrineDropRepair
{
    private sealed class RepairEntry
    {
        internal GrabbableObject Item;
        internal float Until;
    }

    private static readonly List<RepairEntry> Pending = new();
    private static ManualLogSource _logger;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    public static void Prefix(object __instance, out GrabbableObject[] __state)
    {
        // EnemyAI.targetPlayer is used first; the "hauntingPlayer" field is read by reflection
        // only when that is null or the instance is not an EnemyAI.
        var player = (__instance as EnemyAI)?.targetPlayer ??
                     AccessTools.Field(__instance?.GetType(), "hauntingPlayer")
                         ?.GetValue(__instance) as GameNetcodeStuff.PlayerControllerB;
        __state = player?.ItemSlots?.Where(item => item != null).ToArray() ??
                  Array.Empty<GrabbableObject>();
    }

    public static void Postfix(GrabbableObject[] __state)
    {
        if (__state is not { Length: > 0 }) return;

        // All items from one call share one deadline: queued at realtime 100s, they stay eligible
        // until 103s.
        var expiresAt = Time.realtimeSinceStartup + 3f;
        foreach (var item in __state)
        {
            if (item != null)
            {
                Pending.Add(
                    new RepairEntry
                    {
                        Item = item,
                        Until = expiresAt
                    });
            }
        }

        _logger?.LogInfo($"Queued pickup-state repair for {__state.Length} item(s) dropped by Herobrine.");
    }

    internal static void Update()
    {
        var now = Time.realtimeSinceStartup;
        // Walking backwards lets RemoveAt drop entries without shifting ones still to be visited.
        for (var index = Pending.Count - 1; index >= 0; index--)
        {
            var entry = Pending[index];
            if (entry.Item == null || now > entry.Until)
            {
                Pending.RemoveAt(index);
                continue;
            }

            // Held items are skipped but stay queued, so they are retried until their deadline
            // passes.
            if (entry.Item.playerHeldBy != null || entry.Item.isHeld) continue;

            entry.Item.grabbable = true;
            entry.Item.isPocketed = false;
            entry.Item.parentObject = null;
            entry.Item.EnablePhysics(true);
            if (entry.Item.propColliders != null)
            {
                foreach (var collider in entry.Item.propColliders)
                {
                    if (collider != null) collider.enabled = true;
                }
            }
        }
    }
}
