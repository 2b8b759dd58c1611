/*
 * Applies runtime tweaks for a Unity game loaded through BepInEx and Harmony: graphics settings
 * (texture mipmap limit, mipmap streaming, anisotropic filtering, motion blur) and several enemy
 * and interior balance changes. TextureClarityPatch, MotionBlurPatch and UrchinBalancePatch each
 * have an Update that does nothing until 2 seconds of real time have passed since its last pass,
 * then re-applies or restores according to the current config values. The other classes hold
 * static Harmony prefix and postfix methods that use fields and methods looked up by reflection in
 * their Initialize methods, so Initialize has to run before those patches fire. Several notices
 * are written only once, guarded by Interlocked flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace EnemyCompatibilityFixes;

/// <summary>
/// Forces texture quality settings while enabled and puts back the values captured before the first
/// change when the option is turned off.
/// </summary>
internal static class TextureClarityPatch
{
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<int>? _mipmapLimit;
    private static ConfigEntry<bool>? _streamingEnabled;
    private static ConfigEntry<bool>? _forceAnisotropic;
    private static ManualLogSource? _logger;
    /// <summary>
    /// Resolved by name because the mipmap limit property differs between Unity versions; if
    /// neither name exists this stays null and the mipmap step is skipped.
    /// </summary>
    private static PropertyInfo? _mipmapProperty;
    private static PropertyInfo? _streamingProperty;
    /// <summary>
    /// The three original values are read once, before any write, and are used both by Restore and
    /// by Apply when anisotropic filtering is not forced.
    /// </summary>
    private static int _originalMipmapLimit;
    private static bool _originalStreaming;
    private static AnisotropicFiltering _originalAnisotropic;
    private static bool _captured;
    private static bool _wasApplied;
    private static float _nextUpdate;
    /// <summary>
    /// A 0/1 flag shared by the success and failure messages, so only whichever happens first is
    /// ever logged; nothing here resets it.
    /// </summary>
    private static int _logged;

    internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> mipmapLimit, ConfigEntry<bool> streamingEnabled, ConfigEntry<bool> forceAnisotropic, ManualLogSource logger)
    {
        _enabled = enabled;
        _mipmapLimit = mipmapLimit;
        _streamingEnabled = streamingEnabled;
        _forceAnisotropic = forceAnisotropic;
        _logger = logger;
        _mipmapProperty = AccessTools.Property(typeof(QualitySettings), "globalTextureMipmapLimit")
            ?? AccessTools.Property(typeof(QualitySettings), "masterTextureLimit");
        _streamingProperty = AccessTools.Property(typeof(QualitySettings), "streamingMipmapsActive");
        // Capturing before Apply makes sure the recorded values are the game's own, not the ones
        // written by this class.
        CaptureOriginals();
        Apply();
    }

    internal static void Update()
    {
        // A null _enabled means Initialize has not run yet; the time check throttles passes, e.g.
        // a pass at 10.0 s sets the next one for 12.0 s.
        if (_enabled == null || Time.realtimeSinceStartup < _nextUpdate)
            return;
        _nextUpdate = Time.realtimeSinceStartup + 2f;
        // Restore runs only after something was applied, so leaving the option off does not keep
        // overwriting settings on every pass.
        if (_enabled.Value)
            Apply();
        else if (_wasApplied)
            Restore();
    }

    private static void CaptureOriginals()
    {
        // Guarded so later Apply calls cannot record the already-modified values as originals.
        if (_captured)
            return;
        _captured = true;
        if (_mipmapProperty?.CanRead == true)
            _originalMipmapLimit = (int)_mipmapProperty.GetValue(null, null)!;
        if (_streamingProperty?.CanRead == true)
            _originalStreaming = (bool)_streamingProperty.GetValue(null, null)!;
        _originalAnisotropic = QualitySettings.anisotropicFiltering;
    }

    private static void Apply()
    {
        try
        {
            CaptureOriginals();
            if (_mipmapProperty?.CanWrite == true)
                _mipmapProperty.SetValue(null, _mipmapLimit!.Value, null);
            if (_streamingProperty?.CanWrite == true)
                _streamingProperty.SetValue(null, _streamingEnabled!.Value, null);
            // When not forcing, the captured original is written back, so switching the option off
            // at runtime returns filtering to the game's value.
            QualitySettings.anisotropicFiltering = _forceAnisotropic!.Value
                ? AnisotropicFiltering.ForceEnable
                : _originalAnisotropic;
            _wasApplied = true;
            // Exchange returns the previous value, so only the first call that sees 0 logs.
            if (Interlocked.Exchange(ref _logged, 1) == 0)
            {
                _logger?.LogInfo($"Texture clarity settings active: mipmap limit {_mipmapLimit!.Value}, streaming {(_streamingEnabled!.Value ? "on" : "off")}, anisotropic filtering {(_forceAnisotropic!.Value ? "forced" : "unchanged")}.");
            }
        }
        catch (Exception exception)
        {
            if (Interlocked.Exchange(ref _logged, 1) == 0)
                _logger?.LogWarning("Could not enforce texture clarity settings: " + exception.Message);
        }
    }

    /// <summary>
    /// Mipmap limit and streaming are restored only if their properties are writable, matching the
    /// checks in Apply.
    /// </summary>
    private static void Restore()
    {
        if (_mipmapProperty?.CanWrite == true)
            _mipmapProperty.SetValue(null, _originalMipmapLimit, null);
        if (_streamingProperty?.CanWrite == true)
            _streamingProperty.SetValue(null, _originalStreaming, null);
        QualitySettings.anisotropicFiltering = _originalAnisotropic;
        _wasApplied = false;
    }
}

/// <summary>
/// Turns off motion blur by finding every loaded UnityEngine.Object type named MotionBlur and
/// setting its boolean active member to false on each instance, remembering the original values so
/// they can be written back.
/// </summary>
internal static class MotionBlurPatch
{
    /// <summary>
    /// Keeps the instance and the resolved member together so Restore can write the original value
    /// without looking the member up again.
    /// </summary>
    private sealed class SavedState
    {
        internal readonly UnityEngine.Object Instance;
        internal readonly MemberInfo Member;
        internal readonly bool OriginalActive;

        internal SavedState(UnityEngine.Object instance, MemberInfo member, bool originalActive)
        {
            Instance = instance;
            Member = member;
            OriginalActive = originalActive;
        }
    }

    /// <summary>
    /// Keyed by instance ID; only the first value seen is stored, so later passes do not record the
    /// false already written by this class.
    /// </summary>
    private static readonly Dictionary<int, SavedState> SavedStates = new();
    private static readonly List<Type> MotionBlurTypes = new();
    /// <summary>
    /// Starting at -1 forces a scan on the first call; afterwards the type list is rebuilt only
    /// when the number of loaded assemblies changes.
    /// </summary>
    private static int _knownAssemblyCount = -1;
    private static ConfigEntry<bool>? _disabled;
    private static ManualLogSource? _logger;
    private static float _nextUpdate;
    private static int _logged;

    internal static void Initialize(ConfigEntry<bool> disabled, ManualLogSource logger)
    {
        _disabled = disabled;
        _logger = logger;
        ApplyOrRestore();
    }

    internal static void Update()
    {
        if (_disabled == null || Time.realtimeSinceStartup < _nextUpdate)
            return;
        _nextUpdate = Time.realtimeSinceStartup + 2f;
        ApplyOrRestore();
    }

    private static void ApplyOrRestore()
    {
        try
        {
            // With the option off, Restore runs on every pass; after the first run the dictionary
            // is empty, so later runs write nothing.
            if (!_disabled!.Value)
            {
                Restore();
                return;
            }

            var affected = 0;
            foreach (var type in FindMotionBlurTypes())
            {
                UnityEngine.Object[] objects;
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so
                // settings held as assets are switched off too.
                try { objects = Resources.FindObjectsOfTypeAll(type); }
                catch { continue; }
                foreach (var instance in objects)
                {
                    if (instance == null)
                        continue;
                    if (!TryGetActiveMember(type, out var member))
                        continue;
                    var id = instance.GetInstanceID();
                    if (!SavedStates.ContainsKey(id))
                    {
                        var originalActive = ReadBool(member, instance);
                        SavedStates[id] = new SavedState(instance, member, originalActive);
                    }
                    WriteBool(member, instance, false);
                    // Counts every matched instance on every pass, including ones already off, but
                    // the message is logged only once until Restore resets the flag.
                    affected++;
                }
            }
            if (affected > 0 && Interlocked.Exchange(ref _logged, 1) == 0)
                _logger?.LogInfo($"Motion blur disabled on {affected} active volume setting(s).");
        }
        catch (Exception exception)
        {
            if (Interlocked.Exchange(ref _logged, 1) == 0)
                _logger?.LogWarning("Could not disable motion blur: " + exception.Message);
        }
    }

    private static IEnumerable<Type> FindMotionBlurTypes()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        if (_knownAssemblyCount == assemblies.Length)
            return MotionBlurTypes;

        _knownAssemblyCount = assemblies.Length;
        MotionBlurTypes.Clear();
        foreach (var assembly in assemblies)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types.Where(type => type != null).ToArray(); }
            catch { continue; }
            foreach (var type in types)
            {
                if (type != null
                    && typeof(UnityEngine.Object).IsAssignableFrom(type)
                    && type.Name.Equals("MotionBlur", StringComparison.OrdinalIgnoreCase))
                {
                    MotionBlurTypes.Add(type);
                }
            }
        }
        return MotionBlurTypes;
    }

    private static bool TryGetActiveMember(Type type, out MemberInfo member)
    {
        // A readable and writable bool property named active is preferred; otherwise a bool field
        // of that name is used.
        member = type.GetProperty("active", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
        if (member is PropertyInfo property && property.CanRead && property.CanWrite && property.PropertyType == typeof(bool))
            return true;

        member = type.GetField("active", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
        return member is FieldInfo field && field.FieldType == typeof(bool);
    }

    private static bool ReadBool(MemberInfo member, object instance) =>
        member is PropertyInfo property ? (bool)property.GetValue(instance, null)! : (bool)((FieldInfo)member).GetValue(instance)!;

    private static void WriteBool(MemberInfo member, object instance, bool value)
    {
        if (member is PropertyInfo property)
            property.SetValue(instance, value, null);
        else
            ((FieldInfo)member).SetValue(instance, value);
    }

    private static void Restore()
    {
        // Iterates over a snapshot; the null check uses Unity's overloaded equality, so destroyed
        // instances are skipped.
        foreach (var state in SavedStates.Values.ToArray())
        {
            if (state.Instance != null)
                WriteBool(state.Member, state.Instance, state.OriginalActive);
        }
        SavedStates.Clear();
        // Resetting the flag lets the next disable pass log again.
        Interlocked.Exchange(ref _logged, 0);
    }
}

/// <summary>
/// Harmony postfix that flattens interior selection weights by raising each positive rarity to a
/// configured exponent, then cuts entries matched by IsMinecraftInterior down further.
/// </summary>
internal static class InteriorWeightPatch
{
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<int>? _exponentPercent;
    private static ConfigEntry<int>? _minecraftPercent;
    private static FieldInfo? _rarityField;
    private static FieldInfo? _flowField;
    private static PropertyInfo? _dungeonNameProperty;
    private static ManualLogSource? _logger;
    private static int _noticeWritten;
    private static int _minecraftNoticeWritten;

    internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<int> exponentPercent, ConfigEntry<int> minecraftPercent, ManualLogSource logger)
    {
        _enabled = enabled;
        _exponentPercent = exponentPercent;
        _minecraftPercent = minecraftPercent;
        _logger = logger;
    }

    internal static void InitializeResultType(Type resultType)
    {
        // The entry type is the first generic argument of the result type, e.g. T for List<T>; a
        // non-generic result leaves every field null and disables the postfix.
        var entryType = resultType.IsGenericType ? resultType.GetGenericArguments().FirstOrDefault() : null;
        _rarityField = entryType == null ? null : AccessTools.Field(entryType, "rarity");
        _flowField = entryType == null ? null : AccessTools.Field(entryType, "extendedDungeonFlow");
        _dungeonNameProperty = _flowField?.FieldType.GetProperty("DungeonName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    }

    public static void Postfix(object? __result)
    {
        // Returns early when the postfix runs before InitializeResultType has found a rarity
        // field.
        if (!_enabled!.Value || _rarityField == null || __result is not IEnumerable entries)
            return;
        // A percent of 50 gives an exponent of 0.5.
        var exponent = _exponentPercent!.Value / 100f;
        var adjusted = 0;
        foreach (var entry in entries)
        {
            if (entry == null)
                continue;
            var current = (int)_rarityField.GetValue(entry)!;
            // Zero or negative weights are left alone, so entries that cannot be picked stay that
            // way.
            if (current <= 0)
                continue;
            // With exponent 0.5, rarity 100 becomes 10 and rarity 4 becomes 2; an exponent of 0 or
            // less sets every positive weight to 1, making them equal.
            var adjustedRarity = exponent <= 0f
                ? 1
                : Math.Max(1, Mathf.RoundToInt(Mathf.Pow(current, exponent)));
            if (IsMinecraftInterior(entry))
            {
                // The percent is clamped to 0..100 and the result kept at least 1, e.g. 10 at 30%
                // gives 3, and 0% still leaves 1, so the entry stays selectable.
                adjustedRarity = Math.Max(1, Mathf.RoundToInt(adjustedRarity * Mathf.Clamp(_minecraftPercent!.Value, 0, 100) / 100f));
                if (Interlocked.Exchange(ref _minecraftNoticeWritten, 1) == 0)
                    _logger?.LogInfo($"Reduced Minecraft interior selection weight to {_minecraftPercent.Value}% of its generally adjusted value.");
            }
            // Unchanged entries are not counted, so the logged number reflects real changes.
            if (adjustedRarity == current)
                continue;
            _rarityField.SetValue(entry, adjustedRarity);
            adjusted++;
        }
        if (adjusted > 0 && Interlocked.Exchange(ref _noticeWritten, 1) == 0)
            _logger?.LogInfo($"Compressed {adjusted} valid interior selection weights using exponent {_exponentPercent!.Value}%.");
    }

    /// <summary>
    /// Builds a name from the flow's DungeonName and its Unity object name, strips underscores and
    /// spaces, and searches it case-insensitively, so "MC Stronghold" matches "mcstronghold".
    /// </summary>
    private static bool IsMinecraftInterior(object entry)
    {
        var dungeonFlow = _flowField?.GetValue(entry);
        var name = _dungeonNameProperty?.GetValue(dungeonFlow, null) as string;
        if (dungeonFlow is UnityEngine.Object unityObject)
            name = (name ?? string.Empty) + " " + unityObject.name;
        var compact = (name ?? string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty);
        return compact.IndexOf("minecraft", StringComparison.OrdinalIgnoreCase) >= 0
            || compact.IndexOf("mcstronghold", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

/// <summary>
/// Replaces two attack methods of the type passed to Initialize with one routine that damages the
/// current target, runs the spare step and then ends the attack with a cooldown.
/// </summary>
internal static class HerobrineBalancePatch
{
    private static ConfigEntry<int>? _damage;
    private static ConfigEntry<bool>? _vanish;
    private static ConfigEntry<float>? _cooldown;
    private static MethodInfo? _sparePlayer;
    private static MethodInfo? _switchState;
    private static FieldInfo? _hauntingPlayer;
    private static FieldInfo? _receivedDamage;
    private static FieldInfo? _stateTimer;
    private static ManualLogSource? _logger;

    internal static void Initialize(Type type, ConfigEntry<int> damage, ConfigEntry<bool> vanish, ConfigEntry<float> cooldown, ManualLogSource logger)
    {
        _damage = damage;
        _vanish = vanish;
        _cooldown = cooldown;
        _sparePlayer = AccessTools.Method(type, "weight_SparePlayer");
        _switchState = AccessTools.Method(type, "SwitchState", new[] { typeof(int) });
        _hauntingPlayer = AccessTools.Field(type, "hauntingPlayer");
        _receivedDamage = AccessTools.Field(type, "playerReceivedDamage");
        _stateTimer = AccessTools.Field(type, "stateActionTimer");
        _logger = logger;
    }

    /// <summary>
    /// Returning false skips the original method; its bool result comes from Attack instead.
    /// </summary>
    public static bool BreakPrefix(object __instance, ref bool __result)
    {
        __result = Attack(__instance);
        return false;
    }

    public static bool KillPrefix(object __instance)
    {
        Attack(__instance);
        return false;
    }

    private static bool Attack(object instance)
    {
        try
        {
            // The EnemyAI target player is used first, falling back to the hauntingPlayer field.
            var target = (instance as EnemyAI)?.targetPlayer
                ?? _hauntingPlayer?.GetValue(instance) as PlayerControllerB;
            // With no live, player-controlled target nothing is changed and the method reports
            // false.
            if (target == null || target.isPlayerDead || !target.isPlayerControlled)
                return false;
            // Invoked only if the weight_SparePlayer method was found; otherwise that step is
            // skipped.
            _sparePlayer?.Invoke(instance, null);
            // Damage is clamped to 0..100, and 0 skips the DamagePlayer call entirely.
            var damage = Mathf.Clamp(_damage!.Value, 0, 100);
            if (damage > 0)
                target.DamagePlayer(damage, true, true, CauseOfDeath.Unknown, 0, false, Vector3.zero);
            _receivedDamage?.SetValue(instance, true);
            EndAttack(instance);
            return true;
        }
        catch (Exception exception)
        {
            _logger?.LogWarning("Could not apply the Herobrine rebalance: " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Sends the enemy to state 0 when vanishing is on, and raises the action timer to at least the
    /// cooldown, e.g. timer 3 with cooldown 10 becomes 10, while 12 stays 12.
    /// </summary>
    private static void EndAttack(object instance)
    {
        if (_vanish!.Value)
            _switchState?.Invoke(instance, new object[] { 0 });
        if (_stateTimer != null)
        {
            // Convert.ToSingle accepts the field whatever numeric type it is stored as.
            var current = Convert.ToSingle(_stateTimer.GetValue(instance));
            _stateTimer.SetValue(instance, Mathf.Max(current, _cooldown!.Value));
        }
    }
}

/// <summary>
/// Replaces the original method with one that damages the haunted player, if that player is alive
/// and controlled, and then switches to state 0 with the configured cooldown.
/// </summary>
internal static class FootballBalancePatch
{
    private static ConfigEntry<int>? _damage;
    private static ConfigEntry<float>? _cooldown;
    private static FieldInfo? _hauntingPlayer;
    private static MethodInfo? _switchState;
    private static ManualLogSource? _logger;

    internal static void Initialize(Type type, ConfigEntry<int> damage, ConfigEntry<float> cooldown, ManualLogSource logger)
    {
        _damage = damage;
        _cooldown = cooldown;
        _hauntingPlayer = AccessTools.Field(type, "hauntingPlayer");
        _switchState = AccessTools.Method(type, "SwitchState", new[] { typeof(int), typeof(float) });
        _logger = logger;
    }

    public static bool Prefix(object __instance)
    {
        try
        {
            // The extra null test uses Unity's equality, which also treats a destroyed player
            // object as null.
            if (_hauntingPlayer?.GetValue(__instance) is PlayerControllerB target
                && target != null
                && !target.isPlayerDead
                && target.isPlayerControlled)
            {
                var damage = Mathf.Clamp(_damage!.Value, 0, 100);
                if (damage > 0)
                    target.DamagePlayer(damage, true, true, CauseOfDeath.Unknown, 0, false, Vector3.zero);
            }
            // The state switch happens even without a valid target, so the attack always ends;
            // errors are logged and the original still does not run.
            _switchState?.Invoke(__instance, new object[] { 0, _cooldown!.Value });
        }
        catch (Exception exception)
        {
            _logger?.LogWarning("Could not apply the Football rebalance: " + exception.Message);
        }
        return false;
    }
}

/// <summary>
/// Caps urchin counts, scales their spawn weights and, when enabled, stops them from splitting.
/// </summary>
internal static class UrchinBalancePatch
{
    /// <summary>
    /// Keyed by entry object, holding the first rarity seen, so scaling always starts from the
    /// original: 40 at 25% gives 10 on every pass instead of shrinking further.
    /// </summary>
    private static readonly Dictionary<SpawnableEnemyWithRarity, int> OriginalRarities = new();
    /// <summary>
    /// Starting at -1 makes the first pass log even when no weight changed.
    /// </summary>
    private static int _lastMaximum = -1;
    private static int _lastPercent = -1;
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<int>? _maximumCount;
    private static ConfigEntry<int>? _spawnPercent;
    private static ConfigEntry<bool>? _disableSplitting;
    private static FieldInfo? _growthRate;
    private static FieldInfo? _maximumGrowth;
    private static FieldInfo? _progress;
    private static ManualLogSource? _logger;
    private static float _nextRefresh;

    internal static void Initialize(Type type, ConfigEntry<bool> enabled, ConfigEntry<int> maximumCount, ConfigEntry<int> spawnPercent, ConfigEntry<bool> disableSplitting, ManualLogSource logger)
    {
        _enabled = enabled;
        _maximumCount = maximumCount;
        _spawnPercent = spawnPercent;
        _disableSplitting = disableSplitting;
        _growthRate = AccessTools.Field(type, "growthrate");
        _maximumGrowth = AccessTools.Field(type, "maxGrowth");
        _progress = AccessTools.Field(type, "progressToMaxGrowth");
        _logger = logger;
        _nextRefresh = 0f;
    }

    /// <summary>
    /// Runs before each update of an urchin instance and resets growth rate and progress to 0 and
    /// maximum growth to float.MaxValue, so growth never reaches its maximum.
    /// </summary>
    public static void UpdatePrefix(object __instance)
    {
        if (_enabled?.Value != true || _disableSplitting?.Value != true || __instance == null)
            return;
        _growthRate?.SetValue(__instance, 0f);
        _maximumGrowth?.SetValue(__instance, float.MaxValue);
        _progress?.SetValue(__instance, 0f);
    }

    internal static void Update()
    {
        if (_enabled?.Value != true || Time.realtimeSinceStartup < _nextRefresh)
            return;
        _nextRefresh = Time.realtimeSinceStartup + 2f;
        // Maximum is clamped to 0..50 and percent to 0..100 before use.
        var maximum = Mathf.Clamp(_maximumCount!.Value, 0, 50);
        var percent = Mathf.Clamp(_spawnPercent!.Value, 0, 100);
        var adjusted = 0;
        // Without a StartOfRound instance the loop runs over an empty array.
        foreach (var level in StartOfRound.Instance?.levels ?? Array.Empty<SelectableLevel>())
        {
            if (level == null)
                continue;
            adjusted += Adjust(level.Enemies, maximum, percent);
            adjusted += Adjust(level.OutsideEnemies, maximum, percent);
            adjusted += Adjust(level.DaytimeEnemies, maximum, percent);
        }
        // Logs when any weight changed or when the clamped settings differ from the last ones
        // logged.
        if (adjusted > 0 || maximum != _lastMaximum || percent != _lastPercent)
        {
            _lastMaximum = maximum;
            _lastPercent = percent;
            _logger?.LogInfo($"Urchin rebalance active: {percent}% spawn weight, maximum {maximum}, splitting {(_disableSplitting!.Value ? "disabled" : "enabled")}.");
        }
    }

    private static int Adjust(IEnumerable<SpawnableEnemyWithRarity>? entries, int maximum, int percent)
    {
        if (entries == null)
            return 0;
        var adjusted = 0;
        foreach (var entry in entries)
        {
            var type = entry?.enemyType;
            if (type == null || !IsUrchin(type))
                continue;
            // MaxCount lives on the EnemyType, so it applies wherever that type is referenced.
            type.MaxCount = maximum;
            if (!OriginalRarities.TryGetValue(entry!, out var original))
            {
                original = entry!.rarity;
                OriginalRarities[entry] = original;
            }
            // 0% removes the entry from selection; otherwise the weight stays at least 1, e.g.
            // original 3 at 10% rounds to 0 and becomes 1.
            var value = percent <= 0 ? 0 : Mathf.Max(1, Mathf.RoundToInt(original * percent / 100f));
            if (entry!.rarity == value)
                continue;
            entry.rarity = value;
            adjusted++;
        }
        return adjusted;
    }

    /// <summary>
    /// An enemy counts as an urchin if its name contains "urchin" or its prefab has a component
    /// named UrchinAI.
    /// </summary>
    private static bool IsUrchin(EnemyType type)
    {
        return (type.enemyName ?? string.Empty).IndexOf("urchin", StringComparison.OrdinalIgnoreCase) >= 0
            || (type.enemyPrefab != null && type.enemyPrefab.GetComponent("UrchinAI") != null);
    }
}

/// <summary>
/// Harmony prefix that takes a CaveDwellerAI baby out of the observing state when the object it
/// observes is gone.
/// </summary>
internal static class ManeaterObservationGuard
{
    private static readonly HashSet<int> Reported = new();
    private static ManualLogSource? _logger;
    private static MethodInfo? _stopObserving;

    internal static void SetLogger(ManualLogSource logger)
    {
        _logger = logger;
        // Resolved once here; if the method is not found, the state is still set to Watching
        // without it.
        _stopObserving = AccessTools.Method(typeof(CaveDwellerAI), "StopObserving");
    }

    public static void Prefix(CaveDwellerAI __instance)
    {
        // observingObject uses Unity's null check, so a destroyed object counts as gone.
        if (__instance == null
            || __instance.babyState != BabyState.Observing
            || __instance.observingObject != null)
        {
            return;
        }

        try
        {
            _stopObserving?.Invoke(__instance, new object[] { false });
            __instance.babyState = BabyState.Watching;
            // Reported holds instance IDs, so each instance gets one warning whether recovery
            // worked or failed; the set is never cleared.
            if (Reported.Add(__instance.GetInstanceID()))
            {
                _logger?.LogWarning("Recovered a Maneater baby whose observed object disappeared, preventing a per-frame BabyUpdate exception loop.");
            }
        }
        catch (Exception exception)
        {
            // GetBaseException unwraps the TargetInvocationException thrown by MethodInfo.Invoke
            // to show the underlying error.
            if (Reported.Add(__instance.GetInstanceID()))
                _logger?.LogWarning("Could not recover the Maneater observation state: " + exception.GetBaseException().Message);
        }
    }
}
