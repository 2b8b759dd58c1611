/*
 * Works around faults in other loaded code in a Unity game running under BepInEx. Two polled
 * Update methods do their work at most once per second of real time. One runs on the server only
 * and removes objects of a type found by name when the current dungeon flow's name matches a
 * configured list. The other caps how many realtime reflection probes stay enabled. The remaining
 * static methods are Harmony prefix, postfix and finalizer hooks: they trim a returned item list
 * by name, swallow chosen exception types with a single log line, or patch inventory and HUD state
 * before the original call and put it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyCompatibilityFixes;

internal static class SurfacedHazardFilter
{
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<string> _blocklist = null!;
    private static ManualLogSource _logger = null!;
    private static Type? _seamineType;
    private static float _nextUpdate;
    private static int _logged;

    internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<string> blocklist, ManualLogSource logger)
    {
        _enabled = enabled;
        _blocklist = blocklist;
        _logger = logger;
    }

    internal static void Update()
    {
        // Work happens only while the option is on, and at most once per second of unscaled time;
        // for example, a pass at 10.4 s pushes the next allowed pass to 11.4 s.
        if (_enabled?.Value != true || Time.unscaledTime < _nextUpdate) return;
        _nextUpdate = Time.unscaledTime + 1f;
        NetworkManager network = NetworkManager.Singleton;
        // Only the server removes objects, since despawning networked objects is a server action;
        // clients return here.
        if (network == null || !network.IsServer || !CurrentFlowIsBlocked()) return;
        // The type lookup by name is cached once found; if no loaded assembly has it, it stays
        // null and the search repeats on each pass.
        _seamineType ??= AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("Seamine", throwOnError: false))
            .FirstOrDefault(type => type != null);
        if (_seamineType == null) return;

        int removed = 0;
        foreach (UnityEngine.Object item in UnityEngine.Object.FindObjectsOfType(_seamineType))
        {
            // The lookup climbs to the parent NetworkObject so the whole networked object is
            // removed; matches without one are skipped and not counted.
            NetworkObject? networkObject = (item as Component)?.GetComponentInParent<NetworkObject>();
            if (networkObject == null) continue;
            // Spawned objects are despawned through netcode so clients lose them too, while
            // unspawned ones are only destroyed locally.
            if (networkObject.IsSpawned) networkObject.Despawn();
            else UnityEngine.Object.Destroy(networkObject.gameObject);
            removed++;
        }
        // The exchange lets the message be logged only on the first pass that removes anything.
        if (removed > 0 && Interlocked.Exchange(ref _logged, 1) == 0)
            _logger?.LogInfo($"Removed {removed} Surfaced seamine(s) from a blocked interior.");
    }

    /// <summary>
    /// Walks the private dungeonGenerator field, then Generator (as a field or a property),
    /// CurrentDungeon and DungeonFlow by reflection. Any missing link gives an empty flow name, and
    /// any exception counts as not blocked.
    /// </summary>
    private static bool CurrentFlowIsBlocked()
    {
        try
        {
            RoundManager? manager = RoundManager.Instance;
            object? wrapper = manager == null ? null : AccessTools.Field(typeof(RoundManager), "dungeonGenerator")?.GetValue(manager);
            object? generator = wrapper?.GetType().GetField("Generator")?.GetValue(wrapper) ?? wrapper?.GetType().GetProperty("Generator")?.GetValue(wrapper, null);
            object? dungeon = generator?.GetType().GetProperty("CurrentDungeon")?.GetValue(generator, null);
            object? flow = dungeon?.GetType().GetProperty("DungeonFlow")?.GetValue(dungeon, null);
            string flowName = (flow as UnityEngine.Object)?.name ?? string.Empty;
            // Blocklist entries are trimmed and matched as case-insensitive substrings. For
            // example, " Foo, ,bar" yields "Foo" and "bar", and a flow named "BarFlow" matches. An
            // empty flow name matches no entry.
            return (_blocklist?.Value ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(value => value.Trim())
                .Any(value => value.Length > 0 && flowName.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch { return false; }
    }
}

internal static class RemnantsItemGuard
{
    private static ConfigEntry<string> _blockedNames = null!;
    private static ManualLogSource _logger = null!;
    private static int _logged;

    internal static void Initialize(ConfigEntry<string> blockedNames, ManualLogSource logger)
    {
        _blockedNames = blockedNames;
        _logger = logger;
    }

    /// <summary>
    /// Runs after a method whose result is a list, reading each entry's item field and then that
    /// item's itemName field by reflection; non-list results are ignored.
    /// </summary>
    public static void Postfix(object __result)
    {
        if (__result is not System.Collections.IList items || _blockedNames == null) return;
        // The set is rebuilt from the config on every call, so edits take effect on the next call,
        // and lookups ignore case.
        HashSet<string> blocked = new((_blockedNames.Value ?? string.Empty)
            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(name => name.Trim())
            .Where(name => name.Length > 0), StringComparer.OrdinalIgnoreCase);
        if (blocked.Count == 0) return;

        int removed = 0;
        // Iterates backward so RemoveAt does not shift entries that have not been visited yet.
        for (int index = items.Count - 1; index >= 0; index--)
        {
            object? entry = items[index];
            object? item = entry?.GetType().GetField("item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(entry);
            string? name = (item?.GetType().GetField("itemName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(item) as string)?.Trim();
            // Entries without a readable name are kept. A name is removed when it is in the set;
            // listing "Axe" also removes "Pickaxe" and "AxeItem".
            if (string.IsNullOrEmpty(name) || (!blocked.Contains(name) && (!blocked.Contains("Axe") ||
                (!name.Equals("Pickaxe", StringComparison.OrdinalIgnoreCase) && !name.Equals("AxeItem", StringComparison.OrdinalIgnoreCase))))) continue;
            items.RemoveAt(index);
            removed++;
        }
        if (removed > 0 && Interlocked.Exchange(ref _logged, 1) == 0)
            _logger?.LogInfo($"Removed {removed} blocked item(s) from the Remnants body-spawn pool.");
    }
}

internal static class RuntimeExceptionGuards
{
    private static ManualLogSource? _logger;
    private static int _reservedNotice;
    private static int _herobrineNotice;
    private static int _casinoHoverNotice;

    internal static void SetLogger(ManualLogSource logger) => _logger = logger;

    /// <summary>
    /// As a finalizer, returning null swallows the exception and returning it rethrows it. A
    /// TargetInvocationException is unwrapped so a null reference raised through reflection is also
    /// caught, but other exceptions are rethrown in their original wrapped form.
    /// </summary>
    public static Exception? ReservedItemAnimationFinalizer(Exception? __exception)
    {
        if (__exception == null) return null;
        Exception exception = __exception is TargetInvocationException invocation && invocation.InnerException != null
            ? invocation.InnerException : __exception;
        if (exception is not NullReferenceException) return __exception;
        if (Interlocked.Exchange(ref _reservedNotice, 1) == 0)
            _logger?.LogWarning("Suppressed an invalid reserved-item grab animation call from LethalThings.");
        return null;
    }

    public static Exception? HerobrineSpeedFinalizer(Exception? __exception)
    {
        if (__exception == null) return null;
        // Only a direct IndexOutOfRangeException is swallowed; there is no unwrapping here.
        if (__exception is not IndexOutOfRangeException) return __exception;
        if (Interlocked.Exchange(ref _herobrineNotice, 1) == 0)
            _logger?.LogWarning("Suppressed HerobrineAI's invalid speed-state index.");
        return null;
    }

    public static Exception? LethalCasinoHoverFinalizer(Exception? __exception)
    {
        if (__exception == null) return null;
        Exception exception = __exception is TargetInvocationException invocation && invocation.InnerException != null
            ? invocation.InnerException : __exception;
        // Both index and null-reference faults are swallowed, including when wrapped by
        // reflection.
        if (exception is not IndexOutOfRangeException && exception is not NullReferenceException) return __exception;
        if (Interlocked.Exchange(ref _casinoHoverNotice, 1) == 0)
            _logger?.LogWarning("Suppressed LethalCasino's invalid scrap-hover slot exception; normal interaction remains available.");
        return null;
    }
}

internal static class InventorySlotGuard
{
    private static ManualLogSource? _logger;
    private static int _firstEmptyNotice;
    private static int _switchNotice;

    internal static void SetLogger(ManualLogSource logger) => _logger = logger;

    /// <summary>
    /// int.MinValue in the state means nothing was changed, and slot 50 is passed through
    /// untouched. An out-of-range index, such as -1 with four slots, is saved and replaced by 0 for
    /// the duration of the original call.
    /// </summary>
    public static void FirstEmptyPrefix(PlayerControllerB __instance, out int __state)
    {
        __state = int.MinValue;
        if (__instance?.ItemSlots == null || __instance.currentItemSlot == 50) return;
        if (__instance.currentItemSlot < 0 || __instance.currentItemSlot >= __instance.ItemSlots.Length)
        {
            __state = __instance.currentItemSlot;
            __instance.currentItemSlot = 0;
            if (Interlocked.Exchange(ref _firstEmptyNotice, 1) == 0)
                _logger?.LogWarning("Temporarily corrected an invalid reserved-slot index while checking whether scrap can be picked up.");
        }
    }

    public static void FirstEmptyPostfix(PlayerControllerB __instance, int __state)
        => RestoreCurrentSlot(__instance, __state);

    /// <summary>
    /// Restoring in the finalizer as well brings the original index back even when the call throws;
    /// doing it twice just writes the same value.
    /// </summary>
    public static Exception? FirstEmptyFinalizer(PlayerControllerB __instance, int __state, Exception? __exception)
    {
        RestoreCurrentSlot(__instance, __state);
        return __exception;
    }

    private static void RestoreCurrentSlot(PlayerControllerB player, int original)
    {
        if (player != null && original != int.MinValue) player.currentItemSlot = original;
    }

    /// <summary>
    /// Returning false skips the original method, which is what happens for any slot outside
    /// ItemSlots.
    /// </summary>
    public static bool SwitchPrefix(PlayerControllerB __instance, int slot, out SwitchState __state)
    {
        __state = new SwitchState();
        if (__instance == null || slot == 50) return true;
        if (__instance.ItemSlots == null || slot < 0 || slot >= __instance.ItemSlots.Length)
        {
            if (Interlocked.Exchange(ref _switchNotice, 1) == 0)
                _logger?.LogWarning($"Ignored an invalid synchronized inventory slot {slot}.");
            return false;
        }
        HUDManager? hud = HUDManager.Instance;
        // The HUD arrays are left alone unless the slot lies beyond either of them.
        if (hud == null || hud.itemSlotIcons == null || hud.itemSlotIconFrames == null ||
            slot < hud.itemSlotIcons.Length && slot < hud.itemSlotIconFrames.Length) return true;
        // The original arrays are kept in the state so the postfix or finalizer can put them back.
        __state.Icons = hud.itemSlotIcons;
        __state.Frames = hud.itemSlotIconFrames;
        // For example, slot 5 with four item slots and four icons gives a length of 6, and the two
        // new entries reuse the last icon and frame.
        int length = Math.Max(slot + 1, __instance.ItemSlots.Length);
        hud.itemSlotIcons = ExtendImages(__state.Icons, length);
        hud.itemSlotIconFrames = ExtendImages(__state.Frames, length);
        return true;
    }

    public static void SwitchPostfix(PlayerControllerB __instance, SwitchState __state)
    {
        RestoreHudArrays(__state);
        ClearInterruptedShotgunAnimation(__instance);
    }

    public static Exception? SwitchFinalizer(PlayerControllerB __instance, SwitchState __state, Exception? __exception)
    {
        RestoreHudArrays(__state);
        ClearInterruptedShotgunAnimation(__instance);
        return __exception;
    }

    private static Image[] ExtendImages(Image[] source, int length)
    {
        Image[] extended = new Image[length];
        Array.Copy(source, extended, source.Length);
        // Padding reuses the last existing image; an empty source leaves the new entries null.
        Image? last = source.Length == 0 ? null : source[source.Length - 1];
        for (int index = source.Length; index < extended.Length; index++) extended[index] = last!;
        return extended;
    }

    private static void RestoreHudArrays(SwitchState? state)
    {
        HUDManager? hud = HUDManager.Instance;
        // Clearing the state after restoring turns the second restore (postfix, then finalizer)
        // into a no-op.
        if (hud == null || state?.Icons == null) return;
        hud.itemSlotIcons = state.Icons;
        hud.itemSlotIconFrames = state.Frames!;
        state.Icons = null;
        state.Frames = null;
    }

    private static void ClearInterruptedShotgunAnimation(PlayerControllerB player)
    {
        // After a switch to anything other than a ShotgunItem, both reload animator flags are
        // reset to false.
        if (player?.playerBodyAnimator == null || player.currentlyHeldObjectServer is ShotgunItem) return;
        player.playerBodyAnimator.SetBool("ReloadShotgun", false);
        player.playerBodyAnimator.SetBool("ReloadShotgun2", false);
    }

    /// <summary>
    /// Holds the HUD arrays that the prefix replaced; both fields are null when nothing was
    /// replaced or the arrays were already restored.
    /// </summary>
    internal sealed class SwitchState
    {
        internal Image[]? Icons;
        internal Image[]? Frames;
    }
}

internal static class ReflectionProbeGuard
{
    private static ConfigEntry<bool> _enabled = null!;
    private static ConfigEntry<int> _maximum = null!;
    private static ManualLogSource _logger = null!;
    private static float _nextScan;
    private static int _lastReportedCount = -1;
    /// <summary>
    /// Tracks the probes this class turned off, so turning the option off can enable them again.
    /// </summary>
    private static readonly List<ReflectionProbe> Disabled = new();

    internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> maximum, ManualLogSource logger)
    {
        _enabled = enabled;
        _maximum = maximum;
        _logger = logger;
    }

    internal static void Update()
    {
        if (_enabled == null) return;
        // Turning the option off re-enables every tracked probe that still exists and forgets all
        // of them.
        if (!_enabled.Value)
        {
            foreach (ReflectionProbe probe in Disabled) if (probe != null) probe.enabled = true;
            Disabled.Clear();
            return;
        }
        if (Time.realtimeSinceStartup < _nextScan) return;
        _nextScan = Time.realtimeSinceStartup + 1f;
        // Drops probes that have since been destroyed.
        Disabled.RemoveAll(probe => probe == null);
        Transform? player = GameNetworkManager.Instance?.localPlayerController?.transform;
        // Candidates are enabled, active, non-baked probes, sorted by importance and then by
        // distance to the local player; with no player, all distances tie at 0.
        List<ReflectionProbe> realtime = UnityEngine.Object.FindObjectsOfType<ReflectionProbe>(true)
            .Where(probe => probe != null && probe.enabled && probe.gameObject.activeInHierarchy &&
                           !probe.mode.ToString().Equals("Baked", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(probe => probe.importance)
            .ThenBy(probe => player == null ? 0f : (probe.transform.position - player.position).sqrMagnitude)
            .ToList();
        int maximum = Mathf.Max(0, _maximum.Value);
        // The first maximum probes are kept. For example, a maximum of 2 with five candidates
        // disables indices 2 to 4, and a negative setting is clamped to 0, which disables every
        // candidate.
        for (int index = maximum; index < realtime.Count; index++)
        {
            realtime[index].enabled = false;
            Disabled.Add(realtime[index]);
        }
        // The warning repeats only when the candidate count differs from the last one reported, so
        // a steady excess is not logged every second.
        if (realtime.Count > maximum && realtime.Count != _lastReportedCount)
        {
            _lastReportedCount = realtime.Count;
            _logger?.LogWarning($"Disabled {realtime.Count - maximum} excess realtime reflection probe(s); kept {maximum} enabled.");
        }
    }
}
