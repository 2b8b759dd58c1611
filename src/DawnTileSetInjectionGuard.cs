using System;
using System.Threading;
using BepInEx.Logging;

namespace EnemyCompatibilityFixes
{
    // Guards DawnLib's runtime TileSet injection. An incomplete custom TileSet
    // can throw a NullReferenceException that aborts dungeon generation.
    // Swallow ONLY that NullReferenceException so generation can continue.
    // Everything else is rethrown untouched.
    internal static class DawnTileSetInjectionGuard
    {
        private static ManualLogSource _logger;
        private static int _logged;

        internal static void SetLogger(ManualLogSource logger) => _logger = logger;

        /// <summary>
        /// Harmony finalizer: returning null suppresses the thrown exception, returning it
        /// rethrows. With no exception, __exception is null, the type check fails and null is
        /// passed straight back.
        /// </summary>
        public static Exception Finalizer(Exception __exception)
        {
            if (!(__exception is NullReferenceException))
                return __exception;

            // Exchange makes the warning appear once per process, even if several generations hit
            // it concurrently.
            if (Interlocked.Exchange(ref _logged, 1) == 0)
            {
                _logger?.LogWarning(
                    "Dawn encountered an incomplete custom tile-set registration. " +
                    "Skipped that injection so dungeon generation can continue.");
            }

            // Swallow: generation continues without Dawn's incomplete
            // custom dungeon instead of aborting the round.
            return null;
        }
    }
}
