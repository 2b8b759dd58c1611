/*
 * Keeps enemies whose type name matches the configured list from being hurt by players and lets
 * other damage kill them. Update scans the spawned enemies about once per second and prepares each
 * matching enemy one time. That means marking its type as able to die and be destroyed, giving it
 * health, and attaching hazard collision. The Harmony prefixes then filter hits: player hits are
 * dropped and other damage is applied by the owner or the server. The kill patches force
 * destruction and, once per enemy, end a flight effect on the local player through reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace EnemyCompatibilityFixes
{
    /// <summary>
    /// Makes enemies whose type names are configured mortal to map hazards, immune
    /// to player hits and free of remains when they die.
    /// </summary>
    internal static class DiceEnemyHazardBalance
    {
        /// <summary>
        /// Instance IDs of enemies already prepared by Update, so the setup runs only once per
        /// enemy.
        /// </summary>
        private static readonly HashSet<int> Prepared = new HashSet<int>();
        /// <summary>
        /// Instance IDs whose flight reset has already run; KillPrefix and KillPostfix both add to
        /// it, so DisableLocalDiceFlight runs at most once per enemy.
        /// </summary>
        private static readonly HashSet<int> FlightEnded = new HashSet<int>();
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _names;
        private static ConfigEntry<int> _health;
        private static ManualLogSource _logger;
        private static float _nextScan;
        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<string> names, ConfigEntry<int> health, ManualLogSource logger)
        { _enabled = enabled; _names = names; _health = health; _logger = logger; }
        internal static void Update()
        {
            // _nextScan pushes the next scan one second of unscaled time ahead, so the scan keeps
            // running when timeScale is changed.
            if (_enabled?.Value != true || Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + 1f;
            var enemies = RoundManager.Instance?.SpawnedEnemies;
            if (enemies == null) return;
            // Iterating a copy keeps the loop valid if SpawnedEnemies changes during it.
            foreach (var enemy in enemies.ToArray())
            {
                if (enemy == null || !Matches(enemy)) continue;
                var id = enemy.GetInstanceID();
                if (!Prepared.Add(id)) continue;
                if (enemy.enemyType != null) { enemy.enemyType.canDie = true; enemy.enemyType.destroyOnDeath = true; }
                // Only an enemy with no health gets the configured value, with a floor of 1: a
                // setting of 0 gives 1 HP, and an enemy that already has 3 HP keeps them.
                if (enemy.enemyHP <= 0) enemy.enemyHP = Mathf.Max(1, _health.Value);
                RepairHazardCollision(enemy);
                _logger?.LogInfo("Made dice enemy '" + enemy.enemyType?.enemyName + "' mortal to map hazards with no remains.");
            }
        }

        /// <summary>
        /// Points every collision detector under the enemy, inactive ones included, back at the
        /// enemy. Only when it finds none does it build a new trigger.
        /// </summary>
        private static void RepairHazardCollision(EnemyAI enemy)
        {
            var detectors = enemy.GetComponentsInChildren<EnemyAICollisionDetect>(true);
            foreach (var detector in detectors)
            {
                detector.mainScript = enemy;
                // Put each detector on the enemy layer with the Enemy tag.
                detector.gameObject.layer = 19;
                detector.gameObject.tag = "Enemy";
            }
            if (detectors.Length != 0) return;

            // No detector exists: add a small trigger that serves as one.
            var root = new GameObject("ECF_HazardCollision") { layer = 19, tag = "Enemy" };
            root.transform.SetParent(enemy.transform, false);
            // The trigger sits 0.75 units above the enemy's origin and has a 0.65 radius.
            root.transform.localPosition = Vector3.up * 0.75f;
            var trigger = root.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.65f;
            var detect = root.AddComponent<EnemyAICollisionDetect>();
            detect.mainScript = enemy;
            detect.alwaysAllowHitting = true;
        }

        /// <summary>
        /// Returning true lets the original hit method run. That happens for non-matching enemies,
        /// for a null instance, and for a client that is neither owner nor server. Otherwise the
        /// damage is applied here with a minimum of 1: 3 HP hit with force 0 drops to 2.
        /// </summary>
        public static bool PlayerDamagePrefix(EnemyAI __instance, int force, PlayerControllerB playerWhoHit)
        {
            if (_enabled?.Value != true || !Matches(__instance)) return true;
            if (playerWhoHit != null) return false; // player hits do not damage a dice enemy
            var manager = NetworkManager.Singleton;
            if (__instance == null || (!__instance.IsOwner && manager?.IsServer != true)) return true;
            __instance.enemyHP = Mathf.Max(0, __instance.enemyHP - Mathf.Max(1, force));
            // The isEnemyDead check stops a second kill call on an enemy that is already dying.
            if (__instance.enemyHP <= 0 && !__instance.isEnemyDead) __instance.KillEnemyOnOwnerClient(true);
            return false;
        }

        internal static bool IsHazardOnly(EnemyAI enemy) { return _enabled?.Value == true && Matches(enemy); }

        public static void KillPrefix(EnemyAI __instance, ref bool __0)
        {
            if (_enabled?.Value != true || !Matches(__instance)) return;
            // Always destroy on death so no remains are left.
            __0 = true;
            // Add returns false for an ID already handled, so the flight reset is skipped on a
            // repeat kill.
            if (__instance != null && FlightEnded.Add(__instance.GetInstanceID())) DisableLocalDiceFlight();
        }

        /// <summary>
        /// Ends the flight effect only if the enemy is actually dead after the original kill ran,
        /// and only when the prefix did not already do so.
        /// </summary>
        public static void KillPostfix(EnemyAI __instance)
        {
            if (_enabled?.Value != true || __instance == null || !Matches(__instance) || !__instance.isEnemyDead) return;
            if (FlightEnded.Add(__instance.GetInstanceID())) DisableLocalDiceFlight();
        }

        /// <summary>
        /// Splits the config on commas and normalizes both sides the same way. With "Dice, Other",
        /// an enemy named "DiceEnemy" becomes "dice" and matches.
        /// </summary>
        private static bool Matches(EnemyAI enemy)
        {
            var raw = enemy?.enemyType?.enemyName;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var normalized = NormalizeEnemyName(raw);
            var names = (_names?.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeEnemyName);
            // A config entry that normalizes to nothing, such as "Enemy", never matches anything.
            return names.Any(name => name.Length > 0 && name == normalized);
        }
        private static string NormalizeEnemyName(string value)
        {
            var normalized = Normalize(value);
            // Allow configs to use the short name (for example, Dice) while
            // still matching enemy-type names such as DiceEnemy.
            normalized = normalized.Replace("enemytype", string.Empty);
            // Only one trailing "enemy" is removed. "Dice Enemy Type" becomes "diceenemytype",
            // then "dice" after the replace; "DiceEnemy" becomes "dice" through this suffix cut.
            if (normalized.EndsWith("enemy", StringComparison.Ordinal)) normalized = normalized.Substring(0, normalized.Length - 5);
            return normalized;
        }
        /// <summary>
        /// Keeps only letters and digits, in lowercase, so spacing, punctuation and case do not
        /// affect matching; null gives an empty string.
        /// </summary>
        private static string Normalize(string value) { return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray()); }

        private static void DisableLocalDiceFlight()
        {
            // Everything happens through reflection by type name, and any exception is caught and
            // logged as a warning rather than thrown out of the kill patch.
            try
            {
                // Mystery Dice keeps its flight state in static fields; clear
                // them and restore movement on this client.
                var flyType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("MysteryDice.Effects.Fly", false))
                    .FirstOrDefault(type => type != null);
                AccessTools.Field(flyType, "CanFly")?.SetValue(null, false);
                AccessTools.Field(flyType, "isFlying")?.SetValue(null, false);
                AccessTools.Field(flyType, "tapCount")?.SetValue(null, 0);
                var player = GameNetworkManager.Instance?.localPlayerController;
                // Movement input and ladder state are reset only for this client's player.
                if (player != null) { player.disableMoveInput = false; player.isClimbingLadder = false; }
                HUDManager.Instance?.DisplayTip("Flight ended", "The dice enemy was destroyed by the facility.", false, false, "ECF_DICE_FLIGHT_END");
            }
            catch (Exception ex) { _logger?.LogWarning("Could not end the dice flight effect: " + ex.GetBaseException().Message); }
        }
    }

}
