/*
 * Enforces a minimum gap between attacks for an enemy type supplied at start-up, using that type's
 * own elapsed-time field. ScarePostfix marks an instance as having attacked and zeroes its timer.
 * MovePrefix and TeleportPrefix then block further moves until the timer reaches the configured
 * cooldown. Reset forgets every instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class ScaryCooldownPatch
{
    private static readonly HashSet<int> HasAttacked = new();
    private static readonly HashSet<int> LoggedCooldown = new();
    private static ConfigEntry<float> _cooldown;
    private static FieldInfo _timer;
    private static ManualLogSource _logger;

    internal static void Initialize(Type scaryType, ConfigEntry<float> cooldown, ManualLogSource logger)
    {
        _cooldown = cooldown;
        _timer = AccessTools.Field(scaryType, "timeSinceHittingLocalPlayer");
        _logger = logger;
    }

    internal static void Reset()
    {
        HasAttacked.Clear();
        LoggedCooldown.Clear();
    }

    public static bool MovePrefix(object __instance)
    {
        if (_cooldown == null || _timer == null || __instance == null) return true;
        var behaviour = __instance as UnityEngine.Object;
        // Instances that have never attacked, or whose field does not hold a float, run normally.
        if (behaviour == null || !HasAttacked.Contains(behaviour.GetInstanceID())) return true;

        if (_timer.GetValue(__instance) is not float elapsed) return true;
        if (elapsed >= _cooldown.Value) return true;
        // Logs once per cooldown per instance. For example, with a 30 s cooldown and 12.4 s
        // elapsed, the message says 18 seconds.
        if (LoggedCooldown.Add(behaviour.GetInstanceID()))
            _logger?.LogInfo($"Scary cooldown active; suppressing another attack for {Mathf.CeilToInt(_cooldown.Value - elapsed)} second(s).");
        return false;
    }

    public static bool TeleportPrefix(object __instance, ref IEnumerator __result)
    {
        if (MovePrefix(__instance)) return true;
        // The skipped original still hands back a valid enumerator, one that finishes immediately.
        __result = EmptyCoroutine();
        return false;
    }

    public static void ScarePostfix(object __instance)
    {
        if (__instance is UnityEngine.Object behaviour)
        {
            HasAttacked.Add(behaviour.GetInstanceID());
            LoggedCooldown.Remove(behaviour.GetInstanceID());
        }
        // Zeroing the timer starts the cooldown from this attack.
        if (_timer != null && __instance != null) _timer.SetValue(__instance, 0f);
        _logger?.LogInfo($"Scary attack completed; {_cooldown?.Value ?? 0f:0.#}-second cooldown started.");
    }

    private static IEnumerator EmptyCoroutine()
    {
        yield break;
    }
}
