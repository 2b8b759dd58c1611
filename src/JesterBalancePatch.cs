/*
 * Makes opened Jesters killable by player hits and, when configured, lets a playing boombox
 * override player targeting. Per-Jester state lives in dictionaries keyed by instance ID: the
 * cached boombox, the time a usable target has existed since (CalmSince), and the scan and path
 * throttles. UpdatePrefix and DoAIIntervalPrefix both run FollowActiveBoombox, which finds or
 * reuses a target and, once the calm delay has passed, closes the Jester and steers it. A true
 * result there skips the original DoAIInterval, and UpdatePostfix re-applies movement after
 * Update. Initialize must run first, because the radius and calm entries are read without null
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace EnemyCompatibilityFixes;

internal static class JesterBalancePatch
{
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _boomboxCalms;
    private static ConfigEntry<float> _boomboxRadius;
    private static ConfigEntry<float> _calmSeconds;
    private static ManualLogSource _logger;
    /// <summary>
    /// Positive IDs mark kill logs and negated IDs mark boombox-priority logs, so each message
    /// prints once per Jester.
    /// </summary>
    private static readonly HashSet<int> Reported = new();
    private static readonly Dictionary<int, float> NextScan = new();
    private static readonly Dictionary<int, float> NextPathUpdate = new();
    private static readonly Dictionary<int, BoomboxItem> ActiveTargets = new();
    private static readonly Dictionary<int, float> CalmSince = new();

    internal static void Initialize(
        ConfigEntry<bool> enabled,
        ConfigEntry<bool> boomboxCalms,
        ConfigEntry<float> boomboxRadius,
        ConfigEntry<float> calmSeconds,
        ManualLogSource logger)
    {
        _enabled = enabled;
        _boomboxCalms = boomboxCalms;
        _boomboxRadius = boomboxRadius;
        _calmSeconds = calmSeconds;
        _logger = logger;
    }

    public static void UpdatePrefix(JesterAI __instance)
    {
        // canDie is written on the enemyType object rather than on this instance, and it is
        // reapplied on every Update while the setting is on.
        if (_enabled?.Value ?? false)
        {
            if (__instance?.enemyType != null)
                __instance.enemyType.canDie = true;
        }

        FollowActiveBoombox(__instance);
    }

    public static bool DoAIIntervalPrefix(JesterAI __instance)
    {
        // True from the boombox logic means this tick is handled, so returning false skips the
        // original interval.
        return !FollowActiveBoombox(__instance);
    }

    public static void UpdatePostfix(JesterAI __instance)
    {
        if (!TryGetActiveTarget(__instance, out var target)) return;
        MaintainMovement(__instance, target);
    }

    private static bool FollowActiveBoombox(JesterAI jester)
    {
        // Only the owning client drives the boombox behaviour; on other clients every path returns
        // false.
        if (_boomboxCalms?.Value != true || jester == null || jester.isEnemyDead || !jester.IsOwner)
            return false;

        var jesterId = jester.GetInstanceID();
        var target = ActiveTargets.TryGetValue(jesterId, out var cachedTarget)
            ? cachedTarget
            : null;
        var now = Time.unscaledTime;
        // While no usable target exists, CalmSince is reset on every tick, so the calm delay
        // counts only continuous time with a usable target.
        if (!IsUsableTarget(jester, target))
        {
            CalmSince[jesterId] = now;
            var nextScan = NextScan.TryGetValue(jesterId, out var scheduled) ? scheduled : 0f;
            if (now < nextScan) return false;

            // Each Jester rescans at most every 0.25s of unscaled time.
            NextScan[jesterId] = now + 0.25f;
            var radius = Mathf.Max(1f, _boomboxRadius.Value);
            // Sorting by squared distance before the radius test makes the first match the nearest
            // playing boombox within the radius, which is clamped to at least 1.
            target = UnityEngine.Object.FindObjectsOfType<BoomboxItem>()
                .Where(boombox => IsUsableTarget(jester, boombox))
                .OrderBy(boombox => Vector3.SqrMagnitude(boombox.transform.position - jester.transform.position))
                .FirstOrDefault(boombox => Vector3.Distance(boombox.transform.position, jester.transform.position) <= radius);

            if (target == null) ActiveTargets.Remove(jesterId);
            else ActiveTargets[jesterId] = target;
        }

        if (target == null) return false;
        // Still calming: with calmSeconds 3 and a target found at 10s, this returns false until
        // 13s. A boombox that moved out of range is dropped from the cache, which forces a rescan
        // and a new CalmSince.
        if (now - CalmSince[jesterId] < _calmSeconds.Value)
        {
            if (Vector3.Distance(target.transform.position, jester.transform.position) > Mathf.Max(1f, _boomboxRadius.Value))
                ActiveTargets.Remove(jesterId);
            return false;
        }

        // State 0 is treated as closed, and any other state is forced back to it.
        var wasOpen = jester.currentBehaviourStateIndex != 0;
        if (wasOpen) jester.SwitchToBehaviourState(0);

        jester.targetPlayer = null;
        jester.beginCrankingTimer =
            Mathf.Max(jester.beginCrankingTimer, 2f);
        MaintainMovement(jester, target);
        // The first takeover for each Jester logs the priority message; later ticks log only when
        // this call closed an open Jester.
        if (Reported.Add(-jesterId))
        {
            _logger?.LogInfo(
                "An active boombox took priority over players as the Jester's target; the Jester will remain closed and follow the music.");
        }
        else if (wasOpen)
        {
            _logger?.LogInfo("An active boombox closed the opened Jester.");
        }

        return true;
    }

    private static bool TryGetActiveTarget(JesterAI jester, out BoomboxItem target)
    {
        target = null;
        if (_boomboxCalms?.Value != true || jester == null || jester.isEnemyDead || !jester.IsOwner)
            return false;

        var jesterId = jester.GetInstanceID();
        if (!ActiveTargets.TryGetValue(jesterId, out target) || !IsUsableTarget(jester, target))
        {
            ActiveTargets.Remove(jesterId);
            target = null;
            return false;
        }

        // Indexing CalmSince directly is sound here, because every cached target was stored in the
        // same branch that writes CalmSince.
        return Time.unscaledTime - CalmSince[jesterId] >= _calmSeconds.Value;
    }

    private static void MaintainMovement(JesterAI jester, BoomboxItem target)
    {
        if (jester?.agent == null || !jester.agent.enabled || target == null) return;

        jester.targetPlayer = null;
        jester.beginCrankingTimer =
            Mathf.Max(jester.beginCrankingTimer, 2f);
        jester.agent.speed = 4f;
        jester.agent.stoppingDistance = 1.75f;
        jester.agent.isStopped = false;

        var jesterId = jester.GetInstanceID();
        var now = Time.unscaledTime;
        var nextUpdate = NextPathUpdate.TryGetValue(jesterId, out var scheduled) ? scheduled : 0f;
        // The path is refreshed at most every 0.5s, while the speed and targeting overrides above
        // apply on every call.
        if (now < nextUpdate) return;

        NextPathUpdate[jesterId] = now + 0.5f;
        if (jester.agent.isOnNavMesh)
            jester.agent.SetDestination(target.transform.position);
    }

    private static bool IsUsableTarget(JesterAI jester, BoomboxItem boombox)
    {
        return jester != null && boombox != null && boombox.isPlayingMusic &&
               boombox.gameObject.activeInHierarchy;
    }

    public static void HitPostfix(EnemyAI __instance, int force)
    {
        var jester = __instance as JesterAI;
        // Extra damage applies only while the setting is on, the Jester is in state 2, and this
        // client owns it.
        if (_enabled?.Value != true || jester == null || jester.isEnemyDead ||
            jester.currentBehaviourStateIndex != 2 || !jester.IsOwner) return;

        // Negative force counts as 0. For example, HP 3 hit with force 1 leaves 2, while HP 1 hit
        // with force 2 drops to -1 and kills it.
        jester.enemyHP -= Mathf.Max(0, force);
        if (jester.enemyHP > 0) return;

        jester.KillEnemyOnOwnerClient(false);
        if (Reported.Add(jester.GetInstanceID()))
            _logger?.LogInfo("An opened Jester was killed by player weapon damage.");
    }
}
