/*
 * Skips TerminalAccessibleObject updates until the object, the local player, the map screen, the
 * map camera and the radar object are all present, warning once.
 */
using System.Threading;
using BepInEx.Logging;

namespace EnemyCompatibilityFixes;

internal static class TerminalAccessibleObjectGuard
{
    private static ManualLogSource _logger;
    private static int _logged;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
    }

    public static bool Prefix(TerminalAccessibleObject __instance)
    {
        var player = GameNetworkManager.Instance?.localPlayerController;
        var mapScreen = StartOfRound.Instance?.mapScreen;
        // Each call re-checks, so the original runs again once every reference is present.
        if (__instance != null && player != null && mapScreen != null &&
            mapScreen.mapCamera != null && __instance.mapRadarObject != null) return true;

        if (Interlocked.Exchange(ref _logged, 1) == 0)
            _logger?.LogWarning("Paused an incomplete terminal-accessible object instead of repeating its Update exception.");
        return false;
    }
}
