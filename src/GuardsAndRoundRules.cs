/*
 * Holds Harmony patch bodies that stop several other mods and game systems from failing during a
 * round, plus round-rule changes to time speed, quota, scrap and enemy spawning. Most classes are
 * set up through Initialize or SetLogger, which store reflected members, config entries and a
 * logger in static fields that the patch methods read later. The guards follow Harmony
 * conventions: a prefix that returns false skips the original method, and a finalizer that returns
 * null swallows the exception it was given. Patches that change game state save the old value in
 * __state during their prefix. A matching restore method and a finalizer then put that value back,
 * so the change lasts only for the patched call. One-time notices use Interlocked.Exchange on int
 * flags, so each of those messages is written at most once.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using GameNetcodeStuff;
using DunGen;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Unity.Netcode;
using System;
using UnityEngine;

namespace EnemyCompatibilityFixes
{
    // Adds missing MinecraftSpiderMod leg timing state for a spider and swallows null references
    // thrown by that mod's cleanup while a spider is being removed.
    internal static class SpiderStateGuard
    {
        /// <summary>
        /// Reflected dictionary on the spider patch type, keyed by spider instance. It is read and
        /// written with a null target, so it must be a static field. If the lookup fails, it stays
        /// null and EnsureStatePrefix does nothing.
        /// </summary>
        private static FieldInfo _timerDictionaryField;
        private static ManualLogSource _logger;
        /// <summary>
        /// Stays 0 until the first repair notice. Interlocked.Exchange then sets it to 1, so the
        /// info line is written only once.
        /// </summary>
        private static int _repairNoticeWritten;
        private static int _killNoticeWritten;

        internal static void Initialize(Type spiderPatchType, ManualLogSource logger)
        {
            _timerDictionaryField = AccessTools.Field(spiderPatchType, "_timeSinceMovingLegs");
            _logger = logger;
        }

        /// <summary>
        /// Runs before the patched spider method. A null dictionary is rebuilt through the field's
        /// own declared type, so the field keeps its generic type. A spider gets an entry only when
        /// it has none, so existing timers are never overwritten.
        /// </summary>
        public static void EnsureStatePrefix(SandSpiderAI __instance)
        {
            if (__instance == null || _timerDictionaryField == null)
                return;

            try
            {
                var timers = _timerDictionaryField.GetValue(null) as IDictionary;
                if (timers == null)
                {
                    // Activator.CreateInstance needs a parameterless concrete type. If FieldType
                    // is an interface or abstract type, it throws, and the catch below logs the
                    // warning.
                    timers = Activator.CreateInstance(_timerDictionaryField.FieldType) as IDictionary;
                    _timerDictionaryField.SetValue(null, timers);
                }

                if (timers != null && !timers.Contains(__instance))
                {
                    // Each new entry starts at a random value between 0.1 and 0.9, so spiders
                    // repaired here do not all share one starting value.
                    timers.Add(__instance, UnityEngine.Random.Range(0.1f, 0.9f));
                    if (Interlocked.Exchange(ref _repairNoticeWritten, 1) == 0)
                        _logger?.LogInfo("Repaired missing MinecraftSpiderMod leg state.");
                }
            }
            catch (Exception error)
            {
                _logger?.LogWarning("Could not initialize MinecraftSpiderMod state: " + error.Message);
            }
        }

        /// <summary>
        /// A NullReferenceException is swallowed by returning null, and the caller sees a normal
        /// return. Any other exception, or null when nothing was thrown, is passed back unchanged.
        /// </summary>
        public static Exception KillEnemyFinalizer(Exception __exception)
        {
            if (__exception is NullReferenceException)
            {
                if (Interlocked.Exchange(ref _killNoticeWritten, 1) == 0)
                    _logger?.LogWarning("Ignored invalid MinecraftSpiderMod cleanup data while a spider was being removed.");
                return null;
            }

            return __exception;
        }
    }

    // SCP-999 can hit a null reference while selecting a target or looking for its feed trigger.
    // A failed target check reports false instead of throwing.
    internal static class Scp999TargetingGuard
    {
        private static ManualLogSource _logger;
        private static int _noticeWritten;
        private static int _feedNoticeWritten;

        internal static void SetLogger(ManualLogSource logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// __result is the patched method's bool return value. On a null reference it is forced to
        /// false, so the check reports failure instead of throwing.
        /// </summary>
        public static Exception Finalizer(Exception __exception, ref bool __result)
        {
            if (__exception is NullReferenceException)
            {
                __result = false;
                if (Interlocked.Exchange(ref _noticeWritten, 1) == 0)
                    _logger?.LogWarning("Ignored invalid enemy data while SCP-999 was selecting a target.");
                return null;
            }

            return __exception;
        }

        /// <summary>
        /// Applies the same rule to a void method: only NullReferenceException is swallowed. This
        /// method has its own flag, so the feed notice and the targeting notice are each written
        /// once, independently of each other.
        /// </summary>
        public static Exception VoidFinalizer(Exception __exception)
        {
            if (!(__exception is NullReferenceException))
                return __exception;

            if (Interlocked.Exchange(ref _feedNoticeWritten, 1) == 0)
                _logger?.LogWarning("Ignored SCP-999's missing feed trigger instead of repeating the exception every frame.");
            return null;
        }
    }

    // ModelReplacementAPI can see a held item whose slot lies outside the player's inventory.
    // Belt bags are left alone; any other out-of-range held item is cleared before the update runs.
    internal static class ModelReplacementSlotGuard
    {
        /// <summary>
        /// The body type's heldItem field and controller getter are found by name. If either one is
        /// missing, Prefix lets the original run untouched.
        /// </summary>
        private static FieldInfo _heldItemField;
        private static MethodInfo _controllerGetter;
        private static ManualLogSource _logger;
        private static int _noticeWritten;

        internal static void Initialize(Type bodyType, ManualLogSource logger)
        {
            _heldItemField = AccessTools.Field(bodyType, "heldItem");
            _controllerGetter = AccessTools.PropertyGetter(bodyType, "controller");
            _logger = logger;
        }

        /// <summary>
        /// Returns true to run the original update and false to skip it for this call. Example:
        /// with currentItemSlot 4 and ItemSlots of length 4, the test slot &lt; size fails, so
        /// heldItem is set to null and the update is skipped. A null controller gives slot -1 and
        /// size 0, which takes the same path.
        /// </summary>
        public static bool Prefix(object __instance)
        {
            if (__instance == null || _heldItemField == null || _controllerGetter == null)
                return true;

            try
            {
                var item = _heldItemField.GetValue(__instance) as GrabbableObject;
                // A null held item needs no check. Belt bags pass through even when their slot is
                // out of range.
                if (item == null || item is BeltBagItem)
                    return true;

                var controller = _controllerGetter.Invoke(__instance, null) as PlayerControllerB;
                int slot = controller?.currentItemSlot ?? -1;
                int size = controller?.ItemSlots?.Length ?? 0;
                if (slot >= 0 && slot < size)
                    return true;

                _heldItemField.SetValue(__instance, null);
                if (Interlocked.Exchange(ref _noticeWritten, 1) == 0)
                    _logger?.LogWarning(
                        $"Prevented ModelReplacementAPI item-slot overflow (slot {slot}, inventory size {size}).");

                return false;
            }
            catch (Exception error)
            {
                // This uses the same flag as the overflow message, so only the first of the two
                // warnings is ever written.
                if (Interlocked.Exchange(ref _noticeWritten, 1) == 0)
                    _logger?.LogWarning("Could not validate a ModelReplacementAPI item slot: " + error.Message);
                // After a reflection failure, the original runs just as it would without this
                // guard.
                return true;
            }
        }
    }

    // LethalModDataLib assumes every entry in BepInEx.Bootstrap.Chainloader.PluginInfos has a live Instance.
    // Entries without one are skipped and every remaining type is registered on its own.
    internal static class ModDataRegistrationGuard
    {
        /// <summary>
        /// Reflected method that registers one type. It is invoked statically with four arguments:
        /// the plugin GUID, the type, and two nulls.
        /// </summary>
        private static MethodInfo _registerOne;
        private static ManualLogSource _logger;

        internal static void Initialize(MethodInfo registerOne, ManualLogSource logger)
        {
            _registerOne = registerOne;
            _logger = logger;
        }

        /// <summary>
        /// Replaces the original bulk registration. When _registerOne is known, each loadable type
        /// from the assembly of every plugin with a live Instance goes to _registerOne. The method
        /// then returns false, so the original never runs. Failures are logged per plugin or per
        /// type and do not stop the loops.
        /// </summary>
        public static bool Prefix()
        {
            if (_registerOne == null)
                return true;

            int skipped = 0;
            var plugins = Chainloader.PluginInfos.Values;
            foreach (var pluginInfo in plugins)
            {
                var plugin = pluginInfo?.Instance;
                if (plugin == null)
                {
                    // This count is used only for the summary line written after the loop.
                    skipped++;
                    continue;
                }

                IEnumerable<Type> types;
                try
                {
                    types = GetLoadableTypes(plugin.GetType().Assembly);
                }
                catch (Exception inspectionError)
                {
                    _logger?.LogWarning(
                        $"Could not inspect {pluginInfo.Metadata?.GUID ?? "an unknown plugin"} for mod data: {inspectionError.Message}");
                    continue;
                }

                foreach (var type in types)
                {
                    try
                    {
                        // MethodInfo.Invoke wraps exceptions thrown inside the target in
                        // TargetInvocationException. The first handler unwraps InnerException so
                        // the log shows the real message.
                        _registerOne.Invoke(null, new object[] { pluginInfo.Metadata.GUID, type, null, null });
                    }
                    catch (TargetInvocationException error)
                    {
                        _logger?.LogWarning(
                            $"Could not register mod data from {type.FullName}: {(error.InnerException ?? error).Message}");
                    }
                    catch (Exception error)
                    {
                        _logger?.LogWarning($"Could not register mod data from {type.FullName}: {error.Message}");
                    }
                }
            }

            if (skipped > 0)
                _logger?.LogInfo($"Skipped {skipped} unloaded plugin instance(s) during LethalModDataLib registration.");

            return false;
        }

        /// <summary>
        /// If some types cannot load, GetTypes throws ReflectionTypeLoadException. Its Types array
        /// holds null in place of each failed type, so filtering the nulls keeps every type that
        /// did load.
        /// </summary>
        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException error)
            {
                return error.Types.Where(type => type != null);
            }
        }
    }

    // Skips the patched LethalCasinoMod menu initialization entirely.
    internal static class LethalCasinoMenuGuard
    {
        /// <summary>
        /// Returning false from a Harmony prefix means the original body never executes, whatever
        /// arguments it was given.
        /// </summary>
        public static bool Prefix()
        {
            return false;
        }
    }

    // Scales TimeOfDay's global time speed for the duration of the patched call and restores it afterwards.
    // When enabled, larger interiors slow the clock further: effective time speed = base speed / day length factor.
    internal static class TimeSpeedPatch
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _multiplier;
        private static ConfigEntry<bool> _scaleByInterior;
        private static ConfigEntry<float> _interiorBonusPercent;
        private static ConfigEntry<float> _maximumInteriorMultiplier;
        private static ManualLogSource _logger;
        /// <summary>
        /// Map seed the size message was last logged for. int.MinValue means none yet, and it is
        /// also the value used when StartOfRound is missing.
        /// </summary>
        private static int _loggedSeed = int.MinValue;
        private static FieldInfo _runtimeGeneratorField;
        private static FieldInfo _lengthMultiplierField;
        /// <summary>
        /// Set only when both reflected fields were found. While it is false, the lookup is tried
        /// again on every call.
        /// </summary>
        private static bool _dungeonFieldsResolved;

        internal static void Initialize(
            ConfigEntry<bool> enabled,
            ConfigEntry<float> multiplier,
            ConfigEntry<bool> scaleByInterior,
            ConfigEntry<float> interiorBonusPercent,
            ConfigEntry<float> maximumInteriorMultiplier,
            ManualLogSource logger)
        {
            _enabled = enabled;
            _multiplier = multiplier;
            _scaleByInterior = scaleByInterior;
            _interiorBonusPercent = interiorBonusPercent;
            _maximumInteriorMultiplier = maximumInteriorMultiplier;
            _logger = logger;
        }

        /// <summary>
        /// The current multiplier is saved in __state before scaling, so the exact original value
        /// can be written back instead of dividing the change out. When the patch is disabled, the
        /// value is still recorded but left unchanged. Example: a saved 1.0 with an effective
        /// multiplier of 0.5 runs the call at 0.5.
        /// </summary>
        public static void Prefix(TimeOfDay __instance, out float __state)
        {
            __state = __instance.globalTimeSpeedMultiplier;
            if (_enabled.Value)
                __instance.globalTimeSpeedMultiplier = __state * GetEffectiveSpeedMultiplier();
        }

        public static void Restore(TimeOfDay __instance, float __state)
        {
            __instance.globalTimeSpeedMultiplier = __state;
        }

        /// <summary>
        /// Harmony runs finalizers whether or not the original threw, so this restore also covers
        /// the throwing case. The exception, or null, is returned unchanged, so it propagates as
        /// before.
        /// </summary>
        public static Exception Finalizer(TimeOfDay __instance, float __state, Exception __exception)
        {
            __instance.globalTimeSpeedMultiplier = __state;
            return __exception;
        }

        /// <summary>
        /// EnemySpawnTimingPatch also calls this method. A negative configured base is raised to 0,
        /// and missing config counts as 1. Interior scaling applies only when the dungeon length
        /// multiplier is above 1.
        /// </summary>
        internal static float GetEffectiveSpeedMultiplier()
        {
            float baseMultiplier = Mathf.Max(0f, _multiplier?.Value ?? 1f);
            if (_scaleByInterior?.Value != true)
                return baseMultiplier;

            float sizeMultiplier = GetInteriorSizeMultiplier();
            if (sizeMultiplier <= 1f)
                return baseMultiplier;

            // 0% preserves the original full day. 100% turns a 2.0x interior into a 2.0x day.
            float scaledLength = 1f + (sizeMultiplier - 1f) * Mathf.Max(0f, _interiorBonusPercent.Value) / 100f;
            // Example: base 1.0, interior size 2.0, bonus 50% and maximum 3.0 give scaledLength =
            // 1 + 1.0 × 50 / 100 = 1.5. The clamp keeps 1.5, so the day runs at 1.0 / 1.5 ≈
            // 0.667x. A maximum below 1 is raised to 1, so this step never shortens the day.
            scaledLength = Mathf.Clamp(scaledLength, 1f, Mathf.Max(1f, _maximumInteriorMultiplier.Value));

            // Logging is keyed on the map seed, so the message appears once per generated map
            // instead of on every call.
            int seed = StartOfRound.Instance?.randomMapSeed ?? int.MinValue;
            if (seed != _loggedSeed)
            {
                _loggedSeed = seed;
                _logger?.LogInfo(
                    $"Interior size {sizeMultiplier:0.##} extends the day by {scaledLength:0.##}x; " +
                    $"effective time speed is {baseMultiplier / scaledLength:0.###}x.");
            }

            return baseMultiplier / scaledLength;
        }

        /// <summary>
        /// Reads the dungeon generator's LengthMultiplier through reflection. It returns 1 whenever
        /// anything is missing, is not a float, is NaN or infinite, or throws. Values below 1 are
        /// raised to 1.
        /// </summary>
        private static float GetInteriorSizeMultiplier()
        {
            try
            {
                var dungeonField = AccessTools.Field(typeof(RoundManager), "dungeonGenerator");
                object dungeon = RoundManager.Instance == null ? null : dungeonField?.GetValue(RoundManager.Instance);
                if (dungeon == null)
                    return 1f;

                // The lookup uses the runtime types of the dungeon seen on that call and is then
                // cached for all later calls.
                if (!_dungeonFieldsResolved)
                {
                    _runtimeGeneratorField = dungeon.GetType().GetField("Generator", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    object runtimeGenerator = _runtimeGeneratorField?.GetValue(dungeon);
                    _lengthMultiplierField = runtimeGenerator?.GetType().GetField("LengthMultiplier", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    _dungeonFieldsResolved = _runtimeGeneratorField != null && _lengthMultiplierField != null;
                }

                object generator = _runtimeGeneratorField?.GetValue(dungeon);
                object raw = _lengthMultiplierField?.GetValue(generator);
                return raw is float value && !float.IsNaN(value) && !float.IsInfinity(value)
                    ? Mathf.Max(1f, value)
                    : 1f;
            }
            catch
            {
                return 1f;
            }
        }
    }

    // Skips Coroner callbacks whose state carries a negative target player index.
    internal static class CoronerOutOfBoundsGuard
    {
        private static FieldInfo _targetPlayerIndex;
        private static ManualLogSource _logger;
        private static int _logged;

        internal static void Initialize(Type stateType, ManualLogSource logger)
        {
            _targetPlayerIndex = stateType?.GetField("targetPlayerIndex", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            _logger = logger;
        }

        /// <summary>
        /// __args holds the patched method's arguments, and the first one is treated as the state
        /// object. The callback is skipped only when targetPlayerIndex can be read and is negative
        /// or not an int. A null state or a missing field lets the original run.
        /// </summary>
        public static bool Prefix(object[] __args)
        {
            try
            {
                object state = __args == null || __args.Length == 0 ? null : __args[0];
                if (state == null || _targetPlayerIndex == null)
                    return true;

                object raw = _targetPlayerIndex.GetValue(state);
                if (raw is int index && index >= 0)
                    return true;

                if (Interlocked.Exchange(ref _logged, 1) == 0)
                    _logger?.LogInfo("Ignoring Coroner out-of-bounds callbacks caused by non-player colliders.");
                return false;
            }
            catch
            {
                // This guard must never become the new cause of a different exception.
                return true;
            }
        }
    }

    // While the local player is dead, re-activates the spectator HUD elements twice a second; never changes alive HUD.
    internal static class SpectatorHudPatch
    {
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// Time.unscaledTime at which the next repair pass is allowed.
        /// </summary>
        private static float _nextRepair;

        internal static void Initialize(ConfigEntry<bool> enabled)
        {
            _enabled = enabled;
        }

        /// <summary>
        /// Uses Time.unscaledTime, so the half-second gap still holds when timeScale is changed or
        /// zero. The next slot is reserved before the player checks, so even a living player costs
        /// only one check per half second.
        /// </summary>
        internal static void Update()
        {
            if (_enabled?.Value != true || Time.unscaledTime < _nextRepair)
                return;
            _nextRepair = Time.unscaledTime + 0.5f;

            var player = GameNetworkManager.Instance?.localPlayerController;
            var hud = HUDManager.Instance;
            if (player == null || !player.isPlayerDead || hud == null)
                return;

            // Each element is activated only while it is inactive. The spectating text also
            // requires a spectated player.
            if (hud.HUDContainer != null && !hud.HUDContainer.activeSelf)
                hud.HUDContainer.SetActive(true);
            if (hud.SpectateBoxesContainer != null && !hud.SpectateBoxesContainer.gameObject.activeSelf)
                hud.SpectateBoxesContainer.gameObject.SetActive(true);
            if (hud.spectatingPlayerText != null && player.spectatedPlayerScript != null && !hud.spectatingPlayerText.gameObject.activeSelf)
                hud.spectatingPlayerText.gameObject.SetActive(true);
        }
    }

    // Optional server-side cap on the profit quota; lower quotas are untouched.
    internal static class QuotaCapPatch
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<int> _maximum;
        private static ManualLogSource _logger;

        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> maximum, ManualLogSource logger)
        {
            _enabled = enabled;
            _maximum = maximum;
            _logger = logger;
        }

        public static void Postfix(TimeOfDay __instance)
        {
            if (_enabled?.Value != true || __instance == null || !__instance.IsServer)
                return;

            // The cap is never below 100; a configured value of 50 becomes 100.
            int maximum = Mathf.Max(100, _maximum.Value);
            if (__instance.profitQuota <= maximum)
                return;

            __instance.profitQuota = maximum;
            // Example: daysUntilDeadline 3 gives 15 + 15 × 3 = 60, which is sent with the capped
            // quota.
            int deadline = 15 + 15 * __instance.daysUntilDeadline;
            // This is a ClientRpc, so the IsServer check above means only the server sends it.
            __instance.SyncNewProfitQuotaClientRpc(__instance.profitQuota, deadline, __instance.timesFulfilledQuota);
            _logger?.LogInfo($"Capped the new profit quota at ${maximum} and synchronized it to the crew.");
        }
    }

    // Scales RoundManager's scrap amount multiplier by the moon's risk level and temporarily removes
    // blocked items from the level's scrap pool. Both are restored after the patched call.
    internal static class ScrapAmountPatch
    {
        /// <summary>
        /// Per-call state passed from Prefix to Restore and Finalizer. It holds the multiplier
        /// before scaling and each removed scrap entry with the index it had.
        /// </summary>
        internal sealed class ScrapSpawnState
        {
            internal readonly float OriginalMultiplier;
            internal readonly List<KeyValuePair<int, SpawnableItemWithRarity>> RemovedScrap = new List<KeyValuePair<int, SpawnableItemWithRarity>>();

            internal ScrapSpawnState(float originalMultiplier)
            {
                OriginalMultiplier = originalMultiplier;
            }
        }

        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// _d through _ss and _unknown are integer percentages. GetPercent picks one of them from
        /// the risk level.
        /// </summary>
        private static ConfigEntry<int> _d;
        private static ConfigEntry<int> _c;
        private static ConfigEntry<int> _b;
        private static ConfigEntry<int> _a;
        private static ConfigEntry<int> _s;
        private static ConfigEntry<int> _ss;
        private static ConfigEntry<int> _unknown;
        private static ConfigEntry<string> _blockedWorldScrap;
        private static ManualLogSource _logger;

        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> d, ConfigEntry<int> c, ConfigEntry<int> b, ConfigEntry<int> a, ConfigEntry<int> s, ConfigEntry<int> ss, ConfigEntry<int> unknown, ConfigEntry<string> blockedWorldScrap, ManualLogSource logger)
        {
            _enabled = enabled; _d = d; _c = c; _b = b; _a = a; _s = s; _ss = ss; _unknown = unknown; _blockedWorldScrap = blockedWorldScrap; _logger = logger;
        }

        /// <summary>
        /// Blocked scrap is removed even when _enabled is false; only the multiplier scaling
        /// depends on that setting. Example: an original multiplier of 1.2 at 150% becomes 1.8.
        /// Without a current level, only the multiplier is saved.
        /// </summary>
        public static void Prefix(RoundManager __instance, out ScrapSpawnState __state)
        {
            __state = new ScrapSpawnState(__instance.scrapAmountMultiplier);
            if (__instance.currentLevel == null)
                return;

            RemoveBlockedScrap(__instance.currentLevel, __state);
            if (!_enabled.Value)
                return;

            // A null risk level becomes an empty string, which falls through to _unknown.
            string risk = (__instance.currentLevel.riskLevel ?? string.Empty).Trim().ToUpperInvariant();
            int percent = GetPercent(risk);
            __instance.scrapAmountMultiplier = __state.OriginalMultiplier * percent / 100f;
            _logger?.LogInfo($"Scrap count multiplier for {__instance.currentLevel.PlanetName} (risk {risk}): {percent}%.");
        }

        public static void Restore(RoundManager __instance, ScrapSpawnState __state)
        {
            RestoreState(__instance, __state);
        }

        public static Exception Finalizer(RoundManager __instance, ScrapSpawnState __state, Exception __exception)
        {
            RestoreState(__instance, __state);
            return __exception;
        }

        /// <summary>
        /// Blocked names come from a comma-separated config string. Entries are trimmed, empty ones
        /// are dropped, and names are compared without regard to case.
        /// </summary>
        private static void RemoveBlockedScrap(SelectableLevel level, ScrapSpawnState state)
        {
            if (level.spawnableScrap == null || _blockedWorldScrap == null)
                return;

            var blocked = new HashSet<string>(
                (_blockedWorldScrap.Value ?? string.Empty)
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => name.Trim())
                    .Where(name => name.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            if (blocked.Count == 0)
                return;

            // The loop walks backwards so that RemoveAt does not shift entries it has not yet
            // visited. Each removed item is stored with its original index.
            for (int index = level.spawnableScrap.Count - 1; index >= 0; index--)
            {
                var spawn = level.spawnableScrap[index];
                if (IsBlockedScrapName(spawn?.spawnableItem?.itemName, blocked))
                {
                    state.RemovedScrap.Add(new KeyValuePair<int, SpawnableItemWithRarity>(index, spawn));
                    level.spawnableScrap.RemoveAt(index);
                }
            }

            if (state.RemovedScrap.Count > 0)
                _logger?.LogInfo($"Temporarily removed {state.RemovedScrap.Count} blocked item(s) from {level.PlanetName}'s world scrap pool.");
        }

        /// <summary>
        /// Matches a trimmed item name against the set. An "Axe" entry also blocks "Pickaxe" and
        /// "AxeItem". A null or blank name is never blocked.
        /// </summary>
        private static bool IsBlockedScrapName(string name, HashSet<string> blocked)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            string trimmed = name.Trim();
            return blocked.Contains(trimmed)
                || (blocked.Contains("Axe")
                    && (trimmed.Equals("Pickaxe", StringComparison.OrdinalIgnoreCase)
                        || trimmed.Equals("AxeItem", StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Restores the multiplier and puts removed scrap back in ascending original index, so each
        /// item lands in its old slot. Example: removing indices 3 and 1 from [A,B,C,D] leaves
        /// [A,C]. Inserting B at 1 and then D at 3 gives [A,B,C,D] again. Math.Min keeps the index
        /// valid if the list has shrunk.
        /// </summary>
        private static void RestoreState(RoundManager manager, ScrapSpawnState state)
        {
            if (state == null)
                return;
            manager.scrapAmountMultiplier = state.OriginalMultiplier;
            var scrap = manager.currentLevel?.spawnableScrap;
            if (scrap == null)
                return;

            foreach (var removed in state.RemovedScrap.OrderBy(item => item.Key))
                scrap.Insert(Math.Min(removed.Key, scrap.Count), removed.Value);
            // After clearing, another RestoreState call with the same state reinserts nothing, and
            // writing the multiplier again does no harm.
            state.RemovedScrap.Clear();
        }

        /// <summary>
        /// Order matters here. "SS" is tested before "S", and "SAFE" is excluded from the S branch
        /// so it lands in D. Examples: "SS+" gives _ss, "S" gives _s, "SAFE" gives _d, and "" gives
        /// _unknown.
        /// </summary>
        private static int GetPercent(string risk)
        {
            if (risk.StartsWith("SS", StringComparison.Ordinal)) return _ss.Value;
            if (risk.StartsWith("S", StringComparison.Ordinal) && !risk.Contains("SAFE")) return _s.Value;
            if (risk.StartsWith("A", StringComparison.Ordinal)) return _a.Value;
            if (risk.StartsWith("B", StringComparison.Ordinal)) return _b.Value;
            if (risk.StartsWith("C", StringComparison.Ordinal)) return _c.Value;
            if (risk.StartsWith("D", StringComparison.Ordinal) || risk.Contains("SAFE") || risk.Contains("EASY")) return _d.Value;
            return _unknown.Value;
        }
    }

    // An OccludeAudio component that throws a null reference is disabled instead of failing every frame.
    internal static class OccludedAudioGuard
    {
        private static ManualLogSource _logger;
        private static int _noticeWritten;

        internal static void SetLogger(ManualLogSource logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Disabling the component stops Unity from calling its per-frame methods. Only
        /// NullReferenceException is swallowed, and any other exception is returned unchanged.
        /// </summary>
        public static Exception Finalizer(OccludeAudio __instance, Exception __exception)
        {
            if (!(__exception is NullReferenceException))
                return __exception;

            if (__instance != null)
                __instance.enabled = false;

            if (Interlocked.Exchange(ref _noticeWritten, 1) == 0)
                _logger?.LogWarning("Disabled a broken OccludeAudio component that was throwing every frame.");

            return null;
        }
    }

    // Raises the minimum enemy batches and compresses the remaining enemy spawn schedule and occupied vents
    // so that a slowed day still sees its enemies.
    internal static class EnemySpawnTimingPatch
    {
        private static ConfigEntry<bool> _enabled;
        /// <summary>
        /// A positive value overrides the schedule multiplier. Zero or less follows TimeSpeedPatch
        /// when day speed is enabled.
        /// </summary>
        private static ConfigEntry<float> _scheduleMultiplier;
        private static ConfigEntry<bool> _daySpeedEnabled;
        private static ConfigEntry<float> _daySpeedMultiplier;
        private static ConfigEntry<int> _minimumInside;
        private static ConfigEntry<int> _minimumOutside;
        private static ManualLogSource _logger;

        internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<float> scheduleMultiplier, ConfigEntry<bool> daySpeedEnabled, ConfigEntry<float> daySpeedMultiplier, ConfigEntry<int> minimumInside, ConfigEntry<int> minimumOutside, ManualLogSource logger)
        {
            _enabled = enabled;
            _scheduleMultiplier = scheduleMultiplier;
            _daySpeedEnabled = daySpeedEnabled;
            _daySpeedMultiplier = daySpeedMultiplier;
            _minimumInside = minimumInside;
            _minimumOutside = minimumOutside;
            _logger = logger;
        }

        /// <summary>
        /// Only raises the minimum enemy counts to the configured values; higher existing values
        /// are kept.
        /// </summary>
        public static void BeginPrefix(RoundManager __instance)
        {
            if (!_enabled.Value || __instance == null)
                return;

            __instance.minEnemiesToSpawn = Math.Max(__instance.minEnemiesToSpawn, _minimumInside.Value);
            __instance.minOutsideEnemiesToSpawn = Math.Max(__instance.minOutsideEnemiesToSpawn, _minimumOutside.Value);
        }

        /// <summary>
        /// Runs only on the server. It moves the remaining spawn times and the future vent spawns
        /// closer to the current time.
        /// </summary>
        public static void Postfix(RoundManager __instance)
        {
            if (!_enabled.Value || __instance == null || !__instance.IsServer || __instance.timeScript == null)
                return;

            // 0 follows the existing Compatibility Fixes moon/day-speed sliders. A positive override
            // is clamped to a moderate range and does not change vanilla when set to 1.
            float multiplier = _scheduleMultiplier.Value > 0f
                ? _scheduleMultiplier.Value
                : (_daySpeedEnabled.Value ? TimeSpeedPatch.GetEffectiveSpeedMultiplier() : 1f);
            multiplier = Mathf.Clamp(multiplier, 0.05f, 5f);
            // A multiplier at or above 0.999 leaves the schedule as it is, so values above 1 never
            // stretch it.
            if (multiplier >= 0.999f)
                return;

            float now = __instance.timeScript.currentDayTime;

            for (int index = 0; index < __instance.enemySpawnTimes.Count; index++)
            {
                int original = __instance.enemySpawnTimes[index];
                // Example: now 100, spawn time 400 and multiplier 0.5 give ceil(100 + 300 × 0.5) =
                // 250. A time at or before now becomes ceil(now + multiplier), here 101, because
                // of Max(1f, …).
                int scaled = Mathf.CeilToInt(now + Math.Max(1f, original - now) * multiplier);
                __instance.enemySpawnTimes[index] = scaled;
            }
            // Sorting keeps the list ascending after the rewrite. Times that had already passed
            // move just after now.
            __instance.enemySpawnTimes.Sort();

            if (__instance.allEnemyVents != null)
            {
                foreach (var vent in __instance.allEnemyVents)
                {
                    // Vents whose spawn time has already passed are left alone, unlike the list
                    // entries above.
                    if (vent == null || !vent.occupied || vent.spawnTime <= now)
                        continue;
                    vent.spawnTime = now + Math.Max(1f, vent.spawnTime - now) * multiplier;
                }
            }

            // Logs once per value of daysSpent. A missing StartOfRound gives -1.
            int day = StartOfRound.Instance?.gameStats?.daysSpent ?? -1;
            if (day != _lastLoggedDay)
            {
                _lastLoggedDay = day;
                _logger?.LogInfo($"Enemy schedule compensation active at {multiplier:0.##}x with minimum batches inside/outside {_minimumInside.Value}/{_minimumOutside.Value}.");
            }
        }

        private static int _lastLoggedDay = int.MinValue;
    }
}
