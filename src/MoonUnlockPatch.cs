/*
 * Keeps moon routes free for the rest of a run once they have been paid for, with the host owning
 * the list. The host loads and saves the set in the current save file and pushes it to clients.
 * Clients request it on terminal start and then every ten seconds, and report their own purchases
 * to the host as a single int. Around each purchase, the prefix zeroes the cost of an already
 * unlocked route, the postfix restores it and records a new unlock when credits dropped, and the
 * finalizer restores the cost even if the purchase threw.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace EnemyCompatibilityFixes;

internal static class MoonUnlockPatch
{
    private const string SaveKey = "EnemyCompatibilityFixes.UnlockedMoonRoutes";
    private const string SyncMessage = "ECF_MoonRoutes_Sync";
    private const string RequestMessage = "ECF_MoonRoutes_Request";
    private const string UnlockMessage = "ECF_MoonRoutes_Unlock";

    /// <summary>
    /// Holds terminal reroute indices or level ids, since IsUnlocked accepts either. On a client,
    /// each sync from the host replaces it wholesale.
    /// </summary>
    private static readonly HashSet<int> UnlockedRoutes = new();
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<bool> _resetWithSave;
    private static ManualLogSource _logger;
    private static CustomMessagingManager _messaging;
    private static float _nextStateRequest;
    private static int _lastReceivedCount = -1;

    /// <summary>
    /// Carries per-call data from PurchasePrefix to the postfix and finalizer through Harmony's
    /// __state.
    /// </summary>
    internal sealed class MoonPurchaseState
    {
        internal TerminalNode Node;
        internal int RouteId;
        internal int OriginalCost;
        internal int CreditsBefore;
        internal bool IsConfirmation;
        internal bool WasUnlocked;
        internal bool CostChanged;
    }

    internal static void Initialize(ConfigEntry<bool> enabled, ConfigEntry<bool> resetWithSave, ManualLogSource logger)
    {
        _enabled = enabled;
        _resetWithSave = resetWithSave;
        _logger = logger;
    }

    internal static void Update()
    {
        if (_enabled == null || !_enabled.Value) return;
        var manager = NetworkManager.Singleton;
        var messaging = manager?.CustomMessagingManager;
        if (messaging == null) return;
        // A new messaging manager re-registers the handlers and makes a client ask for state
        // immediately instead of waiting out the ten-second timer.
        var managerChanged = messaging != _messaging;
        RegisterHandlers(messaging);
        if (manager.IsServer) return;
        if (!managerChanged && Time.realtimeSinceStartup < _nextStateRequest) return;
        _nextStateRequest = Time.realtimeSinceStartup + 10f;
        using var writer = new FastBufferWriter(1, Allocator.Temp);
        messaging.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer);
    }

    public static void TerminalStartPostfix()
    {
        if (_enabled == null || !_enabled.Value) return;
        var manager = NetworkManager.Singleton;
        if (manager?.CustomMessagingManager == null) return;
        RegisterHandlers(manager.CustomMessagingManager);
        if (manager.IsServer)
        {
            // The host reads the route list from the current save and broadcasts it, replacing
            // anything left in memory.
            LoadHostSave();
            SendStateToAll();
            return;
        }

        using var writer = new FastBufferWriter(1, Allocator.Temp);
        manager.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer);
    }

    public static void PurchasePrefix(Terminal __instance, TerminalNode node, out MoonPurchaseState __state)
    {
        __state = null;
        // Only nodes that reroute to a moon (buyRerouteToMoon of 0 or more) are tracked; others
        // leave __state null, so the postfix does nothing.
        if (_enabled == null || !_enabled.Value || __instance == null || node == null || node.buyRerouteToMoon < 0) return;
        __state = new MoonPurchaseState
        {
            Node = node,
            RouteId = node.buyRerouteToMoon,
            OriginalCost = node.itemCost,
            CreditsBefore = __instance.groupCredits,
            IsConfirmation = node.isConfirmationNode,
            WasUnlocked = UnlockedRoutes.Contains(node.buyRerouteToMoon)
        };
        // Zeroing the price on the node makes the purchase free; CostChanged tells RestoreCost to
        // put the original price back.
        if (__state.WasUnlocked && node.itemCost > 0)
        {
            node.itemCost = 0;
            __state.CostChanged = true;
        }
    }

    public static void PurchasePostfix(Terminal __instance, MoonPurchaseState __state)
    {
        if (__state == null) return;
        RestoreCost(__state);
        // A route is recorded only when it was locked, had a price, and credits actually fell. For
        // example, 700 credits before and 0 after a 700-cost route records it; a refused purchase
        // leaves credits unchanged and records nothing.
        if (!__state.WasUnlocked && __state.OriginalCost > 0 && __instance != null &&
            __instance.groupCredits < __state.CreditsBefore)
            UnlockRoute(__state.RouteId);
    }

    public static System.Exception PurchaseFinalizer(MoonPurchaseState __state, System.Exception __exception)
    {
        // Restoring here as well means an exception inside the purchase cannot leave the node's
        // price at zero; RestoreCost clears CostChanged, so a second restore does nothing.
        RestoreCost(__state);
        return __exception;
    }

    public static void ResetSavePrefix()
    {
        // Both the feature and its reset option must be on before a save reset clears the unlocks,
        // the saved key and the clients' copies.
        if (_enabled == null || !_enabled.Value || _resetWithSave == null || !_resetWithSave.Value) return;
        UnlockedRoutes.Clear();
        DeleteHostSave();
        SendStateToAll();
        _logger?.LogInfo("Cleared unlocked moon routes with the save reset.");
    }

    public static void DisconnectPrefix()
    {
        // Leaving a session drops the handlers and the local list, so nothing carries into the
        // next lobby.
        UnregisterHandlers();
        UnlockedRoutes.Clear();
    }

    internal static bool IsUnlocked(SelectableLevel level)
    {
        // A level found in StartOfRound.levels matches by its array index or its levelID; a level
        // not in the array matches only by levelID.
        if (_enabled == null || !_enabled.Value || level == null) return false;
        var levels = StartOfRound.Instance?.levels;
        if (levels != null)
        {
            for (var index = 0; index < levels.Length; index++)
                if (levels[index] == level)
                    return UnlockedRoutes.Contains(index) || UnlockedRoutes.Contains(level.levelID);
        }
        return UnlockedRoutes.Contains(level.levelID);
    }

    private static void UnlockRoute(int routeId)
    {
        // Add returns false for a route already held, so a repeat unlock sends and saves nothing.
        if (!UnlockedRoutes.Add(routeId)) return;
        var manager = NetworkManager.Singleton;
        // The host saves and broadcasts directly. A client sends the id to the host, which
        // validates it in ReceiveUnlock; the client's local copy stands until the next sync
        // replaces it.
        if (manager != null && manager.IsServer)
        {
            SaveHostState();
            SendStateToAll();
        }
        else if (manager?.CustomMessagingManager != null)
        {
            using var writer = new FastBufferWriter(sizeof(int), Allocator.Temp);
            writer.WriteValueSafe(routeId);
            manager.CustomMessagingManager.SendNamedMessage(
                UnlockMessage, NetworkManager.ServerClientId, writer);
        }
        _logger?.LogInfo($"Moon route {routeId} unlocked for this run.");
    }

    private static void RegisterHandlers(CustomMessagingManager messaging)
    {
        // Registration is tied to one manager instance: the same instance is skipped, and a
        // different one first unregisters the old handlers.
        if (_messaging == messaging) return;
        UnregisterHandlers();
        _messaging = messaging;
        _messaging.RegisterNamedMessageHandler(SyncMessage, ReceiveState);
        _messaging.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
        _messaging.RegisterNamedMessageHandler(UnlockMessage, ReceiveUnlock);
    }

    private static void UnregisterHandlers()
    {
        if (_messaging == null) return;
        try
        {
            _messaging.UnregisterNamedMessageHandler(SyncMessage);
            _messaging.UnregisterNamedMessageHandler(RequestMessage);
            _messaging.UnregisterNamedMessageHandler(UnlockMessage);
        }
        catch { }
        _messaging = null;
        _nextStateRequest = 0f;
        _lastReceivedCount = -1;
    }

    private static void ReceiveRequest(ulong sender, FastBufferReader reader)
    {
        var manager = NetworkManager.Singleton;
        if (manager != null && manager.IsServer && sender != NetworkManager.ServerClientId)
            SendState(sender);
    }

    private static void ReceiveUnlock(ulong sender, FastBufferReader reader)
    {
        var manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer || sender == NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int routeId);
        // Ids that fit neither a level index nor a levelID, or that are already unlocked, are
        // dropped without saving or broadcasting.
        if (!IsValidRoute(routeId) || !UnlockedRoutes.Add(routeId)) return;
        SaveHostState();
        SendStateToAll();
        _logger?.LogInfo($"Accepted moon route {routeId} unlock from client {sender}.");
    }

    private static void ReceiveState(ulong sender, FastBufferReader reader)
    {
        var manager = NetworkManager.Singleton;
        // Only a client accepts a sync, and only from the host. The message layout is an int count
        // followed by that many int ids.
        if (manager == null || manager.IsServer || sender != NetworkManager.ServerClientId) return;
        reader.ReadValueSafe(out int count);
        // The count is clamped to 0..4096 before looping; for example, a count of -3 reads no ids
        // and leaves the set empty.
        count = Mathf.Clamp(count, 0, 4096);
        UnlockedRoutes.Clear();
        for (var index = 0; index < count; index++)
        {
            reader.ReadValueSafe(out int routeId);
            if (routeId >= 0) UnlockedRoutes.Add(routeId);
        }
        if (_lastReceivedCount != UnlockedRoutes.Count)
        {
            _lastReceivedCount = UnlockedRoutes.Count;
            _logger?.LogInfo($"Received {UnlockedRoutes.Count} unlocked moon route(s) from the host.");
        }
    }

    private static bool IsValidRoute(int routeId)
    {
        var levels = StartOfRound.Instance?.levels;
        // For example, with 13 levels, ids 0 to 12 pass as indices, and 13 or higher passes only
        // if some level has that levelID.
        return routeId >= 0 && levels != null && (routeId < levels.Length ||
            levels.Any(level => level != null && level.levelID == routeId));
    }

    private static void SendStateToAll()
    {
        var manager = NetworkManager.Singleton;
        if (manager?.CustomMessagingManager == null || !manager.IsServer) return;
        using var writer = CreateStateWriter();
        manager.CustomMessagingManager.SendNamedMessageToAll(SyncMessage, writer);
    }

    private static void SendState(ulong clientId)
    {
        var manager = NetworkManager.Singleton;
        if (manager?.CustomMessagingManager == null || !manager.IsServer) return;
        using var writer = CreateStateWriter();
        manager.CustomMessagingManager.SendNamedMessage(SyncMessage, clientId, writer);
    }

    private static FastBufferWriter CreateStateWriter()
    {
        // Capacity is one int for the count plus one per route; three routes need 16 bytes. Ids
        // are written in ascending order.
        var writer = new FastBufferWriter(sizeof(int) * (UnlockedRoutes.Count + 1), Allocator.Temp);
        writer.WriteValueSafe(UnlockedRoutes.Count);
        foreach (var routeId in UnlockedRoutes.OrderBy(id => id)) writer.WriteValueSafe(routeId);
        return writer;
    }

    private static void LoadHostSave()
    {
        // Clearing first means a save without the key leaves no routes from an earlier run.
        UnlockedRoutes.Clear();
        try
        {
            var saveFile = GameNetworkManager.Instance?.currentSaveFileName;
            if (!string.IsNullOrEmpty(saveFile) && ES3.KeyExists(SaveKey, saveFile))
            {
                foreach (var routeId in ES3.Load<List<int>>(SaveKey, saveFile))
                    if (routeId >= 0) UnlockedRoutes.Add(routeId);
            }
            _logger?.LogInfo($"Loaded {UnlockedRoutes.Count} unlocked moon route(s) for this run.");
        }
        catch (System.Exception exception) { _logger?.LogWarning($"Could not load unlocked moon routes: {exception.Message}"); }
    }

    private static void SaveHostState()
    {
        try
        {
            var saveFile = GameNetworkManager.Instance?.currentSaveFileName;
            if (!string.IsNullOrEmpty(saveFile))
                ES3.Save(SaveKey, UnlockedRoutes.OrderBy(id => id).ToList(), saveFile);
        }
        catch (System.Exception exception) { _logger?.LogWarning($"Could not save unlocked moon routes: {exception.Message}"); }
    }

    private static void DeleteHostSave()
    {
        try
        {
            var saveFile = GameNetworkManager.Instance?.currentSaveFileName;
            if (!string.IsNullOrEmpty(saveFile) && ES3.KeyExists(SaveKey, saveFile)) ES3.DeleteKey(SaveKey, saveFile);
        }
        catch (System.Exception exception) { _logger?.LogWarning($"Could not clear unlocked moon routes: {exception.Message}"); }
    }

    private static void RestoreCost(MoonPurchaseState state)
    {
        if (state == null || !state.CostChanged || state.Node == null) return;
        state.Node.itemCost = state.OriginalCost;
        state.CostChanged = false;
    }
}
