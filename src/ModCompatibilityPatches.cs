/*
 * Guards and adjusts several enemy and item mods through Harmony-style prefix, postfix and
 * finalizer methods, plus two periodic update routines. Each static class keeps its own logger and
 * one-shot flags. A flag is set through Interlocked.Exchange and never reset, so each flag lets
 * its message print at most once. The Initialize or SetLogger method of a class must run before
 * its hooks, or its logging and reflected fields stay null. Prefixes that return false skip the
 * hooked method, and several of them look up other mods' types by name across loaded assemblies,
 * then back off when a type is absent. MimicsInteriorPatch and FeioparOutdoorPatch do their work
 * in Update, throttled to once every two seconds of unscaled time.
 */
using GameNetcodeStuff;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace EnemyCompatibilityFixes;

/// <summary>
/// Prunes dead entries from the shared hoarder-item list, and blocks the hooked lookup until the
/// round, the bug and its eye all exist.
/// </summary>
internal static class HoarderBugItemGuard
{
    private static ManualLogSource _logger;
    /// <summary>
    /// One-shot flag: it holds 0 until the first warning, then 1 for good.
    /// </summary>
    private static int _logged;

    internal static void SetLogger(ManualLogSource logger) => _logger = logger;

    /// <summary>
    /// As a prefix, it returns true when ready so the original runs. Otherwise it sets __result to
    /// null and returns false, so callers get no item and the original never runs against missing
    /// objects.
    /// </summary>
    public static bool Prefix(HoarderBugAI __instance, ref HoarderBugItem __result)
    {
        int removed = 0;
        var items = HoarderBugAI.HoarderBugItems;
        if (items != null)
        {
            // RemoveAll returns how many entries it dropped. For example, three entries with one
            // lost grabbable leave two entries and set removed to 1.
            removed = items.RemoveAll(item => item == null || item.itemGrabbableObject == null);
        }

        bool ready = StartOfRound.Instance != null && __instance != null && __instance.eye != null;
        // The warning fires only once: on the first cleanup or the first not-ready call, whichever
        // comes first.
        if ((removed > 0 || !ready) && Interlocked.Exchange(ref _logged, 1) == 0)
        {
            _logger?.LogWarning($"Cleaned invalid Hoarder Bug item state ({removed} destroyed reference(s) removed).");
        }

        if (ready) return true;
        __result = null;
        return false;
    }
}

internal static class EmergencyDiceGuard
{
    /// <summary>
    /// Looked up on the type passed to Initialize; it stays null if that type lacks the field, and
    /// MappingPrefix then does nothing.
    /// </summary>
    private static FieldInfo _rollMapping;
    private static ManualLogSource _logger;
    private static int _berthaLogged;
    private static int _movingTrapsLogged;

    internal static void Initialize(Type dieBase, ManualLogSource logger)
    {
        _rollMapping = AccessTools.Field(dieBase, "RollToEffect");
        _logger = logger;
    }

    // Clear the existing mapping in place so any held reference to the
    // dictionary stays valid.
    public static void MappingPrefix(object __instance)
    {
        // Only an IDictionary that holds entries is cleared; a missing field or a value of another
        // type is ignored.
        if (_rollMapping?.GetValue(__instance) is System.Collections.IDictionary mapping && mapping.Count > 0) mapping.Clear();
    }

    /// <summary>
    /// Lets the hooked effect run only when the Bertha object has a GameObject prefab and both the
    /// StartGameLever object and the map props container exist. Otherwise it skips the effect and
    /// warns once.
    /// </summary>
    public static bool BerthaPrefix()
    {
        // Scans every loaded assembly on each call and takes the first one that defines the type;
        // if none does, bertha stays null and the effect is skipped.
        Type getEnemiesType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("MysteryDice.Patches.GetEnemies", false)).FirstOrDefault(type => type != null);
        object bertha = getEnemiesType == null ? null : AccessTools.Field(getEnemiesType, "Bertha")?.GetValue(null);
        object spawnable = bertha == null ? null : AccessTools.Field(bertha.GetType(), "prefabToSpawn")?.GetValue(bertha);
        // GameObject.Find returns only active objects, so an inactive lever also counts as
        // unavailable.
        GameObject lever = GameObject.Find("StartGameLever");
        if (bertha != null && spawnable is GameObject prefab && lever != null && RoundManager.Instance?.mapPropsContainer != null) return true;

        if (Interlocked.Exchange(ref _berthaLogged, 1) == 0)
        {
            _logger?.LogWarning("Skipped Emergency Dice's Big Bertha effect because Surfaced did not provide a usable prefab or the ship lever was unavailable.");
        }
        return false;
    }

    /// <summary>
    /// Uses the same type lookup but only needs the static SpawnableTP field to be non-null; a
    /// separate flag keeps this warning independent of the Bertha one.
    /// </summary>
    public static bool MovingTrapsPrefix()
    {
        Type getEnemiesType = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("MysteryDice.Patches.GetEnemies", false)).FirstOrDefault(type => type != null);
        if ((getEnemiesType == null ? null : AccessTools.Field(getEnemiesType, "SpawnableTP")?.GetValue(null)) != null) return true;

        if (Interlocked.Exchange(ref _movingTrapsLogged, 1) == 0)
        {
            _logger?.LogWarning("Skipped Emergency Dice's moving teleport-trap effect because its spawnable trap prefab was not registered.");
        }
        return false;
    }
}

internal static class MimicsInteriorPatch
{
    /// <summary>
    /// Mimic components recorded by OnMimicCreatedPostfix; the audit keeps them enabled and drops
    /// entries once they are destroyed.
    /// </summary>
    private static readonly List<Component> CreatedMimics = new();
    /// <summary>
    /// Instance IDs the audit has already logged, so each mimic is reported once; entries are never
    /// removed.
    /// </summary>
    private static readonly HashSet<int> AuditedMimics = new();
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _addFrames;
    private static ConfigEntry<bool> _boostSpawnCount;
    private static ManualLogSource _logger;
    private static FieldInfo _whitelist;
    private static Type _flowType;
    /// <summary>
    /// Throttle thresholds measured in unscaled time, which ignores timeScale, so throttling keeps
    /// running while the game is paused.
    /// </summary>
    private static float _nextUpdate;
    private static int _logged;
    private static int _boostLogged;
    private static int _createdCount;
    private static float _nextMimicAudit;

    internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<bool> addFrames, ConfigEntry<bool> boostSpawnCount, ManualLogSource logger)
    {
        _enabled = enabled;
        _addFrames = addFrames;
        _boostSpawnCount = boostSpawnCount;
        _logger = logger;
    }

    /// <summary>
    /// Postfix that reads the hooked call's first two arguments as the new mimic and the entrance
    /// it copies. A disabled option or arguments of any other shape return immediately.
    /// </summary>
    public static void OnMimicCreatedPostfix(object[] __args)
    {
        if (_addFrames?.Value != true || __args == null || __args.Length < 2 || __args[0] is not Component mimic || __args[1] is not Component original) return;

        try
        {
            var props = RoundManager.Instance?.mapPropsContainer?.transform;
            // Passing true keeps the mimic's world position while it moves under the props
            // container.
            if (props != null && mimic.transform.parent != props) mimic.transform.SetParent(props, true);

            // Guards against adding the same mimic twice if the hook fires again for it.
            if (!CreatedMimics.Contains(mimic)) CreatedMimics.Add(mimic);

            // Only the first child of the original is treated as its frame; with no children,
            // nothing is hidden.
            var originalFrame = original.transform.childCount > 0 ? original.transform.GetChild(0) : null;
            var mimicRenderers = mimic.GetComponentsInChildren<Renderer>(true).Where(renderer => renderer != null).ToArray();
            if (originalFrame == null || mimicRenderers.Length == 0) return;

            // The opening is the union of all mimic renderer bounds, which Expand then grows by
            // 0.12, 0.12 and 0.35 in total size. For example, a 2×3×0.2 box becomes
            // 2.12×3.12×0.55.
            Bounds opening = mimicRenderers[0].bounds;
            for (int i = 1; i < mimicRenderers.Length; i++) opening.Encapsulate(mimicRenderers[i].bounds);
            opening.Expand(new Vector3(0.12f, 0.12f, 0.35f));

            // Keep the original entrance model intact. Overlapping renderers can
            // stack, so only the overlap is hidden; every part that does not
            // intersect the Mimics opening remains in place around it.
            originalFrame.gameObject.SetActive(true);
            int hidden = 0, wall = 0;
            foreach (var renderer in originalFrame.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null) continue;
                // Both bounds are world-space axis-aligned boxes, so a rotated frame piece can
                // count as overlapping when its box reaches the opening, even if its mesh does
                // not.
                bool intersects = renderer.bounds.Intersects(opening);
                renderer.enabled = !intersects;
                if (intersects) hidden++; else wall++;
            }

            // Remove only the collider inside the created opening.
            foreach (var collider in originalFrame.GetComponentsInChildren<Collider>(true))
            {
                // Colliders that are already disabled are skipped, and disabled colliders are not
                // counted in the log.
                if (collider != null && collider.enabled && collider.bounds.Intersects(opening))
                {
                    collider.enabled = false;
                }
            }

            // The increment gives a running exit number across the session, which appears in each
            // log line.
            int frameIndex = Interlocked.Increment(ref _createdCount);
            _logger?.LogInfo($"Mimics exit #{frameIndex} created; preserved {wall} surrounding wall renderer(s) and uncovered the doorway by hiding {hidden} overlapping renderer(s).");
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Could not restore the original wall around a Mimics exit: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// On every call, keeps tracked mimics visible (throttled on its own timer). At most every two
    /// seconds, it also applies the spawn preset and extends the whitelist.
    /// </summary>
    internal static void Update()
    {
        if (_enabled?.Value != true) return;
        AuditCreatedMimics();
        if (Time.unscaledTime < _nextUpdate) return;
        _nextUpdate = Time.unscaledTime + 2f;

        try
        {
            // Runs before the whitelist lookup, so the preset still applies when the whitelist
            // type is missing.
            ApplySpawnCountPreset();
            // The reflection lookup is cached once _whitelist is found; while it stays null, the
            // lookup is retried on later updates.
            if (_whitelist == null)
            {
                Type mainType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("Mimics.Mimics", false))
                    .FirstOrDefault(type => type != null);
                _whitelist = AccessTools.Field(mainType, "InteriorWhitelist");
                _flowType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(assembly => assembly.GetType("DunGen.Graph.DungeonFlow", false))
                    .FirstOrDefault(type => type != null);
            }

            var list = _whitelist?.GetValue(null) as System.Collections.IList;
            if (list == null || _flowType == null) return;

            int added = 0;
            foreach (var flow in Resources.FindObjectsOfTypeAll(_flowType))
            {
                // Names are lower-cased and trimmed before the comparison, so "Castle " and
                // "castle" both become "castle" and are added only once.
                string name = flow?.name?.ToLowerInvariant().Trim();
                if (string.IsNullOrEmpty(name) || list.Contains(name)) continue;
                list.Add(name);
                added++;
            }

            // _logged is shared with the failure warning below, so only the first of those two
            // messages ever appears.
            if (added > 0 && Interlocked.Exchange(ref _logged, 1) == 0)
            {
                _logger?.LogInfo($"Added {added} loaded custom interior flow(s) to the Mimics whitelist.");
            }
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _logged, 1) == 0)
            {
                _logger?.LogWarning("Could not extend the Mimics interior whitelist: " + ex.GetBaseException().Message);
            }
        }
    }

    /// <summary>
    /// Forces each tracked mimic and all of its child renderers back on, whatever disabled them.
    /// The loop walks backwards so that RemoveAt does not skip the next entry.
    /// </summary>
    private static void AuditCreatedMimics()
    {
        if (Time.unscaledTime < _nextMimicAudit) return;
        _nextMimicAudit = Time.unscaledTime + 2f;
        for (int i = CreatedMimics.Count - 1; i >= 0; i--)
        {
            var mimic = CreatedMimics[i];
            if (mimic == null)
            {
                CreatedMimics.RemoveAt(i);
                continue;
            }

            if (!mimic.gameObject.activeSelf) mimic.gameObject.SetActive(true);
            var renderers = mimic.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer != null && !renderer.enabled) renderer.enabled = true;
            }

            int id = mimic.GetInstanceID();
            if (AuditedMimics.Add(id))
            {
                _logger?.LogInfo($"Mimics exit audit: active={mimic.gameObject.activeInHierarchy}, renderers={renderers.Count(renderer => renderer != null && renderer.enabled)}, position={mimic.transform.position}, parent={mimic.transform.parent?.name ?? "none"}.");
            }
        }
    }

    private static void ApplySpawnCountPreset()
    {
        // Runs only when the option is on and this instance is the server.
        if (_boostSpawnCount?.Value != true || NetworkManager.Singleton?.IsServer != true) return;

        Type networkerType = AppDomain.CurrentDomain.GetAssemblies()
            .Select(assembly => assembly.GetType("Mimics.MimicNetworker", false))
            .FirstOrDefault(type => type != null);
        if (networkerType == null) return;
        // Instance is read as a static field; if it is missing or still null, no weights are
        // touched.
        object instance = networkerType.GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(null);
        if (instance == null) return;

        string[] weightFields = {
            "SpawnWeight0", "SpawnWeight1", "SpawnWeight2", "SpawnWeight3", "SpawnWeight4", "SpawnWeightMax"
        };
        // Paired by index with weightFields, so SpawnWeight2 is set to 55, for example. Weights
        // that already match, hold a non-int value or are missing are left alone.
        int[] desired = { 0, 20, 55, 20, 5, 0 };
        bool changed = false;
        for (int i = 0; i < weightFields.Length; i++)
        {
            object entry = networkerType.GetField(weightFields[i], BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance);
            var valueProperty = entry?.GetType().GetProperty("Value", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (valueProperty == null || valueProperty.GetValue(entry) is not int current || current == desired[i]) continue;
            valueProperty.SetValue(entry, desired[i]);
            changed = true;
        }

        // Logged once, on the first update that changes any weight.
        if (changed && Interlocked.Exchange(ref _boostLogged, 1) == 0)
        {
            _logger?.LogInfo("Applied the boosted Mimics fake-exit count preset.");
        }
    }
}

internal static class CoronerMimicsCompatibility
{
    private static Type _pluginType;
    private static MethodInfo _setCause;
    private static ManualLogSource _logger;
    private static int _logged;

    internal static void Initialize(Type patchType, ManualLogSource logger)
    {
        _logger = logger;
        // Looked up only in the assembly that defines patchType, not across all assemblies.
        _pluginType = patchType.Assembly.GetType("CoronerMimics.Plugin", false);
        var coronerApi = AppDomain.CurrentDomain.GetAssemblies()
            .Select(candidate => candidate.GetType("Coroner.API", false))
            .FirstOrDefault(type => type != null);
        // Picks the first public static SetCauseOfDeath that takes a PlayerControllerB and a
        // non-nullable second parameter. If none match, this stays null and HandleKill only warns.
        _setCause = coronerApi?.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(method => method.Name == "SetCauseOfDeath"
                && method.GetParameters().Length == 2
                && method.GetParameters()[0].ParameterType == typeof(PlayerControllerB)
                && Nullable.GetUnderlyingType(method.GetParameters()[1].ParameterType) == null);
    }

    /// <summary>
    /// Tags the player's death cause with the plugin's MIMIC value and always returns false. Bad
    /// indexes are ignored; for example, playerId 4 with four player slots is out of range.
    /// </summary>
    public static bool HandleKill(int playerId)
    {
        try
        {
            var players = StartOfRound.Instance?.allPlayerScripts;
            if (players == null || playerId < 0 || playerId >= players.Length || players[playerId] == null) return false;

            // Instance is read as a static property, and MIMIC is then read from that object.
            object plugin = AccessTools.Property(_pluginType, "Instance")?.GetValue(null, null);
            object cause = AccessTools.Field(_pluginType, "MIMIC")?.GetValue(plugin);
            if (_setCause != null && cause != null) _setCause.Invoke(null, new object[] { players[playerId], cause });
            else if (Interlocked.Exchange(ref _logged, 1) == 0) _logger?.LogWarning("Coroner Mimics compatibility could not locate the current SetCauseOfDeath API.");
        }
        catch (Exception ex)
        {
            // A single flag covers the missing-API warning and both failure warnings, so only one
            // of them is ever logged.
            if (Interlocked.Exchange(ref _logged, 1) == 0) _logger?.LogWarning("Coroner Mimics cause-of-death compatibility failed: " + ex.GetBaseException().Message);
        }
        return false;
    }

    /// <summary>
    /// Reads an int playerId field from the instance through reflection and passes it to
    /// HandleKill. It always returns false, so the hooked method is skipped whether or not that
    /// works.
    /// </summary>
    public static bool DisplayActionPrefix(object __instance)
    {
        try
        {
            int? playerId = __instance == null ? null : AccessTools.Field(__instance.GetType(), "playerId")?.GetValue(__instance) as int?;
            if (playerId != null) HandleKill(playerId.Value);
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _logged, 1) == 0) _logger?.LogWarning("Coroner Mimics delayed cause-of-death compatibility failed: " + ex.GetBaseException().Message);
        }
        return false;
    }

    /// <summary>
    /// Prefix that skips its hooked method every time.
    /// </summary>
    public static bool SkipConsoleAction() => false;

    /// <summary>
    /// Replaces the hooked method's result with the first argument's text plus "+", so "Shovel"
    /// becomes "Shovel+", or with null for a null argument. The original is skipped.
    /// </summary>
    public static bool QuietItemAction(object __0, ref object __result)
    {
        __result = __0 == null ? null : __0.ToString() + "+";
        return false;
    }
}

internal static class HornMoanCachePatch
{
    private static FieldInfo _clipsField;
    private static ManualLogSource _logger;
    private static int _logged;

    internal static void Initialize(FieldInfo clipsField, ManualLogSource logger)
    {
        _clipsField = clipsField;
        _logger = logger;
    }

    /// <summary>
    /// Lets the original run until the cached clip list holds at least two clips. After that, it
    /// copies clip 0 into the near sound and clip 1 into the far sound of any item named Airhorn,
    /// and skips the original for every item.
    /// </summary>
    public static bool Prefix(GrabbableObject __0)
    {
        if (_clipsField?.GetValue(null) is not System.Collections.IList clips || clips.Count < 2) return true;

        var noisemaker = __0?.GetComponent<NoisemakerProp>();
        if (noisemaker != null && __0.itemProperties != null && __0.itemProperties.name == "Airhorn")
        {
            // Only the first slot of each array is replaced; the as cast writes null if an entry
            // is not an AudioClip.
            if (noisemaker.noiseSFX != null && noisemaker.noiseSFX.Length > 0) noisemaker.noiseSFX[0] = clips[0] as AudioClip;
            if (noisemaker.noiseSFXFar != null && noisemaker.noiseSFXFar.Length > 0) noisemaker.noiseSFXFar[0] = clips[1] as AudioClip;
        }

        if (Interlocked.Exchange(ref _logged, 1) == 0)
        {
            _logger?.LogInfo("HornMoan audio was cached after its first load; later items will reuse the same clips instead of reading both MP3 files again.");
        }
        return false; // skip only HornMoan's repeated file decode
    }
}

internal static class SymbiosisHoarderItemUsePatch
{
    /// <summary>
    /// Compared with userID in EnemyDiePrefix; any other ID always passes.
    /// </summary>
    private const int EnemyUserId = 6409046;
    private static FieldInfo _wasEnemy;
    private static ManualLogSource _logger;
    private static int _logged;

    internal static void Initialize(Type dieBase, ManualLogSource logger)
    {
        _wasEnemy = AccessTools.Field(dieBase, "wasEnemy");
        _logger = logger;
    }

    // Let the item use run only offline or on the host.
    public static bool Prefix()
    {
        var manager = NetworkManager.Singleton;
        // Returns true when networking is off or not listening, or on the server; it returns false
        // on clients.
        return manager == null || !manager.IsListening || manager.IsServer;
    }

    // Drop the held item through the real generated RPC path, only on the owner.
    public static bool SafeDeathDropPrefix(object __instance)
    {
        try
        {
            // Reads an Original property, first from the base type and then from the instance's
            // own type. A missing value, a non-hoarder value or a non-owner ends the drop.
            var original = AccessTools.Property(__instance?.GetType().BaseType, "Original")?.GetValue(__instance, null)
                ?? AccessTools.Property(__instance?.GetType(), "Original")?.GetValue(__instance, null);
            if (original is not HoarderBugAI bug || bug.heldItem == null || !bug.IsOwner) return false;

            var heldNetwork = bug.heldItem.itemGrabbableObject?.GetComponent<NetworkObject>();
            var method = AccessTools.Method(typeof(HoarderBugAI), "DropItemAndCallDropRPC");
            // Called with the held item's NetworkObject and false; nothing happens if the item has
            // no NetworkObject or the method is not found. The prefix always returns false.
            if (heldNetwork != null && method != null) method.Invoke(bug, new object[] { heldNetwork, false });
        }
        catch (Exception ex)
        {
            if (Interlocked.Exchange(ref _logged, 1) == 0) _logger?.LogWarning("Could not safely drop the Yuupiki/Hoarder Bug item on death: " + ex.GetBaseException().Message);
        }
        return false;
    }

    // The Yuupiki enemy die is activated only by the host; client-side
    // activations are ignored so it rolls once.
    public static bool EnemyDiePrefix(int userID)
    {
        var manager = NetworkManager.Singleton;
        // For example, on a listening client a userID equal to the constant is blocked, while on
        // the host or offline every ID passes.
        bool allow = userID != EnemyUserId || manager == null || !manager.IsListening || manager.IsServer;
        // Shares _logged with the drop warning, so only the first of the two messages appears.
        if (!allow && Interlocked.Exchange(ref _logged, 1) == 0)
        {
            _logger?.LogInfo("Ignored duplicate client-side Yuupiki die activation; the host will roll it once.");
        }
        return allow;
    }

    // Enemy rolls temporarily mark the local player as inside so every client
    // takes the same inside selection; the previous state is restored afterwards.
    public static void RollPrefix(object __instance, out EnemyRollState __state)
    {
        __state = null;
        try
        {
            // The is not true pattern also rejects null and non-bool values, so only rolls whose
            // field is a boxed true go on.
            if (_wasEnemy?.GetValue(__instance) is not true) return;
            var player = GameNetworkManager.Instance?.localPlayerController;
            if (player == null) return;
            // Keeps the player and their previous flag so the postfix and finalizer can restore
            // it.
            __state = new EnemyRollState { Player = player, WasInside = player.isInsideFactory };
            player.isInsideFactory = true;
        }
        catch { /* never make an unrelated dice fail */ }
    }

    public static void RollPostfix(EnemyRollState __state) => RestoreRollState(__state);

    /// <summary>
    /// The finalizer runs even when the roll throws; it restores state and returns the exception
    /// unchanged, so the exception still propagates. Restoring twice just writes the same value
    /// again.
    /// </summary>
    public static Exception RollFinalizer(Exception __exception, EnemyRollState __state)
    {
        RestoreRollState(__state);
        return __exception;
    }

    private static void RestoreRollState(EnemyRollState state)
    {
        // A null state means the prefix changed nothing, so there is nothing to restore.
        if (state?.Player != null) state.Player.isInsideFactory = state.WasInside;
    }

    public sealed class EnemyRollState
    {
        internal PlayerControllerB Player;
        internal bool WasInside;
    }
}

internal static class SurfacedNemoNavMeshGuard
{
    /// <summary>
    /// Instance IDs that have already logged once; the set is never cleared.
    /// </summary>
    private static readonly HashSet<int> Logged = new();
    private static ManualLogSource _logger;

    internal static void SetLogger(ManualLogSource logger) => _logger = logger;

    // Warp a Nemo that is off the NavMesh to the nearest sampled point, or
    // keep it paused instead of throwing when none exists nearby.
    public static bool Prefix(EnemyAI __instance)
    {
        var agent = __instance?.agent;
        // With no agent or a disabled agent, the original is skipped.
        if (agent == null || !agent.enabled) return false;
        if (agent.isOnNavMesh) return true;

        // Searches within 20 units across all areas. Warp can also fail, and that case falls
        // through to the paused branch.
        if (NavMesh.SamplePosition(__instance.transform.position, out var hit, 20f, NavMesh.AllAreas) && agent.Warp(hit.position))
        {
            if (Logged.Add(__instance.GetInstanceID())) _logger?.LogInfo("Moved a badly spawned Surfaced Nemo onto the nearest NavMesh point.");
            return true;
        }

        if (Logged.Add(__instance.GetInstanceID())) _logger?.LogWarning("Paused Surfaced Nemo pathfinding because no NavMesh point exists near its spawn.");
        return false;
    }
}

internal static class FeioparOutdoorPatch
{
    private static ConfigEntry<bool> _enabled;
    private static ManualLogSource _logger;
    private static float _nextUpdate;
    private static int _logged;

    internal static void Initialize(ConfigEntry<bool> enabled, ManualLogSource logger)
    {
        _enabled = enabled;
        _logger = logger;
    }

    /// <summary>
    /// Every two seconds, removes matching entries from the current level's Enemies list; no other
    /// spawn list is edited.
    /// </summary>
    internal static void Update()
    {
        if (_enabled?.Value != true || Time.unscaledTime < _nextUpdate) return;
        _nextUpdate = Time.unscaledTime + 2f;

        var level = RoundManager.Instance?.currentLevel;
        if (level?.Enemies == null) return;
        // The check repeats on later updates, so entries added back to the list are removed again.
        int removed = level.Enemies.RemoveAll(entry => IsFeiopar(entry?.enemyType));
        if (removed > 0 && Interlocked.Exchange(ref _logged, 1) == 0)
        {
            _logger?.LogInfo($"Removed {removed} Feiopar indoor spawn entr{(removed == 1 ? "y" : "ies")}; outside entries were preserved.");
        }
    }

    private static bool IsFeiopar(EnemyType type)
    {
        if (type == null) return false;
        // Joins the enemy name, the asset name and the prefab name; a match in any of them,
        // ignoring case, counts. For example, a prefab named "FeioparPrefab" matches.
        string text = (type.enemyName ?? string.Empty) + " " + (type.name ?? string.Empty) + " " + (type.enemyPrefab?.name ?? string.Empty);
        return text.IndexOf("feiopar", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
