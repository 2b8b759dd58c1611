/*
 * Turns a dead Masked enemy that was mimicking a dead player back into that player's carryable
 * body. The prefix records the mimicked player and position before the death method runs, and the
 * postfix queues a pending restore for that player and tries it at once. Update retries pending
 * entries every 0.2 seconds for up to 5 seconds and despawns replaced Masked models after a short
 * delay. A restore reactivates the player's ragdoll at the recorded position and then either
 * revives its existing grabbable object or, on the server, spawns a new one. Reset clears all
 * three static collections.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace EnemyCompatibilityFixes
{
    internal static class MaskedBodyPatch
    {
        private static ManualLogSource _logger;
        /// <summary>
        /// Body IDs already handled. In the existing-body path it only limits the log message to
        /// once per body.
        /// </summary>
        private static readonly HashSet<int> Restored = new HashSet<int>();
        /// <summary>
        /// At most one entry per player, because Postfix removes any earlier entry before adding a
        /// new one.
        /// </summary>
        private static readonly List<PendingMaskedBody> Pending = new List<PendingMaskedBody>();
        /// <summary>
        /// Filled only on the server by RemoveDeadMasked; Update despawns each entry once its time
        /// comes.
        /// </summary>
        private static readonly List<DeadMaskedCleanup> Cleanup = new List<DeadMaskedCleanup>();

        internal static void SetLogger(ManualLogSource logger) { _logger = logger; }

        internal static void Reset()
        {
            Restored.Clear();
            Pending.Clear();
            Cleanup.Clear();
        }

        /// <summary>
        /// True when any active, living Masked enemy is mimicking this player; a null player or any
        /// exception gives false.
        /// </summary>
        internal static bool HasLivingMaskedForPlayer(PlayerControllerB player)
        {
            if (player == null) return false;
            try
            {
                return Object.FindObjectsOfType<MaskedPlayerEnemy>(false).Any(enemy =>
                    enemy != null && !enemy.isEnemyDead && enemy.mimickingPlayer == player);
            }
            catch { return false; }
        }

        /// <summary>
        /// Passed from Prefix to Postfix through Harmony's __state parameter.
        /// </summary>
        public sealed class MaskedDeathState
        {
            public PlayerControllerB Player;
            public Vector3 Position;
        }

        private sealed class PendingMaskedBody
        {
            internal PlayerControllerB Player;
            internal MaskedPlayerEnemy Enemy;
            internal Vector3 Position;
            internal float RetryAt;
            internal float ExpiresAt;
        }

        private sealed class DeadMaskedCleanup
        {
            internal MaskedPlayerEnemy Enemy;
            internal float RemoveAt;
        }

        public static void Prefix(MaskedPlayerEnemy __instance, out MaskedDeathState __state)
        {
            __state = new MaskedDeathState
            {
                Player = __instance?.mimickingPlayer,
                Position = __instance == null ? Vector3.zero : __instance.transform.position
            };
        }

        public static void Postfix(MaskedPlayerEnemy __instance, MaskedDeathState __state)
        {
            // Falls back to the enemy's current values when no recorded state exists.
            var player = __state?.Player ?? __instance?.mimickingPlayer;
            // Nothing is queued unless the mimicked player is dead, since only a dead player has a
            // body to restore.
            if (player == null || !player.isPlayerDead) return;

            var position = __state == null ? __instance.transform.position : __state.Position;
            // A newer death for the same player replaces the older pending entry.
            Pending.RemoveAll(entry => entry.Player == player);
            Pending.Add(new PendingMaskedBody
            {
                Player = player,
                Enemy = __instance,
                Position = position,
                RetryAt = 0f,
                ExpiresAt = Time.realtimeSinceStartup + 5f
            });
            // RetryAt is 0, so if this first attempt fails, the next Update tries again without
            // waiting.
            TryRestore(Pending[Pending.Count - 1]);
        }

        internal static void Update()
        {
            var now = Time.realtimeSinceStartup;
            // Both loops run backwards so RemoveAt does not skip the following element.
            for (var i = Cleanup.Count - 1; i >= 0; i--)
            {
                var item = Cleanup[i];
                if (now < item.RemoveAt) continue;
                // The entry is removed before the despawn, so a despawn that throws is logged and
                // not tried again.
                Cleanup.RemoveAt(i);
                var enemy = item.Enemy;
                if (enemy == null) continue;
                try
                {
                    var network = enemy.NetworkObject;
                    // A spawned network object is despawned, with destruction, for every client;
                    // anything else is only destroyed locally.
                    if (network != null && network.IsSpawned) network.Despawn(true);
                    else UnityEngine.Object.Destroy(enemy.gameObject);
                    _logger?.LogInfo("Removed the dead Masked model after replacing it with a carryable player body.");
                }
                catch (System.Exception ex)
                {
                    _logger?.LogWarning("Could not remove the replaced Masked model: " + ex.GetBaseException().Message);
                }
            }
            for (var i = Pending.Count - 1; i >= 0; i--)
            {
                var entry = Pending[i];
                // An entry is dropped without a restore once its player is gone or its 5 seconds
                // have passed.
                if (entry.Player == null || now > entry.ExpiresAt)
                {
                    Pending.RemoveAt(i);
                    continue;
                }
                if (now < entry.RetryAt) continue;
                // Attempts are spaced 0.2 seconds apart, so a 5-second window allows about 25
                // tries.
                entry.RetryAt = now + 0.2f;
                if (TryRestore(entry)) Pending.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns true once a carryable body exists for the entry and false when it should be
        /// tried again later. The body must exist and every ragdoll part must be present.
        /// Non-server clients can only succeed through an existing grabbable object.
        /// </summary>
        private static bool TryRestore(PendingMaskedBody entry)
        {
            try
            {
                var player = entry.Player;
                var body = player?.deadBody;
                var manager = NetworkManager.Singleton;
                if (body == null || manager == null) return false;
                // Restore only a completely initialized death ragdoll.
                if (body.bodyParts == null || body.bodyParts.Length == 0 || body.bodyParts.Any(part => part == null)) return false;
                var bodyId = body.playerObjectId;

                // Reactivate the original body first.
                body.gameObject.SetActive(true);
                body.deactivated = false;
                body.canBeGrabbedBackByPlayers = true;
                body.SetBodyPartsKinematic(false);
                body.SetRagdollPositionSafely(entry.Position, true);
                // Any model-replacement ragdoll is restored after the base body is active and
                // placed, so it sits at the same position.
                RestoreModelReplacement(player, body);

                // Reusing the existing grabbable object works on any client. It is rebound to this
                // body ID and ragdoll, moved, and has all of its colliders switched back on.
                var existing = body.grabBodyObject as RagdollGrabbableObject;
                if (existing != null)
                {
                    existing.gameObject.SetActive(true);
                    existing.bodyID = bodyId;
                    existing.ragdoll = body;
                    existing.transform.position = entry.Position;
                    foreach (var collider in existing.GetComponentsInChildren<Collider>(true)) collider.enabled = true;

                    if (Restored.Add(bodyId)) _logger?.LogInfo("Reactivated the existing carryable body for masked player " + bodyId + ".");
                    RemoveDeadMasked(entry);
                    return true;
                }

                // Creating and spawning the grabbable body is a server action.
                if (!manager.IsServer) return false;

                var prefab = StartOfRound.Instance?.ragdollGrabbableObjectPrefab;
                if (prefab == null) return false;
                // The new body spawns at the Masked enemy's death position under the props
                // container.
                var instance = Object.Instantiate(prefab, entry.Position, Quaternion.identity, StartOfRound.Instance.propsContainer);
                var grab = instance.GetComponent<RagdollGrabbableObject>();
                var network = instance.GetComponent<NetworkObject>();
                // A prefab without both components is destroyed at once and the attempt counts as
                // failed.
                if (grab == null || network == null) { Object.Destroy(instance); return false; }

                grab.bodyID = bodyId;
                grab.ragdoll = body;
                // Linking both ways lets a later attempt find this object through the
                // existing-body path.
                body.grabBodyObject = grab;
                // Spawn with default ownership.
                network.Spawn(false);
                Restored.Add(bodyId);
                _logger?.LogInfo("Created a carryable revive body for masked player " + bodyId + ".");
                RemoveDeadMasked(entry);
                return true;
            }
            catch (System.Exception ex)
            {
                _logger?.LogWarning("Could not restore a masked player's carryable body: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Works only on an enemy that is already dead. Every client hides its renderers, but only
        /// the server queues the despawn, and only once per enemy.
        /// </summary>
        private static void RemoveDeadMasked(PendingMaskedBody entry)
        {
            var manager = NetworkManager.Singleton;
            var enemy = entry?.Enemy;
            if (enemy == null || !enemy.isEnemyDead) return;
            // Hide the original model immediately once the replacement body
            // exists; the server performs the real despawn.
            foreach (var renderer in enemy.GetComponentsInChildren<Renderer>(true))
                if (renderer != null) renderer.enabled = false;
            if (manager == null || !manager.IsServer) return;
            if (Cleanup.Any(item => item.Enemy == enemy)) return;
            // The despawn waits 0.75 seconds after the body is restored.
            Cleanup.Add(new DeadMaskedCleanup { Enemy = enemy, RemoveAt = Time.realtimeSinceStartup + 0.75f });
        }

        /// <summary>
        /// Works only when the replacement component type is loaded and present on the player. If
        /// its dead-body field is empty, it rebuilds the replacement from the game ragdoll and then
        /// shows the replacement model.
        /// </summary>
        private static void RestoreModelReplacement(PlayerControllerB player, DeadBodyInfo body)
        {
            var replacementType = AccessTools.TypeByName("ModelReplacement.BodyReplacementBase");
            if (replacementType == null || player == null || body == null) return;
            var component = player.GetComponent(replacementType);
            if (component == null) return;
            var field = AccessTools.Field(replacementType, "replacementDeadBody");
            var replacement = field?.GetValue(component) as Object;
            if (replacement == null)
            {
                // Rebuild the replacement ragdoll from the game's original ragdoll.
                AccessTools.Method(replacementType, "CreateAndParentRagdoll")?.Invoke(component, new object[] { body });
                replacement = field?.GetValue(component) as Object;
                _logger?.LogInfo("Recreated the model-replacement ragdoll for masked player " + body.playerObjectId + ".");
            }
            if (replacement is GameObject model)
            {
                model.SetActive(true);
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null) renderer.enabled = true;
                var originalMesh = body.GetComponentInChildren<SkinnedMeshRenderer>(true);
                // Hiding the game's own skinned mesh leaves only the replacement model visible on
                // the body.
                if (originalMesh != null) originalMesh.enabled = false;
            }
        }
    }
}
