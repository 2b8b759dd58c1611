/*
 * A Harmony finalizer that swallows null-reference exceptions from a targeting method and logs
 * only the first one; any other exception is rethrown.
 */
using System;
using System.Threading;
using BepInEx.Logging;

namespace EnemyCompatibilityFixes;

internal static class ScaryTargetGuard
{
    private static ManualLogSource _logger;
    private static int _logged;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    public static Exception Finalizer(Exception __exception)
    {
        if (__exception is not NullReferenceException) return __exception;
        // Exchange lets only the first suppression log.
        if (Interlocked.Exchange(ref _logged, 1) == 0)
            _logger?.LogWarning("Suppressed Scary's missing-player targeting exception.");
        return null;
    }
}
