/*
 * Harmony hooks that stop a Better Spray Paint network component from failing once its item is
 * gone, and log one warning the first time any of them acts.
 */
using System;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class BetterSprayPaintGuard
{
    private static ManualLogSource _logger;
    private static int _logged;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    public static bool Prefix(Component __instance)
    {
        // A component still attached to a GrabbableObject runs normally. Otherwise it is disabled
        // when it is a Behaviour, and the original is skipped.
        if (__instance != null && __instance.GetComponent<GrabbableObject>() != null) return true;
        if (__instance is Behaviour behaviour) behaviour.enabled = false;

        LogOnce();
        return false;
    }

    public static Exception Finalizer(Exception __exception)
    {
        if (__exception is not NullReferenceException) return __exception;
        LogOnce();
        return null;
    }

    public static Exception ActiveSlotFinalizer(Exception __exception, ref bool __result)
    {
        // Only index and null-reference failures are swallowed, with false reported as the result;
        // any other exception is rethrown.
        if (__exception is not IndexOutOfRangeException and not NullReferenceException) return __exception;
        __result = false;
        LogOnce();
        return null;
    }

    private static void LogOnce()
    {
        // Exchange makes the warning print once, even if several hooks fire at the same time.
        if (Interlocked.Exchange(ref _logged, 1) == 0)
            _logger?.LogWarning("Disabled an orphaned Better Spray Paint network extension after its item disappeared.");
    }
}
